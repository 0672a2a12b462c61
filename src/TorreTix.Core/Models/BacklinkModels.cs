using System;
using System.Collections.Generic;

namespace TorreTix.Core.Models;

/// <summary>
/// Represents a single [[Wikilink]] found in a source file.
/// </summary>
public sealed record BacklinkRecord(
    int WorkspaceId,
    string SourceFilePath,
    string TargetTitle,
    string? TargetFilePath,
    string DisplayText,
    int SourceOffset,
    DateTime ExtractedAt
);

/// <summary>
/// Payload representing an updated set of backlinks.
/// </summary>
public sealed record BacklinkUpdate(
    IReadOnlyList<BacklinkRecord> Links,
    int LinkCount
);
