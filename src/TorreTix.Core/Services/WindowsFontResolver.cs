/*
 * Supplies PdfSharp with fonts installed on Windows by reading the machine-wide and per-user font
 * registry keys once, at construction. Register turns each .ttf or .otf entry into a family, a
 * bold/italic style and a file path. It fills one map keyed by family and style and another keyed
 * by face name. ResolveTypeface picks a face for a requested family and style, falling back to
 * fixed families and then to any regular face. PdfSharp then calls GetFont with the chosen face
 * name to read the file bytes.
 */
using Microsoft.Win32;
using PdfSharp.Fonts;

namespace TorreTix.Core.Services;

/// <summary>
/// Resolves font families against the Windows Fonts registry.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsFontResolver : IFontResolver
{
    private const string FontsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";

    // family -> (style -> font file path)
    private readonly Dictionary<string, Dictionary<Style, string>> _families =
        new(StringComparer.OrdinalIgnoreCase);

    // PdfSharp face name (file name without extension) -> font file path
    private readonly Dictionary<string, string> _faces = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A record struct has value equality, so two Style values with the same flags find the same
    /// dictionary entry.
    /// </summary>
    private readonly record struct Style(bool Bold, bool Italic);

    public WindowsFontResolver()
    {
        var systemFonts = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");

        // Machine entries are registered first and Register uses TryAdd per style, so a per-user
        // font with the same family and style is not used for resolution, though its face name is
        // still added to _faces; a missing key arrives as null and is skipped.
        using (var machine = Registry.LocalMachine.OpenSubKey(FontsKey))
            Register(machine, systemFonts);
        using (var user = Registry.CurrentUser.OpenSubKey(FontsKey))
            Register(user, systemFonts);
    }

    /// <summary>Number of resolvable font families found on this machine.</summary>
    public int FamilyCount => _families.Count;

    public bool HasFamily(string familyName) => _families.ContainsKey(familyName);

    /// <summary>
    /// Returns null only when the requested family and both fallbacks are absent and no family has
    /// a regular face.
    /// </summary>
    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var wanted = new Style(bold, italic);

        if (TryResolve(familyName, wanted, out var info))
            return info;

        foreach (var fallback in FallbackFamilies)
            if (TryResolve(fallback, wanted, out info))
                return info;

        // Last resort: the regular face of whichever family the dictionary enumerates first, with
        // both requested styles simulated.
        foreach (var faces in _families.Values)
            if (faces.TryGetValue(new Style(false, false), out var any))
                return new FontResolverInfo(FaceName(any), bold, italic);

        return null;
    }

    /// <summary>
    /// Reads the file at call time, so a file removed after construction yields null.
    /// </summary>
    public byte[]? GetFont(string faceName) =>
        _faces.TryGetValue(faceName, out var path) && File.Exists(path)
            ? File.ReadAllBytes(path)
            : null;

    private bool TryResolve(string familyName, Style wanted, out FontResolverInfo? info)
    {
        info = null;
        // The name is trimmed before lookup and the map ignores case, so " arial " finds "Arial".
        if (string.IsNullOrWhiteSpace(familyName) ||
            !_families.TryGetValue(familyName.Trim(), out var faces))
            return false;

        if (faces.TryGetValue(wanted, out var exact))
        {
            info = new FontResolverInfo(FaceName(exact));
            return true;
        }

        // No exact style: reuse another face and let PdfSharp synthesise the style.
        foreach (var style in new[] { new Style(wanted.Bold, false), new Style(false, wanted.Italic), new Style(false, false) })
        {
            if (!faces.TryGetValue(style, out var path))
                continue;
            info = new FontResolverInfo(FaceName(path), mustSimulateBold: wanted.Bold && !style.Bold, mustSimulateItalic: wanted.Italic && !style.Italic);
            return true;
        }

        // Register adds a face as soon as it creates a family map, so First never runs on an empty
        // map; here the simulation flags are taken straight from the request.
        var first = faces.Values.First();
        info = new FontResolverInfo(FaceName(first), mustSimulateBold: wanted.Bold, mustSimulateItalic: wanted.Italic);
        return true;
    }

    private void Register(RegistryKey? key, string systemFontDir)
    {
        if (key is null)
            return;

        foreach (var valueName in key.GetValueNames())
        {
            if (key.GetValue(valueName) is not string fileName || fileName.Length == 0)
                continue;

            // Bare file names are resolved against the Windows Fonts folder, and rooted paths are
            // kept as they are.
            var path = Path.IsPathRooted(fileName) ? fileName : Path.Combine(systemFontDir, fileName);
            var extension = Path.GetExtension(path);
            if (!extension.Equals(".ttf", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".otf", StringComparison.OrdinalIgnoreCase))
                continue;

            // Entries whose display name cannot be parsed are skipped before either map is
            // touched.
            if (!TryParseDisplayName(valueName, out var family, out var style))
                continue;

            if (!_families.TryGetValue(family, out var faces))
                _families[family] = faces = [];

            faces.TryAdd(style, path);
            // Face names are file names without extension, so two files with the same name in
            // different folders share one entry and the later one wins.
            _faces[FaceName(path)] = path;
        }
    }

    /// <summary>
    /// Turns a registry display name such as "Times New Roman (TrueType)" or
    /// "Verdana Bold Italic" into a family name and style.
    /// Combined "A &amp; B" entries are skipped because they describe a single file
    /// carrying several families.
    /// </summary>
    private static bool TryParseDisplayName(string displayName, out string family, out Style style)
    {
        family = string.Empty;
        style = default;

        var name = displayName.Trim();

        // Strips the last " (...)" suffix, such as " (TrueType)", before looking for style words.
        var openParen = name.LastIndexOf(" (", StringComparison.Ordinal);
        if (openParen > 0)
            name = name[..openParen].TrimEnd();

        if (name.Length == 0 || name.Contains(" & ", StringComparison.Ordinal))
            return false;

        var bold = false;
        var italic = false;

        // Strips trailing style words repeatedly and in any order: "Verdana Bold Italic" loses "
        // Italic", then " Bold", leaving "Verdana" with both flags set; " Regular" is removed
        // without setting a flag.
        while (true)
        {
            if (name.EndsWith(" Bold", StringComparison.OrdinalIgnoreCase))
            {
                bold = true;
                name = name[..^" Bold".Length].TrimEnd();
                continue;
            }
            if (name.EndsWith(" Italic", StringComparison.OrdinalIgnoreCase))
            {
                italic = true;
                name = name[..^" Italic".Length].TrimEnd();
                continue;
            }
            if (name.EndsWith(" Regular", StringComparison.OrdinalIgnoreCase))
            {
                name = name[..^" Regular".Length].TrimEnd();
                continue;
            }
            break;
        }

        if (name.Length == 0)
            return false;

        family = name;
        style = new Style(bold, italic);
        return true;
    }

    private static string FaceName(string path) => Path.GetFileNameWithoutExtension(path);

    /// <summary>
    /// Tried in this order after the requested family is not found.
    /// </summary>
    private static readonly string[] FallbackFamilies = ["Segoe UI", "Arial"];
}
