/*
 * Holds the sound, pitch, gain and mute for one phase of a key; KeySoundOverride pairs press and
 * release phases with a key-wide mute. Both deep-copy through Clone.
 */
using System;
using Newtonsoft.Json;

namespace FenroRio.Models;

public sealed class PhaseSoundConfig
{
    [JsonProperty("sound")] public string? Sound { get; set; }
    [JsonProperty("pitchKey")] public float PitchKey { get; set; }
    [JsonProperty("gainDb")] public float GainDb { get; set; }
    [JsonProperty("muted")] public bool Muted { get; set; }

    public PhaseSoundConfig Clone() => new()
    {
        Sound = Sound,
        PitchKey = PitchKey,
        GainDb = GainDb,
        Muted = Muted
    };

    /// <summary>
    /// Values within 0.001 of zero count as zero, so a PitchKey of 0.0005 with no sound and no mute
    /// still reads as default.
    /// </summary>
    public bool IsDefault() => string.IsNullOrWhiteSpace(Sound)
                               && Math.Abs(PitchKey) < 0.001f
                               && Math.Abs(GainDb) < 0.001f
                               && !Muted;
}

public sealed class KeySoundOverride
{
    [JsonProperty("down")] public PhaseSoundConfig Down { get; set; } = new();
    [JsonProperty("up")] public PhaseSoundConfig Up { get; set; } = new();
    [JsonProperty("muted")] public bool Muted { get; set; }

    public KeySoundOverride Clone() => new()
    {
        Down = Down.Clone(),
        Up = Up.Clone(),
        Muted = Muted
    };

    public bool IsDefault() => !Muted && Down.IsDefault() && Up.IsDefault();
}
