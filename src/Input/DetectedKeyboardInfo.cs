/*
 * Carries the detected keyboard's name, maker and layout, a confidence label with its reason, and
 * every device name found. When nothing else is set, the defaults describe a standard keyboard
 * with the 108-key full-size layout.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FenroRio.Input;

/// <summary>
///     按键检测原生层给前端的返回结构
/// </summary>
public sealed class DetectedKeyboardInfo
{
    [JsonProperty("deviceName")] public string DeviceName { get; set; } = "标准键盘";

    [JsonProperty("manufacturer")] public string Manufacturer { get; set; } = "";

    [JsonProperty("detectedLayout")] public string DetectedLayout { get; set; } = "108";

    [JsonProperty("confidence")] public string Confidence { get; set; } = "fallback";

    [JsonProperty("reason")] public string Reason { get; set; } = "默认展示 108 全尺寸配列";

    [JsonProperty("allDevices")] public List<string> AllDevices { get; set; } = new();
}
