/*
 * Preset-wide defaults: press and release sounds given as "builtin:" references, zero pitch and
 * gain offsets, and key-up, humanize and stereo spread switched on.
 */
using Newtonsoft.Json;

namespace FenroRio.Models;

public sealed class GlobalSoundConfig
{
    [JsonProperty("defaultDownSound")] public string? DefaultDownSound { get; set; } = "builtin:brown/normal_down_1.wav";
    [JsonProperty("defaultUpSound")] public string? DefaultUpSound { get; set; } = "builtin:brown/normal_up_1.wav";
    [JsonProperty("pitchKey")] public float PitchKey { get; set; }
    [JsonProperty("gainDb")] public float GainDb { get; set; }
    [JsonProperty("enableKeyUp")] public bool EnableKeyUp { get; set; } = true;
    [JsonProperty("humanize")] public bool Humanize { get; set; } = true;
    [JsonProperty("stereoSpread")] public bool StereoSpread { get; set; } = true;

    /// <summary>
    /// Copies each property one by one, so a property added to the class must also be added here,
    /// or clones will fall back to its initializer.
    /// </summary>
    public GlobalSoundConfig Clone() => new()
    {
        DefaultDownSound = DefaultDownSound,
        DefaultUpSound = DefaultUpSound,
        PitchKey = PitchKey,
        GainDb = GainDb,
        EnableKeyUp = EnableKeyUp,
        Humanize = Humanize,
        StereoSpread = StereoSpread
    };
}
