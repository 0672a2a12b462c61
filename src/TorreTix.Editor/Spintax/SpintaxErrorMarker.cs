/*
 * Draws wavy underlines at spintax diagnostic positions: red dotted for errors and yellow dotted
 * for any other severity. A diagnostic carries only a position, so each is marked with a fixed
 * three-character span starting there. That span is clipped to the end of the document given to
 * the constructor and split per visual line by BackgroundGeometryBuilder. UpdateDiagnostics
 * replaces the whole list, and each Draw reads it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using TorreTix.Spintax.Validation;

namespace TorreTix.Editor.Spintax;

public class SpintaxErrorMarker : IBackgroundRenderer
{
    private static readonly Pen ErrorPen;
    private static readonly Pen WarningPen;
    /// <summary>
    /// Bounds are checked against this document rather than the text view's.
    /// </summary>
    private readonly TextDocument _document;
    private IReadOnlyList<Diagnostic> _diagnostics = Array.Empty<Diagnostic>();

    static SpintaxErrorMarker()
    {
        var errorBrush = new SolidColorBrush(Color.FromRgb(0xF4, 0x47, 0x47));
        errorBrush.Freeze();
        ErrorPen = new Pen(errorBrush, 1) { DashStyle = DashStyles.Dot };
        ErrorPen.Freeze();

        var warningBrush = new SolidColorBrush(Color.FromRgb(0xCD, 0xCD, 0x00));
        warningBrush.Freeze();
        WarningPen = new Pen(warningBrush, 1) { DashStyle = DashStyles.Dot };
        WarningPen.Freeze();
    }

    public SpintaxErrorMarker(TextDocument document)
    {
        _document = document;
    }

    public KnownLayer Layer => KnownLayer.Selection;

    public void UpdateDiagnostics(IReadOnlyList<Diagnostic> diagnostics)
    {
        _diagnostics = diagnostics;
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // The stored list must not be null, since its Count is read; an empty list draws nothing.
        if (_diagnostics.Count == 0) return;

        foreach (var diag in _diagnostics)
        {
            // The position must point at a character inside the text; a diagnostic at or past the
            // end is skipped.
            if (diag.Position < 0 || diag.Position >= _document.TextLength) continue;

            int startPos = diag.Position;
            // With 10 characters, for example, a diagnostic at 8 covers only offsets 8 and 9
            // (length 2).
            int endPos = Math.Min(startPos + 3, _document.TextLength);
            int length = endPos - startPos;
            if (length <= 0) continue;

            Pen pen = diag.Severity == DiagnosticSeverity.Error ? ErrorPen : WarningPen;
            var segment = new TextSegment { StartOffset = startPos, Length = length };
            var rects = BackgroundGeometryBuilder.GetRectsForSegment(textView, segment, extendToFullWidthAtLineEnd: false);

            foreach (var rect in rects)
            {
                var y = rect.Bottom - 1;
                DrawWavyLine(drawingContext, pen, rect.Left, rect.Right, y);
            }
        }
    }

    private static void DrawWavyLine(DrawingContext dc, Pen pen, double startX, double endX, double y)
    {
        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            ctx.BeginFigure(new Point(startX, y), false, false);
            var step = 2.0;
            var amplitude = 2.0;
            bool up = true;
            // Makes a 2 px zigzag that starts on the baseline and rises 2 px first, ending up to 2
            // px short of endX.
            for (double x = startX + step; x < endX; x += step)
            {
                ctx.LineTo(new Point(x, y + (up ? -amplitude : 0)), true, false);
                up = !up;
            }
        }
        geom.Freeze();
        dc.DrawGeometry(null, pen, geom);
    }
}
