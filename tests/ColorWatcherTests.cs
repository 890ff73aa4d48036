/*
 * Drives the ColorWatcher program from outside: each test starts it with a private pen folder,
 * writes colour reports into the pen's file, and checks which lines appear in its log and whether
 * the ColorKingLV app gets started. Watcher owns the child process and its folder; Colour pairs
 * each report with a wait on the logged colouring counter, so a test advances with the program's
 * timer instead of guessing delays. The counters passed follow the number of colour writes so far.
 * One test instead runs the entry point inside this process while holding the named mutex
 * "ColorWatcher".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using ColorWatcher;
using Xunit;

/// <summary>
/// One class, so the tests run one at a time: IsProcessOpen sees every process on the machine.
/// Each timer job runs in the built program, started as a child process in a folder of its own.
/// </summary>
public class ColorWatcherTests
{
    [Fact]
    public void SecondInstanceReturnsAtOnce()
    {
        using (new Mutex(true, "ColorWatcher"))
        {
            Exception error = null;
            var main = new Thread(() =>
            {
                // The entry point is invoked with no arguments on a background thread, so a hang
                // cannot keep the test run alive; any exception is kept for the assertion below.
                try { typeof(CoreBTStatus).Assembly.EntryPoint.Invoke(null, null); }
                catch (Exception e) { error = e; }
            }) { IsBackground = true };
            main.Start();
            Assert.True(main.Join(5000), "Main did not return while the mutex was held");
            Assert.Null(error);
        }
    }

    [Fact]
    public void NewColourLaunchesTheAppOnceWhileItRuns()
    {
        using (var watcher = new Watcher(withApp: true))
        {
            // The first colour only sets the watcher up, and no launch is expected until the
            // colour changes.
            Assert.Contains("CreateColorWatcher at", watcher.Colour(0x10, 0x20, 0x30, counter: 1));
            Assert.Equal(0, watcher.Count("ColorKingLV Found"));
            watcher.Colour(0x40, 0x50, 0x60, counter: 2);
            Assert.Equal(1, watcher.Count("ColorKingLV Found"));
            watcher.WaitForApp();
            Thread.Sleep(2500); // two app checks, which must see it running
            watcher.Colour(0x70, 0x80, 0x90, counter: 3);
            Assert.Equal(1, watcher.Count("ColorKingLV Found"));
        }
    }

    [Fact]
    public void BlackNeverLaunches()
    {
        using (var watcher = new Watcher(withApp: false))
        {
            watcher.Colour(0x10, 0x20, 0x30, counter: 1);
            // The app is absent here, so any attempt to launch it would log "Not Installed"; black
            // must not trigger one.
            Assert.DoesNotContain("Not Installed", watcher.Colour(0, 0, 0, counter: 2));
        }
    }

    [Fact]
    public void LostPenIsFoundAgainWhileTheAppRuns()
    {
        using (var watcher = new Watcher(withApp: true))
        {
            watcher.Colour(0x10, 0x20, 0x30, counter: 1);
            watcher.Colour(0x40, 0x50, 0x60, counter: 2); // launches the app, which stops the scan
            // With its file gone, FromIdAsync returns null and a report read throws, so the pen
            // looks lost.
            File.Delete(watcher.PenFile);
            watcher.WaitFor("Status  =  CoreBTStatus.Searching", 1);
            Thread.Sleep(3000); // the pen stays away over a scan
            // Writing a colour recreates the pen file, because Report opens it with OpenOrCreate;
            // the count check then shows its return did not start another search.
            watcher.Colour(0, 0, 0, counter: 3);
            Assert.Equal(1, watcher.Count("Status  =  CoreBTStatus.Searching"));

            // A three-byte report, shorter than a colour report, is expected to log a second
            // search; the next colour then brings the pen back.
            watcher.Report(12, 0, 0x10);
            watcher.WaitFor("Status  =  CoreBTStatus.Searching", 2);
            watcher.Colour(0x10, 0x20, 0x30, counter: 4);
        }
    }

    [Fact]
    public void MissingAppIsLoggedAsNotInstalled()
    {
        using (var watcher = new Watcher(withApp: false))
        {
            watcher.Colour(0x10, 0x20, 0x30, counter: 1);
            watcher.Colour(0x40, 0x50, 0x60, counter: 2);
            Assert.Contains("Warnning ! ColorKingLV Not Installed", watcher.Log);
        }
    }

    [Fact]
    public void UnwritableLogFolderLeavesTheWatcherRunning()
    {
        using (var watcher = new Watcher(withApp: false, blockLog: true))
        {
            Thread.Sleep(3000);
            Assert.True(watcher.Running, "ColorWatcher ended when the log could not be written");
        }
    }

    [Fact]
    public void ScanStopsWhileTheAppRunsAndComesBack()
    {
        using (var watcher = new Watcher(withApp: true))
        {
            watcher.Colour(0x10, 0x20, 0x30, counter: 1);
            watcher.Colour(0x40, 0x50, 0x60, counter: 2);
            watcher.WaitFor("StopBluetoothScan :", 1);
            watcher.WaitForApp();
            // Killing the app is expected to restart the scan, and the next colour to launch it a
            // second time.
            watcher.EndApp();
            watcher.WaitFor("CreateBTScanWatcher at", 2);
            watcher.Colour(0x70, 0x80, 0x90, counter: 3);
            Assert.Equal(2, watcher.Count("ColorKingLV Found"));
        }
    }

    /// <summary>ColorWatcher.exe started with its own HOME (so its own log) and its own pen folder.</summary>
    private sealed class Watcher : IDisposable
    {
        /// <summary>
        /// A GUID in "N" form makes the folder unique for each Watcher.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ColorWatcherTest" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        public Watcher(bool withApp, bool blockLog = false)
        {
            Directory.CreateDirectory(Path.Combine(dir, "hid"));
            if (blockLog)
                File.WriteAllText(Path.Combine(dir, ".local"), ""); // a file where the log folder's parent should be
            // Without ColorKingLV.exe in the folder, the app counts as not installed.
            foreach (var file in withApp ? new[] { "ColorWatcher.exe", "Windows.dll", "ColorKingLV.exe" } : new[] { "ColorWatcher.exe", "Windows.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(dir, file));
            var start = new ProcessStartInfo("mono", "ColorWatcher.exe") { WorkingDirectory = dir, UseShellExecute = false };
            // Lets Mono resolve Windows-style paths and letter case on this file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // HOME is the test folder, so the log is written under it and Log finds it there.
            start.EnvironmentVariables["HOME"] = dir;
            start.EnvironmentVariables["HID_DEVICES_DIR"] = Path.Combine(dir, "hid");
            process = Process.Start(start);
        }

        public bool Running => !process.HasExited;

        public string PenFile => Path.Combine(dir, "hid", "HID_FFA0_0001_17EF_60F1");

        public string Log
        {
            get
            {
                var logs = Directory.GetFiles(dir, "ServiceLog_*.txt", SearchOption.AllDirectories);
                // Takes the first log file found anywhere under the folder, or an empty string
                // before one exists; the file is read afresh on every call.
                return logs.Length == 0 ? "" : File.ReadAllText(logs[0]);
            }
        }

        /// <summary>
        /// The text is escaped, so it matches literally.
        /// </summary>
        public int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

        /// <summary>Writes the pen's report in place, so a read never sees it shorter than both.</summary>
        public void Report(params byte[] report)
        {
            using (var pen = new FileStream(PenFile, FileMode.OpenOrCreate))
            {
                pen.Write(report, 0, report.Length);
                // Trims bytes left from a longer earlier report: writing three bytes over a
                // seven-byte colour report would otherwise leave seven.
                pen.SetLength(report.Length);
            }
        }

        /// <summary>Gives the pen a colour and waits until the counter reaches the given value.</summary>
        public string Colour(byte red, byte green, byte blue, int counter)
        {
            // The colour bytes sit at offsets 2, 4 and 6 of the seven-byte report.
            Report(12, 0, red, 0, green, 0, blue);
            WaitFor("Coloring Counter  = " + counter, 1);
            return Log;
        }

        public void WaitFor(string text, int times) => WaitUntil(() => Count(text) >= times, times + " x '" + text + "' in the log");

        public void WaitUntil(Func<bool> done, string what)
        {
            // Polls every 100 ms for up to 20 seconds, failing with the whole log so a timeout
            // shows what the program did.
            for (var deadline = DateTime.Now.AddSeconds(20); !done(); Thread.Sleep(100))
                Assert.True(DateTime.Now < deadline, "timed out waiting for " + what + "; log:\n" + Log);
        }

        public void WaitForApp() => WaitUntil(() => Process.GetProcessesByName("ColorKingLV").Length > 0, "the app to run");

        public void EndApp()
        {
            // Ends every ColorKingLV process on the machine, not only ones this test started.
            foreach (var app in Process.GetProcessesByName("ColorKingLV"))
                app.Kill();
        }

        public void Dispose()
        {
            if (Running)
                process.Kill();
            EndApp();
            // Deletion may fail while files are still held; an IOException is ignored.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
