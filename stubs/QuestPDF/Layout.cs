// Stand-in for the QuestPDF package (not served), written from TorreTix's callers (ResumePdfExportService).
// Layout: every element, given a width, turns into a list of slices (a height and how to draw it) stacked
// top to bottom; the page flows slices onto new pages where they no longer fit. Text wraps at spaces.
using System.Globalization;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

internal enum TextAlign { Left, Center, Right }

/// <summary>A piece of the layout that is never split: its height and how to draw it at (left, top).</summary>
internal readonly record struct Slice(double Height, Action<XGraphics, double, double>? Draw);

internal sealed record LayoutContext(XGraphics Measure, FontCache Fonts, TextStyle Style, TextAlign Align);

internal sealed class FontCache
{
    // Any family works: the resolver in use picks the face (see InstalledFonts).
    private const string Family = "Arial";
    private readonly Dictionary<(double, bool), XFont> _fonts = [];

    public XFont Get(double size, bool bold)
    {
        if (!_fonts.TryGetValue((size, bold), out var font))
            _fonts[(size, bold)] = font = new XFont(Family, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        return font;
    }
}

internal abstract class Element
{
    public abstract IEnumerable<Slice> Layout(double width, LayoutContext context);
}

/// <summary>A slot holding at most one child element; Owner is the decoration the slot is the inside of.</summary>
internal sealed class Container : Element, IContainer
{
    private Element? _child;

    public Element? Owner { get; init; }

    public T Set<T>(T element) where T : Element
    {
        if (_child is not null)
            throw new InvalidOperationException("A container holds only one child.");
        _child = element;
        return element;
    }

    public override IEnumerable<Slice> Layout(double width, LayoutContext context) =>
        _child?.Layout(width, context) ?? [];
}

internal abstract class Decoration : Element
{
    protected Decoration() => Inner = new Container { Owner = this };

    public Container Inner { get; }
}

internal sealed class AlignElement(TextAlign align) : Decoration
{
    public override IEnumerable<Slice> Layout(double width, LayoutContext context) =>
        Inner.Layout(width, context with { Align = align });
}

internal sealed class PaddingElement : Decoration
{
    public float Left { get; init; }
    public float Top { get; init; }
    public float Bottom { get; init; }

    public override IEnumerable<Slice> Layout(double width, LayoutContext context)
    {
        if (Top > 0)
            yield return new Slice(Top, null);
        foreach (var slice in Inner.Layout(Math.Max(0, width - Left), context))
        {
            var draw = slice.Draw;
            yield return draw is null ? slice : slice with { Draw = (g, x, y) => draw(g, x + Left, y) };
        }
        if (Bottom > 0)
            yield return new Slice(Bottom, null);
    }
}

internal sealed class BorderElement : Decoration
{
    public float Thickness { get; init; }
    public string Color { get; set; } = "#000000";

    public override IEnumerable<Slice> Layout(double width, LayoutContext context)
    {
        var slices = Inner.Layout(width, context).ToList();
        var last = slices.Count > 0 ? slices[^1] : new Slice(0, null);
        var pen = new XPen(ParseColor(Color), Thickness);
        if (slices.Count > 0)
            slices.RemoveAt(slices.Count - 1);
        slices.Add(new Slice(last.Height + Thickness, (g, x, y) =>
        {
            last.Draw?.Invoke(g, x, y);
            var lineY = y + last.Height + Thickness / 2;
            g.DrawLine(pen, x, lineY, x + width, lineY);
        }));
        return slices;
    }

    /// <summary>
    /// Alpha is always forced to opaque, so an eight-digit #AARRGGBB value such as #80FF0000 draws
    /// as solid red here, while QuestPDF keeps its transparency.
    /// </summary>
    private static XColor ParseColor(string hex) =>
        XColor.FromArgb(unchecked((int)(0xFF000000 | uint.Parse(hex.TrimStart('#'), NumberStyles.HexNumber))));
}

internal sealed class ColumnElement : Element
{
    public float Spacing { get; set; }
    public List<Container> Items { get; } = [];

    public override IEnumerable<Slice> Layout(double width, LayoutContext context)
    {
        for (int i = 0; i < Items.Count; i++)
        {
            if (i > 0 && Spacing > 0)
                yield return new Slice(Spacing, null);
            foreach (var slice in Items[i].Layout(width, context))
                yield return slice;
        }
    }
}

internal sealed record RowItem(Container Content, float Size, bool Relative);

/// <summary>Items side by side: constant items get their width, relative items share the rest by weight.
/// A row is kept on one page.</summary>
internal sealed class RowElement : Element
{
    public List<RowItem> Items { get; } = [];

