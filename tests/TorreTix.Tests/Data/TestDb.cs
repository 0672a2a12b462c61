using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using TorreTix.Data;

namespace TorreTix.Tests.Data;

/// <summary>A fresh SQLite file in a temp folder, created as the start creates the app's database.</summary>
public abstract class DbTest : IDisposable, IDbContextFactory<TorreTixDbContext>
{
    private readonly DbContextOptions<TorreTixDbContext> _options;

    protected string Folder { get; } = Path.Combine(Path.GetTempPath(), "torretix-tests", Guid.NewGuid().ToString("N"));

    protected DbTest()
    {
        var builder = new DbContextOptionsBuilder<TorreTixDbContext>();
        // Each test gets its own database file inside its own folder.
        TorreTixDbContext.Configure(builder, Path.Combine(Folder, "torretix.db"));
        _options = builder.Options;
        // Constructors cannot be async, so setup is waited on here.
        TorreTixDbContext.InitializeAsync(this).GetAwaiter().GetResult();
    }

    public TorreTixDbContext CreateDbContext() => new(_options);

    public void Dispose()
    {
        // Pooled connections hold the database file open, and the folder could not be deleted
        // while they do.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}
