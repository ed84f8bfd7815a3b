using System;
using System.IO;
using Xunit;

// Every test shares the one install folder that Installer fixes on first use.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Points ProgramW6432 at a temporary folder before Installer is first used; each test class
/// calls Reset in its constructor.
/// </summary>
internal static class Sandbox
{
    internal static readonly string ProgramFiles = CreateProgramFiles();
    internal static readonly string Firefox = Path.Combine(ProgramFiles, "Mozilla Firefox");
    internal static readonly string PosMarker = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.CommonApplicationData), "AirPoint", "pos-open");

    private static string CreateProgramFiles()
    {
        string root = Path.Combine(Path.GetTempPath(),
            "airpoint-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("ProgramW6432", root);
        return root;
    }

    /// <summary>
    /// Empties the stand-in Program Files folder and removes the POS marker.
    /// </summary>
    internal static void Reset()
    {
        foreach (string directory in Directory.GetDirectories(ProgramFiles)) {
            Directory.Delete(directory, true);
        }
        File.Delete(PosMarker);
        Installer.RefuseIfPosOpen = false;
    }

    internal static string[] InstalledFiles()
    {
        return Directory.Exists(Installer.InstallDir) ? Directory.GetFiles(
            Installer.InstallDir, "*", SearchOption.AllDirectories) : new string[0];
    }

    internal static string[] Workspaces()
    {
        return Directory.GetDirectories(ProgramFiles, ".ap-*");
    }

    /// <summary>
    /// Writes a fresh POS marker, which PosOpen reads as an open POS.
    /// </summary>
    internal static void OpenPos()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PosMarker));
        File.WriteAllText(PosMarker, "");
    }

    /// <summary>
    /// Writes a Firefox stand-in: application.ini, and firefox.exe and xul.dll holding just the PE
    /// header bytes that IsUsableFirefox reads.
    /// </summary>
    internal static void WriteFirefox(string directory, ushort machine = 0x8664,
        ushort xulMachine = 0x8664)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "application.ini"), "[App]\nName=Firefox\n");
        File.WriteAllBytes(Path.Combine(directory, "firefox.exe"), Header(machine));
        File.WriteAllBytes(Path.Combine(directory, "xul.dll"), Header(xulMachine));
    }

    private static byte[] Header(ushort machine)
    {
        var header = new byte[70];
        header[0] = (byte)'M'; header[1] = (byte)'Z';
        header[60] = 64;
        header[64] = (byte)'P'; header[65] = (byte)'E';
        BitConverter.GetBytes(machine).CopyTo(header, 68);
        return header;
    }

    /// <summary>
    /// Calls back on the installing thread, unlike Progress, so a test sees the state at a report.
    /// </summary>
    internal sealed class Reports : IProgress<Tuple<int, string>>
    {
        private readonly Action<int, string> callback;

        internal Reports(Action<int, string> callback) { this.callback = callback; }

        public void Report(Tuple<int, string> value) { callback(value.Item1, value.Item2); }
    }
}