    public override IEnumerable<Slice> Layout(double width, LayoutContext context)
    {
        double constant = Items.Where(i => !i.Relative).Sum(i => i.Size);
        double weights = Items.Where(i => i.Relative).Sum(i => i.Size);
        double share = weights > 0 ? Math.Max(0, width - constant) / weights : 0;

        var columns = new List<(double X, List<Slice> Slices)>();
        double x = 0, height = 0;
        foreach (var item in Items)
        {
            double itemWidth = item.Relative ? item.Size * share : item.Size;
            var slices = item.Content.Layout(itemWidth, context).ToList();
            columns.Add((x, slices));
            height = Math.Max(height, slices.Sum(s => s.Height));
            x += itemWidth;
        }
        if (height <= 0)
            yield break;

        yield return new Slice(height, (g, left, top) =>
        {
            foreach (var (offset, slices) in columns)
            {
                double y = top;
                foreach (var slice in slices)
                {
                    slice.Draw?.Invoke(g, left + offset, y);
                    y += slice.Height;
                }
            }
        });
    }
}

internal sealed class TextSpan(string text)
{
    public string Text { get; } = text;
    public TextStyle Style { get; set; } = new();
}

/// <summary>Spans of text wrapped into lines at spaces (and inside words longer than a line);
/// each line is one slice.</summary>
internal sealed partial class TextElement : Element
{
    public List<TextSpan> Spans { get; } = [];
    public TextStyle Style { get; set; } = new();

    private sealed record Run(string Text, XFont Font, double Spacing, double Width);

    [GeneratedRegex(@"\n|[^\S\n]+|\S+")]
    private static partial Regex Tokens();

    public override IEnumerable<Slice> Layout(double width, LayoutContext context)
    {
        var lines = new List<List<Run>>();
        var line = new List<Run>();
        var spaces = new List<Run>();
        double lineWidth = 0;
        XFont lastFont = Font(new TextStyle(), context, out _);

        void Break()
        {
            lines.Add(line);
            line = [];
            spaces.Clear();
            lineWidth = 0;
        }

        foreach (var span in Spans)
        {
            var font = lastFont = Font(span.Style, context, out double spacing);
            foreach (Match token in Tokens().Matches(span.Text.Replace("\r", "")))
            {
                var run = Measure(token.Value, font, spacing, context.Measure);
                if (token.Value == "\n")
                    Break();
                else if (string.IsNullOrWhiteSpace(token.Value))
                {
                    if (line.Count > 0)
                        spaces.Add(run);
                }
                else
                {
                    double pending = spaces.Sum(s => s.Width);
                    if (line.Count > 0 && lineWidth + pending + run.Width > width)
                        Break();
                    else
                    {
                        line.AddRange(spaces);
                        lineWidth += pending;
                        spaces.Clear();
                    }
                    // A word wider than the line is cut where it no longer fits.
                    while (run.Width > width && run.Text.Length > 1)
                    {
                        int fit = 1;
                        while (fit < run.Text.Length - 1 &&
                               Measure(run.Text[..(fit + 1)], font, spacing, context.Measure).Width <= width)
                            fit++;
                        line.Add(Measure(run.Text[..fit], font, spacing, context.Measure));
                        Break();
                        run = Measure(run.Text[fit..], font, spacing, context.Measure);
                    }
                    line.Add(run);
                    lineWidth += run.Width;
                }
            }
        }
        if (line.Count > 0 || lines.Count == 0)
            lines.Add(line);

        foreach (var runs in lines)
            yield return LineSlice(runs, lastFont, width, context.Align);
    }

    private static Slice LineSlice(List<Run> runs, XFont emptyLineFont, double width, TextAlign align)
    {
        var fonts = runs.Count > 0 ? runs.Select(r => r.Font).ToList() : [emptyLineFont];
        double ascent = fonts.Max(f => f.Size * f.CellAscent / f.Metrics.UnitsPerEm);
        double height = fonts.Max(f => f.GetHeight());
        double lineWidth = runs.Sum(r => r.Width);
        double offset = align switch
        {
            TextAlign.Right => width - lineWidth,
            TextAlign.Center => (width - lineWidth) / 2,
            _ => 0
        };

        return new Slice(height, (g, left, top) =>
        {
            double x = left + offset, baseline = top + ascent;
            foreach (var run in runs)
            {
                if (run.Spacing == 0)
                    g.DrawString(run.Text, run.Font, XBrushes.Black, x, baseline);
                else
                {
                    double cx = x;
                    foreach (var ch in run.Text)
                    {
                        var s = ch.ToString();
                        g.DrawString(s, run.Font, XBrushes.Black, cx, baseline);
                        cx += g.MeasureString(s, run.Font).Width + run.Spacing;
                    }
                }
                x += run.Width;
            }
        });
    }

    private XFont Font(TextStyle spanStyle, LayoutContext context, out double spacing)
    {
        double size = spanStyle.Size ?? Style.Size ?? context.Style.Size ?? 12;
        bool bold = spanStyle.IsBold ?? Style.IsBold ?? context.Style.IsBold ?? false;
        spacing = (spanStyle.Spacing ?? Style.Spacing ?? context.Style.Spacing ?? 0) * size;
        return context.Fonts.Get(size, bold);
    }

    private static Run Measure(string text, XFont font, double spacing, XGraphics measure)
    {
        double width = text == "\n" ? 0 : measure.MeasureString(text, font).Width + spacing * text.Length;
        return new Run(text, font, spacing, width);
    }
}
