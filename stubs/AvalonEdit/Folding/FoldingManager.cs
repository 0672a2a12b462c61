// Stand-in for ICSharpCode.AvalonEdit.Folding (not served), written from TorreTix's calls.
// A plain shell: foldings are accepted, but every line stays shown and no folding margin is drawn.
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Folding;

public class FoldingManager
{
    private FoldingManager()
    {
    }

    public static FoldingManager Install(TextArea textArea) => new();

    public void UpdateFoldings(IEnumerable<NewFolding> newFoldings, int firstErrorOffset)
    {
    }
}

public class NewFolding
{
    public NewFolding(int start, int end)
    {
        StartOffset = start;
        EndOffset = end;
    }

    public int StartOffset { get; }
    public int EndOffset { get; }
    public string? Name { get; set; }
}
