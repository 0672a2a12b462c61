/*
 * Draws a fixed-size social preview image onto an in-memory bitmap and returns it as PNG bytes.
 * Render parses the option colors and fills the background. It then paints, in order, an optional
 * bottom accent stripe, a one-line brand label, an auto-sized title, an optional subtitle and a
 * one-line author label, all inset by the shared padding. Title and subtitle go through
 * DrawWrappedText, which tries font sizes from largest to smallest and relies on WrapText to
 * measure word-wrapped lines; the brand and author labels keep only their first wrapped line. Each
 * font and paint is disposed after use.
 */
using System.Globalization;
using System.Runtime.Versioning;
using SkiaSharp;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

/// <summary>
/// Generates an Open Graph / Twitter card as a 1200×630 PNG.
/// Drawing is done with SkiaSharp.
/// </summary>
public sealed class SocialCardGeneratorService
{
    /// <summary>
    /// Output size in pixels; the fixed layout offsets in Render, such as 130, 170 and 210, assume
    /// these dimensions.
    /// </summary>
    public const int Width = 1200;
    public const int Height = 630;
    private const int Padding = 80;
    private const int AccentStripeHeight = 14;

    public byte[] Render(SocialCardOptions opts)
    {
        ArgumentNullException.ThrowIfNull(opts);

        // A missing or unparsable hex value falls back to these built-in colors instead of
        // throwing.
        var backgroundColor = ParseHex(opts.BackgroundHex, new SKColor(0x0F, 0x17, 0x2A));
        var textColor = ParseHex(opts.TextHex, new SKColor(0xF8, 0xFA, 0xFC));
        // The accent has no default: a blank AccentHex suppresses the stripe entirely, while a
        // nonblank but unparsable value still draws it in the fallback color.
        SKColor? accentColor = string.IsNullOrWhiteSpace(opts.AccentHex) ? null : ParseHex(opts.AccentHex!, new SKColor(0x63, 0x66, 0xF1));

        using var bitmap = new SKBitmap(Width, Height, false);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(backgroundColor);

        // Bottom accent stripe.
        if (accentColor is { } accent)
        {
            using var accentPaint = new SKPaint
            {
                Color = accent,
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
            };
            // The stripe spans the full width and the bottom 14 pixels, from y 616 to 630.
            canvas.DrawRect(0, Height - AccentStripeHeight, Width, AccentStripeHeight, accentPaint);
        }

        // Brand text at top.
        var brandSize = 24f;
        if (!string.IsNullOrWhiteSpace(opts.BrandText))
        {
            using var font = CreateFont("Segoe UI", brandSize, SKFontStyle.Bold);
            using var paint = new SKPaint { Color = textColor, IsAntialias = true };
            // The baseline sits at 80 + 24 - 6 = 98. Only the first wrapped line is drawn, so long
            // brand text is cut at a word boundary rather than shrunk; the whitespace check above
            // guarantees WrapText yields at least one line.
            canvas.DrawText(WrapText(opts.BrandText!, font, Width - 2 * Padding)[0], Padding, Padding + brandSize - 6f, font, paint);
        }

        // Title block — vertically centered between brand row and subtitle row, or author row when there is no subtitle.
        var titleRect = new SKRect(Padding, 130, Width - Padding, string.IsNullOrWhiteSpace(opts.Subtitle) ? Height - 170 : Height - 210);
        // Without a subtitle the title band runs from y 130 to 460; with one it ends at 420 so the
        // subtitle band 420–490 fits below. A null title becomes empty, which DrawWrappedText
        // skips, and text is capped at 220 characters before any measuring.
        var title = Truncate(opts.Title ?? string.Empty, 220);
        // Sizes are tried largest first, and the first one that wraps into three lines or fewer
        // wins.
        DrawWrappedText(canvas, title, titleRect, textColor,
            candidateSizes: new[] { 84f, 72f, 64f, 56f, 48f, 42f },
            maxLines: 3,
            isBold: true,
            family: "Segoe UI");

        // Optional subtitle above author row.
        if (!string.IsNullOrWhiteSpace(opts.Subtitle))
        {
            var subRect = new SKRect(Padding, Height - 210, Width - Padding, Height - 140);
            DrawWrappedText(canvas, Truncate(opts.Subtitle!, 220), subRect, textColor,
                candidateSizes: new[] { 30f, 26f, 22f },
                maxLines: 2,
                isBold: false,
                family: "Segoe UI");
        }

        // Author at bottom.
        var authorY = Height - Padding - 28;
        if (!string.IsNullOrWhiteSpace(opts.Author))
        {
            using var font = CreateFont("Segoe UI", 22f, SKFontStyle.Bold);
            using var paint = new SKPaint { Color = textColor, IsAntialias = true };
            // The author baseline is 630 - 80 - 28 = 522, above the accent stripe; as with the
            // brand, anything past the first wrapped line is dropped.
            canvas.DrawText(WrapText(opts.Author!, font, Width - 2 * Padding)[0], Padding, authorY, font, paint);
        }

        // Encode as PNG.
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }

    private static SKFont CreateFont(string family, float size, SKFontStyle style)
    {
        // FromFamilyName can return null when the family is unavailable, and the default typeface
        // keeps rendering going.
        var typeface = SKTypeface.FromFamilyName(family, style) ?? SKTypeface.Default;
        return new SKFont(typeface, size, scaleX: 1f, skewX: 0f);
    }

