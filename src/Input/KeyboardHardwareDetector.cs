/*
 * Finds the keyboards that Raw Input lists and guesses their layout (61/68/75/87/98/108) from the
 * device name: a known model table first, then the size number in the name. Without user32 the
 * scan finds nothing and the 108-key fallback of DetectedKeyboardInfo is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using FenroRio.Util;

namespace FenroRio.Input;

/// <summary>
///     键盘硬件识别：枚举 Raw Input 键盘并由设备名推断配列
/// </summary>
public static class KeyboardHardwareDetector
{
    /// <summary>
    /// NormalizeLayoutSetting matches against these strings exactly and case-sensitively, so only
    /// "61", "68", "75", "87", "98" and "108" survive as settings.
    /// </summary>
    private static readonly string[] Layouts = { "61", "68", "75", "87", "98", "108" };

    /// <summary>Model names whose size is not written as a number in the name.</summary>
    private static readonly Dictionary<string, string> KnownModels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Keychron Q1"] = "75",
        ["Keychron K2"] = "75",
        ["Keychron Q2"] = "68",
        ["Keychron K6"] = "68",
        ["Keychron Q3"] = "87",
        ["Keychron K8"] = "87",
        ["Keychron K4"] = "98",
        ["HHKB"] = "61",
        ["Anne Pro"] = "61",
    };

    /// <summary>
    ///     设置里的配列只接受 "auto" 或六种配列之一，其余一律回到 "auto"
    /// </summary>
    public static string NormalizeLayoutSetting(string? value)
    {
        // A null value becomes empty and spaces are trimmed, so " 87 " gives "87", while "auto",
        // "AUTO", "" or "100" all give "auto".
        string v = (value ?? "").Trim();
        return Layouts.Contains(v) ? v : "auto";
    }

    /// <summary>
    ///     由型号名推断配列；认不出时 Layout 为 null
    /// </summary>
    public static (string? Layout, string Reason) InferLayoutFromName(string? name)
    {
        string n = name ?? "";
        // The model table is checked before any number, as a case-insensitive substring match, so
        // "keychron k8 pro" resolves to "87".
        foreach (var model in KnownModels)
        {
            if (n.IndexOf(model.Key, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return (model.Value, $"型号 {model.Key} 为 {model.Value} 配列");
            }
        }

        // The lookarounds allow only a run of exactly two or three digits, so "2024" is skipped.
        // Matches are tried left to right until one falls in a range; for "Board 50 68", 50 maps
        // to null and 68 gives "68". Numbers in gaps such as 69 or 111 also map to null.
        foreach (Match m in Regex.Matches(n, @"(?<!\d)(\d{2,3})(?!\d)"))
        {
            int size = int.Parse(m.Groups[1].Value);
            string? layout = size switch
            {
                >= 60 and <= 63 => "61",
                >= 64 and <= 68 => "68",
                >= 70 and <= 84 => "75",
                >= 85 and <= 90 => "87",
                >= 91 and <= 100 => "98",
                >= 101 and <= 110 => "108",
                _ => null
            };
            if (layout != null)
            {
                return (layout, $"设备名中的 {size} 对应 {layout} 配列");
            }
        }

        return (null, "设备名中没有可识别的配列信息");
    }

    /// <summary>
    ///     扫描全部键盘，取第一个能推断出配列的设备；都认不出时回到 108 全尺寸
    /// </summary>
    public static DetectedKeyboardInfo DetectPrimaryKeyboard()
    {
        // Keeps the full raw device paths and drops handles whose name could not be read.
        var names = ListKeyboardHandles().Select(NativeMethods.GetDeviceName).Where(n => !string.IsNullOrEmpty(n)).Cast<string>().ToList();
        // The first device whose name yields a layout wins. Otherwise a default
        // DetectedKeyboardInfo is used, and the check below expects its Confidence to be
        // "fallback".
        var info = names.Select(FromName).FirstOrDefault(i => i.Confidence != "fallback") ?? new DetectedKeyboardInfo();
        // When no layout was found but keyboards exist, the first one's hardware segment is still
        // shown as the device name.
        if (info.Confidence == "fallback" && names.Count > 0)
        {
            info.DeviceName = DisplayName(names[0]);
        }
        // AllDevices keeps the raw paths, not the shortened display names.
        info.AllDevices = names;
        return info;
    }

    /// <summary>
    ///     按下按键的那台设备；读不到设备名时返回 null
    /// </summary>
    public static DetectedKeyboardInfo? InspectActiveDevice(IntPtr hDevice)
    {
        string? name = NativeMethods.GetDeviceName(hDevice);
        if (string.IsNullOrEmpty(name)) return null;
        var info = FromName(name!);
        info.AllDevices = new List<string> { name! };
        return info;
    }

    private static DetectedKeyboardInfo FromName(string deviceName)
    {
        string display = DisplayName(deviceName);
        var (layout, reason) = InferLayoutFromName(display);
        var info = new DetectedKeyboardInfo { DeviceName = display };
        // The vendor id is read from the full path because the display name may have dropped it.
        // It is upper-cased, so "vid_abcd" becomes "VID_ABCD".
        Match vid = Regex.Match(deviceName, @"VID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
        if (vid.Success) info.Manufacturer = "VID_" + vid.Groups[1].Value.ToUpperInvariant();
        // Without an inferred layout, DetectedLayout, Confidence and Reason keep their defaults.
        if (layout != null)
        {
            info.DetectedLayout = layout;
            info.Confidence = "name";
            info.Reason = reason;
        }
        return info;
    }

    /// <summary>
    ///     \\?\HID#VID_xxxx&amp;PID_xxxx#... 取中间的硬件段作为展示名
    /// </summary>
    private static string DisplayName(string deviceName)
    {
        // For "\\?\HID#VID_1234&PID_5678#x#y" this gives "VID_1234&PID_5678". A name with no '#'
        // is returned whole.
        string[] parts = deviceName.Split('#');
        return parts.Length >= 2 ? parts[1] : deviceName;
    }

    private static List<IntPtr> ListKeyboardHandles()
    {
        var handles = new List<IntPtr>();
        try
        {
            uint count = 0;
            uint size = (uint)Marshal.SizeOf(typeof(NativeMethods.RAWINPUTDEVICELIST));
            // The first call, with a null buffer, only reports the device count. A nonzero result
            // or zero devices ends with an empty list.
            if (NativeMethods.GetRawInputDeviceList(null, ref count, size) != 0 || count == 0) return handles;
            var list = new NativeMethods.RAWINPUTDEVICELIST[count];
            // The second call returns how many entries it wrote, or uint.MaxValue on failure, for
            // example if the count grew between the two calls.
            uint got = NativeMethods.GetRawInputDeviceList(list, ref count, size);
            if (got == uint.MaxValue) return handles;
            for (int i = 0; i < got; i++)
            {
                // Only keyboard entries are kept; mouse and other HID entries are skipped.
                if (list[i].dwType == NativeMethods.RIM_TYPEKEYBOARD) handles.Add(list[i].hDevice);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
        {
        }
        return handles;
    }
}
