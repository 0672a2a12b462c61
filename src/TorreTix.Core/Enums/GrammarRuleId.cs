/*
 * Eight grammar rule identifiers: built-in checks plus a LanguageTool entry.
 */
namespace TorreTix.Core.Enums;

public enum GrammarRuleId
{
    DoubledWord,
    SentenceCapitalization,
    Homophone,
    PassiveVoice,
    LongSentence,
    LanguageTool,
    Adverb,
    ComplexWord
}
