using LLama.Exceptions;
using TorreTix.Core.Services;

namespace TorreTix.Tests.CoreAi;

public class LlamaSharpLlmServiceTests
{
    [Fact]
    public async Task Missing_or_invalid_model_files_fail_and_leave_no_model_loaded()
    {
        using var llm = new LlamaSharpLlmService();
        var missing = Path.Combine(Path.GetTempPath(), $"missing-{Guid.NewGuid():N}.gguf");
        await Assert.ThrowsAsync<FileNotFoundException>(() => llm.LoadModelAsync(missing));
        Assert.False(llm.IsModelLoaded);

        // Goes through the native llama.cpp loader, which rejects the file's header.
        var invalid = Path.Combine(Path.GetTempPath(), $"invalid-{Guid.NewGuid():N}.gguf");
        await File.WriteAllTextAsync(invalid, "not a GGUF model");
        try
        {
            await Assert.ThrowsAsync<LoadWeightsFailedException>(() => llm.LoadModelAsync(invalid));
            Assert.False(llm.IsModelLoaded);
            Assert.Null(llm.LoadedModelName);
            await Assert.ThrowsAsync<InvalidOperationException>(() => llm.GenerateAsync("Hello"));
        }
        finally
        {
            File.Delete(invalid);
        }
    }
}
