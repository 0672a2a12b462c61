namespace TorreTix.Tests.Licensing;

/// <summary>Stands in for the licence server: it refuses every key, or is unreachable.</summary>
internal sealed class RefusingLicenseServer : HttpMessageHandler
{
    public bool Offline { get; init; }
    public List<string> Calls { get; } = new();
    public Uri? LastAddress { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The last path segment names the action, e.g. ".../api/license/activate" gives
        // "activate".
        var action = request.RequestUri!.Segments[^1];
        Calls.Add(action);
        LastAddress = request.RequestUri;
        if (Offline)
            throw new HttpRequestException("No route to host");
        // The status is 200; the refusal is carried only in the body.
        var body = action == "deactivate" ? """{"success":false}""" : """{"valid":false,"error":"Unknown key"}""";
        return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
        {
            Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json")
        });
    }
}
