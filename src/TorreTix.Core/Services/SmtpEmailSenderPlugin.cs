using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

/// <summary>
/// SMTP email sender plugin that sends campaign emails via SMTP.
/// </summary>
public class SmtpEmailSenderPlugin : IEmailSenderPlugin
{
    private string _host = string.Empty;
    private string _username = string.Empty;
    private string _password = string.Empty;
    /// <summary>
    /// With the default port and SSL, the connection uses STARTTLS.
    /// </summary>
    private int _port = 587;
    private bool _useSsl = true;
    private SmtpClient? _sessionClient;

    /// <inheritdoc/>
    public string Id => "builtin-smtp";

    /// <inheritdoc/>
    public string Name => "SMTP";

    /// <inheritdoc/>
    public string Description => "Send via any SMTP server (Gmail, Outlook, custom)";

    /// <inheritdoc/>
    public PluginType Type => PluginType.EmailSender;

    /// <inheritdoc/>
    public IReadOnlyList<PluginSettingDefinition> Settings =>
    [
        new() { Key = "Host", DisplayName = "SMTP Host", Description = "e.g. smtp.gmail.com" },
        new() { Key = "Port", DisplayName = "Port", DefaultValue = "587" },
        new() { Key = "Username", DisplayName = "Username" },
        new() { Key = "Password", DisplayName = "Password", IsSecret = true },
        new() { Key = "UseSsl", DisplayName = "Use SSL/TLS", DefaultValue = "true" },
    ];

    /// <inheritdoc/>
    public void Configure(IReadOnlyDictionary<string, string> settings)
    {
        // A key missing from settings keeps the value from an earlier Configure call rather than
        // resetting it.
        if (settings.TryGetValue("Host", out var host))
            _host = host;

        // A non-numeric port is ignored and the previous port is kept. The same applies to an
        // unparsable UseSsl.
        if (settings.TryGetValue("Port", out var portStr) && int.TryParse(portStr, out var port))
            _port = port;

        if (settings.TryGetValue("Username", out var username))
            _username = username;

        if (settings.TryGetValue("Password", out var password))
            _password = password;

        if (settings.TryGetValue("UseSsl", out var sslStr) && bool.TryParse(sslStr, out var ssl))
            _useSsl = ssl;
    }

    /// <inheritdoc/>
    public async Task<bool> TestConnectionAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_host))
        {
            return false;
        }

        try
        {
            using var client = await OpenClientAsync(ct);
            await client.DisconnectAsync(quit: true, cancellationToken: ct);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Opens a single SMTP session for a batch of sends. The client is connected
    /// (and authenticated) once, then reused by <see cref="SendAsync"/> until
    /// <see cref="EndSessionAsync"/> is called — avoiding a fresh handshake per
    /// recipient, which matters when Spam Delay is 0 or the list is large.
    /// Callers must pair this with <see cref="EndSessionAsync"/>, ideally in a finally.
    /// A connection failure here is swallowed: any send made without an open session
    /// simply falls back to opening one on demand (and reports its own error).
    /// </summary>
    public async Task BeginSessionAsync(CancellationToken ct = default)
    {
        // Closes any open session first, so a repeated Begin does not leave a connected client
        // undisposed.
        await EndSessionAsync(ct);

        if (string.IsNullOrWhiteSpace(_host))
        {
            return;
        }

        try
        {
            _sessionClient = await OpenClientAsync(ct);
        }
        catch
        {
            _sessionClient = null;
        }
    }

    /// <summary>
    /// Closes the session-scoped SMTP connection opened by <see cref="BeginSessionAsync"/>.
    /// Safe to call repeatedly or when no session is open.
    /// </summary>
    public async Task EndSessionAsync(CancellationToken ct = default)
    {
        var client = _sessionClient;
        // The field is cleared before disconnecting, so a failed disconnect cannot leave a
        // discarded client in place for SendAsync to reuse.
        _sessionClient = null;
        if (client is null)
        {
            return;
        }

        try
        {
            if (client.IsConnected)
            {
                await client.DisconnectAsync(quit: true, cancellationToken: ct);
            }
        }
        catch
        {
            // Ignore disconnect errors; the connection is being discarded anyway.
        }
        finally
        {
            client.Dispose();
        }
    }

    private async Task<SmtpClient> OpenClientAsync(CancellationToken ct)
    {
        // Timeout is in milliseconds: 30_000 allows 30 seconds per network operation.
        var client = new SmtpClient { Timeout = 30_000 };
        try
        {
            await client.ConnectAsync(_host, _port, ResolveSecureSocketOptions(_port, _useSsl), ct);

            // Authentication runs only when a username or password is set. With both empty, the
            // server is used without logging in.
            if (!string.IsNullOrEmpty(_username) || !string.IsNullOrEmpty(_password))
            {
                await client.AuthenticateAsync(_username, _password, ct);
            }

            return client;
        }
        catch
        {
            // On a connect or auth failure the client is disposed before rethrowing, so callers
            // never receive a half-open client.
            client.Dispose();
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task<EmailSendResult> SendAsync(
        string fromEmail, string? fromName,
        string toEmail, string? toName,
        string subject, string htmlBody,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_host))
        {
            return new EmailSendResult
            {
                IsSuccess = false,
                RecipientEmail = toEmail,
                ErrorMessage = "SMTP host not configured",
                SentAt = DateTime.UtcNow,
            };
        }

        try
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(fromName, fromEmail));
            message.To.Add(new MailboxAddress(toName, toEmail));
            message.Subject = subject;

            var builder = new BodyBuilder { HtmlBody = htmlBody };
            message.Body = builder.ToMessageBody();

            if (_sessionClient is not null)
            {
                // Reuse the batch session, reconnecting if the connection has dropped.
                if (!_sessionClient.IsConnected)
                {
                    // If reopening throws, the catch below reports this send as failed and
                    // _sessionClient stays null. Later sends then open a connection per message
                    // until BeginSessionAsync is called again.
                    await EndSessionAsync(ct);
                    _sessionClient = await OpenClientAsync(ct);
                }

                await _sessionClient.SendAsync(message, ct);
            }
            else
            {
                // Without a session, each message pays a full connect, auth and QUIT.
                using var client = await OpenClientAsync(ct);
                await client.SendAsync(message, ct);
                await client.DisconnectAsync(quit: true, cancellationToken: ct);
            }

            return new EmailSendResult
            {
                IsSuccess = true,
                RecipientEmail = toEmail,
                SentAt = DateTime.UtcNow,
            };
        }
        catch (Exception ex)
        {
            // Every failure, including cancellation, comes back as a failed result instead of an
            // exception, so callers must check IsSuccess.
            return new EmailSendResult
            {
                IsSuccess = false,
                RecipientEmail = toEmail,
                ErrorMessage = ex.Message,
                SentAt = DateTime.UtcNow,
            };
        }
    }

    /// <summary>
    /// Maps Use SSL/TLS setting + port to the correct MailKit SecureSocketOptions.
    /// </summary>
    private static SecureSocketOptions ResolveSecureSocketOptions(int port, bool useSsl)
    {
        // When SSL is off, no encryption is used even on port 465.
        if (!useSsl)
            return SecureSocketOptions.None;

        // Port 465 is standard SMTPS (implicit SSL/TLS wrapper)
        if (port == 465)
            return SecureSocketOptions.SslOnConnect;

        // Port 587 (submission) and 25 (legacy MTA) use STARTTLS
        if (port == 587 || port == 25)
            return SecureSocketOptions.StartTls;

        // All other non-standard ports: let MailKit choose the security mode.
        return SecureSocketOptions.Auto;
    }
}
