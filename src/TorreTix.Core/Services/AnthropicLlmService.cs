using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

/// <summary>
/// LLM provider for Anthropic's Claude Messages API. Implements <see cref="ILlmService"/> and
/// stream-parses the response from Anthropic's server-sent-events protocol.
///
/// <para>
/// Requires an Anthropic API key with available credit/quota. The key is held in memory for the
/// app session only.
/// </para>
/// </summary>
public class AnthropicLlmService : ILlmService
{
    private readonly IHttpClientFactory? _httpClientFactory;

    /// <summary>
    /// One static client is shared by every instance built without a factory; the 10-minute timeout
    /// leaves room for long streamed replies.
    /// </summary>
    private static readonly HttpClient _fallbackClient = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    private string? _apiKey;
    private string? _modelName;

    public AiProvider ProviderType => AiProvider.Anthropic;
    /// <summary>
    /// Both a model name and a key are needed; if either is missing, generation throws.
    /// </summary>
    public bool IsModelLoaded => _modelName != null && _apiKey != null;
    public string? LoadedModelName => _modelName;
    public bool SupportsImages => true;

    public AnthropicLlmService(IHttpClientFactory? httpClientFactory = null)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Stores the Anthropic API key for the session. Call before LoadModelAsync.
    /// </summary>
    public void SetApiKey(string? apiKey)
    {
        // Blank keys become null, so IsModelLoaded turns false instead of an empty header being
        // sent.
        _apiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim();
    }

    // No actual load for cloud providers, just store the model name
    public Task LoadModelAsync(string modelPathOrName, CancellationToken ct = default)
    {
        // Any name is accepted; a wrong one only fails on the first request.
        _modelName = modelPathOrName;
        return Task.CompletedTask;
    }

    public void UnloadModel()
    {
        _modelName = null;
        // _apiKey is kept for the session.
    }

    public async Task<string> GenerateAsync(string prompt, CancellationToken ct = default)
    {
        var result = new StringBuilder();

        // A stream error or cancellation propagates from here, discarding any text gathered so
        // far.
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
        // In an async iterator this check runs on the first MoveNextAsync, not when the method is
        // called.
        if (_modelName == null || _apiKey == null)
        {
            throw new InvalidOperationException("No Anthropic model or API key configured. Set an API key and select a model first.");
        }

        var requestBody = BuildRequestBody(prompt, images);

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages")
        {
            Content = new StringContent(requestBody, Encoding.UTF8, "application/json")
        };

        // Set per request rather than on the client, because the client may be shared or come from
        // the factory.
        httpRequest.Headers.Add("x-api-key", _apiKey);
        // Anthropic rejects requests without a version header; this value pins the API version
        // that the parsing below expects.
        httpRequest.Headers.Add("anthropic-version", "2023-06-01");

        // Prefer the named client from the factory, falling back to a static client when no
        // factory was supplied.
        var httpClient = _httpClientFactory?.CreateClient("llm")
            ?? _fallbackClient;

        // Read only the headers here so the body can be streamed line by line below.
        using var httpResponse = await httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, ct);

        if (!httpResponse.IsSuccessStatusCode)
        {
            // Anthropic returns a JSON error body alongside the status code — surface it.
            var errorBody = await httpResponse.Content.ReadAsStringAsync(ct);
            // Capped at 1500 characters plus an ellipsis to keep the exception message bounded.
            var snippet = string.IsNullOrWhiteSpace(errorBody)
                ? "(empty body)"
                : (errorBody.Length > 1500 ? errorBody[..1500] + "…" : errorBody);
            throw new HttpRequestException(
                $"{ProviderType} API error {(int)httpResponse.StatusCode} {httpResponse.ReasonPhrase}: {snippet}");
        }

        // Now reading asynchronously
        await using var stream = await httpResponse.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        string? line;
        while ((line = await reader.ReadLineAsync(ct)) != null)
        {
            // Check if cancellation was requested. If so, throw OperationCanceledException
            ct.ThrowIfCancellationRequested();

            // Server-sent events also send "event:" lines and blank lines; only "data: " lines,
            // with the space, carry JSON.
            if (string.IsNullOrEmpty(line) || !line.StartsWith("data: "))
            {
                continue;
            }

            var jsonData = line.Substring("data: ".Length);

            // Anthropic's streaming protocol is a sequence of typed events; only content_block_delta
            // carries user-visible tokens, message_stop is the normal end of the stream (checked
            // below), and an error event can arrive mid-stream as well as up-front.
            string? token = null;
            // C# forbids yield inside a try that has a catch, so the outcome is carried out of it
            // in these locals.
            bool isStop = false;

            try
            {
                using var doc = JsonDocument.Parse(jsonData);
                var root = doc.RootElement;

                if (root.TryGetProperty("type", out var typeEl))
                {
                    var eventType = typeEl.GetString();

                    if (eventType == "content_block_delta"
                        && root.TryGetProperty("delta", out var delta)
                        && delta.TryGetProperty("text", out var textEl))
                    {
                        token = textEl.GetString();
                    }
                    else if (eventType == "message_stop")
                    {
                        isStop = true;
                    }
                    else if (eventType == "error")
                    {
                        var message = root.TryGetProperty("error", out var err)
                            ? (err.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : err.ToString())
                            : "unknown error";
                        // This is an HttpRequestException, not a JsonException, so it escapes the
                        // catch below and ends the stream.
                        throw new HttpRequestException($"{ProviderType} stream error: {message}");
                    }
                }
            }
            catch (JsonException)
            {
                continue; // malformed/partial frame
            }

            if (isStop)
            {
                // Lines after message_stop are never read.
                break; // graceful end-of-stream
            }

            if (!string.IsNullOrEmpty(token))
            {
                yield return token;
            }
        }
    }

    /// <summary>
    /// Builds the Messages API request body as a single JSON string. A plain-text user message
    /// carries its content as a string; a message with images carries a content array of image
    /// blocks followed by the text block.
    /// </summary>
    [SuppressMessage("Minor Code Smell", "S8421:Pattern matching instead of lambda", Justification = "Readable as is.")]
    public string BuildRequestBody(string prompt, IReadOnlyList<LlmImageAttachment>? images)
    {
        // No images: content is a plain string, the simpler form of the same request.
        if (images == null || images.Count == 0)
        {
            // max_tokens caps each reply at 4096 tokens; the service cuts off longer output.
            var textBody = new
            {
                model = _modelName,
                max_tokens = 4096,
                messages = new[] { new { role = "user", content = prompt } },
                stream = true
            };
            // Anonymous property names are written as is, so they must match the API's snake_case
            // fields.
            return JsonSerializer.Serialize(textBody);
        }

        // Typed as object so the serializer writes each block's runtime shape rather than an empty
        // object.
        var content = new List<object>(images.Count + 1);
        foreach (var image in images)
        {
            content.Add(new
            {
                type = "image",
                source = new { type = "base64", media_type = image.MediaType, data = image.ToBase64() }
            });
        }
        content.Add(new { type = "text", text = prompt });

        // Here content takes its JSON name from the local variable; renaming that variable changes
        // the request.
        var imageBody = new
        {
            model = _modelName,
            max_tokens = 4096,
            messages = new[] { new { role = "user", content } },
            stream = true
        };
        return JsonSerializer.Serialize(imageBody);
    }

    public string BuildPrompt(LlmTask task, string inputText, string? customPrompt = null)
    {
        // Anthropic takes no chat-template markers, so no wrapper is passed.
        return LlmPromptBuilder.Build(task, inputText, customPrompt, null);
    }
}
