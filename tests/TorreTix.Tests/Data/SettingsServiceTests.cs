using TorreTix.Data.Services;

namespace TorreTix.Tests.Data;

public class SettingsServiceTests : IDisposable
{
    /// <summary>
    /// A unique folder per test keeps settings files from being shared between runs.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "torretix-tests", Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Some tests never write a file, so the folder may not exist.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void Settings_and_secrets_survive_a_restart()
    {
        var settings = new SettingsService(_folder);
        settings.Set("GoalWordCount", 750);
        settings.Set("RecentFiles", new List<string> { "/a.md", "/b.md" });
        settings.SetSecret("LicenseKey", "TTX-1234");

        // A new instance reads everything back from disk, as after a restart.
        var reopened = new SettingsService(_folder);
        Assert.Equal(750, reopened.Get("GoalWordCount", 0));
        Assert.Equal(["/a.md", "/b.md"], reopened.Get("RecentFiles", new List<string>()));
        Assert.Equal("TTX-1234", reopened.GetSecret("LicenseKey"));
        // Secrets are kept out of settings.json.
        Assert.DoesNotContain("LicenseKey", File.ReadAllText(Path.Combine(_folder, "settings.json")));
    }

    [Fact]
    public void Null_removes_a_value_or_secret_and_missing_or_mistyped_values_give_the_default()
    {
        var settings = new SettingsService(_folder);
        settings.Set<string?>("LicenseExpiresAt", "2030-01-01");
        settings.SetSecret("LicenseKey", "k");

        settings.Set<string?>("LicenseExpiresAt", null);
        // Setting a secret to null removes it.
        settings.SetSecret("LicenseKey", null!);
        settings.Set("Theme", "Dark");

        var reopened = new SettingsService(_folder);
        Assert.Equal("none", reopened.Get("LicenseExpiresAt", "none"));
        Assert.Null(reopened.GetSecret("LicenseKey"));
        // "Dark" cannot be read as an int, so the default is returned.
        Assert.Equal(5, reopened.Get("Theme", 5));
    }

    [Fact]
    public void A_secret_that_cannot_be_decrypted_here_reads_as_missing()
    {
        Directory.CreateDirectory(_folder);
        // Carries the secret prefix, but the payload cannot be decrypted on this machine.
        File.WriteAllText(Path.Combine(_folder, "secrets.json"), """{"SmtpPassword": "secret::AAAA"}""");

        Assert.Null(new SettingsService(_folder).GetSecret("SmtpPassword"));
    }
}
