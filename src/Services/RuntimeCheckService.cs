/*
 * Detects what the program needs at run time: the .NET Framework release from the registry (or the
 * running runtime), the WebView2 Runtime version from the EdgeUpdate client keys, whether winget
 * can be found, and the default audio output device. It only reports; installing the WebView2
 * Runtime is offered by RuntimeInstallDialog.
 */
using System;
using System.IO;
using System.Linq;
using FenroRio.Audio;
using Microsoft.Win32;

namespace FenroRio.Services
{
    public sealed class RuntimeCheckReport
    {
        public string DotNetFrameworkVersion { get; set; } = "";
        public bool DotNetOk { get; set; }
        public string? WebView2Version { get; set; }
        public bool WebView2Ok { get; set; }
        public bool WingetAvailable { get; set; }
        public string? AudioDeviceName { get; set; }
        public bool AudioDeviceOk { get; set; }
    }

    public static class RuntimeCheckService
    {
        const string WebView2ClientKey = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        /// <summary>
        /// simulateMissingWebView2 reports the runtime as absent whatever is installed; the check
        /// never installs anything, so installIfMissing only keeps its callers' form.
        /// </summary>
        public static RuntimeCheckReport CheckAll(bool simulateMissingWebView2 = false, bool installIfMissing = false)
        {
            var report = new RuntimeCheckReport();
            report.DotNetFrameworkVersion = DetectDotNetVersion(out bool dotNetOk);
            report.DotNetOk = dotNetOk;
            report.WebView2Version = simulateMissingWebView2 ? null : DetectWebView2Version();
            report.WebView2Ok = !string.IsNullOrWhiteSpace(report.WebView2Version);
            report.WingetAvailable = IsWingetAvailable();
            var devices = PolyphonicMixerEngine.ListOutputDevices();
            var device = devices.FirstOrDefault(d => d.IsDefault) ?? devices.FirstOrDefault();
            report.AudioDeviceName = device?.Name;
            report.AudioDeviceOk = device != null;
            return report;
        }

        /// <summary>
        /// Reads "pv" under the machine-wide, 32-bit and per-user client keys; null when absent or
        /// "0.0.0.0", which the updater leaves behind after an uninstall.
        /// </summary>
        public static string? DetectWebView2Version()
        {
            foreach (var (hive, view) in new[]
            {
                (RegistryHive.LocalMachine, RegistryView.Registry32),
                (RegistryHive.LocalMachine, RegistryView.Registry64),
                (RegistryHive.CurrentUser, RegistryView.Default)
            })
            {
                try
                {
                    using var root = RegistryKey.OpenBaseKey(hive, view);
                    using var key = root.OpenSubKey(WebView2ClientKey);
                    string? pv = key?.GetValue("pv") as string;
                    if (!string.IsNullOrWhiteSpace(pv) && pv != "0.0.0.0") return pv;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Release 528040 or later is .NET Framework 4.8; without the registry value the running
        /// runtime's version is reported and accepted when it is 4.0 or later.
        /// </summary>
        static string DetectDotNetVersion(out bool ok)
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
                if (key?.GetValue("Release") is int release)
                {
                    ok = release >= 528040;
                    return (key.GetValue("Version") as string ?? "4.x") + $" (Release {release})";
                }
            }
            catch { }
            ok = Environment.Version.Major >= 4;
            return Environment.Version.ToString();
        }

        static bool IsWingetAvailable()
        {
            var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).ToList();
            dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps"));
            foreach (string dir in dirs.Where(d => !string.IsNullOrWhiteSpace(d)))
            {
                try
                {
                    if (File.Exists(Path.Combine(dir.Trim(), "winget.exe"))) return true;
                }
                catch { }
            }
            return false;
        }
    }
}
