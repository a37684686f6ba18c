/*
 * The main window: a WebView2 page (the embedded wwwroot files, unpacked beside the WebView2 data
 * folder) that talks to the controller by JSON web messages. Each page message {id, type, payload}
 * is answered with {id, ok, result|error}; controller state changes, physical key events and
 * progress updates are pushed as {type: "state" | "key" | "progress"}. When CloseToTray is set,
 * closing only hides the window; ForceClose is used by the tray when the program exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FenroRio.Audio;
using FenroRio.Models;
using FenroRio.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace FenroRio.UI;

/// <summary>
///     WebView2 主窗口
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    ///     camelCase 输出；字典键（如按键 ID KeyW、Space）保持原样
    /// </summary>
    public static JsonSerializerSettings CamelJson { get; } = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver
        {
            NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false, OverrideSpecifiedNames = false }
        }
    };

    private static readonly JsonSerializer CamelSerializer = JsonSerializer.Create(CamelJson);

    private const string ResourcePrefix = "FenroRio.wwwroot.";
    private const string VirtualHost = "app.fenrorio";

    private readonly FenroRioController _controller;
    private readonly Action _exit;
    private readonly Action _relaunchAdmin;
    private bool _startHidden;
    private bool _forceClose;
    private WebView2? _webView;

    public MainForm(FenroRioController controller, Action exit, Action relaunchAdmin, bool startHiddenPrewarm)
    {
        _controller = controller;
        _exit = exit;
        _relaunchAdmin = relaunchAdmin;
        _startHidden = startHiddenPrewarm;

        Text = "哒哒键音";
        Width = 1280;
        Height = 820;
        StartPosition = FormStartPosition.CenterScreen;
        Icon = IconHelper.CreateKeycapIcon(true);
        if (_startHidden)
        {
            // 预热时不闪现窗口：透明且不进任务栏，Shown 后立即隐藏
            Opacity = 0;
            ShowInTaskbar = false;
        }

        _controller.StateChanged += OnStateChanged;
        _controller.PhysicalKeyEvent += OnPhysicalKey;
        _controller.ProgressUpdated += OnProgress;
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        try
        {
            string dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroRio");
            string webRoot = ExtractWebRoot(Path.Combine(dataRoot, "wwwroot"));
            _webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_webView);
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dataRoot, "WebView2"));
            await _webView.EnsureCoreWebView2Async(env);
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(VirtualHost, webRoot, CoreWebView2HostResourceAccessKind.Allow);
            _webView.CoreWebView2.WebMessageReceived += (_, args) => Post(HandleWebMessage(args.WebMessageAsJson));
            _webView.CoreWebView2.Navigate($"https://{VirtualHost}/index.html");
        }
        catch (Exception ex)
        {
            Controls.Add(new Label { Dock = DockStyle.Fill, Text = "主界面加载失败：" + ex.Message });
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_startHidden)
        {
            Hide();
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_forceClose && e.CloseReason == CloseReason.UserClosing && _controller.Settings.Current.CloseToTray)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        _controller.StateChanged -= OnStateChanged;
        _controller.PhysicalKeyEvent -= OnPhysicalKey;
        _controller.ProgressUpdated -= OnProgress;
        base.OnFormClosing(e);
    }

    /// <summary>
    ///     从托盘恢复显示（含预热后的首次显示）
    /// </summary>
    public void RestoreFromTray()
    {
        if (_startHidden)
        {
            _startHidden = false;
            Opacity = 1;
            ShowInTaskbar = true;
        }
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    ///     退出程序时关闭窗口，不受“关闭到托盘”影响
    /// </summary>
    public void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    /// <summary>
    ///     处理页面消息 {id, type, payload}，返回 {id, ok, result|error}
    /// </summary>
    internal JObject HandleWebMessage(string json)
    {
        JObject msg = JObject.Parse(json);
        var reply = new JObject { ["id"] = msg["id"], ["type"] = "reply" };
        try
        {
            JObject p = msg["payload"] as JObject ?? new JObject();
            object? result = Dispatch(msg.Value<string>("type") ?? "", p);
            reply["ok"] = true;
            reply["result"] = result == null ? JValue.CreateNull() : JToken.FromObject(result, CamelSerializer);
        }
        catch (Exception ex)
        {
            reply["ok"] = false;
            reply["error"] = ex.Message;
        }
        return reply;
    }

    private object? Dispatch(string type, JObject p)
    {
        switch (type)
        {
            case "getState": return BuildState();
            case "keyEvent": _controller.HandleKeyEvent(p.Value<string>("keyId")!, p.Value<bool>("isDown"), false); return null;
            case "auditionPresetKey": _controller.AuditionPresetKey(p.Value<string>("presetId")!, p.Value<string>("keyId")!, p.Value<bool>("isDown")); return null;
            case "auditionCombined": _controller.AuditionCombined(p.Value<string>("keyId")!); return null;
            case "auditionSwitchRole": _controller.AuditionSwitchRole(p.Value<string>("switchId")!, p.Value<string>("role")!, p.Value<bool>("isDown")); return null;
            case "auditionSound": _controller.AuditionRawSoundRef(p.Value<string>("soundRef")!); return null;
            case "setEnabled": _controller.SetEnabled(p.Value<bool>("enabled")); return null;
            case "setMasterGain": _controller.SetMasterGainDb(p.Value<float>("gainDb")); return null;
            case "setAudioDevice": _controller.SetAudioDevice(p.Value<string>("deviceId") ?? ""); return null;
            case "switchPreset": _controller.SwitchPreset(p.Value<string>("presetId")!); return null;
            case "savePreset": _controller.SaveActivePreset(); return null;
            case "revertPreset": _controller.RevertActivePreset(); return null;
            case "clonePreset":
                return _controller.CloneToCustomPreset(p.Value<string>("name")!, p.Value<string>("basePresetId"), p.Value<bool?>("useWorkingCopy") ?? false);
            case "updatePresetMeta": _controller.UpdateActivePresetMeta(p.Value<string>("name")!, p.Value<string>("description") ?? ""); return null;
            case "updateGlobal":
                _controller.UpdateGlobalSettings(p.Value<float?>("pitchKey"), p.Value<float?>("gainDb"), p.Value<string>("defaultDownSound"),
                    p.Value<string>("defaultUpSound"), p.Value<bool?>("clearUpSound"), p.Value<bool?>("enableKeyUp"), p.Value<bool?>("humanize"),
                    p.Value<bool?>("stereoSpread"), p.Value<bool?>("resetAllKeySounds") ?? false);
                return null;
            case "unlockPreset":
            {
                bool ok = _controller.TryUnlockPresetAndSwitch(p.Value<string>("presetId")!, out int spent, out List<string> unlocked, out string error);
                return new { ok, spentCredits = spent, newlyUnlocked = unlocked, error };
            }
            case "unlockPack":
            {
                bool ok = _controller.TryUnlockSinglePack(p.Value<string>("packId")!, out int spent, out string error);
                return new { ok, spentCredits = spent, error };
            }
            case "saveSwitch": return _controller.SaveCustomSwitch(p["switch"]!.ToObject<SwitchPackConfig>()!);
            case "deleteSwitch": return _controller.DeleteCustomSwitch(p.Value<string>("switchId")!);
            case "applyPackTimbre": _controller.ApplyBuiltInPackTimbre(p.Value<string>("packId")!, p.Value<bool>("overwriteCustomKeys")); return null;
            case "applySwitchToKeys": _controller.ApplySwitchToKeys(KeyIds(p), p.Value<string>("switchId")!); return null;
            case "updateKeys":
                _controller.UpdateKeysOverride(KeyIds(p), p["patch"]!.ToObject<KeySoundOverride>()!,
                    Flag(p, "applyDownSound"), Flag(p, "applyUpSound"), Flag(p, "applyDownPitch"), Flag(p, "applyUpPitch"),
                    Flag(p, "applyDownGain"), Flag(p, "applyUpGain"), Flag(p, "applyKeyMute"), Flag(p, "applyDownMute"), Flag(p, "applyUpMute"));
                return null;
            case "resetKeys": _controller.ResetKeysToDefault(KeyIds(p)); return null;
            case "borrowKeys": _controller.BorrowKeysToActive(p.Value<string>("sourcePresetId")!, KeyIds(p)); return null;
            case "importWav":
            {
                string? path = PickOpenFile("WAV 音频 (*.wav)|*.wav");
                return path == null ? null : _controller.ImportWavToActive(path, KeyIds(p), p.Value<string>("phase") ?? "down");
            }
            case "exportPreset":
            {
                string id = p.Value<string>("presetId") ?? _controller.ActivePreset.Id;
                string? path = PickSaveFile(id + ".zip");
                return path == null ? null : _controller.Presets.ExportPresetToZip(id, path, _controller.Switches);
            }
            case "exportSwitch":
            {
                string id = p.Value<string>("switchId")!;
                string? path = PickSaveFile(id + ".zip");
                return path == null ? null : _controller.Switches.ExportSwitchToZip(id, path);
            }
            case "importZip":
            {
                string? path = PickOpenFile("ZIP 压缩包 (*.zip)|*.zip");
                return path == null ? null : ImportZip(path);
            }
            case "updateAppSettings":
                _controller.UpdateAppSettings(p.Value<string>("theme"), p.Value<bool?>("closeToTray"), p.Value<bool?>("startWithWindows"),
                    p.Value<bool?>("repeatOnHold"), p.Value<float?>("masterGainDb"), p.Value<string>("keyboardLayout"),
                    p.Value<string>("uiSkin"), p.Value<string>("keyboardSkin"));
                return null;
            case "rescanKeyboard": return _controller.RescanHardwareKeyboard();
            case "relaunchAdmin": _relaunchAdmin(); return null;
            case "hide": Hide(); return null;
            case "exit": _exit(); return null;
            default: throw new InvalidOperationException("未知消息类型：" + type);
        }
    }

    /// <summary>
    ///     按压缩包内容分流：方案包连同内置轴体一起导入，轴体包装入轴体库
    /// </summary>
    private object ImportZip(string path)
    {
        switch (PresetService.DetectZipPackageKind(path))
        {
            case ZipPackageKind.Preset:
            {
                var result = _controller.Presets.ImportPresetFromZipWithSwitches(path, _controller.Switches);
                return new { kind = "preset", result.Preset.Id, result.Preset.Name, result.InstalledSwitchCount, result.ReusedSwitchCount };
            }
            case ZipPackageKind.Switch:
            {
                var result = _controller.Switches.ImportSwitchFromZip(path);
                return new { kind = "switch", result };
            }
            default:
                throw new InvalidDataException("无法识别的压缩包：既不是键音方案也不是轴体包");
        }
    }

    private object BuildState()
    {
        var summaries = _controller.Presets.ListSummaries();
        return new
        {
            settings = _controller.Settings.Current,
            activePreset = _controller.ActivePreset,
            hasUnsavedChanges = _controller.HasUnsavedChanges,
            presets = summaries.Select(s => new { summary = s, unlocked = _controller.IsPresetUnlocked(s.Id) }),
            switches = _controller.Switches.ListAllSwitches(),
            progress = _controller.Progress.GetSnapshot(),
            keyboard = _controller.DetectedKeyboard,
            keys = KeyCatalog.AllKeys,
            audioDevices = PolyphonicMixerEngine.ListOutputDevices(),
            engineInfo = _controller.AudioEngine.EngineInfo,
            isElevated = _controller.IsElevated,
            inputRegistered = _controller.InputListener.IsRegistered
        };
    }

    private static IReadOnlyList<string> KeyIds(JObject p) => p["keyIds"]?.ToObject<List<string>>() ?? new List<string>();

    private static bool Flag(JObject p, string name) => p.Value<bool?>(name) ?? false;

    private string? PickOpenFile(string filter)
    {
        using var dialog = new OpenFileDialog { Filter = filter };
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
    }

    private string? PickSaveFile(string fileName)
    {
        using var dialog = new SaveFileDialog { Filter = "ZIP 压缩包 (*.zip)|*.zip", FileName = fileName };
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
    }

    private void OnStateChanged() => Post(new JObject { ["type"] = "state", ["state"] = JToken.FromObject(BuildState(), CamelSerializer) });

    private void OnPhysicalKey(string keyId, bool isDown) => Post(new JObject { ["type"] = "key", ["keyId"] = keyId, ["isDown"] = isDown });

    private void OnProgress(ProgressSnapshot snapshot, int newCredits) =>
        Post(new JObject { ["type"] = "progress", ["progress"] = JToken.FromObject(snapshot, CamelSerializer), ["newCredits"] = newCredits });

    /// <summary>
    ///     控制器事件可能来自后台线程，统一切回 UI 线程再发给页面
    /// </summary>
    private void Post(JObject message)
    {
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => Post(message)));
            return;
        }
        _webView?.CoreWebView2?.PostWebMessageAsJson(message.ToString(Formatting.None));
    }

    /// <summary>
    ///     把内嵌的 wwwroot 资源写到本地文件夹，供 WebView2 虚拟主机映射
    /// </summary>
    private static string ExtractWebRoot(string dir)
    {
        Directory.CreateDirectory(dir);
        Assembly asm = typeof(MainForm).Assembly;
        foreach (string name in asm.GetManifestResourceNames().Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)))
        {
            using Stream src = asm.GetManifestResourceStream(name)!;
            using FileStream dst = File.Create(Path.Combine(dir, name.Substring(ResourcePrefix.Length)));
            src.CopyTo(dst);
        }
        return dir;
    }
}
