using System.Text.RegularExpressions;

namespace TorreTix.Core.Services;

/// <summary>
/// Document statistics for the editor's status bar and details panel: words, characters,
/// lines, sentences, paragraphs and estimated reading time.
/// </summary>
public class TextStatisticsService
{
    /// <summary>Average silent reading speed used for the reading-time estimate.</summary>
    public const int WordsPerMinute = 200;

    /// <summary>
    /// A blank line, which may hold spaces or tabs, separates paragraphs. Both \n and \r\n line
    /// endings match.
    /// </summary>
    private static readonly Regex ParagraphBreak = new(@"\r?\n[ \t]*\r?\n", RegexOptions.Compiled);

    public int GetWordCount(string text) => ReadabilityService.CountWords(text ?? string.Empty);

    /// <summary>Characters including spaces; line breaks are not counted.</summary>
    public int GetCharacterCount(string text) => (text ?? string.Empty).Count(c => c is not ('\r' or '\n'));

    public int GetCharacterCountNoSpaces(string text) => (text ?? string.Empty).Count(c => !char.IsWhiteSpace(c));

    /// <summary>
    /// Counts only '\n', so "a\r\nb" and "a\nb" both give 2. A trailing newline adds an empty last
    /// line.
    /// </summary>
    public int GetLineCount(string text)
        => string.IsNullOrEmpty(text) ? 0 : text.Count(c => c == '\n') + 1;

    public int GetParagraphCount(string text) => Paragraphs(text).Count();

    /// <summary>
    /// Sentences end at '.', '!' or '?' (a run such as "?!" ends one sentence) or at the end of
    /// a paragraph, so a heading or a last sentence without punctuation still counts.
    /// </summary>
    public int GetSentenceCount(string text)
    {
        int count = 0;
        foreach (var paragraph in Paragraphs(text))
        {
            // Punctuation ends a sentence only if a letter or digit came after the previous end,
            // so runs such as "?!" or "..." count once.
            bool hasWord = false;
            foreach (char c in paragraph)
            {
                if (c is '.' or '!' or '?')
                {
                    if (hasWord) count++;
                    hasWord = false;
                }
                else if (char.IsLetterOrDigit(c))
                {
                    hasWord = true;
                }
            }
            // A paragraph's unpunctuated tail counts as one sentence.
            if (hasWord) count++;
        }
        return count;
    }

    public double GetAverageWordsPerSentence(string text)
    {
        var sentences = GetSentenceCount(text);
        return sentences == 0 ? 0 : (double)GetWordCount(text) / sentences;
    }

    public TimeSpan GetReadingTime(int wordCount)
        => TimeSpan.FromMinutes(Math.Max(0, wordCount) / (double)WordsPerMinute);

    /// <summary>"0 min" for an empty text, "&lt; 1 min" under a minute, else whole minutes rounded up ("1 h 5 min" from an hour).</summary>
    public string FormatReadingTime(TimeSpan readingTime)
    {
        if (readingTime <= TimeSpan.Zero) return "0 min";
        if (readingTime < TimeSpan.FromMinutes(1)) return "< 1 min";

        // For example, 1.5 minutes shows "2 min", and 65 minutes shows "1 h 5 min".
        var minutes = (int)Math.Ceiling(readingTime.TotalMinutes);
        return minutes < 60 ? $"{minutes} min" : $"{minutes / 60} h {minutes % 60} min";
    }

    private static IEnumerable<string> Paragraphs(string text)
        => ParagraphBreak.Split(text ?? string.Empty).Where(p => !string.IsNullOrWhiteSpace(p));
}
