/*
 * Talks to an Ollama server over HTTP: it checks that the server answers, lists its models and
 * streams generated text. "Loading" a model only records its name, which every generation request
 * then sends. So IsModelLoaded is true once a name is stored, whether or not the server has that
 * model. GenerateStreamingAsync posts the prompt with streaming on, reads the reply line by line
 * and yields each non-empty "response" value until a line reports done. GenerateAsync concatenates
 * those pieces. An error object in the reply body or inside the stream becomes an
 * HttpRequestException.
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
/// LLM provider for a local Ollama server. Lists its models (/api/tags) and streams
/// completions from /api/generate, which answers with one JSON object per line.
/// </summary>
public class OllamaLlmService : ILlmService
{
    /// <summary>
    /// Optional; without a factory every request goes through the shared fallback client.
    /// </summary>
    private readonly IHttpClientFactory? _httpClientFactory;

    /// <summary>
    /// Static, so all instances share this one client and its connection pool.
    /// </summary>
    private static readonly HttpClient _fallbackClient = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>
    /// Fixed at construction from a newly made config's Ollama endpoint; trailing slashes are
    /// removed so appending "/api/tags" gives exactly one slash.
    /// </summary>
    private readonly string _endpoint = new AiProviderConfig(AiProvider.Ollama).OllamaEndpoint!.TrimEnd('/');
    private string? _modelName;

    public AiProvider ProviderType => AiProvider.Ollama;
    public bool IsModelLoaded => _modelName != null;
    public string? LoadedModelName => _modelName;
    public bool SupportsImages => false;

    public OllamaLlmService(IHttpClientFactory? httpClientFactory = null)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Each access asks the factory for a fresh "llm" client, so every call in this class gets its
    /// own.
    /// </summary>
    private HttpClient Client => _httpClientFactory?.CreateClient("llm") ?? _fallbackClient;

    /// <summary>True when the Ollama server answers.</summary>
    public async Task<bool> CheckConnectionAsync()
    {
        try
        {
            // This token limits only the probe. An unreachable or slow server makes the request
            // cancel, which lands in the catch below and gives false within five seconds.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var response = await Client.GetAsync(_endpoint + "/api/tags", timeout.Token);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>Names of the models the server has pulled, e.g. "llama3.2:latest".</summary>
    public async Task<IReadOnlyList<string>> GetAvailableModelsAsync()
    {
        // Unlike the probe, a connection failure, a non-success status or a body that is not JSON
        // propagates to the caller here.
        var json = await Client.GetStringAsync(_endpoint + "/api/tags");
        using var doc = JsonDocument.Parse(json);
        // A reply without "models" gives an empty list; entries whose "name" is missing or JSON
        // null are dropped by OfType.
        if (!doc.RootElement.TryGetProperty("models", out var models))
        {
            return [];
        }
        return models.EnumerateArray()
            .Select(m => m.TryGetProperty("name", out var name) ? name.GetString() : null)
            .OfType<string>()
            .ToList();
    }

    // The server loads the model on first use; just store its name.
    public Task LoadModelAsync(string modelPathOrName, CancellationToken ct = default)
    {
        // Nothing is checked against the server; a name it lacks fails only at generation, with
        // the server's error text.
        _modelName = modelPathOrName;
        return Task.CompletedTask;
    }

    public void UnloadModel()
    {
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
        if (_modelName == null)
        {
            throw new InvalidOperationException("No Ollama model selected. Connect to a model first.");
        }
        if (images is { Count: > 0 })
        {
            throw new NotSupportedException("The Ollama provider does not take images.");
        }

        // Serializes to {"model":…,"prompt":…,"stream":true}; the prompt text is sent as given.
        var body = JsonSerializer.Serialize(new { model = _modelName, prompt, stream = true });
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint + "/api/generate")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };

        // ResponseHeadersRead returns once the headers arrive, so lines can be read while the
        // server is still producing them.
        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
        {
            // Ollama answers errors as {"error": "..."}.
            var errorBody = await response.Content.ReadAsStringAsync(ct);
            // An error body {"error":"x"} on a 404 gives the message "Ollama error 404 Not Found:
            // x"; a body that is not JSON or has no "error" is quoted raw.
            throw new HttpRequestException(
                $"{ProviderType} error {(int)response.StatusCode} {response.ReasonPhrase}: {ErrorMessage(errorBody) ?? errorBody}");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        string? line;
        while ((line = await reader.ReadLineAsync(ct)) != null)
        {
            // Lets a cancellation stop the loop between lines even when the read itself has just
            // completed.
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // The values are copied out of the try because C# does not allow yield return inside a
            // try block that has a catch.
            string? token = null;
            bool done = false;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (root.TryGetProperty("error", out var error))
                {
                    // This exception is not a JsonException, so the catch below does not swallow
                    // it and it ends the enumeration.
                    throw new HttpRequestException($"{ProviderType} stream error: {error.GetString()}");
                }
                if (root.TryGetProperty("response", out var responseEl))
                {
                    token = responseEl.GetString();
                }
                // Only a JSON true counts as done; a missing or false "done" keeps reading.
                done = root.TryGetProperty("done", out var doneEl) && doneEl.ValueKind == JsonValueKind.True;
            }
            catch (JsonException)
            {
                // A line that is not valid JSON is skipped instead of ending the stream.
                continue; // malformed line
            }

            // One line can carry both a last token and done:true, so the token is yielded before
            // the loop breaks; empty strings are never yielded.
            if (!string.IsNullOrEmpty(token))
            {
                yield return token;
            }
            if (done)
            {
                break;
            }
        }
    }

    // Ollama applies the model's own chat template, so no wrapper is passed.
    public string BuildPrompt(LlmTask task, string inputText, string? customPrompt = null)
        => LlmPromptBuilder.Build(task, inputText, customPrompt, null);

    /// <summary>
    /// Returns null for a body that is not JSON (an empty body included) or has no "error", so the
    /// caller falls back to the raw text.
    /// </summary>
    private static string? ErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
