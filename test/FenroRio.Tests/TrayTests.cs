/*
 * Starts the tray context as Program does, continues past the runtime dialog into the tray when
 * WebView2 is missing, clicks the tray menu's quit item and checks that the message loop ends.
 * The run gets its own application domain, so WinForms starts on the tray's thread there as it
 * does in the program, whatever windows earlier tests opened.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FenroRio.UI;
using Xunit;

namespace FenroRio.Tests;

[Collection("Data folder")]
public class TrayTests
{
    [Fact]
    public void QuitItem_EndsMessageLoop()
    {
        Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data"));
        AppDomain domain = AppDomain.CreateDomain("tray", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.DoCallBack(RunTrayAndQuit);
            Assert.Null(domain.GetData("failure"));
            Assert.Equal(true, domain.GetData("quitClicked"));
            Assert.Equal(true, domain.GetData("loopEnded"));
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }

    private static void RunTrayAndQuit()
    {
        var flags = BindingFlags.Instance | BindingFlags.NonPublic;
        TrayAppContext? context = null;
        bool quitClicked = false;
        // Clicks “仅托盘运行” while the runtime dialog is open, then, once the tray runs, the quit
        // item of the menu that a right click would build.
        EventHandler onIdle = (_, _) =>
        {
            var dialog = Application.OpenForms.OfType<RuntimeInstallDialog>().FirstOrDefault();
            if (dialog is not null)
            {
                dialog.Controls.OfType<Button>().Single(b => b.Text == "仅托盘运行").PerformClick();
                return;
            }
            if (context is null || quitClicked) return;
            quitClicked = true;
            typeof(TrayAppContext).GetMethod("RebuildTrayMenu", flags)!.Invoke(context, null);
            var menu = (ContextMenuStrip)typeof(TrayAppContext).GetField("_trayMenu", flags)!.GetValue(context);
            menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "退出 哒哒键音").PerformClick();
        };
        var thread = new Thread(() =>
        {
            try
            {
                Application.Idle += onIdle;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                context = new TrayAppContext(startMinimized: false);
                Application.Run(context);
                AppDomain.CurrentDomain.SetData("loopEnded", true);
            }
            catch (Exception ex) { AppDomain.CurrentDomain.SetData("failure", ex.ToString()); }
            finally { Application.Idle -= onIdle; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        thread.Join(60_000);
        AppDomain.CurrentDomain.SetData("quitClicked", quitClicked);
    }
}
