using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.Versioning;
using TorreTix.Core.Interfaces;

namespace TorreTix.Licensing;

/// <summary>
/// What MatchAndPersist observed against the cached components from the previous launch.
/// </summary>
public enum FingerprintMatchKind
{
    Adopted,        // No cached value — first run on this host; cache now anchored.
    ExactMatch,     // All 4 components identical to cached.
    Drifted,        // At least 3 but not all components match. Accept + refresh.
    Mismatch       // Fewer than 3 components match.
}

/// <summary>
/// Per-launch fingerprint observation. CanonicalHash is the SHA-256 hex string of
/// MachineName|MachineGuid|VolumeSerial|ProcessorId that LicenseService sends to the server.
/// Kind and MatchCount describe how the current components compare to the cached ones.
/// </summary>
public sealed record FingerprintMatchResult(
    string CanonicalHash,
    FingerprintMatchKind Kind,
    int MatchCount);

/// <summary>
/// Immutable record of the four host components that compose a license anchor.
/// Empty string is the "unavailable" sentinel.
/// </summary>
public sealed record MachineFingerprintComponents(
    string MachineName,
    string MachineGuid,
    string VolumeSerial,
    string ProcessorId)
{
    /// <summary>
    /// The lowercase hex SHA-256 of "MachineName|MachineGuid|VolumeSerial|ProcessorId".
    /// </summary>
    public string CanonicalHash
    {
        get
        {
            // The order and the "|" separator define the hash. Changing either changes every
            // host's hash, so no stored value would match again.
            ReadOnlySpan<string> parts = [MachineName, MachineGuid, VolumeSerial, ProcessorId];
            var source = string.Join("|", parts);
            // 32 hash bytes become 64 lowercase hex characters once the dashes are removed.
            return BitConverter.ToString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Number of components that are equal (case-insensitive) to those of <paramref name="other"/>.
    /// Empty-empty pairs do not count as a match, since empty means "unavailable".
    /// MatchAndPersist drives the Drifted/Mismatch thresholds off this count.
    /// </summary>
    public int CountMatches(MachineFingerprintComponents other)
    {
        bool Eq(string? a, string? b)
        {
            // A component empty on both sides does not count. A host missing any component can
            // therefore never reach 4, and at best is Drifted and re-saved on every launch.
            if (string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b))
                return false;
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
        var count = 0;
        if (Eq(MachineName, other.MachineName)) count++;
        if (Eq(MachineGuid, other.MachineGuid)) count++;
        if (Eq(VolumeSerial, other.VolumeSerial)) count++;
        if (Eq(ProcessorId, other.ProcessorId)) count++;
        return count;
    }
}

/// <summary>
/// Host fingerprint built from MachineName, HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid,
/// the C: volume serial (Win32_LogicalDisk) and Win32_Processor.ProcessorId. Every read is
/// best-effort and yields an empty string on failure or on non-Windows hosts. MatchAndPersist
/// adopts the components on first run, refreshes the cache on drift, and reports a mismatch
/// when too few components match.
/// </summary>
public static class MachineFingerprint
{
    private const string CachedComponentsKey = "MachineFingerprintComponents";

    /// <summary>
    /// Minimum number of the four components that must match the cached snapshot for
    /// <see cref="MatchAndPersist"/> to treat the host as the same (Drifted). Fewer is Mismatch.
    /// </summary>
    public const int MinComponentsForMatch = 3;

    private static MachineFingerprintComponents? _cachedCurrent;

    /// <summary>
    /// Returns the SHA-256 fingerprint of the current host components.
    /// </summary>
    public static string Generate()
    {
        return CollectComponents().CanonicalHash;
    }

    /// <summary>
    /// Collects the four host components once per process and caches them in memory.
    /// </summary>
    public static MachineFingerprintComponents CollectComponents()
    {
        // Hardware is read at most once per process until ResetCache clears this field.
        if (_cachedCurrent is not null)
            return _cachedCurrent;

        var machineName = Environment.MachineName ?? string.Empty;
        var machineGuid = ReadMachineGuid();
        var volumeSerial = ReadVolumeSerial();
        var processorId = ReadProcessorId();

        _cachedCurrent = new MachineFingerprintComponents(machineName, machineGuid, volumeSerial, processorId);
        return _cachedCurrent;
    }

    public static FingerprintMatchResult MatchAndPersist(ISettingsService settings)
    {
        var current = CollectComponents();
        var cached = LoadCached(settings);
        if (cached is null)
        {
            SaveCached(settings, current);
            // Nothing was compared here; 4 is reported because the cache now equals the current
            // components.
            return new FingerprintMatchResult(current.CanonicalHash, FingerprintMatchKind.Adopted, MatchCount: 4);
        }
        var count = cached.CountMatches(current);
        if (count == 4)
            return new FingerprintMatchResult(cached.CanonicalHash, FingerprintMatchKind.ExactMatch, count);
        if (count >= MinComponentsForMatch)
        {
            // Drift refreshes the stored snapshot, so the next launch compares against these
            // components and small changes do not accumulate into a Mismatch. The hash returned is
            // the new one.
            SaveCached(settings, current);
            return new FingerprintMatchResult(current.CanonicalHash, FingerprintMatchKind.Drifted, count);
        }
        // On Mismatch nothing is saved, so the stored anchor stays and later launches are still
        // compared against it.
        return new FingerprintMatchResult(current.CanonicalHash, FingerprintMatchKind.Mismatch, count);
    }

    /// <summary>
    /// Clears the persisted components and the in-memory snapshot.
    /// </summary>
    public static void ResetCache(ISettingsService settings)
    {
        // An empty stored value makes LoadCached return null, so the next MatchAndPersist adopts
        // the current host.
        settings.Set<string>(CachedComponentsKey, null);
        _cachedCurrent = null;
    }

    private static MachineFingerprintComponents? LoadCached(ISettingsService settings)
    {
        var raw = settings.Get<string>(CachedComponentsKey, null);
        if (string.IsNullOrEmpty(raw)) return null;
        try
        {
            // A stored JSON "null" also deserializes to null and is treated as absent.
            return JsonSerializer.Deserialize<MachineFingerprintComponents>(raw);
        }
        catch
        {
            // Corrupted cache — treat as absent so the current components are adopted.
            return null;
        }
    }

    private static void SaveCached(ISettingsService settings, MachineFingerprintComponents c)
    {
        try
        {
            settings.Set(CachedComponentsKey, JsonSerializer.Serialize(c));
        }
        catch
        {
            // Cache must never block launch — at worst the next call to MatchAndPersist
            // writes again.
        }
    }

    // Best-effort component reads; each returns an empty string on failure or on non-Windows hosts.

    [SupportedOSPlatform("windows")]
    private static string ReadMachineGuid()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return string.Empty;

        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key, or a value that is not a string, becomes the empty "unavailable"
            // sentinel.
            return key?.GetValue("MachineGuid") as string ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    [SupportedOSPlatform("windows")]
    private static string ReadVolumeSerial()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return string.Empty;

        try
        {
            // WMI query, no wmic.exe spawn
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='C:'");
            // Only the first row is used; on hosts with several processors the rest are ignored.
            foreach (var obj in searcher.Get())
                return obj["VolumeSerialNumber"]?.ToString() ?? string.Empty;
        }
        catch
        {
        }

        return string.Empty;
    }

    [SupportedOSPlatform("windows")]
    private static string ReadProcessorId()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return string.Empty;

        try
        {
            // WMI query, no wmic.exe spawn
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            foreach (var obj in searcher.Get())
                return obj["ProcessorId"]?.ToString() ?? string.Empty;
        }
        catch
        {
        }

        return string.Empty;
    }
}
