using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

public class RuleTests
{
    public RuleTests() { Sandbox.Reset(); }

    private static ZipArchive Archive(params string[] names)
    {
        var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true)) {
            foreach (string name in names) { archive.CreateEntry(name); }
        }
        stream.Position = 0;
        return new ZipArchive(stream, ZipArchiveMode.Read);
    }

    [Fact]
    public void SelectPayloadPrefersX86CopiesOnlyOn32Bit()
    {
        using (ZipArchive common = Archive("Scales.exe", "server.js",
            "runtime/firefox/xul.dll", "XPDRVx64/XPDRVx64.INF"))
        using (ZipArchive x86 = Archive("scales.EXE", "runtime/node/node.exe")) {
            Assert.Equal(new[] { "server.js", "scales.EXE", "runtime/node/node.exe" },
                Installer.SelectPayload(common, x86, false).Select(file => file.FullName));
            Assert.Equal(common.Entries, Installer.SelectPayload(common, x86, true));
        }
    }

    [Fact]
    public void IsUsableFirefoxNeedsMatchingMachinesForTheBitness()
    {
        string browser = Sandbox.Firefox;
        Sandbox.WriteFirefox(browser, 0x014c, 0x014c);
        Assert.True(Installer.IsUsableFirefox(browser, false));
        Sandbox.WriteFirefox(browser);
        Assert.False(Installer.IsUsableFirefox(browser, false));
        Assert.True(Installer.IsUsableFirefox(browser, true));
        Sandbox.WriteFirefox(browser, 0x8664, 0x014c);
        Assert.False(Installer.IsUsableFirefox(browser, true));
        Sandbox.WriteFirefox(browser);
        File.WriteAllBytes(Path.Combine(browser, "xul.dll"), new byte[] { 0x4d });
        Assert.False(Installer.IsUsableFirefox(browser, true));
        Sandbox.WriteFirefox(browser);
        File.Delete(Path.Combine(browser, "application.ini"));
        Assert.False(Installer.IsUsableFirefox(browser, true));
    }

    [Fact]
    public void IsLegacyPrintTaskMatchesOnlyASingleExecOfTheExecutable()
    {
        Environment.SetEnvironmentVariable("AIRPOINT_TEST_ROOT", "/opt/airpoint");
        string executable = "/opt/airpoint/AirPrint.exe";
        Func<string, string> task = actions => "<Task xmlns=" +
            "\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Actions>" + actions +
            "</Actions></Task>";
        string exec = "<Exec><Command>\"%AIRPOINT_TEST_ROOT%/AirPrint.exe\"</Command></Exec>";
        Assert.True(Installer.IsLegacyPrintTask(task(exec), executable));
        Assert.False(Installer.IsLegacyPrintTask(task(exec + exec), executable));
        Assert.False(Installer.IsLegacyPrintTask(task(
            "<Exec><Command>C:\\Other\\Print.exe</Command></Exec>"), executable));
        Assert.Throws<XmlException>(() => Installer.IsLegacyPrintTask("<Task>", executable));
    }

    [Fact]
    public void LaunchStartsTheLauncherInTheInstallFolder()
    {
        Assert.Throws<FileNotFoundException>(() => Installer.Launch());
        string launcher = Path.Combine(Installer.InstallDir, "launcher", "AirPoint.exe");
        string started = Path.Combine(Installer.InstallDir, "started.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(launcher));
        File.WriteAllText(launcher,
            "#!/bin/sh\npwd > started.tmp && mv started.tmp started.txt\n");
        Process.Start("chmod", "+x \"" + launcher + "\"").WaitForExit();
        Installer.Launch();
        for (int i = 0; i < 100 && !File.Exists(started); i++) { Thread.Sleep(100); }
        Assert.Equal(Installer.InstallDir, File.ReadAllText(started).Trim());
    }
}