    /// <summary>
    /// Picks the largest candidate size whose wrap fits maxLines. If none fits, it uses the last
    /// entry, keeps maxLines lines and ends the last one with an ellipsis, so candidateSizes must
    /// be nonempty and ordered smallest last. The chosen lines are drawn left-aligned and centered
    /// vertically in rect.
    /// </summary>
    private static void DrawWrappedText(SKCanvas canvas, string text, SKRect rect, SKColor color, float[] candidateSizes, int maxLines, bool isBold, string family)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var style = isBold ? SKFontStyle.Bold : SKFontStyle.Normal;
        SKFont? chosenFont = null;
        List<string>? chosenLines = null;

        foreach (var size in candidateSizes)
        {
            var font = CreateFont(family, size, style);
            var lines = WrapText(text, font, rect.Width);
            if (lines.Count <= maxLines)
            {
                chosenFont = font;
                chosenLines = lines;
                break;
            }
            // Rejected sizes are disposed here; the chosen font is disposed in the finally block
            // below.
            font.Dispose();
        }

        if (chosenFont is null || chosenLines is null)
        {
            // Fall back to smallest candidate with truncation.
            var smallest = candidateSizes[^1];
            chosenFont = CreateFont(family, smallest, style);
            var fullLines = WrapText(text, chosenFont, rect.Width);
            if (fullLines.Count > maxLines)
            {
                fullLines = fullLines.Take(maxLines).ToList();
                // Only the last kept line gets the ellipsis; dropped text is not reflowed into it.
                fullLines[^1] = TruncateWithEllipsis(fullLines[^1], chosenFont, rect.Width);
            }
            chosenLines = fullLines;
        }

        try
        {
            using var paint = new SKPaint { Color = color, IsAntialias = true };
            var metrics = chosenFont!.Metrics;
            // Skia reports Ascent as a negative value, so this sum is the full line pitch.
            var lineHeight = metrics.Descent - metrics.Ascent + metrics.Leading;
            // Subtracting the negative ascent on the next step turns the block's top edge into the
            // first baseline. With rect 130–460, two lines of pitch 100 and ascent -80, the first
            // baseline is 130 + 65 + 80 = 275.
            var totalHeight = lineHeight * chosenLines.Count;

            // Vertically center the block in the rect.
            var startY = rect.Top + (rect.Height - totalHeight) / 2f - metrics.Ascent;

            for (var i = 0; i < chosenLines.Count; i++)
            {
                canvas.DrawText(chosenLines[i], rect.Left, startY + i * lineHeight, chosenFont, paint);
            }
        }
        finally
        {
            chosenFont!.Dispose();
        }
    }

    /// <summary>
    /// Greedily packs space-separated words into lines no wider than maxWidth as measured by the
    /// given font. CRLF is normalized to LF, each LF forces a break, an empty paragraph adds an
    /// empty line, and runs of spaces collapse to one. Empty text therefore yields one empty line,
    /// while text made only of spaces yields an empty list.
    /// </summary>
    private static List<string> WrapText(string text, SKFont font, float maxWidth)
    {
        var result = new List<string>();
        var paragraphs = text.Replace("\r\n", "\n").Split('\n');

        foreach (var paragraph in paragraphs)
        {
            if (string.IsNullOrEmpty(paragraph))
            {
                result.Add(string.Empty);
                continue;
            }

            var words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var current = string.Empty;

            foreach (var word in words)
            {
                var trial = current.Length == 0 ? word : $"{current} {word}";
                if (font.MeasureText(trial) <= maxWidth)
                {
                    current = trial;
                    continue;
                }

                if (current.Length > 0)
                {
                    // Commit the line built so far before starting again with the word that
                    // overflowed.
                    result.Add(current);
                }

                // If a single word is itself wider than the line, break it character-by-character.
                if (font.MeasureText(word) > maxWidth)
                {
                    var piece = string.Empty;
                    foreach (var ch in word)
                    {
                        var extended = piece + ch;
                        // The piece.Length check keeps at least one character per line, so a
                        // single glyph wider than maxWidth is kept on its own line instead of
                        // producing an empty one.
                        if (font.MeasureText(extended) > maxWidth && piece.Length > 0)
                        {
                            result.Add(piece);
                            piece = ch.ToString();
                        }
                        else
                        {
                            piece = extended;
                        }
                    }
                    // The last fragment stays open so that following words can join it.
                    current = piece;
                }
                else
                {
                    current = word;
                }
            }

            if (current.Length > 0)
            {
                result.Add(current);
            }
        }

        return result;
    }

    /// <summary>
    /// Trims trailing characters until the line plus "..." fits; if even "..." alone is too wide,
    /// the whole line is dropped and only "..." is returned.
    /// </summary>
    private static string TruncateWithEllipsis(string line, SKFont font, float maxWidth)
    {
        if (font.MeasureText(line + "...") <= maxWidth)
        {
            return line + "...";
        }

        while (line.Length > 0 && font.MeasureText(line + "...") > maxWidth)
        {
            line = line[..^1];
        }

        return line + "...";
    }

    private static string Truncate(string s, int maxChars)
    {
        if (string.IsNullOrEmpty(s))
        {
            return s;
        }
        return s.Length <= maxChars ? s : s[..maxChars];
    }

    /// <summary>
    /// Accepts exactly six hex digits after any leading '#' characters; for example, "#102030"
    /// gives r 0x10, g 0x20, b 0x30 at full opacity. Three-digit shorthand, alpha digits and
    /// unparsable text all return fallback.
    /// </summary>
    internal static SKColor ParseHex(string hex, SKColor fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return fallback;
        }

        var s = hex.TrimStart('#');
        if (s.Length == 6 && uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            var r = (byte)((rgb >> 16) & 0xFF);
            var g = (byte)((rgb >> 8) & 0xFF);
            var b = (byte)(rgb & 0xFF);
            return new SKColor(r, g, b);
        }

        return fallback;
    }
}
