using System.Text.Json;
using System.Text.Json.Nodes;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Logging;

namespace TorreTix.Data.Services;

/// <summary>
/// Settings kept as JSON in the app data folder (settings.json); secrets in secrets.json, each value
/// protected by <see cref="DpapiHelper"/> (DPAPI on Windows). Setting a value or secret to null removes it.
/// </summary>
public class SettingsService : ISettingsService
{
    /// <summary>
    /// One lock guards both JSON objects and their saves, so a write never saves an object that
    /// another thread is changing.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _settingsPath;
    private readonly string _secretsPath;
    private readonly JsonObject _values;
    private readonly JsonObject _secrets;

    /// <param name="folder">Where the files live; the app data folder (…/TorreTix) when null.</param>
    public SettingsService(string? folder = null)
    {
        folder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorreTix");
        _settingsPath = Path.Combine(folder, "settings.json");
        _secretsPath = Path.Combine(folder, "secrets.json");
        _values = Load(_settingsPath);
        _secrets = Load(_secretsPath);
    }

    public T Get<T>(string key, T defaultValue)
    {
        lock (_lock)
        {
            // A missing key or a JSON null gives the default.
            if (_values[key] is not { } node) return defaultValue;
            try
            {
                // A stored value of the wrong shape also gives the default instead of throwing,
                // for example the text "abc" read as int.
                return node.Deserialize<T>() ?? defaultValue;
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
            {
                return defaultValue;
            }
        }
    }

    public void Set<T>(string key, T value)
    {
        lock (_lock)
        {
            // Null removes the key rather than storing a JSON null.
            if (value is null) _values.Remove(key);
            else _values[key] = JsonSerializer.SerializeToNode(value);
            Save(_settingsPath, _values);
        }
    }

    /// <summary>The secret, or null when it is not set or can't be decrypted here (e.g. another user's DPAPI data).</summary>
    public string? GetSecret(string key)
    {
        lock (_lock)
        {
            var stored = _secrets[key]?.GetValue<string>();
            if (string.IsNullOrEmpty(stored)) return null;
            var plain = DpapiHelper.Unprotect(stored);
            // An empty result is reported as not set.
            return plain.Length == 0 ? null : plain;
        }
    }

    public void SetSecret(string key, string value)
    {
        lock (_lock)
        {
            // An empty string removes the secret, the same as null.
            if (string.IsNullOrEmpty(value)) _secrets.Remove(key);
            else _secrets[key] = DpapiHelper.Protect(value);
            Save(_secretsPath, _secrets);
        }
    }

    private static JsonObject Load(string path)
    {
        try
        {
            // A missing file, an unreadable file or a non-object root starts an empty object. The
            // next Save then replaces the file.
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o) return o;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            FileLogger.LogError(ex, "SettingsService.Load");
        }
        return new JsonObject();
    }

    private static void Save(string path, JsonObject values)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The content is written to a side file and then moved over the target, so a failed
            // write leaves the previous file whole.
            var temp = path + ".tmp";
            File.WriteAllText(temp, values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Failures are logged, not thrown. The in-memory value stays set for this run.
            FileLogger.LogError(ex, "SettingsService.Save");
        }
    }
}
