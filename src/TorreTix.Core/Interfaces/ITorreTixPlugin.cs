/*
 * Describes a plugin by id, name, description and kind, lists its setting definitions, and
 * receives its configured values as a string-to-string map.
 */
using TorreTix.Core.Enums;
using TorreTix.Core.Models;

namespace TorreTix.Core.Interfaces;

public interface ITorreTixPlugin
{
    string Id { get; }

    string Name { get; }

    string Description { get; }

    PluginType Type { get; }

    IReadOnlyList<PluginSettingDefinition> Settings { get; }

    void Configure(IReadOnlyDictionary<string, string> settings);
}
