/*
 * Scores English text for readability with several standard formulas. Calculate counts sentences,
 * words, syllables, letters and paragraphs with the static helpers, then derives per-word and
 * per-sentence averages. It computes each index from those averages, rounds it to one decimal and
 * clamps it at zero. The Flesch Reading Ease score alone decides the readability label and the
 * advice text, and syllables come from a vowel-group heuristic rather than a dictionary.
 */
using System;

namespace TorreTix.Core.Services;

/// <summary>Results of a readability analysis.</summary>
public class ReadabilityScore
{
    public double FleschKincaidGrade { get; init; }
    public double FleschReadingEase { get; init; }
    public double GunningFogIndex { get; init; }
    public double ColemanLiauIndex { get; init; }
    public double AutomatedReadabilityIndex { get; init; }
    public double SmogIndex { get; init; }
    public int SentenceCount { get; init; }
    public int ParagraphCount { get; init; }
    public double AverageSentenceLength { get; init; }
    public double AverageWordLength { get; init; }
    public int SyllableCount { get; init; }
    public int ComplexWordCount { get; init; }
    public string ReadabilityLevel { get; init; } = string.Empty;
    public string Recommendation { get; init; } = string.Empty;
}

public class ReadabilityService
{
    /// <summary>Analyses a text and returns readability metrics.</summary>
    public ReadabilityScore Calculate(string text)
    {
        // Empty or whitespace-only text gets all zeros and the level N/A.
        if (string.IsNullOrWhiteSpace(text))
            return new ReadabilityScore
            {
                FleschKincaidGrade = 0, FleschReadingEase = 0, GunningFogIndex = 0,
                ColemanLiauIndex = 0, AutomatedReadabilityIndex = 0, SmogIndex = 0,
                SentenceCount = 0, ParagraphCount = 0, AverageSentenceLength = 0,
                AverageWordLength = 0, SyllableCount = 0, ComplexWordCount = 0,
                ReadabilityLevel = "N/A", Recommendation = string.Empty
            };

        var sentenceCount = CountSentences(text);
        var wordCount = CountWords(text);
        var syllableCount = CountSyllables(text);
        var paragraphCount = CountParagraphs(text);

        // Text with sentence marks but no letters or digits, such as "...", has no words, so this
        // check guards every division below.
        if (wordCount == 0 || sentenceCount == 0)
            return new ReadabilityScore
            {
                FleschKincaidGrade = 0, FleschReadingEase = 0, GunningFogIndex = 0,
                ColemanLiauIndex = 0, AutomatedReadabilityIndex = 0, SmogIndex = 0,
                SentenceCount = 0, ParagraphCount = 0,
                AverageSentenceLength = 0, AverageWordLength = 0,
                SyllableCount = 0, ComplexWordCount = 0,
                ReadabilityLevel = "N/A", Recommendation = string.Empty
            };

        var letterCount = CountLetters(text);
        // Example: 10 words, 2 sentences and 15 syllables give 5 words per sentence and 1.5
        // syllables per word.
        var avgSentenceLength = (double)wordCount / sentenceCount;
        var avgSyllablesPerWord = (double)syllableCount / wordCount;
        var avgLettersPerWord = (double)letterCount / wordCount;

        // Flesch-Kincaid Grade Level
        var fk = 0.39 * avgSentenceLength + 11.8 * avgSyllablesPerWord - 15.59;
        // With the example averages, 0.39*5 + 11.8*1.5 - 15.59 = 4.06, which rounds to 4.1.
        fk = Math.Max(0, Math.Round(fk, 1));

        // Flesch Reading Ease (0-100, higher = easier)
        var fre = 206.835 - 1.015 * avgSentenceLength - 84.6 * avgSyllablesPerWord;
        // With the example averages, 206.835 - 5.075 - 126.9 = 74.86, which rounds to 74.9; the
        // result is then clamped into the range 0 to 100.
        fre = Math.Max(0, Math.Min(100, Math.Round(fre, 1)));

        // Gunning Fog Index
        var complexWordCount = CountComplexWords(text);
        var complexPercentage = (double)complexWordCount / wordCount * 100;
        var gunningFog = 0.4 * (avgSentenceLength + complexPercentage);
        gunningFog = Math.Max(0, Math.Round(gunningFog, 1));

        // Coleman-Liau Index
        var avgLettersPer100 = (double)letterCount / wordCount * 100;
        var avgSentencesPer100 = (double)sentenceCount / wordCount * 100;
        var colemanLiau = 0.0588 * avgLettersPer100 - 0.296 * avgSentencesPer100 - 15.8;
        colemanLiau = Math.Max(0, Math.Round(colemanLiau, 1));

        // Automated Readability Index
        var ari = 4.71 * (letterCount / (double)wordCount) + 0.5 * avgSentenceLength - 21.43;
        ari = Math.Max(0, Math.Round(ari, 1));

        // SMOG Index (approximation: based on complex word count)
        // Standard SMOG formula requires exact 30-sentence sampling; approximation uses
        // the fraction of complex words scaled to a reasonable grade estimate.
        var smog = sentenceCount >= 3
            ? 3.0 + Math.Sqrt(complexWordCount * (30.0 / sentenceCount))
            : 0.0;
        // Fewer than 3 sentences gives 0. Example: 5 complex words in 10 sentences gives 3 +
        // sqrt(15) = 6.87, which rounds to 6.9.
        smog = Math.Max(0, Math.Round(smog, 1));

        // Readability level
        string level;
        // The bands use the rounded, clamped score, so the example's 74.9 falls in Fairly Easy.
        if (fre >= 90) level = "Very Easy";
        else if (fre >= 80) level = "Easy";
        else if (fre >= 70) level = "Fairly Easy";
        else if (fre >= 60) level = "Standard";
        else if (fre >= 50) level = "Fairly Difficult";
        else if (fre >= 30) level = "Difficult";
        else level = "Very Difficult";

        // Recommendation
        string recommendation;
        // Scores of 70 or above get no advice and leave Recommendation empty, as the example's
        // 74.9 does.
        if (fre >= 70)
            recommendation = "";
        else if (fre >= 50)
            recommendation = "Consider using shorter sentences and simpler words.";
        else if (fre >= 30)
            recommendation = "Try breaking long sentences into shorter ones. Replace complex words where possible.";
        else
            recommendation = "Significantly simplify the text. Use short sentences and common vocabulary.";

        return new ReadabilityScore
        {
            FleschKincaidGrade = fk,
            FleschReadingEase = fre,
            GunningFogIndex = gunningFog,
            ColemanLiauIndex = colemanLiau,
            AutomatedReadabilityIndex = ari,
            SmogIndex = smog,
            SentenceCount = sentenceCount,
            ParagraphCount = paragraphCount,
            AverageSentenceLength = Math.Round(avgSentenceLength, 1),
            AverageWordLength = Math.Round(avgLettersPerWord, 1),
            SyllableCount = syllableCount,
            ComplexWordCount = complexWordCount,
            ReadabilityLevel = level,
            Recommendation = recommendation
        };
    }

