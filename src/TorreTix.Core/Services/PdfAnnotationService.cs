/*
 * Adds sticky notes, text highlights and rubber stamps to a PDF file and returns the modified
 * document as a byte array, and also lists the annotations a file already holds. Each adding
 * method opens the file with PdfSharp in modify mode, attaches annotations to the chosen pages and
 * serialises the result through SaveToBytes. Highlighting takes two passes: PdfPig first reads
 * word bounding boxes, then PdfSharp writes the annotations, and page numbers change from 1-based
 * to 0-based between the passes. Font setup runs in the static constructor, before any method of
 * the type can be used.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig.Content;
using TorreTix.Core.Enums;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

public class PdfAnnotationService
{
    /// <summary>
    /// Largest gap in points between two word bottoms for GroupByLine to treat the words as one
    /// text line.
    /// </summary>
    private const double LineTolerance = 2;

    static PdfAnnotationService()
    {
        PdfFontSetup.EnsureInitialized();
    }

    public byte[] AddStickyNote(string filePath, int pageNumber, string title, string content,
        StickyNoteIcon icon = StickyNoteIcon.Comment, AnnotationColor color = AnnotationColor.Yellow)
    {
        using var doc = PdfReader.Open(filePath, PdfDocumentOpenMode.Modify);
        // Public page numbers are 1-based, so an out-of-range value throws here before the 0-based
        // Pages indexer is reached.
        ValidatePageNumber(pageNumber, doc.PageCount);
        var page = doc.Pages[pageNumber - 1];

        // Position: place in bottom-right corner with some margin
        double x = page.Width.Point - 50;
        double y = 50 - 24; // PDF space starts at the bottom: icon 26 pt above the bottom edge

        // On a 612 pt wide page, the 24 pt icon square below spans x 562 to 586 and y 26 to 50.
        var annotation = new PdfTextAnnotation
        {
            Title = title ?? string.Empty,
            Contents = content,
            Icon = MapIcon(icon),
            Color = MapColor(color),
            Opacity = 1.0,
            Flags = PdfAnnotationFlags.Print
        };

        // The annotation rectangle defines the clickable/visible area for the icon
        annotation.Rectangle = new PdfRectangle(new XPoint(x, y), new XPoint(x + 24, y + 24));

        page.Annotations.Add(annotation);
        return SaveToBytes(doc);
    }

    /// <summary>
    /// Adds one highlight annotation per occurrence of the search text, so a page with three
    /// matches gets three annotations.
    /// </summary>
    public byte[] AddHighlight(string filePath, string searchText, int? pageNumber = null,
        AnnotationColor color = AnnotationColor.Yellow)
    {
        if (string.IsNullOrWhiteSpace(searchText))
            throw new ArgumentException("Search text cannot be empty.", nameof(searchText));

        // First pass: find text coordinates (PdfPig is read-only, returns point coordinates)
        var matches = FindTextCoordinates(filePath, searchText, pageNumber);
        // An out-of-range pageNumber has already thrown inside FindTextCoordinates, so reaching
        // this point means the text was genuinely absent.
        if (matches.Count == 0)
        {
            var scope = pageNumber.HasValue ? $"page {pageNumber}" : "any page";
            throw new InvalidOperationException($"Text \"{searchText}\" was not found on {scope}.");
        }

        // Second pass: open with PdfSharp and add highlight annotations
        using var doc = PdfReader.Open(filePath, PdfDocumentOpenMode.Modify);
        var rgb = MapColorToArray(color);
        // Each entry is a single occurrence with its page index already 0-based, which is why it
        // indexes doc.Pages directly.
        foreach (var (pageIndex, wordBoundsList) in matches)
        {
            var page = doc.Pages[pageIndex];

            // Group words by their text line (same baseline)
            var lineGroups = GroupByLine(wordBoundsList);
            var quadPoints = new List<double>();
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;

            foreach (var group in lineGroups)
            {
                // Words (100,700,140,712) and (145,700,190,712) merge into the quad 100,712,
                // 190,712, 100,700, 190,700: top-left, top-right, bottom-left, bottom-right.
                double x0 = group.Min(b => b.Left);
                double y0 = group.Min(b => b.Bottom);
                double x1 = group.Max(b => b.Right);
                double y1 = group.Max(b => b.Top);

                // QuadPoints for a single horizontal highlight span
                quadPoints.AddRange(new[] { x0, y1, x1, y1, x0, y0, x1, y0 });
                // The union of all line boxes becomes the annotation's Rect, so the rectangle
                // encloses every quad.
                minX = Math.Min(minX, x0);
                minY = Math.Min(minY, y0);
                maxX = Math.Max(maxX, x1);
                maxY = Math.Max(maxY, y1);
            }

            // PdfSharp has no PdfHighlightAnnotation — build one manually with Subtype /Highlight
            var highlight = new PdfTextAnnotation
            {
                Rectangle = new PdfRectangle(new XPoint(minX, minY), new XPoint(maxX, maxY)),
                Contents = searchText,
                Flags = PdfAnnotationFlags.Print
            };
            // Replaces the text subtype written for PdfTextAnnotation, so viewers render the
            // dictionary as a highlight that uses /QuadPoints.
            highlight.Elements.SetName("/Subtype", "/Highlight");
            // Colour and opacity so the highlight is visible in viewers
            var colorArray = new PdfArray(doc);
            // /C takes colour components from 0 to 1, which is why MapColorToArray is used here
            // rather than the XColor mapping.
            foreach (var c in rgb)
                colorArray.Elements.Add(new PdfReal(c));
            highlight.Elements["/C"] = colorArray;
            // Opacity is fixed at 0.4 for every colour.
            highlight.Elements["/CA"] = new PdfReal(0.4);
            // QuadPoint coordinates for the highlight area
            var quadArray = new PdfArray(doc);
            foreach (var qp in quadPoints)
                quadArray.Elements.Add(new PdfReal(qp));
            highlight.Elements["/QuadPoints"] = quadArray;
            page.Annotations.Add(highlight);
        }

        return SaveToBytes(doc);
    }

    /// <summary>
    /// Without a page number, every page gets a stamp; stampType is mapped by MapStampType, which
    /// falls back to Draft.
    /// </summary>
    public byte[] AddStamp(string filePath, string stampType, int? pageNumber = null)
    {
        using var doc = PdfReader.Open(filePath, PdfDocumentOpenMode.Modify);
        var targetPages = GetTargetPages(doc, pageNumber);

        foreach (int pageIndex in targetPages)
        {
            var page = doc.Pages[pageIndex];

            // The stamp box is 200 by 60 pt around the page centre, so a 612 by 792 page gets the
            // box (206,366) to (406,426).
            double centerX = page.Width.Point / 2;
            double centerY = page.Height.Point / 2;

            // NoZoom keeps the stamp at a fixed size when the viewer zooms.
            var stamp = new PdfRubberStampAnnotation
            {
                Icon = MapStampType(stampType),
                Flags = PdfAnnotationFlags.NoZoom | PdfAnnotationFlags.Print
            };
            // Centre the stamp on the page
            stamp.Rectangle = new PdfRectangle(
                new XPoint(centerX - 100, centerY - 30),
                new XPoint(centerX + 100, centerY + 30));

            page.Annotations.Add(stamp);
        }

        return SaveToBytes(doc);
    }

    /// <summary>
    /// Reads annotations with PdfPig and reports 1-based page numbers, the annotation type as its
    /// enum name, and an empty string in place of null content.
    /// </summary>
    public IReadOnlyList<PdfAnnotationInfo> GetAnnotations(string filePath)
    {
        using var doc = UglyToad.PdfPig.PdfDocument.Open(filePath);
        var result = new List<PdfAnnotationInfo>();

        for (int p = 1; p <= doc.NumberOfPages; p++)
        {
            var page = doc.GetPage(p);
            foreach (var annotation in page.GetAnnotations())
            {
                result.Add(new PdfAnnotationInfo(
                    PageNumber: p,
                    Type: annotation.Type.ToString(),
                    Content: annotation.Content ?? string.Empty,
                    Left: annotation.Rectangle.Left,
                    Bottom: annotation.Rectangle.Bottom,
                    Right: annotation.Rectangle.Right,
                    Top: annotation.Rectangle.Top));
            }
        }

        return result;
    }

    /// <summary>
    /// Finds text coordinates using UglyToad.PdfPig (read-only).
    /// Splits multi-word search text into consecutive words and finds matches.
    /// Returns a list of (pageIndex, wordBounds[]) tuples where each tuple
    /// represents one match (all words of search text found in sequence).
    /// </summary>
    private static List<(int pageIndex, List<WordBounds> words)> FindTextCoordinates(
        string filePath, string searchText, int? pageNumber)
    {
        var results = new List<(int, List<WordBounds>)>();
        using var doc = UglyToad.PdfPig.PdfDocument.Open(filePath);

        // Splits only on spaces, so a tab or newline inside the search text stays part of a word.
        var searchWords = searchText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (searchWords.Length == 0) return results;

        int startPage = pageNumber.HasValue ? pageNumber.Value : 1;
        int endPage = pageNumber.HasValue ? pageNumber.Value : doc.NumberOfPages;

        // Uses the same range check and message as ValidatePageNumber, but against PdfPig's page
        // count.
        if (pageNumber.HasValue && (pageNumber.Value < 1 || pageNumber.Value > doc.NumberOfPages))
            throw new ArgumentOutOfRangeException(nameof(pageNumber),
                $"Page {pageNumber} is out of range. Document has {doc.NumberOfPages} pages.");

        for (int p = startPage; p <= endPage; p++)
        {
            var page = doc.GetPage(p);
            var words = page.GetWords().ToList();

            // Slide a window through the words list to find consecutive matches
            for (int i = 0; i <= words.Count - searchWords.Length; i++)
            {
                bool allMatch = true;
                for (int j = 0; j < searchWords.Length; j++)
                {
                    // The comparison is a case-insensitive substring test, not equality, so "cat"
                    // matches the word "Concatenate".
                    if (!words[i + j].Text.Contains(searchWords[j], StringComparison.OrdinalIgnoreCase))
                    {
                        allMatch = false;
                        break;
                    }
                }

                if (!allMatch) continue;

                var matchBounds = new List<WordBounds>();
                for (int j = 0; j < searchWords.Length; j++)
                {
                    var bbox = words[i + j].BoundingBox;
                    matchBounds.Add(new WordBounds(bbox.Left, bbox.Bottom, bbox.Right, bbox.Top));
                }

                // PdfPig pages are 1-based, and subtracting one gives the index that PdfSharp's
                // Pages expects.
                results.Add((p - 1, matchBounds)); // page index is 0-based
            }
        }

        return results;
    }

    /// <summary>
    /// Groups word bounds by line — words that share the same Bottom edge (within tolerance)
    /// belong to the same line and will produce one highlight rectangle.
    /// </summary>
    private static List<List<WordBounds>> GroupByLine(List<WordBounds> words)
    {
        // An empty input yields no groups rather than failing on sorted[0].
        if (words.Count == 0) return new();

        // PDF y grows upward, so the lowest line comes first, with words ordered left to right
        // within a line.
        var sorted = words.OrderBy(w => w.Bottom).ThenBy(w => w.Left).ToList();
        var groups = new List<List<WordBounds>>();
        var currentGroup = new List<WordBounds> { sorted[0] };
        double currentBottom = sorted[0].Bottom;

        for (int i = 1; i < sorted.Count; i++)
        {
            // Each word is compared with the group's first bottom, not the previous word's, so
            // drift cannot chain: bottoms 100, 101.5 and 103 form two groups, because 103 is 3 pt
            // from 100.
            if (Math.Abs(sorted[i].Bottom - currentBottom) <= LineTolerance)
            {
                currentGroup.Add(sorted[i]);
            }
            else
            {
                groups.Add(currentGroup);
                currentGroup = new List<WordBounds> { sorted[i] };
                currentBottom = sorted[i].Bottom;
            }
        }

        groups.Add(currentGroup);
        return groups;
    }

    private static void ValidatePageNumber(int pageNumber, int pageCount)
    {
        if (pageNumber < 1 || pageNumber > pageCount)
            throw new ArgumentOutOfRangeException(nameof(pageNumber),
                $"Page {pageNumber} is out of range. Document has {pageCount} pages.");
    }

    /// <summary>
    /// Returns 0-based page indexes: one for a given page, otherwise every page in order.
    /// </summary>
    private static List<int> GetTargetPages(PdfDocument doc, int? pageNumber)
    {
        if (pageNumber.HasValue)
        {
            ValidatePageNumber(pageNumber.Value, doc.PageCount);
            return new List<int> { pageNumber.Value - 1 };
        }

        return Enumerable.Range(0, doc.PageCount).ToList();
    }

    /// <summary>
    /// Any enum value not listed falls back to the Comment icon.
    /// </summary>
    private static PdfTextAnnotationIcon MapIcon(StickyNoteIcon icon) => icon switch
    {
        StickyNoteIcon.Comment => PdfTextAnnotationIcon.Comment,
        StickyNoteIcon.Note => PdfTextAnnotationIcon.Note,
        StickyNoteIcon.Key => PdfTextAnnotationIcon.Key,
        StickyNoteIcon.Help => PdfTextAnnotationIcon.Help,
        _ => PdfTextAnnotationIcon.Comment
    };

    /// <summary>
    /// These RGB values match MapColorToArray: for example, 200/255 ≈ 0.78 for green and 105/255 ≈
    /// 0.41 for pink.
    /// </summary>
    private static XColor MapColor(AnnotationColor color) => color switch
    {
        AnnotationColor.Yellow => XColor.FromArgb(255, 255, 255, 0),
        AnnotationColor.Green => XColor.FromArgb(255, 0, 200, 0),
        AnnotationColor.Blue => XColor.FromArgb(255, 0, 128, 255),
        AnnotationColor.Pink => XColor.FromArgb(255, 255, 105, 180),
        _ => XColor.FromArgb(255, 255, 255, 0)
    };

    private static double[] MapColorToArray(AnnotationColor color) => color switch
    {
        AnnotationColor.Yellow => new[] { 1.0, 1.0, 0.0 },
        AnnotationColor.Green => new[] { 0.0, 0.78, 0.0 },
        AnnotationColor.Blue => new[] { 0.0, 0.5, 1.0 },
        AnnotationColor.Pink => new[] { 1.0, 0.41, 0.71 },
        _ => new[] { 1.0, 1.0, 0.0 }
    };

    /// <summary>
    /// The name match ignores case, and Enum.TryParse also accepts numeric strings, including
    /// numbers outside the defined names; anything else becomes Draft.
    /// </summary>
    private static PdfRubberStampAnnotationIcon MapStampType(string stampType)
    {
        if (Enum.TryParse<PdfRubberStampAnnotationIcon>(stampType, true, out var icon))
            return icon;
        return PdfRubberStampAnnotationIcon.Draft;
    }

    /// <summary>
    /// Saves into memory and returns the bytes, so the file opened from disk is not overwritten by
    /// this class.
    /// </summary>
    private static byte[] SaveToBytes(PdfDocument doc)
    {
        using var ms = new MemoryStream();
        doc.Save(ms, closeStream: false);
        return ms.ToArray();
    }

    /// <summary>
    /// Word box in PDF points with the origin at the bottom-left, taken from PdfPig bounding boxes.
    /// </summary>
    private record struct WordBounds(double Left, double Bottom, double Right, double Top);
}
