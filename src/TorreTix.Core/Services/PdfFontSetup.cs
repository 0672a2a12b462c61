using PdfSharp.Fonts;

namespace TorreTix.Core.Services;

/// <summary>
/// Gives PDFsharp a font resolver once per process: the Windows fonts on Windows, the
/// machine's installed TrueType fonts elsewhere.
/// </summary>
public static class PdfFontSetup
{
    private static readonly object _lock = new();
    private static bool _initialized;

    public static void EnsureInitialized()
    {
        lock (_lock)
        {
            if (_initialized) return;
            // A resolver already set elsewhere is kept. After the first call the flag makes every
            // later call return at once.
            if (GlobalFontSettings.FontResolver is null)
            {
                GlobalFontSettings.FontResolver = OperatingSystem.IsWindows()
                    ? new WindowsFontResolver()
                    : new InstalledFontResolver();
            }
            _initialized = true;
        }
    }
}
