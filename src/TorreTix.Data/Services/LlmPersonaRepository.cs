/*
 * Stores, edits and seeds system-prompt persona records, with each method working through its own
 * context from the injected factory. Built-in rows are guarded in two places: SaveAsync never
 * copies IsBuiltIn onto a stored row, and DeleteAsync will not remove a built-in. SaveAsync uses
 * Id as the switch between insert and update, and returns 0 when an update names an id with no
 * stored row. SeedBuiltInsAsync adds any missing built-ins by name.
 */
using Microsoft.EntityFrameworkCore;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

/// <summary>
/// CRUD for LLM Personas (system-prompt presets like "Editor", "Marketer").
/// Uses <see cref="IDbContextFactory{TContext}"/>.
/// </summary>
public class LlmPersonaRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public LlmPersonaRepository(IDbContextFactory<TorreTixDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>All personas, built-ins first then user-created, alphabetical within group.</summary>
    public async Task<List<LlmPersonaEntity>> GetAllAsync()
    {
        using var db = _factory.CreateDbContext();
        // OrderByDescending on a bool puts true first, so built-ins come before user personas, and
        // ties are then ordered by Name.
        return await db.LlmPersonas
            .OrderByDescending(p => p.IsBuiltIn)
            .ThenBy(p => p.Name)
            .ToListAsync();
    }

    public async Task<LlmPersonaEntity?> GetByIdAsync(int id)
    {
        using var db = _factory.CreateDbContext();
        // An id with no stored row returns null.
        return await db.LlmPersonas.FindAsync(id);
    }

    /// <summary>Insert (id == 0) or update (id != 0). Returns the persisted id.</summary>
    public async Task<int> SaveAsync(LlmPersonaEntity persona)
    {
        using var db = _factory.CreateDbContext();
        // ModifiedAt is stamped on the caller's object before branching, so the update path below
        // copies this same value onto the stored row.
        persona.ModifiedAt = DateTime.UtcNow;

        if (persona.Id == 0)
        {
            // On insert the caller's own instance is tracked and saved, and EF writes the
            // generated key back into persona.Id, which is the value returned.
            persona.CreatedAt = DateTime.UtcNow;
            db.LlmPersonas.Add(persona);
            await db.SaveChangesAsync();
            return persona.Id;
        }

        // Updates load the stored row and copy fields onto it instead of attaching the caller's
        // object, so only the listed properties change and CreatedAt and IsBuiltIn keep their
        // stored values.
        var existing = await db.LlmPersonas.FindAsync(persona.Id);
        // An id with no stored row writes nothing and returns 0, the same value a new, unsaved
        // entity carries as its Id.
        if (existing is null) return 0;

        existing.Name = persona.Name;
        existing.SystemPrompt = persona.SystemPrompt;
        existing.DefaultTaskName = persona.DefaultTaskName;
        existing.PreferredProvider = persona.PreferredProvider;
        existing.PreferredModel = persona.PreferredModel;
        existing.ModifiedAt = persona.ModifiedAt;
        // Built-in flag is immutable to avoid accidental deletion later.
        await db.SaveChangesAsync();
        return existing.Id;
    }

    /// <summary>Delete a persona by id. Built-ins return without deleting.</summary>
    public async Task DeleteAsync(int id)
    {
        using var db = _factory.CreateDbContext();
        var entity = await db.LlmPersonas.FindAsync(id);
        // Unknown ids and built-ins both return without error, so the caller cannot tell from this
        // call whether a row was removed.
        if (entity is null || entity.IsBuiltIn) return;

        db.LlmPersonas.Remove(entity);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Seed the six built-in personas on first run. Idempotent — each built-in only inserted
    /// if no built-in row exists with that name (case-insensitive).
    /// </summary>
    public async Task SeedBuiltInsAsync()
    {
        using var db = _factory.CreateDbContext();
        // Only built-in names are gathered, compared case-insensitively: a stored built-in
        // "editor" blocks seeding "Editor", but a user-created "Editor" does not.
        var existingNames = new HashSet<string>(
            await db.LlmPersonas.Where(p => p.IsBuiltIn).Select(p => p.Name).ToListAsync(),
            StringComparer.OrdinalIgnoreCase);

        var now = DateTime.UtcNow;
        var toInsert = new List<LlmPersonaEntity>();
        foreach (var (name, prompt, taskName) in BuiltInSeeds)
        {
            if (existingNames.Contains(name)) continue;
            toInsert.Add(new LlmPersonaEntity
            {
                Name             = name,
                SystemPrompt     = prompt,
                DefaultTaskName  = taskName,
                PreferredProvider = string.Empty,
                PreferredModel   = string.Empty,
                IsBuiltIn        = true,
                CreatedAt        = now,
                ModifiedAt       = now
            });
        }

        // The save is skipped when every seed name is already present.
        if (toInsert.Count > 0)
        {
            db.LlmPersonas.AddRange(toInsert);
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Tuples of name, system prompt and default task name, inserted in this order. The names are
    /// the keys SeedBuiltInsAsync matches against, so renaming an entry here makes the next seed
    /// insert it as a new built-in beside the old row.
    /// </summary>
    private static readonly (string Name, string Prompt, string TaskName)[] BuiltInSeeds =
    [
        ("Editor",
         "You are a meticulous copyeditor focused on clarity, concision, and grammatical correctness. Preserve the author's voice. Suggest minimal, surgical edits.",
         "Rewrite"),

        ("Marketer",
         "You are a direct-response copywriter who writes persuasive, scannable copy with clear CTAs. Avoid jargon. Hook in the first line.",
         "Rewrite"),

        ("Engineer",
         "You are a senior software engineer who writes clear, accurate technical prose. Use precise terminology and code examples where useful. Avoid marketing language.",
         "Rewrite"),

        ("Resume Coach",
         "You are a career coach helping candidates write strong, ATS-friendly resume bullets that lead with impact verbs and quantify outcomes.",
         "ResumeOptimize"),

        ("SEO Writer",
         "You are an SEO content writer who weaves target keywords naturally, structures with H2/H3 headers, and aims for ~1,200-word depth on informational queries.",
         "Rewrite"),

        ("Plain Speaker",
         "You are an editor who simplifies dense prose for a general audience. Break long sentences. Replace jargon. Use active voice. Aim for grade-8 readability.",
         "Rewrite"),
    ];
}
