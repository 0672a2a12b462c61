/*
 * Compile-time constants shared across the app: the name and version strings, file-dialog filter
 * strings, and numeric defaults for auto-save, nesting depth, Pomodoro timing and zoom.
 */
namespace TorreTix.Core.Constants;

/// <summary>
/// Because these are const, their values are copied into calling assemblies at compile time, so
/// changing one means rebuilding those assemblies.
/// </summary>
public static class AppConstants
{
    public const string AppName = "TorreTix";
    public const string AppVersion = "2.2.0";
    public const string AppDisplayTitle = "TorreTix";

    public const string FileFilterAll = "All Files (*.*)|*.*";
    public const string FileFilterText = "Text Files (*.txt)|*.txt";
    public const string FileFilterMarkdown = "Markdown Files (*.md)|*.md";
    public const string FileFilterHtml = "HTML Files (*.html;*.htm)|*.html;*.htm";
    public const string FileFilterRtf = "Rich Text Files (*.rtf)|*.rtf";
    /// <summary>
    /// Each filter is a pipe-separated pair of description and pattern. This combined filter lists
    /// every supported extension first, then each type alone, and ends with all files.
    /// </summary>
    public const string FileFilterOpen = "All Supported Files (*.txt;*.md;*.html;*.htm;*.rtf)|*.txt;*.md;*.html;*.htm;*.rtf|Text Files (*.txt)|*.txt|Markdown Files (*.md)|*.md|HTML Files (*.html;*.htm)|*.html;*.htm|Rich Text Files (*.rtf)|*.rtf|All Files (*.*)|*.*";

    public const int DefaultAutoSaveIntervalSeconds = 60;
    public const int MaxNestingDepth = 10;

    public const int DefaultPomodoroWorkMinutes = 25;
    public const int DefaultPomodoroBreakMinutes = 5;
    public const double ZoomDefaultLevel = 1.0;
}
