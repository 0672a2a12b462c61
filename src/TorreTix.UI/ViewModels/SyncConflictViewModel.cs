/*
 * Turns the local and remote copies of a conflicting file into text for a dialog. The constructor
 * builds capped previews, size and date lines, and a line-count summary. The three Keep commands
 * set Choice. ViewDiff decodes the stored bytes again and replaces the summary with a full line
 * diff from TextDiffService.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Services;

namespace TorreTix.UI.ViewModels;

/// <summary>
/// Conflict-resolution dialog VM. Shows two side-by-side previews
/// (local file + remote file bytes) with Keep Local/Keep Remote/Keep Both
/// buttons. The user's choice bubbles back via <see cref="Choice"/>.
/// </summary>
public partial class SyncConflictViewModel : ObservableObject
{
    /// <summary>
    /// Kept raw so that ViewDiff can decode them again after construction.
    /// </summary>
    private readonly byte[] _localBytes;
    private readonly byte[] _remoteBytes;
    /// <summary>
    /// Stays null until one of the three Keep commands runs.
    /// </summary>
    public ConflictResolution? Choice { get; private set; }
    public byte[]? MergedContent { get; private set; }

    [ObservableProperty] private string _localPath = string.Empty;
    [ObservableProperty] private string _remotePath = string.Empty;
    [ObservableProperty] private string _providerDisplayName = string.Empty;
    [ObservableProperty] private string _localPreview = string.Empty;
    [ObservableProperty] private string _remotePreview = string.Empty;
    [ObservableProperty] private string _localMeta = string.Empty;
    [ObservableProperty] private string _remoteMeta = string.Empty;
    [ObservableProperty] private string _diffSummary = string.Empty;

    public SyncConflictViewModel(
        string localPath,
        string remotePath,
        string providerDisplayName,
        byte[] localBytes,
        byte[] remoteBytes)
    {
        LocalPath = localPath;
        RemotePath = remotePath;
        ProviderDisplayName = providerDisplayName;
        _localBytes = localBytes;
        _remoteBytes = remoteBytes;
        LocalPreview = SafeUtf8Preview(localBytes);
        RemotePreview = SafeUtf8Preview(remoteBytes);
        // FileInfo can throw on a malformed path. The catch falls back to the in-memory size, just
        // as a missing file does.
        try
        {
            var localInfo = new FileInfo(localPath);
            LocalMeta = localInfo.Exists
                ? $"{HumanSize(localInfo.Length)} - last modified {localInfo.LastWriteTime:yyyy-MM-dd HH:mm}"
                : HumanSize(localBytes.Length) + " (in memory)";
        }
        catch
        {
            LocalMeta = HumanSize(localBytes.Length) + " (in memory)";
        }
        RemoteMeta = HumanSize(remoteBytes.Length) + " on " + providerDisplayName;
        // The lenient UTF8 decoder replaces invalid bytes instead of throwing, so binary content
        // still gets a summary.
        DiffSummary = SummariseDiff(Encoding.UTF8.GetString(localBytes), Encoding.UTF8.GetString(remoteBytes));
    }

    [RelayCommand]
    private void KeepLocal() => Choice = ConflictResolution.KeepLocal;

    [RelayCommand]
    private void KeepRemote() => Choice = ConflictResolution.KeepRemote;

    [RelayCommand]
    private void KeepBoth() => Choice = ConflictResolution.KeepBoth;

    [RelayCommand]
    private void ViewDiff()
    {
        var lines = TextDiffService.DiffLines(Encoding.UTF8.GetString(_localBytes), Encoding.UTF8.GetString(_remoteBytes));
        var sb = new StringBuilder();
        // Counts only Added and Removed entries. Unchanged lines get a two-space prefix so they
        // line up under the "- " and "+ " markers.
        int changed = 0;
        foreach (var l in lines)
        {
            switch (l.Kind)
            {
                case DiffLineKind.Removed: sb.Append("- ").AppendLine(l.Text); changed++; break;
                case DiffLineKind.Added: sb.Append("+ ").AppendLine(l.Text); changed++; break;
                default: sb.Append("  ").AppendLine(l.Text); break;
            }
        }
        DiffSummary = $"{changed} changed line(s):\n\n{sb}";
    }

    private static string SafeUtf8Preview(byte[] bytes)
    {
        try
        {
            // A strict decoder throws on bytes that are not UTF-8 (a binary file); the whole file is
            // checked so a character cut at the 4096-byte mark is not taken for one.
            new UTF8Encoding(false, true).GetCharCount(bytes);
            // Once the strict check passes, any sequence split at the 4096-byte cut becomes a
            // replacement character in the lenient decode below.
            var truncated = bytes.Length <= 4096 ? bytes : bytes.Take(4096).ToArray();
            var s = Encoding.UTF8.GetString(truncated);
            if (bytes.Length > 4096) s += "\n…(truncated)…";
            return s;
        }
        catch
        {
            // Any decode failure ends up here, so the preview shows only the byte count.
            return $"<{bytes.Length} bytes - binary file>";
        }
    }

    private static string SummariseDiff(string left, string right)
    {
        if (left == right) return "Files appear identical.";
        // Splitting on '\n' counts the empty piece after a trailing newline. "a\nb\n" gives 3 and
        // an empty string gives 1.
        var lc = left.Split('\n').Length;
        var rc = right.Split('\n').Length;
        return $"Local: {lc} line(s); Remote: {rc} line(s). Click View Diff for details.";
    }

    private static string HumanSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB" };
        double v = bytes;
        int i = 0;
        // Divides by 1024 until the value drops below 1024 or the unit reaches GB. For example,
        // 1536 gives "1.5 KB", and 5 TB stays at "5120.0 GB".
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return $"{v:F1} {units[i]}";
    }
}
