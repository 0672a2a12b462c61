namespace TorreTix.Core.Services;

/// <summary>
/// Severity bucket for each spam trigger.
/// </summary>
public enum FindingSeverity
{
    /// <summary>
    /// Explicit values keep each member's number fixed if members are reordered, and the values
    /// rise with severity, so numeric comparisons between severities stay consistent.
    /// </summary>
    Info = 0,
    Warning = 1,
    Error = 2,
}

/// <summary>
/// One triggered check.
/// </summary>
public sealed record SpamFinding(
    /// <summary>Stable machine code, e.g. "S001". Cheap to log / correlate.</summary>
    string Code,
    /// <summary>Short human-readable title.</summary>
    string Title,
    /// <summary>Longer human-readable detail.</summary>
    string Detail,
    /// <summary>Points this finding subtracts from the score.</summary>
    int Penalty,
    FindingSeverity Severity);

/// <summary>
/// Result of running the local spam heuristic against an email draft.
/// </summary>
public sealed record SpamScoreResult(
    /// <summary>0–100, higher = safer.</summary>
    int Score,
    IReadOnlyList<SpamFinding> Findings);
