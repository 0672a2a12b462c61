// Stand-in for the QuestPDF package (not served), written from TorreTix's callers (ResumePdfExportService).
// PDFsharp needs a font resolver outside Windows. When the program has not set one, this tiny resolver
// answers every family with an installed sans face (Liberation Sans, else DejaVu Sans).
using PdfSharp.Fonts;

namespace QuestPDF.Fluent;

internal sealed class InstalledFonts : IFontResolver
{
    private static readonly object Lock = new();
    private static readonly (string Regular, string Bold)[] Faces =
        [("LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf"), ("DejaVuSans.ttf", "DejaVuSans-Bold.ttf")];

    private readonly string _regular;
    private readonly string? _bold;

    private InstalledFonts(string regular, string? bold)
    {
        _regular = regular;
        _bold = bold;
    }

    /// <summary>Sets this resolver only if none is set yet, so the program's own resolver wins.</summary>
    public static void EnsureResolver()
    {
        lock (Lock)
        {
            if (GlobalFontSettings.FontResolver is not null || OperatingSystem.IsWindows() || !Directory.Exists("/usr/share/fonts"))
                return;
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in Directory.EnumerateFiles("/usr/share/fonts", "*.ttf", SearchOption.AllDirectories))
                files.TryAdd(Path.GetFileName(path), path);
            foreach (var (regular, bold) in Faces)
            {
                if (files.TryGetValue(regular, out var regularPath))
                {
                    GlobalFontSettings.FontResolver = new InstalledFonts(regularPath, files.GetValueOrDefault(bold));
                    return;
                }
            }
        }
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
        bold && _bold is not null
            ? new FontResolverInfo(_bold, false, italic)
            : new FontResolverInfo(_regular, bold, italic);

    // The face name is the font file's path.
    public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);
}
