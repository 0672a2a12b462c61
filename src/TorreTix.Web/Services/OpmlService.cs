/*
 * Parses OPML into flat subscription entries and writes entries back out as OPML. Import walks the
 * body's outline tree recursively, treating outlines with an xmlUrl as feeds and any other outline
 * as a folder whose title is passed down to its children; export groups entries by folder into a
 * single level of folder outlines.
 */
using System.Xml.Linq;

namespace TorreTix.Web.Services;

/// <summary>A feed subscription as OPML carries it; <see cref="Folder"/> is the enclosing outline's title.</summary>
public record OpmlExportEntry(string Title, string XmlUrl, string? HtmlUrl, string? Folder);

/// <summary>Reads and writes OPML 2.0 subscription lists.</summary>
public class OpmlService
{
    public IReadOnlyList<OpmlExportEntry> ImportOpml(string xml)
    {
        // Malformed XML makes XDocument.Parse throw; a document without a body element yields an
        // empty list.
        var body = XDocument.Parse(xml).Root?.Element("body");
        var entries = new List<OpmlExportEntry>();
        if (body is not null) Collect(body, null, entries);

        // Entries with the same feed URL, compared case-insensitively, keep only their first
        // occurrence.
        return entries.DistinctBy(e => e.XmlUrl, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void Collect(XElement parent, string? folder, List<OpmlExportEntry> entries)
    {
        foreach (var outline in parent.Elements("outline"))
        {
            var title = Attr(outline, "title") ?? Attr(outline, "text") ?? string.Empty;
            var xmlUrl = Attr(outline, "xmlUrl");
            // Only the innermost folder title is kept: a feed inside folder B inside folder A gets
            // Folder "B".
            if (!string.IsNullOrWhiteSpace(xmlUrl))
                entries.Add(new OpmlExportEntry(title, xmlUrl.Trim(), Attr(outline, "htmlUrl"), folder));
            else
                Collect(outline, title, entries);
        }
    }

    /// <summary>
    /// Attribute names match case-insensitively, so xmlurl and XMLURL are read as xmlUrl.
    /// </summary>
    private static string? Attr(XElement element, string name) =>
        element.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

    public string ExportOpml(IEnumerable<OpmlExportEntry> entries, string title)
    {
        var body = new XElement("body");
        // Blank or whitespace folder names are grouped with null ones and written at the top
        // level.
        foreach (var group in entries.GroupBy(e => string.IsNullOrWhiteSpace(e.Folder) ? null : e.Folder))
        {
            var outlines = group.Select(e => new XElement("outline",
                new XAttribute("type", "rss"),
                new XAttribute("text", e.Title),
                new XAttribute("title", e.Title),
                new XAttribute("xmlUrl", e.XmlUrl),
                e.HtmlUrl is null ? null : new XAttribute("htmlUrl", e.HtmlUrl)));

            if (group.Key is null)
                body.Add(outlines);
            else
                body.Add(new XElement("outline", new XAttribute("text", group.Key), new XAttribute("title", group.Key), outlines));
        }

        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("opml", new XAttribute("version", "2.0"),
                new XElement("head",
                    new XElement("title", title),
                    new XElement("dateCreated", DateTime.UtcNow.ToString("R"))),
                body));
        // XDocument.ToString leaves out the XML declaration, so it is prepended here.
        return doc.Declaration + Environment.NewLine + doc;
    }
}