    /// <summary>Counts sentences.</summary>
    public static int CountSentences(string text)
    {
        int count = 0;
        bool inSentence = false;
        foreach (char c in text)
        {
            if (c == '.' || c == '!' || c == '?')
            {
                // A run of marks separated only by whitespace counts once: "Hi!! Ok." gives 2 and
                // "Wait..." gives 1. Any other non-space character ends the run.
                if (!inSentence) count++;
                inSentence = true;
            }
            else if (!char.IsWhiteSpace(c))
                inSentence = false;
        }
        // Text with no sentence marks still counts as one sentence.
        return Math.Max(1, count);
    }

    /// <summary>Counts words.</summary>
    public static int CountWords(string text)
    {
        int count = 0;
        bool inWord = false;
        foreach (char c in text)
        {
            // Apostrophes stay inside a word, so "don't" is one word; any other non-alphanumeric
            // character ends it.
            if (char.IsLetterOrDigit(c) || c == '\'')
            {
                if (!inWord) count++;
                inWord = true;
            }
            else
                inWord = false;
        }
        return count;
    }

    /// <summary>Counts syllables.</summary>
    public static int CountSyllables(string text)
    {
        int totalSyllables = 0;
        bool inWord = false;
        int wordStart = 0;
        // The loop runs one step past the end so that a word reaching the end of the text is still
        // scored.
        for (int i = 0; i <= text.Length; i++)
        {
            // Letters and apostrophes make up a word here, and digits end it, so digits add no
            // syllables.
            bool isLetter = i < text.Length && (char.IsLetter(text[i]) || text[i] == '\'');
            if (isLetter && !inWord)
            {
                wordStart = i;
                inWord = true;
            }
            else if (!isLetter && inWord)
            {
                totalSyllables += CountWordSyllables(text.AsSpan(wordStart, i - wordStart));
                inWord = false;
            }
        }
        return totalSyllables;
    }

