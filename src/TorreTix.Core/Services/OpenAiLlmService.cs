/*
 * Sends prompts to a Chat Completions endpoint under BaseUrl and streams the reply. It needs an
 * API key from SetApiKey and a model name from LoadModelAsync; neither is checked with the server.
 * IsModelLoaded is true only once both are set. BuildRequestBody makes a one-message streaming
 * request, with images as base64 data URLs. GenerateStreamingAsync posts that body with a bearer
 * token and reads server-sent event lines, yielding each non-empty choices[0].delta.content until
 * a "[DONE]" line or the end of the stream. GenerateAsync joins the pieces, and HTTP or in-stream
 * errors become HttpRequestException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

/// <summary>
/// LLM provider for OpenAI's Chat Completions API, or any server that speaks it
/// (<see cref="BaseUrl"/>). Streams the answer from the server-sent events; images go as
/// data-URL image parts.
/// </summary>
public class OpenAiLlmService : ILlmService
{
    /// <summary>
    /// Optional; without a factory each request uses the shared static client below.
    /// </summary>
    private readonly IHttpClientFactory? _httpClientFactory;

    private static readonly HttpClient _fallbackClient = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>
    /// Held only in memory for this instance; null means no key has been set.
    /// </summary>
    private string? _apiKey;
    private string? _modelName;

    public AiProvider ProviderType => AiProvider.OpenAi;
    /// <summary>
    /// Requires both values, so SelectActive passes over this service until a key and a model name
    /// are present.
    /// </summary>
    public bool IsModelLoaded => _modelName != null && _apiKey != null;
    public string? LoadedModelName => _modelName;
    public bool SupportsImages => true;

    /// <summary>Base URL of the API, without the trailing /chat/completions.</summary>
    public string BaseUrl { get; set; } = "https://api.openai.com/v1";

    public OpenAiLlmService(IHttpClientFactory? httpClientFactory = null)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>Stores the API key for the session. Call before LoadModelAsync.</summary>
    public void SetApiKey(string? apiKey)
    {
        // A blank value clears the key; surrounding whitespace, such as a newline pasted with the
        // key, is trimmed off.
        _apiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim();
    }

    // No actual load for cloud providers, just store the model name
    public Task LoadModelAsync(string modelPathOrName, CancellationToken ct = default)
    {
        _modelName = modelPathOrName;
        return Task.CompletedTask;
    }

    public void UnloadModel()
    {
        // Only the model name is cleared; the key stays, so a later LoadModelAsync alone makes the
        // service ready again.
        _modelName = null;
    }

    public async Task<string> GenerateAsync(string prompt, CancellationToken ct = default)
    {
        var result = new StringBuilder();
        await foreach (var token in GenerateStreamingAsync(prompt, ct))
        {
            result.Append(token);
        }
        return result.ToString();
    }

    public IAsyncEnumerable<string> GenerateStreamingAsync(string prompt, CancellationToken ct = default)
        => GenerateStreamingAsync(prompt, null, ct);

    [SuppressMessage("Reliability", "CA2024:Do not use StreamReader methods on streams that don't legally support synchronous reads", Justification = "Stream was opened asynchronously with ResponseHeadersRead.")]
    public async IAsyncEnumerable<string> GenerateStreamingAsync(string prompt, IReadOnlyList<LlmImageAttachment>? images, [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (_modelName == null || _apiKey == null)
        {
            throw new InvalidOperationException("No OpenAI model or API key configured. Set an API key and select a model first.");
        }

        // TrimEnd makes "…/v1" and "…/v1/" both give "…/v1/chat/completions".
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl.TrimEnd('/') + "/chat/completions")
        {
            Content = new StringContent(BuildRequestBody(prompt, images), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);

        var httpClient = _httpClientFactory?.CreateClient("llm") ?? _fallbackClient;
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(ct);
            // A long error body is cut to its first 1500 characters plus an ellipsis, and an empty
            // one reads "(empty body)"; a 401 reply shows as "OpenAi API error 401 Unauthorized:
            // …".
            var snippet = string.IsNullOrWhiteSpace(errorBody)
                ? "(empty body)"
                : (errorBody.Length > 1500 ? errorBody[..1500] + "…" : errorBody);
            throw new HttpRequestException(
                $"{ProviderType} API error {(int)response.StatusCode} {response.ReasonPhrase}: {snippet}");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        string? line;
        while ((line = await reader.ReadLineAsync(ct)) != null)
        {
            ct.ThrowIfCancellationRequested();
            // Only "data:" lines carry payload; blank event separators and any other lines are
            // skipped.
            if (!line.StartsWith("data:"))
            {
                continue;
            }

            // Trimming accepts both "data: {…}" and "data:{…}".
            var data = line["data:".Length..].Trim();
            // The "[DONE]" sentinel ends the loop even if the connection is still open.
            if (data == "[DONE]")
            {
                break; // graceful end-of-stream
            }

            // Kept outside the try because C# does not allow yield return inside a try block that
            // has a catch.
            string? token = null;
            try
            {
                using var doc = JsonDocument.Parse(data);
                var root = doc.RootElement;
                if (root.TryGetProperty("error", out var error))
                {
                    // Uses the error's "message" when present, or else the raw JSON of the error
                    // value.
                    var message = error.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : error.ToString();
                    throw new HttpRequestException($"{ProviderType} stream error: {message}");
                }
                // Chunks with no choices, or whose delta has no content or a null one (such as
                // role-only or final chunks), leave token null and yield nothing.
                if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0
                    && choices[0].TryGetProperty("delta", out var delta)
                    && delta.TryGetProperty("content", out var content)
                    && content.ValueKind == JsonValueKind.String)
                {
                    token = content.GetString();
                }
            }
            catch (JsonException)
            {
                // Skipped so one unparseable frame does not end an otherwise good stream.
                continue; // malformed/partial frame
            }

            if (!string.IsNullOrEmpty(token))
            {
                yield return token;
            }
        }
    }

    /// <summary>
    /// The Chat Completions request: one user message whose content is the prompt, or, with
    /// images, an array of a text part followed by data-URL image parts.
    /// </summary>
    public string BuildRequestBody(string prompt, IReadOnlyList<LlmImageAttachment>? images)
    {
        // Without images the content is the plain prompt string. With images it becomes an array
        // with the text part first, then one image_url part per attachment in order; two images
        // give three parts.
        object content = prompt;
        if (images is { Count: > 0 })
        {
            var parts = new List<object>(images.Count + 1) { new { type = "text", text = prompt } };
            parts.AddRange(images.Select(image => new
            {
                type = "image_url",
                image_url = new { url = $"data:{image.MediaType};base64,{image.ToBase64()}" }
            }));
            content = parts;
        }

        // The model field comes from the stored name; the single message has the role "user" and
        // carries either the string or the parts array.
        return JsonSerializer.Serialize(new
        {
            model = _modelName,
            messages = new[] { new { role = "user", content } },
            stream = true
        });
    }

    public string BuildPrompt(LlmTask task, string inputText, string? customPrompt = null)
    {
        // The server applies the model's chat format, so no wrapper is passed.
        return LlmPromptBuilder.Build(task, inputText, customPrompt, null);
    }
}
