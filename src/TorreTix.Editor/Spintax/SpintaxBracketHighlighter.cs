/*
 * Highlights a matching pair of spintax braces beside the caret. The constructor hooks the caret's
 * PositionChanged event, and each move runs UpdateBracketMatch. That method resets the stored
 * pair, looks at the characters at and before the caret, then scans forward or backward for the
 * partner while tracking nesting depth and skipping backslash-escaped characters. The pair offsets
 * are the state shared with Draw: -1 means no pair, and the selection layer is invalidated only
 * when the pair changes.
 */
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace TorreTix.Editor.Spintax;

public class SpintaxBracketHighlighter : IBackgroundRenderer
{
    private readonly TextEditor _editor;
    private int _openOffset = -1;
    private int _closeOffset = -1;

    /// <summary>
    /// A translucent fill in the same blue as the solid 1 px outline. The field initializer runs
    /// before the static constructor body, so the Freeze call there sees the brush.
    /// </summary>
    private static readonly Brush HighlightBrush = new SolidColorBrush(Color.FromArgb(64, 86, 156, 214));
    private static readonly Pen HighlightPen;

    static SpintaxBracketHighlighter()
    {
        HighlightBrush.Freeze();
        var brush = new SolidColorBrush(Color.FromRgb(86, 156, 214));
        brush.Freeze();
        HighlightPen = new Pen(brush, 1);
        HighlightPen.Freeze();
    }

    public SpintaxBracketHighlighter(TextEditor editor)
    {
        _editor = editor;
        _editor.TextArea.Caret.PositionChanged += (_, _) => UpdateBracketMatch();
    }

    public KnownLayer Layer => KnownLayer.Selection;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // Both offsets are set together or not at all, so either one being -1 means there is no
        // match.
        if (_openOffset < 0 || _closeOffset < 0) return;

        DrawBracket(textView, drawingContext, _openOffset);
        DrawBracket(textView, drawingContext, _closeOffset);
    }

    private void DrawBracket(TextView textView, DrawingContext dc, int offset)
    {
        var doc = _editor.Document;
        // An offset outside the current text is not drawn.
        if (offset < 0 || offset >= doc.TextLength) return;

        var builder = new BackgroundGeometryBuilder { CornerRadius = 1 };
        builder.AddSegment(textView, new TextSegment { StartOffset = offset, Length = 1 });
        var geometry = builder.CreateGeometry();
        if (geometry != null)
            dc.DrawGeometry(HighlightBrush, HighlightPen, geometry);
    }

    private void UpdateBracketMatch()
    {
        int oldOpen = _openOffset;
        int oldClose = _closeOffset;
        // Both offsets are cleared first, so a caret with no brace beside it, or an unmatched
        // brace, leaves no highlight.
        _openOffset = -1;
        _closeOffset = -1;

        var doc = _editor.Document;
        int offset = _editor.CaretOffset;
        if (doc == null || offset < 0 || offset > doc.TextLength)
        {
            InvalidateIfChanged(oldOpen, oldClose);
            return;
        }

        char? charAtCaret = offset < doc.TextLength ? doc.GetCharAt(offset) : null;
        char? charBeforeCaret = offset > 0 ? doc.GetCharAt(offset - 1) : null;

        // The character after the caret wins: in "}{" with the caret between the two, the '{' is
        // matched, not the '}'.
        if (charAtCaret == '{')
        {
            FindMatchingClose(doc, offset);
        }
        else if (charAtCaret == '}')
        {
            FindMatchingOpen(doc, offset);
        }
        else if (charBeforeCaret == '{')
        {
            FindMatchingClose(doc, offset - 1);
        }
        else if (charBeforeCaret == '}')
        {
            FindMatchingOpen(doc, offset - 1);
        }

        InvalidateIfChanged(oldOpen, oldClose);
    }

    private void FindMatchingClose(TextDocument doc, int openPos)
    {
        // Depth starts at 1 for the opening brace. For "{a|{b}}" from offset 0, depth rises to 2
        // at the inner '{', drops to 1 at offset 5 and to 0 at offset 6, giving the pair (0, 6).
        // An escaped character is skipped along with its backslash, and finding no match leaves
        // both offsets at -1.
        int depth = 1;
        for (int i = openPos + 1; i < doc.TextLength; i++)
        {
            char c = doc.GetCharAt(i);
            if (c == '\\' && i + 1 < doc.TextLength) { i++; continue; }
            if (c == '{') depth++;
            else if (c == '}')
            {
                depth--;
                if (depth == 0)
                {
                    _openOffset = openPos;
                    _closeOffset = i;
                    return;
                }
            }
        }
    }

    private void FindMatchingOpen(TextDocument doc, int closePos)
    {
        int depth = 1;
        for (int i = closePos - 1; i >= 0; i--)
        {
            // Scanning backward, any character preceded by a backslash counts as escaped and is
            // ignored.
            if (i > 0 && doc.GetCharAt(i - 1) == '\\') continue;
            char c = doc.GetCharAt(i);
            if (c == '}') depth++;
            else if (c == '{')
            {
                depth--;
                if (depth == 0)
                {
                    _openOffset = i;
                    _closeOffset = closePos;
                    return;
                }
            }
        }
    }

    private void InvalidateIfChanged(int oldOpen, int oldClose)
    {
        // Also redraws when a pair disappears, so the old highlight is cleared.
        if (oldOpen != _openOffset || oldClose != _closeOffset)
            _editor.TextArea.TextView.InvalidateLayer(Layer);
    }
}
