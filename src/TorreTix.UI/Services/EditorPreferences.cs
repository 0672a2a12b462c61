using TorreTix.Core.Interfaces;

namespace TorreTix.UI.Services;

/// <summary>
/// The writer's editor preferences (font and layout), read from settings.
/// Value equality lets the editor skip a reload when nothing changed.
/// </summary>
public sealed record EditorPreferences(string FontFamily, double FontSize, bool ShowLineNumbers, bool WordWrap)
{
    public static EditorPreferences Defaults { get; } = new("Consolas", 14, true, true);

    /// <summary>
    /// Each missing key falls back to Defaults; for example, no "EditorFontSize" gives 14.
    /// </summary>
    public static EditorPreferences Load(ISettingsService settings) => new(
        settings.Get("EditorFontFamily", Defaults.FontFamily),
        settings.Get("EditorFontSize", Defaults.FontSize),
        settings.Get("EditorShowLineNumbers", Defaults.ShowLineNumbers),
        settings.Get("EditorWordWrap", Defaults.WordWrap));
}
