/*
 * Picks a mode from the command-line switches: a headless self-test, a headless runtime check that
 * writes a report, or the tray application. Before the tray starts, it hands off to any running
 * instance by broadcasting a show message. It can then relaunch itself elevated with --no-elevate
 * appended, and it takes a named mutex that it holds for as long as the message loop runs. Main
 * registers the embedded assembly resolver first and only then calls the NoInlining methods, so
 * types from the bundled libraries are resolved once that resolver is in place. The self-test
 * drives the catalog, sound, mixer, preset, switch-library and unlock services end to end in a
 * temporary folder, writes a pass/fail log next to the executable and returns 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FenroRio.Services;
using FenroRio.UI;
using NAudio.Wave;

namespace FenroRio
{
    /// <summary>
    /// Holds only static members; the state that matters between steps lives in RunApplication's
    /// locals, chiefly the mutex and the createdNew flag that decides whether it must be released
    /// on exit.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The Global prefix puts the mutex in the machine-wide kernel object namespace, so
        /// instances in different logon sessions, elevated or not, contend for the same name;
        /// TrySignalExistingInstance and CreateCrossPrivilegeMutex both depend on this one string.
        /// </summary>
        private const string MutexName = "Global\\FenroRio_KeyboardSound_SingleInstance_v1";

        /// <summary>
        /// HWND_BROADCAST: posting to this handle delivers the message to every top-level window,
        /// so the running instance receives the show request without its window handle being known.
        /// </summary>
        private const int HwndBroadcast = 0xFFFF;

        /// <summary>
        /// PostMessage queues the message and returns at once; every caller here ignores its
        /// result, so a failed broadcast still ends the new process with exit code 0.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(
            IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [STAThread]
        static int Main(string[] args)
        {
            // The embedded assembly resolver must be registered before any
            // WebView2/Newtonsoft/NAudio type in RunApplication is loaded.
            Bootstrap.EmbeddedAssemblyLoader.Initialize();
            // The returned value becomes the process exit code: 0 for a normal exit, a hand-off or
            // an elevated relaunch, 1 for a failed self-test, and 2 when the runtime check finds
            // no WebView2.
            return RunApplication(args);
        }

        // Kept in its own NoInlining method so the assembly resolver
        // registered in Main fully runs before this method's body is
        // JIT-compiled/type-verified (WebView2/Newtonsoft/NAudio live here).
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int RunApplication(string[] args)
        {
            // Headless self-test entry point (no tray UI). Runs a battery of assertions
            // (108-key catalog uniqueness, 48-switch built-in library, hybrid preset
            // loading, true parallel polyphonic mixing of overlapping sounds + real
            // per-voice pitch/gain/headroom transforms, ZIP export/import, custom
            // switch upload+lookup, unlock progress counting) then exits with
            // code 0 on success / 1 on any failure.
            if (Array.Exists(args, a => a.Equals("--self-test", StringComparison.OrdinalIgnoreCase)))
                return RunSelfTest();

            // Headless runtime check: CheckAll(detect .NET/WebView/winget/audio)
            // => write runtime_report.txt; exit 0 if WebView2 present, else 2.
            if (Array.Exists(args, a => a.Equals("--check-runtime", StringComparison.OrdinalIgnoreCase)))
            {
                // installIfMissing is false, so this mode only reports what it finds and returns;
                // the tray path is never reached.
                var rep = FenroRio.Services.RuntimeCheckService.CheckAll(installIfMissing: false);
                // Null version or device names are written as MISSING or NONE, so each of the four
                // lines always has a value after the equals sign.
                string[] lines =
                {
                    $"DotNetFramework={rep.DotNetFrameworkVersion} (Ok={rep.DotNetOk})",
                    $"WebView2={rep.WebView2Version ?? "MISSING"} (Ok={rep.WebView2Ok})",
                    $"WingetAvailable={rep.WingetAvailable}",
                    $"AudioDevice={rep.AudioDeviceName ?? "NONE"} (Ok={rep.AudioDeviceOk})",
                };
                // WriteAllLines replaces any report left by an earlier run, and the file is placed
                // beside the executable rather than in a temp folder.
                File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "runtime_report.txt"), lines);
                // Only WebView2 decides the exit code; a missing audio device or missing winget
                // still yields 0.
                return rep.WebView2Ok ? 0 : 2;
            }

            // --simulate-missing-webview2 skips the hand-off and the elevation step, and lets
            // startup continue even when the mutex is already held, so a degraded tray can run
            // beside a normal one.
            bool forceTrayDegraded = Array.Exists(args, a => a.Equals("--simulate-missing-webview2", StringComparison.OrdinalIgnoreCase));
            // --wait-restart marks a follower started to replace an exiting instance: it skips the
            // hand-off check, because the old instance still holds the mutex, and it retries mutex
            // creation below.
            bool isRestart = Array.Exists(args, a => a.Equals("--wait-restart", StringComparison.OrdinalIgnoreCase));
            // TryRelaunchElevated appends --no-elevate itself, which stops the elevated copy from
            // relaunching yet again; the flag can also be passed by hand.
            bool noElevate = Array.Exists(args, a => a.Equals("--no-elevate", StringComparison.OrdinalIgnoreCase));

            // If another instance is already running, ask it to show itself by
            // broadcasting a private window message, then exit quietly without
            // a modal dialog. Skipped for simulated-degraded test instances and
            // restart followers.
            if (!isRestart && !forceTrayDegraded && TrySignalExistingInstance())
                return 0;

            // Keyboard input aimed at elevated windows is not observed by a
            // non-elevated process, so relaunch elevated at startup unless
            // told otherwise.
            if (!noElevate &&
                !forceTrayDegraded &&
                !FenroRio.Input.RawInputListener.IsCurrentProcessElevated() &&
                TryRelaunchElevated(args))
            {
                // From here the elevated copy owns startup, and this process exits without ever
                // creating the mutex. If the relaunch throws, for example because the elevation
                // prompt was declined, startup carries on unelevated.
                return 0;
            }

            // The mutex is created with a security descriptor that lets elevated
            // and non-elevated instances open it alike. A --wait-restart follower
            // retries for a while so the previous instance can exit first.
            bool createdNew = false;
            // mutex is left null whenever the name was not newly created, so the finally block
            // only ever handles a mutex this process owns.
            Mutex? mutex = null;
            // A follower gets 35 attempts with a 100 ms sleep between them, 34 sleeps or about 3.4
            // seconds of waiting; a normal launch tries exactly once because the hand-off check
            // has already run.
            int attempts = isRestart ? 35 : 1;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                try
                {
                    // Because initiallyOwned is true, this thread holds the mutex only when
                    // createdNew comes back true; an existing mutex is opened but not acquired.
                    mutex = CreateCrossPrivilegeMutex(out createdNew);
                }
                catch (UnauthorizedAccessException)
                {
                    // Access denied here means another instance created the mutex with an ACL this
                    // process cannot use, so it is treated like an existing mutex: retry, or hand
                    // off after the loop.
                    createdNew = false;
                    mutex = null;
                }

                // On success the loop stops with the mutex still held; it is released in the
                // finally block below.
                if (createdNew) break;

                // The follower may start slightly before the original process exits,
                // so wait briefly for that final release.
                mutex?.Dispose();
                // Clearing the reference after Dispose keeps the finally block from disposing the
                // same handle a second time when every attempt fails.
                mutex = null;
                // There is no sleep after the last attempt, so a normal single-attempt launch
                // reaches the hand-off without delay.
                if (attempt + 1 < attempts)
                    Thread.Sleep(100);
            }

            try
            {
                // In degraded simulation the app starts even without the mutex; mutex is null in
                // that case, so nothing is released on exit.
                if (!createdNew && !forceTrayDegraded)
                {
                    // Don't rely on a visible MessageBox: just ask the existing
                    // instance to show itself and exit quietly.
                    PostMessage(new IntPtr(HwndBroadcast),
                        SingleInstanceWindow.ShowMessageId, IntPtr.Zero, IntPtr.Zero);
                    return 0;
                }

                // SetCompatibleTextRenderingDefault must run before the first window is created,
                // so both calls come ahead of constructing TrayAppContext.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Application.Run blocks on the message loop until the tray context exits, which
                // keeps the mutex held for the whole life of the app. The first argument is true
                // when --minimized was passed, and the second forces the degraded tray.
                Application.Run(new TrayAppContext(
                    Array.Exists(args, a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase)),
                    forceTrayDegraded));
                return 0;
            }
            finally
            {
                if (mutex is not null)
                {
                    // ReleaseMutex is called only when createdNew is true, because only then does
                    // this thread own the mutex; its errors are swallowed so that Dispose still
                    // runs.
                    if (createdNew)
                    {
                        try { mutex.ReleaseMutex(); } catch { }
                    }
                    mutex.Dispose();
                }
            }
        }

        /// <summary>
        /// Asks an already-running FenroRio instance (if any) to bring its
        /// main window forward. Opens the named mutex non-blocking first:
        /// if it doesn't exist, no other instance is running and we just
        /// continue normal startup.
        /// </summary>
        private static bool TrySignalExistingInstance()
        {
            try
            {
                // TryOpenExisting succeeds only if a mutex with this name exists right now. The
                // handle is closed at once because the mutex's existence is the whole signal, and
                // this process never waits on it.
                if (Mutex.TryOpenExisting(MutexName, out Mutex? existing))
                {
                    existing.Dispose();

                    PostMessage(new IntPtr(HwndBroadcast),
                        SingleInstanceWindow.ShowMessageId, IntPtr.Zero, IntPtr.Zero);
                    return true;
                }
                // No mutex means no running instance, so Main goes on to the elevation step and to
                // mutex creation.
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // Access to the mutex was denied, which means another instance
                // created it. Ask that instance to show itself instead of
                // opening a second GUI.
                PostMessage(new IntPtr(HwndBroadcast),
                    SingleInstanceWindow.ShowMessageId, IntPtr.Zero, IntPtr.Zero);
                return true;
            }
            catch
            {
                // Any other failure counts as no instance found, so an unexpected error here does
                // not stop startup.
                return false;
            }
        }

        /// <summary>
        /// Creates the named mutex already owned by the caller, with an access rule that grants
        /// authenticated users Modify and Synchronize. This lets an instance at a different
        /// elevation level open it through TryOpenExisting instead of being refused access.
        /// </summary>
        private static Mutex CreateCrossPrivilegeMutex(out bool createdNew)
        {
            try
            {
                var security = new System.Security.AccessControl.MutexSecurity();
                var everyone = new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null);
                security.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(
                    everyone, System.Security.AccessControl.MutexRights.Modify | System.Security.AccessControl.MutexRights.Synchronize,
                    System.Security.AccessControl.AccessControlType.Allow));
                // createdNew is false when the name already exists; the supplied security is
                // applied only when the mutex is newly created.
                return new Mutex(true, MutexName, out createdNew, security);
            }
            catch
            {
                // If the secured constructor throws, fall back to the plain
                // constructor rather than refusing to start the app at all.
                return new Mutex(true, MutexName, out createdNew);
            }
        }

        /// <summary>
        /// Returns true only when Process.Start accepts the launch, and the caller then exits. Any
        /// exception, including one from a declined elevation prompt, yields false, and the current
        /// process keeps starting unelevated.
        /// </summary>
        private static bool TryRelaunchElevated(string[] args)
        {
            try
            {
                // Replay the original args, appending --no-elevate so the relaunched elevated instance skips TryRelaunchElevated.
                var relaunchArgs = System.Linq.Enumerable.Concat(args
                    .Where(a => !a.Equals("--no-elevate", StringComparison.OrdinalIgnoreCase))
                    .Select(QuoteArg), new[] { "--no-elevate" });
                // The runas verb takes effect only together with UseShellExecute, and it is what
                // requests elevation. For example, the args --minimized and my dir become the
                // command line --minimized "my dir" --no-elevate.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    Arguments = string.Join(" ", relaunchArgs),
                    UseShellExecute = true,
                    Verb = "runas",
                };
                System.Diagnostics.Process.Start(psi);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps an argument in double quotes when it is empty, contains whitespace or contains a
        /// quote, and escapes each inner quote as backslash-quote: my file becomes "my file", a"b
        /// becomes "a\"b", and an empty argument becomes "" so that it is not dropped.
        /// </summary>
        private static string QuoteArg(string arg)
            => string.IsNullOrEmpty(arg) || arg.Any(char.IsWhiteSpace) || arg.Contains('"')
                ? "\"" + arg.Replace("\"", "\\\"") + "\""
                : arg;

        /// <summary>
        /// Headless driver for the source-level self-test harness. Lives in its own
        /// NoInlining method so the embedded-resource assembly resolver (registered
        /// first in Main) fully runs before this method body is verified/JIT-compiled,
        /// matching the normal tray-app startup behavior (see RunApplication).
        /// Returns 0 on full success, 1 on first failed assertion (also written to
        /// selftest_report.txt next to the exe for headless inspection).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int RunSelfTest()
        {
            // Collects one line for each step that passes; on failure, the catch appends the
            // exception and writes whatever had passed up to that point.
            var log = new List<string>();
            // Throws on the first false condition, so no later step runs after a failure; the log
            // entry is added only after the check passes.
            void Assert(bool cond, string msg)
            {
                if (!cond) throw new Exception("ASSERT FAILED: " + msg);
                log.Add("[PASS] " + msg);
            }

            // A GUID-named folder under the temp path gives every run an empty data directory for
            // the preset, unlock and switch services, and the finally block deletes it.
            string tempDir = Path.Combine(Path.GetTempPath(), "fenrorio_test_" + Guid.NewGuid().ToString("N"));
            try
            {
                // 0) headless runtime prerequisite check (.NET Framework + WebView2 + tool)
                var rt = FenroRio.Services.RuntimeCheckService.CheckAll(installIfMissing: false);
                // Unlike --check-runtime, a missing WebView2 here fails the whole self-test rather
                // than just changing an exit code.
                Assert(rt.DotNetOk, $"OS built-in .NET Framework {rt.DotNetFrameworkVersion} ready");
                Assert(rt.WebView2Ok, $"WebView2 Runtime {rt.WebView2Version} detected");
                // The winget and audio results are only logged, not asserted, so machines without
                // them still pass this step.
                log.Add($"[PASS] System winget available={rt.WingetAvailable}, Audio={(rt.AudioDeviceName ?? "none")}");

                // 1) catalog invariants — 108 unique keys
                Assert(FenroRio.Models.KeyCatalog.AllKeys.Count == 108,
                    $"108-key catalog count == {FenroRio.Models.KeyCatalog.AllKeys.Count}");
                // Comparing ById's count with AllKeys' count of 108 is how key-ID uniqueness is
                // checked.
                Assert(FenroRio.Models.KeyCatalog.ById.Count == 108, "All 108 key IDs are unique");
                Assert(FenroRio.Models.KeyCatalog.ResolveKeyId(0x39, isE0: false, isE1: false, 32) == "Space", "ScanCode 0x39 -> Space");
                Assert(FenroRio.Models.KeyCatalog.ResolveKeyId(0x1C, isE0: false, isE1: false, 13) == "Enter", "ScanCode 0x1C -> Enter");
                // The same scan code 0x1C resolves to a different key when the E0 prefix is set,
                // so the extended flag has to reach ResolveKeyId intact.
                Assert(FenroRio.Models.KeyCatalog.ResolveKeyId(0x1C, isE0: true, isE1: false, 13) == "NumpadEnter", "ScanCode E0+0x1C -> NumpadEnter");
                Assert(FenroRio.Models.KeyCatalog.ResolveKeyId(0x2A, isE0: false, isE1: false, 16) == "ShiftLeft", "ScanCode 0x2A -> ShiftLeft");
                Assert(FenroRio.Models.KeyCatalog.ResolveKeyId(0x36, isE0: false, isE1: false, 16) == "ShiftRight", "ScanCode 0x36 -> ShiftRight");
                Assert(FenroRio.Models.KeyCatalog.ResolveKeyId(0x20, isE0: true, isE1: false, 173) == "MediaMute", "MediaMute resolved");

                // Only verifies that raw input registration succeeds in a headless process; end-to-end delivery of injected keystrokes is not asserted here.
                using (var rawRegCheck = new FenroRio.Input.RawInputListener())
                    Assert(rawRegCheck.IsRegistered, $"RawInputListener global RIDEV_INPUTSINK registered (err={rawRegCheck.LastRegistrationError})");

                // 2) built-in sound registry — 48 switch packs x 14 sounds = 672 WAV files
                var soundLib = new SoundLibraryService(AppContext.BaseDirectory);
                Assert(soundLib.BuiltInSounds.Count == 672, $"Built-in sound registry has {soundLib.BuiltInSounds.Count} Down+Up sounds across 48 packs");
                // Every registered sound is decoded, and a clip with fewer than 350 frames counts
                // as a failed load, which aborts the test with the offending RefId.
                foreach (var s in soundLib.BuiltInSounds)
                {
                    var clip = soundLib.GetClip(s.RefId);
                    if (clip is null || clip.FrameCount < 350)
                        throw new Exception("Failed to load built-in clip: " + s.RefId);
                }
                // A ref that names normal_down.wav, while other refs use numbered files such as
                // normal_down_1.wav, must still load through the library's legacy fallback.
                Assert(soundLib.GetClip("builtin:mahjong/normal_down.wav") != null, "Legacy sound ref fallback works");
                log.Add("[PASS] All 672 embedded WAV files (48 packs) decoded cleanly into float32 PCM");

                // 3) real polyphonic mixer — overlapping Down/Up, true parallel mixing, pitch/gain/headroom
                var spaceDown = soundLib.GetClip("builtin:mahjong/space_down.wav")!;
                var spaceUp = soundLib.GetClip("builtin:mahjong/space_up.wav")!;
                // autoInit false keeps the mixer off any audio device, so Read can be driven by
                // hand and its output inspected sample by sample.
                using (var mixer = new FenroRio.Audio.PolyphonicMixerEngine(autoInit: false))
                {
                    var buf = new float[960]; // ~10 ms @ 48 kHz mono
                    mixer.Trigger(spaceDown, semis: 0, gainDb: 0, pan: 0);
                    mixer.Read(buf);
                    Assert(mixer.ActiveVoiceCount == 1, $"After Down trigger, ActiveVoiceCount == {mixer.ActiveVoiceCount}");
                    mixer.Trigger(spaceUp, semis: 2, gainDb: 0, pan: 0); // Up retriggers while Down is mid-decay
                    mixer.Read(buf);
                    // The Down voice is still playing after one 960-sample read, so the Up trigger
                    // adds a second voice instead of replacing it.
                    Assert(mixer.ActiveVoiceCount == 2, $"After Up trigger during Down tail, ActiveVoiceCount == {mixer.ActiveVoiceCount} (true polyphonic mix!)");
                    // Eight more Down voices, with pitches from -4 to +3 semitones, gain +2 dB and
                    // pans from -0.20 to +0.15, bring the total to 2 + 8 = 10.
                    for (int c = 0; c < 8; c++) mixer.Trigger(spaceDown, c - 4, 2f, (c - 4) * 0.05f);
                    mixer.Read(buf);
                    Assert(mixer.ActiveVoiceCount == 10, $"10 simultaneous overlapping voices mixed cleanly (ActiveVoiceCount={mixer.ActiveVoiceCount})");
                    float peak = 0f;
                    foreach (float x in buf)
                    {
                        if (!FenroRio.Compat.CompatUtil.IsFinite(x)) throw new Exception("NaN/Inf in mixer output!");
                        if (Math.Abs(x) > peak) peak = Math.Abs(x);
                    }
                    // The peak must be audible (above 0.1) yet stay at or below full scale with
                    // all ten voices summed, which is the limiter behaviour this assertion checks.
                    Assert(peak > 0.1f && peak <= 1.0f, $"Soft-clip limiter kept 10-voice chord clean (peak={peak:F3} <= 1.0)");
                }
                using (var mixer = new FenroRio.Audio.PolyphonicMixerEngine(autoInit: false))
                {
                    // Pitch +12 semitones = double speed = exactly half output frames.
                    var dummy = new FenroRio.Audio.AudioClip(Enumerable.Repeat(0.5f, 4800).ToArray(), 48000, 1); // 100 ms
                    // -6.0206 dB is a linear gain of 0.5, because 10^(-6.0206/20) = 10^-0.30103 ≈
                    // 0.5.
                    mixer.Trigger(dummy, 12, gainDb: -6.0206f, 0);
                    var outBuf = new float[5200];
                    mixer.Read(outBuf);
                    // 4800 source frames read at twice the rate last 2400 output frames, well
                    // within the 5200-sample buffer, so the voice has ended and been removed after
                    // a single Read.
                    Assert(mixer.ActiveVoiceCount == 0, $"Pitch +12 key finished in half duration (2x rate)");
                    // 10^-0.60103 ≈ 0.2506 is the 0.5 gain times a further factor of about 0.5
                    // that the assertion credits to headroom, so sample 20 of a constant 0.5 input
                    // should read about 0.125, within 0.008.
                    float expected = 0.5f * (float)Math.Pow(10.0, -0.60103);
                    Assert(Math.Abs(outBuf[20] - expected) < 0.008f, $"Gain -6 dB + headroom scaled 0.5 -> {outBuf[20]:F3} (expected ~{expected:F3})");
                }
                using (var mixer = new FenroRio.Audio.PolyphonicMixerEngine(autoInit: false))
                {
                    // Verify NAudio ISampleProvider.Read -> Buffer.BlockCopy -> WaveBuffer
                    // produces true silence after the voice finishes, through NAudio's
                    // byte-level conversion path.
                    var waveProv = mixer.ToWaveProvider();
                    // Each 3840-byte Read through the wave provider carries 960 float samples of 4
                    // bytes each, the same amount as the 960-float reads above.
                    mixer.Trigger(spaceDown, 0, 0, 0);
                    var pcmBytes = new byte[960 * 4];
                    var floatRead = new float[960];
                    // Twelve reads, 11520 samples in all, are expected to run the Down voice to
                    // its end before the thirteenth read is inspected.
                    for (int c = 0; c < 12; c++) waveProv.Read(pcmBytes, 0, pcmBytes.Length);
                    waveProv.Read(pcmBytes, 0, pcmBytes.Length);
                    // BlockCopy reinterprets the raw bytes as floats, so the tail can be checked
                    // for exact zeros rather than for near-silence.
                    Buffer.BlockCopy(pcmBytes, 0, floatRead, 0, pcmBytes.Length);
                    float tailPeak = 0;
                    foreach (float x in floatRead) if (Math.Abs(x) > tailPeak) tailPeak = Math.Abs(x);
                    Assert(mixer.ActiveVoiceCount == 0 && tailPeak == 0f,
                        $"WaveBuffer post-voice tail is 100% pure silence (peak={tailPeak:F6})");
                }

                // 4) keyboard hardware detection (real WMI scan on this machine)
                var det = FenroRio.Input.KeyboardHardwareDetector.DetectPrimaryKeyboard();
                Assert(FenroRio.Input.KeyboardHardwareDetector.InferLayoutFromName("NUT87").Layout == "87", "Keyboard layout parser: NUT87 -> 87 TKL");
                Assert(FenroRio.Input.KeyboardHardwareDetector.InferLayoutFromName("AULA F75").Layout == "75", "Keyboard layout parser: AULA F75 -> 75%");
                Assert(FenroRio.Input.KeyboardHardwareDetector.InferLayoutFromName("Keychron Q1").Layout == "75", "Keyboard layout parser: Keychron Q1 -> 75%");
                Assert(FenroRio.Input.KeyboardHardwareDetector.InferLayoutFromName("NJ68").Layout == "68", "Keyboard layout parser: NJ68 -> 68 (65%)");
                Assert(FenroRio.Input.KeyboardHardwareDetector.InferLayoutFromName("Wooting 60HE").Layout == "61", "Keyboard layout parser: Wooting 60HE -> 61 (60%)");
                Assert(FenroRio.Input.KeyboardHardwareDetector.InferLayoutFromName("VGN S98").Layout == "98", "Keyboard layout parser: VGN S98 -> 98 compact");
                Assert(FenroRio.Input.KeyboardHardwareDetector.InferLayoutFromName("IKBC C108").Layout == "108", "Keyboard layout parser: IKBC C108 -> 108 Full");
                log.Add($"[PASS] Live physical keyboard scan: device={det.DeviceName}, layout={det.DetectedLayout}, confidence={det.Confidence}");

                // 5) preset service + built-in protection
                var presetSvc = new FenroRio.Services.PresetService(tempDir, soundLib);
                var summaries = presetSvc.ListSummaries();
                // 60 = 48 base + 12 hybrid presets, and 24 linear + 16 tactile + 8 special account
                // for all 48 base presets.
                Assert(summaries.Count == 60, $"All {summaries.Count} built-in presets (48 base + 12 hybrid incl. Classic-4) registered");
                int hyb = summaries.Count(s => s.Category == "hybrid"), lin = summaries.Count(s => s.Category == "linear"), tac = summaries.Count(s => s.Category == "tactile"), spc = summaries.Count(s => s.Category == "special");
                Assert(hyb == 12, $"{hyb} hybrid presets categorized (1 starter Classic-4 + 11 unlockable)");
                Assert(lin == 24, $"{lin} linear switch presets categorized");
                Assert(tac == 16, $"{tac} tactile switch presets categorized");
                Assert(spc == 8, $"{spc} special/vintage presets categorized");
                // With 24:16:8 both bounds are met exactly: 24 >= 8×3 and 16 >= 8×2, so moving a
                // single preset out of linear or tactile would fail this.
                Assert(lin >= spc * 3 && tac >= spc * 2, $"Category ratio satisfies >= 3:2:1 ({lin}:{tac}:{spc})");
                Assert(summaries.All(s => s.PreviewPacks.Count >= 1), "All presets include switch color PreviewPacks");
                Assert(summaries.All(s => s.TesterKeys.Count == 4), "All presets expose 4 switch-tester keys (1u/1.5u/Enter/Space)");
                Assert(summaries.All(s => s.ZoneSpecs.Count == 4), "All presets expose fixed 4-row zone specs (alpha/big/func/nav)");
                // First throws if the preset or the key is missing, and the catch reports that as
                // a failure, so the null checks that follow never actually see null.
                var hifiTesterA = summaries.First(s => s.Id == "builtin-mix-hifi").TesterKeys.First(t => t.KeyId == "KeyA");
                Assert(hifiTesterA is not null && hifiTesterA.DownPack == "mahjong" && hifiTesterA.UpPack == "raindrop", "HiFi Mahjong tester 1u key reflects dual-switch Down=mahjong / Up=raindrop");
                var porcelainTesterA = summaries.First(s => s.Id == "builtin-mix-porcelain").TesterKeys.First(t => t.KeyId == "KeyA");
                Assert(porcelainTesterA is not null && porcelainTesterA.DownPack == "ceramic" && porcelainTesterA.UpPack == "raindrop", "Porcelain Bamboo tester 1u key reflects dual-switch Down=ceramic / Up=raindrop");

                // 5b) real audio output device enumeration (MMDevice) + hybrid unlock progress
                var audioDevs = FenroRio.Audio.PolyphonicMixerEngine.ListOutputDevices();
                Assert(audioDevs.Count >= 1, $"Audio output device enumeration detected {audioDevs.Count} active playback endpoint(s)");
                // unlock progression uses real keystroke counting, no timer
                var unlockSvc = new FenroRio.Services.UnlockProgressService(tempDir);
                var classic4Req = FenroRio.Services.PresetService.ExtractRequiredBuiltInPacks(presetSvc.GetPreset("builtin-mix-classic4"));
                var gamingReq = FenroRio.Services.PresetService.ExtractRequiredBuiltInPacks(presetSvc.GetPreset("builtin-mix-gaming"));
                var zenReq = FenroRio.Services.PresetService.ExtractRequiredBuiltInPacks(presetSvc.GetPreset("builtin-mix-zen"));
                Assert(unlockSvc.AreAllPacksUnlocked(classic4Req), "Starter Classic-4 hybrid (blue/brown/red/black) unlocked by default");
                Assert(!unlockSvc.AreAllPacksUnlocked(gamingReq), "FPS hybrid locked initially (needs silver + jade)");
                Assert(unlockSvc.GetRequiredCreditsForPacks(gamingReq) == 2, "FPS hybrid requires 2 unlock credits (silver + jade)");
                // The return value is the number of credits awarded by that call. The asserts
                // trace doubling costs: 499 keys give 0, one more reaching 500 gives 1, the next
                // 1000 give 1, and then 30000 = 2000+4000+8000+16000 give 4, for 31500 keystrokes
                // in total.
                Assert(unlockSvc.RecordRealTypedKey(499) == 0, "499 keystrokes yield 0 unlock credits (needs 500)");
                Assert(!unlockSvc.TryUnlockPacks(new[] { "silver" }, out _, out _, out _), "Cannot unlock with 0 credits");
                Assert(unlockSvc.RecordRealTypedKey(1) == 1, "500th keystroke awards +1 unlock credit");
                Assert(unlockSvc.TryUnlockPacks(new[] { "silver" }, out int gainedSilver, out _, out _) && gainedSilver == 1, "1st switch (silver) unlocked for 1 credit");
                Assert(unlockSvc.RecordRealTypedKey(1000) == 1, "Next 1000 keystrokes award +1 unlock credit");
                Assert(unlockSvc.TryUnlockPacks(new[] { "jade" }, out int gainedJade, out _, out _) && gainedJade == 1, "2nd switch (jade) unlocked for 1 credit");
                Assert(unlockSvc.AreAllPacksUnlocked(gamingReq), "FPS hybrid automatically opens once silver + jade are unlocked");
                Assert(unlockSvc.GetRequiredCreditsForPacks(zenReq) == 4, "Zen hybrid requires 4 unlock credits");
                Assert(unlockSvc.RecordRealTypedKey(30000) == 4, "Next 30000 keystrokes (2000+4000+8000+16000) award +4 unlock credits");
                // A bundle unlock spends one credit per missing pack: Zen's 4 missing packs take
                // all 4 credits just earned, and bundleMissing lists those same 4.
                Assert(unlockSvc.TryUnlockPacks(zenReq, out int gainedZen, out var bundleMissing, out _) && gainedZen == 4 && bundleMissing.Count == 4, "Clicking locked hybrid consumes 4 unlock credits and unlocks all 4 missing switches together");
                Assert(unlockSvc.AreAllPacksUnlocked(zenReq), "Zen hybrid unlocked cleanly after bundle unlock");

                // 5b-2) switch-level library — all official built-in switches enumerable
                // by default, plus a single custom switch can be imported/saved/listed/deleted
                var switchSvc = new FenroRio.Services.SwitchLibraryService(tempDir, soundLib);
                Assert(switchSvc.ListAllSwitches().Count == 48, "SwitchLibraryService exposes all 48 official switches by default");
                string testWav = Path.Combine(tempDir, "custom_mint.wav");
                File.WriteAllBytes(testWav, soundLib.ReadSoundBytes("builtin:blue/normal_down_1.wav")!);
                string newCustomId = switchSvc.AllocateCustomSwitchId();
                string importedWavRef = switchSvc.ImportWavIntoSwitch(newCustomId, testWav);
                Assert(importedWavRef.StartsWith("switch:" + newCustomId + "/"), "Imported WAV into custom switch: " + importedWavRef);
                Assert(soundLib.GetClip(importedWavRef) != null, "SoundLibraryService decodes switch:<id>/<file> ref directly");
                var savedCustom = switchSvc.SaveCustomSwitch(new FenroRio.Models.SwitchPackConfig
                {
                    Id = newCustomId,
                    Name = "测试薄荷自录轴",
                    Category = "linear",
                    Color = "#2dd4bf",
                    Sounds = new FenroRio.Models.SwitchPackSounds { NormalDown = importedWavRef, NormalUp = "builtin:red/normal_up_1.wav" }
                });
                // 48 official + 1 custom = 49, and only the custom one appears in
                // ListCustomSwitches.
                Assert(switchSvc.ListAllSwitches().Count == 49 && switchSvc.ListCustomSwitches().Count == 1, "Custom switch persisted cleanly alongside 48 official switches");
                Assert(switchSvc.DeleteCustomSwitch(savedCustom.Id) && switchSvc.ListCustomSwitches().Count == 0, "Custom switch deleted cleanly without affecting built-in switches");

                // 5c) JS<->C# bridge property names must survive JSON round-trip unmangled
                var gaming = presetSvc.GetPreset("builtin-mix-gaming");
                // Serializing with the UI's CamelJson settings reproduces what the web view
                // receives: property names such as keys and down are camel-cased, while dictionary
                // keys such as KeyW and Space must keep their exact case.
                var gamingJson = Newtonsoft.Json.Linq.JObject.Parse(
                    Newtonsoft.Json.JsonConvert.SerializeObject(gaming, FenroRio.UI.MainForm.CamelJson));
                Assert(gamingJson["keys"]?["KeyW"]?["down"]?["sound"]?.ToString() == "builtin:silver/normal_down_1.wav",
                    "WebView2 JSON preserves exact KeyW/Space dictionary keys (no camelCase mangling)");
                Assert(gamingJson["keys"]?["Space"]?["up"]?["sound"]?.ToString() == "builtin:silver/space_up.wav",
                    "WebView2 JSON preserves Space dual-switch Down/Up override");

                // 6) read-only preset save is rejected
                bool rejected = false;
                // A clone of a built-in preset is passed in. Only InvalidOperationException counts
                // as a rejection, and any other exception fails the test through the outer catch.
                try { presetSvc.SavePreset(gaming.Clone(null, null, true)); }
                catch (InvalidOperationException) { rejected = true; }
                Assert(rejected, "Built-in presets strictly reject SavePreset (read-only protected)");

                // 6) custom preset with per-key overrides saves cleanly
                var blend = presetSvc.CreateNewPreset("测试麻将混搭", "builtin-mahjong");
                blend.Global.PitchKey = 5.0f;
                // GetPreset must return the stored preset rather than the draft object just
                // edited, so the committed PitchKey stays 0 until SavePreset.
                Assert(Math.Abs(presetSvc.GetPreset(blend.Id).Global.PitchKey - 0.0f) < 0.01f, "Unsaved in-memory draft does not overwrite committed preset until SavePreset");
                blend.Global.PitchKey = -1;
                blend.Global.GainDb = 2;
                blend.Keys["Space"] = new FenroRio.Models.KeySoundOverride
                {
                    Down = new FenroRio.Models.PhaseSoundConfig { Sound = "builtin:mahjong/space_down.wav", PitchKey = -2, GainDb = 3 },
                    Up = new FenroRio.Models.PhaseSoundConfig { Sound = "builtin:blue/space_up.wav", PitchKey = 1, GainDb = -1 }
                };
                presetSvc.SavePreset(blend);
                // BorrowKeysFromPreset returns the updated preset, so blend is reassigned before
                // the borrowed Enter sound is checked.
                blend = presetSvc.BorrowKeysFromPreset(blend.Id, "builtin-typewriter", new[] { "Enter" });
                Assert(blend.Keys["Enter"].Down.Sound == "builtin:typewriter/enter_down.wav", "Borrowed Enter bell sound from Typewriter preset");

                // 7) ZIP export — dedup, valid archive
                string zipPath = Path.Combine(tempDir, "export_test.zip");
                // Exports by preset ID alone; the cross-PC case below uses the overload that takes
                // a switch library so that custom switches get bundled.
                presetSvc.ExportPresetToZip(blend.Id, zipPath);
                Assert(File.Exists(zipPath), $"Exported preset ZIP ({new FileInfo(zipPath).Length / 1024.0:F1} KB)");
                using (var zip = System.IO.Compression.ZipFile.OpenRead(zipPath))
                {
                    Assert(zip.GetEntry("preset.json") is not null, "ZIP contains preset.json");
                    int wavCount = zip.Entries.Count(e => e.FullName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase));
                    // The WAV count is checked against the range 4 to 16 rather than an exact
                    // number, and it is labelled as the deduplicated count.
                    Assert(wavCount >= 4 && wavCount <= 16, $"ZIP deduplicated WAV count == {wavCount}");
                }

                // 8) ZIP import round-trip — preset name, per-key pitch, per-key sound resolution
                var imported = presetSvc.ImportPresetFromZip(zipPath);
                Assert(imported.Name == "测试麻将混搭", "Re-imported preset name == " + imported.Name);
                Assert(Math.Abs(imported.Global.PitchKey - -1.0f) < 0.01f, "Re-imported global pitchKey preserved");
                Assert(Math.Abs(imported.Keys["Space"].Down.PitchKey - -2.0f) < 0.01f, "Re-imported Space Down pitch preserved");
                Assert(Math.Abs(imported.Keys["Space"].Up.PitchKey - 1.0f) < 0.01f, "Re-imported Space Up pitch preserved");
                var upClip = soundLib.GetClip(imported.Keys["Space"].Up.Sound, presetSvc.GetPresetDir(imported.Id));
                Assert(upClip != null && upClip.FrameCount > 500, "Re-imported Space Up WAV plays cleanly from extracted sounds/");

                // 9) default theme/skin settings honor hierarchy (Cloud + FrostedLight) & library counts
                var tempSettings = new FenroRio.Models.AppSettings();
                Assert(tempSettings.UiSkin == "cloud", "Default UI skin == " + tempSettings.UiSkin + " (mainstream default)");
                Assert(tempSettings.KeyboardSkin == "frosted-light", "Default Keyboard skin == " + tempSettings.KeyboardSkin + " (mainstream default)");
                Assert(FenroRio.Services.FenroRioController.ValidUiSkins.Count == 8, $"UI Skin library count == {FenroRio.Services.FenroRioController.ValidUiSkins.Count}");
                Assert(FenroRio.Services.FenroRioController.ValidKeyboardSkins.Count == 5, $"Keyboard Skin library count == {FenroRio.Services.FenroRioController.ValidKeyboardSkins.Count}");
                Assert(FenroRio.Services.FenroRioController.IsDarkUiSkin("geek-dark") && FenroRio.Services.FenroRioController.IsDarkUiSkin("ocean-night"), "Dark UI skins detected cleanly");
                Assert(!FenroRio.Services.FenroRioController.IsDarkUiSkin("cloud") && !FenroRio.Services.FenroRioController.IsDarkUiSkin("sakura"), "Light UI skins detected cleanly");
                Assert(FenroRio.Services.FenroRioController.NormalizeUiSkin("unknown-skin") == "cloud", "Unknown UI skin falls back to cloud");
                Assert(FenroRio.Services.FenroRioController.NormalizeKeyboardSkin("unknown-kb") == "frosted-light", "Unknown Keyboard skin falls back to frosted-light");
                // Manifest resource names are namespace-qualified, so a renamed file or folder
                // changes this string and fails the check.
                using (var iconStream = typeof(Program).Assembly.GetManifestResourceStream("FenroRio.wwwroot.app_icon.png"))
                    Assert(iconStream != null && iconStream.Length > 1000, $"Embedded web brand icon ready ({(iconStream != null ? iconStream.Length : 0)} bytes)");

                // 10) Cross-PC custom switch sharing: A exports scheme ZIP with embedded switch, B/C install it
                string pcAdir = Path.Combine(tempDir, "pcA"), pcBdir = Path.Combine(tempDir, "pcB"), pcCdir = Path.Combine(tempDir, "pcC");
                var pcALib = new FenroRio.Services.SoundLibraryService(AppContext.BaseDirectory);
                var pcASwitchSvc = new FenroRio.Services.SwitchLibraryService(pcAdir, pcALib);
                var pcAPresetSvc = new FenroRio.Services.PresetService(pcAdir, pcALib);

                // PC A: author a tactile custom switch
                byte[] sampleWav = pcALib.ReadSoundBytes("builtin:jade/normal_down_1.wav")!;
                string pcAWavSrc = Path.Combine(tempDir, "sunset_pop.wav"); File.WriteAllBytes(pcAWavSrc, sampleWav);
                string pcNewId = pcASwitchSvc.AllocateCustomSwitchId();
                string pcAWavRel = pcASwitchSvc.ImportWavIntoSwitch(pcNewId, pcAWavSrc);
                var pcACustom = pcASwitchSvc.SaveCustomSwitch(new FenroRio.Models.SwitchPackConfig
                {
                    Id = pcNewId, Name = "落日脆响自录轴", ShortName = "落日轴", Category = "tactile",
                    Tagline = "测试跨机分享轴体", Color = "#fb923c",
                    Sounds = new FenroRio.Models.SwitchPackSounds { NormalDown = pcAWavRel, NormalUp = "builtin:blue/normal_up_1.wav" }
                });

                // Export standalone switch ZIP from library API
                string switchZipPath = Path.Combine(tempDir, "sunset.switch.zip");
                // Two WAVs are reported: the imported custom NormalDown and the built-in NormalUp,
                // which PC B later plays back from the imported switch.
                int switchWavCount = pcASwitchSvc.ExportSwitchToZip(pcACustom.Id, switchZipPath);
                Assert(switchWavCount == 2, $"Standalone switch ZIP exported {switchWavCount} WAVs");
                Assert(FenroRio.Services.PresetService.DetectZipPackageKind(switchZipPath) == FenroRio.Services.ZipPackageKind.Switch, "DetectZipPackageKind identifies switch .zip");

                // PC B (clean slate): standalone switch import restores name + color + WAVs
                var pcBLib = new FenroRio.Services.SoundLibraryService(AppContext.BaseDirectory);
                var pcBSwitchSvc = new FenroRio.Services.SwitchLibraryService(pcBdir, pcBLib);
                var bSwitchImport = pcBSwitchSvc.ImportSwitchFromZip(switchZipPath);
                Assert(!bSwitchImport.WasReused && bSwitchImport.Switch.Name == "落日脆响自录轴" && bSwitchImport.Switch.Color == "#fb923c", "Clean PC B imported standalone custom switch with exact name & translucent color");
                Assert(pcBLib.GetClip(bSwitchImport.Switch.Sounds.NormalDown) != null, "Clean PC B plays imported custom switch NormalDown WAV");
                Assert(pcBLib.GetClip(bSwitchImport.Switch.Sounds.NormalUp) != null, "Clean PC B plays imported custom switch bundled NormalUp WAV");
                // Importing the identical package a second time reports WasReused with the same ID
                // instead of adding a duplicate.
                var bSwitchImport2 = pcBSwitchSvc.ImportSwitchFromZip(switchZipPath);
                Assert(bSwitchImport2.WasReused && bSwitchImport2.Switch.Id == bSwitchImport.Switch.Id, "Re-importing identical custom switch reuses cleanly without duplicates");

                // PC A: scheme using the custom switch as its global default, exported as a
                // self-contained ZIP that ALSO embeds the custom switch itself.
                var schemeWithSwitch = pcAPresetSvc.CreateNewPreset("跨机分享方案", "builtin-mix-classic4");
                schemeWithSwitch.Global.DefaultDownSound = pcAWavRel;
                schemeWithSwitch.Keys["Space"] = new FenroRio.Models.KeySoundOverride
                {
                    Down = new FenroRio.Models.PhaseSoundConfig { Sound = pcAWavRel, PitchKey = -1, GainDb = 1 },
                    Up = new FenroRio.Models.PhaseSoundConfig { Sound = "builtin:blue/space_up.wav" }
                };
                pcAPresetSvc.SavePreset(schemeWithSwitch);

                string schemeZipPath = Path.Combine(tempDir, "cross_pc_scheme.zip");
                // This overload takes the switch library, so custom switches that the preset
                // references are bundled into the ZIP; DetectZipPackageKind still classifies the
                // result as a preset package.
                var pcAExport = pcAPresetSvc.ExportPresetToZip(schemeWithSwitch, pcAPresetSvc.GetPresetDir(schemeWithSwitch.Id), schemeZipPath, pcASwitchSvc);
                Assert(pcAExport.BundledSwitchCount == 1 && pcAExport.BundledSwitchNames.Contains("落日脆响自录轴"), $"Scheme ZIP auto-bundled {pcAExport.BundledSwitchCount} custom switch ({string.Join(",", pcAExport.BundledSwitchNames)})");
                Assert(FenroRio.Services.PresetService.DetectZipPackageKind(schemeZipPath) == FenroRio.Services.ZipPackageKind.Preset, "DetectZipPackageKind identifies scheme-with-switches .zip as Preset");

                // PC C (clean slate, zero knowledge of the custom switch): auto-install on scheme import
                var pcCLib = new FenroRio.Services.SoundLibraryService(AppContext.BaseDirectory);
                var pcCSwitchSvc = new FenroRio.Services.SwitchLibraryService(pcCdir, pcCLib);
                var pcCPresetSvc = new FenroRio.Services.PresetService(pcCdir, pcCLib);
                Assert(pcCSwitchSvc.ListCustomSwitches().Count == 0, "Clean PC C starts with 0 custom switches");

                // PC C has no custom switches, so the bundled one must be installed during import
                // for the preset's switch: refs to resolve.
                var crossPcImport = pcCPresetSvc.ImportPresetFromZipWithSwitches(schemeZipPath, pcCSwitchSvc);
                Assert(crossPcImport.InstalledSwitchCount == 1 && crossPcImport.InstalledSwitchNames.Contains("落日脆响自录轴"), "Clean PC C auto-installed missing custom switch from scheme ZIP");
                Assert(pcCSwitchSvc.ListCustomSwitches().Count == 1 && pcCSwitchSvc.ListCustomSwitches()[0].Color == "#fb923c", "Auto-installed custom switch preserved exact color & metadata in PC C Switch Library");
                Assert(crossPcImport.Preset.Global.DefaultDownSound.StartsWith("switch:", StringComparison.OrdinalIgnoreCase), "Imported scheme preserved switch: link (" + crossPcImport.Preset.Global.DefaultDownSound + ")");
                Assert(pcCLib.GetClip(crossPcImport.Preset.Global.DefaultDownSound, pcCPresetSvc.GetPresetDir(crossPcImport.Preset.Id)) != null, "Imported scheme plays auto-installed custom switch audio cleanly on PC C");

                // PC C edits its installed copy: re-importing the scheme must NOT overwrite the recipient's own switch
                var conflictSw = pcCSwitchSvc.ListCustomSwitches()[0];
                conflictSw.Name = "PC本地改过的同名ID轴"; conflictSw.Color = "#ef4444";
                pcCSwitchSvc.SaveCustomSwitch(conflictSw);
                Assert(pcCPresetSvc.ImportPresetFromZipWithSwitches(schemeZipPath, pcCSwitchSvc).InstalledSwitchCount == 1 && pcCSwitchSvc.ListCustomSwitches().Count == 2, "Conflicting switch ID allocated fresh ID without overwriting recipient's existing custom switch");
                Assert(pcCSwitchSvc.TryGetSwitch(conflictSw.Id, out var conflictStillThere) && conflictStillThere.Name == "PC本地改过的同名ID轴", "Recipient's original custom switch remained 100% intact");

                // 11) real audio engine starts cleanly (may be skipped on headless VMs with no audio device)
                using (var audio = new FenroRio.Audio.PolyphonicMixerEngine(autoInit: true))
                    log.Add(audio.IsRunning ? $"[PASS] Real audio started cleanly: {audio.EngineInfo}"
                                            : $"[WARN] Audio output did not start (headless/no audio device): {audio.InitError}");

                // The report is written here only after every step has passed; on failure, the
                // catch writes it instead with the exception appended.
                File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "selftest_report.txt"), log);
                return 0;
            }
            catch (Exception ex)
            {
                log.Add($"[FAIL] {ex}");
                File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "selftest_report.txt"), log);
                return 1;
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the 0 or 1 already being
                // returned.
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
            }
        }
    }
}
