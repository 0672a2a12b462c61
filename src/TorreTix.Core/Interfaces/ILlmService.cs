/*
 * Defines one language-model backend. It reports its provider, whether a model is loaded and
 * whether it accepts images. It loads and unloads a model by path or name, and generates text
 * either whole or as a stream of pieces, optionally with image attachments.
 */
using TorreTix.Core.Enums;
using TorreTix.Core.Models;

namespace TorreTix.Core.Interfaces;

/// <summary>A language model provider: local, Ollama, OpenAI-compatible or Anthropic.</summary>
public interface ILlmService
{
    AiProvider ProviderType { get; }

    bool IsModelLoaded { get; }

    string? LoadedModelName { get; }

    bool SupportsImages { get; }

    Task LoadModelAsync(string modelPathOrName, CancellationToken ct = default);

    void UnloadModel();

    Task<string> GenerateAsync(string prompt, CancellationToken ct = default);

    IAsyncEnumerable<string> GenerateStreamingAsync(string prompt, CancellationToken ct = default);

    IAsyncEnumerable<string> GenerateStreamingAsync(string prompt, IReadOnlyList<LlmImageAttachment>? images, CancellationToken ct = default);

    string BuildPrompt(LlmTask task, string inputText, string? customPrompt = null);
}
