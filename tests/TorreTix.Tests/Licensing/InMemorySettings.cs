using TorreTix.Core.Interfaces;

namespace TorreTix.Tests.Licensing;

/// <summary>Settings store for the licence tests, kept in memory; null clears a value.</summary>
internal sealed class InMemorySettings : ISettingsService
{
    private readonly Dictionary<string, object?> _values = new();
    private readonly Dictionary<string, string> _secrets = new();

    public T Get<T>(string key, T defaultValue) => _values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;

    public void Set<T>(string key, T value)
    {
        if (value is null) _values.Remove(key);
        else _values[key] = value;
    }

    public string? GetSecret(string key) => _secrets.GetValueOrDefault(key);

    public void SetSecret(string key, string value)
    {
        if (value is null) _secrets.Remove(key);
        else _secrets[key] = value;
    }
}

/// <summary>Stands in for the licence server: it refuses every key, or is unreachable.</summary>
internal sealed class RefusingLicenseServer : HttpMessageHandler
{
    public bool Offline { get; init; }
    public List<string> Calls { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var action = request.RequestUri!.Segments[^1];
        Calls.Add(action);
        if (Offline)
            throw new HttpRequestException("No route to host");
        var body = action == "deactivate" ? """{"success":false}""" : """{"valid":false,"error":"Unknown key"}""";
        return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
        {
            Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json")
        });
    }
}
