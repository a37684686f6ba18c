/*
 * user32 Raw Input declarations shared by RawInputListener and KeyboardHardwareDetector. On a
 * machine without user32 each call throws DllNotFoundException or EntryPointNotFoundException,
 * which the callers catch.
 */
using System;
using System.Runtime.InteropServices;

namespace FenroRio.Util
{
    internal static class NativeMethods
    {
        public const uint RIM_TYPEKEYBOARD = 1;
        public const uint RIDI_DEVICENAME = 0x20000007;
        public const uint RID_INPUT = 0x10000003;

        [StructLayout(LayoutKind.Sequential)]
        public struct RAWINPUTDEVICELIST
        {
            public IntPtr hDevice;
            public uint dwType;
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetRawInputDeviceList([Out] RAWINPUTDEVICELIST[]? pRawInputDeviceList, ref uint puiNumDevices, uint cbSize);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint GetRawInputDeviceInfo(IntPtr hDevice, uint uiCommand, IntPtr pData, ref uint pcbSize);

        /// <summary>
        /// The device interface path (\\?\HID#VID_xxxx&amp;PID_xxxx...) of a Raw Input device, or
        /// null when it cannot be read.
        /// </summary>
        public static string? GetDeviceName(IntPtr hDevice)
        {
            try
            {
                uint size = 0;
                GetRawInputDeviceInfo(hDevice, RIDI_DEVICENAME, IntPtr.Zero, ref size);
                if (size == 0) return null;
                IntPtr buf = Marshal.AllocHGlobal((int)size * 2);
                try
                {
                    if ((int)GetRawInputDeviceInfo(hDevice, RIDI_DEVICENAME, buf, ref size) <= 0) return null;
                    return Marshal.PtrToStringUni(buf);
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return null;
            }
        }
    }
}
