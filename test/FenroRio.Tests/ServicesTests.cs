/*
 * Settings persistence, ZIP package classification, sound references kept inside their folders and
 * an unreadable progress file kept aside.
 */
using System;
using System.IO;
using System.IO.Compression;
using FenroRio.Services;
using Xunit;

namespace FenroRio.Tests;

/// <summary>
/// xUnit calls Dispose after each test, and each instance gets its own GUID-named temp folder, so
/// tests never see each other's files.
/// </summary>
public sealed class ServicesTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "fenrorio_tests_" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Some tests never create the folder, so its existence is checked before deleting.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void Settings_SaveThenReloadKeepsValues()
    {
        var settings = new SettingsService(_dir);
        settings.Current.Enabled = false;
        settings.Current.MasterGainDb = -7.5f;
        settings.Current.KeyboardLayout = "87";
        settings.Current.ActivePresetId = "custom-abc";
        settings.Save();

        // A second service on the same folder reads settings.json back, which proves Save wrote
        // every changed field.
        var reloaded = new SettingsService(_dir).Current;
        Assert.False(reloaded.Enabled);
        Assert.Equal(-7.5f, reloaded.MasterGainDb);
        Assert.Equal("87", reloaded.KeyboardLayout);
        Assert.Equal("custom-abc", reloaded.ActivePresetId);
    }

    [Fact]
    public void Settings_CorruptFileFallsBackToDefaults()
    {
        Directory.CreateDirectory(_dir);
        // Invalid JSON is not fatal: the service falls back to defaults, with Enabled true and the
        // builtin-mix-classic4 preset.
        File.WriteAllText(Path.Combine(_dir, "settings.json"), "{ not json");
        var current = new SettingsService(_dir).Current;
        Assert.True(current.Enabled);
        Assert.Equal("builtin-mix-classic4", current.ActivePresetId);
    }

    /// <summary>
    /// Touch creates the file and its parent folders and returns the combined path, which the
    /// asserts compare with what ResolveFilePath returns.
    /// </summary>
    private string Touch(params string[] parts)
    {
        string path = Path.Combine(_dir, Path.Combine(parts));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        return path;
    }

    [Fact]
    public void SoundRefs_ResolveOnlyInsideTheirOwnFolder()
    {
        var sounds = new SoundLibraryService(_dir, Path.Combine(_dir, "switches"));
        string presetDir = Path.Combine(_dir, "presets", "p1");
        Assert.Equal(Touch("presets", "p1", "a.wav"), sounds.ResolveFilePath("a.wav", presetDir));
        Touch("presets", "p1-old", "a.wav");
        // p1-old starts with the same letters as p1, so this checks that containment follows
        // folder boundaries rather than a string prefix.
        Assert.Null(sounds.ResolveFilePath("../p1-old/a.wav", presetDir));

        // A switch: reference maps to switches/<name>/sounds and needs no preset folder.
        Assert.Equal(Touch("switches", "mine", "sounds", "a.wav"), sounds.ResolveFilePath("switch:mine/a.wav", null!));
        Touch("switches_old", "a.wav");
        Touch("switches", "other", "sounds", "b.wav");
        // Climbing out of switches into switches_old, another folder with the same leading
        // letters, gives null.
        Assert.Null(sounds.ResolveFilePath("switch:mine/../../../switches_old/a.wav", null!));
        // Reaching another switch's sounds folder is refused too: a reference stays inside its own
        // switch.
        Assert.Null(sounds.ResolveFilePath("switch:mine/../../other/sounds/b.wav", null!));

        Touch("Assets", "Sounds2", "a.wav");
        // A builtin: reference that climbs into the neighbouring Assets/Sounds2 folder also
        // resolves to null.
        Assert.Null(sounds.ResolveFilePath("builtin:../Sounds2/a.wav", null!));
    }

    [Fact]
    public void Progress_UnreadableFileIsKeptBeforeItIsReplaced()
    {
        Directory.CreateDirectory(_dir);
        // Truncated JSON, as a write cut off partway would leave it.
        string partial = "{\"totalTypedKeystrokes\": 5000, \"earnedUnlockCredits\": 3, \"avail";
        File.WriteAllText(Path.Combine(_dir, "progress.json"), partial);
        // The constructor alone copies the unreadable file byte for byte to progress.json.bak and
        // then writes a fresh file with counts reset to zero.
        new UnlockProgressService(_dir);
        Assert.Equal(partial, File.ReadAllText(Path.Combine(_dir, "progress.json.bak")));
        Assert.Contains("\"totalTypedKeystrokes\": 0", File.ReadAllText(Path.Combine(_dir, "progress.json")));
    }

    /// <summary>
    /// Every entry holds "{}", so only the entry names differ between the packages.
    /// </summary>
    private string Zip(string name, params string[] entries)
    {
        Directory.CreateDirectory(_dir);
        string path = Path.Combine(_dir, name);
        // The using declaration disposes the archive before the caller gets the path, so the ZIP
        // is complete on disk when it is read.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (string entry in entries)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            writer.Write("{}");
        }
        return path;
    }

    [Fact]
    public void DetectZipPackageKind_PresetSwitchAndUnknown()
    {
        Assert.Equal(ZipPackageKind.Preset, PresetService.DetectZipPackageKind(Zip("p.zip", "preset.json", "sounds/a.wav")));
        // A switch.json inside a subfolder still marks the package as a switch.
        Assert.Equal(ZipPackageKind.Switch, PresetService.DetectZipPackageKind(Zip("s.zip", "pack/switch.json")));
        // A root preset.json takes precedence over a nested switch.json, so the package is
        // classified as a preset.
        Assert.Equal(ZipPackageKind.Preset, PresetService.DetectZipPackageKind(Zip("both.zip", "switches/x/switch.json", "preset.json")));
        Assert.Equal(ZipPackageKind.Unknown, PresetService.DetectZipPackageKind(Zip("u.zip", "readme.txt")));
        File.WriteAllText(Path.Combine(_dir, "bad.zip"), "not a zip");
        // A file that is not a ZIP gives Unknown rather than an exception.
        Assert.Equal(ZipPackageKind.Unknown, PresetService.DetectZipPackageKind(Path.Combine(_dir, "bad.zip")));
    }
}
