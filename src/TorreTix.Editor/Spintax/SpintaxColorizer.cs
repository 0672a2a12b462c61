/*
 * Colours spintax syntax line by line: braces by nesting depth, '|' separators in the colour of
 * their enclosing braces, and '%' in a fixed colour. Each line is colourized on its own, so the
 * depth at its start is recomputed by scanning all document text before it and is then carried
 * across the line.
 */
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace TorreTix.Editor.Spintax;

public class SpintaxColorizer : DocumentColorizingTransformer
{
    private static readonly Brush[] DepthBrushes =
    [
        new SolidColorBrush(Color.FromRgb(86, 156, 214)),
        new SolidColorBrush(Color.FromRgb(106, 153, 85)),
        new SolidColorBrush(Color.FromRgb(206, 145, 120)),
        new SolidColorBrush(Color.FromRgb(197, 134, 192)),
    ];

    static SpintaxColorizer()
    {
        foreach (var brush in DepthBrushes)
            brush.Freeze();
    }

    protected override void ColorizeLine(DocumentLine line)
    {
        var doc = CurrentContext.Document;
        string text = doc.GetText(line.Offset, line.Length);

        int depth = GetDepthAtOffset(doc, line.Offset);

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\\' && i + 1 < text.Length) { i++; continue; }

            // An opening brace takes the colour of the depth outside it, and a closing brace takes
            // the same one after decrementing, so pairs match. In "{a|{b}}" the outer braces and
            // the '|' get brush 0 and the inner pair gets brush 1.
            if (c == '{')
            {
                ColorizeChar(line.Offset + i, GetBrushForDepth(depth));
                depth++;
            }
            else if (c == '}')
            {
                // Depth never goes below 0, so an unmatched '}' does not push later braces to a
                // negative depth.
                depth = Math.Max(0, depth - 1);
                ColorizeChar(line.Offset + i, GetBrushForDepth(depth));
            }
            else if (c == '|' && depth > 0)
            {
                ColorizeChar(line.Offset + i, GetBrushForDepth(depth - 1));
            }
            else if (c == '%')
            {
                ColorizeChar(line.Offset + i, DepthBrushes[2]);
            }
        }
    }

    private int GetDepthAtOffset(TextDocument doc, int targetOffset)
    {
        if (targetOffset == 0) return 0;
        // Rescans the whole text up to the line start for every line, using the same escape and
        // clamping rules as the line loop.
        string text = doc.GetText(0, targetOffset);
        int depth = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\\' && i + 1 < text.Length) { i++; continue; }
            if (c == '{') depth++;
            else if (c == '}') depth = Math.Max(0, depth - 1);
        }
        return depth;
    }

    private void ColorizeChar(int offset, Brush brush)
    {
        ChangeLinePart(offset, offset + 1, element =>
        {
            element.TextRunProperties.SetForegroundBrush(brush);
        });
    }

    /// <summary>
    /// Depths past the end of the array clamp to the last brush, so depth 3 and every deeper level
    /// share one colour.
    /// </summary>
    private static Brush GetBrushForDepth(int depth)
        => DepthBrushes[Math.Min(depth, DepthBrushes.Length - 1)];
}
