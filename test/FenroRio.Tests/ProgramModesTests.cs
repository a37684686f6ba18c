/*
 * Runs the built FenroRio.exe in its headless modes, as the README command does, and checks the
 * exit codes and the report files they write.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FenroRio.Tests;

public class ProgramModesTests
{
    private static readonly string ExeDir = AppDomain.CurrentDomain.BaseDirectory;

    private static int RunExe(string args)
    {
        bool mono = Type.GetType("Mono.Runtime") != null;
        string exe = Path.Combine(ExeDir, "FenroRio.exe");
        var psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? $"\"{exe}\" {args}" : args)
        {
            UseShellExecute = false,
            WorkingDirectory = ExeDir
        };
        using var process = Process.Start(psi)!;
        Assert.True(process.WaitForExit(240_000), "FenroRio.exe did not finish");
        return process.ExitCode;
    }

    /// <summary>Runs one headless mode and returns its exit code with the report it wrote.</summary>
    private static (int Code, string Report) RunMode(string args, string reportName)
    {
        string report = Path.Combine(ExeDir, reportName);
        File.Delete(report);
        int code = RunExe(args);
        return (code, File.ReadAllText(report));
    }

    [Fact]
    public void SelfTest_ExitCodeMatchesReport()
    {
        var (code, text) = RunMode("--self-test", "selftest_report.txt");
        Assert.StartsWith("[PASS] OS built-in .NET Framework", text);
        if (string.IsNullOrEmpty(Services.RuntimeCheckService.DetectWebView2Version()))
        {
            // Without WebView2 the first check fails and stops the run.
            Assert.Equal(1, code);
            Assert.Contains("[FAIL] System.Exception: ASSERT FAILED: WebView2 Runtime", text);
        }
        else
        {
            Assert.Equal(text.Contains("[FAIL]") ? 1 : 0, code);
        }
    }

    [Fact]
    public void CheckRuntime_WritesReportAndExitsByWebView2()
    {
        var (code, text) = RunMode("--check-runtime", "runtime_report.txt");
        bool webView2 = !string.IsNullOrEmpty(Services.RuntimeCheckService.DetectWebView2Version());
        Assert.Equal(webView2 ? 0 : 2, code);
        Assert.Contains(webView2 ? "(Ok=True)" : "WebView2=MISSING (Ok=False)", text);
        Assert.Contains("DotNetFramework=", text);
    }
}
