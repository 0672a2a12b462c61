/*
 * Thesaurus modes: look up a word, or find words from a description.
 */
namespace TorreTix.Core.Enums;

public enum ThesaurusMode
{
    WordLookup,
    ReverseDictionary
}
