/*
 * Shown when the WebView2 Runtime is missing. It offers a silent winget install, or the
 * Microsoft bootstrapper page when winget is absent, tray-only mode, or leaving the program.
 * The chosen path is read back through SelectedAction.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using FenroRio.Services;

namespace FenroRio.UI;

/// <summary>
///     运行环境对话框的结果
/// </summary>
public enum RuntimeDialogAction
{
    ContinueTrayOnly,
    RuntimeInstalled,
    ExitApp
}

/// <summary>
///     缺少 WebView2 Runtime 时的安装引导窗口
/// </summary>
public sealed class RuntimeInstallDialog : Form
{
    private const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    private readonly RuntimeCheckReport _report;
    private readonly Label _status;
    private readonly Button _installButton;
    private bool _bootstrapperOpened;

    /// <summary>关闭窗口（含右上角关闭）时默认仅托盘运行</summary>
    public RuntimeDialogAction SelectedAction { get; private set; } = RuntimeDialogAction.ContinueTrayOnly;

    public RuntimeInstallDialog(RuntimeCheckReport report)
    {
        _report = report;
        Text = "哒哒键音 运行环境";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 220);

        var info = new Label
        {
            Location = new Point(16, 14),
            Size = new Size(428, 110),
            Text = "主界面需要 Microsoft Edge WebView2 Runtime，本机未检测到。\n\n" +
                   $".NET Framework：{report.DotNetFrameworkVersion}\n" +
                   $"系统安装器 winget：{(report.WingetAvailable ? "可用" : "未安装")}\n\n" +
                   "未安装时按键音仍可在托盘中正常使用。"
        };
        _status = new Label { Location = new Point(16, 128), Size = new Size(428, 36) };
        _installButton = new Button { Text = report.WingetAvailable ? "一键安装" : "打开官方下载", Location = new Point(16, 174), Size = new Size(130, 32) };
        var trayButton = new Button { Text = "仅托盘运行", Location = new Point(160, 174), Size = new Size(130, 32) };
        var exitButton = new Button { Text = "退出", Location = new Point(314, 174), Size = new Size(130, 32) };

        _installButton.Click += async (_, _) => await OnInstallClickedAsync();
        trayButton.Click += (_, _) => Finish(RuntimeDialogAction.ContinueTrayOnly);
        exitButton.Click += (_, _) => Finish(RuntimeDialogAction.ExitApp);

        Controls.AddRange(new Control[] { info, _status, _installButton, trayButton, exitButton });
        AcceptButton = _installButton;
        CancelButton = trayButton;
    }

    private void Finish(RuntimeDialogAction action)
    {
        SelectedAction = action;
        Close();
    }

    /// <summary>
    ///     有 winget 时静默安装并等待结束；没有时打开微软引导程序页面，用户装好后再点一次确认
    /// </summary>
    private async Task OnInstallClickedAsync()
    {
        if (!_report.WingetAvailable)
        {
            if (_bootstrapperOpened)
            {
                Finish(RuntimeDialogAction.RuntimeInstalled);
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(BootstrapperUrl) { UseShellExecute = true });
                _bootstrapperOpened = true;
                _installButton.Text = "我已安装完成";
                _status.Text = "请在浏览器中下载并运行引导程序，完成后点击“我已安装完成”。";
            }
            catch (Exception ex)
            {
                _status.Text = $"无法打开下载页面：{ex.Message}";
            }
            return;
        }

        _installButton.Enabled = false;
        _status.Text = "正在通过 winget 安装 WebView2 Runtime，请稍候……";
        int exitCode;
        try
        {
            exitCode = await Task.Run(() =>
            {
                var psi = new ProcessStartInfo("winget",
                    "install --id Microsoft.EdgeWebView2Runtime -e --silent --accept-source-agreements --accept-package-agreements")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var process = Process.Start(psi);
                process!.WaitForExit();
                return process.ExitCode;
            });
        }
        catch (Exception ex)
        {
            _status.Text = $"安装启动失败：{ex.Message}";
            _installButton.Enabled = true;
            return;
        }

        if (exitCode == 0)
        {
            Finish(RuntimeDialogAction.RuntimeInstalled);
            return;
        }
        _status.Text = $"winget 安装未完成（退出码 {exitCode}），可重试或先仅托盘运行。";
        _installButton.Enabled = true;
    }
}
