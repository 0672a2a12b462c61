using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TorreTix.Core.Services;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

/// <summary>
/// The research library: global entries (no document) and entries of one document,
/// with BibTeX import and export through Core's <see cref="BibTexParser"/>.
/// </summary>
public class BibliographyRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public BibliographyRepository(IDbContextFactory<TorreTixDbContext> factory) =>
        _factory = factory;

    /// <summary>Entries that belong to no document.</summary>
    public Task<IReadOnlyList<BibliographyEntryEntity>> GetGlobalAsync() => QueryAsync(e => e.DocumentRefId == null);

    public Task<IReadOnlyList<BibliographyEntryEntity>> GetForDocumentAsync(int documentRefId) =>
        QueryAsync(e => e.DocumentRefId == documentRefId);

    /// <summary>The global entries plus those of <paramref name="documentRefId"/>.</summary>
    public Task<IReadOnlyList<BibliographyEntryEntity>> GetCombinedForDocumentAsync(int? documentRefId) =>
        QueryAsync(e => e.DocumentRefId == null || e.DocumentRefId == documentRefId);

    private async Task<IReadOnlyList<BibliographyEntryEntity>> QueryAsync(
        System.Linq.Expressions.Expression<Func<BibliographyEntryEntity, bool>> filter)
    {
        await using var db = _factory.CreateDbContext();
        return await db.BibliographyEntries.Where(filter).OrderBy(e => e.CiteKey).ToListAsync();
    }

    /// <summary>Insert (Id == 0, the new Id is set on the entry) or update.</summary>
    public async Task SaveAsync(BibliographyEntryEntity entry)
    {
        await using var db = _factory.CreateDbContext();
        entry.ModifiedAt = DateTime.UtcNow;
        if (entry.Id == 0)
            db.BibliographyEntries.Add(entry);
        else
            db.BibliographyEntries.Update(entry);
        await db.SaveChangesAsync();
    }

    public async Task DeleteAsync(int id)
    {
        await using var db = _factory.CreateDbContext();
        var e = await db.BibliographyEntries.FindAsync(id);
        if (e is null) return;
        db.BibliographyEntries.Remove(e);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Adds the entries of a .bib text to <paramref name="documentRefId"/>'s scope (global when null);
    /// an entry whose cite key already exists there is updated. Returns how many entries were read.
    /// </summary>
    public async Task<int> ImportBibTexAsync(string bibTex, int? documentRefId)
    {
        var entries = BibTexParser.Parse(bibTex);
        await using var db = _factory.CreateDbContext();
        var existing = await db.BibliographyEntries.Where(e => e.DocumentRefId == documentRefId).ToListAsync();
        var byKey = existing.ToDictionary(e => e.CiteKey, StringComparer.OrdinalIgnoreCase);
        var now = DateTime.UtcNow;
        foreach (var bib in entries)
        {
            if (!byKey.TryGetValue(bib.Key, out var entity))
            {
                entity = new BibliographyEntryEntity { DocumentRefId = documentRefId, CreatedAt = now };
                db.BibliographyEntries.Add(entity);
                byKey[bib.Key] = entity;
            }
            Fill(entity, bib);
            entity.ModifiedAt = now;
        }
        await db.SaveChangesAsync();
        return entries.Count;
    }

    /// <summary>The entries of <paramref name="documentRefId"/>'s scope (global when null) as BibTeX.</summary>
    public async Task<string> ExportBibTexAsync(int? documentRefId)
    {
        var entries = documentRefId is int id ? await GetForDocumentAsync(id) : await GetGlobalAsync();
        return BibTexParser.Serialize(entries.Select(EntityToBib).ToList());
    }

    /// <summary>The BibTeX form of an entry: its stored fields, overridden (or, when cleared, removed) by the columns the manager edits.</summary>
    public static BibEntry EntityToBib(BibliographyEntryEntity e)
    {
        Dictionary<string, string> fields;
        try
        {
            fields = JsonSerializer.Deserialize<Dictionary<string, string>>(e.FieldsJson) ?? [];
        }
        catch (JsonException)
        {
            fields = [];
        }
        fields = new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase);
        SetField(fields, "title", e.Title);
        SetField(fields, AltName(fields, "author", "editor"), e.Authors);
        if (e.Year is not null || int.TryParse(fields.GetValueOrDefault("year"), out _)) // a year no column holds ("n.d.") stays
            SetField(fields, "year", e.Year?.ToString());
        SetField(fields, AltName(fields, "journal", "booktitle"), e.Journal);
        SetField(fields, "url", e.Url);
        SetField(fields, "doi", e.Doi);
        return new BibEntry(e.EntryType, e.CiteKey, fields);
    }

    // The column caches the first field when present, else the second (e.g. an edited book's editor).
    private static string AltName(Dictionary<string, string> fields, string first, string second) =>
        !fields.ContainsKey(first) && fields.ContainsKey(second) ? second : first;

    private static void SetField(Dictionary<string, string> fields, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) fields[name] = value;
        else fields.Remove(name);
    }

    private static void Fill(BibliographyEntryEntity e, BibEntry bib)
    {
        string? Field(string name) => bib.Fields.TryGetValue(name, out var v) && v.Length > 0 ? v : null;
        e.CiteKey = bib.Key;
        e.EntryType = bib.Type;
        e.FieldsJson = JsonSerializer.Serialize(bib.Fields);
        e.Title = Field("title") ?? string.Empty;
        e.Authors = Field("author") ?? Field("editor") ?? string.Empty;
        e.Year = int.TryParse(Field("year"), out var y) ? y : null;
        e.Journal = Field("journal") ?? Field("booktitle");
        e.Url = Field("url");
        e.Doi = Field("doi");
    }
}
