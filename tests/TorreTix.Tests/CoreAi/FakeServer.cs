using System.Net;
using System.Text;

namespace TorreTix.Tests.CoreAi;

/// <summary>
/// An HttpMessageHandler that answers like the remote server would, recording each request
/// (and its body) it gets. Also serves as the IHttpClientFactory the services take.
/// </summary>
internal sealed class FakeServer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler, IHttpClientFactory
{
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Requests) Requests.Add((request, body));
        return answer(request);
    }

    public static HttpResponseMessage Text(string body, string mediaType = "application/json", HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(body, Encoding.UTF8, mediaType) };

    /// <summary>Server-sent events: one "data:" line per payload, blank lines between.</summary>
    public static HttpResponseMessage Events(params string[] data)
        => Text(string.Concat(data.Select(d => $"data: {d}\n\n")), "text/event-stream");
}

/// <summary>Reports synchronously, so a test sees every report before the call returns.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
