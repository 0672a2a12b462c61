/*
 * Checks the counts that TextStatisticsService gives for the editor status bar, along with reading
 * time and its formatting.
 */
using TorreTix.Core.Services;

namespace TorreTix.Tests.CoreTools;

public class TextStatisticsServiceTests
{
    private readonly TextStatisticsService _stats = new();

    [Fact]
    public void Counts_the_editor_status_figures()
    {
        // The expectations show that "#" is not counted as a word. The 43 characters leave out the
        // three \r\n pairs (49-6). Without the 7 spaces, 36 remain.
        const string text = "# Notes\r\n\r\nIt rained. We stayed in!\r\nThen we read";

        Assert.Equal(9, _stats.GetWordCount(text));
        Assert.Equal(43, _stats.GetCharacterCount(text));
        Assert.Equal(36, _stats.GetCharacterCountNoSpaces(text));
        Assert.Equal(4, _stats.GetLineCount(text));
        Assert.Equal(2, _stats.GetParagraphCount(text));
        // The heading and the unpunctuated last sentence count too.
        Assert.Equal(4, _stats.GetSentenceCount(text));
        // 9 words over 4 sentences gives 2.25.
        Assert.Equal(2.25, _stats.GetAverageWordsPerSentence(text));
        Assert.Equal("< 1 min", _stats.FormatReadingTime(_stats.GetReadingTime(9)));
    }

    [Fact]
    public void Empty_text_has_no_sentences_and_no_reading_time()
    {
        Assert.Equal(0, _stats.GetSentenceCount("  "));
        // Blank lines alone make no paragraph.
        Assert.Equal(0, _stats.GetParagraphCount("\n\n"));
        Assert.Equal(0, _stats.GetAverageWordsPerSentence(""));
        Assert.Equal("0 min", _stats.FormatReadingTime(_stats.GetReadingTime(0)));
    }

    [Fact]
    public void Reading_time_rounds_minutes_up_and_shows_hours()
    {
        // Both figures fit 200 words a minute, rounded up: 401/200 is about 2.005, giving 3 min,
        // and 13000/200 is 65 min, shown as "1 h 5 min".
        Assert.Equal("3 min", _stats.FormatReadingTime(_stats.GetReadingTime(401)));
        Assert.Equal("1 h 5 min", _stats.FormatReadingTime(_stats.GetReadingTime(13_000)));
    }
}
