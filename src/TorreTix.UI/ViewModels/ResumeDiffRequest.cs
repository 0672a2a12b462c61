namespace TorreTix.UI.ViewModels;

/// <summary>
/// The left and right resume versions to compare.
/// </summary>
public record ResumeDiffRequest(
    string LeftLabel,
    DateTime LeftCreatedAt,
    string LeftContentJson,
    string RightLabel,
    DateTime RightCreatedAt,
    string RightContentJson);
