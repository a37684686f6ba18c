/*
 * Runs the program as a tray-resident application context. The constructor checks for WebView2 and
 * builds the controller, the two tray icons and a hidden receiver window. It then opens the main
 * window, prewarms it hidden, or stays in tray-only mode. Each time the tray menu opens, it is
 * rebuilt from the controller's current settings, presets, output devices and unlock progress, and
 * its items call back into the controller. Controller state changes are posted to the captured UI
 * synchronization context to refresh the icon and tooltip. Exit, preset switching and elevated
 * relaunch share one unsaved-changes prompt, and ExitApp sets the _exiting flag that many handlers
 * check.
 */
using FenroRio.Audio;
using FenroRio.Input;
using FenroRio.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FenroRio.UI;

public sealed class TrayAppContext : ApplicationContext
{
    private readonly FenroRioController _controller;
    private readonly NotifyIcon _trayIcon;
    private readonly ContextMenuStrip _trayMenu;
    private readonly Icon _enabledIcon;
    private readonly Icon _mutedIcon;
    /// <summary>
    /// Captured at construction so that StateChanged callbacks, whatever thread raises them, update
    /// the tray on this context.
    /// </summary>
    private readonly System.Threading.SynchronizationContext _uiContext;
    /// <summary>
    /// Hidden window that receives the registered show message. Its handle also serves as the
    /// foreground owner when the tray menu pops up.
    /// </summary>
    private readonly SingleInstanceWindow _ipcWindow;

