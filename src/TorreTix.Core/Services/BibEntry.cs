using System.Collections.Generic;

namespace TorreTix.Core.Services;

/// <summary>
/// Lightweight BibTeX entry model.
/// </summary>
public sealed record BibEntry(
    string Type,
    string Key,
    Dictionary<string, string> Fields);
