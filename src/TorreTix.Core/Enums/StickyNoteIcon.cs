/*
 * Four sticky note icon choices: comment, note, key and help.
 */
namespace TorreTix.Core.Enums;

public enum StickyNoteIcon
{
    Comment,
    Note,
    Key,
    Help
}
