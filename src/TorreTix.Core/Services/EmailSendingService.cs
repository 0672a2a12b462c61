/*
 * Sends one mail campaign through a sender plugin, one recipient at a time, and returns the
 * counts, the per-recipient results and the elapsed time. The plugin session is opened once before
 * the loop and closed in a finally block, so every SendAsync call runs inside an open session. The
 * spintax subject and body are generated afresh for each recipient from that recipient's
 * variables, so recipients can receive different variants.
 */
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;
using TorreTix.Spintax;

namespace TorreTix.Core.Services;

public class EmailSendingService
{
    public async Task<EmailSendReport> SendCampaignAsync(
        IEmailSenderPlugin sender,
        string fromEmail,
        string fromName,
        string spintaxSubject,
        string spintaxBody,
        IReadOnlyList<EmailRecipient> recipients,
        int delayBetweenMs = 1000,
        IProgress<EmailSendProgress>? progress = null,
        CancellationToken ct = default)
    {
        var results = new List<EmailSendResult>();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var engine = new SpintaxEngine();
        int sent = 0, failed = 0;

        await sender.BeginSessionAsync(ct);
        try
        {
            for (int i = 0; i < recipients.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var recipient = recipients[i];

                // The recipient's own variables are copied first, then "email" and "name" are set
                // by indexer, so they overwrite any keys of the same name in Variables.
                var variables = new Dictionary<string, string>(recipient.Variables)
                {
                    ["email"] = recipient.Email,
                    ["name"] = recipient.Name
                };
                var subject = engine.Generate(spintaxSubject, System.Random.Shared, variables);
                var body = engine.Generate(spintaxBody, System.Random.Shared, variables);

                var result = await sender.SendAsync(fromEmail, fromName, recipient.Email,
                    recipient.Name, subject, body, ct);

                result.Subject = subject;
                results.Add(result);
                if (result.IsSuccess) sent++; else failed++;

                progress?.Report(new EmailSendProgress
                {
                    Sent = sent, Failed = failed, Total = recipients.Count,
                    CurrentRecipient = recipient.Email
                });

                // No pause follows the last recipient. Task.Delay observes ct, so a cancel during
                // a pause throws at once.
                if (delayBetweenMs > 0 && i < recipients.Count - 1)
                    await Task.Delay(delayBetweenMs, ct);
            }
        }
        finally
        {
            // CancellationToken.None lets the session close even when ct is already cancelled. The
            // cancellation exception then propagates and no report is returned.
            await sender.EndSessionAsync(CancellationToken.None);
        }

        sw.Stop();
        return new EmailSendReport
        {
            TotalSent = sent,
            TotalFailed = failed,
            Duration = sw.Elapsed,
            Results = results
        };
    }
}
