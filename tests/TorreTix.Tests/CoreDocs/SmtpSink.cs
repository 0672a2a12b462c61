/*
 * Runs a minimal SMTP dialogue on a loopback port so email tests can send real mail and inspect
 * it. The constructor starts listening and launches the accept loop without awaiting it; each
 * accepted client is served on its own task and counted in Connections. Each DATA block is parsed
 * with MimeKit and added to Messages under a lock. Dispose cancels the loop and stops the
 * listener, after which new connections fail.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;

namespace TorreTix.Tests.CoreDocs;

/// <summary>A small SMTP server on loopback that keeps every message it accepts; recipients containing "reject" get 550.</summary>
internal sealed class SmtpSink : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port; Port reads back the one actually bound.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();

    public List<MimeMessage> Messages { get; } = new();
    /// <summary>
    /// A public field so Interlocked.Increment can take it by reference.
    /// </summary>
    public int Connections;
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public SmtpSink()
    {
        _listener.Start();
        _ = AcceptLoop();
    }

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            // Cancellation or a stopped listener makes the accept throw, which ends the loop.
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            Interlocked.Increment(ref Connections);
            _ = Serve(client);
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 localhost sink");
        while (await reader.ReadLineAsync() is { } line)
        {
            // Only the verb picks the reply: a RCPT containing "reject" gets 550, and verbs not
            // handled below, such as EHLO or MAIL, get 250.
            var verb = line.Split(' ')[0].ToUpperInvariant();
            if (verb == "QUIT") { await writer.WriteLineAsync("221 bye"); return; }
            if (verb == "RCPT" && line.Contains("reject", StringComparison.OrdinalIgnoreCase))
                await writer.WriteLineAsync("550 mailbox unavailable");
            else if (verb == "DATA")
            {
                await writer.WriteLineAsync("354 end with .");
                var data = new StringBuilder();
                // Reads up to the lone "." terminator and strips the extra leading dot SMTP adds
                // to lines that start with a dot.
                while (await reader.ReadLineAsync() is { } d && d != ".")
                    data.Append(d.StartsWith("..") ? d[1..] : d).Append("\r\n");
                lock (Messages)
                    Messages.Add(MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(data.ToString()))));
                await writer.WriteLineAsync("250 queued");
            }
            else
                await writer.WriteLineAsync("250 ok");
        }
    }

    public void Dispose()
    {
        // Cancel first so the loop sees the stop request; stopping the listener also ends a
        // pending accept.
        _stop.Cancel();
        _listener.Stop();
    }
}
