/*
 * Holds the current theme, applies a new one, and exposes a ThemeChanged event that carries an
 * AppTheme.
 */
using TorreTix.Core.Enums;

namespace TorreTix.Core.Interfaces;

public interface IThemeService
{
    AppTheme CurrentTheme { get; }

    void ApplyTheme(AppTheme theme);

    event EventHandler<AppTheme> ThemeChanged;
}
