/*
 * Raw keyboard reports through RawInputListener.ProcessKeyboard (key mapping, key up, hold repeat,
 * the Ctrl+Alt+M mute hotkey, device change) and the layout rules of KeyboardHardwareDetector.
 */
using System;
using System.Collections.Generic;
using FenroRio.Input;
using Xunit;

namespace FenroRio.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test starts with a fresh listener and an
/// empty event list.
/// </summary>
public class InputTests
{
    private readonly RawInputListener _listener = new();
    /// <summary>
    /// Each raised event is recorded as a prefixed string in arrival order, so one Assert.Equal
    /// checks both which events fired and their order.
    /// </summary>
    private readonly List<string> _events = new();

    public InputTests()
    {
        _listener.KeyDown += id => _events.Add("down:" + id);
        _listener.KeyUp += id => _events.Add("up:" + id);
        _listener.MuteHotkeyPressed += () => _events.Add("mute");
        _listener.ActiveKeyboardDeviceChanged += h => _events.Add("device:" + h);
    }

    [Fact]
    public void ProcessKeyboard_MapsScanCodesToKeyEvents()
    {
        // The first report from handle 7 raises device:7 before down:Space, and the call returns
        // the mapped key name.
        Assert.Equal("Space", _listener.ProcessKeyboard(0x39, 0, 32, new IntPtr(7)));
        // With the E0 flag set, scan code 0x1C maps to NumpadEnter.
        Assert.Equal("NumpadEnter", _listener.ProcessKeyboard(0x1C, RawInputListener.RI_KEY_E0, 13, new IntPtr(7)));
        // A break report still returns the key name but raises up instead of down.
        Assert.Equal("Space", _listener.ProcessKeyboard(0x39, RawInputListener.RI_KEY_BREAK, 32, new IntPtr(7)));
        // Scan code 0x7F maps to no key, so the call returns null and raises no key event, yet the
        // switch from handle 7 to 8 is still reported.
        Assert.Null(_listener.ProcessKeyboard(0x7F, 0, 0, new IntPtr(8)));
        Assert.Equal(new[] { "device:7", "down:Space", "down:NumpadEnter", "up:Space", "device:8" }, _events);
    }

    [Fact]
    public void ProcessKeyboard_HoldRepeatsOnlyWhenEnabled()
    {
        // Three presses of KeyA without a break give only two downs: the second report is dropped
        // while RepeatSoundOnHold is off, and the third is passed through once it is on;
        // IntPtr.Zero raises no device event.
        _listener.ProcessKeyboard(0x1E, 0, 65, IntPtr.Zero);
        _listener.ProcessKeyboard(0x1E, 0, 65, IntPtr.Zero);
        _listener.RepeatSoundOnHold = true;
        _listener.ProcessKeyboard(0x1E, 0, 65, IntPtr.Zero);
        _listener.ProcessKeyboard(0x1E, RawInputListener.RI_KEY_BREAK, 65, IntPtr.Zero);
        Assert.Equal(new[] { "down:KeyA", "down:KeyA", "up:KeyA" }, _events);
    }

    [Fact]
    public void ProcessKeyboard_CtrlAltMRaisesOnlyMute()
    {
        _listener.ProcessKeyboard(0x1D, 0, 17, IntPtr.Zero);
        _listener.ProcessKeyboard(0x38, 0, 18, IntPtr.Zero);
        // With ControlLeft and AltLeft held, M raises only mute and no down:KeyM; the repeated M
        // report adds nothing.
        _listener.ProcessKeyboard(0x32, 0, 77, IntPtr.Zero);
        _listener.ProcessKeyboard(0x32, 0, 77, IntPtr.Zero);
        Assert.Equal(new[] { "down:ControlLeft", "down:AltLeft", "mute" }, _events);
    }

    [Fact]
    public void Layout_SettingAndNameRules()
    {
        // "65" is not kept and becomes "auto", as null does, while " 98 " is trimmed and kept.
        Assert.Equal("auto", KeyboardHardwareDetector.NormalizeLayoutSetting("65"));
        Assert.Equal("auto", KeyboardHardwareDetector.NormalizeLayoutSetting(null));
        Assert.Equal("98", KeyboardHardwareDetector.NormalizeLayoutSetting(" 98 "));
        // Names without a recognised model number give a null layout, while "K84" gives "75".
        Assert.Null(KeyboardHardwareDetector.InferLayoutFromName("Generic USB Keyboard").Layout);
        Assert.Null(KeyboardHardwareDetector.InferLayoutFromName("Model 1234").Layout);
        Assert.Equal("75", KeyboardHardwareDetector.InferLayoutFromName("K84 wireless").Layout);
    }
}
