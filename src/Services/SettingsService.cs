/*
 * Loads and saves AppSettings as settings.json in the data folder. A missing or unreadable file
 * gives the defaults. SetStartup records the "start with Windows" choice and mirrors it into the
 * current user's Run key; without a Windows registry that step fails softly and the choice is
 * still saved.
 */
using System.IO;
using FenroRio.Models;
using Newtonsoft.Json;

namespace FenroRio.Services
{
    public sealed class SettingsService
    {
        const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunValueName = "FenroRio";

        readonly string _settingsPath;

        public SettingsService(string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            _settingsPath = Path.Combine(dataDir, "settings.json");
            Current = Load();
        }

        public AppSettings Current { get; private set; }

        AppSettings Load()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(_settingsPath)) ?? new AppSettings();
                }
            }
            catch { }
            return new AppSettings();
        }

        public void Save()
        {
            File.WriteAllText(_settingsPath, JsonConvert.SerializeObject(Current, Formatting.Indented), System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Writes or removes the Run value that starts the program minimized at logon, then saves
        /// the settings, since callers skip Save when they pass startWithWindows.
        /// </summary>
        public void SetStartup(bool enabled)
        {
            Current.StartWithWindows = enabled;
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKeyPath);
                if (enabled)
                {
                    string exe = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "";
                    key?.SetValue(RunValueName, $"\"{exe}\" --minimized");
                }
                else
                {
                    key?.DeleteValue(RunValueName, false);
                }
            }
            catch { }
            Save();
        }
    }
}
