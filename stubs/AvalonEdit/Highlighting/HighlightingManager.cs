// Stand-in for ICSharpCode.AvalonEdit.Highlighting (not served), written from TorreTix's calls.
// A plain shell: .xshd definitions are only held, never applied (the text takes the editor's
// Foreground and the line transformers' colours only), and no built-in ones exist.
namespace ICSharpCode.AvalonEdit.Highlighting;

public interface IHighlightingDefinition
{
}

public interface IHighlightingDefinitionReferenceResolver
{
}

public class HighlightingManager : IHighlightingDefinitionReferenceResolver
{
    public static HighlightingManager Instance { get; } = new();

    private HighlightingManager()
    {
    }

    /// <summary>No built-in definitions ship with the stand-in: always null.</summary>
    public IHighlightingDefinition? GetDefinition(string name) => null;
}

internal sealed class XshdDefinition(string name) : IHighlightingDefinition
{
    public override string ToString() => name;
}
