/*
 * Three editing modes, WYSIWYG, Markdown and code; Wysiwyg is the zero default.
 */
namespace TorreTix.Core.Enums;

public enum EditingMode
{
    Wysiwyg,
    Markdown,
    Code
}
