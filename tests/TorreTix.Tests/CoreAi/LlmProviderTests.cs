using System.Net;
using System.Text.Json;
using TorreTix.Core.Models;
using TorreTix.Core.Services;

namespace TorreTix.Tests.CoreAi;

public class LlmProviderTests
{
    private static async Task<List<string>> Collect(IAsyncEnumerable<string> tokens)
    {
        var list = new List<string>();
        await foreach (var token in tokens) list.Add(token);
        return list;
    }

    [Fact]
    public async Task Claude_streams_the_text_deltas_of_the_messages_api()
    {
        var server = new FakeServer(_ => FakeServer.Text(
            "event: message_start\ndata: {\"type\":\"message_start\",\"message\":{\"id\":\"m1\"}}\n\n" +
            "event: content_block_delta\ndata: {\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"text_delta\",\"text\":\"Hello\"}}\n\n" +
            "event: ping\ndata: {\"type\":\"ping\"}\n\n" +
            "event: content_block_delta\ndata: {\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"text_delta\",\"text\":\" there\"}}\n\n" +
            "event: message_stop\ndata: {\"type\":\"message_stop\"}\n\n" +
            "event: content_block_delta\ndata: {\"type\":\"content_block_delta\",\"delta\":{\"text\":\"after stop\"}}\n\n",
            "text/event-stream"));
        var claude = new AnthropicLlmService(server);
        claude.SetApiKey("sk-ant-test");
        await claude.LoadModelAsync("claude-sonnet-4-5");

        Assert.Equal(["Hello", " there"], await Collect(claude.GenerateStreamingAsync("Say hi")));

        var (request, body) = server.Requests.Single();
        Assert.Equal("https://api.anthropic.com/v1/messages", request.RequestUri!.ToString());
        Assert.Equal("sk-ant-test", request.Headers.GetValues("x-api-key").Single());
        using var json = JsonDocument.Parse(body);
        Assert.Equal("claude-sonnet-4-5", json.RootElement.GetProperty("model").GetString());
        Assert.Equal("Say hi", json.RootElement.GetProperty("messages")[0].GetProperty("content").GetString());
    }

    [Fact]
    public async Task Claude_reports_errors_sent_mid_stream_and_as_a_status()
    {
        var overloaded = new FakeServer(_ => FakeServer.Events(
            "{\"type\":\"content_block_delta\",\"delta\":{\"text\":\"Hel\"}}",
            "{\"type\":\"error\",\"error\":{\"type\":\"overloaded_error\",\"message\":\"Overloaded\"}}"));
        var claude = new AnthropicLlmService(overloaded);
        claude.SetApiKey("k");
        await claude.LoadModelAsync("m");
        var midStream = await Assert.ThrowsAsync<HttpRequestException>(() => claude.GenerateAsync("x"));
        Assert.Contains("Overloaded", midStream.Message);

        var unauthorized = new AnthropicLlmService(new FakeServer(_ => FakeServer.Text(
            "{\"type\":\"error\",\"error\":{\"type\":\"authentication_error\",\"message\":\"invalid x-api-key\"}}",
            "application/json", HttpStatusCode.Unauthorized)));
        unauthorized.SetApiKey("bad");
        await unauthorized.LoadModelAsync("m");
        var status = await Assert.ThrowsAsync<HttpRequestException>(() => unauthorized.GenerateAsync("x"));
        Assert.Contains("401", status.Message);
        Assert.Contains("invalid x-api-key", status.Message);
    }

