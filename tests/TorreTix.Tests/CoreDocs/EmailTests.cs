/*
 * Exercises the email features against a local SmtpSink: campaigns sent through the built-in SMTP
 * plugin, plugin settings persisted by SettingsService, change alerts, spam scoring of drafts and
 * the inbox preview sanitizer. Campaign and alert tests point the plugin's host and port at the
 * sink and then inspect the MIME messages it parsed. Spam score tests check which finding codes
 * fire and that the score is 100 minus their penalties, floored at zero. Preview tests check
 * escaping, removal of scripts and a 50 KB size cap.
 */
using System.Text;
using TorreTix.Core.Models;
using TorreTix.Core.Services;
using TorreTix.Data.Services;

namespace TorreTix.Tests.CoreDocs;

public sealed class EmailCampaignTests : IDisposable
{
    private readonly SmtpSink _sink = new();
    /// <summary>
    /// Each test instance gets its own settings folder so saved plugin settings never carry over
    /// between tests; Dispose deletes it recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("torretix-settings").FullName;

    public void Dispose()
    {
        _sink.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Configures "builtin-smtp" for plain SMTP on loopback at the sink's port; the password stays
    /// empty except in the persistence test.
    /// </summary>
    private PluginLoaderService LoaderPointedAtSink(string password = "")
    {
        var loader = new PluginLoaderService(new SettingsService(_folder));
        loader.ConfigurePlugin("builtin-smtp", new Dictionary<string, string>
        {
            ["Host"] = "127.0.0.1", ["Port"] = _sink.Port.ToString(), ["UseSsl"] = "false", ["Password"] = password
        });
        return loader;
    }

    private static EmailRecipient Recipient(string email, string name) => new() { Email = email, Name = name };

    [Fact]
    public async Task Campaign_spins_subject_and_body_per_recipient_over_one_smtp_session()
    {
        var sender = LoaderPointedAtSink().EmailSenders.Single();
        var recipients = Enumerable.Range(1, 10).Select(i => Recipient($"r{i}@example.com", $"Reader{i}")).ToList();

        var report = await new EmailSendingService().SendCampaignAsync(sender, "me@example.com", "Me",
            "{Hi|Hello} %name%", "<p>{Alpha|Beta|Gamma|Delta} offer for %email%</p>", recipients,
            delayBetweenMs: 0);

        Assert.Equal(10, report.TotalSent);
        // One connection for all ten messages shows the campaign reuses a single SMTP session.
        Assert.Equal(1, _sink.Connections);
        Assert.Equal(recipients.Select(r => r.Email), _sink.Messages.Select(m => m.To.Mailboxes.Single().Address));
        for (var i = 0; i < 10; i++)
        {
            Assert.Matches($"^(Hi|Hello) Reader{i + 1}$", _sink.Messages[i].Subject);
            // Each subject and body must hold exactly one spin alternative, with %name% and
            // %email% filled from the matching recipient, in recipient order.
            Assert.Matches($"^<p>(Alpha|Beta|Gamma|Delta) offer for r{i + 1}@example.com</p>", _sink.Messages[i].HtmlBody);
        }
        // At least two distinct bodies shows the alternative is picked per recipient, not once per
        // campaign.
        Assert.True(_sink.Messages.Select(m => m.HtmlBody).Distinct().Count() > 1);
        Assert.Equal("Me", _sink.Messages[0].From.Mailboxes.Single().Name);
    }

    [Fact]
    public async Task Refused_recipient_is_reported_and_the_rest_still_go_out()
    {
        var sender = LoaderPointedAtSink().EmailSenders.Single();
        var recipients = new[] { Recipient("a@example.com", "A"), Recipient("reject@example.com", "B"), Recipient("c@example.com", "C") };

        var report = await new EmailSendingService().SendCampaignAsync(sender, "me@example.com", "Me", "S", "B", recipients, 0);

        // Counts come back as (sent, failed) = (2, 1), and the failure sits at index 1 with a
        // message, matching input order.
        Assert.Equal((2, 1), (report.TotalSent, report.TotalFailed));
        Assert.False(report.Results[1].IsSuccess);
        Assert.NotEmpty(report.Results[1].ErrorMessage!);
        Assert.Equal(new[] { "a@example.com", "c@example.com" }, _sink.Messages.Select(m => m.To.Mailboxes.Single().Address));
    }

    [Fact]
    public void Plugin_settings_survive_a_restart_with_the_password_kept_as_a_secret()
    {
        LoaderPointedAtSink(password: "s3cret");

        // The password must not appear in settings.json as plain text, yet a loader built afresh
        // over the same folder still reads it back.
        Assert.DoesNotContain("s3cret", File.ReadAllText(Path.Combine(_folder, "settings.json")));
        var reloaded = new PluginLoaderService(new SettingsService(_folder)).GetPluginSettings("builtin-smtp");
        Assert.Equal(("127.0.0.1", _sink.Port.ToString(), "s3cret"), (reloaded["Host"], reloaded["Port"], reloaded["Password"]));
    }

    [Fact]
    public async Task Change_alert_mails_the_change_and_reports_failure_when_the_server_is_gone()
    {
        var alerts = new ChangeAlertService(LoaderPointedAtSink(), "alerts@example.com", "Alerts");

        Assert.True(await alerts.SendChangeAlertAsync("me@example.com", "Prices", "https://shop.example/?a=1&b=2", 12.345, "3 <rows> changed"));
        var mail = _sink.Messages.Single();
        // A 12.345 percent change appears rounded to one decimal, as "12.3%", in the subject.
        Assert.Equal("TorreTix alert: Prices changed (12.3%)", mail.Subject);
        // The URL and summary are HTML-encoded in the body, so "&" becomes "&amp;" and "<rows>"
        // becomes "&lt;rows&gt;".
        Assert.Contains("https://shop.example/?a=1&amp;b=2", mail.HtmlBody);
        Assert.Contains("3 &lt;rows&gt; changed", mail.HtmlBody);

        // An empty recipient, and later a stopped sink, both yield false rather than an exception.
        Assert.False(await alerts.SendChangeAlertAsync("", "Prices", "u", 1, "s"));
        _sink.Dispose();
        Assert.False(await alerts.SendChangeAlertAsync("me@example.com", "Prices", "u", 1, "s"));
    }
}

public class SpamScoreTests
{
    /// <summary>
    /// A long body with an unsubscribe link; with a plain subject S010 is still reported, yet the
    /// score stays at 100.
    /// </summary>
    private static readonly string CleanBody = "<p>" + string.Join(" ", Enumerable.Repeat("Our quarterly newsletter covers product news.", 20))
                                               + " <a href=\"https://example.com/unsubscribe\">Unsubscribe</a></p>";

