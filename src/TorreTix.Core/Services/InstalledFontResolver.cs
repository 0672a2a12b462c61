/*
 * Supplies PDFsharp with fonts from TrueType files on disk. The constructor scans the font folders
 * once and indexes regular, bold and italic faces by the family and subfamily names read from each
 * file. ResolveTypeface tries the requested name, then a sans, serif or mono substitute list, then
 * any family with a regular face, and returns the file path as the face name that GetFont reads
 * back.
 */
using System.Text;
using PdfSharp.Fonts;

namespace TorreTix.Core.Services;

/// <summary>
/// Resolves font families against the TrueType fonts installed under the usual font folders
/// of Linux and macOS. Windows family names the code asks for (Segoe UI, Arial, Times New Roman,
/// Consolas...) map to metric-compatible or similar free families (Liberation, DejaVu).
/// </summary>
public sealed class InstalledFontResolver : IFontResolver
{
    /// <summary>
    /// Substitutes in order of preference; the first one installed is used.
    /// </summary>
    private static readonly string[] SansFamilies = ["Liberation Sans", "Arimo", "DejaVu Sans", "Noto Sans", "FreeSans"];
    private static readonly string[] SerifFamilies = ["Liberation Serif", "Tinos", "DejaVu Serif", "Noto Serif", "FreeSerif"];
    private static readonly string[] MonoFamilies = ["Liberation Mono", "Cousine", "DejaVu Sans Mono", "Noto Sans Mono", "FreeMono"];

    /// <summary>
    /// Names in this set or in MonoNames choose the serif or mono list; every other name, known or
    /// not, uses the sans list.
    /// </summary>
    private static readonly HashSet<string> SerifNames = new(StringComparer.OrdinalIgnoreCase)
        { "Times New Roman", "Times", "Georgia", "Cambria", "Garamond", "Book Antiqua", "Palatino Linotype", "serif" };

    private static readonly HashSet<string> MonoNames = new(StringComparer.OrdinalIgnoreCase)
        { "Consolas", "Courier New", "Courier", "Lucida Console", "Cascadia Mono", "monospace" };

    private readonly record struct Style(bool Bold, bool Italic);

    // family -> (style -> font file path)
    private readonly Dictionary<string, Dictionary<Style, string>> _families = new(StringComparer.OrdinalIgnoreCase);

    public InstalledFontResolver()
    {
        // Only files ending in .ttf are read, and missing folders are skipped.
        foreach (var dir in DefaultFontDirectories().Where(Directory.Exists))
        {
            foreach (var path in Directory.EnumerateFiles(dir, "*.ttf", SearchOption.AllDirectories))
            {
                if (!TryReadNames(path, out var family, out var subfamily)) continue;
                // The style comes from substrings of the subfamily: "Bold Italic" gives bold and
                // italic, "Oblique" italic and "Regular" plain, while "Light" matches none and is
                // skipped.
                var sub = subfamily.ToLowerInvariant();
                var bold = sub.Contains("bold");
                var italic = sub.Contains("italic") || sub.Contains("oblique");
                var plain = sub is "regular" or "book" or "normal" or "roman";
                if (!bold && !italic && !plain) continue; // light, condensed... faces

                if (!_families.TryGetValue(family, out var faces))
                    _families[family] = faces = [];
                // TryAdd keeps the first file found for a family and style; later files with the
                // same pair are ignored.
                faces.TryAdd(new Style(bold, italic), path);
            }
        }
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var name = familyName?.Trim() ?? string.Empty;
        var substitutes = MonoNames.Contains(name) ? MonoFamilies
            : SerifNames.Contains(name) ? SerifFamilies
            : SansFamilies;

        // The exact name is tried first: "Consolas" tries Consolas, then Liberation Mono, Cousine
        // and so on.
        foreach (var candidate in substitutes.Prepend(name))
        {
            if (_families.TryGetValue(candidate, out var faces))
                return Resolve(faces, new Style(bold, italic));
        }

        // As a last resort, the first family in dictionary order that has a regular face is used;
        // the result is null when there is none.
        var any = _families.Values.FirstOrDefault(f => f.ContainsKey(new Style(false, false)));
        return any is null ? null : Resolve(any, new Style(bold, italic));
    }

    // The face name is the font file's path.
    public byte[]? GetFont(string faceName) => File.Exists(faceName) ? File.ReadAllBytes(faceName) : null;

