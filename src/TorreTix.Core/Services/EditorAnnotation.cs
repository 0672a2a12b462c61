namespace TorreTix.Core.Services;

/// <summary>A comment or tracked change over a range of the editor's text.</summary>
public sealed record EditorAnnotation(
    int Id,
    int RangeStart,
    int RangeLength,
    AnnotationType Type,
    string Author,
    string CommentText,
    string? OriginalText,
    string? ReplacementText,
    DateTime CreatedAt,
    bool IsResolved);
