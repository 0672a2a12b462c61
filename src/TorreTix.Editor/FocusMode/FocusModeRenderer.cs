/*
 * Dims every line that does not lie wholly inside the paragraph around the caret, by setting a
 * translucent foreground brush on those lines. The caller stores the caret position through
 * UpdateCaretOffset. On each ColorizeLine call the paragraph bounds are recomputed from that
 * stored offset with FindParagraphBounds, so the dimmed region follows the offset most recently
 * stored. The background-renderer side draws nothing; the whole effect comes from the colorizing
 * pass.
 */
using System;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace TorreTix.Editor.FocusMode;

public class FocusModeRenderer : DocumentColorizingTransformer, IBackgroundRenderer
{
    /// <summary>
    /// Foreground brushes at alpha 64 of 255, so dimmed text is drawn at about a quarter opacity:
    /// white on dark themes, black on light ones.
    /// </summary>
    private static readonly SolidColorBrush DimBrushDark;
    private static readonly SolidColorBrush DimBrushLight;

    static FocusModeRenderer()
    {
        DimBrushDark = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
        DimBrushDark.Freeze();
        DimBrushLight = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0));
        DimBrushLight.Freeze();
    }

    public bool IsEnabled { get; set; }
    public bool IsDarkTheme { get; set; } = true;

    private int _caretOffset;
    private int _paraStart;
    private int _paraEnd;

    public KnownLayer Layer => KnownLayer.Background;

    public void UpdateCaretOffset(int offset)
    {
        _caretOffset = offset;
    }

    public void Draw(TextView textView, DrawingContext drawingContext) { }

    protected override void ColorizeLine(DocumentLine line)
    {
        if (!IsEnabled || CurrentContext?.Document == null)
            return;

        (_paraStart, _paraEnd) = FindParagraphBounds(CurrentContext.Document, _caretOffset);

        int lineStart = line.Offset;
        int lineEnd = line.EndOffset;

        // A line stays in focus only if it both starts and ends within the bounds. For "ab\n\ncd"
        // with the caret at 5 the bounds are (4, 6), so "cd" (4 to 6) is kept while "ab" and the
        // blank line are dimmed.
        if (lineStart >= _paraStart && lineEnd <= _paraEnd)
            return;

        var dimBrush = IsDarkTheme ? DimBrushDark : DimBrushLight;
        ChangeLinePart(lineStart, lineEnd, element =>
        {
            element.TextRunProperties.SetForegroundBrush(dimBrush);
        });
    }

    /// <summary>
    /// Find paragraph boundaries (double newline) around the given offset.
    /// </summary>
    public static (int start, int end) FindParagraphBounds(TextDocument doc, int offset)
    {
        if (doc.TextLength == 0) return (0, 0);

        // Clamping keeps an offset that lies past the text, such as one stored while the text was
        // longer, inside the string.
        offset = Math.Clamp(offset, 0, doc.TextLength);

        // A CRLF blank line gets the "\n\n" looked for below; every offset stays the same.
        var text = doc.Text.Replace("\r\n\r\n", "\r\n\n\r");

        int paraStart = offset;
        while (paraStart > 0)
        {
            // The caret sits between the two newlines of a blank line, so the start moves one past
            // it, onto the next line.
            if (paraStart >= 2 && text[paraStart - 1] == '\n' && paraStart < text.Length && text[paraStart] == '\n')
            {
                paraStart = paraStart + 1;
                break;
            }
            // The backward scan has reached the point just after a blank line, which marks the
            // paragraph start.
            if (paraStart >= 2 && text[paraStart - 1] == '\n' && text[paraStart - 2] == '\n')
            {
                break;
            }
            paraStart--;
        }

        int paraEnd = offset;
        while (paraEnd < text.Length)
        {
            // The end lands on the second newline of the first blank line at or after the offset,
            // or at the text end if there is none.
            if (paraEnd + 1 < text.Length && text[paraEnd] == '\n' && text[paraEnd + 1] == '\n')
            {
                paraEnd = paraEnd + 1;
                break;
            }
            paraEnd++;
        }

        return (paraStart, paraEnd);
    }
}
