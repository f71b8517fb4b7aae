/*
 * Prepares a device for an OS update, then starts the updater, all from one timer tick that fires
 * 5000 ms after the borderless form loads. The tick first checks BSPPath, which Program sets
 * before the form runs. It then saves touch calibration and a registry dump to the storage card
 * and copies the \intel tree there. Next it copies the BSP's OEM folder to RAM and to the card,
 * and finally launches OSUpdate.exe. The first exception ends the sequence and shows its message
 * in red.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace RunOSUpdate
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Stays null unless Program sets it from the command line before Application.Run.
        /// </summary>
        private string _BSPPath;

        public Form1()
        {
            InitializeComponent();
        }

        public string BSPPath
        {
            get { return _BSPPath; }
            set { _BSPPath = value; }
        }

        /// <summary>
        /// Runs every step on the UI thread, in order; each step assumes the earlier ones
        /// succeeded.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            // Turned off first so the sequence runs once instead of repeating every 5000 ms.
            timer1.Enabled = false;

            try
            {
                if (String.IsNullOrEmpty(BSPPath))
                    throw new ApplicationException("No BSP path set");

                if (!Directory.Exists(BSPPath))
                    throw new ApplicationException("BSP path not found");

                //
                // Try to save device calibration
                //
                lblText.Text = "Copying configuration";
                // Repaints at once, because the label would otherwise not redraw until this long
                // handler returns.
                lblText.Refresh();
                // An existing calibration file is copied as is, replacing any earlier copy on the
                // card.
                if (File.Exists("\\windows\\tchcalib.dat"))
                {
                    File.Copy("\\windows\\tchcalib.dat", "\\storage card\\tchcalib.dat", true);
                }
                else
                {
                    // Opened read-only; when the key or its CalibrationData string is missing, no
                    // calibration file is written and the sequence carries on.
                    RegistryKey touchKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\TOUCH", false);
                    if (touchKey != null)
                    {
                        string touchData = touchKey.GetValue("CalibrationData") as string;
                        touchKey.Close();
                        if (touchData != null)
                        {
                            // File layout is a 4-byte int checksum, then the UTF-16 text. For
                            // example, "A" gives bytes 41 00, checksum 65, written as
                            // BitConverter's bytes (41 00 00 00 on little-endian), followed by 41
                            // 00.
                            byte[] touchBytes = Encoding.Unicode.GetBytes(touchData);
                            // compute checksum
                            int checksum = 0;
                            for (int idx = 0; idx < touchBytes.Length; idx++)
                                checksum += touchBytes[idx];
                            byte[] checkBytes = BitConverter.GetBytes(checksum);
                            // write calibration file
                            using (FileStream fs = File.Create("\\storage card\\tchcalib.dat"))
                            {
                                fs.Write(checkBytes, 0, checkBytes.Length);
                                fs.Write(touchBytes, 0, touchBytes.Length);
                            }
                        }
                    }
                }

                //
                // Try to dump registry contents that are safe to restore
                //
                String regDumpFolder = "\\storage card\\temp\\bspupdater\\";
                // CreateDirectory also makes any missing parent folders.
                if (!Directory.Exists(regDumpFolder))
                    Directory.CreateDirectory(regDumpFolder);

                // An existing \intel\regdump is copied verbatim instead of being rebuilt from the
                // registry.
                if (File.Exists("\\intel\\regdump"))
                {
                    File.Copy(@"\intel\regdump", regDumpFolder + "regdump", true);
                }
                else
                {
                    // write new file
                    using (StreamWriter regWriter = File.CreateText(regDumpFolder + @"regdump"))
                    {
                        // OS launch settings
                        using (RegistryKey launchKey = Registry.LocalMachine.OpenSubKey(@"Software\OemLaunch", false))
                            if (launchKey != null)
                                DumpTreeToWriter(regWriter.WriteLine, launchKey);
    
                        // ticketer settings
                        using (RegistryKey ticketerKey = Registry.LocalMachine.OpenSubKey(@"Software\Ticketer", false))
                            if (ticketerKey != null)
                                DumpTreeToWriter(regWriter.WriteLine, ticketerKey);
                    }
                }

                //
                // Copy application files to storage card
                //
                lblText.Text = Environment.NewLine + "Copying application";
                lblText.Refresh();
                // Reuses the variable for the application copy target. Deleting it first clears
                // files left by an earlier run, so the copy matches \intel.
                regDumpFolder = "\\storage card\\temp\\bspupdater\\intel";
                if (Directory.Exists(regDumpFolder))
                    Directory.Delete(regDumpFolder, true);

                // The skip list is passed down the recursion, so subfolders named Desktop are left
                // out at every depth.
                CopyFolder(new DirectoryInfo("\\intel"), new DirectoryInfo(regDumpFolder), new string[] { "Desktop" });

                //
                // Find setup files
                //
                lblText.Text = Environment.NewLine + "Copying setup";
                lblText.Refresh();
                // The BSP folder must hold an OEM subfolder, with OSUpdate.exe beside it.
                DirectoryInfo diOSBSP = new DirectoryInfo(Path.Combine(BSPPath, "OEM"));
                if (!diOSBSP.Exists)
                    throw new ApplicationException("Setup files not found");

                //
                // Copy to \OEM folder in RAM and storage card
                //
                CopyFolder(diOSBSP, new DirectoryInfo(@"\OEM"), null);
                // A null skip list copies every subfolder.
                CopyFolder(diOSBSP, new DirectoryInfo(@"\storage card\OEM"), null);

                //
                // Run OSUpdate
                //
                lblText.Text = Environment.NewLine + "Applying OS update, please wait...";
                // Returns without waiting for the updater or checking whether it started; the form
                // stays up showing this message.
                Process.Start(Path.Combine(BSPPath, "OSUpdate.exe"), "-a");
            }
            catch (Exception ex)
            {
                // File, registry and launch errors all end here. The timer stays disabled, so
                // nothing is retried.
                lblText.ForeColor = Color.Red;
                lblText.Text = Environment.NewLine + "ERROR: " + ex.Message;
            }
        }

        /// <summary>
        /// Writes "#" plus the key path, then one "Kind:text" line per value, then recurses
        /// depth-first into subkeys. Binary values become dash-separated hex, such as "01-0A";
        /// multi-strings are joined by NUL characters, as the registry stores them; other listed
        /// kinds use ToString. Any other kind throws and aborts the dump.
        /// </summary>
        public static void DumpTreeToWriter(Action<string> writer, RegistryKey key)
        {
            // write key name
            writer("#" + key.Name);

            // write values
            foreach (string valName in key.GetValueNames())
            {
                RegistryValueKind valKind = key.GetValueKind(valName);
                string valText = valKind + ":";
                switch (valKind)
                {
                    case RegistryValueKind.Binary:
                        valText += BitConverter.ToString((byte[])key.GetValue(valName));
                        break;
                    case RegistryValueKind.MultiString:
                        valText += String.Join("\0", (string[])key.GetValue(valName));
                        break;
                    case RegistryValueKind.DWord:
                    case RegistryValueKind.ExpandString:
                    case RegistryValueKind.QWord:
                    case RegistryValueKind.String:
                    case RegistryValueKind.Unknown:
                        // DWord and QWord print as decimal. ExpandString holds the text GetValue
                        // returns, which by default has environment variables expanded.
                        valText += key.GetValue(valName).ToString();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                // Gives lines such as "Port=DWord:80" for a DWord named Port holding 80.
                writer(valName + "=" + valText);
            }

            // dump subkeys
            foreach (string subkeyName in key.GetSubKeyNames())
                using (RegistryKey subkey = key.OpenSubKey(subkeyName))
                    DumpTreeToWriter(writer, subkey);
        }

        /// <summary>
        /// Copies the tree and overwrites existing files. A subfolder is skipped when its name
        /// exactly matches, case-sensitively, an entry of skipFolders.
        /// </summary>
        public static void CopyFolder(DirectoryInfo source, DirectoryInfo target, string[] skipFolders)
        {
            // Does nothing if the target already exists, so copying into an existing folder merges
            // with it.
            Directory.CreateDirectory(target.FullName);

            // Copy each file into the new directory.
            foreach (FileInfo fi in source.GetFiles())
                fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                if (skipFolders != null && skipFolders.Contains(diSourceSubDir.Name))
                    continue;
                else
                {
                    // CreateSubdirectory also succeeds when the folder exists, returning it for
                    // the recursive copy.
                    DirectoryInfo nextTargetSubDir =
                        target.CreateSubdirectory(diSourceSubDir.Name);
                    CopyFolder(diSourceSubDir, nextTargetSubDir, skipFolders);
                }
            }
        }

        /// <summary>
        /// Starting the timer here lets the form show and paint before the blocking work begins.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            timer1.Enabled = true;
        }
    }
}
