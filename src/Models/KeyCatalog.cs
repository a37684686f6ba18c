/*
 * Holds the fixed table of keys shown on the on-screen layout and turns raw keyboard input into
 * one of their string ids. When the type loads, the table is copied into a case-insensitive id
 * lookup and into two private maps: one keyed by scan code plus the E0 prefix flag, and one keyed
 * by virtual-key code. ResolveKeyId tries checks in this order: hard-wired special cases, the
 * scan-code map, generic modifier and Enter checks, and finally the virtual-key map. It returns
 * null when nothing matches. All of this state is built once and afterwards is only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenroRio.Models;

public static class KeyCatalog
{
    /// <summary>
    /// Entries follow the on-screen layout row by row, and their order matters. Where two entries
    /// share a scan code and E0 flag, the later one wins in _byScan; where they share a virtual-key
    /// code, the earlier one wins in _byFallbackVk. Ids must stay unique ignoring case, because
    /// ById is built from this list.
    /// </summary>
    public static IReadOnlyList<KeyDefinition> AllKeys { get; } = new List<KeyDefinition>
    {
        // === 功能键行 Main F 行 ===
        new("Escape", "Esc", null, "main", 0, 1, 1, "func", "normal", -0.22f, 1, false, 27),
        new("F1", "F1", null, "main", 0, 1, 1, "func", "normal", -0.18f, 59, false, 112),
        new("F2", "F2", null, "main", 0, 1, 1, "func", "normal", -0.16f, 60, false, 113),
        new("F3", "F3", null, "main", 0, 1, 1, "func", "normal", -0.14f, 61, false, 114),
        new("F4", "F4", null, "main", 0, 1, 1, "func", "normal", -0.11f, 62, false, 115),
        new("F5", "F5", null, "main", 0, 1, 1, "func", "normal", -0.07f, 63, false, 116),
        new("F6", "F6", null, "main", 0, 1, 1, "func", "normal", -0.05f, 64, false, 117),
        new("F7", "F7", null, "main", 0, 1, 1, "func", "normal", -0.03f, 65, false, 118),
        new("F8", "F8", null, "main", 0, 1, 1, "func", "normal", -0.01f, 66, false, 119),
        new("F9", "F9", null, "main", 0, 1, 1, "func", "normal", 0.02f, 67, false, 120),
        new("F10", "F10", null, "main", 0, 1, 1, "func", "normal", 0.04f, 68, false, 121),
        new("F11", "F11", null, "main", 0, 1, 1, "func", "normal", 0.06f, 87, false, 122),
        new("F12", "F12", null, "main", 0, 1, 1, "func", "normal", 0.08f, 88, false, 123),
        new("PrintScreen", "PrtSc", null, "nav", 0, 1, 1, "nav", "normal", 0.11f, 55, true, 44),
        new("ScrollLock", "ScrLk", null, "nav", 0, 1, 1, "nav", "normal", 0.13f, 70, false, 145),
        new("Pause", "Pause", null, "nav", 0, 1, 1, "nav", "normal", 0.15f, 69, false, 19),
        new("MediaCalc", "Calc", "计算", "numpad", 0, 1, 1, "media4", "normal", 0.17f, 33, true, 183),
        new("MediaMute", "Mute", "静音", "numpad", 0, 1, 1, "media4", "normal", 0.19f, 32, true, 173),
        new("MediaVolumeDown", "Vol-", "音量-", "numpad", 0, 1, 1, "media4", "normal", 0.20f, 46, true, 174),
        new("MediaVolumeUp", "Vol+", "音量+", "numpad", 0, 1, 1, "media4", "normal", 0.22f, 48, true, 175),

        // === 数字行 ===
        new("Backquote", "`", "~", "main", 1, 1, 1, "number", "normal", -0.22f, 41, false, 192),
        new("Digit1", "1", "!", "main", 1, 1, 1, "number", "normal", -0.20f, 2, false, 49),
        new("Digit2", "2", "@", "main", 1, 1, 1, "number", "normal", -0.18f, 3, false, 50),
        new("Digit3", "3", "#", "main", 1, 1, 1, "number", "normal", -0.16f, 4, false, 51),
        new("Digit4", "4", "$", "main", 1, 1, 1, "number", "normal", -0.14f, 5, false, 52),
        new("Digit5", "5", "%", "main", 1, 1, 1, "number", "normal", -0.12f, 6, false, 53),
        new("Digit6", "6", "^", "main", 1, 1, 1, "number", "normal", -0.10f, 7, false, 54),
        new("Digit7", "7", "&", "main", 1, 1, 1, "number", "normal", -0.08f, 8, false, 55),
        new("Digit8", "8", "*", "main", 1, 1, 1, "number", "normal", -0.06f, 9, false, 56),
        new("Digit9", "9", "(", "main", 1, 1, 1, "number", "normal", -0.04f, 10, false, 57),
        new("Digit0", "0", ")", "main", 1, 1, 1, "number", "normal", -0.02f, 11, false, 48),
        new("Minus", "-", "_", "main", 1, 1, 1, "number", "normal", 0.00f, 12, false, 189),
        new("Equal", "=", "+", "main", 1, 1, 1, "number", "normal", 0.02f, 13, false, 187),
        new("Backspace", "Backspace", "⌫", "main", 1, 2, 1, "big", "big", 0.06f, 14, false, 8),
        new("Insert", "Ins", null, "nav", 1, 1, 1, "nav", "normal", 0.11f, 82, true, 45),
        new("Home", "Home", null, "nav", 1, 1, 1, "nav", "normal", 0.13f, 71, true, 36),
        new("PageUp", "PgUp", null, "nav", 1, 1, 1, "nav", "normal", 0.15f, 73, true, 33),
        new("NumLock", "Num", null, "numpad", 1, 1, 1, "numpad", "normal", 0.17f, 69, true, 144),
        new("NumpadDivide", "/", null, "numpad", 1, 1, 1, "numpad", "normal", 0.19f, 53, true, 111),
        new("NumpadMultiply", "*", null, "numpad", 1, 1, 1, "numpad", "normal", 0.20f, 55, false, 106),
        new("NumpadSubtract", "-", null, "numpad", 1, 1, 1, "numpad", "normal", 0.22f, 74, false, 109),

        // === QWERTY 行 ===
        new("Tab", "Tab", "⇥", "main", 2, 1.5, 1, "modifier", "big", -0.21f, 15, false, 9),
        new("KeyQ", "Q", null, "main", 2, 1, 1, "alpha", "normal", -0.18f, 16, false, 81),
        new("KeyW", "W", null, "main", 2, 1, 1, "alpha", "normal", -0.16f, 17, false, 87),
        new("KeyE", "E", null, "main", 2, 1, 1, "alpha", "normal", -0.14f, 18, false, 69),
        new("KeyR", "R", null, "main", 2, 1, 1, "alpha", "normal", -0.12f, 19, false, 82),
        new("KeyT", "T", null, "main", 2, 1, 1, "alpha", "normal", -0.10f, 20, false, 84),
        new("KeyY", "Y", null, "main", 2, 1, 1, "alpha", "normal", -0.08f, 21, false, 89),
        new("KeyU", "U", null, "main", 2, 1, 1, "alpha", "normal", -0.06f, 22, false, 85),
        new("KeyI", "I", null, "main", 2, 1, 1, "alpha", "normal", -0.04f, 23, false, 73),
        new("KeyO", "O", null, "main", 2, 1, 1, "alpha", "normal", -0.02f, 24, false, 79),
        new("KeyP", "P", null, "main", 2, 1, 1, "alpha", "normal", 0.00f, 25, false, 80),
        new("BracketLeft", "[", "{", "main", 2, 1, 1, "alpha", "normal", 0.02f, 26, false, 219),
        new("BracketRight", "]", "}", "main", 2, 1, 1, "alpha", "normal", 0.04f, 27, false, 221),
        new("Backslash", "\\", "|", "main", 2, 1.5, 1, "modifier", "normal", 0.07f, 43, false, 220),
        new("Delete", "Del", null, "nav", 2, 1, 1, "nav", "normal", 0.11f, 83, true, 46),
        new("End", "End", null, "nav", 2, 1, 1, "nav", "normal", 0.13f, 79, true, 35),
        new("PageDown", "PgDn", null, "nav", 2, 1, 1, "nav", "normal", 0.15f, 81, true, 34),
        new("Numpad7", "7", null, "numpad", 2, 1, 1, "numpad", "normal", 0.17f, 71, false, 103),
        new("Numpad8", "8", null, "numpad", 2, 1, 1, "numpad", "normal", 0.19f, 72, false, 104),
        new("Numpad9", "9", null, "numpad", 2, 1, 1, "numpad", "normal", 0.20f, 73, false, 105),
        new("NumpadAdd", "+", null, "numpad", 2, 1, 2, "numpad", "big", 0.22f, 78, false, 107),

        // === ASDF 行 ===
        new("CapsLock", "Caps", null, "main", 3, 1.75, 1, "modifier", "big", -0.21f, 58, false, 20),
        new("KeyA", "A", null, "main", 3, 1, 1, "alpha", "normal", -0.17f, 30, false, 65),
        new("KeyS", "S", null, "main", 3, 1, 1, "alpha", "normal", -0.15f, 31, false, 83),
        new("KeyD", "D", null, "main", 3, 1, 1, "alpha", "normal", -0.13f, 32, false, 68),
        new("KeyF", "F", null, "main", 3, 1, 1, "alpha", "normal", -0.11f, 33, false, 70),
        new("KeyG", "G", null, "main", 3, 1, 1, "alpha", "normal", -0.09f, 34, false, 71),
        new("KeyH", "H", null, "main", 3, 1, 1, "alpha", "normal", -0.07f, 35, false, 72),
        new("KeyJ", "J", null, "main", 3, 1, 1, "alpha", "normal", -0.05f, 36, false, 74),
        new("KeyK", "K", null, "main", 3, 1, 1, "alpha", "normal", -0.03f, 37, false, 75),
        new("KeyL", "L", null, "main", 3, 1, 1, "alpha", "normal", -0.01f, 38, false, 76),
        new("Semicolon", ";", ":", "main", 3, 1, 1, "alpha", "normal", 0.01f, 39, false, 186),
        new("Quote", "'", "\"", "main", 3, 1, 1, "alpha", "normal", 0.03f, 40, false, 222),
        new("Enter", "Enter", "↵", "main", 3, 2.25, 1, "big", "enter", 0.06f, 28, false, 13),
        new("Numpad4", "4", null, "numpad", 3, 1, 1, "numpad", "normal", 0.17f, 75, false, 100),
        new("Numpad5", "5", null, "numpad", 3, 1, 1, "numpad", "normal", 0.19f, 76, false, 101),
        new("Numpad6", "6", null, "numpad", 3, 1, 1, "numpad", "normal", 0.20f, 77, false, 102),

        // === ZXCV 行 ===
        new("ShiftLeft", "Shift", "⇧", "main", 4, 2.25, 1, "big", "big", -0.20f, 42, false, 160),
        new("KeyZ", "Z", null, "main", 4, 1, 1, "alpha", "normal", -0.16f, 44, false, 90),
        new("KeyX", "X", null, "main", 4, 1, 1, "alpha", "normal", -0.14f, 45, false, 88),
        new("KeyC", "C", null, "main", 4, 1, 1, "alpha", "normal", -0.12f, 46, false, 67),
        new("KeyV", "V", null, "main", 4, 1, 1, "alpha", "normal", -0.10f, 47, false, 86),
        new("KeyB", "B", null, "main", 4, 1, 1, "alpha", "normal", -0.08f, 48, false, 66),
        new("KeyN", "N", null, "main", 4, 1, 1, "alpha", "normal", -0.06f, 49, false, 78),
        new("KeyM", "M", null, "main", 4, 1, 1, "alpha", "normal", -0.04f, 50, false, 77),
        new("Comma", ",", "<", "main", 4, 1, 1, "alpha", "normal", -0.02f, 51, false, 188),
        new("Period", ".", ">", "main", 4, 1, 1, "alpha", "normal", 0.00f, 52, false, 190),
        new("Slash", "/", "?", "main", 4, 1, 1, "alpha", "normal", 0.02f, 53, false, 191),
        new("ShiftRight", "Shift", "⇧", "main", 4, 2.75, 1, "big", "big", 0.06f, 54, false, 161),
        new("ArrowUp", "↑", null, "nav", 4, 1, 1, "nav", "normal", 0.13f, 72, true, 38),
        new("Numpad1", "1", null, "numpad", 4, 1, 1, "numpad", "normal", 0.17f, 79, false, 97),
        new("Numpad2", "2", null, "numpad", 4, 1, 1, "numpad", "normal", 0.19f, 80, false, 98),
        new("Numpad3", "3", null, "numpad", 4, 1, 1, "numpad", "normal", 0.20f, 81, false, 99),
        new("NumpadEnter", "Ent", "↵", "numpad", 4, 1, 2, "numpad", "enter", 0.22f, 28, true, 13),

        // === 底行 ===
        new("ControlLeft", "Ctrl", null, "main", 5, 1.25, 1, "modifier", "normal", -0.22f, 29, false, 162),
        new("MetaLeft", "Win", null, "main", 5, 1.25, 1, "modifier", "normal", -0.19f, 91, true, 91),
        new("AltLeft", "Alt", null, "main", 5, 1.25, 1, "modifier", "normal", -0.16f, 56, false, 164),
        new("Space", "Space", "空格", "main", 5, 6.25, 1, "big", "space", -0.06f, 57, false, 32),
        new("AltRight", "Alt", null, "main", 5, 1.25, 1, "modifier", "normal", 0.01f, 56, true, 165),
        new("MetaRight", "Win", null, "main", 5, 1.25, 1, "modifier", "normal", 0.03f, 92, true, 92),
        new("ContextMenu", "Menu", null, "main", 5, 1.25, 1, "modifier", "normal", 0.05f, 93, true, 93),
        new("ControlRight", "Ctrl", null, "main", 5, 1.25, 1, "modifier", "normal", 0.08f, 29, true, 163),
        new("ArrowLeft", "←", null, "nav", 5, 1, 1, "nav", "normal", 0.11f, 75, true, 37),
        new("ArrowDown", "↓", null, "nav", 5, 1, 1, "nav", "normal", 0.13f, 80, true, 40),
        new("ArrowRight", "→", null, "nav", 5, 1, 1, "nav", "normal", 0.15f, 77, true, 39),
        new("Numpad0", "0", null, "numpad", 5, 2, 1, "numpad", "big", 0.18f, 82, false, 96),
        new("NumpadDecimal", ".", null, "numpad", 5, 1, 1, "numpad", "normal", 0.20f, 83, false, 110),
    };

    /// <summary>
    /// ToDictionary throws on a duplicate key, so two ids that differ only in case would make the
    /// whole class fail to initialize. This relies on AllKeys being declared above it, since static
    /// initializers run in source order.
    /// </summary>
    public static IReadOnlyDictionary<string, KeyDefinition> ById { get; } = AllKeys.ToDictionary(k => k.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a (scan code, E0 prefix) pair to a key id, so one code sent both with and without the
    /// prefix can name two different keys.
    /// </summary>
    private static readonly Dictionary<(ushort, bool), string> _byScan = new();
    /// <summary>
    /// Virtual-key fallback, used only after every scan-based check has failed; it keeps the first
    /// listed key for each code.
    /// </summary>
    private static readonly Dictionary<int, string> _byFallbackVk = new();

    /// <summary>
    /// Runs after the static field initializers, so AllKeys and both empty maps already exist when
    /// it fills them.
    /// </summary>
    static KeyCatalog()
    {
        foreach (var k in AllKeys)
        {
            // Entries with a zero scan code stay out of the scan map, so a zero makeCode can only
            // reach a key through the later checks.
            if (k.ScanCode != 0)
            {
                _byScan[(k.ScanCode, k.IsE0)] = k.Id;
            }
            // The ContainsKey guard keeps the first entry for a shared virtual-key code. A later
            // entry with the same code is reachable only through the scan map or the explicit
            // checks in ResolveKeyId.
            if (k.VKey != 0 && !_byFallbackVk.ContainsKey(k.VKey))
            {
                _byFallbackVk[k.VKey] = k.Id;
            }
        }
    }

    /// <summary>
    /// Checks run from most to least specific, and the first hit returns. For example, makeCode
    /// 0x36 returns ShiftRight whatever the flags, and an unlisted makeCode with isE0 true and vKey
    /// 0x12 misses the scan map and returns AltRight. Callers must handle null.
    /// </summary>
    public static string? ResolveKeyId(ushort makeCode, bool isE0, bool isE1, ushort vKey)
    {
        // An E1 prefix or vKey 0x13 is answered as Pause before any scan lookup, so a scan code
        // shared with another key cannot misroute it. NumLock is pinned by its virtual-key code
        // the same way.
        if (isE1 || vKey == 0x13) return "Pause";
        if (vKey == 0x90) return "NumLock";
        // These media and PrintScreen codes are matched by virtual key alone, ignoring makeCode
        // and both prefix flags.
        switch (vKey)
        {
            case 173:
                return "MediaMute";
            case 174:
                return "MediaVolumeDown";
            case 175:
                return "MediaVolumeUp";
            case 183:
                return "MediaCalc";
            case 44:
                return "PrintScreen";
        }
        if (makeCode == 0x36) return "ShiftRight";
        // Shift is settled by scan code before the map lookup. An E0-prefixed 0x2A skips this
        // line; if the scan map has no entry for it and vKey is 0x10, it still ends as ShiftLeft
        // below.
        if (makeCode == 0x2A && !isE0) return "ShiftLeft";

        // Table lookup for every key not pinned above. The E0 flag is part of the lookup key, so
        // prefixed and plain codes resolve separately.
        if (_byScan.TryGetValue((makeCode, isE0), out var byScan))
        {
            return byScan;
        }

        // Reached only when the scan map has missed. Generic Shift, Ctrl, Alt and Enter virtual
        // keys are then split into left/right or main/numpad using the E0 flag alone.
        if (vKey == 0x10) return makeCode == 0x36 ? "ShiftRight" : "ShiftLeft";
        if (vKey == 0x11) return isE0 ? "ControlRight" : "ControlLeft";
        if (vKey == 0x12) return isE0 ? "AltRight" : "AltLeft";
        if (vKey == 0x0D) return isE0 ? "NumpadEnter" : "Enter";
        // Last resort by virtual-key code; for a shared code this yields the first matching entry
        // in AllKeys.
        if (_byFallbackVk.TryGetValue(vKey, out var byVk))
        {
            return byVk;
        }
        // Null means the input matches no catalog key.
        return null;
    }
}
