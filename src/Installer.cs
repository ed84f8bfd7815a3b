/*
 * Installs the suite into an AirPoint folder under the 64-bit Program Files root and keeps shared
 * data under the common application data folder. Install creates a random workspace beside the
 * install folder and gets a browser runtime by reusing one, copying one or downloading and
 * unpacking a hash-checked package. It extracts the two zip payloads appended to this executable
 * into a stage, checks the required files and stops running components. It then moves staged files
 * into place, saving each replaced file to a recovery folder. Later steps grant data access,
 * disable an old print task, stage drivers, register scheduled tasks and create shortcuts; they
 * only log their failures, while any earlier failure undoes the moves in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

/// <summary>
/// Every member is static, and the path fields are computed once on first use of the class, so
/// environment changes made after that are not seen.
/// </summary>
internal static class Installer
{
    /// <summary>
    /// ProgramW6432 yields the 64-bit Program Files path even when this process runs as 32-bit;
    /// when the variable is unset, the process's own Program Files folder is used instead.
    /// </summary>
    internal static readonly string InstallDir = Path.Combine(
        Environment.GetEnvironmentVariable("ProgramW6432") ??
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AirPoint");
    private static readonly string DataDir = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.CommonApplicationData), "AirPoint");
    /// <summary>
    /// Log appends to this file and never trims it, so entries from every run of setup by this user
    /// accumulate here.
    /// </summary>
    internal static readonly string LogPath = Path.Combine(Path.GetTempPath(),
        "AirPoint-Setup.log");
    /// <summary>
    /// Relative paths with forward slashes, which Path.Combine accepts on Windows. Install requires
    /// each one in the stage, except the browser executable when a usable browser is already
    /// installed. The first three entries also serve as the test for an existing installation
    /// before processes are stopped, so their order matters.
    /// </summary>
    private static readonly string[] Required = new[] {
        "AirPointTray.exe","resources/app.asar","launcher/AirPoint.exe",
        "Scales.exe","runtime/node/node.exe","runtime/firefox/firefox.exe",
        "server.js","node_modules/express/package.json",
        "node_modules/@whiskeysockets/baileys/package.json" };
    /// <summary>
    /// Read only by Install, right before running components are stopped, so the caller must set it
    /// before calling Install.
    /// </summary>
    internal static bool RefuseIfPosOpen;

    /// <summary>
    /// True only when the marker exists and was written less than 3 minutes ago by the local clock;
    /// a marker last written 5 minutes ago counts as closed. I/O and access errors also count as
    /// closed.
    /// </summary>
    internal static bool PosOpen()
    {
        string marker = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "AirPoint", "pos-open");
        try { return File.Exists(marker) &&
            (DateTime.Now - File.GetLastWriteTime(marker)).TotalMinutes < 3; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Starts the launcher with the install folder as working directory. Disposing the Process
    /// object only releases its handle; it neither waits for the launcher nor stops it.
    /// </summary>
    internal static void Launch()
    {
        string launcher = Path.Combine(InstallDir, "launcher", "AirPoint.exe");
        if (!File.Exists(launcher)) {
            throw new FileNotFoundException("The AirPoint launcher is missing.");
        }
        var start = new ProcessStartInfo(launcher) {
            WorkingDirectory = InstallDir,
            UseShellExecute = false
        };
        using (Process process = Process.Start(start)) {
            if (process == null) {
                throw new InvalidOperationException("AirPoint could not start.");
            }
        }
    }

    /// <summary>
    /// Writes a sortable timestamp plus the exception's full ToString text, which includes the
    /// stack and inner exceptions. Write errors are dropped so that logging from a catch block can
    /// never throw.
    /// </summary>
    internal static void Log(Exception error)
    {
        try { File.AppendAllText(LogPath, DateTime.Now.ToString("s") + " " +
            error + Environment.NewLine); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Used for steps whose failure must neither abort nor roll back the install; any exception,
    /// cancellation included, is logged and swallowed.
    /// </summary>
    private static void TryOptional(Action operation)
    {
        try { operation(); } catch (Exception error) { Log(error); }
    }

    /// <summary>
    /// Progress values run from 0 to 100: the browser download reports 0–99 and then 100,
    /// extraction 2–62, file moves 66–89 and the final steps 91 and 97. Cancellation is checked
    /// only between steps and inside loops, and it triggers the same rollback as any other failure.
    /// </summary>
    internal static void Install(IProgress<Tuple<int, string>> progress,
        CancellationToken cancellation)
    {
        // The workspace sits beside the install folder, on the same volume, which the later
        // Directory.Move of the browser folder requires. Its ".ap-" prefix is what
        // RemoveStaleWorkspaces looks for.
        string workspace = Path.Combine(Path.GetDirectoryName(InstallDir),
            ".ap-" + Guid.NewGuid().ToString("N").Substring(0, 12));
        string stage = Path.Combine(workspace, "p");
        // RemoveStaleWorkspaces never deletes a workspace that has this r folder, so backups of
        // replaced files outlive a crashed run.
        string recovery = Path.Combine(workspace, "r");
        string finalBrowser = Path.Combine(InstallDir, "runtime", "firefox");
        string backupBrowser = Path.Combine(recovery, "firefox-runtime");
        string stagedBrowser = Path.Combine(stage, "runtime", "firefox");
        // Rollback bookkeeping: browserMoved, installed and backedUp record only moves that
        // finished. removeWorkspace stays true unless rollback itself fails, and the finally block
        // deletes the workspace only while it is true.
        bool browserMoved = false;
        var installed = new List<string>();
        var backedUp = new List<string>();
        bool removeWorkspace = true;
        try {
            cancellation.ThrowIfCancellationRequested();
            // The current workspace does not exist yet, but it is passed so it can never be
            // matched.
            TryOptional(() => RemoveStaleWorkspaces(workspace));
            Directory.CreateDirectory(stage);
            // The runtime already in the install folder is kept when it matches the OS bitness.
            // Otherwise a new one is staged under stage\runtime\firefox, which the file loop below
            // skips.
            if (IsUsableFirefox(finalBrowser, Environment.Is64BitOperatingSystem)) {
                Report(progress, 2, "Using Firefox already installed for AirPoint…");
            } else {
                PrepareFirefox(workspace, stagedBrowser, progress, cancellation);
            }
            Report(progress, 2, "Preparing bundled AirPoint components…");
            Extract(stage, progress, cancellation);
            // On a rerun where the installed browser is usable, no browser is staged, so a missing
            // staged firefox.exe is allowed; every other entry must have been extracted.
            foreach (string file in Required) {
                if (!File.Exists(Path.Combine(stage, file)) && !(file ==
                    "runtime/firefox/firefox.exe" && IsUsableFirefox(finalBrowser,
                    Environment.Is64BitOperatingSystem))) {
                    throw new InvalidDataException("A required component is missing: " + file);
                }
            }
            cancellation.ThrowIfCancellationRequested();
            // This check runs after all downloading and extraction but before anything in the
            // install folder changes, so refusing here leaves the installation untouched.
            if (RefuseIfPosOpen && PosOpen()) { throw new PosOpenException(); }
            Report(progress, 64, "Closing running AirPoint components…");
            // A fresh install, which has none of the first three files, skips the WMI process
            // scan.
            if (Required.Take(3).Any(file =>
                File.Exists(Path.Combine(InstallDir, file)))) {
                StopInstalledProcesses();
            }
            // The browser tree is excluded here because it moves later as one folder. The prefix
            // ends with a separator, so a sibling folder such as firefox-old would still be
            // included.
            string[] staged = Directory.GetFiles(stage, "*", SearchOption.AllDirectories)
                .Where(file => !file.StartsWith(stagedBrowser + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)).ToArray();
            for (int i = 0; i < staged.Length; i++) {
                cancellation.ThrowIfCancellationRequested();
                // Cuts the stage path and its separator; this relies on GetFiles returning paths
                // that begin with the stage path exactly as it was passed.
                string relative = staged[i].Substring(stage.Length + 1);
                string target = Path.Combine(InstallDir, relative);
                // A preserved file that already exists keeps its installed copy; the staged copy
                // stays in the stage and is removed with the workspace.
                if (File.Exists(target) && PreserveExisting(relative)) { continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // The old file moves to the same relative path under r before the new one lands.
                // It is recorded in backedUp only after its move succeeds, so rollback restores
                // exactly what was moved.
                if (File.Exists(target)) {
                    string backup = Path.Combine(recovery, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    File.Move(target, backup);
                    backedUp.Add(relative);
                }
                File.Move(staged[i], target);
                // If the move of the staged file fails, its backup is already recorded but the
                // file is not in installed, so rollback just moves the backup back into the now
                // empty target.
                installed.Add(relative);
                // Reports on the first file and every 150th after it. For example, i = 300 of 1200
                // files gives 66 + 7200 / 1200 = 72; the multiplication comes first in integer
                // math, so values stay within 66–89.
                if (i % 150 == 0) {
                    Report(progress, 66 + 24 * i / staged.Length,
                        "Installing AirPoint and its runtimes…");
                }
            }
            cancellation.ThrowIfCancellationRequested();
            if (Directory.Exists(stagedBrowser)) {
                Directory.CreateDirectory(Path.GetDirectoryName(finalBrowser));
                // An existing browser folder goes to recovery first. browserMoved is set only
                // after the new folder lands, so rollback moves back only a folder that actually
                // arrived.
                if (Directory.Exists(finalBrowser)) {
                    Directory.CreateDirectory(recovery);
                    Directory.Move(finalBrowser, backupBrowser);
                }
                Directory.Move(stagedBrowser, finalBrowser);
                browserMoved = true;
            }
            cancellation.ThrowIfCancellationRequested();
            Report(progress, 91, "Preparing AirPoint data and device support…");
            // This step is not wrapped in TryOptional, so an access-control failure here rolls
            // back the whole install.
            GrantDataAccess(DataDir);
            TryOptional(DisableLegacyPrintTask);
            // The 64-bit driver is staged only on 64-bit Windows; SelectPayload also leaves its
            // folder out of the 32-bit payload.
            if (Environment.Is64BitOperatingSystem) {
                TryOptional(() => StageDriver(Path.Combine(
                    InstallDir, "XPDRVx64", "XPDRVx64.INF")));
            }
            TryOptional(() => StageDriver(Path.Combine(
                InstallDir, "edgeport", "edgeport.inf")));
            TryOptional(RegisterSilentUpdate);
            Report(progress, 97, "Creating desktop and Start menu shortcuts…");
            string desktop = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonDesktopDirectory);
            string programs = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonPrograms), "AirPoint");
            TryOptional(() => Shortcut(desktop, "AirPoint", @"launcher\AirPoint.exe"));
            TryOptional(() => Shortcut(desktop, "POS Integration Center",
                "AirPointTray.exe"));
            TryOptional(() => Shortcut(programs, "AirPoint", @"launcher\AirPoint.exe"));
            TryOptional(() => Shortcut(programs, "POS Integration Center",
                "AirPointTray.exe"));
            TryOptional(() => Shortcut(programs, "Scales", "Scales.exe"));
        } catch {
            try {
                if (browserMoved) { Directory.Move(finalBrowser, stagedBrowser); }
                if (Directory.Exists(backupBrowser)) {
                    Directory.Move(backupBrowser, finalBrowser);
                }
                foreach (string file in installed.AsEnumerable().Reverse()) {
                    File.Delete(Path.Combine(InstallDir, file));
                }
                foreach (string file in backedUp.AsEnumerable().Reverse()) {
                    File.Move(Path.Combine(recovery, file), Path.Combine(InstallDir, file));
                }
            } catch (Exception rollbackError) {
                removeWorkspace = false;
                throw new IOException("Recovery files are in " + recovery, rollbackError);
            }
            // A bare throw rethrows the original failure with its stack intact.
            throw;
        } finally {
            // Runs after success and after a successful rollback. A folder that cannot be deleted
            // is removed on a later run only if it has no r subfolder and is older than 30
            // minutes.
            try {
                if (removeWorkspace && Directory.Exists(workspace)) {
                    Directory.Delete(workspace, true);
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private static void RegisterSilentUpdate()
    {
        string updateDir = Path.Combine(InstallDir, "update");
        string script = Path.Combine(updateDir, "ap-update.ps1");
        if (!File.Exists(script)) { return; }
        string version = typeof(Installer).Assembly.GetCustomAttributes(
            typeof(AssemblyFileVersionAttribute), false).Cast<AssemblyFileVersionAttribute>()
            .Select(a => a.Version).FirstOrDefault() ?? "0.0.0";
        File.WriteAllText(Path.Combine(updateDir, "version.txt"),
            string.Join(".", version.Split('.').Take(3)));
        string powershell = Path.Combine(Environment.SystemDirectory,
            @"WindowsPowerShell\v1.0\powershell.exe");
        // The start time is formatted without a zone, so Task Scheduler reads it as local time; an
        // install at 14:00 gives checks at 14:05, 14:35 and so on.
        string firstCheckText = DateTime.Now.AddMinutes(5).ToString("yyyy-MM-dd'T'HH:mm:ss");
        string updateXml = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>" +
            "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><RegistrationInfo>" +
            "<Description>AirPoint: installs a new version by itself while the POS is closed.</Description>" +
            "<SecurityDescriptor>D:(A;;FA;;;BA)(A;;FA;;;SY)(A;;GRGX;;;AU)</SecurityDescriptor>" +
            "</RegistrationInfo><Triggers><BootTrigger><Delay>PT5M</Delay></BootTrigger><TimeTrigger>" +
            "<StartBoundary>" + firstCheckText + "</StartBoundary><Repetition><Interval>PT30M</Interval>" +
            "<StopAtDurationEnd>false</StopAtDurationEnd></Repetition></TimeTrigger></Triggers>" +
            "<Principals><Principal id=\"System\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable" +
            "</RunLevel></Principal></Principals><Settings><MultipleInstancesPolicy>IgnoreNew" +
            "</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>" +
            "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><StartWhenAvailable>true</StartWhenAvailable><ExecutionTimeLimit>PT2H</ExecutionTimeLimit><Hidden>true</Hidden></Settings>" +
            "<Actions Context=\"System\"><Exec><Command>" + powershell + "</Command><Arguments>" + "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden " +
            "-File \"" + script + "\"</Arguments></Exec></Actions></Task>";
        string trayPath = Path.Combine(InstallDir, "AirPointTray.exe");
        // This task has no triggers, so it runs only when started on demand. It runs for the Users
        // group with least privilege and no time limit (PT0S).
        string startXml = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>" +
            "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><RegistrationInfo>" +
            "<Description>AirPoint: opens the Integration Center again after an update.</Description>" +
            "</RegistrationInfo><Principals><Principal id=\"Users\"><GroupId>S-1-5-32-545</GroupId>" +
            "<RunLevel>LeastPrivilege</RunLevel></Principal></Principals><Settings>" +
            "<MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>" +
            "<DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>" +
            "<ExecutionTimeLimit>PT0S</ExecutionTimeLimit></Settings>" +
            "<Actions Context=\"Users\"><Exec><Command>" + trayPath + "</Command><WorkingDirectory>" + InstallDir +
            "</WorkingDirectory></Exec></Actions></Task>";
        // Both tasks sit in an AirPoint task folder, and CreateTask replaces existing ones, so a
        // reinstall refreshes their definitions and start time.
        CreateTask(@"AirPoint\Update", updateXml);
        CreateTask(@"AirPoint\Start", startXml);
    }

    /// <summary>
    /// Writes the XML as UTF-16 with a byte order mark to match its declaration, then registers it
    /// with schtasks /Create /F. It waits up to 15 seconds and kills schtasks on timeout; a timeout
    /// or a nonzero exit code throws IOException. The temporary file is deleted in every case.
    /// </summary>
    private static void CreateTask(string name, string xml)
    {
        string file = Path.Combine(Path.GetTempPath(),
            "airpoint-task-" + Guid.NewGuid().ToString("N") + ".xml");
        File.WriteAllText(file, xml, Encoding.Unicode);
        try {
            string schtasks = Path.Combine(Environment.SystemDirectory, "schtasks.exe");
            var start = new ProcessStartInfo(schtasks,
                "/Create /F /TN \"" + name + "\" /XML \"" + file + "\"") {
                UseShellExecute = false, CreateNoWindow = true
            };
            using (Process process = Process.Start(start)) {
                if (!process.WaitForExit(15000)) {
                    process.Kill();
                    throw new IOException("Creating task " + name + " timed out.");
                }
                if (process.ExitCode != 0) {
                    throw new IOException("Could not create task " + name + " (" +
                        process.ExitCode + ").");
                }
            }
        } finally { try { File.Delete(file); } catch (IOException) { } }
    }

    /// <summary>
    /// Matches only bot-config.json at the top of the install folder, ignoring case; a file with
    /// that name in a subfolder is replaced like any other.
    /// </summary>
    private static bool PreserveExisting(string relative)
    {
        return relative.Equals("bot-config.json", StringComparison.OrdinalIgnoreCase);
    }

    private static void Report(IProgress<Tuple<int, string>> progress, int value,
        string message)
    {
        progress.Report(Tuple.Create(value, message));
    }

    /// <summary>
    /// Requires application.ini plus firefox.exe and xul.dll with the same machine field. The field
    /// must be the first listed value, or the second only when is64Bit is set. A missing or
    /// unreadable file throws an IOException or access error, which means unusable.
    /// </summary>
    internal static bool IsUsableFirefox(string directory, bool is64Bit)
    {
        if (!File.Exists(Path.Combine(directory, "application.ini"))) { return false; }
        try {
            ushort firefox = ReadExecutableMachine(Path.Combine(directory, "firefox.exe"));
            ushort xul = ReadExecutableMachine(Path.Combine(directory, "xul.dll"));
            return (firefox == 0x014c || (is64Bit && firefox == 0x8664)) && firefox == xul;
        } catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Returns 0 on any header mismatch. It checks the first two bytes, reads a 32-bit offset at
    /// byte 60, checks a four-byte signature there and returns the 16-bit field that follows. A
    /// file shorter than two bytes throws EndOfStreamException, an IOException the caller handles.
    /// </summary>
    private static ushort ReadExecutableMachine(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        using (var reader = new BinaryReader(stream)) {
            if (reader.ReadUInt16() != 0x5a4d || stream.Length < 64) { return 0; }
            stream.Position = 60;
            int offset = reader.ReadInt32();
            // The bound leaves room for the four-byte signature plus the two-byte field after the
            // offset.
            if (offset < 0 || offset > stream.Length - 6) { return 0; }
            stream.Position = offset;
            return reader.ReadUInt32() == 0x4550 ? reader.ReadUInt16() : (ushort)0;
        }
    }

    /// <summary>
    /// Copies recursively but refuses a linked root folder and skips linked files and subfolders
    /// inside it. File.Copy does not overwrite, so the target must be a fresh folder.
    /// </summary>
    private static void CopyFirefoxDirectory(string source, string target,
        CancellationToken cancellation)
    {
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) {
            throw new IOException("The installed Firefox folder is a link.");
        }
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source)) {
            cancellation.ThrowIfCancellationRequested();
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
        }
        foreach (string directory in Directory.GetDirectories(source)) {
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0) {
                CopyFirefoxDirectory(directory, Path.Combine(target,
                    Path.GetFileName(directory)), cancellation);
            }
        }
    }

    /// <summary>
    /// First looks for a usable Mozilla Firefox folder under the 64-bit Program Files root and the
    /// x86 Program Files folder. Distinct drops the duplicate when both paths are the same, as on
    /// 32-bit Windows. Failing that, it downloads a fixed release for the OS bitness and checks its
    /// SHA-256 before unpacking.
    /// </summary>
    private static void PrepareFirefox(string workspace, string stagedBrowser,
        IProgress<Tuple<int, string>> progress, CancellationToken cancellation)
    {
        bool is64Bit = Environment.Is64BitOperatingSystem;
        string[] roots = {
            Path.GetDirectoryName(InstallDir),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };
        string existing = roots.Where(path => !string.IsNullOrEmpty(path)).Distinct(
            StringComparer.OrdinalIgnoreCase)
            .Select(path => Path.Combine(path, "Mozilla Firefox"))
            .FirstOrDefault(path => IsUsableFirefox(path, is64Bit));
        if (existing != null) {
            Report(progress, 2, "Using Firefox already installed on this PC…");
            CopyFirefoxDirectory(existing, stagedBrowser, cancellation);
            return;
        }
        string architecture = is64Bit ? "win64" : "win32";
        string expectedHash = is64Bit
            ? "729af643b8e0a3809d6153a57a448cb96a01e6fa5e2e7ff782152ede6202eadd"
            : "782633008ae6810823f2db29b1ffb925154dad123806ca709b355e3f63a51371";
        string version = "159.0.1";
        string url = "https://archive.mozilla.org/pub/firefox/releases/" + version + "/" +
            architecture + "/en-US/Firefox%20Setup%20" + version + ".exe";
        string package = Path.Combine(workspace, "firefox.exe");
        Report(progress, 0, "Downloading Firefox (" + architecture + ")…");
        try {
            var request = (HttpWebRequest)WebRequest.Create(url);
            // Redirects are not followed, and both connect and read operations time out after 30
            // seconds.
            request.AllowAutoRedirect = false; request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            // On cancellation, Abort makes the pending request or read throw WebException; the
            // catch below then turns that into OperationCanceledException.
            using (CancellationTokenRegistration registration = cancellation.Register(
                request.Abort))
            using (WebResponse response = request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(package)) {
                var http = (HttpWebResponse)response;
                // GetResponse already throws for error statuses; this check rejects every other
                // non-200 answer, including redirects.
                if (http.StatusCode != HttpStatusCode.OK) {
                    throw new IOException("Mozilla returned " + (int)http.StatusCode + ".");
                }
                byte[] buffer = new byte[131072];
                long downloaded = 0;
                long total = http.ContentLength;
                int shown = -1;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    cancellation.ThrowIfCancellationRequested();
                    downloaded += read;
                    // The download is capped at 256 MiB.
                    if (downloaded > 268435456) {
                        throw new IOException("Unexpected Firefox download size.");
                    }
                    output.Write(buffer, 0, read);
                    // With a known length, 30 MB of 60 MB gives 50. The value is capped at 99, so
                    // 100 appears only after the hash check passes; with an unknown length the
                    // value stays 0.
                    int value = total > 0 ? (int)Math.Min(99, downloaded * 100 / total) : 0;
                    if (value != shown) {
                        shown = value;
                        string amount = total > 0
                            ? value + "%" : (downloaded / 1048576) + " MB";
                        Report(progress, value, "Downloading Firefox (" +
                            architecture + ")… " + amount);
                    }
                }
            }
            using (SHA256 hash = SHA256.Create())
            using (FileStream check = File.OpenRead(package)) {
                // BitConverter writes hex pairs joined by dashes; removing them and ignoring case
                // lets the result match the expected lowercase text.
                if (!string.Equals(BitConverter.ToString(hash.ComputeHash(check))
                    .Replace("-", ""), expectedHash,
                    StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("The Firefox download failed its integrity check.");
                }
            }
        } catch (WebException error) {
            cancellation.ThrowIfCancellationRequested();
            throw new IOException("Firefox download failed. Check the internet connection and click Retry.", error);
        }
        Report(progress, 100, "Preparing Firefox…");
        cancellation.ThrowIfCancellationRequested();
        ExtractFirefox(workspace, package, stagedBrowser, cancellation);
    }

    internal static void ExtractFirefox(string workspace, string package,
        string stagedBrowser, CancellationToken cancellation)
    {
        string extractor = Path.Combine(workspace, "7za.exe");
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(
            "FirefoxExtractor"))
        using (FileStream output = File.Create(extractor)) {
            input.CopyTo(output);
        }
        string unpacked = Path.Combine(workspace, "firefox-package");
        var start = new ProcessStartInfo(extractor,
            "x -y -bd -bso0 -bsp0 -bse0 -o\"" + unpacked + "\" \"" + package + "\" core/*") {
                UseShellExecute = false, CreateNoWindow = true };
        using (Process process = Process.Start(start)) {
            var wait = Stopwatch.StartNew();
            while (!process.WaitForExit(200)) {
                if (cancellation.IsCancellationRequested || wait.ElapsedMilliseconds >= 120000) {
                    process.Kill(); process.WaitForExit(5000);
                    cancellation.ThrowIfCancellationRequested();
                    throw new IOException("Preparing Firefox timed out.");
                }
            }
            if (process.ExitCode > 1) { throw new IOException("Could not unpack Firefox."); }
        }
        string core = Path.Combine(unpacked, "core");
        if (!File.Exists(Path.Combine(core, "firefox.exe")) ||
            !File.Exists(Path.Combine(core, "xul.dll"))) {
            throw new InvalidDataException("The Firefox package is incomplete.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(stagedBrowser));
        Directory.Move(core, stagedBrowser);
        File.Delete(package);
    }

    private static void Extract(string stage, IProgress<Tuple<int, string>> progress,
        CancellationToken cancellation)
    {
        // Reads the payload from the end of this running executable's own file.
        using (var source = new FileStream(Assembly.GetExecutingAssembly().Location,
            FileMode.Open, FileAccess.Read, FileShare.Read, 131072,
            FileOptions.RandomAccess))
        using (var reader = new BinaryReader(source, Encoding.ASCII, true)) {
            // The last 32 bytes hold three Int64 values and an eight-byte marker: the common
            // archive's offset and length, then x86Offset. The x86 archive starts at x86Offset,
            // which must equal commonOffset + commonLength, and runs up to the trailer.
            source.Seek(-32, SeekOrigin.End);
            long commonOffset = reader.ReadInt64(), commonLength = reader.ReadInt64();
            long x86Offset = reader.ReadInt64();
            string marker = Encoding.ASCII.GetString(reader.ReadBytes(8));
            if (commonOffset < 1 || commonLength < 1 ||
                x86Offset != commonOffset + commonLength ||
                x86Offset >= source.Length - 32 || marker != "APSETUP2") {
                throw new InvalidDataException("The bundled setup payload is missing.");
            }
            using (var commonStream = new PayloadStream(source, commonOffset, commonLength))
            using (var x86Stream = new PayloadStream(source, x86Offset,
                source.Length - 32 - x86Offset))
            using (var commonArchive = new ZipArchive(commonStream, ZipArchiveMode.Read))
            using (var x86Archive = new ZipArchive(x86Stream, ZipArchiveMode.Read)) {
                var files = SelectPayload(commonArchive, x86Archive,
                    Environment.Is64BitOperatingSystem).ToList();
                // Entry lengths are uncompressed sizes. The check asks for that total plus 64 MiB
                // on the stage's drive, so 500 MiB of files needs 564 MB free.
                long total = files.Sum(file => file.Length);
                long done = 0;
                var drive = new DriveInfo(Path.GetPathRoot(stage));
                if (drive.AvailableFreeSpace < total + (64L << 20)) {
                    throw new IOException("Free at least " +
                        Math.Ceiling((total + (64L << 20)) / 1048576.0) + " MB on " +
                        drive.Name + " to install AirPoint.");
                }
                int shown = -1;
                byte[] buffer = new byte[65536];
                foreach (ZipArchiveEntry file in files) {
                    cancellation.ThrowIfCancellationRequested();
                    // Each entry must resolve inside the stage folder plus a separator; an entry
                    // such as ../x would land outside it and is rejected before anything is
                    // written.
                    string target = Path.GetFullPath(Path.Combine(stage,
                        file.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!target.StartsWith(stage + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)) {
                        throw new InvalidDataException("The payload contains an invalid path.");
                    }
                    // Entries with an empty Name are folder entries.
                    if (file.Name.Length == 0) {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream input = file.Open())
                    using (FileStream output = new FileStream(target, FileMode.CreateNew)) {
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                            cancellation.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                        }
                    }
                    done += file.Length;
                    // Extraction fills 2–62; for example, 50 MB done of 200 MB gives 2 + 15 = 17.
                    // Max guards against a zero total.
                    int value = 2 + (int)(60 * done / Math.Max(total, 1L));
                    if (value != shown) {
                        shown = value;
                        Report(progress, value, "Extracting bundled components…");
                    }
                }
            }
        }
    }

    /// <summary>
    /// On 64-bit Windows only the common archive is used. Otherwise, common entries that share a
    /// name with an x86 entry (ignoring case) or that sit under runtime/firefox/ or XPDRVx64/ are
    /// dropped, and all x86 entries are added. If Scales.exe is in both archives, the x86 copy
    /// wins. The result is lazy, so it must be read while both archives are open.
    /// </summary>
    internal static IEnumerable<ZipArchiveEntry> SelectPayload(ZipArchive common,
        ZipArchive x86, bool is64Bit)
    {
        if (is64Bit) { return common.Entries; }
        var replaced = new HashSet<string>(x86.Entries.Select(file => file.FullName),
            StringComparer.OrdinalIgnoreCase);
        return common.Entries.Where(file => !replaced.Contains(file.FullName) &&
            !file.FullName.StartsWith("runtime/firefox/", StringComparison.OrdinalIgnoreCase) &&
            !file.FullName.StartsWith("XPDRVx64/", StringComparison.OrdinalIgnoreCase))
            .Concat(x86.Entries);
    }

    /// <summary>
    /// Deletes leftover .ap- workspaces beside the install folder. It skips the current one, any
    /// with an r recovery folder and any written within the last 30 minutes, which may belong to a
    /// setup still running. Errors are logged per folder so that one locked folder does not stop
    /// the rest.
    /// </summary>
    private static void RemoveStaleWorkspaces(string current)
    {
        string parent = Path.GetDirectoryName(InstallDir);
        if (parent == null || !Directory.Exists(parent)) { return; }
        foreach (string directory in Directory.GetDirectories(parent, ".ap-*")) {
            if (string.Equals(directory, current, StringComparison.OrdinalIgnoreCase) ||
                Directory.Exists(Path.Combine(directory, "r")) ||
                Directory.GetLastWriteTimeUtc(directory) >
                    DateTime.UtcNow.AddMinutes(-30)) { continue; }
            try { Directory.Delete(directory, true); } catch (IOException error) {
                Log(error);
            } catch (UnauthorizedAccessException error) { Log(error); }
        }
    }

    /// <summary>
    /// Uses WMI to find processes whose executable lies under the install folder, or node.exe
    /// processes whose command line contains the full path of one of three installed scripts.
    /// Setup's own process is excluded. The tray app is closed first (OrderBy keeps the rest in
    /// order). Each process gets a window close and 1.2 seconds, then a kill and 5 seconds; a
    /// survivor throws IOException, which aborts Install before any file moves.
    /// </summary>
    private static void StopInstalledProcesses()
    {
        // The trailing separator keeps a sibling folder such as AirPoint2 from matching.
        string prefix = InstallDir.TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        int current;
        using (Process me = Process.GetCurrentProcess()) { current = me.Id; }
        using (var searcher = new ManagementObjectSearcher(
            "SELECT ProcessId, Name, ExecutablePath, CommandLine FROM Win32_Process"))
        using (var results = searcher.Get()) {
            var processes = new List<Tuple<int, string>>();
            foreach (ManagementObject item in results) {
                // WMI can return null for these fields, for example for processes setup may not
                // inspect; empty text then simply fails the matches.
                string name = item["Name"] as string ?? "";
                string executable = item["ExecutablePath"] as string ?? "";
                string args = item["CommandLine"] as string ?? "";
                bool installed = executable.StartsWith(
                    prefix, StringComparison.OrdinalIgnoreCase);
                bool installedNode = name.Equals("node.exe",
                    StringComparison.OrdinalIgnoreCase) &&
                    new[] { "server.js", "AirFingerprint.js", "gemini-bot.js" }.Any(
                        script => args.IndexOf(Path.Combine(InstallDir, script),
                            StringComparison.OrdinalIgnoreCase) >= 0);
                int id = Convert.ToInt32(item["ProcessId"]);
                if (id != current && (installed || installedNode)) {
                    processes.Add(Tuple.Create(id, name));
                }
            }
            foreach (Tuple<int, string> target in
                processes.OrderBy(x => x.Item2.Equals("AirPointTray.exe",
                    StringComparison.OrdinalIgnoreCase) ? 0 : 1)) {
                try {
                    using (Process process = Process.GetProcessById(target.Item1)) {
                        if (process.HasExited) { continue; }
                        if (process.CloseMainWindow() &&
                            process.WaitForExit(1200)) { continue; }
                        process.Kill();
                        if (!process.WaitForExit(5000)) {
                            throw new IOException(target.Item2 + " is still running.");
                        }
                    }
                } catch (ArgumentException) { } catch (InvalidOperationException) { }
            }
        }
    }

    /// <summary>
    /// Creates the folder if needed and gives built-in Users Modify rights, inherited by subfolders
    /// and files. SetAccessRule replaces an existing explicit allow rule for that group, so
    /// repeated installs do not stack rules.
    /// </summary>
    private static void GrantDataAccess(string folder)
    {
        DirectoryInfo info = Directory.CreateDirectory(folder);
        DirectorySecurity security = info.GetAccessControl();
        security.SetAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.Modify, InheritanceFlags.ContainerInherit |
            InheritanceFlags.ObjectInherit, PropagationFlags.None,
            AccessControlType.Allow));
        info.SetAccessControl(security);
    }

    /// <summary>
    /// Matches only a task with exactly one action that is an Exec whose Command, after trimming
    /// quotes and expanding environment variables, equals the executable path ignoring case. Names
    /// are matched by local-name so the task namespace does not matter. With XmlResolver set to
    /// null, no external resources are fetched; malformed XML throws XmlException.
    /// </summary>
    internal static bool IsLegacyPrintTask(string xml, string executable)
    {
        var document = new XmlDocument();
        document.XmlResolver = null;
        document.LoadXml(xml);
        XmlNodeList actions = document.SelectNodes(
            "/*[local-name()='Task']/*[local-name()='Actions']/*");
        if (actions.Count != 1 || actions[0].LocalName != "Exec") { return false; }
        XmlNode command = actions[0].SelectSingleNode("*[local-name()='Command']");
        if (command == null) { return false; }
        string actual = Environment.ExpandEnvironmentVariables(
            command.InnerText.Trim().Trim('"'));
        return string.Equals(actual, executable, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Disables the AirPointPrint task only when AirPrint.exe is installed and the task's
    /// definition points at it. A failed query exit code, such as a missing task, returns quietly.
    /// Timeouts and a failed disable throw, which TryOptional logs.
    /// </summary>
    private static void DisableLegacyPrintTask()
    {
        string executable = Path.Combine(InstallDir, "AirPrint.exe");
        if (!File.Exists(executable)) { return; }
        string schtasks = Path.Combine(Environment.SystemDirectory, "schtasks.exe");
        var query = new ProcessStartInfo(schtasks,
            "/Query /TN AirPointPrint /XML") { UseShellExecute = false,
                CreateNoWindow = true, RedirectStandardOutput = true };
        Task<string> definition;
        using (Process process = Process.Start(query)) {
            // Reading the output starts before waiting, so a definition that fills the pipe cannot
            // block schtasks from exiting.
            definition = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(5000)) {
                process.Kill(); throw new IOException("Reading the legacy print task timed out.");
            }
            if (process.ExitCode != 0 ||
                !IsLegacyPrintTask(definition.GetAwaiter().GetResult(), executable)) {
                return;
            }
        }
        var change = new ProcessStartInfo(schtasks,
            "/Change /TN AirPointPrint /DISABLE") { UseShellExecute = false,
                CreateNoWindow = true };
        using (Process process = Process.Start(change)) {
            if (!process.WaitForExit(5000)) {
                process.Kill(); throw new IOException("Disabling the legacy print task timed out.");
            }
            if (process.ExitCode != 0) {
                throw new IOException("Could not disable the legacy AirPoint print task.");
            }
        }
    }

    /// <summary>
    /// Adds the driver package to the driver store with pnputil and returns quietly when the INF is
    /// absent. Exit codes 0 and 3010 pass; other codes are only logged, and a 45-second timeout
    /// throws.
    /// </summary>
    private static void StageDriver(string file)
    {
        if (!File.Exists(file)) { return; }
        // A 32-bit process on 64-bit Windows is redirected away from the real System32; the
        // Sysnative alias reaches the native pnputil.
        string system = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
            ? Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.Windows), "Sysnative")
            : Environment.SystemDirectory;
        var start = new ProcessStartInfo(Path.Combine(system, "pnputil.exe"),
            "/add-driver \"" + file + "\"") { UseShellExecute = false,
                CreateNoWindow = true };
        using (Process process = Process.Start(start)) {
            if (!process.WaitForExit(45000)) {
                process.Kill();
                throw new IOException("Driver staging timed out.");
            }
            if (process.ExitCode != 0 && process.ExitCode != 3010) {
                Log(new IOException(Path.GetFileName(file) +
                    " staging exit code " + process.ExitCode));
            }
        }
    }

    /// <summary>
    /// Creates or overwrites label.lnk in the folder through the late-bound WScript.Shell COM
    /// object. The shortcut targets the given path inside the install folder and uses the install
    /// folder as its working directory.
    /// </summary>
    private static void Shortcut(string folder, string label, string relative)
    {
        Directory.CreateDirectory(folder);
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic link = shell.CreateShortcut(Path.Combine(folder, label + ".lnk"));
        link.TargetPath = Path.Combine(InstallDir, relative);
        link.WorkingDirectory = InstallDir;
        link.Save();
    }
}
