namespace TorreTix.Tests.Data;

/// <summary>Tests that point the application-data folder elsewhere run on their own, one at a time.</summary>
[CollectionDefinition(nameof(AppDataFolder), DisableParallelization = true)]
public class AppDataFolder;

/// <summary>
/// Points the application-data folder (XDG_CONFIG_HOME) at a temp folder until disposed, so that a test never
/// writes into or deletes from a user's real TorreTix folder. Used by tests in the <see cref="AppDataFolder"/> collection.
/// </summary>
internal sealed class TempAppData : IDisposable
{
    /// <summary>
    /// Captured before any change, so Dispose restores the original value, including unset.
    /// </summary>
    private readonly string? _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public string Home { get; } = Path.Combine(Path.GetTempPath(), "torretix-tests", Guid.NewGuid().ToString("N"));

    public TempAppData()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        // Where the application-data folder does not follow XDG_CONFIG_HOME, the variable is
        // restored and the constructor throws before any test writes a file.
        if (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) != Home)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
            throw new PlatformNotSupportedException("The application-data folder cannot be moved here; the test would touch real files.");
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
        // Checks existence so that a test that removed the folder itself does not make Dispose
        // throw.
        if (Directory.Exists(Home))
            Directory.Delete(Home, recursive: true);
    }
}
