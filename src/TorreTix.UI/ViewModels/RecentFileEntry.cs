using System.IO;

namespace TorreTix.UI.ViewModels;

/// <summary>
/// A single entry in the recently-opened-files list.
/// </summary>
public sealed class RecentFileEntry
{
    public RecentFileEntry(string fullPath)
    {
        FullPath = fullPath;
        FileName = Path.GetFileName(fullPath);
        // GetDirectoryName returns null for a root path such as "C:\", so the value falls back to
        // an empty string.
        Directory = Path.GetDirectoryName(fullPath) ?? string.Empty;
    }

    public string FullPath { get; }
    public string FileName { get; }
    public string Directory { get; }
}
