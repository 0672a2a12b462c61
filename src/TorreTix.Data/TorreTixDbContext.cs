using Microsoft.EntityFrameworkCore;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;

namespace TorreTix.Data;

/// <summary>
/// The application's SQLite database (a file in the app data folder, see <see cref="DefaultDatabasePath"/>).
/// The start registers it with <c>AddDbContextFactory&lt;TorreTixDbContext&gt;(o =&gt; TorreTixDbContext.Configure(o))</c>
/// and calls <see cref="InitializeAsync"/> once before the first repository is used.
/// </summary>
public class TorreTixDbContext : DbContext
{
    public TorreTixDbContext(DbContextOptions<TorreTixDbContext> options) : base(options) { }

    public DbSet<AutoSaveEntry> AutoSaveEntries => Set<AutoSaveEntry>();
    public DbSet<BacklinkEntity> Backlinks => Set<BacklinkEntity>();
    public DbSet<BibliographyEntryEntity> BibliographyEntries => Set<BibliographyEntryEntity>();
    public DbSet<BookmarkEntity> Bookmarks => Set<BookmarkEntity>();
    public DbSet<BrowsingHistoryEntity> BrowsingHistory => Set<BrowsingHistoryEntity>();
    public DbSet<ChatConversationEntity> ChatConversations => Set<ChatConversationEntity>();
    public DbSet<ChatMessageEntity> ChatMessages => Set<ChatMessageEntity>();
    public DbSet<CloudSyncStateEntity> CloudSyncStates => Set<CloudSyncStateEntity>();
    public DbSet<ContentCacheEntity> ContentCache => Set<ContentCacheEntity>();
    public DbSet<ContentSnapshotEntity> ContentSnapshots => Set<ContentSnapshotEntity>();
    public DbSet<DatamuseCacheEntity> DatamuseCache => Set<DatamuseCacheEntity>();
    public DbSet<DocumentIndexEntity> DocumentIndex => Set<DocumentIndexEntity>();
    public DbSet<DocumentTemplateEntity> DocumentTemplates => Set<DocumentTemplateEntity>();
    public DbSet<EditorAnnotationEntity> EditorAnnotations => Set<EditorAnnotationEntity>();
    public DbSet<EmailCampaignEntity> EmailCampaigns => Set<EmailCampaignEntity>();
    public DbSet<EmailSendLogEntity> EmailSendLogs => Set<EmailSendLogEntity>();
    public DbSet<LlmPersonaEntity> LlmPersonas => Set<LlmPersonaEntity>();
    public DbSet<PdfRecentFileEntity> PdfRecentFiles => Set<PdfRecentFileEntity>();
    public DbSet<RecentFileEntity> RecentFiles => Set<RecentFileEntity>();
    public DbSet<ResumeEntity> Resumes => Set<ResumeEntity>();
    public DbSet<ResumeVersionEntity> ResumeVersions => Set<ResumeVersionEntity>();
    public DbSet<RssFeedEntity> RssFeeds => Set<RssFeedEntity>();
    public DbSet<RssFeedItemEntity> RssFeedItems => Set<RssFeedItemEntity>();
    public DbSet<ScrapingScheduleEntity> ScrapingSchedules => Set<ScrapingScheduleEntity>();
    public DbSet<ScrapingTemplateEntity> ScrapingTemplates => Set<ScrapingTemplateEntity>();
    public DbSet<SnippetEntity> Snippets => Set<SnippetEntity>();
    public DbSet<WordPressSiteEntity> WordPressSites => Set<WordPressSiteEntity>();
    public DbSet<WorkspaceEntity> Workspaces => Set<WorkspaceEntity>();
    public DbSet<WritingDayStatsEntity> WritingDayStats => Set<WritingDayStatsEntity>();
    public DbSet<WritingSessionEntity> WritingSessions => Set<WritingSessionEntity>();

    /// <summary>%APPDATA%/TorreTix/torretix.db — the folder the rest of the app keeps its data in.</summary>
    public static string DefaultDatabasePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorreTix", "torretix.db");

    /// <summary>Points <paramref name="options"/> at the SQLite file (default <see cref="DefaultDatabasePath"/>), creating its folder.</summary>
    public static DbContextOptionsBuilder Configure(DbContextOptionsBuilder options, string? databasePath = null)
    {
        var path = databasePath ?? DefaultDatabasePath;
        // The full path is used so that a bare file name still yields a folder (the current one).
        // The check skips a path at a drive root, whose folder name is null.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        return options.UseSqlite($"Data Source={path}");
    }

    /// <summary>Creates the database file and its tables if they don't exist yet, and seeds the built-in personas.</summary>
    public static async Task InitializeAsync(IDbContextFactory<TorreTixDbContext> factory)
    {
        // EnsureCreated builds the schema only when the database has no tables. Entity types or
        // indexes added later are not applied to an existing file.
        await using (var db = factory.CreateDbContext())
            await db.Database.EnsureCreatedAsync();
        // Seeding needs the tables, so it must run after EnsureCreated. It creates its own
        // contexts through the factory.
        await new LlmPersonaRepository(factory).SeedBuiltInsAsync();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Triggers are matched ignoring case, so the unique index must ignore it too.
        modelBuilder.Entity<SnippetEntity>().Property(s => s.Trigger).UseCollation("NOCASE");

        // One sync state per local path and provider. Saving a second row for the same pair fails
        // in SaveChanges.
        modelBuilder.Entity<CloudSyncStateEntity>().HasIndex(s => new { s.LocalPath, s.ProviderId }).IsUnique();
        // Plain lookup indexes for the queries on these columns. Duplicates are allowed.
        modelBuilder.Entity<DatamuseCacheEntity>().HasIndex(c => new { c.Word, c.QueryType });
        modelBuilder.Entity<BacklinkEntity>().HasIndex(b => new { b.WorkspaceId, b.TargetTitle });
        modelBuilder.Entity<BacklinkEntity>().HasIndex(b => new { b.WorkspaceId, b.SourceFilePath });
        modelBuilder.Entity<BibliographyEntryEntity>().HasIndex(b => new { b.DocumentRefId, b.CiteKey });
        modelBuilder.Entity<AutoSaveEntry>().HasIndex(a => a.SavedAt);

        // Deleting a conversation deletes its messages. Messages have no navigation back to the
        // conversation.
        modelBuilder.Entity<ChatConversationEntity>()
            .HasMany(c => c.Messages).WithOne().HasForeignKey(m => m.ConversationId)
            .OnDelete(DeleteBehavior.Cascade);
        // Deleting a feed deletes its items.
        modelBuilder.Entity<RssFeedEntity>()
            .HasMany(f => f.Items).WithOne(i => i.Feed).HasForeignKey(i => i.FeedId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
