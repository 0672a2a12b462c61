/*
 * Checks that DictationCommandParser maps spoken command phrases to editor actions and passes any
 * other speech through as text to insert.
 */
using TorreTix.Core.Services;

namespace TorreTix.Tests.CoreTools;

public class DictationCommandParserTests
{
    /// <summary>
    /// The cases show that matching ignores letter case, surrounding spaces and a trailing period.
    /// </summary>
    [Theory]
    [InlineData("new line", DictationActionKind.NewParagraph)]
    [InlineData("Delete", DictationActionKind.Backspace)]
    [InlineData(" question mark ", DictationActionKind.QuestionMark)]
    [InlineData("Stop dictation.", DictationActionKind.Stop)]
    public void Spoken_commands_become_editor_actions(string phrase, DictationActionKind kind)
    {
        Assert.Equal(new DictationAction(kind), DictationCommandParser.Parse(phrase));
    }

    /// <summary>
    /// A command word only counts when it is the whole phrase. Longer speech is inserted with its
    /// outer spaces trimmed.
    /// </summary>
    [Fact]
    public void Other_speech_is_inserted_as_said()
    {
        Assert.Equal(new DictationAction(DictationActionKind.InsertText, "Delete the draft"),
            DictationCommandParser.Parse(" Delete the draft "));
    }
}
