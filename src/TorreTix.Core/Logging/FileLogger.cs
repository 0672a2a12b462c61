namespace TorreTix.Core.Logging;

/// <summary>
/// Appends timestamped errors and warnings to torretix.log in the app's data folder.
/// Logging never throws: a failure to write is ignored.
/// </summary>
public static class FileLogger
{
    /// <summary>
    /// One lock for the whole process, so concurrent writers do not interleave their lines in the
    /// file.
    /// </summary>
    private static readonly object _lock = new();

    public static string LogFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorreTix", "torretix.log");

    public static void LogError(Exception? ex, string context)
        => Write("ERROR", context, ex?.ToString() ?? "(no exception)");

    public static void LogWarning(string message, string context)
        => Write("WARN", context, message);

    private static void Write(string level, string context, string text)
    {
        try
        {
            lock (_lock)
            {
                // Called on every write, so logging still works if the folder is deleted while the
                // app runs.
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                // ex.ToString() spans several lines, so one entry can run past a single line.
                File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {context}: {text}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never break the caller.
        }
    }
}
