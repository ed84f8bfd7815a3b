using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Needs a display: the README runs the tests under Xvfb.
/// </summary>
public class SetupFormTests
{
    public SetupFormTests() { Sandbox.Reset(); }

    /// <summary>
    /// Runs start, which runs the message loop, and calls tick with the setup window every 100 ms;
    /// after 30 seconds it ends the loop and returns false.
    /// </summary>
    private static bool RunWindow(Action start, Action<SetupForm> tick)
    {
        var watch = Stopwatch.StartNew();
        bool timedOut = false;
        using (var timer = new Timer { Interval = 100 }) {
            timer.Tick += (sender, e) => {
                SetupForm form = Application.OpenForms.OfType<SetupForm>().FirstOrDefault();
                if (watch.Elapsed > TimeSpan.FromSeconds(30)) {
                    timer.Stop();
                    timedOut = true;
                    Application.ExitThread();
                } else if (form != null) {
                    tick(form);
                }
            };
            timer.Start();
            start();
        }
        return !timedOut;
    }

    [Fact]
    public void FailureIsShownAndLoggedAndRetryInstallsAgain()
    {
        Sandbox.WriteFirefox(Sandbox.Firefox);
        Sandbox.OpenPos();
        long logged = File.Exists(Installer.LogPath)
            ? new FileInfo(Installer.LogPath).Length : 0;
        var shown = new List<string>();
        Action main = () => typeof(Program).Assembly.EntryPoint.Invoke(null, null);
        Assert.True(RunWindow(main, form => {
            Button button = form.Controls.OfType<Button>().Single();
            if (button.Text != "Retry") { return; }
            shown.Add(form.Controls.OfType<Label>().Single().Text);
            if (shown.Count == 1) {
                File.Delete(Sandbox.PosMarker);
                button.PerformClick();
            } else {
                form.Close();
            }
        }));
        Assert.Equal(new[] {
            new PosOpenException().Message + " Details are in " + Installer.LogPath + ".",
            new PlatformNotSupportedException().Message + " Details are in " +
                Installer.LogPath + "." }, shown);
        string log = File.ReadAllText(Installer.LogPath).Substring((int)logged);
        Assert.Contains("PosOpenException", log);
        Assert.Contains("PlatformNotSupportedException", log);
    }

    [Fact]
    public void CancelRollsBackAndClosesTheWindow()
    {
        Sandbox.WriteFirefox(Sandbox.Firefox);
        var form = new SetupForm();
        form.Shown += (sender, e) => form.Controls.OfType<Button>().Single().PerformClick();
        Assert.True(RunWindow(() => Application.Run(form), window => { }));
        Assert.Empty(Sandbox.Workspaces());
        Assert.Empty(Sandbox.InstalledFiles());
    }
}
