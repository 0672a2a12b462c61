/*
 * The constructor only reads the saved choice; nothing is applied until ApplyTheme runs, and that
 * method needs Application.Current.
 */
using System.Windows;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;

namespace TorreTix.UI.Themes;

/// <summary>
/// Swaps the colour dictionary (Themes/Dark.xaml or Themes/Light.xaml) merged in Application.Resources,
/// so every DynamicResource follows, and keeps the choice in settings under "AppTheme".
/// </summary>
public class ThemeService : IThemeService
{
    private const string SettingKey = "AppTheme";
    private readonly ISettingsService _settings;

    public ThemeService(ISettingsService settings)
    {
        _settings = settings;
        // Dark is used when no theme has been saved.
        CurrentTheme = settings.Get(SettingKey, AppTheme.Dark);
    }

    public AppTheme CurrentTheme { get; private set; }

    public event EventHandler<AppTheme>? ThemeChanged;

    public void ApplyTheme(AppTheme theme)
    {
        var dictionaries = Application.Current.Resources.MergedDictionaries;
        var colours = new ResourceDictionary
        {
            Source = new Uri($"/TorreTix.UI;component/Themes/{theme}.xaml", UriKind.Relative)
        };
        var current = dictionaries.FirstOrDefault(d => d.Source?.OriginalString is { } s
            && (s.EndsWith("Dark.xaml", StringComparison.OrdinalIgnoreCase) || s.EndsWith("Light.xaml", StringComparison.OrdinalIgnoreCase)));
        // With no theme dictionary present, the new one goes first so later dictionaries override
        // its keys. Otherwise it takes the old one's slot, which keeps the merge order.
        if (current is null) dictionaries.Insert(0, colours);
        else dictionaries[dictionaries.IndexOf(current)] = colours;

        var changed = theme != CurrentTheme;
        CurrentTheme = theme;
        _settings.Set(SettingKey, theme);
        // The dictionary is swapped and saved on every call, but ThemeChanged fires only when the
        // theme differs from the previous one.
        if (changed) ThemeChanged?.Invoke(this, theme);
    }
}