    /// <summary>Counts vowel groups in a word span as a syllable approximation.</summary>
    public static int CountWordSyllables(ReadOnlySpan<char> word)
    {
        // Words of up to three characters count as one syllable.
        if (word.Length <= 3) return 1;
        int count = 0;
        bool prevVowel = false;
        for (int i = 0; i < word.Length; i++)
        {
            // Only a, e, i, o and u count as vowels. Because y is not one, "rhythm" has no vowel
            // groups and is raised to 1.
            bool isVowel = IsVowel(word[i]);
            if (isVowel && !prevVowel)
                count++;
            prevVowel = isVowel;
        }
        // Silent final 'e' adjustment
        if (word.Length > 2 && (word[^1] == 'e' || word[^1] == 'E') && !IsVowel(word[^2]))
            count--;
        // Example: "make" has vowel groups a and e, then loses one for the final e after k, giving
        // 1; "beautiful" has the groups eau, i and u, giving 3.
        return Math.Max(1, count);
    }

    /// <summary>Counts complex words (3+ syllables).</summary>
    public static int CountComplexWords(string text)
    {
        int count = 0;
        bool inWord = false;
        int wordStart = 0;
        for (int i = 0; i <= text.Length; i++)
        {
            // Unlike CountSyllables, an apostrophe ends a word here, so "don't" is scored as "don"
            // and "t".
            bool isLetter = i < text.Length && char.IsLetter(text[i]);
            if (isLetter && !inWord)
            {
                wordStart = i;
                inWord = true;
            }
            else if (!isLetter && inWord)
            {
                if (CountWordSyllables(text.AsSpan(wordStart, i - wordStart)) >= 3)
                    count++;
                inWord = false;
            }
        }
        return count;
    }

    /// <summary>Counts paragraphs.</summary>
    public static int CountParagraphs(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        // Blank-line breaks in either CRLF or LF form separate paragraphs, and pieces left with
        // only whitespace are not counted.
        var paragraphs = text.Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
        int count = 0;
        foreach (var p in paragraphs)
            if (!string.IsNullOrWhiteSpace(p)) count++;
        // Non-blank text always counts as at least one paragraph.
        return Math.Max(1, count);
    }

    /// <summary>Counts alphanumeric characters.</summary>
    public static int CountLetters(string text)
    {
        int count = 0;
        foreach (char c in text)
            if (char.IsLetterOrDigit(c)) count++;
        return count;
    }

    // ── helpers ──────────────────────────────────────────────────────────────

    private static bool IsVowel(char c)
        => c is 'a' or 'e' or 'i' or 'o' or 'u' or 'A' or 'E' or 'I' or 'O' or 'U';
}
