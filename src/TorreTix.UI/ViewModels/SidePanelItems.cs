/*
 * Plain data items for the side panel: templates as an immutable record, and document headings
 * with their level, title, offset and line number.
 */
namespace TorreTix.UI.ViewModels;

public record SidePanelTemplateItem(
    string Name,
    string Category,
    string Content,
    bool IsBuiltIn);

public class HeadingItem
{
    public int Level { get; init; }
    public string Title { get; init; } = string.Empty;
    public int Offset { get; init; }
    public int LineNumber { get; init; }
}
