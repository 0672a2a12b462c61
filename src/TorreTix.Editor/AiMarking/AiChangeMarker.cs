/*
 * Paints a translucent background over a list of offset ranges in an AvalonEdit text view; ranges
 * are added one at a time and removed only all together by Clear.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace TorreTix.Editor.AiMarking;

public class AiChangeMarker : IBackgroundRenderer
{
    private static readonly Brush ChangeBrush = new SolidColorBrush(Color.FromArgb(48, 76, 175, 80));
    /// <summary>
    /// Plain offsets not tied to the document, so they do not move with edits; Draw skips any that
    /// fall outside the current text.
    /// </summary>
    private readonly List<TextSegment> _regions = new();

    static AiChangeMarker()
    {
        ChangeBrush.Freeze();
    }

    public KnownLayer Layer => KnownLayer.Selection;
    public bool HasRegions => _regions.Count > 0;

    public void AddRegion(int offset, int length)
    {
        _regions.Add(new TextSegment { StartOffset = offset, Length = length });
    }

    public void Clear()
    {
        _regions.Clear();
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (_regions.Count == 0)
            return;

        foreach (var region in _regions)
        {
            // Example: with 100 characters of text, a region at 95 of length 10 ends at 105 and is
            // not drawn.
            if (region.StartOffset < 0 || region.StartOffset + region.Length > textView.Document.TextLength)
                continue;
            var builder = new BackgroundGeometryBuilder
            {
                AlignToWholePixels = true,
                CornerRadius = 1
            };
            builder.AddSegment(textView, region);
            var geometry = builder.CreateGeometry();
            if (geometry != null)
                drawingContext.DrawGeometry(ChangeBrush, null, geometry);
        }
    }
}
