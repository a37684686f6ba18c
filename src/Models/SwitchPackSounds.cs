/*
 * Holds the sound file names a switch pack plays on key press and key release for five key groups
 * (normal, mod, big, enter, space), each mapped to a camelCase JSON key, and can copy itself
 * through Clone.
 */
using Newtonsoft.Json;

namespace FenroRio.Models;

/// <summary>
///     成品轴音文件名映射（相对 sounds/&lt;assetPackId&gt;/ 目录的文件名，不含路径）
/// </summary>
public sealed class SwitchPackSounds
{
    /// <summary>
    /// Only this property starts as an empty string; the other nine stay null until JSON or a
    /// caller sets them.
    /// </summary>
    [JsonProperty("normalDown")]
    public string NormalDown { get; set; } = "";

    [JsonProperty("normalUp")]
    public string NormalUp { get; set; }

    [JsonProperty("modDown")]
    public string ModDown { get; set; }

    [JsonProperty("modUp")]
    public string ModUp { get; set; }

    [JsonProperty("bigDown")]
    public string BigDown { get; set; }

    [JsonProperty("bigUp")]
    public string BigUp { get; set; }

    [JsonProperty("enterDown")]
    public string EnterDown { get; set; }

    [JsonProperty("enterUp")]
    public string EnterUp { get; set; }

    [JsonProperty("spaceDown")]
    public string SpaceDown { get; set; }

    [JsonProperty("spaceUp")]
    public string SpaceUp { get; set; }

    /// <summary>
    /// Copies all ten names; because strings are immutable, the copy can be edited without changing
    /// the source.
    /// </summary>
    public SwitchPackSounds Clone()
    {
        return new SwitchPackSounds
        {
            NormalDown = NormalDown,
            NormalUp = NormalUp,
            ModDown = ModDown,
            ModUp = ModUp,
            BigDown = BigDown,
            BigUp = BigUp,
            EnterDown = EnterDown,
            EnterUp = EnterUp,
            SpaceDown = SpaceDown,
            SpaceUp = SpaceUp
        };
    }
}
