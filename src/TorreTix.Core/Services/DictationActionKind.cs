/*
 * Dictation actions: insert text, new paragraph, backspace, three punctuation marks, and stop.
 */
namespace TorreTix.Core.Services;

public enum DictationActionKind
{
    InsertText,
    NewParagraph,
    Backspace,
    Period,
    Comma,
    QuestionMark,
    Stop
}
