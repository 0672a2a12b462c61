/*
 * Builds an HTML email reporting a content change and sends it through the first registered
 * email-sender plugin, returning whether the send succeeded. Null schedule name, URL or summary
 * become empty strings. A blank recipient, a missing plugin or any thrown exception all yield
 * false.
 */
using System.Net;
using System.Text;
using TorreTix.Core.Interfaces;

namespace TorreTix.Core.Services;

public class ChangeAlertService
{
    private readonly PluginLoaderService _plugins;
    private readonly string _fromEmail;
    private readonly string _fromName;

    public ChangeAlertService(
        PluginLoaderService plugins,
        string fromEmail = "alerts@notify.example",
        string fromName = "TorreTix Alerts")
    {
        _plugins = plugins;
        _fromEmail = fromEmail;
        _fromName = fromName;
    }

    public async Task<bool> SendChangeAlertAsync(
        string toEmail,
        string scheduleName,
        string url,
        double changePercent,
        string diffSummary,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(toEmail))
            return false;

        // Only the first plugin in EmailSenders is used; any others are ignored.
        var plugin = _plugins.EmailSenders.FirstOrDefault();
        if (plugin is null)
            return false;

        // Invariant culture fixes the decimal separator, so 12.345 renders as "12.3%" on every
        // machine locale.
        var subject = string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "TorreTix alert: {0} changed ({1:F1}%)",
            scheduleName ?? string.Empty,
            changePercent);

        var htmlBody = BuildHtmlBody(scheduleName ?? string.Empty, url ?? string.Empty, changePercent, diffSummary ?? string.Empty);

        try
        {
            var result = await plugin.SendAsync(_fromEmail, _fromName, toEmail, toEmail, subject, htmlBody, ct);
            return result.IsSuccess;
        }
        catch
        {
            // Every exception from the plugin is swallowed, including cancellation through ct, so
            // callers only ever see false.
            return false;
        }
    }

    private static string BuildHtmlBody(
        string scheduleName,
        string url,
        double changePercent,
        string diffSummary)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><body style=\"font-family:Segoe UI,Arial,sans-serif;color:#1f1f2a;\">");
        sb.Append("<h2 style=\"margin-bottom:8px;\">Content change detected</h2>");
        // Each text value is HTML-encoded before insertion, so markup in a schedule name, URL or
        // summary shows as literal text. The URL is encoded for both the href attribute and the
        // link text.
        sb.Append("<p><strong>Schedule:</strong> ").Append(WebUtility.HtmlEncode(scheduleName)).Append("</p>");
        sb.Append("<p><strong>URL:</strong> <a href=\"").Append(WebUtility.HtmlEncode(url)).Append("\">")
            .Append(WebUtility.HtmlEncode(url)).Append("</a></p>");
        sb.Append(string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "<p><strong>Change:</strong> {0:F1}%</p>",
            changePercent));
        sb.Append("<p><strong>Summary:</strong> ").Append(WebUtility.HtmlEncode(diffSummary)).Append("</p>");
        sb.Append("<hr/><p style=\"color:#666;font-size:11px;\">Sent by TorreTix scraping scheduler.</p>");
        sb.Append("</body></html>");
        return sb.ToString();
    }
}
