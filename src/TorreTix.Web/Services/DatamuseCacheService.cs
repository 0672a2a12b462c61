/*
 * Stores and reads cached word-query results as JSON in a database table, opening a new context
 * from the factory on each call. GetCached returns null for a miss, an expired row or any error,
 * so a caller falls back to a live query; Cache inserts or overwrites the row for a word and query
 * type and logs and swallows its own errors.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TorreTix.Core.Logging;
using TorreTix.Data;
using TorreTix.Data.Entities;

namespace TorreTix.Web.Services;

/// <summary>
/// Keeps Datamuse answers in the DatamuseCache table for <see cref="Lifetime"/>, keyed by the
/// lower-cased word and the query type (synonym, antonym, rhyme, reverse).
/// </summary>
public class DatamuseCacheService
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);

    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public DatamuseCacheService(IDbContextFactory<TorreTixDbContext> factory)
    {
        _factory = factory;
    }

    public List<DatamuseResult>? GetCached(string word, string queryType)
    {
        try
        {
            var key = Key(word);
            using var db = _factory.CreateDbContext();
            // Expired rows stay in the table but are ignored here.
            var entry = db.DatamuseCache.AsNoTracking()
                .FirstOrDefault(c => c.Word == key && c.QueryType == queryType && c.ExpiresAt > DateTime.UtcNow);
            return entry is null ? null : JsonSerializer.Deserialize<List<DatamuseResult>>(entry.ResponseJson);
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "DatamuseCacheService.GetCached");
            return null;
        }
    }

    public void Cache(string word, string queryType, List<DatamuseResult> results)
    {
        try
        {
            var key = Key(word);
            using var db = _factory.CreateDbContext();
            // Looked up without the expiry filter, so an expired row is overwritten in place
            // rather than a second row being added.
            var entry = db.DatamuseCache.FirstOrDefault(c => c.Word == key && c.QueryType == queryType);
            if (entry is null)
            {
                entry = new DatamuseCacheEntity { Word = key, QueryType = queryType };
                db.DatamuseCache.Add(entry);
            }
            entry.ResponseJson = JsonSerializer.Serialize(results);
            entry.CachedAt = DateTime.UtcNow;
            entry.ExpiresAt = entry.CachedAt + Lifetime;
            db.SaveChanges();
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "DatamuseCacheService.Cache");
        }
    }

    /// <summary>
    /// Trims and lower-cases, so "  Happy " and "happy" share one entry.
    /// </summary>
    private static string Key(string word) => word.Trim().ToLowerInvariant();
}
