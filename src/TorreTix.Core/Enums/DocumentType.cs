/*
 * Six document kinds, from rich text and Markdown to plain text and Custom.
 */
namespace TorreTix.Core.Enums;

public enum DocumentType
{
    RichText,
    Markdown,
    HtmlCode,
    Spintax,
    PlainText,
    Custom
}
