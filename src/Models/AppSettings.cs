/*
 * Holds app-wide user settings as JSON under each attribute's name. Defaults come from the
 * initializers: sound enabled, close-to-tray on, start-with-Windows and start-minimized off, and a
 * built-in preset as the active one.
 */
using Newtonsoft.Json;

namespace FenroRio.Models;

public sealed class AppSettings
{
    [JsonProperty("enabled")] public bool Enabled { get; set; } = true;
    [JsonProperty("activePresetId")] public string ActivePresetId { get; set; } = "builtin-mix-classic4";
    [JsonProperty("theme")] public string Theme { get; set; } = "light";
    [JsonProperty("uiSkin")] public string UiSkin { get; set; } = "cloud";
    [JsonProperty("keyboardSkin")] public string KeyboardSkin { get; set; } = "frosted-light";
    [JsonProperty("keyboardLayout")] public string KeyboardLayout { get; set; } = "auto";
    [JsonProperty("audioDeviceId")] public string AudioDeviceId { get; set; } = "";
    [JsonProperty("closeToTray")] public bool CloseToTray { get; set; } = true;
    [JsonProperty("startWithWindows")] public bool StartWithWindows { get; set; }
    [JsonProperty("startMinimized")] public bool StartMinimized { get; set; }
    [JsonProperty("repeatSoundOnHold")] public bool RepeatSoundOnHold { get; set; }
    [JsonProperty("masterGainDb")] public float MasterGainDb { get; set; }
}
