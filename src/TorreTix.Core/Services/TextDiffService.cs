namespace TorreTix.Core.Services;

/// <summary>One line of a line diff: kept, only in the left text, or only in the right text.</summary>
public sealed record DiffLine(DiffLineKind Kind, string Text);

/// <summary>
/// Line-by-line diff of two texts (Myers' shortest edit script), for the resume version,
/// page snapshot and sync conflict comparisons.
/// </summary>
public static class TextDiffService
{
    /// <summary>
    /// Lines of <paramref name="left"/> and <paramref name="right"/> in order: unchanged lines once,
    /// lines only in the left text as Removed, lines only in the right text as Added (within a
    /// changed block the removed lines come first).
    /// </summary>
    public static IReadOnlyList<DiffLine> DiffLines(string left, string right)
    {
        var a = SplitLines(left);
        var b = SplitLines(right);

        // Common head and tail need no search.
        int head = 0;
        while (head < a.Length && head < b.Length && a[head] == b[head]) head++;
        // The tail is bounded by length - head, so head and tail never overlap; e.g. a=[x],
        // b=[x,x] gives head 1, tail 0.
        int tail = 0;
        while (tail < a.Length - head && tail < b.Length - head && a[^(tail + 1)] == b[^(tail + 1)]) tail++;

        var result = new List<DiffLine>(a.Length + b.Length);
        for (int i = 0; i < head; i++) result.Add(new DiffLine(DiffLineKind.Unchanged, a[i]));
        // With tail 0, ^0 is the end index, so the slice runs to the last line.
        result.AddRange(Middle(a[head..^tail], b[head..^tail]));
        for (int i = a.Length - tail; i < a.Length; i++) result.Add(new DiffLine(DiffLineKind.Unchanged, a[i]));
        return result;
    }

    private static string[] SplitLines(string text)
        => string.IsNullOrEmpty(text) ? [] : text.Replace("\r\n", "\n").Split('\n');

    private static List<DiffLine> Middle(string[] a, string[] b)
    {
        int n = a.Length, m = b.Length, max = n + m;
        // v[max + k] holds diagonal k for k in [-max, max]; the extra slots cover the k±1 reads.
        var v = new int[2 * max + 2];
        var trace = new List<int[]>();

        // Forward search; before each round d, keep the previous round's furthest reach on the
        // diagonals k = x - y in [-d, d] (all the backtrack reads).
        for (int d = 0; d <= max; d++)
        {
            // The copy is taken before round d writes; its 2d+1 slots make index d + k diagonal k
            // in Backtrack.
            trace.Add(v[(max - d)..(max + d + 1)]);
            for (int k = -d; k <= d; k += 2)
            {
                // Step down from k+1 (a line of b) when that reaches further or k is the lower
                // edge; otherwise step right from k-1 (a line of a).
                int x = k == -d || (k != d && v[max + k - 1] < v[max + k + 1]) ? v[max + k + 1] : v[max + k - 1] + 1;
                int y = x - k;
                while (x < n && y < m && a[x] == b[y]) { x++; y++; }
                v[max + k] = x;
                if (x >= n && y >= m) return Backtrack(a, b, trace);
            }
        }
        return [];
    }

    private static List<DiffLine> Backtrack(string[] a, string[] b, List<int[]> trace)
    {
        var reversed = new List<DiffLine>();
        int x = a.Length, y = b.Length;
        for (int d = trace.Count - 1; d >= 0; d--)
        {
            var v = trace[d]; // v[d + k] is diagonal k
            int k = x - y;
            int prevK = k == -d || (k != d && v[d + k - 1] < v[d + k + 1]) ? k + 1 : k - 1;
            // Round 0 starts at the origin, which has no stored predecessor.
            int prevX = d == 0 ? 0 : v[d + prevK];
            int prevY = prevX - prevK;
            // Walking the snake backwards emits the matching lines as unchanged.
            while (x > prevX && y > prevY)
            {
                reversed.Add(new DiffLine(DiffLineKind.Unchanged, a[--x]));
                y--;
            }
            if (d == 0) break;
            // An unchanged x means the step was vertical, which is a line present only in b.
            if (x == prevX) reversed.Add(new DiffLine(DiffLineKind.Added, b[--y]));
            else reversed.Add(new DiffLine(DiffLineKind.Removed, a[--x]));
        }
        // Lines were collected from the end backwards, so the list is reversed into text order.
        reversed.Reverse();
        return reversed;
    }
}
