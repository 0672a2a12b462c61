using TorreTix.Data.Services;
using TorreTix.Licensing;

namespace TorreTix.Tests.Licensing;

public sealed class LicenseServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("torretix-settings").FullName;
    private readonly SettingsService _settings;

    public LicenseServiceTests() => _settings = new SettingsService(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Every request goes to the fake server, which records each call.
    /// </summary>
    private LicenseService Service(RefusingLicenseServer server) => new(_settings, new HttpClient(server));

    // A licence as ActivateAsync/ValidateAsync would have stored it.
    private void StoreLicence(TimeSpan expiresIn, TimeSpan validatedAgo)
    {
        _settings.SetSecret("LicenseKey", "TTX-0000-0000");
        // "O" is a round-trip format, so the stored time parses back exactly.
        _settings.Set("LicenseExpiresAt", (DateTime.UtcNow + expiresIn).ToString("O"));
        _settings.Set("LicenseLastValidated", (DateTime.UtcNow - validatedAgo).ToString("O"));
    }

    [Fact]
    public async Task Activate_RefusedKey_StaysFreeAndStoresNothing()
    {
        var server = new RefusingLicenseServer();
        var service = Service(server);

        var result = await service.ActivateAsync("TTX-1234-5678");

        Assert.False(result.Success);
        Assert.Equal("Unknown key", result.ErrorMessage);
        Assert.False(service.IsProLicensed);
        Assert.Equal("Free", service.LicenseTier);
        Assert.Null(service.LicenseKey);
        // A refused activation makes exactly one call and stores no key or tier.
        Assert.Equal(["activate"], server.Calls);
    }

    [Fact]
    public async Task Activate_AsksTheServerTheSettingNames()
    {
        _settings.Set("LicenseServerUrl", "http://127.0.0.1:5080/api/license");
        var server = new RefusingLicenseServer();

        await Service(server).ActivateAsync("TTX-1234-5678");

        // The action name is appended to the server URL taken from settings.
        Assert.Equal("http://127.0.0.1:5080/api/license/activate", server.LastAddress?.AbsoluteUri);
    }

    [Fact]
    public async Task Validate_NoKey_IsFreeWithoutAskingServer()
    {
        var server = new RefusingLicenseServer();

        var result = await Service(server).ValidateAsync();

        Assert.False(result.IsValid);
        Assert.Equal("Free", result.Tier);
        // With no key stored, the result is Free and no request is made.
        Assert.Empty(server.Calls);
    }

    [Theory]
    [InlineData(240, 48, true)]        // within the 7-day grace
    [InlineData(240, 8 * 24, false)]   // last validated too long ago
    [InlineData(-1, 2, false)]         // expired
    public void Startup_CachedLicenceIsProOnlyWithinGrace(int expiresInHours, int validatedHoursAgo, bool pro)
    {
        StoreLicence(TimeSpan.FromHours(expiresInHours), TimeSpan.FromHours(validatedHoursAgo));

        // Construction decides the tier from the stored values alone.
        var service = Service(new RefusingLicenseServer());

        Assert.Equal(pro, service.IsProLicensed);
        Assert.Equal(pro ? "Pro" : "Free", service.LicenseTier);
    }

    [Fact]
    public async Task Validate_LicenceExpiredWithinTheDay_IsNotValidFromCache()
    {
        StoreLicence(TimeSpan.FromSeconds(1), TimeSpan.FromHours(1));
        var server = new RefusingLicenseServer();
        var service = Service(server);
        Assert.True(service.IsProLicensed);
        while (DateTime.UtcNow <= service.ExpiresAt) await Task.Delay(50);

        var result = await service.ValidateAsync();

        Assert.False(result.IsValid);
        Assert.False(service.IsProLicensed);
        // Once expired, the cache is not trusted, so the server is asked and its refusal applies.
        Assert.Equal(["validate"], server.Calls);
    }

    [Theory]
    [InlineData(true, true)]    // unreachable server: offline grace
    [InlineData(false, false)]  // explicit valid:false: no grace
    public async Task Validate_GraceOnlyWhenServerUnreachable(bool offline, bool valid)
    {
        StoreLicence(TimeSpan.FromDays(10), TimeSpan.FromDays(2));
        // Offline throws on every request, like an unreachable host.
        var service = Service(new RefusingLicenseServer { Offline = offline });
        // As on a first launch: the fingerprint is adopted, so only the server's answer decides.
        MachineFingerprint.ResetCache(_settings);

        var result = await service.ValidateAsync();

        Assert.Equal(valid, result.IsValid);
        Assert.Equal(valid, service.IsProLicensed);
    }

    [Fact]
    public async Task Deactivate_RefusedByServer_KeepsStoredLicence()
    {
        StoreLicence(TimeSpan.FromDays(10), TimeSpan.FromDays(2));
        var server = new RefusingLicenseServer();
        var service = Service(server);

        // The server answers success false, so nothing stored is removed.
        Assert.False(await service.DeactivateAsync());

        Assert.Equal("TTX-0000-0000", service.LicenseKey);
        Assert.NotNull(_settings.Get<string?>("LicenseExpiresAt", null));
        Assert.Equal(["deactivate"], server.Calls);
    }
}