    [Fact]
    public async Task OpenAi_streams_chat_completion_chunks_until_done()
    {
        var server = new FakeServer(_ => FakeServer.Events(
            "{\"id\":\"c1\",\"object\":\"chat.completion.chunk\",\"choices\":[{\"index\":0,\"delta\":{\"role\":\"assistant\",\"content\":\"\"},\"finish_reason\":null}]}",
            "{\"id\":\"c1\",\"object\":\"chat.completion.chunk\",\"choices\":[{\"index\":0,\"delta\":{\"content\":\"Bon\"},\"finish_reason\":null}]}",
            "{\"id\":\"c1\",\"object\":\"chat.completion.chunk\",\"choices\":[{\"index\":0,\"delta\":{\"content\":\"jour\"},\"finish_reason\":null}]}",
            "{\"id\":\"c1\",\"object\":\"chat.completion.chunk\",\"choices\":[{\"index\":0,\"delta\":{},\"finish_reason\":\"stop\"}]}",
            "[DONE]"));
        var openAi = new OpenAiLlmService(server);
        openAi.SetApiKey("sk-test");
        await openAi.LoadModelAsync("gpt-4o-mini");
        var image = new LlmImageAttachment([1, 2, 3], "image/png", "chart.png");

        Assert.Equal("Bonjour", await openAi.GenerateAsync("Translate"));
        Assert.Equal(["Bon", "jour"], await Collect(openAi.GenerateStreamingAsync("Describe", [image])));

        Assert.All(server.Requests, r =>
        {
            Assert.Equal("https://api.openai.com/v1/chat/completions", r.Request.RequestUri!.ToString());
            Assert.Equal("Bearer sk-test", r.Request.Headers.Authorization!.ToString());
        });
        using var withImage = JsonDocument.Parse(server.Requests[1].Body);
        var parts = withImage.RootElement.GetProperty("messages")[0].GetProperty("content");
        Assert.Equal("Describe", parts[0].GetProperty("text").GetString());
        Assert.Equal("data:image/png;base64,AQID", parts[1].GetProperty("image_url").GetProperty("url").GetString());
        Assert.True(withImage.RootElement.GetProperty("stream").GetBoolean());
    }

    [Fact]
    public async Task OpenAi_needs_a_key_and_reports_api_errors()
    {
        var server = new FakeServer(_ => FakeServer.Text(
            "{\"error\":{\"message\":\"Incorrect API key provided\",\"type\":\"invalid_request_error\",\"code\":\"invalid_api_key\"}}",
            "application/json", HttpStatusCode.Unauthorized));
        var openAi = new OpenAiLlmService(server);
        await openAi.LoadModelAsync("gpt-4o-mini");

        Assert.False(openAi.IsModelLoaded);
        await Assert.ThrowsAsync<InvalidOperationException>(() => openAi.GenerateAsync("x"));

        openAi.SetApiKey("wrong");
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => openAi.GenerateAsync("x"));
        Assert.Contains("Incorrect API key provided", error.Message);
    }

    [Fact]
    public async Task Ollama_lists_its_models_and_streams_generate_lines()
    {
        var server = new FakeServer(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/tags" => FakeServer.Text(
                "{\"models\":[{\"name\":\"llama3.2:latest\",\"size\":2019393189},{\"name\":\"mistral:7b\",\"size\":4109865159}]}",
                "application/json"),
            "/api/generate" => FakeServer.Text(
                "{\"model\":\"llama3.2:latest\",\"response\":\"Sun\",\"done\":false}\n" +
                "{\"model\":\"llama3.2:latest\",\"response\":\"ny\",\"done\":false}\n" +
                "{\"model\":\"llama3.2:latest\",\"response\":\"\",\"done\":true,\"done_reason\":\"stop\"}\n",
                "application/x-ndjson"),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound)
        });
        var ollama = new OllamaLlmService(server);

        Assert.True(await ollama.CheckConnectionAsync());
        Assert.Equal(["llama3.2:latest", "mistral:7b"], await ollama.GetAvailableModelsAsync());
        await ollama.LoadModelAsync("llama3.2:latest");
        Assert.Equal(["Sun", "ny"], await Collect(ollama.GenerateStreamingAsync("Weather?")));

        var (request, body) = server.Requests.Last();
        Assert.Equal("http://localhost:11434/api/generate", request.RequestUri!.ToString());
        using var json = JsonDocument.Parse(body);
        Assert.Equal("llama3.2:latest", json.RootElement.GetProperty("model").GetString());
        Assert.Equal("Weather?", json.RootElement.GetProperty("prompt").GetString());
    }

    [Fact]
    public async Task Ollama_not_running_or_missing_model_is_reported()
    {
        var down = new OllamaLlmService(new FakeServer(_ => throw new HttpRequestException("Connection refused")));
        Assert.False(await down.CheckConnectionAsync());

        var missing = new OllamaLlmService(new FakeServer(_ => FakeServer.Text(
            "{\"error\":\"model 'llama9' not found, try pulling it first\"}", "application/json", HttpStatusCode.NotFound)));
        await missing.LoadModelAsync("llama9");
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => missing.GenerateAsync("x"));
        Assert.Contains("model 'llama9' not found", error.Message);
    }
}
