using TorreTix.Core.Enums;

namespace TorreTix.Core.Models;

/// <summary>A grammar or style issue found in a text, at a character offset.</summary>
public sealed record GrammarIssue(
    int Offset,
    int Length,
    string Message,
    string? Suggestion,
    GrammarRuleId Rule,
    GrammarSeverity Severity);
