/*
 * Describes one switch pack at runtime: its identity, display text, category, two colours,
 * built-in flags and the SwitchPackSounds it plays, all mapped to camelCase JSON keys. Clone
 * returns a copy that is independent of the source, because it also copies the nested Sounds
 * object.
 */
using Newtonsoft.Json;

namespace FenroRio.Models;

/// <summary>
///     成品轴运行时配置
/// </summary>
public sealed class SwitchPackConfig
{
    [JsonProperty("id")]
    public string Id { get; set; } = "";

    [JsonProperty("name")]
    public string Name { get; set; } = "";

    [JsonProperty("shortName")]
    public string ShortName { get; set; } = "";

    [JsonProperty("category")]
    public string Category { get; set; } = "linear";

    [JsonProperty("tagline")]
    public string Tagline { get; set; } = "";

    [JsonProperty("color")]
    public string Color { get; set; } = "#2dd4bf";

    [JsonProperty("deepColor")]
    public string DeepColor { get; set; } = "#115e59";

    [JsonProperty("isBuiltIn")]
    public bool IsBuiltIn { get; set; }

    [JsonProperty("builtInPresetId")]
    public string BuiltInPresetId { get; set; }

    /// <summary>
    /// Starts as an empty SwitchPackSounds, so a new config has a non-null Sounds unless something
    /// assigns null to it.
    /// </summary>
    [JsonProperty("sounds")]
    public SwitchPackSounds Sounds { get; set; } = new();

    /// <summary>
    /// Calls Sounds.Clone instead of sharing the reference, so edits to the copy's sound names
    /// leave this config unchanged; if Sounds is null, this call throws NullReferenceException.
    /// </summary>
    public SwitchPackConfig Clone()
    {
        return new SwitchPackConfig
        {
            Id = Id,
            Name = Name,
            ShortName = ShortName,
            Category = Category,
            Tagline = Tagline,
            Color = Color,
            DeepColor = DeepColor,
            IsBuiltIn = IsBuiltIn,
            BuiltInPresetId = BuiltInPresetId,
            Sounds = Sounds.Clone()
        };
    }
}
