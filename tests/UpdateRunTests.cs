/*
 * xUnit tests that drive Form1's update run against this machine's root folders and registry,
 * standing in for a device. Field initializers record which device folders and keys are absent
 * before the constructor creates any, so Dispose deletes only what a test added. Run calls the
 * form's private timer handler by reflection and returns its label's text and colour. Most tests
 * check one step's output after Run. The last one starts the built program under mono, with the
 * updater in the BSP folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share this machine's root folders and Mono's registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RunOSUpdate.Tests
{
    // Each test lays out the device's folders and keys, runs the update, and removes what it made.
    public class UpdateRunTests : IDisposable
    {
        /// <summary>
        /// The card path holds a space, so any code that builds paths under it must keep them
        /// whole.
        /// </summary>
        const string Card = "/storage card";
        /// <summary>
        /// "/OEM" is listed for cleanup but never created by the constructor; only a successful run
        /// creates it.
        /// </summary>
        static readonly string[] DeviceFolders = { "/windows", "/intel", Card, "/OEM" };
        static readonly string[] DeviceKeys = { "HARDWARE", @"Software\OemLaunch", @"Software\Ticketer" };
        /// <summary>
        /// Field initializers run before the constructor body, so this sees the machine as it was
        /// before the test's folders were made.
        /// </summary>
        readonly string[] _madeFolders = DeviceFolders.Where(d => !Directory.Exists(d)).ToArray();
        /// <summary>
        /// Keys are recorded the same way; tests create them later with CreateSubKey.
        /// </summary>
        readonly string[] _madeKeys = DeviceKeys.Where(k => Registry.LocalMachine.OpenSubKey(k) == null).ToArray();
        // The space in the BSP path lets the program's start join it from two arguments.
        readonly string _bsp = Path.Combine(Path.GetTempPath(), "RunOSUpdate " + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Only the BSP tree is fresh per test, under a unique temp name. The three root folders
        /// may already exist and are then left in place.
        /// </summary>
        public UpdateRunTests()
        {
            foreach (string folder in new[] { "/windows", "/intel", Card })
                Directory.CreateDirectory(folder);
            // Creating OEM/sub also creates OEM, giving a two-level setup tree to copy.
            Directory.CreateDirectory(Path.Combine(_bsp, "OEM", "sub"));
            File.WriteAllText(Path.Combine(_bsp, "OEM", "setup.txt"), "setup");
            File.WriteAllText(Path.Combine(_bsp, "OEM", "sub", "more.txt"), "more");
        }

        public void Dispose()
        {
            // The Exists filter skips "/OEM" when a failed run never created it.
            foreach (string folder in _madeFolders.Where(Directory.Exists))
                Directory.Delete(folder, true);
            // With false, DeleteSubKeyTree does not throw when a test never created the key.
            foreach (string key in _madeKeys)
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            Directory.Delete(_bsp, true);
        }

        // Runs the update as the form's timer does; the BSP holds no OSUpdate.exe, so the run ends
        // in an error at its last step unless an earlier one fails.
        static (string Text, Color Color) Run(string bspPath)
        {
            using (Form1 form = new Form1())
            {
                form.BSPPath = bspPath;
                // The handler is private, so it is found with NonPublic and called with a null
                // sender, as a timer tick would be.
                typeof(Form1).GetMethod("timer1_Tick", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, new object[] { null, EventArgs.Empty });
                // lblText is the private label where the run reports its progress and result.
                Label label = (Label)typeof(Form1).GetField("lblText", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                return (label.Text, label.ForeColor);
            }
        }

        static string[] ListTree(string root)
        {
            // Each entry loses the root and one separator. Ordinal order puts a folder before its
            // contents, e.g. "data" before "data/db.txt".
            return Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories)
                .Select(entry => entry.Substring(root.Length + 1)).OrderBy(entry => entry, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void TouchCalibrationIsRebuiltFromTheRegistryOrCopied()
        {
            string saved = Path.Combine(Card, "tchcalib.dat");
            using (RegistryKey touch = Registry.LocalMachine.CreateSubKey(@"HARDWARE\DEVICEMAP\TOUCH"))
            {
                // Without the value nothing is saved, and the run goes on to stage the setup.
                Run(_bsp);
                Assert.False(File.Exists(saved));
                Assert.True(File.Exists("/OEM/setup.txt"));
                // Setting the value while the key is still open feeds the next run's rebuild.
                touch.SetValue("CalibrationData", "AB");
            }
            Run(_bsp);
            // The last four bytes are "AB" in UTF-16 little-endian, taken from the registry
            // string.
            Assert.Equal(new byte[] { 0x83, 0, 0, 0, 0x41, 0, 0x42, 0 }, File.ReadAllBytes(saved));

            // A calibration file in /windows wins over the registry: it is copied byte for byte.
            File.WriteAllBytes("/windows/tchcalib.dat", new byte[] { 1, 2, 3 });
            Run(_bsp);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(saved));
        }

        [Fact]
        public void RegistrySettingsAreDumpedUnlessADumpExists()
        {
            string dump = Path.Combine(Card, "temp", "bspupdater", "regdump");
            using (RegistryKey launch = Registry.LocalMachine.CreateSubKey(@"Software\OemLaunch"))
            {
                // Binary values are written as dash-joined hex pairs ({1, 10} gives "01-0A").
                // Multi-strings are joined with \0, and DWords are written in decimal.
                launch.SetValue("Flags", new byte[] { 1, 10 }, RegistryValueKind.Binary);
                using (RegistryKey app = launch.CreateSubKey("App"))
                    app.SetValue("Files", new[] { "app.exe", "db.txt" });
            }
            using (RegistryKey ticketer = Registry.LocalMachine.CreateSubKey(@"Software\Ticketer"))
                ticketer.SetValue("Port", 3, RegistryValueKind.DWord);
            Run(_bsp);
            string[] expected =
            {
                @"#HKEY_LOCAL_MACHINE\Software\OemLaunch", "Flags=Binary:01-0A",
                @"#HKEY_LOCAL_MACHINE\Software\OemLaunch\App", "Files=MultiString:app.exe\0db.txt",
                @"#HKEY_LOCAL_MACHINE\Software\Ticketer", "Port=DWord:3",
            };
            string[] lines = File.ReadAllLines(dump);
            Assert.Equal(expected.Length, lines.Length);
            for (int idx = 0; idx < expected.Length; idx++)
                Assert.Equal(expected[idx], lines[idx], ignoreCase: expected[idx].StartsWith("#"));

            // An existing /intel/regdump is copied as it is instead of a new dump.
            File.WriteAllText("/intel/regdump", "#saved dump");
            Run(_bsp);
            Assert.Equal("#saved dump", File.ReadAllText(dump));
        }

        [Fact]
        public void ApplicationIsBackedUpWithoutDesktopFolders()
        {
            string backup = Path.Combine(Card, "temp", "bspupdater", "intel");
            Directory.CreateDirectory("/intel/Desktop");
            Directory.CreateDirectory("/intel/data/Desktop");
            File.WriteAllText("/intel/app.exe", "app");
            File.WriteAllText("/intel/Desktop/app.lnk", "link");
            File.WriteAllText("/intel/data/db.txt", "db");
            File.WriteAllText("/intel/data/Desktop/db.lnk", "link");
            // removed.exe, left from an earlier backup, must be gone afterwards, so the backup
            // folder is replaced and not merged.
            Directory.CreateDirectory(backup);
            File.WriteAllText(Path.Combine(backup, "removed.exe"), "old");
            Run(_bsp);
            // Desktop folders are dropped at any depth, while their parent "data" and its other
            // files are kept.
            Assert.Equal(new[] { "app.exe", "data", "data/db.txt" }, ListTree(backup));
        }

        [Fact]
        public void SetupFilesAreStagedInOemAndOnTheCard()
        {
            Run(_bsp);
            string[] setup = { "setup.txt", "sub", "sub/more.txt" };
            Assert.Equal(setup, ListTree("/OEM"));
            Assert.Equal(setup, ListTree(Path.Combine(Card, "OEM")));
        }

        // folder: null for no BSP path, else the BSP path under the test's BSP folder ("" for
        // that folder itself, with its OEM folder removed).
        [Theory]
        [InlineData(null, "No BSP path set")]
        [InlineData("missing", "BSP path not found")]
        [InlineData("", "Setup files not found")]
        public void AFailureStopsTheRunInRed(string folder, string message)
        {
            if (folder == "")
                Directory.Delete(Path.Combine(_bsp, "OEM"), true);
            // A null folder gives an empty BSP path; "missing" names a folder that was never
            // created.
            var result = Run(folder == null ? "" : Path.Combine(_bsp, folder));
            Assert.Equal(Color.Red, result.Color);
            Assert.Equal(Environment.NewLine + "ERROR: " + message, result.Text);
            // Each failure stops the run before anything is staged into /OEM.
            Assert.False(Directory.Exists("/OEM"));
        }

        [Fact]
        public void ProgramStagesTheSetupAndStartsTheUpdater()
        {
            // The stub updater only logs its arguments, so the log shows how the program called
            // it.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OSUpdate.exe"), Path.Combine(_bsp, "OSUpdate.exe"));
            string log = Path.Combine(_bsp, "OSUpdate.log");
            // The BSP path is left unquoted, so it reaches Program.Main as two arguments.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(Form1).Assembly.Location + "\" " + _bsp);
            start.UseShellExecute = false;
            // MONO_IOMAP=all makes Mono match paths without regard to case and separator style.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            int id = Process.Start(start).Id;
            try
            {
                Stopwatch waited = Stopwatch.StartNew();
                // Polls every 200 ms for up to 30 seconds until the stub has written a non-empty
                // log.
                while (!(File.Exists(log) && File.ReadAllText(log).Length > 0) && waited.Elapsed.TotalSeconds < 30)
                    Thread.Sleep(200);
                // The updater was started with the single argument "-a".
                Assert.Equal("-a" + Environment.NewLine, File.ReadAllText(log));
                Assert.True(File.Exists("/OEM/setup.txt"));
            }
            finally
            {
                // The process is looked up by id and killed in finally, so it is ended even when
                // an assertion fails.
                Process run = Process.GetProcessById(id);
                run.Kill();
                run.WaitForExit();
            }
        }
    }
}
