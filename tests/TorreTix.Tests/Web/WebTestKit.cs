/*
 * LoopbackSite serves real HTTP on a free loopback port, answering each request's path and query
 * through the given delegate until it is disposed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TorreTix.Tests.Web;

/// <summary>A loopback HTTP listener, for code that makes its own HTTP requests (the feed reader).</summary>
public sealed class LoopbackSite : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackSite(Func<string, (int Status, string Type, string Body)> answer)
    {
        // Port 0 makes the OS choose a free port; the probe is stopped so that HttpListener can
        // bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is closed, and that ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var (status, type, body) = answer(ctx.Request.Url!.PathAndQuery);
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = type;
                await ctx.Response.OutputStream.WriteAsync(bytes);
                // Closing the response sends it; requests are answered one at a time, in order.
                ctx.Response.Close();
            }
        });
    }

    public string BaseUrl { get; }

    /// <summary>
    /// Closing the listener also stops the background loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}
