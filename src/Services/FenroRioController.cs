/*
 * Connects physical keyboard input, the preset model, unlock progress and the audio mixer. The
 * constructor resolves the data folder, builds the services, normalises stored settings, picks an
 * unlocked starting preset and wires input events to HandleKeyEvent. Each key event goes through
 * TriggerPresetKeyCore, which applies mute flags, picks a per-key or global sound reference,
 * optionally picks a variant and adds jitter, then hands a clip to PolyphonicMixerEngine. Editing
 * methods change the working preset in _activePreset, set HasUnsavedChanges, preload clips and
 * raise StateChanged; SaveActivePreset or RevertActivePreset reconcile it with PresetService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FenroRio.Audio;
using FenroRio.Compat;
using FenroRio.Input;
using FenroRio.Models;

namespace FenroRio.Services
{
    /// <summary>
    /// Owns the input listener and audio engine and releases them in Dispose, after flushing unlock
    /// progress.
    /// </summary>
    public sealed class FenroRioController : IDisposable
    {
        /// <summary>
        /// Compared case-insensitively; NormalizeUiSkin maps anything outside this set to "cloud",
        /// and IsDarkUiSkin treats "geek-dark" and "ocean-night" as dark.
        /// </summary>
        public static readonly HashSet<string> ValidUiSkins = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "cloud",
                "sakura",
                "matcha",
                "macaron",
                "lavender",
                "studio-light",
                "geek-dark",
                "ocean-night"
            };

        /// <summary>
        /// NormalizeKeyboardSkin maps null, blank or any name outside this set to "frosted-light".
        /// </summary>
        public static readonly HashSet<string> ValidKeyboardSkins = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "frosted-light",
                "frosted-dark",
                "crystal-clear",
                "retro-cream",
                "obsidian-glow"
            };

        /// <summary>
        /// Shared by key playback and switch audition, which can run on different threads;
        /// System.Random is not thread-safe, so each use here is wrapped in a lock on _rngLock.
        /// </summary>
        readonly System.Random _rng = new System.Random();
        readonly object _rngLock = new object();
        /// <summary>
        /// Last chosen variant number (1 to 3), shared by key playback and switch audition; -1
        /// means none yet, so the first pick is never remapped.
        /// </summary>
        int _lastVariantIdx = -1;

        public FenroRioController()
        {
            // The base directory roots the sound library, while settings, progress, switches and
            // presets live in the resolved data directory.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string dataDir = ResolveDataDir(baseDir);

            // Settings must exist first because later steps read Settings.Current for the device
            // id, the hold-repeat flag and the active preset id.
            Settings = new SettingsService(dataDir);
            // 迁移/校正旧版配色项，确保 Theme 与新版换肤 UiSkin 保持一致
            Settings.Current.UiSkin = NormalizeUiSkin(Settings.Current.UiSkin);
            Settings.Current.KeyboardSkin = NormalizeKeyboardSkin(Settings.Current.KeyboardSkin);
            // Theme is derived from the normalised skin, e.g. a stored " Ocean-Night " is trimmed,
            // accepted case-insensitively, saved as "ocean-night" and yields Theme "dark".
            Settings.Current.Theme = IsDarkUiSkin(Settings.Current.UiSkin) ? "dark" : "light";
            Settings.Current.KeyboardLayout = KeyboardHardwareDetector.NormalizeLayoutSetting(Settings.Current.KeyboardLayout);
            Progress = new UnlockProgressService(dataDir);
            // SoundLibrary is built before Switches and Presets because both receive it in their
            // constructors.
            SoundLibrary = new SoundLibraryService(baseDir);
            Switches = new SwitchLibraryService(dataDir, SoundLibrary);
            Presets = new PresetService(dataDir, SoundLibrary);
            // An empty AudioDeviceId is the value SetAudioDevice stores for the system default
            // output.
            AudioEngine = new PolyphonicMixerEngine(true, Settings.Current.AudioDeviceId);
            InputListener = new RawInputListener
            {
                RepeatSoundOnHold = Settings.Current.RepeatSoundOnHold
            };

            // 硬件识别键盘型号
            DetectedKeyboard = KeyboardHardwareDetector.DetectPrimaryKeyboard();

            // A saved id that points at a locked built-in preset is replaced by the built-in
            // "builtin-mix-classic4".
            PresetConfig startPreset = Presets.GetPreset(Settings.Current.ActivePresetId);
            if (!IsPresetUnlocked(startPreset))
            {
                startPreset = Presets.GetPreset("builtin-mix-classic4");
            }
            // The working preset comes from Clone with the source's IsBuiltIn value passed in, so
            // EnsureEditable keeps refusing edits to built-in presets.
            _activePreset = startPreset.Clone(null, null, startPreset.IsBuiltIn);
            _activePresetDir = Presets.GetPresetDir(_activePreset.Id);
            HasUnsavedChanges = false;
            // The fallback id is only recorded in memory here; it reaches disk at the next
            // Settings.Save from any setter.
            Settings.Current.ActivePresetId = _activePreset.Id;
            SoundLibrary.PreloadPreset(_activePreset, _activePresetDir);

            // Physical events pass fromPhysical true, so they obey the Enabled switch and earn
            // credits; the mute hotkey flips Enabled through SetEnabled, which saves and calls
            // StopAll when disabling.
            InputListener.KeyDown += keyId => HandleKeyEvent(keyId, isDown: true, fromPhysical: true);
            InputListener.KeyUp += keyId => HandleKeyEvent(keyId, isDown: false, fromPhysical: true);
            InputListener.MuteHotkeyPressed += () => SetEnabled(!Settings.Current.Enabled);
            InputListener.ActiveKeyboardDeviceChanged += OnActiveKeyboardDeviceChanged;
        }

        /// <summary>
        /// Inspection runs on a thread-pool task, so the input callback does not wait for it, and
        /// StateChanged is raised from that background thread. A null result keeps the previous
        /// info; otherwise StateChanged fires only when device name or detected layout differs,
        /// compared case-insensitively.
        /// </summary>
        void OnActiveKeyboardDeviceChanged(IntPtr hDevice)
        {
            System.Threading.Tasks.Task.Run(delegate
            {
                var info = KeyboardHardwareDetector.InspectActiveDevice(hDevice);
                if (info == null)
                {
                    return;
                }

                bool changed = !string.Equals(info.DeviceName, DetectedKeyboard.DeviceName, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(info.DetectedLayout, DetectedKeyboard.DetectedLayout, StringComparison.OrdinalIgnoreCase);

                if (changed)
                {
                    DetectedKeyboard = info;
                    StateChanged?.Invoke();
                }
            });
        }

        /// <summary>
        /// 重新扫描系统当前活跃的键盘硬件并刷新 UI 状态。
        /// </summary>
        public DetectedKeyboardInfo RescanHardwareKeyboard()
        {
            // Unlike the device-change path, this runs on the caller's thread and raises
            // StateChanged even when nothing changed.
            DetectedKeyboard = KeyboardHardwareDetector.DetectPrimaryKeyboard();
            StateChanged?.Invoke();
            return DetectedKeyboard;
        }

        /// <summary>
        /// A "Data" folder beside the executable takes priority; otherwise a FenroRio folder under
        /// local application data is used, and CreateDirectory does nothing if it already exists.
        /// </summary>
        static string ResolveDataDir(string baseDir)
        {
            string localDir = Path.Combine(baseDir, "Data");
            if (Directory.Exists(localDir))
            {
                return localDir;
            }

            string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroRio");
            Directory.CreateDirectory(appDataDir);
            return appDataDir;
        }

        public SettingsService Settings { get; }
        public UnlockProgressService Progress { get; }
        public SoundLibraryService SoundLibrary { get; }
        public SwitchLibraryService Switches { get; }
        public PresetService Presets { get; }

        /// <summary>
        /// 程序是否以管理员权限运行。
        /// </summary>
        public bool IsElevated { get; } = RawInputListener.IsCurrentProcessElevated();
        public PolyphonicMixerEngine AudioEngine { get; }
        public RawInputListener InputListener { get; }

        /// <summary>
        /// StateChanged carries no payload, so listeners re-read controller properties;
        /// PhysicalKeyEvent reports key id and down/up for physical events only; ProgressUpdated
        /// passes a snapshot and the credits returned by RecordRealTypedKey.
        /// </summary>
        public event Action StateChanged;
        public event Action<string, bool> PhysicalKeyEvent;
        public event Action<ProgressSnapshot, int> ProgressUpdated;

        /// <summary>
        /// The preset and its directory are always replaced together; the directory resolves the
        /// preset's own sound references during playback and preloading.
        /// </summary>
        PresetConfig _activePreset;
        string _activePresetDir;

        public PresetConfig ActivePreset => _activePreset;
        public string ActivePresetDir => _activePresetDir;
        /// <summary>
        /// Set by each edit method and cleared whenever the working preset is replaced by switch,
        /// save, revert or clone.
        /// </summary>
        public bool HasUnsavedChanges { get; private set; }

        /// <summary>
        /// 当前硬件识别到的键盘信息
        /// </summary>
        public DetectedKeyboardInfo DetectedKeyboard { get; private set; }

        // ---------------------------------------------------------------
        // 皮肤列表（新版展示皮肤 + 保留旧版主题名称，确保配置文件向前兼容）
        // ---------------------------------------------------------------
        // 展示皮肤
        public static bool IsDarkUiSkin(string uiSkin) => string.Equals(uiSkin, "geek-dark", StringComparison.OrdinalIgnoreCase) || string.Equals(uiSkin, "ocean-night", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Trims before checking, e.g. null gives "cloud", " Sakura " gives "sakura", and "neon"
        /// gives "cloud".
        /// </summary>
        public static string NormalizeUiSkin(string uiSkin) => string.IsNullOrWhiteSpace(uiSkin) || !ValidUiSkins.Contains(uiSkin.Trim()) ? "cloud" : uiSkin.Trim().ToLowerInvariant();

        // 键盘皮肤
        public static string NormalizeKeyboardSkin(string kbSkin) => string.IsNullOrWhiteSpace(kbSkin) || !ValidKeyboardSkins.Contains(kbSkin.Trim()) ? "frosted-light" : kbSkin.Trim().ToLowerInvariant();
    

        /// <summary>
        /// Non-physical calls always play, whatever Enabled is; physical calls play only while
        /// enabled. Only a physical key-down while enabled earns one credit. PhysicalKeyEvent fires
        /// for each physical event even when disabled, e.g. a physical down while disabled plays
        /// nothing, earns nothing, but still raises PhysicalKeyEvent(id, true).
        /// </summary>
        public void HandleKeyEvent(string keyId, bool isDown, bool fromPhysical)
        {
            if (!fromPhysical || Settings.Current.Enabled)
            {
                TriggerKeySound(keyId, isDown);
            }

            if (fromPhysical)
            {
                if (isDown && Settings.Current.Enabled)
                {
                    // 每一次真实物理打字按键都直接累加 +1 个“我的敲击次数”（真实敲击奖励）。
                    int gained = Progress.RecordRealTypedKey(1);
                    ProgressUpdated?.Invoke(Progress.GetSnapshot(), gained);
                }
                PhysicalKeyEvent?.Invoke(keyId, isDown);
            }
        }

        /// <summary>
        /// ignoreMute bypasses the key-up switch and the per-key and per-phase mute flags, but not
        /// Enabled, which only HandleKeyEvent checks.
        /// </summary>
        public void TriggerKeySound(string keyId, bool isDown, bool ignoreMute = false)
        {
            TriggerPresetKeyCore(_activePreset, _activePresetDir, keyId, isDown, ignoreMute);
        }

        /// <summary>
        /// 按指定方案 id 试听（未选中方案时也可试听）。
        /// </summary>
        public void AuditionPresetKey(string presetId, string keyId, bool isDown)
        {
            // A blank id or the active id plays the working preset, including unsaved edits; any
            // other id plays the stored preset, and an unknown id plays nothing. Mute flags apply
            // in both cases.
            if (string.IsNullOrWhiteSpace(presetId) || presetId.Equals(_activePreset.Id, StringComparison.OrdinalIgnoreCase))
            {
                TriggerPresetKeyCore(_activePreset, _activePresetDir, keyId, isDown, false);
                return;
            }

            if (!Presets.TryGetPreset(presetId, out PresetConfig preset))
            {
                return;
            }

            string dir = Presets.GetPresetDir(preset.Id);
            TriggerPresetKeyCore(preset, dir, keyId, isDown, false);
        }

        /// <summary>
        /// Checks run in order: key-up is dropped unless the preset enables it, then key mute, then
        /// phase mute; the phase's own sound wins over the global default for that phase, then come
        /// variant choice, clip lookup, pitch and gain sums, jitter and pan. Any missing piece ends
        /// playback silently.
        /// </summary>
        void TriggerPresetKeyCore(PresetConfig preset, string presetDir, string keyId, bool isDown, bool ignoreMute)
        {
            var globalSettings = preset.Global;
            if (!isDown && !globalSettings.EnableKeyUp && !ignoreMute)
            {
                return;
            }

            KeySoundOverride keyCfg;
            // Keys without an entry leave keyCfg null, so the null-conditional reads below fall
            // back to global sounds and zero offsets.
            preset.Keys.TryGetValue(keyId, out keyCfg);
            if (!ignoreMute && keyCfg != null && keyCfg.Muted)
            {
                return;
            }

            var phaseCfg = isDown ? keyCfg?.Down : keyCfg?.Up;
            if (!ignoreMute && phaseCfg != null && phaseCfg.Muted)
            {
                return;
            }

            // A blank phase sound falls through to the global default, e.g. a key with only a Down
            // pitch override still plays DefaultDownSound with that pitch.
            string soundRef = !string.IsNullOrWhiteSpace(phaseCfg?.Sound)
                ? phaseCfg.Sound
                : (isDown ? globalSettings.DefaultDownSound : globalSettings.DefaultUpSound);
            if (string.IsNullOrWhiteSpace(soundRef))
            {
                return;
            }

            // 敲击音变体随机化（仅对内置素材生效）
            // 当轴音开启 Humanize（拟真化）且引用的是内置 _1.wav 素材时，直接生成随机变体文件名，不枚举目录。
            string resolvedSoundRef = soundRef;
            // Only "_1.wav" built-in references are varied: the last six characters are replaced,
            // e.g. v = 3 turns "…_1.wav" into "…_3.wav". v = 1, or a variant that SoundExists
            // rejects, keeps the original.
            if (globalSettings.Humanize && resolvedSoundRef.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase) &&
                resolvedSoundRef.EndsWith("_1.wav", StringComparison.OrdinalIgnoreCase))
            {
                // 同步获取随机变体
                int v;
                lock (_rngLock)
                {
                    // 在 1~3 号变体中随机选择，并避免与上一次相同
                    v = _rng.Next(1, 4);
                    if (v == _lastVariantIdx)
                    {
                        // (v % 3) + 1 moves a repeat to the next number cyclically, 1→2, 2→3, 3→1,
                        // so two picks in a row always differ.
                        v = (v % 3) + 1;
                    }
                    // Stored even if the variant file is missing, so the next pick avoids the
                    // chosen number, not the one actually played.
                    _lastVariantIdx = v;
                }

                if (v > 1)
                {
                    string variantRef = resolvedSoundRef.Substring(0, resolvedSoundRef.Length - 6) + $"_{v}.wav";
                    if (SoundLibrary.SoundExists(variantRef, presetDir))
                    {
                        resolvedSoundRef = variantRef;
                    }
                }
            }

            var clip = SoundLibrary.GetClip(resolvedSoundRef, presetDir);
            if (clip == null)
            {
                return;
            }

            // 常规同步逻辑：伪随机类人化差异（变速、变音量、左右声道 Pan 散开）
            double pitchSemitone = globalSettings.PitchKey + (phaseCfg?.PitchKey ?? 0f);
            float gainDb = Settings.Current.MasterGainDb + globalSettings.GainDb + (phaseCfg?.GainDb ?? 0f);

            if (globalSettings.Humanize)
            {
                double jitter;
                float gainJitter;
                lock (_rngLock)
                {
                    // NextDouble in [0, 1) is mapped to [-1, 1) and scaled, so each stroke shifts
                    // pitch by less than 0.16 semitone and gain by less than 0.55 dB either way.
                    jitter = (_rng.NextDouble() * 2.0 - 1.0) * 0.16;
                    gainJitter = (float)((_rng.NextDouble() * 2.0 - 1.0) * 0.55);
                }
                pitchSemitone += jitter;
                gainDb += gainJitter;
            }

            float pan = 0f;

            // Pan comes from the key catalogue only when StereoSpread is on; keys missing from
            // KeyCatalog stay centred at 0.
            if (globalSettings.StereoSpread && KeyCatalog.ById.TryGetValue(keyId, out var keyDef))
            {
                pan = keyDef.Pan;
            }

            AudioEngine.Trigger(clip, pitchSemitone, gainDb, pan);
        }

        /// <summary>
        /// Plays down, then up 68 ms later, both honouring mutes and the key-up switch; as async
        /// void it returns at the await, so quick repeated calls overlap.
        /// </summary>
        public async void AuditionCombined(string keyId)
        {
            TriggerKeySound(keyId, isDown: true, ignoreMute: false);
            await System.Threading.Tasks.Task.Delay(68);
            TriggerKeySound(keyId, isDown: false, ignoreMute: false);
        }

        /// <summary>
        /// A call with the current value returns early without saving or raising StateChanged;
        /// disabling also calls StopAll on sounds already playing.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            if (Settings.Current.Enabled == enabled)
            {
                return;
            }

            Settings.Current.Enabled = enabled;
            Settings.Save();
            if (!enabled)
            {
                AudioEngine.StopAll();
            }
            StateChanged?.Invoke();
        }

        public void SetMasterGainDb(float gainDb)
        {
            // Clamped to -24..12 dB before saving, e.g. 20 becomes 12.
            Settings.Current.MasterGainDb = CompatUtil.Clamp(gainDb, -24f, 12f);
            Settings.Save();
            StateChanged?.Invoke();
        }

        // --------------------------------------------------------------------
        // 解锁与扣费核心逻辑
        public bool IsPresetUnlocked(PresetConfig preset)
        {
            if (!preset.IsBuiltIn)
            {
                return true;
            }

            var required = PresetService.ExtractRequiredBuiltInPacks(preset);
            return Progress.AreAllPacksUnlocked(required);
        }

        public bool IsPresetUnlocked(string presetId)
        {
            // Unknown ids count as locked.
            if (!Presets.TryGetPreset(presetId, out var preset))
            {
                return false;
            }
            return IsPresetUnlocked(preset);
        }

        // --------------------------------------------------------------------
        // 音频输出设备切换

        /// <summary>
        /// 切换音频输出设备，并让音频引擎重新启动到新设备。
        /// </summary>
        /// <param name="deviceId">WASAPI 设备驱动 id；传入 null 或为空则代表恢复系统默认音频输出。</param>
        public void SetAudioDevice(string deviceId)
        {
            // Null, blank or "default" in any case become an empty string, which is both saved and
            // passed to the engine; other ids are trimmed. Settings are saved before the engine
            // restarts.
            string normalized = string.IsNullOrWhiteSpace(deviceId) || string.Equals(deviceId, "default", StringComparison.OrdinalIgnoreCase)
                ? ""
                : deviceId.Trim();

            Settings.Current.AudioDeviceId = normalized;
            Settings.Save();

            // 强制让底层引擎平滑重载为新设备
            AudioEngine.StartAudioDevice(normalized);
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Pays for the required packs through Progress.TryUnlockPacks and switches only on
        /// success; for an unknown id the outputs are set here with zero spent, otherwise
        /// TryUnlockPacks supplies them.
        /// </summary>
        public bool TryUnlockPresetAndSwitch(string presetId, out int spentCredits, out List<string> newlyUnlocked, out string error)
        {
            if (!Presets.TryGetPreset(presetId, out var preset))
            {
                spentCredits = 0;
                newlyUnlocked = new List<string>();
                error = "未找到指定的预设方案。";
                return false;
            }

            var required = PresetService.ExtractRequiredBuiltInPacks(preset);
            bool success = Progress.TryUnlockPacks(required, out spentCredits, out newlyUnlocked, out error);
            if (success)
            {
                SwitchPreset(preset.Id);
            }
            return success;
        }

        public bool TryUnlockSinglePack(string packId, out int spentCredits, out string error)
        {
            // The list of newly unlocked packs is discarded, and StateChanged fires only on
            // success.
            bool success = Progress.TryUnlockPacks(new[] { packId }, out spentCredits, out _, out error);
            if (success)
            {
                StateChanged?.Invoke();
            }
            return success;
        }

        /// <summary>
        /// Called first by each method that edits or saves the working preset; both the flag and
        /// the id are checked, so a built-in id stays read-only even if its IsBuiltIn flag is
        /// false.
        /// </summary>
        void EnsureEditable()
        {
            if (_activePreset.IsBuiltIn || Presets.IsBuiltInId(_activePreset.Id))
            {
                throw new InvalidOperationException("内置方案不可直接修改，请先另存为新方案。");
            }
        }

        public void SwitchPreset(string presetId)
        {
            // The unlock check runs before any state changes, so a locked preset throws and leaves
            // the current preset active. Unlike the constructor, the new id is saved immediately.
            var preset = Presets.GetPreset(presetId);
            if (!IsPresetUnlocked(preset))
            {
                throw new InvalidOperationException($"预设「{preset.Name}」包含尚未解锁的轴体，请先在预设方案库中消耗敲击次数解锁。");
            }

            _activePreset = preset.Clone(null, null, preset.IsBuiltIn);
            _activePresetDir = Presets.GetPresetDir(preset.Id);
            HasUnsavedChanges = false;
            Settings.Current.ActivePresetId = preset.Id;
            Settings.Save();
            SoundLibrary.PreloadPreset(_activePreset, _activePresetDir);
            StateChanged?.Invoke();
        }

        /// <summary>
        /// After saving, the working preset becomes a new Clone of what GetPreset returns for the
        /// same id, with the built-in flag false; the directory stays because the id does not
        /// change.
        /// </summary>
        public void SaveActivePreset()
        {
            EnsureEditable();
            Presets.SavePreset(_activePreset);
            var saved = Presets.GetPreset(_activePreset.Id);
            _activePreset = saved.Clone(null, null, false);
            HasUnsavedChanges = false;
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Drops edits by cloning the stored preset with the same id and reloading its clips; it
        /// has no EnsureEditable guard, so built-in presets can be reverted too.
        /// </summary>
        public void RevertActivePreset()
        {
            var preset = Presets.GetPreset(_activePreset.Id);
            _activePreset = preset.Clone(null, null, preset.IsBuiltIn);
            _activePresetDir = Presets.GetPresetDir(preset.Id);
            HasUnsavedChanges = false;
            SoundLibrary.PreloadPreset(_activePreset, _activePresetDir);
            StateChanged?.Invoke();
        }

        /// <summary>
        /// With useActiveWorkingCopy the new preset is built from the working preset, including
        /// unsaved edits, and its directory; otherwise from basePresetId. Either way the new preset
        /// becomes active, its id is saved and unsaved changes are cleared.
        /// </summary>
        public PresetConfig CloneToCustomPreset(string name, string basePresetId = null, bool useActiveWorkingCopy = false)
        {
            PresetConfig cloned;
            if (useActiveWorkingCopy)
            {
                cloned = Presets.CreateNewPresetFromWorkingCopy(name, _activePreset, _activePresetDir);
            }
            else
            {
                // A blank or unknown id skips the unlock check and is passed to CreateNewPreset as
                // given.
                if (!string.IsNullOrWhiteSpace(basePresetId) && Presets.TryGetPreset(basePresetId, out var basePreset) && !IsPresetUnlocked(basePreset))
                {
                    throw new InvalidOperationException($"基础方案「{basePreset.Name}」尚未解锁，请先解锁后再复制。");
                }
                cloned = Presets.CreateNewPreset(name, basePresetId);
            }

            _activePreset = cloned.Clone(null, null, false);
            _activePresetDir = Presets.GetPresetDir(cloned.Id);
            HasUnsavedChanges = false;
            Settings.Current.ActivePresetId = cloned.Id;
            Settings.Save();
            SoundLibrary.PreloadPreset(_activePreset, _activePresetDir);
            StateChanged?.Invoke();
            return cloned;
        }

        /// <summary>
        /// A blank name keeps the current name; a null description keeps it, while an empty string
        /// clears it. Changes stay in the working copy until SaveActivePreset.
        /// </summary>
        public void UpdateActivePresetMeta(string name, string description)
        {
            EnsureEditable();
            if (!string.IsNullOrWhiteSpace(name))
            {
                _activePreset.Name = name.Trim();
            }
            if (description != null)
            {
                _activePreset.Description = description.Trim();
            }
            HasUnsavedChanges = true;
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Each null argument leaves its field unchanged. Both sound references are unlock-checked
        /// before any field is written, so a rejected call changes nothing. clearUpSound true wins
        /// over defaultUpSound. resetAllKeySounds clears per-key sound references but keeps their
        /// pitch, gain and mute values.
        /// </summary>
        public void UpdateGlobalSettings(
            float? pitchKey = null,
            float? gainDb = null,
            string defaultDownSound = null,
            string defaultUpSound = null,
            bool? clearUpSound = null,
            bool? enableKeyUp = null,
            bool? humanize = null,
            bool? stereoSpread = null,
            bool resetAllKeySounds = false)
        {
            EnsureEditable();
            var g = _activePreset.Global;
            
            if (defaultDownSound != null && !Progress.IsSoundRefUnlocked(defaultDownSound))
            {
                throw new InvalidOperationException("所选按下音色所属轴体尚未解锁，请先打字解锁后再使用。");
            }
            if (defaultUpSound != null && !Progress.IsSoundRefUnlocked(defaultUpSound))
            {
                throw new InvalidOperationException("所选抬起音色所属轴体尚未解锁，请先打字解锁后再使用。");
            }
            
            if (pitchKey.HasValue)
            {
                // Pitch is clamped to ±12 semitones and gain to -24..12 dB, the same ranges used
                // for per-key overrides.
                g.PitchKey = CompatUtil.Clamp(pitchKey.Value, -12f, 12f);
            }
            if (gainDb.HasValue)
            {
                g.GainDb = CompatUtil.Clamp(gainDb.Value, -24f, 12f);
            }
            if (defaultDownSound != null)
            {
                g.DefaultDownSound = defaultDownSound;
            }
            if (clearUpSound == true)
            {
                g.DefaultUpSound = null;
            }
            else if (defaultUpSound != null)
            {
                g.DefaultUpSound = defaultUpSound;
            }
            if (enableKeyUp.HasValue)
            {
                g.EnableKeyUp = enableKeyUp.Value;
            }
            if (humanize.HasValue)
            {
                g.Humanize = humanize.Value;
            }
            if (stereoSpread.HasValue)
            {
                g.StereoSpread = stereoSpread.Value;
            }
            if (resetAllKeySounds)
            {
                foreach (var keyCfg in _activePreset.Keys.Values)
                {
                    keyCfg.Down.Sound = null;
                    keyCfg.Up.Sound = null;
                }
            }
            HasUnsavedChanges = true;
            // Clips are preloaded again because default sounds may have changed.
            SoundLibrary.PreloadPreset(_activePreset, _activePresetDir);
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Plays a switch pack's sound for a key role, outside any preset: the variant is picked
        /// for any built-in "_1.wav" reference without needing Humanize, clips resolve with a null
        /// preset directory, and no pitch, jitter or pan is applied.
        /// </summary>
        public void AuditionSwitchRole(string switchId, string role, bool isDown)
        {
            if (!Switches.TryGetSwitch(switchId, out var sw))
            {
                return;
            }
            string soundRef = SwitchLibraryService.ResolveSoundForRole(sw, role, isDown);
            if (string.IsNullOrWhiteSpace(soundRef))
            {
                return;
            }

            // 轴体试听变体随机化（仅对内置素材生效）
            string resolvedSoundRef = soundRef;
            if (resolvedSoundRef.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase) &&
                resolvedSoundRef.EndsWith("_1.wav", StringComparison.OrdinalIgnoreCase))
            {
                // 同步获取随机变体
                int v;
                lock (_rngLock)
                {
                    // 在 1~3 号变体中随机选择，并避免与上一次相同
                    v = _rng.Next(1, 4);
                    if (v == _lastVariantIdx)
                    {
                        v = (v % 3) + 1;
                    }
                    _lastVariantIdx = v;
                }

                if (v > 1)
                {
                    string variantRef = resolvedSoundRef.Substring(0, resolvedSoundRef.Length - 6) + $"_{v}.wav";
                    if (SoundLibrary.SoundExists(variantRef, null))
                    {
                        resolvedSoundRef = variantRef;
                    }
                }
            }

            var clip = SoundLibrary.GetClip(resolvedSoundRef, null);
            if (clip == null)
            {
                return;
            }

            // 按下时按角色略微提升音量（空格 +1 dB，回车/大键 +0.5 dB）
            float roleGain = isDown ? (role == "space" ? 1f : ((role == "enter" || role == "big") ? 0.5f : 0f)) : 0f;
            float gain = Settings.Current.MasterGainDb + roleGain;
            AudioEngine.Trigger(clip, 0, gain, 0f);
        }

        /// <summary>
        /// Plays one reference at master gain with no pitch or pan, resolved against the active
        /// preset's directory, so sounds imported into the working preset can be previewed.
        /// </summary>
        public void AuditionRawSoundRef(string soundRef)
        {
            if (string.IsNullOrWhiteSpace(soundRef))
            {
                return;
            }
            var clip = SoundLibrary.GetClip(soundRef, _activePresetDir);
            if (clip == null)
            {
                return;
            }
            AudioEngine.Trigger(clip, 0, Settings.Current.MasterGainDb, 0f);
        }

        /// <summary>
        /// All ten role and phase references are checked before anything is saved; blank ones are
        /// skipped, the first locked one throws, and a null Sounds skips the check.
        /// </summary>
        public SwitchPackConfig SaveCustomSwitch(SwitchPackConfig input)
        {
            if (input.Sounds != null)
            {
                string[] refs = new[]
                {
                    input.Sounds.NormalDown, input.Sounds.NormalUp,
                    input.Sounds.ModDown,    input.Sounds.ModUp,
                    input.Sounds.BigDown,    input.Sounds.BigUp,
                    input.Sounds.EnterDown,  input.Sounds.EnterUp,
                    input.Sounds.SpaceDown,  input.Sounds.SpaceUp
                };
                foreach (string soundRef in refs)
                {
                    if (!string.IsNullOrWhiteSpace(soundRef) && !Progress.IsSoundRefUnlocked(soundRef))
                    {
                        throw new InvalidOperationException("自定义轴体引用了尚未解锁的官方轴体音色，请先解锁对应轴体或导入本地 WAV。");
                    }
                }
            }
            var saved = Switches.SaveCustomSwitch(input);
            StateChanged?.Invoke();
            return saved;
        }

        public bool DeleteCustomSwitch(string switchId)
        {
            // StateChanged fires only when something was removed.
            bool removed = Switches.DeleteCustomSwitch(switchId);
            if (removed)
            {
                StateChanged?.Invoke();
            }
            return removed;
        }

        /// <summary>
        /// Sets the pack's normal down and up sounds as global defaults; only built-in packs need
        /// to be unlocked. With overwriteCustomKeys, each catalogue key loses its per-key sound
        /// references, except space, enter, big and mod keys whose role sound differs from the
        /// normal one, which get explicit overrides. Pitch, gain and mute on existing overrides
        /// remain.
        /// </summary>
        public void ApplyBuiltInPackTimbre(string packId, bool overwriteCustomKeys)
        {
            EnsureEditable();
            if (!Switches.TryGetSwitch(packId, out var pack))
            {
                return;
            }

            if (pack.IsBuiltIn && !Progress.IsPackUnlocked(pack.Id))
            {
                throw new InvalidOperationException("该轴体尚未解锁，请在轴体库中消耗 1 次解锁机会后再装配。");
            }

            _activePreset.Global.DefaultDownSound = pack.Sounds.NormalDown;
            _activePreset.Global.DefaultUpSound = pack.Sounds.NormalUp;

            if (overwriteCustomKeys)
            {
                foreach (var keyDef in KeyCatalog.AllKeys)
                {
                    bool isFunctional = keyDef.Role == "space" || keyDef.Role == "enter" || keyDef.Role == "big" || keyDef.Role == "mod";
                    bool existed = _activePreset.Keys.TryGetValue(keyDef.Id, out var keyCfg);
                    if (isFunctional)
                    {
                        string wantDown = SwitchLibraryService.ResolveSoundForRole(pack, keyDef.Role, true);
                        string wantUp = SwitchLibraryService.ResolveSoundForRole(pack, keyDef.Role, false);
                        // If the pack's space sounds equal its normal sounds, the space key needs
                        // no override, so an existing entry just has its sounds cleared and
                        // follows the new defaults.
                        if (!string.Equals(wantDown, pack.Sounds.NormalDown, StringComparison.OrdinalIgnoreCase) ||
                            !string.Equals(wantUp, pack.Sounds.NormalUp, StringComparison.OrdinalIgnoreCase))
                        {
                            if (keyCfg == null)
                            {
                                keyCfg = new KeySoundOverride();
                            }
                            keyCfg.Down.Sound = wantDown;
                            keyCfg.Up.Sound = wantUp;
                            // Writing back covers the case where keyCfg was just created.
                            _activePreset.Keys[keyDef.Id] = keyCfg;
                        }
                        else if (existed)
                        {
                            keyCfg.Down.Sound = null;
                            keyCfg.Up.Sound = null;
                        }
                    }
                    else if (existed)
                    {
                        keyCfg.Down.Sound = null;
                        keyCfg.Up.Sound = null;
                    }
                }
            }
            HasUnsavedChanges = true;
            SoundLibrary.PreloadPreset(_activePreset, _activePresetDir);
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Keys missing from KeyCatalog are treated as role "normal". Missing overrides are
        /// created; existing ones keep pitch, gain and mute and only have both sound references
        /// replaced.
        /// </summary>
        public void ApplySwitchToKeys(IReadOnlyList<string> keyIds, string switchId)
        {
            EnsureEditable();
            if (!Switches.TryGetSwitch(switchId, out var pack))
            {
                return;
            }

            if (pack.IsBuiltIn && !Progress.IsPackUnlocked(pack.Id))
            {
                throw new InvalidOperationException("该轴体尚未解锁，请先在轴体库解锁后再装配到按键。");
            }

            foreach (var keyId in keyIds)
            {
                string role = KeyCatalog.ById.TryGetValue(keyId, out var def) ? def.Role : "normal";
                if (!_activePreset.Keys.TryGetValue(keyId, out var cfg))
                {
                    cfg = new KeySoundOverride();
                    _activePreset.Keys[keyId] = cfg;
                }

                cfg.Down.Sound = SwitchLibraryService.ResolveSoundForRole(pack, role, true);
                cfg.Up.Sound = SwitchLibraryService.ResolveSoundForRole(pack, role, false);
            }

            HasUnsavedChanges = true;
            SoundLibrary.PreloadPreset(_activePreset, _activePresetDir);
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Each apply flag copies one field from patch onto each listed key, creating overrides as
        /// needed; fields whose flag is false stay as they are. Sounds are unlock-checked before
        /// any key changes, blank sounds are stored as null so the key falls back to the global
        /// default, and pitch and gain are clamped like the global values.
        /// </summary>
        public void UpdateKeysOverride(
            IReadOnlyList<string> keyIds,
            KeySoundOverride patch,
            bool applyDownSound,
            bool applyUpSound,
            bool applyDownPitch,
            bool applyUpPitch,
            bool applyDownGain,
            bool applyUpGain,
            bool applyKeyMute,
            bool applyDownMute,
            bool applyUpMute)
        {
            EnsureEditable();
            if (applyDownSound && !Progress.IsSoundRefUnlocked(patch.Down.Sound))
            {
                throw new InvalidOperationException("所选按下音色所属轴体尚未解锁，请先打字解锁后再使用。");
            }
            if (applyUpSound && !Progress.IsSoundRefUnlocked(patch.Up.Sound))
            {
                throw new InvalidOperationException("所选抬起音色所属轴体尚未解锁，请先打字解锁后再使用。");
            }
            foreach (var keyId in keyIds)
            {
                if (!_activePreset.Keys.TryGetValue(keyId, out var cfg))
                {
                    cfg = new KeySoundOverride();
                    _activePreset.Keys[keyId] = cfg;
                }

                if (applyDownSound)
                {
                    cfg.Down.Sound = string.IsNullOrWhiteSpace(patch.Down.Sound) ? null : patch.Down.Sound;
                }
                if (applyUpSound)
                {
                    cfg.Up.Sound = string.IsNullOrWhiteSpace(patch.Up.Sound) ? null : patch.Up.Sound;
                }
                if (applyDownPitch)
                {
                    cfg.Down.PitchKey = CompatUtil.Clamp(patch.Down.PitchKey, -12f, 12f);
                }
                if (applyUpPitch)
                {
                    cfg.Up.PitchKey = CompatUtil.Clamp(patch.Up.PitchKey, -12f, 12f);
                }
                if (applyDownGain)
                {
                    cfg.Down.GainDb = CompatUtil.Clamp(patch.Down.GainDb, -24f, 12f);
                }
                if (applyUpGain)
                {
                    cfg.Up.GainDb = CompatUtil.Clamp(patch.Up.GainDb, -24f, 12f);
                }
                if (applyKeyMute)
                {
                    cfg.Muted = patch.Muted;
                }
                if (applyDownMute)
                {
                    cfg.Down.Muted = patch.Down.Muted;
                }
                if (applyUpMute)
                {
                    cfg.Up.Muted = patch.Up.Muted;
                }
            }

            HasUnsavedChanges = true;
            // Only sound changes can bring in new clips, so pitch, gain and mute edits skip the
            // preload.
            if (applyDownSound || applyUpSound)
            {
                SoundLibrary.PreloadPreset(_activePreset, _activePresetDir);
            }
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Removing the entry makes the key use the preset's global sounds, pitch and gain again,
        /// with no per-key offset or mute.
        /// </summary>
        public void ResetKeysToDefault(IReadOnlyList<string> keyIds)
        {
            EnsureEditable();
            foreach (var keyId in keyIds)
            {
                _activePreset.Keys.Remove(keyId);
            }
            HasUnsavedChanges = true;
            StateChanged?.Invoke();
        }

        public void BorrowKeysToActive(string sourcePresetId, IReadOnlyList<string> keyIds)
        {
            EnsureEditable();
            // The source preset must be unlocked, and unknown ids count as locked; PresetService
            // does the copying into the working preset and its directory.
            if (!IsPresetUnlocked(sourcePresetId))
            {
                throw new InvalidOperationException("目标预设包含未解锁轴体，请先解锁后再套用。");
            }
            Presets.BorrowKeysIntoWorkingCopy(_activePreset, _activePresetDir, sourcePresetId, keyIds);
            HasUnsavedChanges = true;
            StateChanged?.Invoke();
        }

        public string ImportWavToActive(string wavPath, IReadOnlyList<string> keyIds, string phase)
        {
            EnsureEditable();
            // The file is imported before the working preset is touched, so if the import throws
            // nothing changes. "globalDown" or "globalUp" set a global default and ignore keyIds;
            // "up" sets the listed keys' up sound; any other phase, null included, sets their down
            // sound.
            string importedRef = Presets.ImportWavIntoPreset(_activePreset.Id, wavPath);

            if (phase == "globalDown")
            {
                _activePreset.Global.DefaultDownSound = importedRef;
            }
            else if (phase == "globalUp")
            {
                _activePreset.Global.DefaultUpSound = importedRef;
            }
            else
            {
                foreach (var keyId in keyIds)
                {
                    if (!_activePreset.Keys.TryGetValue(keyId, out var cfg))
                    {
                        cfg = new KeySoundOverride();
                        _activePreset.Keys[keyId] = cfg;
                    }

                    if (phase == "up")
                    {
                        cfg.Up.Sound = importedRef;
                    }
                    else
                    {
                        cfg.Down.Sound = importedRef;
                    }
                }
            }

            HasUnsavedChanges = true;
            SoundLibrary.PreloadPreset(_activePreset, _activePresetDir);
            StateChanged?.Invoke();
            return importedRef;
        }

        /// <summary>
        /// A non-blank uiSkin wins over theme and derives Theme from it, e.g. uiSkin "matcha" with
        /// theme "dark" gives UiSkin "matcha" and Theme "light". theme alone, exactly "dark" or
        /// "light", maps to "geek-dark" or "studio-light". repeatOnHold also updates the live
        /// listener.
        /// </summary>
        public void UpdateAppSettings(
            string theme = null,
            bool? closeToTray = null,
            bool? startWithWindows = null,
            bool? repeatOnHold = null,
            float? masterGainDb = null,
            string keyboardLayout = null,
            string uiSkin = null,
            string keyboardSkin = null)
        {
            if (!string.IsNullOrWhiteSpace(uiSkin))
            {
                Settings.Current.UiSkin = NormalizeUiSkin(uiSkin);
                Settings.Current.Theme = IsDarkUiSkin(Settings.Current.UiSkin) ? "dark" : "light";
            }
            else if (theme == "dark" || theme == "light")
            {
                Settings.Current.Theme = theme;
                Settings.Current.UiSkin = theme == "dark" ? "geek-dark" : "studio-light";
            }
            if (!string.IsNullOrWhiteSpace(keyboardSkin))
            {
                Settings.Current.KeyboardSkin = NormalizeKeyboardSkin(keyboardSkin);
            }
            if (closeToTray.HasValue)
            {
                Settings.Current.CloseToTray = closeToTray.Value;
            }
            if (repeatOnHold.HasValue)
            {
                Settings.Current.RepeatSoundOnHold = repeatOnHold.Value;
                InputListener.RepeatSoundOnHold = repeatOnHold.Value;
            }
            if (masterGainDb.HasValue)
            {
                Settings.Current.MasterGainDb = CompatUtil.Clamp(masterGainDb.Value, -24f, 12f);
            }
            if (!string.IsNullOrWhiteSpace(keyboardLayout))
            {
                Settings.Current.KeyboardLayout = KeyboardHardwareDetector.NormalizeLayoutSetting(keyboardLayout);
            }
            // Settings.Save is called only when startWithWindows is null; otherwise SetStartup is
            // the single persistence call in this method.
            if (startWithWindows.HasValue)
            {
                Settings.SetStartup(startWithWindows.Value);
            }
            else
            {
                Settings.Save();
            }
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Progress is flushed first so earned credits are written before shutdown, and the input
        /// listener is released before the audio engine it triggers.
        /// </summary>
        public void Dispose()
        {
            Progress.Flush();
            InputListener.Dispose();
            AudioEngine.Dispose();
        }
    }
}
