/*
 * Reads typed settings by key with a fallback default and writes them by key, and keeps separate
 * string secrets.
 */
namespace TorreTix.Core.Interfaces;

public interface ISettingsService
{
    T Get<T>(string key, T defaultValue);

    void Set<T>(string key, T value);

    string? GetSecret(string key);

    void SetSecret(string key, string value);
}
