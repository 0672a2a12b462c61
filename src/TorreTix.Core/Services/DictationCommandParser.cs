namespace TorreTix.Core.Services;

/// <summary>What a dictated phrase asks the editor to do.</summary>
public sealed record DictationAction(DictationActionKind Kind, string? Text = null);

/// <summary>
/// Turns one recognized phrase into an editor action: a spoken command
/// ("new line", "delete", "period", "comma", "question mark", "stop dictation")
/// or plain text to insert.
/// </summary>
public static class DictationCommandParser
{
    /// <summary>
    /// Trailing punctuation from the recognizer is stripped and case ignored, so "New line." is a
    /// command. Other text is inserted trimmed, with its punctuation kept. Null or blank input
    /// yields an empty insert.
    /// </summary>
    public static DictationAction Parse(string? phrase)
    {
        var text = phrase?.Trim() ?? string.Empty;
        var command = text.TrimEnd('.', '!', '?', ',').ToLowerInvariant();
        return command switch
        {
            "new line" or "new paragraph" => new(DictationActionKind.NewParagraph),
            "delete" or "backspace" => new(DictationActionKind.Backspace),
            "period" or "full stop" => new(DictationActionKind.Period),
            "comma" => new(DictationActionKind.Comma),
            "question mark" => new(DictationActionKind.QuestionMark),
            "stop dictation" or "stop listening" => new(DictationActionKind.Stop),
            _ => new(DictationActionKind.InsertText, text)
        };
    }
}
