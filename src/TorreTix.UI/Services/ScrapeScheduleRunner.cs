/*
 * Once Start is called, a background loop runs each minute. It loads all schedules and, for every
 * URL of each enabled schedule, scrapes only when the interval since its latest snapshot has
 * passed. Each scrape is line-diffed against the previous text and saved as a snapshot with a hash
 * and a change percentage, and it may trigger an e-mail alert. Dispose cancels the loop.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TorreTix.Core.Logging;
using TorreTix.Core.Services;
using TorreTix.Data;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;
using TorreTix.Web.Services;

namespace TorreTix.UI.Services;

/// <summary>
/// Runs the enabled scraping schedules of the Scraper section: every IntervalMinutes it re-scrapes each URL,
/// stores a snapshot (shown by SchedulesSnapshotsPopup) and e-mails a change alert above the schedule's threshold.
/// </summary>
public sealed class ScrapeScheduleRunner : IDisposable
{
    private readonly ScrapingScheduleRepository _schedules;
    private readonly WebScrapingService _scraper;
    private readonly IDbContextFactory<TorreTixDbContext> _dbFactory;
    private readonly ChangeAlertService _alerts;
    /// <summary>
    /// Shared by Start and Dispose; cancelling it ends the loop at its next delay or database call.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public ScrapeScheduleRunner(ScrapingScheduleRepository schedules, WebScrapingService scraper,
        IDbContextFactory<TorreTixDbContext> dbFactory, ChangeAlertService alerts)
    {
        _schedules = schedules;
        _scraper = scraper;
        _dbFactory = dbFactory;
        _alerts = alerts;
    }

    /// <summary>
    /// The task is discarded, and LoopAsync catches its own exceptions so they are logged rather
    /// than lost.
    /// </summary>
    public void Start() => _ = LoopAsync(_cts.Token);

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Cancellation ends the loop; any other error is logged and the loop goes on.
            try
            {
                await RunDueAsync(ct);
                await Task.Delay(TimeSpan.FromMinutes(1), ct);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { FileLogger.LogError(ex, $"{nameof(ScrapeScheduleRunner)}.{nameof(LoopAsync)}"); }
        }
    }

    private async Task RunDueAsync(CancellationToken ct)
    {
        foreach (var schedule in await _schedules.GetAllAsync())
        {
            if (!schedule.IsEnabled) continue;
            List<string> urls;
            // A schedule whose URL list is not valid JSON is skipped, and a JSON null counts as no
            // URLs.
            try { urls = JsonSerializer.Deserialize<List<string>>(schedule.Urls) ?? []; }
            catch (JsonException) { continue; }

            foreach (var url in urls)
            {
                await using var db = _dbFactory.CreateDbContext();
                var last = await db.ContentSnapshots
                    .Where(s => s.ScheduleId == schedule.Id && s.Url == url)
                    .OrderByDescending(s => s.CapturedAt).FirstOrDefaultAsync(ct);
                // An interval below 1 counts as 1 minute. With a last capture at 10:00 and an
                // interval of 30, the check 10:30 > 10:20 skips the URL at 10:20, and it is
                // scraped at 10:30.
                if (last != null && last.CapturedAt.AddMinutes(Math.Max(1, schedule.IntervalMinutes)) > DateTime.UtcNow) continue;

                var result = await _scraper.ScrapeUrlAsync(url, ct, fresh: true);
                if (!result.IsSuccess) continue;

                var text = result.CleanedContent ?? string.Empty;
                var lines = TextDiffService.DiffLines(last?.ContentText ?? string.Empty, text);
                var added = lines.Count(l => l.Kind == DiffLineKind.Added);
                var removed = lines.Count(l => l.Kind == DiffLineKind.Removed);
                // The change is the share of all diff lines that are added or removed: 3 added and
                // 1 removed out of 16 lines gives 100*4/16 = 25%. A first snapshot or an empty
                // diff counts as 0.
                var change = last == null || lines.Count == 0 ? 0 : 100.0 * (added + removed) / lines.Count;
                var summary = $"+{added} / -{removed} lines";
                db.ContentSnapshots.Add(new ContentSnapshotEntity
                {
                    ScheduleId = schedule.Id,
                    Url = url,
                    CapturedAt = DateTime.UtcNow,
                    ContentHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))),
                    ContentText = text,
                    CharCount = text.Length,
                    ChangePercent = change,
                    DiffSummary = summary
                });
                await db.SaveChangesAsync(ct);

                // No alert is sent on a URL's first snapshot or when nothing changed; otherwise
                // the change must reach the schedule's threshold.
                if (last != null && schedule.AlertsEnabled && change > 0 && change >= schedule.AlertChangedThresholdPercent)
                    await _alerts.SendChangeAlertAsync(schedule.AlertEmail, schedule.Name, url, change, summary, ct);
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
