/*
 * Checks how AnnotationService.AdjustRangesForTextChange moves, grows, cuts or removes annotation
 * ranges after an edit. Each edit is given as a start position, a count of added characters and a
 * count of removed characters. The helpers build annotations that differ only in range and reduce
 * the result to (start, length) pairs.
 */
using TorreTix.Core.Services;

namespace TorreTix.Tests.CoreTools;

public class AnnotationServiceTests
{
    private readonly AnnotationService _service = new();

    /// <summary>
    /// Every field except start and length is fixed, so the assertions depend only on the range.
    /// </summary>
    private static EditorAnnotation At(int start, int length)
        => new(1, start, length, AnnotationType.Comment, "me", "note", null, null, DateTime.UtcNow, false);

    /// <summary>
    /// Projects each adjusted annotation to its (start, length) pair, keeping the input order, so
    /// one array comparison covers all of them.
    /// </summary>
    private (int Start, int Length)[] Adjust(int changeStart, int added, int removed, params EditorAnnotation[] annotations)
        => _service.AdjustRangesForTextChange(annotations, changeStart, added, removed)
            .Select(a => (a.RangeStart, a.RangeLength)).ToArray();

    [Fact]
    public void Typing_moves_later_annotations_and_grows_the_one_typed_into()
    {
        // "0123456789": annotations over 0-2, 4-6 and 8-9; three characters typed at 5.
        var result = Adjust(5, 3, 0, At(0, 2), At(4, 2), At(8, 2));

        // Range 4-5 contains position 5, so it grows by the 3 typed characters to length 5. Range
        // 8-9 lies after the edit and moves right by 3 to start at 11. Range 0-1 lies before the
        // edit and stays put.
        Assert.Equal([(0, 2), (4, 5), (11, 2)], result);
    }

    [Fact]
    public void Typing_at_an_edge_does_not_extend_the_annotation()
    {
        // At(3, 2) ends at position 5, so typing exactly there leaves it unchanged.
        Assert.Equal([(3, 2)], Adjust(5, 1, 0, At(3, 2)));
        // Typing at its start, position 3, pushes the whole range right by one instead of growing
        // it.
        Assert.Equal([(4, 2)], Adjust(3, 1, 0, At(3, 2)));
    }

    [Fact]
    public void Deleting_cuts_overlapped_annotations_and_marks_removed_ones()
    {
        // Characters 3..7 are deleted and "X" typed in their place.
        var result = Adjust(3, 1, 5, At(1, 4), At(4, 2), At(6, 4), At(2, 8), At(0, 1));

        // With 5 removed and 1 added, At(1,4) keeps 1-2. At(4,2) lies wholly inside the deletion
        // and comes back with length -1. At(6,4) keeps 8-9, which now start at 3+1=4. At(2,8)
        // loses 5 and gains the 1 typed character, giving 8-5+1=4.
        Assert.Equal([(1, 2), (4, -1), (4, 2), (2, 4), (0, 1)], result);
    }
}
