// Stand-in for ICSharpCode.AvalonEdit.Highlighting.Xshd (not served), written from TorreTix's calls.
// A plain shell: the .xshd rules are read for the definition's name only and never applied.
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd;

public static class HighlightingLoader
{
    /// <summary>Reads an .xshd document (malformed XML throws) into a definition named by its root.</summary>
    public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver resolver)
    {
        var root = XDocument.Load(reader).Root;
        return new XshdDefinition((string?)root?.Attribute("name") ?? string.Empty);
    }
}
