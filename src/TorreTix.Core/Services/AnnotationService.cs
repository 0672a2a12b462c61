namespace TorreTix.Core.Services;

/// <summary>
/// Keeps editor annotations (comments and tracked changes) on the text they mark while the
/// document is edited.
/// </summary>
public class AnnotationService
{
    /// <summary>
    /// Returns the annotations, in the same order and count, with their ranges moved for an edit
    /// that removed <paramref name="charsRemoved"/> characters at <paramref name="changeStart"/>
    /// and inserted <paramref name="charsAdded"/> there. Annotations before the edit stay, those
    /// after it shift; an edit inside an annotation grows or shrinks it. An annotation whose whole
    /// text was removed comes back with <c>RangeLength = -1</c>: the caller deletes it.
    /// </summary>
    public IReadOnlyList<EditorAnnotation> AdjustRangesForTextChange(
        IReadOnlyList<EditorAnnotation> annotations, int changeStart, int charsAdded, int charsRemoved)
    {
        // Example: an annotation at 10 with length 5. Deleting 1 and typing 3 at 12 gives length
        // 7; deleting 2 at 3 moves it to 8.
        var removedEnd = changeStart + charsRemoved;
        var delta = charsAdded - charsRemoved;
        // Sized to the input, since every annotation yields exactly one entry.
        var result = new List<EditorAnnotation>(annotations.Count);

        foreach (var a in annotations)
        {
            var start = a.RangeStart;
            var end = a.RangeStart + a.RangeLength;

            // A zero-length annotation sitting at changeStart lands here and stays put.
            if (end <= changeStart)
            {
                // Wholly before the edit: typing right after an annotation does not extend it.
                result.Add(a);
            }
            else if (start >= removedEnd)
            {
                // Wholly after the edit: typing right before an annotation does not extend it.
                result.Add(a with { RangeStart = start + delta });
            }
            else if (start >= changeStart && end <= removedEnd)
            {
                // Its whole text (or, for a zero-length annotation, its place) was removed.
                result.Add(a with { RangeLength = -1 });
            }
            else if (start < changeStart)
            {
                // The edit starts inside it: an edit wholly inside replaces text of the annotation;
                // one running past its end cuts it back to the edit's start.
                var length = removedEnd <= end ? a.RangeLength - charsRemoved + charsAdded : changeStart - start;
                // Cut-back example: removing 10 characters at 12 from that annotation leaves
                // length 12 − 10 = 2.
                result.Add(a with { RangeLength = length });
            }
            else
            {
                // It starts inside the removed text and runs past it: its surviving tail now
                // begins after the inserted text.
                result.Add(a with { RangeStart = changeStart + charsAdded, RangeLength = end - removedEnd });
            }
        }

        return result;
    }
}
