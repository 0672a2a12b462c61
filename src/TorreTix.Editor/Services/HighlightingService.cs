/*
 * Maps file extensions to AvalonEdit highlighting definitions. Markdown comes from an XSHD
 * resource embedded in this assembly and loaded once; every other definition is looked up by name
 * in the shared HighlightingManager.
 */
using System.Reflection;
using System.Xml;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;

namespace TorreTix.Editor.Services;

public static class HighlightingService
{
    private static IHighlightingDefinition? _markdownHighlighting;

    public static IHighlightingDefinition? GetMarkdownHighlighting()
    {
        // The parsed definition is cached in a static field after the first successful load. A
        // missing resource returns null without caching anything, so later calls try again.
        if (_markdownHighlighting != null) return _markdownHighlighting;

        var assembly = Assembly.GetExecutingAssembly();
        const string resourceName = "TorreTix.Editor.Highlighting.MarkdownHighlighting.xshd";
        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null) return null;

        using var reader = new XmlTextReader(stream);
        _markdownHighlighting = HighlightingLoader.Load(reader, HighlightingManager.Instance);
        return _markdownHighlighting;
    }

    public static IHighlightingDefinition? GetHighlightingForExtension(string extension)
    {
        // Matching ignores case and expects the leading dot, so ".MD" gives Markdown; a null
        // extension throws, and unknown extensions give null.
        return extension.ToLowerInvariant() switch
        {
            ".md" or ".markdown" => GetMarkdownHighlighting(),
            ".html" or ".htm" => HighlightingManager.Instance.GetDefinition("HTML"),
            ".xml" => HighlightingManager.Instance.GetDefinition("XML"),
            ".css" => HighlightingManager.Instance.GetDefinition("CSS"),
            ".js" => HighlightingManager.Instance.GetDefinition("JavaScript"),
            ".json" => HighlightingManager.Instance.GetDefinition("Json"),
            _ => null,
        };
    }
}
