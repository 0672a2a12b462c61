using Microsoft.EntityFrameworkCore;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

public class WritingSessionRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public WritingSessionRepository(IDbContextFactory<TorreTixDbContext> factory)
    {
        _factory = factory;
    }

    // ── Writing Sessions ─────────────────────────────────────────────────────

    public async Task<int> StartSessionAsync(string documentPath)
    {
        await using var db = _factory.CreateDbContext();
        // A session starts open: EndedAt is null and its counts are zero until EndSessionAsync.
        var entity = new WritingSessionEntity
        {
            StartedAt = DateTime.UtcNow,
            EndedAt = null,
            WordsWritten = 0,
            DurationSeconds = 0,
            DocumentPath = documentPath,
            WasCompleted = false
        };
        db.WritingSessions.Add(entity);
        await db.SaveChangesAsync();
        // The Id exists only after SaveChanges. The caller needs it to end the session.
        return entity.Id;
    }

    public async Task EndSessionAsync(int sessionId, int wordsWritten, int durationSeconds, bool wasCompleted)
    {
        await using var db = _factory.CreateDbContext();
        var entity = await db.WritingSessions.FindAsync(sessionId);
        // An unknown id is ignored.
        if (entity == null) return;
        // Values replace rather than add, so ending a session twice keeps the second call's
        // numbers.
        entity.EndedAt = DateTime.UtcNow;
        entity.WordsWritten = wordsWritten;
        entity.DurationSeconds = durationSeconds;
        entity.WasCompleted = wasCompleted;
        await db.SaveChangesAsync();
    }

    // ── Writing Day Stats ────────────────────────────────────────────────────

    /// <summary>
    /// Upsert daily stats: adds words and minutes to the row for <paramref name="date"/>,
    /// creating it if it does not already exist. Recomputes MetGoal after the update.
    /// </summary>
    public async Task RecordWordsAsync(DateTime date, int wordsAdded, int minutesAdded, int goalWordCount)
    {
        // The time is dropped so that every call on the same calendar day updates one row.
        var dateOnly = date.Date;
        await using var db = _factory.CreateDbContext();
        var entity = await db.WritingDayStats
            .FirstOrDefaultAsync(s => s.Date == dateOnly);

        if (entity == null)
        {
            entity = new WritingDayStatsEntity
            {
                Date = dateOnly,
                WordsWritten = Math.Max(0, wordsAdded),
                MinutesActive = Math.Max(0, minutesAdded),
                GoalWordCount = goalWordCount,
                MetGoal = goalWordCount > 0 && wordsAdded >= goalWordCount
            };
            db.WritingDayStats.Add(entity);
        }
        else
        {
            entity.WordsWritten += Math.Max(0, wordsAdded);
            entity.MinutesActive += Math.Max(0, minutesAdded);
            // The goal is replaced by the latest value and checked against the running total. For
            // example, 400 stored plus 200 added with goal 500 gives 600, met.
            entity.GoalWordCount = goalWordCount;
            entity.MetGoal = goalWordCount > 0 && entity.WordsWritten >= goalWordCount;
        }

        await db.SaveChangesAsync();
    }

    /// <summary>Returns all WritingDayStats rows whose date falls within [fromDate, toDate] inclusive.</summary>
    public async Task<IReadOnlyList<WritingDayStatsEntity>> GetStatsForRangeAsync(DateTime fromDate, DateTime toDate)
    {
        // Times are dropped so the whole last day is included. 3 Mar 18:00 to 5 Mar 09:00 returns
        // the rows for 3, 4 and 5 Mar.
        var from = fromDate.Date;
        var to = toDate.Date;
        await using var db = _factory.CreateDbContext();
        return await db.WritingDayStats
            .Where(s => s.Date >= from && s.Date <= to)
            .OrderBy(s => s.Date)
            .ToListAsync();
    }

    // ── Streaks ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Returns the number of consecutive days (up to today) on which MetGoal is true.
    /// Counts backwards from today; today does not need to have a row to start the streak.
    /// </summary>
    public async Task<int> GetCurrentStreakAsync()
    {
        await using var db = _factory.CreateDbContext();
        // Days are counted on the UTC date.
        var today = DateTime.UtcNow.Date;

        // Pull recent rows ordered descending to calculate streak efficiently.
        var recentRows = await db.WritingDayStats
            .Where(s => s.Date <= today)
            .OrderByDescending(s => s.Date)
            .Take(2000)
            .ToListAsync();

        if (recentRows.Count == 0) return 0;

        var dateMap = recentRows.ToDictionary(r => r.Date, r => r);

        // The streak can start from today or yesterday (if today has no row yet).
        var startDate = today;
        // When today has no row or hasn't met the goal yet, counting starts at yesterday, so an
        // unfinished today doesn't end the streak. Goals met yesterday and the day before, none
        // today, gives 2.
        if (!dateMap.TryGetValue(today, out var todayRow) || !todayRow.MetGoal)
            startDate = today.AddDays(-1);

        int streak = 0;
        var checkDate = startDate;
        // Stops at the first missing or unmet day.
        while (dateMap.TryGetValue(checkDate, out var row) && row.MetGoal)
        {
            streak++;
            checkDate = checkDate.AddDays(-1);
        }

        return streak;
    }

    /// <summary>Returns the longest consecutive-day streak on which MetGoal is true, across all recorded history.</summary>
    public async Task<int> GetLongestStreakAsync()
    {
        await using var db = _factory.CreateDbContext();
        var metGoalDates = await db.WritingDayStats
            .Where(s => s.MetGoal)
            .OrderBy(s => s.Date)
            .Select(s => s.Date)
            .ToListAsync();

        if (metGoalDates.Count == 0) return 0;

        // Relies on ascending order. Dates 1, 2, 3, 5, 6 form runs of 3 and 2, giving 3. Any gap,
        // or a repeated date, resets the run.
        int longest = 1, current = 1;
        for (int i = 1; i < metGoalDates.Count; i++)
        {
            if (metGoalDates[i] == metGoalDates[i - 1].AddDays(1))
            {
                current++;
                if (current > longest) longest = current;
            }
            else
            {
                current = 1;
            }
        }

        return longest;
    }
}
