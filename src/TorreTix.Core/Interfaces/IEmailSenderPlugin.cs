/*
 * A plugin contract for sending e-mail: it can test its connection, start and end a session around
 * the sends, and send one message per recipient, each returning an EmailSendResult.
 */
using TorreTix.Core.Models;

namespace TorreTix.Core.Interfaces;

/// <summary>A plugin that sends e-mail, one session per batch.</summary>
public interface IEmailSenderPlugin : ITorreTixPlugin
{
    Task<bool> TestConnectionAsync(CancellationToken ct = default);

    Task BeginSessionAsync(CancellationToken ct = default);

    Task EndSessionAsync(CancellationToken ct = default);

    Task<EmailSendResult> SendAsync(
        string fromEmail,
        string? fromName,
        string toEmail,
        string? toName,
        string subject,
        string htmlBody,
        CancellationToken ct = default);
}
