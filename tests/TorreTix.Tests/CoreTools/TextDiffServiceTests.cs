/*
 * Checks that TextDiffService.DiffLines produces a line diff with the fewest added and removed
 * lines. Both inputs must be rebuildable from the result, and \r\n counts the same as \n. Show
 * prints each line with a "-", "+" or "=" prefix so that a whole diff compares as one string.
 */
using TorreTix.Core.Services;

namespace TorreTix.Tests.CoreTools;

public class TextDiffServiceTests
{
    private static string Show(IEnumerable<DiffLine> lines)
        => string.Join(" ", lines.Select(l => (l.Kind switch { DiffLineKind.Removed => "-", DiffLineKind.Added => "+", _ => "=" }) + l.Text));

    [Fact]
    public void Compares_two_resume_versions_line_by_line()
    {
        var lines = TextDiffService.DiffLines("Ada\nEngineer\nLondon\n2019", "Ada\nSenior Engineer\nLondon\n2019");

        Assert.Equal("=Ada -Engineer +Senior Engineer =London =2019", Show(lines));
    }

    [Fact]
    public void Finds_the_shortest_set_of_changes()
    {
        // In the first case, dropping "a" and adding "e" keeps b, c and d as common lines, so only
        // two changes are needed.
        Assert.Equal("-a =b =c =d +e", Show(TextDiffService.DiffLines("a\nb\nc\nd", "b\nc\nd\ne")));
        Assert.Equal("-x =a +y =b -z", Show(TextDiffService.DiffLines("x\na\nb\nz", "a\ny\nb")));
    }

    [Fact]
    public void Line_endings_do_not_count_as_changes_and_empty_sides_are_all_added_or_removed()
    {
        // \r\n and \n are the same line break here, so the two texts compare as equal.
        Assert.All(TextDiffService.DiffLines("one\r\ntwo", "one\ntwo"), l => Assert.Equal(DiffLineKind.Unchanged, l.Kind));
        // An empty side has no lines at all, not one empty line, so everything on the other side
        // is added or removed.
        Assert.Equal("+p +q", Show(TextDiffService.DiffLines("", "p\nq")));
        Assert.Equal("-p", Show(TextDiffService.DiffLines("p", "")));
    }

    [Fact]
    public void Both_texts_can_be_rebuilt_from_the_diff()
    {
        // The fixed seed makes the 20 runs repeatable. Six possible line values give many repeated
        // lines, which makes matching harder.
        var random = new Random(7);
        string Text() => string.Join("\n", Enumerable.Range(0, 40).Select(_ => "l" + random.Next(6)));
        for (int i = 0; i < 20; i++)
        {
            string left = Text(), right = Text();
            var lines = TextDiffService.DiffLines(left, right);

            // Leaving out added lines must give back the left text exactly, and leaving out
            // removed lines the right one.
            Assert.Equal(left, string.Join("\n", lines.Where(l => l.Kind != DiffLineKind.Added).Select(l => l.Text)));
            Assert.Equal(right, string.Join("\n", lines.Where(l => l.Kind != DiffLineKind.Removed).Select(l => l.Text)));
        }
    }
}
