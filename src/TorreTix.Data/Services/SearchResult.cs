namespace TorreTix.Data.Services;

/// <summary>One file that matches a global search; <see cref="FilePath"/> is relative to the workspace root, '/'-separated.</summary>
public record SearchResult(int WorkspaceId, string FilePath, string FileName, IReadOnlyList<SearchHit> Hits);

/// <summary>A matching line (1-based) of a <see cref="SearchResult"/>.</summary>
public record SearchHit(int LineNumber, string Snippet);
