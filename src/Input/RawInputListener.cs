/*
 * Global keyboard capture through Windows Raw Input. A message-only window registers for keyboard
 * input with RIDEV_INPUTSINK, so key presses arrive while other programs have the focus. Each
 * WM_INPUT report is read with GetRawInputData and handed to ProcessKeyboard, which maps it to a
 * KeyCatalog id, drops auto-repeat unless RepeatSoundOnHold is set, raises MuteHotkeyPressed for
 * Ctrl+Alt+M and raises KeyDown or KeyUp. Without user32 (Mono) registration fails softly:
 * IsRegistered stays false and LastRegistrationError says why.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using FenroRio.Models;
using FenroRio.Util;

namespace FenroRio.Input
{
    public sealed class RawInputListener : IDisposable
    {
        const int WM_INPUT = 0x00FF;
        const uint RIDEV_INPUTSINK = 0x00000100;
        internal const ushort RI_KEY_BREAK = 1;
        internal const ushort RI_KEY_E0 = 2;
        internal const ushort RI_KEY_E1 = 4;

        [StructLayout(LayoutKind.Sequential)]
        struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public IntPtr hDevice;
            public IntPtr wParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct RAWKEYBOARD
        {
            public ushort MakeCode;
            public ushort Flags;
            public ushort Reserved;
            public ushort VKey;
            public uint Message;
            public uint ExtraInformation;
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);

        [DllImport("user32.dll", SetLastError = true)]
        static extern uint GetRawInputData(IntPtr hRawInput, uint command, IntPtr data, ref uint size, uint headerSize);

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        readonly MessageWindow? _window;
        /// <summary>Key ids currently held down, used to tell auto-repeat from a new press.</summary>
        readonly HashSet<string> _held = new(StringComparer.OrdinalIgnoreCase);
        IntPtr _lastDevice = IntPtr.Zero;

        public event Action<string>? KeyDown;
        public event Action<string>? KeyUp;
        public event Action? MuteHotkeyPressed;
        /// <summary>Raised when input starts coming from a different keyboard device.</summary>
        public event Action<IntPtr>? ActiveKeyboardDeviceChanged;

        /// <summary>When false, repeated down reports of a held key make no sound.</summary>
        public bool RepeatSoundOnHold { get; set; }
        public bool IsRegistered { get; }
        public string? LastRegistrationError { get; }

        public RawInputListener()
        {
            // Message-only windows and Raw Input exist only on Windows; elsewhere the listener
            // stays unregistered and only ProcessKeyboard is usable.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                LastRegistrationError = "Raw Input 仅在 Windows 上可用";
                return;
            }
            try
            {
                _window = new MessageWindow(this);
                var device = new RAWINPUTDEVICE
                {
                    usUsagePage = 0x01,
                    usUsage = 0x06,
                    dwFlags = RIDEV_INPUTSINK,
                    hwndTarget = _window.Handle
                };
                IsRegistered = RegisterRawInputDevices(new[] { device }, 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
                if (!IsRegistered) LastRegistrationError = "Win32 error " + Marshal.GetLastWin32Error();
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                LastRegistrationError = ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Turns one keyboard report into events. Returns the resolved key id, or null when the
        /// key is not in the catalog. Ctrl+Alt+M raises only MuteHotkeyPressed.
        /// </summary>
        internal string? ProcessKeyboard(ushort makeCode, ushort flags, ushort vKey, IntPtr device)
        {
            if (device != IntPtr.Zero && device != _lastDevice)
            {
                _lastDevice = device;
                ActiveKeyboardDeviceChanged?.Invoke(device);
            }

            string? keyId = KeyCatalog.ResolveKeyId(makeCode, (flags & RI_KEY_E0) != 0, (flags & RI_KEY_E1) != 0, vKey);
            if (keyId == null) return null;

            if ((flags & RI_KEY_BREAK) != 0)
            {
                _held.Remove(keyId);
                KeyUp?.Invoke(keyId);
                return keyId;
            }

            bool isRepeat = !_held.Add(keyId);
            if (keyId.Equals("KeyM", StringComparison.OrdinalIgnoreCase) && IsHeld("Control") && IsHeld("Alt"))
            {
                if (!isRepeat) MuteHotkeyPressed?.Invoke();
                return keyId;
            }
            if (isRepeat && !RepeatSoundOnHold) return keyId;
            KeyDown?.Invoke(keyId);
            return keyId;
        }

        bool IsHeld(string prefix) => _held.Contains(prefix + "Left") || _held.Contains(prefix + "Right");

        void OnRawInput(IntPtr hRawInput)
        {
            uint headerSize = (uint)Marshal.SizeOf<RAWINPUTHEADER>();
            uint size = 0;
            GetRawInputData(hRawInput, NativeMethods.RID_INPUT, IntPtr.Zero, ref size, headerSize);
            if (size == 0) return;
            IntPtr buf = Marshal.AllocHGlobal((int)size);
            try
            {
                if (GetRawInputData(hRawInput, NativeMethods.RID_INPUT, buf, ref size, headerSize) != size) return;
                var header = Marshal.PtrToStructure<RAWINPUTHEADER>(buf);
                if (header.dwType != NativeMethods.RIM_TYPEKEYBOARD) return;
                var kb = Marshal.PtrToStructure<RAWKEYBOARD>(buf + (int)headerSize);
                ProcessKeyboard(kb.MakeCode, kb.Flags, kb.VKey, header.hDevice);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        public static bool IsCurrentProcessElevated()
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// True when the foreground window belongs to a process this one cannot open for query,
        /// which is how an elevated window looks to an unelevated process; its keys are then hidden
        /// from Raw Input by UIPI.
        /// </summary>
        public static bool IsForegroundWindowHigherPrivilege()
        {
            try
            {
                IntPtr hwnd = GetForegroundWindow();
                if (hwnd == IntPtr.Zero) return false;
                GetWindowThreadProcessId(hwnd, out uint pid);
                if (pid == 0 || pid == (uint)System.Diagnostics.Process.GetCurrentProcess().Id) return false;
                using var process = System.Diagnostics.Process.GetProcessById((int)pid);
                _ = process.Handle;
                return false;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return true;
            }
            catch { return false; }
        }

        public void Dispose()
        {
            if (_window != null && _window.Handle != IntPtr.Zero) _window.DestroyHandle();
        }

        sealed class MessageWindow : NativeWindow
        {
            static readonly IntPtr HWND_MESSAGE = new(-3);
            readonly RawInputListener _owner;

            public MessageWindow(RawInputListener owner)
            {
                _owner = owner;
                CreateHandle(new CreateParams { Caption = "FenroRioRawInput", Parent = HWND_MESSAGE });
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_INPUT)
                {
                    try { _owner.OnRawInput(m.LParam); }
                    catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { }
                }
                base.WndProc(ref m);
            }
        }
    }
}
