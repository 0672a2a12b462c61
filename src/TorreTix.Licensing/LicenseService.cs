/*
 * Tracks whether this host holds a Pro licence, using a licence server plus a key and timestamps
 * kept in settings. The constructor fingerprints the machine and restores a cached Pro state from
 * the stored expiry and last-validation times, with no network call. ActivateAsync, ValidateAsync
 * and DeactivateAsync each post the key and fingerprint to the server, read the JSON reply and
 * update both the settings and the public state properties. ValidateAsync skips the server for a
 * day after a good check. When the server gives no verdict or cannot be reached, it falls back to
 * a seven-day offline grace.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using TorreTix.Core.Interfaces;

namespace TorreTix.Licensing;

public class LicenseService : ILicenseService
{
    private const string DefaultApiBase = "https://license-server.example/api/license";
    /// <summary>
    /// Counted from the last successful server check. The constructor's cached restore and both
    /// offline-grace branches of ValidateAsync use it.
    /// </summary>
    private const int GracePeriodDays = 7;
    /// <summary>
    /// Window after a successful check in which ValidateAsync returns the in-memory state without
    /// contacting the server or re-reading the fingerprint.
    /// </summary>
    private const int ValidationIntervalHours = 24;

    private readonly ISettingsService _settings;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Set in the constructor and on every full validation. It is sent as machineId by every
    /// request; after an exact match it is the hash of the cached components rather than the
    /// current ones.
    /// </summary>
    private string _machineFingerprint;
    /// <summary>
    /// Read only by the grace checks in ValidateAsync, so a Mismatch result denies offline grace.
    /// </summary>
    private FingerprintMatchKind _lastFingerprintMatch;

    public bool IsProLicensed { get; private set; }
    public string LicenseTier { get; private set; } = "Free";
    public string LicenseKey => _settings.GetSecret("LicenseKey");
    public DateTime? ExpiresAt { get; private set; }
    public string StatusMessage { get; private set; }

    /// <summary>The licence server's API address: the "LicenseServerUrl" setting, else the product's server.</summary>
    private string ApiBase => _settings.Get("LicenseServerUrl", DefaultApiBase);

    /// <summary>
    /// Parses an ISO 8601 timestamp stored in settings into a UTC DateTime. Uses DateTime.TryParse
    /// so corrupted cache entries return false instead of throwing. The parsed value is normalized
    /// to UTC so the arithmetic downstream is symmetric.
    /// </summary>
    private static bool TryParseUtc(string value, out DateTime utc)
    {
        utc = default;
        if (string.IsNullOrWhiteSpace(value))
            return false;
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var parsed))
            return false;
        // With RoundtripKind a value ending in Z stays Utc. Offset or Unspecified values are
        // converted as local time, so a stored value like "2024-01-01T00:00:00+02:00" becomes
        // 22:00 UTC the previous day.
        utc = parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
        return true;
    }

    /// <summary>
    /// Uses the supplied <paramref name="httpClient"/> if given, otherwise a client from
    /// <paramref name="httpClientFactory"/>, otherwise a new HttpClient.
    /// </summary>
    public LicenseService(ISettingsService settings, HttpClient? httpClient = null, IHttpClientFactory? httpClientFactory = null)
    {
        _settings = settings;
        // An explicitly passed client wins over the factory's "default" client.
        _httpClient = httpClient
            ?? httpClientFactory?.CreateClient("default")
            ?? new HttpClient();

        // Compute the machine fingerprint up front so it is available for every request;
        // MatchAndPersist seeds the cached components on first use and refreshes them on drift.
        var match = MachineFingerprint.MatchAndPersist(_settings);
        _machineFingerprint = match.CanonicalHash;
        _lastFingerprintMatch = match.Kind;

        // Without a parseable stored expiry the service stays Free until ActivateAsync or
        // ValidateAsync succeeds.
        if (TryParseUtc(_settings.Get<string>("LicenseExpiresAt", null), out var expires))
        {
            ExpiresAt = expires;
            if (expires > DateTime.UtcNow)
            {
                var lastValidated = _settings.Get<string>("LicenseLastValidated", null);
                // Example: last validated 5 days ago gives 5 < 7, so cached Pro is restored; 8
                // days ago leaves the service Free. A Mismatch fingerprint does not block this
                // restore.
                if (TryParseUtc(lastValidated, out var validated)
                    && (DateTime.UtcNow - validated).TotalDays < GracePeriodDays)
                {
                    IsProLicensed = true;
                    LicenseTier = "Pro";
                    StatusMessage = "Pro license active (cached)";
                }
            }
        }
    }

    public async Task<LicenseActivationResult> ActivateAsync(string licenseKey)
    {
        try
        {
            // The HTTP status is not inspected; the body is parsed either way. A non-JSON body or
            // a network failure throws into the catch below.
            var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/activate", new
            {
                key = licenseKey,
                machineId = _machineFingerprint,
                deviceName = Environment.MachineName
            });

            var result = await response.Content.ReadFromJsonAsync<JsonElement>();

            // A missing "valid" property counts as failure, and a non-boolean one throws from
            // GetBoolean.
            if (result.TryGetProperty("valid", out var valid) && valid.GetBoolean())
            {
                // A JSON null tier sets LicenseTier to "Pro" below, but the returned result
                // carries the null.
                var tier = result.TryGetProperty("tier", out var t) ? t.GetString() : "Pro";
                // A missing or unparseable expiresAt yields now plus 30 days.
                var expires = result.TryGetProperty("expiresAt", out var e)
                    ? (TryParseUtc(e.GetString(), out var parsed) ? parsed : DateTime.UtcNow.AddDays(30))
                    : DateTime.UtcNow.AddDays(30);

                _settings.SetSecret("LicenseKey", licenseKey);
                // The "O" round-trip format keeps the Utc kind, which TryParseUtc reads back
                // unchanged.
                _settings.Set("LicenseExpiresAt", expires.ToString("O"));
                _settings.Set("LicenseLastValidated", DateTime.UtcNow.ToString("O"));

                IsProLicensed = true;
                LicenseTier = tier ?? "Pro";
                ExpiresAt = expires;
                StatusMessage = $"Pro license activated (expires {expires:d})";

                return new LicenseActivationResult(true, tier, expires, null);
            }

            var error = result.TryGetProperty("error", out var err) ? err.GetString() : "Activation failed";
            StatusMessage = $"Activation failed: {error}";
            return new LicenseActivationResult(false, null, null, error);
        }
        catch (Exception ex)
        {
            // Earlier licence state is left as it was, so a failed re-activation does not
            // downgrade an active Pro licence.
            StatusMessage = $"Activation error: {ex.Message}";
            return new LicenseActivationResult(false, null, null, ex.Message);
        }
    }

    public async Task<LicenseValidationResult> ValidateAsync()
    {
        var key = LicenseKey;
        if (string.IsNullOrEmpty(key))
        {
            IsProLicensed = false;
            LicenseTier = "Free";
            StatusMessage = null;
            return new LicenseValidationResult(false, "Free", null, null);
        }

        var lastValidated = _settings.Get<string>("LicenseLastValidated", null);
        // Example: validated 10 hours ago while Pro with a future expiry returns immediately. A
        // null ExpiresAt compares false and forces the full check.
        if (TryParseUtc(lastValidated, out var lastValidatedTime)
            && (DateTime.UtcNow - lastValidatedTime).TotalHours < ValidationIntervalHours
            && IsProLicensed
            && ExpiresAt > DateTime.UtcNow)
        {
            return new LicenseValidationResult(true, LicenseTier, ExpiresAt, null);
        }

        // Re-check the fingerprint against the cached components; the drift flag and match
        // count are reported to the server with the validation request.
        var match = MachineFingerprint.MatchAndPersist(_settings);
        _machineFingerprint = match.CanonicalHash;
        _lastFingerprintMatch = match.Kind;

        try
        {
            var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/validate", new
            {
                key,
                machineId = _machineFingerprint,
                drift = match.Kind == FingerprintMatchKind.Drifted,
                matchCount = match.MatchCount
            });

            var result = await response.Content.ReadFromJsonAsync<JsonElement>();

            if (result.TryGetProperty("valid", out var valid) && valid.GetBoolean())
            {
                var tier = result.TryGetProperty("tier", out var t) ? t.GetString() : "Pro";
                var expires = result.TryGetProperty("expiresAt", out var e)
                    ? (TryParseUtc(e.GetString(), out var parsed) ? parsed : DateTime.UtcNow.AddDays(30))
                    : DateTime.UtcNow.AddDays(30);

                _settings.Set("LicenseExpiresAt", expires.ToString("O"));
                _settings.Set("LicenseLastValidated", DateTime.UtcNow.ToString("O"));

                IsProLicensed = true;
                LicenseTier = tier ?? "Pro";
                ExpiresAt = expires;
                StatusMessage = $"Pro license valid (expires {expires:d})";

                return new LicenseValidationResult(true, tier, expires, null);
            }

            var error = result.TryGetProperty("error", out var err) ? err.GetString() : "Validation failed";
            // Grace only when the server gave no verdict; an explicit valid:false ends the licence.
            if (valid.ValueKind == JsonValueKind.Undefined && ExpiresAt.HasValue && ExpiresAt.Value > DateTime.UtcNow)
            {
                // Uses the timestamp read before the request; a successful check within the last 7
                // days and a non-Mismatch fingerprint keep Pro.
                if (TryParseUtc(lastValidated, out var lastVal)
                    && (DateTime.UtcNow - lastVal).TotalDays < GracePeriodDays
                    && _lastFingerprintMatch != FingerprintMatchKind.Mismatch)
                {
                    StatusMessage = "Pro license active (offline grace)";
                    return new LicenseValidationResult(true, LicenseTier, ExpiresAt, null);
                }
            }

            // Only the in-memory state is downgraded here; the stored expiry, last-validated time
            // and key are not touched.
            IsProLicensed = false;
            LicenseTier = "Free";
            StatusMessage = $"License invalid: {error}";
            return new LicenseValidationResult(false, null, null, error);
        }
        catch (Exception)
        {
            // Network errors and malformed replies get the same 7-day grace as a reply with no
            // verdict.
            if (ExpiresAt.HasValue && ExpiresAt.Value > DateTime.UtcNow)
            {
                if (TryParseUtc(lastValidated, out var lastVal)
                    && (DateTime.UtcNow - lastVal).TotalDays < GracePeriodDays
                    && _lastFingerprintMatch != FingerprintMatchKind.Mismatch)
                {
                    StatusMessage = "Pro license active (offline)";
                    return new LicenseValidationResult(true, LicenseTier, ExpiresAt, null);
                }
            }

            IsProLicensed = false;
            LicenseTier = "Free";
            StatusMessage = "Unable to validate license (offline)";
            // "OFFLINE" is the error string for this path, distinguishing it from server-supplied
            // errors.
            return new LicenseValidationResult(false, null, null, "OFFLINE");
        }
    }

    public async Task<bool> DeactivateAsync()
    {
        var key = LicenseKey;
        if (string.IsNullOrEmpty(key))
            return false;

        try
        {
            var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/deactivate", new
            {
                key,
                machineId = _machineFingerprint
            });

            var result = await response.Content.ReadFromJsonAsync<JsonElement>();
            // Only an explicit success:true counts; a missing property returns false and leaves
            // everything in place.
            var success = result.TryGetProperty("success", out var s) && s.GetBoolean();

            if (success)
            {
                // Clearing all three keys stops the constructor from restoring a cached Pro state
                // on the next launch.
                _settings.SetSecret("LicenseKey", null);
                _settings.Set<string>("LicenseExpiresAt", null);
                _settings.Set<string>("LicenseLastValidated", null);

                IsProLicensed = false;
                LicenseTier = "Free";
                ExpiresAt = null;
                StatusMessage = "License deactivated";
            }

            return success;
        }
        catch (Exception ex)
        {
            // The licence state is kept on error, so the caller can retry deactivation.
            StatusMessage = $"Deactivation error: {ex.Message}";
            return false;
        }
    }
}
