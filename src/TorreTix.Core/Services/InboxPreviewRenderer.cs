/*
 * Builds a standalone HTML page that shows one email inside three mock mail-client frames, so a
 * message can be previewed before it is sent. Header fields are HTML-encoded. The body passes
 * through Sanitize, which cuts it to 50 KB, removes script blocks, inline event handlers and
 * javascript: URLs by regex, and then runs it through an HtmlSanitizer allowlist. Every frame
 * receives the same sanitized body, and all styling comes from one shared style block keyed by
 * class names.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Ganss.Xss;

namespace TorreTix.Core.Services;

public static class InboxPreviewRenderer
{
    /// <summary>
    /// 51 200 bytes is 50 × 1024, the size named in the truncation note.
    /// </summary>
    private const int MaxBodyBytes = 51_200;

    /// <summary>
    /// Singleline lets .*? span line breaks, and the lazy match stops at the first closing tag. Two
    /// script blocks are therefore removed separately, and the text between them is kept.
    /// </summary>
    private static readonly Regex ScriptBlockRegex = new(
        @"<script\b[^>]*>.*?</script>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Removes the handler together with its leading whitespace, whether the value is
    /// double-quoted, single-quoted or bare. For example, ' onclick="go()"' vanishes from '&lt;a
    /// onclick="go()"&gt;'.
    /// </summary>
    private static readonly Regex OnEventAttrRegex = new(
        @"\s+on[a-z]+\s*=\s*(?:""[^""]*""|'[^']*'|[^\s>]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Whitespace before the colon is matched too. The rewrite to "blocked:" leaves the link in
    /// place but inert.
    /// </summary>
    private static readonly Regex JavaScriptUrlRegex = new(
        @"javascript\s*:",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Allowlist: only known-safe elements, attributes, CSS and link schemes stay, which the regexes alone
    // cannot promise (an unclosed script, other active elements, encoded schemes). The mail's own style
    // sheet, classes, mailto links and comments are kept.
    private static readonly HtmlSanitizer BodySanitizer = new()
    {
        AllowedTags = { "style" }, AllowedAttributes = { "class" }, AllowedSchemes = { "mailto" }
    };

    /// <summary>
    /// Cancelling each comment removal keeps comments in the output, including the truncation note
    /// that Sanitize appends.
    /// </summary>
    static InboxPreviewRenderer() => BodySanitizer.RemovingComment += (_, e) => e.Cancel = true;

    public static string BuildPreviewHtml(
        string? fromName,
        string? fromEmail,
        string? subject,
        string? body)
    {
        // Blank header fields get placeholder text, so every frame shows a sender and a subject.
        fromName = string.IsNullOrWhiteSpace(fromName) ? "Sender" : fromName;
        fromEmail = string.IsNullOrWhiteSpace(fromEmail) ? "sender@example.com" : fromEmail;
        subject = string.IsNullOrWhiteSpace(subject) ? "(no subject)" : subject;

        var safeBody = Sanitize(body ?? string.Empty);
        var safeFromName = WebUtility.HtmlEncode(fromName);
        var safeFromEmail = WebUtility.HtmlEncode(fromEmail);
        var safeSubject = WebUtility.HtmlEncode(subject);
        // The avatar letter is the name's first character upper-cased, so "alice" gives "A". It is
        // encoded like the other fields because it can itself be a markup character.
        var initial = WebUtility.HtmlEncode(string.IsNullOrEmpty(fromName)
            ? "?"
            : fromName.Substring(0, 1).ToUpperInvariant());

        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset='utf-8'><title>Inbox Preview</title>");
        sb.Append("<style>");
        sb.Append(BaseStyles());
        sb.Append("</style></head><body>");
        // The first frame is rendered open and the other two collapsed, as set by the details
        // elements below.
        sb.Append(GmailFrame(safeFromName, safeFromEmail, safeSubject, initial, safeBody));
        sb.Append(OutlookFrame(safeFromName, safeFromEmail, safeSubject, safeBody));
        sb.Append(AppleMailFrame(safeFromName, safeFromEmail, safeSubject, safeBody));
        sb.Append("</body></html>");

        return sb.ToString();
    }

    public static string Sanitize(string body)
    {
        if (string.IsNullOrEmpty(body))
            return string.Empty;

        // Size is measured in UTF-8 bytes, not characters, so 20 000 three-byte characters (60 000
        // bytes) are also cut.
        if (Encoding.UTF8.GetByteCount(body) > MaxBodyBytes)
        {
            // A cut inside a multi-byte character decodes to U+FFFD, which TrimEnd drops. The note
            // is appended after the cut, so the result can exceed the limit by the note's length.
            body = Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(body), 0, MaxBodyBytes).TrimEnd('\uFFFD') + "<!-- preview truncated at 50KB -->";
        }

        body = ScriptBlockRegex.Replace(body, string.Empty);
        body = OnEventAttrRegex.Replace(body, string.Empty);
        body = JavaScriptUrlRegex.Replace(body, "blocked:");
        return BodySanitizer.Sanitize(body);
    }

    /// <summary>
    /// The class names here (frame, frame-body, header, subject and so on) must match those emitted
    /// by the three frame methods. The doubled quotes are the verbatim-string escape.
    /// </summary>
    private static string BaseStyles() =>
        @"
        body { margin: 0; background: #1e1e1e; padding: 18px; font-family: -apple-system, Segoe UI, Roboto, sans-serif; color: #e0e0e0; }
        details { background: #fff; color: #222; margin: 0 0 18px 0; border: 1px solid #ccc; border-radius: 4px; box-shadow: 0 1px 3px rgba(0,0,0,0.4); }
        details summary { cursor: pointer; padding: 10px 14px; font-weight: 600; font-size: 13px; background: #f5f5f5; border-bottom: 1px solid #e0e0e0; }
        .frame { padding: 14px; }
        .frame-body { padding: 12px; border: 1px solid #eee; background: #fff; min-height: 80px; max-height: 360px; overflow: auto; }

        /* Gmail */
        .gmail .header { display: flex; align-items: center; padding: 10px 0 12px 0; border-bottom: 1px solid #eee; font-family: Arial, sans-serif; }
        .gmail .pill { width: 38px; height: 38px; border-radius: 50%; background: #1a73e8; color: #fff; display: flex; align-items: center; justify-content: center; font-weight: 600; font-size: 16px; margin-right: 12px; }
        .gmail .from-name { font-size: 14px; font-weight: 600; color: #202124; }
        .gmail .from-email { font-size: 12px; color: #5f6368; }
        .gmail .subject { font-size: 18px; font-weight: 400; color: #202124; padding: 12px 0; font-family: Arial, sans-serif; }

        /* Outlook */
        .outlook { display: grid; grid-template-columns: 100px 1fr; }
        .outlook .rail { background: #0078d4; color: #fff; padding: 14px 8px; font-family: Calibri, Segoe UI, sans-serif; font-size: 12px; }
        .outlook .rail .item { padding: 6px 4px; }
        .outlook .rail .item.active { background: rgba(255,255,255,0.2); border-left: 3px solid #fff; }
        .outlook .panel { padding: 14px; font-family: Calibri, Segoe UI, sans-serif; }
        .outlook .from { font-size: 13px; color: #323130; padding-bottom: 6px; border-bottom: 1px solid #edebe9; }
        .outlook .subject { font-size: 17px; font-weight: 600; color: #201f1e; padding: 10px 0; }

        /* Apple Mail */
        .apple .header { text-align: center; padding: 14px 0; border-bottom: 1px solid #d1d1d6; font-family: -apple-system, ""SF Pro Text"", Helvetica, sans-serif; }
        .apple .from { font-size: 13px; color: #6e6e73; }
        .apple .subject { font-size: 16px; font-weight: 600; color: #1d1d1f; margin-top: 4px; }
        .apple .indicator { display: inline-block; width: 10px; height: 10px; border-radius: 50%; background: #007aff; margin-right: 6px; vertical-align: middle; }
    ";

    /// <summary>
    /// Parameters are interpolated without further encoding, so callers must pass the encoded
    /// header fields and the sanitized body.
    /// </summary>
    private static string GmailFrame(string fromName, string fromEmail, string subject, string initial, string body) =>
        $@"
        <details open class='gmail'>
            <summary>Gmail (web)</summary>
            <div class='frame'>
                <div class='header'>
                    <div class='pill'>{initial}</div>
                    <div>
                        <div class='from-name'>{fromName}</div>
                        <div class='from-email'>&lt;{fromEmail}&gt;</div>
                    </div>
                </div>
                <div class='subject'>{subject}</div>
                <div class='frame-body'>{body}</div>
            </div>
        </details>";

    /// <summary>
    /// The container is a two-column grid, so the summary is set to span both columns while the
    /// rail and the panel fill one column each.
    /// </summary>
    private static string OutlookFrame(string fromName, string fromEmail, string subject, string body) =>
        $@"
        <details class='outlook'>
            <summary style='grid-column: 1 / span 2'>Outlook (desktop)</summary>
            <div class='rail'>
                <div class='item active'>Inbox</div>
                <div class='item'>Sent</div>
                <div class='item'>Drafts</div>
                <div class='item'>Junk</div>
            </div>
            <div class='panel'>
                <div class='from'>From: <strong>{fromName}</strong> &lt;{fromEmail}&gt;</div>
                <div class='subject'>{subject}</div>
                <div class='frame-body'>{body}</div>
            </div>
        </details>";

    /// <summary>
    /// Shows the same fields as the other frames, in a centered header with the sender name and
    /// address on one line.
    /// </summary>
    private static string AppleMailFrame(string fromName, string fromEmail, string subject, string body) =>
        $@"
        <details class='apple'>
            <summary>Apple Mail</summary>
            <div class='frame'>
                <div class='header'>
                    <div class='from'><span class='indicator'></span>{fromName} &lt;{fromEmail}&gt;</div>
                    <div class='subject'>{subject}</div>
                </div>
                <div class='frame-body'>{body}</div>
            </div>
        </details>";
}
