/*
 * AI backends: a built-in one, Ollama, OpenAI and Anthropic; BuiltIn is zero.
 */
namespace TorreTix.Core.Enums;

public enum AiProvider
{
    BuiltIn,
    Ollama,
    OpenAi,
    Anthropic
}
