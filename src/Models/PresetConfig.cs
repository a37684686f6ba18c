/*
 * Describes a sound preset as JSON: identity and display fields, preset-wide sound settings, and
 * per-key overrides keyed by key id without regard to case.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FenroRio.Models;

public sealed class PresetConfig
{
    [JsonProperty("schemaVersion")] public int SchemaVersion { get; set; } = 1;
    [JsonProperty("id")] public string Id { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "未命名方案";
    [JsonProperty("author")] public string Author { get; set; } = "哒哒键音";
    [JsonProperty("description")] public string Description { get; set; } = "";
    [JsonProperty("category")] public string Category { get; set; } = "custom";
    [JsonProperty("isBuiltIn")] public bool IsBuiltIn { get; set; }
    [JsonProperty("global")] public GlobalSoundConfig Global { get; set; } = new();
    [JsonProperty("keys")] public Dictionary<string, KeySoundOverride> Keys { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// newId and newName replace the originals only when non-null. The copy is built-in only when
    /// asked. Otherwise a blank Category becomes "custom": cloning a preset with an empty Category
    /// and no arguments yields IsBuiltIn false, Category "custom".
    /// </summary>
    public PresetConfig Clone(string? newId = null, string? newName = null, bool isBuiltIn = false)
    {
        var clone = new PresetConfig
        {
            SchemaVersion = SchemaVersion,
            Id = newId ?? Id,
            Name = newName ?? Name,
            Author = Author,
            Description = Description,
            IsBuiltIn = isBuiltIn,
            Category = isBuiltIn ? Category : (string.IsNullOrWhiteSpace(Category) ? "custom" : Category),
            Global = Global.Clone(),
            Keys = new Dictionary<string, KeySoundOverride>(StringComparer.OrdinalIgnoreCase)
        };
        // Each override is cloned into a dictionary with the same comparer, so edits to the copy
        // never reach the source.
        foreach (var pair in Keys)
        {
            clone.Keys[pair.Key] = pair.Value.Clone();
        }
        return clone;
    }
}
