namespace TorreTix.Core.Models;

/// <summary>A misspelled word found in a text, with its suggestions.</summary>
public sealed record SpellingIssue(
    int Offset,
    int Length,
    string Word,
    IReadOnlyList<string> Suggestions);
