/*
 * Holds the built-in plugins and moves their settings between each plugin and the settings
 * service, under keys of the form Plugin:{pluginId}:{key}. Settings a plugin marks as secret are
 * read and written through the secret methods; all others go through plain Get and Set.
 */
using System.Collections.Generic;
using System.Linq;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

/// <summary>
///     Manages the built-in plugin instances. Config is stored in ISettingsService under
///     Plugin:{pluginId}:{key}.
/// </summary>
public class PluginLoaderService
{
    private readonly List<ITorreTixPlugin> _plugins = new();
    private readonly ISettingsService       _settings;

    public PluginLoaderService(ISettingsService settings)
    {
        _settings = settings;
        // Only the SMTP plugin is registered, and its stored settings are applied to it before it
        // is added to the list.
        var smtp  = new SmtpEmailSenderPlugin();
        LoadSettingsForPlugin(smtp);
        _plugins.Add(smtp);
    }

    public IReadOnlyList<ITorreTixPlugin>       LoadedPlugins  => _plugins;
    /// <summary>
    /// A new filtered list is built on every access.
    /// </summary>
    public IReadOnlyList<IEmailSenderPlugin>    EmailSenders   => _plugins.OfType<IEmailSenderPlugin>().ToList();

    /// <summary>Configures a plugin with new settings and persists them.</summary>
    public void ConfigurePlugin(string pluginId, IReadOnlyDictionary<string, string> settings)
    {
        var plugin = _plugins.FirstOrDefault(p => p.Id == pluginId);
        // Secret keys match case-insensitively. For an unknown pluginId the set is empty, so every
        // value is stored through plain Set and no plugin is configured.
        var secretKeys = plugin?.Settings.Where(s => s.IsSecret).Select(s => s.Key).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>();
        foreach (var (key, value) in settings)
        {
            var settingKey = $"Plugin:{pluginId}:{key}";
            if (secretKeys.Contains(key))
                _settings.SetSecret(settingKey, value);
            else
                _settings.Set(settingKey, value);
        }
        // Values are persisted first and then passed to the plugin, so the plugin receives the
        // same values that were stored.
        plugin?.Configure(settings);
    }

    /// <summary>Returns the current configuration for a plugin.</summary>
    public IReadOnlyDictionary<string, string> GetPluginSettings(string pluginId)
    {
        var plugin = _plugins.FirstOrDefault(p => p.Id == pluginId);
        // An unknown plugin yields an empty dictionary, not null.
        if (plugin == null) return new Dictionary<string, string>();
        var result = new Dictionary<string, string>();
        foreach (var setting in plugin.Settings)
            result[setting.Key] = LoadOneSetting(plugin.Id, setting.Key, setting.DefaultValue, setting.IsSecret);
        return result;
    }

    private void LoadSettingsForPlugin(ITorreTixPlugin plugin)
    {
        var settings = new Dictionary<string, string>();
        foreach (var setting in plugin.Settings)
            settings[setting.Key] = LoadOneSetting(plugin.Id, setting.Key, setting.DefaultValue, setting.IsSecret);
        plugin.Configure(settings);
    }

    // Secrets are always read through GetSecret.
    private string LoadOneSetting(
        string pluginId, string key, string defaultValue, bool isSecret)
    {
        var settingKey = $"Plugin:{pluginId}:{key}";
        if (isSecret)
            return _settings.GetSecret(settingKey) ?? defaultValue;
        return _settings.Get(settingKey, defaultValue);
    }
}
