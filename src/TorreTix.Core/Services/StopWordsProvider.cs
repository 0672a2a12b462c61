/*
 * Answers whether a word belongs to a fixed set of common English words, ignoring letter case.
 */
namespace TorreTix.Core.Services;

/// <summary>Common English words that carry no meaning as keywords.</summary>
public static class StopWordsProvider
{
    /// <summary>
    /// Ordinal, case-insensitive comparison lets The and THE match the lowercase entries;
    /// duplicates in the initializer would simply collapse.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "about", "above", "after", "again", "against", "all", "also", "am", "an", "and", "any", "are", "as",
        "at", "be", "because", "been", "before", "being", "below", "between", "both", "but", "by", "can", "could",
        "did", "do", "does", "doing", "down", "during", "each", "etc", "few", "for", "from", "further", "get",
        "had", "has", "have", "having", "he", "her", "here", "hers", "him", "his", "how", "i", "if", "in", "into",
        "is", "it", "its", "itself", "just", "may", "me", "more", "most", "must", "my", "no", "nor", "not", "now",
        "of", "off", "on", "once", "only", "or", "other", "our", "ours", "out", "over", "own", "per", "same",
        "shall", "she", "should", "so", "some", "such", "than", "that", "the", "their", "theirs", "them", "then",
        "there", "these", "they", "this", "those", "through", "to", "too", "under", "until", "up", "us", "very",
        "via", "was", "we", "well", "were", "what", "when", "where", "which", "while", "who", "whom", "why",
        "will", "with", "within", "would", "you", "your", "yours"
    };

    /// <summary>
    /// Surrounding whitespace is trimmed first, so a padded word still matches; null becomes empty,
    /// which is not in the set, so the result is false.
    /// </summary>
    public static bool IsStopWord(string word) => StopWords.Contains(word?.Trim() ?? string.Empty);
}