    /// <summary>
    /// Falls back step by step: for bold italic it tries the bold face (simulating italic), then
    /// the italic face (simulating bold), then regular (simulating both).
    /// </summary>
    private static FontResolverInfo Resolve(Dictionary<Style, string> faces, Style wanted)
    {
        if (faces.TryGetValue(wanted, out var exact))
            return new FontResolverInfo(exact);

        // No exact style: reuse another face and let PDFsharp simulate the style.
        foreach (var style in new[] { new Style(wanted.Bold, false), new Style(false, wanted.Italic), new Style(false, false) })
        {
            if (faces.TryGetValue(style, out var path))
                return new FontResolverInfo(path, wanted.Bold && !style.Bold, wanted.Italic && !style.Italic);
        }

        // faces is never empty, because a family is stored only together with a face; the
        // requested style is simulated on whichever face comes first.
        return new FontResolverInfo(faces.Values.First(), wanted.Bold, wanted.Italic);
    }

    private static IEnumerable<string> DefaultFontDirectories()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return
        [
            "/usr/share/fonts", "/usr/local/share/fonts", "/Library/Fonts", "/System/Library/Fonts",
            Path.Combine(home, ".fonts"), Path.Combine(home, ".local", "share", "fonts"), Path.Combine(home, "Library", "Fonts")
        ];
    }

    /// <summary>Reads the family (name ID 1) and subfamily (name ID 2) from a TrueType 'name' table.</summary>
    private static bool TryReadNames(string path, out string family, out string subfamily)
    {
        // In the sfnt layout, the table count sits at byte 4, and 16-byte table records (tag,
        // checksum, offset, length) start at byte 12.
        family = subfamily = string.Empty;
        try
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            reader.BaseStream.Position = 4;
            int numTables = ReadUInt16(reader);
            reader.BaseStream.Position = 12;
            long nameOffset = -1;
            for (int i = 0; i < numTables; i++)
            {
                var tag = Encoding.ASCII.GetString(reader.ReadBytes(4));
                reader.ReadBytes(4); // checksum
                var offset = ReadUInt32(reader);
                reader.ReadBytes(4); // length
                if (tag == "name") nameOffset = offset;
            }
            if (nameOffset < 0) return false;

            // The name table begins with a format, a record count and its storage offset; each
            // 12-byte record's string offset is relative to that storage.
            reader.BaseStream.Position = nameOffset + 2;
            int count = ReadUInt16(reader);
            long storage = nameOffset + ReadUInt16(reader);
            var names = new Dictionary<int, string>();
            for (int i = 0; i < count; i++)
            {
                int platform = ReadUInt16(reader), encoding = ReadUInt16(reader), language = ReadUInt16(reader);
                int nameId = ReadUInt16(reader), length = ReadUInt16(reader), offset = ReadUInt16(reader);
                // Windows US-English strings are UTF-16 big-endian; Mac Roman English ones are
                // decoded here as Latin-1.
                var windowsEnglish = platform == 3 && language == 0x409;
                var macRoman = platform == 1 && encoding == 0 && language == 0;
                // A Windows English string replaces any stored one, while a Mac string is kept
                // only if none was stored, so Windows names win in any order.
                if ((nameId != 1 && nameId != 2) || !(windowsEnglish || macRoman) ||
                    (names.ContainsKey(nameId) && !windowsEnglish)) continue;

                // The position is saved and restored so that, after jumping to the string, the
                // loop reads the next record.
                var position = reader.BaseStream.Position;
                reader.BaseStream.Position = storage + offset;
                var bytes = reader.ReadBytes(length);
                names[nameId] = windowsEnglish ? Encoding.BigEndianUnicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                reader.BaseStream.Position = position;
            }

            if (!names.TryGetValue(1, out var f) || !names.TryGetValue(2, out var s)) return false;
            family = f.Trim();
            subfamily = s.Trim();
            return family.Length > 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or EndOfStreamException)
        {
            return false;
        }
    }

    /// <summary>
    /// TrueType integers are big-endian, so bytes 01 02 give 258. ReadBytes returns fewer bytes at
    /// the end of the stream instead of throwing, so a short read becomes an EndOfStreamException,
    /// which TryReadNames catches.
    /// </summary>
    private static int ReadUInt16(BinaryReader reader)
    {
        var b = reader.ReadBytes(2);
        return b.Length < 2 ? throw new EndOfStreamException() : (b[0] << 8) | b[1];
    }

    private static long ReadUInt32(BinaryReader reader)
    {
        var b = reader.ReadBytes(4);
        return b.Length < 4 ? throw new EndOfStreamException() : ((long)b[0] << 24) | ((long)b[1] << 16) | ((long)b[2] << 8) | b[3];
    }
}
