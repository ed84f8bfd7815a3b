using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

/// <summary>
/// Install reaches the report for 91 and then rolls back here, since Mono cannot set Windows
/// access rules (shared/PLATFORM.md).
/// </summary>
public class InstallTests
{
    public InstallTests() { Sandbox.Reset(); }

    private static string Installed(string relative)
    {
        return Path.Combine(Installer.InstallDir, relative);
    }

    private static Exception Install(Action<int, string> report,
        CancellationToken cancellation = default(CancellationToken))
    {
        return Record.Exception(() => Installer.Install(new Sandbox.Reports(report),
            cancellation));
    }

    /// <summary>
    /// Runs at91 inside the report for 91 and expects the rollback that follows.
    /// </summary>
    private static List<string> InstallUntil91(Action at91)
    {
        var messages = new List<string>();
        bool reached = false;
        Exception error = Install((value, message) => {
            messages.Add(message);
            if (value == 91) { reached = true; at91(); }
        });
        Assert.True(reached, error == null ? "No error." : error.ToString());
        Assert.IsType<PlatformNotSupportedException>(error);
        Assert.Empty(Sandbox.Workspaces());
        return messages;
    }

    [Fact]
    public void FreshInstallPlacesEveryRequiredFileThenRollsBack()
    {
        Sandbox.WriteFirefox(Sandbox.Firefox);
        var required = (string[])typeof(Installer).GetField("Required",
            BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        InstallUntil91(() => {
            Assert.All(required, file => Assert.True(File.Exists(Installed(file)), file));
            Assert.True(Installer.IsUsableFirefox(Installed("runtime/firefox"), true));
        });
        Assert.Empty(Sandbox.InstalledFiles());
    }

    [Fact]
    public void InstallOverAnExistingInstallKeepsSettingsAndRestoresOldFiles()
    {
        Sandbox.WriteFirefox(Sandbox.Firefox);
        Directory.CreateDirectory(Installed("runtime/firefox"));
        File.WriteAllText(Installed("runtime/firefox/application.ini"), "old browser");
        File.WriteAllText(Installed("Scales.exe"), "old scales");
        File.WriteAllText(Installed("bot-config.json"), "own settings");
        InstallUntil91(() => {
            Assert.StartsWith("Sample payload", File.ReadAllText(Installed("Scales.exe")));
            Assert.Equal("own settings", File.ReadAllText(Installed("bot-config.json")));
            Assert.True(File.Exists(Path.Combine(Sandbox.Workspaces().Single(), "r",
                "firefox-runtime", "application.ini")));
        });
        Assert.Equal("old scales", File.ReadAllText(Installed("Scales.exe")));
        Assert.Equal("own settings", File.ReadAllText(Installed("bot-config.json")));
        Assert.Equal(new[] { "application.ini" }, Directory.GetFiles(
            Installed("runtime/firefox")).Select(Path.GetFileName));
    }

    [Fact]
    public void UsableInstalledRuntimeIsReusedWithoutStagingABrowser()
    {
        // No Mozilla Firefox folder exists, so any other path would try the download and fail.
        Sandbox.WriteFirefox(Installed("runtime/firefox"));
        List<string> messages = InstallUntil91(() => Assert.False(Directory.Exists(
            Path.Combine(Sandbox.Workspaces().Single(), "p", "runtime", "firefox"))));
        Assert.Contains("Using Firefox already installed for AirPoint…", messages);
        Assert.True(Installer.IsUsableFirefox(Installed("runtime/firefox"), true));
    }

    [Fact]
    public void OpenPosRefusesBeforeAnythingChanges()
    {
        Sandbox.WriteFirefox(Sandbox.Firefox);
        Sandbox.OpenPos();
        Installer.RefuseIfPosOpen = true;
        Assert.IsType<PosOpenException>(Install((value, message) => { }));
        Assert.Empty(Sandbox.InstalledFiles());
        Assert.Empty(Sandbox.Workspaces());
        File.SetLastWriteTime(Sandbox.PosMarker, DateTime.Now.AddMinutes(-5));
        Assert.False(Installer.PosOpen());
    }

    [Fact]
    public void CancelDuringFileMovesUndoesThem()
    {
        Sandbox.WriteFirefox(Sandbox.Firefox);
        var cancellation = new CancellationTokenSource();
        int movedBeforeCancel = 0;
        Exception error = Install((value, message) => {
            if (value == 66) {
                movedBeforeCancel = Sandbox.InstalledFiles().Length;
                cancellation.Cancel();
            }
        }, cancellation.Token);
        Assert.IsType<OperationCanceledException>(error);
        Assert.Equal(1, movedBeforeCancel);
        Assert.Empty(Sandbox.InstalledFiles());
        Assert.Empty(Sandbox.Workspaces());
    }

    [Fact]
    public void OnlyOldWorkspacesWithoutRecoveryAreRemoved()
    {
        Sandbox.WriteFirefox(Sandbox.Firefox);
        string stale = Path.Combine(Sandbox.ProgramFiles, ".ap-stale");
        string recovery = Path.Combine(Sandbox.ProgramFiles, ".ap-recovery");
        string recent = Path.Combine(Sandbox.ProgramFiles, ".ap-recent");
        Directory.CreateDirectory(stale);
        Directory.CreateDirectory(Path.Combine(recovery, "r"));
        Directory.CreateDirectory(recent);
        Directory.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddHours(-1));
        Directory.SetLastWriteTimeUtc(recovery, DateTime.UtcNow.AddHours(-1));
        Install((value, message) => { });
        Assert.Equal(new[] { recent, recovery },
            Sandbox.Workspaces().OrderBy(path => path));
    }
}
