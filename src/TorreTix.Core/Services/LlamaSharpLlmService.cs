using System.Runtime.CompilerServices;
using System.Text;
using LLama;
using LLama.Common;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

/// <summary>
/// Built-in LLM provider: runs a local GGUF model file in-process through LLamaSharp
/// (llama.cpp, CPU backend; <see cref="GpuLayerCount"/> layers go to the GPU when a GPU
/// backend is installed).
/// </summary>
public sealed class LlamaSharpLlmService : ILlmService, IDisposable
{
    /// <summary>
    /// The context window holds the templated prompt and the generated tokens together, so a long
    /// input leaves less room for the answer.
    /// </summary>
    private const uint ContextSize = 4096;
    /// <summary>
    /// Caps the tokens generated per call at half of the 4096-token context.
    /// </summary>
    private const int MaxTokens = 2048;

    private LLamaWeights? _weights;
    private ModelParams? _modelParams;
    private string? _modelName;

    public AiProvider ProviderType => AiProvider.BuiltIn;
    public bool IsModelLoaded => _weights != null;
    public string? LoadedModelName => _modelName;
    public bool SupportsImages => false;

    /// <summary>Model layers to offload to the GPU; takes effect at the next load.</summary>
    public int GpuLayerCount { get; set; }

    /// <summary>
    /// Loads a .gguf model file, replacing the loaded one. A missing or invalid file throws
    /// (FileNotFoundException, LoadWeightsFailedException) and leaves no model loaded.
    /// </summary>
    public async Task LoadModelAsync(string modelPathOrName, CancellationToken ct = default)
    {
        // Unloading first means a failed load below leaves no model loaded, not the previous one.
        UnloadModel();
        var modelParams = new ModelParams(modelPathOrName)
        {
            ContextSize = ContextSize,
            GpuLayerCount = GpuLayerCount
        };
        _weights = await LLamaWeights.LoadFromFileAsync(modelParams, ct);
        _modelParams = modelParams;
        _modelName = Path.GetFileNameWithoutExtension(modelPathOrName);
    }

    // A generation still running keeps its own reference to the native model until it ends.
    public void UnloadModel()
    {
        _weights?.Dispose();
        _weights = null;
        _modelParams = null;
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

    /// <summary>
    /// As an async iterator, the checks below throw on the first MoveNextAsync, not when this
    /// method is called.
    /// </summary>
    public async IAsyncEnumerable<string> GenerateStreamingAsync(string prompt, IReadOnlyList<LlmImageAttachment>? images, [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (images is { Count: > 0 })
        {
            throw new NotSupportedException("The built-in model does not take images.");
        }

        // Copying the fields into locals keeps this generation on one model even if UnloadModel
        // runs meanwhile.
        if (_weights is not { } weights || _modelParams is not { } modelParams)
        {
            throw new InvalidOperationException("No local model loaded. Load a model first.");
        }

        // ApplyTemplate wraps the prompt in the model's own chat template (from the GGUF file).
        var executor = new StatelessExecutor(weights, modelParams) { ApplyTemplate = true };
        // A fresh stateless executor is built for each call, so nothing from earlier prompts
        // carries over.
        var inferenceParams = new InferenceParams { MaxTokens = MaxTokens };
        await foreach (var token in executor.InferAsync(prompt, inferenceParams, ct))
        {
            yield return token;
        }
    }

    // The executor applies the model's chat template, so no wrapper is passed.
    public string BuildPrompt(LlmTask task, string inputText, string? customPrompt = null)
        => LlmPromptBuilder.Build(task, inputText, customPrompt, null);

    public void Dispose() => UnloadModel();
}