    [Fact]
    public void Spammy_draft_loses_points_for_each_check_that_fires()
    {
        var result = new SpamScoreService().Score("ACT NOW TO BE A WINNER!!!",
            "<p>Free money, click here!</p><a href=\"http://deal.click/x\">x</a>");

        Assert.Equal(new[] { "S001", "S002", "S003", "S005", "S006", "S007", "S009", "S010" }, result.Findings.Select(f => f.Code).Order());
        // The score is 100 minus the summed penalties, floored at 0: penalties summing to 110
        // would give 0, not -10.
        Assert.Equal(Math.Max(0, 100 - result.Findings.Sum(f => f.Penalty)), result.Score);
        Assert.Equal(15, result.Findings.Single(f => f.Code == "S002").Penalty);
        Assert.Equal(15, result.Findings.Single(f => f.Code == "S003").Penalty);
    }

    [Fact]
    public void Clean_newsletter_keeps_full_score()
    {
        var result = new SpamScoreService().Score("Our October product newsletter", CleanBody);

        Assert.Equal(100, result.Score);
        Assert.Equal("S010", Assert.Single(result.Findings).Code);
    }

    [Fact]
    public void Doctype_and_comments_are_not_exclamation_marks()
    {
        // Prepending "<!doctype html>" and an HTML comment adds "!" characters that must not
        // trigger S002.
        var result = new SpamScoreService().Score("Our October product newsletter", "<!doctype html><!-- header -->" + CleanBody);

        Assert.DoesNotContain(result.Findings, f => f.Code == "S002");
    }

    [Fact]
    public void Subject_longer_than_sixty_characters_is_flagged_as_its_message_says()
    {
        var subject = "Our October product newsletter with all the news from the whole team";

        var finding = Assert.Single(new SpamScoreService().Score(subject, CleanBody).Findings, f => f.Code == "S008");
        // The 68-character subject trips S008, and its detail text must mention the ~60 limit.
        Assert.Contains("truncate above ~60", finding.Detail);
    }
}

public class InboxPreviewTests
{
    [Fact]
    public void Preview_shows_the_mail_in_three_clients_with_scripts_removed()
    {
        var html = InboxPreviewRenderer.BuildPreviewHtml("ana", "ana@example.com", "Tom & Jerry",
            "<p onclick=\"steal()\">Hi</p><script>alert(1)</script><a href=\"javascript:go()\">x</a>");

        // Splitting on the escaped subject div and subtracting one counts its occurrences: three,
        // one per client frame.
        Assert.Equal(3, html.Split("<div class='subject'>Tom &amp; Jerry</div>").Length - 1);
        Assert.Contains("<div class='pill'>A</div>", html);
        // The onclick attribute is stripped while the paragraph itself stays.
        Assert.Contains("<p>Hi</p>", html);
        Assert.DoesNotContain("<script", html);
        Assert.DoesNotContain("javascript:", html);
        // A blank subject falls back to "(no subject)", and null sender fields are accepted.
        Assert.Contains("(no subject)", InboxPreviewRenderer.BuildPreviewHtml(null, null, " ", ""));

        var open = InboxPreviewRenderer.Sanitize(
            "<p class=\"lead\">Hi <a href=\"mailto:ana@example.com\">reply</a></p><iframe src=\"https://example.com/form\"></iframe><p>Bye<script>track()");
        // Sanitize keeps the class attribute and the mailto link, drops the iframe and the script
        // with its text, and closes the unterminated paragraph.
        Assert.Equal("<p class=\"lead\">Hi <a href=\"mailto:ana@example.com\">reply</a></p><p>Bye</p>", open);
    }

    [Fact]
    public void Oversized_body_is_cut_to_fifty_kilobytes_of_utf8()
    {
        // 30,000 "é" characters take 60,000 bytes in UTF-8, above the 51,200-byte (50 KB) limit.
        var sanitized = InboxPreviewRenderer.Sanitize(new string('é', 30_000));

        Assert.EndsWith("<!-- preview truncated at 50KB -->", sanitized);
        // The 40 bytes of slack cover the 34-byte truncation marker; the absence of U+FFFD shows
        // the cut did not split a two-byte character.
        Assert.True(Encoding.UTF8.GetByteCount(sanitized) <= 51_200 + 40);
        Assert.DoesNotContain('\uFFFD', sanitized);
    }
}