    /// <summary>
    /// Null until a main form is created, and reset to null when that form closes.
    /// </summary>
    private MainForm? _mainForm;
    /// <summary>
    /// Set once shutdown begins. Later handler calls then return early instead of touching disposed
    /// objects.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Refreshed whenever a runtime check or install dialog runs, so a runtime installed later can
    /// still enable the main window.
    /// </summary>
    private bool _webView2Available;
    private bool _uipiNoticeShown;
    /// <summary>
    /// Bold font of the menu's first item, made on the first open and reused by every rebuild.
    /// </summary>
    private Font? _boldMenuFont;
    /// <summary>
    /// Only created when the process is not elevated; otherwise it stays null.
    /// </summary>
    private readonly System.Windows.Forms.Timer? _uipiCheckTimer;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    public TrayAppContext(bool startMinimized, bool simulateMissingWebView2 = false)
    {
        // Falls back to a new WinForms context when none is current, so Post still has a target.
        _uiContext = System.Threading.SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

        RuntimeCheckReport runtimeReport = RuntimeCheckService.CheckAll(simulateMissingWebView2);
        _webView2Available = runtimeReport.WebView2Ok;

        if (!_webView2Available)
        {
            using var dialog = new RuntimeInstallDialog(runtimeReport);
            dialog.ShowDialog();
            // Readonly fields must be assigned on every constructor path, hence the null!
            // assignments. The exit is posted so it runs once the message loop is processing
            // messages.
            if (dialog.SelectedAction == RuntimeDialogAction.ExitApp)
            {
                _exiting = true;
                _controller = null!;
                _trayIcon = null!;
                _trayMenu = null!;
                _enabledIcon = null!;
                _mutedIcon = null!;
                _ipcWindow = null!;
                _uiContext.Post(_ => ExitThread(), null);
                return;
            }
            if (dialog.SelectedAction == RuntimeDialogAction.RuntimeInstalled)
            {
                // A reported install is re-verified by detecting a version string; an empty or
                // blank result keeps tray-only mode.
                _webView2Available = !string.IsNullOrWhiteSpace(RuntimeCheckService.DetectWebView2Version());
            }
        }

        _controller = new FenroRioController();
        _enabledIcon = IconHelper.CreateKeycapIcon(true);
        _mutedIcon = IconHelper.CreateKeycapIcon(false);
        _ipcWindow = new SingleInstanceWindow(ShowOrActivateMainWindow);

        _trayMenu = new ContextMenuStrip();
        _trayIcon = new NotifyIcon
        {
            Icon = (_controller.Settings.Current.Enabled ? _enabledIcon : _mutedIcon),
            Visible = true
        };

        UpdateTrayStatus();

        // Left click opens or restores the main window; right click shows the context menu that is
        // built on demand.
        _trayIcon.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                ShowOrActivateMainWindow();
            }
            else if (e.Button == MouseButtons.Right)
            {
                ShowTrayContextMenu();
            }
        };

        _controller.StateChanged += () =>
        {
            // Posting instead of calling directly keeps icon and tooltip changes on the UI
            // context.
            _uiContext.Post(_ => UpdateTrayStatus(), null);
        };

        // Three startup modes: without WebView2, a balloon announces tray-only mode. Starting
        // minimized, from the argument or the saved setting, creates the form hidden in the
        // background. Otherwise the window opens immediately.
        if (!_webView2Available)
        {
            _trayIcon.ShowBalloonTip(
                4000,
                "哒哒键音 已在仅托盘模式运行",
                "全局键盘混声与右键切方案已可用；如需可视化调音界面，左键点击托盘图标可随时一键补装 WebView2 运行库。",
                ToolTipIcon.Info);
        }
        else if (startMinimized || _controller.Settings.Current.StartMinimized)
        {
            ScheduleBackgroundPrewarm();
        }
        else
        {
            ShowOrActivateMainWindow();
        }

        // Polls every 2 seconds only while not elevated, looking for a higher-privilege foreground
        // window that keyboard capture cannot reach.
        if (!_controller.IsElevated)
        {
            _uipiCheckTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            _uipiCheckTimer.Tick += (_, _) => CheckElevatedForegroundUipi();
            _uipiCheckTimer.Start();
        }
    }

    private void CheckElevatedForegroundUipi()
    {
        // Exiting, already notified or elevated stops polling for good. Being muted only skips
        // this tick, so the check resumes once sounds are enabled again.
        if (_exiting || _uipiNoticeShown || _controller is null || _controller.IsElevated)
        {
            _uipiCheckTimer?.Stop();
            return;
        }

        if (!_controller.Settings.Current.Enabled) return;

        if (!RawInputListener.IsForegroundWindowHigherPrivilege())
        {
            return;
        }

        // The notice is shown at most once per run; the flag and the stopped timer both ensure
        // that.
        _uipiNoticeShown = true;
        _uipiCheckTimer?.Stop();

        // A balloon failure is ignored so the timer tick never throws.
        try
        {
            _trayIcon?.ShowBalloonTip(
                5000,
                "哒哒键音 · 检测到前台为管理员权限窗口",
                "受 Windows 权限隔离限制，标准模式下无法在管理员窗口后台捕获按键。右键托盘或在设置中点击「以管理员身份重启」即可恢复全窗口后台发声。",
                ToolTipIcon.Info);
        }
        catch
        {
        }
    }

    private void ShowTrayContextMenu()
    {
        if (_exiting || _trayMenu is null) return;
        RebuildTrayMenu();
        // Making the hidden window, and then the menu, foreground lets the menu close when the
        // user clicks elsewhere. The posted message 0 (WM_NULL) follows the usual tray-menu
        // pattern for the next click.
        SetForegroundWindow(_ipcWindow.Handle);
        _trayMenu.Show(Cursor.Position);
        if (_trayMenu.IsHandleCreated)
        {
            SetForegroundWindow(_trayMenu.Handle);
        }
        PostMessage(_ipcWindow.Handle, 0, IntPtr.Zero, IntPtr.Zero);
    }

    private void UpdateTrayStatus()
    {
        if (_exiting || _trayIcon is null) return;
        bool enabled = _controller.Settings.Current.Enabled;
        _trayIcon.Icon = enabled ? _enabledIcon : _mutedIcon;
        string statusText = enabled ? "已开启" : "已静音";
        string presetName = _controller.ActivePreset.Name;
        string tooltip = $"哒哒键音 KeyPop - {statusText} [{presetName}]";
        // NotifyIcon text is capped at 63 characters, so a long preset name is cut off rather than
        // letting the assignment throw.
        _trayIcon.Text = tooltip.Length > 63 ? tooltip.Substring(0, 63) : tooltip;
    }

    private void RebuildTrayMenu()
    {
        // The menu is rebuilt from scratch on every open, so checks, labels and lock states always
        // reflect current controller state. The previous items are disposed, not only removed.
        foreach (ToolStripItem oldItem in _trayMenu!.Items.Cast<ToolStripItem>().ToArray()) oldItem.Dispose();
        _trayMenu.Items.Clear();

        var openMainItem = new ToolStripMenuItem("打开 哒哒键音 键盘窗口")
        {
            Font = _boldMenuFont ??= new Font(_trayMenu.Font, FontStyle.Bold)
        };
        openMainItem.Click += (_, _) => ShowOrActivateMainWindow();
        _trayMenu.Items.Add(openMainItem);
        _trayMenu.Items.Add(new ToolStripSeparator());

        var toggleItem = new ToolStripMenuItem("开启按键声音 (Ctrl+Alt+M)")
        {
            Checked = _controller.Settings.Current.Enabled,
            CheckOnClick = false
        };
        // The item does not toggle its own check; the next rebuild reads the new state from
        // settings.
        toggleItem.Click += (_, _) =>
        {
            _controller.SetEnabled(!_controller.Settings.Current.Enabled);
        };
        _trayMenu.Items.Add(toggleItem);

        // An asterisk after the preset name marks unsaved edits to the active preset.
        string unsavedMark = _controller.HasUnsavedChanges ? " *" : "";
        var presetsMenu = new ToolStripMenuItem($"切换方案 ({_controller.ActivePreset.Name}{unsavedMark})");
        var summaries = _controller.Presets.ListSummaries();

        // Fixed display order of categories. Presets whose category matches none of these five
        // keys do not appear in the menu, and empty categories are skipped.
        var categoryOrder = new[] {
            ("hybrid", "官方混搭方案"),
            ("custom", "我的自定义方案"),
            ("linear", "单轴整盘 · 线性"),
            ("tactile", "单轴整盘 · 段落"),
            ("special", "单轴整盘 · 特色")
        };

        foreach (var (catKey, catDisplay) in categoryOrder)
        {
            var catSummaries = summaries.Where(s => string.Equals(s.Category, catKey, StringComparison.OrdinalIgnoreCase)).ToList();
            if (catSummaries.Count == 0) continue;

            var catMenu = new ToolStripMenuItem($"{catDisplay} ({catSummaries.Count})");

            foreach (var summary in catSummaries)
            {
                bool isActive = summary.Id.Equals(_controller.ActivePreset.Id, StringComparison.OrdinalIgnoreCase);
                // Only built-in presets are checked against unlocked packs; any other preset
                // counts as unlocked.
                var missing = summary.IsBuiltIn ? _controller.Progress.GetMissingPacks(summary.RequiredPacks) : new List<string>();
                bool unlocked = missing.Count == 0;

                // Hybrid presets show how many packs are missing, for example 2 missing packs
                // gives a count of 2 in the label. Other locked presets show a generic locked
                // suffix.
                string rightCount = string.Equals(summary.Category, "hybrid", StringComparison.OrdinalIgnoreCase)
                    ? $"(缺{missing.Count}种轴)"
                    : "(未解锁)";
                string titleText = unlocked ? summary.Name : $"🔒 {summary.Name} {rightCount}";

                var item = new ToolStripMenuItem(titleText)
                {
                    Checked = isActive,
                    Enabled = unlocked
                };

                // The category submenu is also checked when it contains the active preset, so the
                // active one can be found from the top level.
                if (isActive) catMenu.Checked = true;

                // Locked items are disabled and get no click handler. Unlocked ones switch through
                // TrySwitchPresetFromTray, which prompts about unsaved edits.
                if (unlocked)
                {
                    var capturedId = summary.Id;
                    item.Click += (_, _) => TrySwitchPresetFromTray(capturedId);
                }

                catMenu.DropDownItems.Add(item);
            }
            presetsMenu.DropDownItems.Add(catMenu);
        }
        _trayMenu.Items.Add(presetsMenu);

        // A null or blank device id means the output follows the Windows default device.
        string activeDeviceId = _controller.Settings.Current.AudioDeviceId ?? "";
        var deviceMenu = new ToolStripMenuItem($"音频输出 ({_controller.AudioEngine.ActiveDeviceName})");

        var sysDefaultItem = new ToolStripMenuItem("跟随 Windows 系统默认设备")
        {
            Checked = string.IsNullOrWhiteSpace(activeDeviceId)
        };
        // An empty id is passed so the setting goes back to following the system default.
        sysDefaultItem.Click += (_, _) => _controller.SetAudioDevice("");
        deviceMenu.DropDownItems.Add(sysDefaultItem);
        deviceMenu.DropDownItems.Add(new ToolStripSeparator());

        foreach (var dev in PolyphonicMixerEngine.ListOutputDevices())
        {
            var subItem = new ToolStripMenuItem(dev.IsDefault ? $"{dev.Name} [系统默认]" : dev.Name)
            {
                Checked = !string.IsNullOrWhiteSpace(activeDeviceId) && dev.Id.Equals(activeDeviceId, StringComparison.OrdinalIgnoreCase)
            };
            var capturedDevId = dev.Id;
            subItem.Click += (_, _) => _controller.SetAudioDevice(capturedDevId);
            deviceMenu.DropDownItems.Add(subItem);
        }
        _trayMenu.Items.Add(deviceMenu);

        var progress = _controller.Progress.GetSnapshot();
        // Three label states: all packs unlocked shows total keystrokes; available credits shows
        // the credit count; otherwise it shows progress toward the next credit, such as 350/1,000.
        // Clicking opens the main window.
        var progressItem = new ToolStripMenuItem(progress.AllUnlocked
            ? $"轴体解锁：已全部解锁（累计敲击 {progress.TotalTypedKeystrokes:N0}）"
            : (progress.AvailableUnlockCredits > 0
                ? $"解锁次数：{progress.AvailableUnlockCredits} 次可用（点击打开预设库解锁）"
                : $"解锁次数：0 次（下 1 次进度 {progress.KeystrokesIntoCurrentTier:N0}/{progress.CurrentTierTarget:N0}）"));
        progressItem.Click += (_, _) => ShowOrActivateMainWindow();
        _trayMenu.Items.Add(progressItem);

        float currentDb = _controller.Settings.Current.MasterGainDb;
        // The format shows a sign and rounds to whole decibels, so 2.6 reads "+3", -4 reads "-4"
        // and 0 reads "0".
        var gainMenu = new ToolStripMenuItem($"全局主音量 ({currentDb:+0;-0;0} dB)");
        var gainOptions = new[] {
            ("较大 (+6 dB)", 6f),
            ("略大 (+3 dB)", 3f),
            ("标准 (0 dB)", 0f),
            ("柔和 (-4 dB)", -4f),
            ("轻声 (-8 dB)", -8f),
            ("极轻 (-14 dB)", -14f)
        };
        foreach (var (label, db) in gainOptions)
        {
            var item = new ToolStripMenuItem(label)
            {
                Checked = Math.Abs(currentDb - db) < 0.5f
            };
            var targetDb = db;
            item.Click += (_, _) => _controller.SetMasterGainDb(targetDb);
            gainMenu.DropDownItems.Add(item);
        }
        _trayMenu.Items.Add(gainMenu);

        _trayMenu.Items.Add(new ToolStripSeparator());

        var diagItem = new ToolStripMenuItem("检测运行环境");
        diagItem.Click += (_, _) => ShowRuntimeDiagnostic();
        _trayMenu.Items.Add(diagItem);

        var startupItem = new ToolStripMenuItem("开机自启动")
        {
            Checked = _controller.Settings.Current.StartWithWindows
        };
        startupItem.Click += (_, _) =>
        {
            _controller.UpdateAppSettings(startWithWindows: !_controller.Settings.Current.StartWithWindows);
        };
        _trayMenu.Items.Add(startupItem);

        // Unelevated processes get a relaunch action; elevated ones get a disabled status line
        // instead.
        if (!_controller.IsElevated)
        {
            var elevateItem = new ToolStripMenuItem("以管理员身份重启 (支持管理员窗口后台发声)");
            elevateItem.Click += (_, _) => RelaunchAsAdministrator();
            _trayMenu.Items.Add(elevateItem);
        }
        else
        {
            var elevatedInfo = new ToolStripMenuItem("✓ 管理员模式运行中 (支持全窗口后台发声)") { Enabled = false };
            _trayMenu.Items.Add(elevatedInfo);
        }

        var quitItem = new ToolStripMenuItem("退出 哒哒键音");
        quitItem.Click += (_, _) => ExitApp();
        _trayMenu.Items.Add(quitItem);
    }

    /// <summary>
    /// Re-runs all runtime checks on demand. A missing WebView2 leads to the install flow, and
    /// success opens the main window. Otherwise a summary box is shown.
    /// </summary>
    private void ShowRuntimeDiagnostic()
    {
        var runtimeReport = RuntimeCheckService.CheckAll();
        _webView2Available = runtimeReport.WebView2Ok;

        if (!runtimeReport.WebView2Ok)
        {
            using var dialog = new RuntimeInstallDialog(runtimeReport);
            dialog.ShowDialog();
            if (dialog.SelectedAction == RuntimeDialogAction.RuntimeInstalled)
            {
                _webView2Available = !string.IsNullOrWhiteSpace(RuntimeCheckService.DetectWebView2Version());
                if (_webView2Available)
                {
                    ShowOrActivateMainWindow();
                }
            }
        }
        else
        {
            // The first lines are always prefixed with a check mark; only the audio device line
            // switches between a pass and a fail marker.
            string audioLine = runtimeReport.AudioDeviceOk
                ? $"✓ 音频输出设备：{runtimeReport.AudioDeviceName}"
                : "✗ 未检测到可用音频输出设备（点击“确定”后可在 Windows 声音设置中检查）";

            var diagResult = System.Windows.Forms.MessageBox.Show(
                $"哒哒键音 KeyPop 运行环境检测结果：\n\n" +
                $"✓ .NET Framework：{runtimeReport.DotNetFrameworkVersion}（Windows 系统内置）\n" +
                $"✓ WebView2 Runtime：{runtimeReport.WebView2Version}\n" +
                $"✓ 系统安装器 winget：{(runtimeReport.WingetAvailable ? "可用" : "未安装（支持微软官方引导程序回退）")}\n" +
                $"✓ 音频引擎：{_controller.AudioEngine.EngineInfo}\n" +
                $"{audioLine}",
                "哒哒键音 运行环境检测",
                runtimeReport.AudioDeviceOk ? MessageBoxButtons.OK : MessageBoxButtons.OKCancel,
                runtimeReport.AudioDeviceOk ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

            if (!runtimeReport.AudioDeviceOk && diagResult == DialogResult.OK)
            {
                try
                {
                    Process.Start(new ProcessStartInfo("ms-settings:sound") { UseShellExecute = true });
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// A one-shot 250 ms timer defers creating the hidden form until after construction. The tick
    /// re-checks state in case the user already opened the window or began exiting in between.
    /// </summary>
    private void ScheduleBackgroundPrewarm()
    {
        var timer = new System.Windows.Forms.Timer { Interval = 250 };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            timer.Dispose();
            if (_exiting || !_webView2Available || _mainForm is not null)
                return;
            _mainForm = CreateMainForm(startHiddenPrewarm: true);
            _mainForm.Show();
        };
        timer.Start();
    }

    private MainForm CreateMainForm(bool startHiddenPrewarm)
    {
        var form = new MainForm(
            _controller,
            () => ExitApp(),
            RelaunchAsAdministrator,
            startHiddenPrewarm);

        // Closing clears the reference so the next show creates a new form. Unless CloseToTray is
        // set or shutdown is already running, closing the window also exits the whole program.
        form.FormClosed += (_, _) =>
        {
            _mainForm = null;
            if (!_exiting && !_controller.Settings.Current.CloseToTray)
            {
                ExitApp();
            }
        };
        return form;
    }

    /// <summary>
    /// Shared entry point for tray clicks, menu items, the diagnostic and the cross-process show
    /// message. Without WebView2 it re-checks, offers the install dialog and returns if the runtime
    /// is still absent. Otherwise it either creates a visible form or restores the existing one.
    /// </summary>
    public void ShowOrActivateMainWindow()
    {
        if (_exiting) return;

        if (!_webView2Available)
        {
            var runtimeReport = RuntimeCheckService.CheckAll();
            _webView2Available = runtimeReport.WebView2Ok;
            if (!_webView2Available)
            {
                using var dialog = new RuntimeInstallDialog(runtimeReport);
                dialog.ShowDialog();
                if (dialog.SelectedAction == RuntimeDialogAction.RuntimeInstalled)
                {
                    _webView2Available = !string.IsNullOrWhiteSpace(RuntimeCheckService.DetectWebView2Version());
                }
                if (!_webView2Available) return;
            }
        }

        if (_mainForm is null || _mainForm.IsDisposed)
        {
            _mainForm = CreateMainForm(startHiddenPrewarm: false);
            _mainForm.Show();
        }
        else
        {
            _mainForm.RestoreFromTray();
        }
    }

    /// <summary>
    /// Returns true when there is nothing to save or the user chooses to continue. Yes saves the
    /// active preset first, No continues without saving, and Cancel returns false so the caller
    /// aborts.
    /// </summary>
    private bool ConfirmUnsavedBeforeAction(string actionDesc)
    {
        if (!_controller.HasUnsavedChanges) return true;

        var res = System.Windows.Forms.MessageBox.Show(
            $"当前自定义方案「{_controller.ActivePreset.Name}」有未保存的修改，{actionDesc}前是否保存？\n\n" +
            $"选择“是”保存后继续，“否”放弃修改继续，“取消”返回。",
            "未保存的方案修改",
            System.Windows.Forms.MessageBoxButtons.YesNoCancel,
            System.Windows.Forms.MessageBoxIcon.Question);

        if (res == System.Windows.Forms.DialogResult.Cancel) return false;
        if (res == System.Windows.Forms.DialogResult.Yes)
        {
            _controller.SaveActivePreset();
        }
        return true;
    }

    private void TrySwitchPresetFromTray(string presetId)
    {
        // Choosing the already-active preset does nothing, so no prompt appears.
        if (presetId.Equals(_controller.ActivePreset.Id, StringComparison.OrdinalIgnoreCase)) return;
        if (!ConfirmUnsavedBeforeAction("切换预设")) return;
        _controller.SwitchPreset(presetId);
    }

    private void RelaunchAsAdministrator()
    {
        if (_exiting || _controller.IsElevated) return;

        if (!ConfirmUnsavedBeforeAction("以管理员身份重启")) return;

        try
        {
            string exePath = System.Windows.Forms.Application.ExecutablePath;
            // The "runas" verb with shell execute starts a new copy through the UAC elevation
            // prompt, with the --wait-restart argument. This instance exits only after
            // Process.Start returns without throwing.
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = "--wait-restart",
                UseShellExecute = true,
                Verb = "runas"
            });
            // The unsaved prompt is skipped because the user already answered it above.
            ExitApp(skipUnsavedPrompt: true);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // User cancelled UAC.
        }
        catch (Exception ex)
        {
            // Any other launch failure is reported, and the current instance keeps running.
            System.Windows.Forms.MessageBox.Show("无法以管理员身份重启：" + ex.Message, "哒哒键音 提权提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ExitApp(bool skipUnsavedPrompt = false)
    {
        if (_exiting) return;

        if (!skipUnsavedPrompt)
        {
            if (!ConfirmUnsavedBeforeAction("退出程序")) return;
        }

        // Set before closing the form, so the form's FormClosed handler sees the flag and does not
        // call ExitApp again.
        _exiting = true;
        _uipiCheckTimer?.Stop();
        _uipiCheckTimer?.Dispose();
        try
        {
            if (_mainForm is not null && !_mainForm.IsDisposed)
            {
                _mainForm.ForceClose();
            }
        }
        catch { }

        // Hiding the icon before disposing it removes it from the notification area right away.
        if (_trayIcon is not null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }
        _trayMenu?.Dispose();
        _enabledIcon?.Dispose();
        _mutedIcon?.Dispose();
        // Mono's X11 driver throws when it destroys the handle of a NativeWindow that is not a
        // control; the window is then left to process exit, and the message loop still ends.
        try { _ipcWindow?.Dispose(); }
        catch (InvalidCastException) { }

        _controller?.Dispose();

        // Runs only after the controller and every owned UI resource have been released, then ends
        // the message loop.
        ExitThread();
    }
}

/// <summary>
/// Invisible top-level window that reacts to one registered window message by invoking the supplied
/// callback. Another process that registers the same message name gets the same id and can post it
/// here.
/// </summary>
internal sealed class SingleInstanceWindow : NativeWindow, IDisposable
{
    public const string ShowMessageName = "FenroRio_ShowMainWindow_WM";
    /// <summary>
    /// RegisterWindowMessage returns the same id for the same string in every process, which is
    /// what lets instances address each other.
    /// </summary>
    public static readonly uint ShowMessageId = RegisterWindowMessage(ShowMessageName);

    private readonly Action _onShow;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string lpString);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ChangeWindowMessageFilterEx(IntPtr hWnd, uint message, uint action, IntPtr pChangeFilterStruct);

    public SingleInstanceWindow(Action onShow)
    {
        _onShow = onShow;
        CreateHandle(new CreateParams { Caption = "FenroRioSingleInstanceReceiver" });
        // Action 1 (MSGFLT_ALLOW) lets this message through UIPI filtering from lower-privilege
        // processes when this one runs elevated. Failures are ignored, so the window still works
        // for same-level senders.
        try { ChangeWindowMessageFilterEx(Handle, ShowMessageId, 1, IntPtr.Zero); }
        catch { }
    }

    /// <summary>
    /// Only the registered id triggers the callback; all other messages go to default processing.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == (int)ShowMessageId)
        {
            _onShow();
        }
        else
        {
            base.WndProc(ref m);
        }
    }

    /// <summary>
    /// The handle is destroyed only if it was created, so a second Dispose call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (Handle != IntPtr.Zero)
        {
            DestroyHandle();
        }
    }
}
