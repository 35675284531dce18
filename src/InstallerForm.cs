/*
 * A Windows Forms window that locates a game folder through Steam's registry entry and library
 * files, then installs or removes translated data carried inside the executable as encrypted
 * resources. Install decrypts two text archives and writes them into the archive folder after
 * taking one-time backups. When both font resources are embedded, it also appends decompressed
 * font data to a large fdata file and rewrites matching root.rdb entries to point into the
 * appended region. Uninstall copies the backups back. All work runs on the UI thread, and Log
 * pumps messages so the log and progress bar repaint during long copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RiseOfTheRoninCZ
{
    /// <summary>
    /// Holds all state in one form. The controls are created in the constructor and read by the
    /// click handlers and by the Install and Uninstall paths.
    /// </summary>
    internal class InstallerForm : Form
    {
        /// <summary>
        /// Appended to each text archive name to form its backup. Install never overwrites an
        /// existing backup, so the backup keeps the files as they were before the first install.
        /// Uninstall deletes it after restoring.
        /// </summary>
        private const string BackupSuffix = ".czbackup";
        /// <summary>
        /// Only used to build the appmanifest file name that is looked for in each Steam library.
        /// </summary>
        private const string SteamAppId = "1340990";
        /// <summary>
        /// Folder name under steamapps\common that is tried when a library has no manifest, or when
        /// the manifest's folder fails validation.
        /// </summary>
        private const string SteamFolderName = "Ronin";
        private const string FdataSubPath = "fdata_package_dx12";
        /// <summary>
        /// The archive that receives the appended font data. A sibling with ".original" added keeps
        /// the untouched copy used by every later install and by Uninstall.
        /// </summary>
        private const string FdataFileName = "0x877ca603.fdata";
        private const string RdbFileName = "root.rdb";
        /// <summary>
        /// An RDB entry is rebuilt only when its type field equals this value. The same value is
        /// written into every rebuilt entry.
        /// </summary>
        private const uint TKID_G1N = 0x7860B9C4;
        /// <summary>
        /// Written as a 16-bit value into the trailing block of every rebuilt RDB entry.
        /// </summary>
        private const int ORIG_RDX_INDEX = 278;
        /// <summary>
        /// Each name is both the target file in the archive folder and, with ".enc" appended, the
        /// name of the embedded resource it is decrypted from.
        /// </summary>
        private static readonly string[] PakFiles = new[] { "archive_13.lnk", "load_inf_13.bin" };
        /// <summary>
        /// Tried in order relative to the game folder, and the first that exists wins.
        /// ValidateGamePath accepts a folder only if one of these exists, and the first entry is
        /// the fallback result when none does.
        /// </summary>
        private static readonly string[] PossibleTargetPaths = new[] { @"Rise of the Ronin\archive", "archive" };
        private static readonly string[] PossibleFdataPaths = new[] { @"Rise of the Ronin\fdata_package_dx12", "fdata_package_dx12" };

        private TextBox txtGamePath;
        private Button btnBrowse;
        private Button btnInstall;
        private Button btnUninstall;
        private RichTextBox txtLog;
        private ProgressBar progressBar;

        /// <summary>
        /// Builds every control top-down, then calls AutoDetectGamePath last, because detection
        /// writes into txtGamePath and that control must exist by then.
        /// </summary>
        public InstallerForm()
        {
            Text = "Rise of the Ronin – Český Překlad by Eldetor";
            Size = new Size(620, 720);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.FromArgb(15, 12, 10);

            // Running top edge for the next block. Each block adds its height plus a gap, so
            // inserting a block only needs one more increment.
            int y = 12;

            var lblTitle = new Label();
            lblTitle.Text = "刀 Rise of the Ronin 刀";
            lblTitle.Font = new Font("Segoe UI", 16, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(200, 50, 50);
            lblTitle.AutoSize = true;
            lblTitle.Location = new Point(20, y);
            Controls.Add(lblTitle);

            y += 32;
            var lblCz = new Label();
            lblCz.Text = "Český Překlad";
            lblCz.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            lblCz.ForeColor = Color.FromArgb(220, 200, 170);
            lblCz.AutoSize = true;
            lblCz.Location = new Point(22, y);
            Controls.Add(lblCz);

            y += 24;
            var lblAi = new Label();
            lblAi.Text = "Fanouškovská lokalizace | AI překlad | Autor: Eldetor";
            lblAi.Font = new Font("Segoe UI", 9);
            lblAi.ForeColor = Color.FromArgb(110, 95, 75);
            lblAi.AutoSize = true;
            lblAi.Location = new Point(22, y);
            Controls.Add(lblAi);

            y += 28;
            var pnlDisclaimer = new Panel();
            pnlDisclaimer.Location = new Point(20, y);
            pnlDisclaimer.Size = new Size(565, 90);
            pnlDisclaimer.BackColor = Color.FromArgb(22, 18, 15);
            pnlDisclaimer.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(pnlDisclaimer);

            // Labels added to a panel use coordinates relative to that panel, not to the form.
            var lblDisTitle = new Label();
            lblDisTitle.Text = "PRÁVNÍ UPOZORNĚNÍ";
            lblDisTitle.Font = new Font("Segoe UI", 8, FontStyle.Bold);
            lblDisTitle.ForeColor = Color.FromArgb(200, 50, 50);
            lblDisTitle.AutoSize = true;
            lblDisTitle.Location = new Point(8, 5);
            pnlDisclaimer.Controls.Add(lblDisTitle);

            var lblDis = new Label();
            lblDis.Text = "Toto je neoficiální fanouškovská modifikace poskytovaná zdarma.\n" +
                         "Jedná se o AI překlad, který může obsahovat nepřesnosti.\n" +
                         "Tento projekt není propojen se společností Team Ninja / Koei Tecmo.\n" +
                         "Rise of the Ronin a všechny související značky jsou majetkem Koei Tecmo.\n" +
                         "Používání této modifikace je na vlastní riziko.";
            lblDis.Font = new Font("Segoe UI", 7.5f);
            lblDis.ForeColor = Color.FromArgb(140, 125, 105);
            lblDis.AutoSize = false;
            lblDis.Size = new Size(549, 65);
            lblDis.Location = new Point(8, 22);
            pnlDisclaimer.Controls.Add(lblDis);

            y += 100;
            var pnlWarning = new Panel();
            pnlWarning.Location = new Point(20, y);
            pnlWarning.Size = new Size(565, 45);
            pnlWarning.BackColor = Color.FromArgb(30, 20, 12);
            pnlWarning.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(pnlWarning);

            var lblWarnT = new Label();
            lblWarnT.Text = "⚠ DŮLEŽITÉ";
            lblWarnT.Font = new Font("Segoe UI", 8, FontStyle.Bold);
            lblWarnT.ForeColor = Color.FromArgb(220, 160, 40);
            lblWarnT.AutoSize = true;
            lblWarnT.Location = new Point(8, 5);
            pnlWarning.Controls.Add(lblWarnT);

            var lblWarnM = new Label();
            lblWarnM.Text = "Po instalaci nastav ve hře jazyk na English – až poté se aktivuje čeština.";
            lblWarnM.Font = new Font("Segoe UI", 8);
            lblWarnM.ForeColor = Color.FromArgb(180, 130, 40);
            lblWarnM.AutoSize = false;
            lblWarnM.Size = new Size(549, 20);
            lblWarnM.Location = new Point(8, 24);
            pnlWarning.Controls.Add(lblWarnM);

            y += 55;
            var lblPath = new Label();
            lblPath.Text = "Složka s hrou (obsahuje Rise of the Ronin):";
            lblPath.ForeColor = Color.FromArgb(220, 200, 170);
            lblPath.Font = new Font("Segoe UI", 9);
            lblPath.AutoSize = true;
            lblPath.Location = new Point(20, y);
            Controls.Add(lblPath);

            y += 23;
            txtGamePath = new TextBox();
            txtGamePath.Location = new Point(20, y);
            txtGamePath.Size = new Size(460, 25);
            txtGamePath.Font = new Font("Segoe UI", 9);
            txtGamePath.BackColor = Color.FromArgb(28, 22, 18);
            txtGamePath.ForeColor = Color.FromArgb(220, 200, 170);
            txtGamePath.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(txtGamePath);

            btnBrowse = new Button();
            btnBrowse.Text = "...";
            btnBrowse.Location = new Point(488, y - 1);
            btnBrowse.Size = new Size(40, 25);
            btnBrowse.FlatStyle = FlatStyle.Flat;
            btnBrowse.BackColor = Color.FromArgb(38, 30, 25);
            btnBrowse.ForeColor = Color.FromArgb(220, 200, 170);
            // The three buttons are the only entry points into browsing, installing and
            // uninstalling.
            btnBrowse.Click += BtnBrowse_Click;
            Controls.Add(btnBrowse);

            y += 35;
            btnInstall = new Button();
            btnInstall.Text = "INSTALOVAT ČEŠTINU";
            btnInstall.Location = new Point(20, y);
            btnInstall.Size = new Size(245, 42);
            btnInstall.FlatStyle = FlatStyle.Flat;
            btnInstall.BackColor = Color.FromArgb(170, 40, 40);
            btnInstall.ForeColor = Color.White;
            btnInstall.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            btnInstall.Click += BtnInstall_Click;
            Controls.Add(btnInstall);

            btnUninstall = new Button();
            btnUninstall.Text = "ODINSTALOVAT";
            btnUninstall.Location = new Point(275, y);
            btnUninstall.Size = new Size(245, 42);
            btnUninstall.FlatStyle = FlatStyle.Flat;
            btnUninstall.BackColor = Color.FromArgb(38, 30, 25);
            btnUninstall.ForeColor = Color.FromArgb(220, 200, 170);
            btnUninstall.Font = new Font("Segoe UI", 10);
            btnUninstall.Click += BtnUninstall_Click;
            Controls.Add(btnUninstall);

            y += 52;
            progressBar = new ProgressBar();
            progressBar.Location = new Point(20, y);
            progressBar.Size = new Size(565, 20);
            progressBar.Style = ProgressBarStyle.Continuous;
            Controls.Add(progressBar);

            y += 28;
            txtLog = new RichTextBox();
            txtLog.Location = new Point(20, y);
            txtLog.Size = new Size(565, 190);
            txtLog.ReadOnly = true;
            txtLog.BackColor = Color.FromArgb(8, 6, 5);
            txtLog.ForeColor = Color.FromArgb(180, 160, 130);
            txtLog.Font = new Font("Consolas", 9);
            txtLog.BorderStyle = BorderStyle.None;
            Controls.Add(txtLog);

            // The log box is 190 pixels tall, so adding 198 places the footer 8 pixels below it.
            y += 198;
            var lblFooter = new Label();
            lblFooter.Text = "刀 Cesta ronina vede přes český překlad 刀";
            lblFooter.ForeColor = Color.FromArgb(200, 50, 50);
            lblFooter.Font = new Font("Segoe UI", 8, FontStyle.Bold);
            lblFooter.AutoSize = true;
            lblFooter.Location = new Point(20, y);
            Controls.Add(lblFooter);

            var lblVer = new Label();
            lblVer.Text = "v2.0 | by Eldetor | 2026";
            lblVer.ForeColor = Color.FromArgb(55, 45, 38);
            lblVer.Font = new Font("Segoe UI", 7.5f);
            lblVer.AutoSize = true;
            lblVer.Location = new Point(470, y + 2);
            Controls.Add(lblVer);

            // If nothing is found the box stays empty and the user must browse.
            AutoDetectGamePath();
        }

        /// <summary>
        /// Appends one line in the given colour, falling back to the default log colour when none
        /// is passed. Application.DoEvents lets the form repaint between steps of a synchronous
        /// install or uninstall.
        /// </summary>
        private void Log(string msg, Color? color = null)
        {
            // Moving the selection to the end first makes SelectionColor apply to the text
            // appended next rather than to existing text.
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.SelectionColor = color ?? Color.FromArgb(180, 160, 130);
            txtLog.AppendText(msg + "\n");
            txtLog.ScrollToCaret();
            Application.DoEvents();
        }

        /// <summary>
        /// Tries, for each Steam library in turn, the manifest's install folder and then the fixed
        /// folder name. After that it tries 12 fixed drive and folder guesses. The first path that
        /// passes ValidateGamePath is written to the text box and the search stops.
        /// </summary>
        private void AutoDetectGamePath()
        {
            // The result is empty when the Steam registry key is missing, and then only the fixed
            // guesses below run.
            string[] steamLibraries = GetSteamLibraryPaths();
            foreach (string library in steamLibraries)
            {
                string manifestPath = Path.Combine(library, "steamapps", "appmanifest_" + SteamAppId + ".acf");
                if (File.Exists(manifestPath))
                {
                    string installDir = ReadManifestInstallDir(manifestPath);
                    if (installDir != null)
                    {
                        string gamePath = Path.Combine(library, "steamapps", "common", installDir);
                        if (ValidateGamePath(gamePath))
                        {
                            txtGamePath.Text = gamePath;
                            return;
                        }
                    }
                }
                // Also reached when a manifest exists but its folder does not validate.
                string fallbackPath = Path.Combine(library, "steamapps", "common", SteamFolderName);
                if (ValidateGamePath(fallbackPath))
                {
                    txtGamePath.Text = fallbackPath;
                    return;
                }
            }
            // Drives form the outer loop. For example, drive "D" with folder "SteamLibrary" gives
            // D:\SteamLibrary\steamapps\common\Ronin. C is checked with all three folders before D
            // is tried.
            string[] drives = { "C", "D", "E", "F" };
            string[] folders = { @"Program Files (x86)\Steam", "SteamLibrary", "Steam" };
            foreach (string drive in drives)
            {
                foreach (string folder in folders)
                {
                    string testPath = drive + @":\" + folder + @"\steamapps\common\" + SteamFolderName;
                    if (ValidateGamePath(testPath))
                    {
                        txtGamePath.Text = testPath;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first quoted value following the "installdir" key. Any read error or missing
        /// match returns null, which makes the caller fall back to the fixed folder name.
        /// </summary>
        private string ReadManifestInstallDir(string manifestPath)
        {
            try
            {
                string content = File.ReadAllText(manifestPath);
                // For example, the text "installdir"   "SomeGame" yields SomeGame. The value may
                // not contain a quote.
                Match match = Regex.Match(content, "\"installdir\"\\s+\"([^\"]+)\"");
                if (match.Success) return match.Groups[1].Value;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Collects the Steam install folder first, then every quoted "path" value from its
        /// libraryfolders.vdf, in file order. The list is not deduplicated. On any exception the
        /// libraries gathered so far are still returned.
        /// </summary>
        private string[] GetSteamLibraryPaths()
        {
            var libraries = new List<string>();
            try
            {
                // The second key is opened only when the first is absent. The using statement
                // disposes whichever key was opened, and it also tolerates null.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam") ??
                                         Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valve\Steam"))
                {
                    if (key != null)
                    {
                        string installPath = key.GetValue("InstallPath") as string;
                        if (installPath != null)
                        {
                            libraries.Add(installPath);
                            string libFile = Path.Combine(installPath, "steamapps", "libraryfolders.vdf");
                            if (File.Exists(libFile))
                            {
                                string content = File.ReadAllText(libFile);
                                MatchCollection matches = Regex.Matches(content, "\"path\"\\s+\"([^\"]+)\"");
                                // The vdf text stores backslashes doubled, so "D:\\\\Lib" becomes
                                // "D:\\Lib" before it is used as a path.
                                foreach (Match m in matches)
                                    libraries.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
                            }
                        }
                    }
                }
            }
            catch { }
            return libraries.ToArray();
        }

        /// <summary>
        /// Cancelling the dialog leaves the current path unchanged.
        /// </summary>
        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Vyber složku s hrou Rise of the Ronin";
                if (dialog.ShowDialog() == DialogResult.OK)
                    txtGamePath.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// For example, a game folder G that contains only G\archive yields G\archive. When neither
        /// candidate exists, it returns G combined with the first candidate, a folder that does not
        /// exist, which Install then rejects.
        /// </summary>
        private string GetTargetPath(string gamePath)
        {
            foreach (string candidate in PossibleTargetPaths)
            {
                string full = Path.Combine(gamePath, candidate);
                if (Directory.Exists(full)) return full;
            }
            return Path.Combine(gamePath, PossibleTargetPaths[0]);
        }

        /// <summary>
        /// Same search as GetTargetPath. A nonexistent fallback folder is caught later by Install's
        /// folder check and by Uninstall's File.Exists checks.
        /// </summary>
        private string GetFdataPath(string gamePath)
        {
            foreach (string candidate in PossibleFdataPaths)
            {
                string full = Path.Combine(gamePath, candidate);
                if (Directory.Exists(full)) return full;
            }
            return Path.Combine(gamePath, PossibleFdataPaths[0]);
        }

        /// <summary>
        /// Only the archive folder candidates count here. A folder without the fdata folder still
        /// passes, and fonts are then skipped during install.
        /// </summary>
        private bool ValidateGamePath(string gamePath)
        {
            foreach (string candidate in PossibleTargetPaths)
                if (Directory.Exists(Path.Combine(gamePath, candidate))) return true;
            return false;
        }

        /// <summary>
        /// Tries the exact resource name first, then the first manifest resource whose name ends in
        /// "." plus the name. This matches names carrying a namespace or folder prefix, such as
        /// "X.archive_13.lnk.enc". It returns null when nothing matches, and the caller owns the
        /// returned stream.
        /// </summary>
        private Stream GetResource(Assembly assembly, string name)
        {
            Stream stream = assembly.GetManifestResourceStream(name);
            if (stream == null)
            {
                foreach (string resName in assembly.GetManifestResourceNames())
                {
                    if (resName == name || resName.EndsWith("." + name))
                    {
                        stream = assembly.GetManifestResourceStream(resName);
                        break;
                    }
                }
            }
            return stream;
        }

        /// <summary>
        /// Opens the resource only to test that it exists, and disposes the stream immediately.
        /// </summary>
        private bool HasResource(Assembly assembly, string name)
        {
            using (Stream stream = GetResource(assembly, name))
            {
                if (stream != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the whole resource into memory. It returns null when the resource is missing, so
        /// Install can report a damaged installer instead of throwing.
        /// </summary>
        private byte[] ReadResource(Assembly assembly, string name)
        {
            using (Stream stream = GetResource(assembly, name))
            {
                if (stream == null) return null;
                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        // INSTALACE
        private void BtnInstall_Click(object sender, EventArgs e)
        {
            // A failed validation logs without clearing the previous log. Exceptions from Install
            // are logged, and there is no rollback, so files written before the exception stay
            // written.
            string gamePath = txtGamePath.Text.Trim();
            if (!ValidateGamePath(gamePath))
            {
                Log("[CHYBA] Složka archive nenalezena!", Color.Red);
                Log("Zkontroluj cestu ke hře.", Color.Yellow);
                return;
            }
            txtLog.Clear();
            // Both buttons stay disabled during the run because Log calls DoEvents, which would
            // otherwise let a click start a second run.
            btnInstall.Enabled = false;
            btnUninstall.Enabled = false;
            try { Install(gamePath); }
            catch (Exception ex) { Log("[CHYBA] " + ex.Message, Color.Red); }
            btnInstall.Enabled = true;
            btnUninstall.Enabled = true;
        }

        /// <summary>
        /// Decrypts every text archive before touching the disk, so a missing resource aborts with
        /// nothing changed. It then backs up, writes, and finally handles the optional fonts. Early
        /// returns leave re-enabling the buttons to the click handler.
        /// </summary>
        private void Install(string gamePath)
        {
            Log("=== INSTALACE ČESKÉHO PŘEKLADU ===", Color.FromArgb(200, 50, 50));
            Log("");

            Assembly assembly = Assembly.GetExecutingAssembly();
            string archivePath = GetTargetPath(gamePath);
            string fdataPath = GetFdataPath(gamePath);

            // Re-checks the folder chosen by GetTargetPath, since that method can return a path
            // that does not exist.
            if (!Directory.Exists(archivePath))
            {
                Log("[CHYBA] Složka 'archive' nenalezena!", Color.Red);
                Log("Hra není správně nainstalována.", Color.Yellow);
                return;
            }

            // Fonts are installed only when both resources are present. Otherwise the run has 3
            // steps, and steps 4 and 5 are never logged.
            bool hasFonts = HasResource(assembly, "font_patch.bin.gz.enc") &&
                           HasResource(assembly, "repack_info.bin.enc");
            int totalSteps = hasFonts ? 5 : 3;
            bool fontsInstalled = false;

            // Krok 1: dešifrování textových dat
            Log(string.Format("[1/{0}] Načítám a dešifruju textová data...", totalSteps), Color.White);
            // Keyed by archive name, so step 3 can write each file without reading resources
            // again.
            var decryptedTexts = new Dictionary<string, byte[]>();
            foreach (string pak in PakFiles)
            {
                byte[] encData = ReadResource(assembly, pak + ".enc");
                if (encData == null)
                {
                    Log("[CHYBA] Embedded data nenalezena: " + pak, Color.Red);
                    Log("Instalátor je poškozený, stáhni ho znovu.", Color.Yellow);
                    return;
                }
                decryptedTexts[pak] = CryptoHelper.Decrypt(encData);
            }
            Log("  Dešifrováno: " + PakFiles.Length + " soubory", Color.FromArgb(200, 50, 50));
            // Each step is worth 10 units. For example, with fonts the maximum is 50 and this step
            // sets the bar to 10.
            progressBar.Maximum = totalSteps * 10;
            progressBar.Value = 10;

            // Krok 2: záloha originálních textových
            Log(string.Format("[2/{0}] Zálohuji originální textové soubory...", totalSteps), Color.White);
            int backed = 0;
            foreach (string pak in PakFiles)
            {
                string src = Path.Combine(archivePath, pak);
                string bak = src + BackupSuffix;
                // A backup is made only if the original exists and no backup exists yet. A
                // reinstall therefore keeps the pre-translation copy instead of backing up
                // translated files. A missing original gets no backup, but step 3 still creates
                // the file.
                if (File.Exists(src) && !File.Exists(bak))
                {
                    File.Copy(src, bak);
                    backed++;
                }
            }
            Log("  Zálohováno " + backed + " souborů", Color.Gray);
            progressBar.Value = 20;

            // Krok 3: zápis textových souborů
            Log(string.Format("[3/{0}] Zapisuji české texty...", totalSteps), Color.White);
            foreach (string pak in PakFiles)
            {
                string dst = Path.Combine(archivePath, pak);
                File.WriteAllBytes(dst, decryptedTexts[pak]);
            }
            Log("  Zapsáno: " + PakFiles.Length + " soubory", Color.FromArgb(200, 50, 50));
            progressBar.Value = 30;

            // Krok 4: fonty
            if (hasFonts)
            {
                // Without this folder fontsInstalled stays false and steps 4 and 5 are skipped.
                // The bar then jumps straight to its maximum.
                if (!Directory.Exists(fdataPath))
                {
                    Log("[VAROVÁNÍ] Složka 'fdata_package_dx12' nenalezena, fonty přeskočeny.", Color.Yellow);
                }
                else
                {
                    Log(string.Format("[4/{0}] Dešifruju a dekomprimuji fontová data...", totalSteps), Color.White);
                    byte[] fontEncData = ReadResource(assembly, "font_patch.bin.gz.enc");
                    byte[] repackEncData = ReadResource(assembly, "repack_info.bin.enc");

                    byte[] fontGzData = CryptoHelper.Decrypt(fontEncData);
                    // Dropping the references to the encrypted and compressed buffers lets them be
                    // collected while the larger decompressed buffer is in use.
                    fontEncData = null;
                    Log("  Dešifrováno, dekomprimuji...", Color.Gray);
                    byte[] fontPatchData = CryptoHelper.DecompressGZip(fontGzData);
                    fontGzData = null;

                    byte[] repackInfoData = CryptoHelper.Decrypt(repackEncData);

                    // For example, 52,428,800 bytes divided by 1,048,576 gives 50.0, shown as "50
                    // MB".
                    float sizeMB = fontPatchData.Length / (1024.0f * 1024.0f);
                    Log(string.Format("  Fontová data: {0:F0} MB", sizeMB), Color.FromArgb(200, 50, 50));

                    progressBar.Value = 40;

                    // Krok 5: instalace fontů
                    Log(string.Format("[5/{0}] Instaluji české fonty...", totalSteps), Color.White);
                    // Returns false only when the fdata file itself is missing. Any other failure
                    // throws to the click handler.
                    fontsInstalled = InstallFonts(fdataPath, fontPatchData, repackInfoData);
                    progressBar.Value = 50;
                }
            }

            // Set to the maximum even when font steps were skipped, so the bar always ends full on
            // success.
            progressBar.Value = progressBar.Maximum;
            Log("", Color.White);
            Log("=== INSTALACE DOKONČENA ===", Color.Lime);
            Log("", Color.White);
            Log("Český překlad byl úspěšně nainstalován!", Color.FromArgb(220, 200, 170));
            if (fontsInstalled)
                Log("České fonty s diakritikou nainstalovány.", Color.FromArgb(220, 200, 170));
            Log("", Color.White);
            Log("⚠ Ve hře nastav jazyk na English.", Color.FromArgb(220, 160, 40));
        }

        /// <summary>
        /// Rebuilds the fdata file as original + zero padding + font data, then rewrites root.rdb
        /// so matching font entries point into the appended region. Both outputs are always built
        /// from the ".original" backups, so reinstalling neither stacks font data nor patches an
        /// already patched index. Returns false when the fdata file is missing and the fonts are
        /// skipped.
        /// </summary>
        private bool InstallFonts(string fdataDir, byte[] fontPatchData, byte[] repackInfoData)
        {
            // These ".original" names differ from BackupSuffix. Uninstall looks for exactly these
            // names.
            string fdataFile = Path.Combine(fdataDir, FdataFileName);
            string fdataBackup = fdataFile + ".original";
            string rdbFile = Path.Combine(fdataDir, RdbFileName);
            string rdbBackup = rdbFile + ".original";

            if (!File.Exists(fdataFile))
            {
                Log("  [VAROVÁNÍ] 0x877ca603.fdata nenalezen, fonty přeskočeny.", Color.Yellow);
                return false;
            }

            // The layout is a 32-bit count followed by count records of 12 bytes: file id, offset
            // relative to the start of the font data, and flag. For example, record 2 starts at
            // byte 4 + 2 * 12 = 28.
            int fontCount = BitConverter.ToInt32(repackInfoData, 0);
            var fontEntries = new uint[fontCount][];
            for (int i = 0; i < fontCount; i++)
            {
                uint fileId = BitConverter.ToUInt32(repackInfoData, 4 + i * 12);
                uint relativeOffset = BitConverter.ToUInt32(repackInfoData, 4 + i * 12 + 4);
                uint flag = BitConverter.ToUInt32(repackInfoData, 4 + i * 12 + 8);
                fontEntries[i] = new uint[] { fileId, relativeOffset, flag };
            }
            Log(string.Format("  Fontů k instalaci: {0}", fontCount), Color.Gray);

            // Záloha 0x877ca603.fdata
            if (!File.Exists(fdataBackup))
            {
                Log("  Zálohuji 0x877ca603.fdata (může trvat)...", Color.Gray);
                Application.DoEvents();
                File.Copy(fdataFile, fdataBackup);
            }
            else
            {
                Log("  Záloha 0x877ca603.fdata již existuje", Color.Gray);
            }

            // Záloha root.rdb
            if (!File.Exists(rdbBackup))
            {
                File.Copy(rdbFile, rdbBackup);
                Log("  Záloha root.rdb vytvořena", Color.Gray);
            }
            else
            {
                Log("  Záloha root.rdb již existuje", Color.Gray);
            }

            // Offset fontových dat po originálu
            long origLen = new FileInfo(fdataBackup).Length;
            long fontDataStart = origLen;
            if (fontDataStart % 16 != 0)
                fontDataStart += 16 - (fontDataStart % 16);

            Log("  Připojuji fontová data...", Color.Gray);
            Application.DoEvents();

            // FileMode.Create truncates the live file, which is then rebuilt as original bytes,
            // zero gap, and font data, using 1 MiB buffers.
            using (FileStream outStream = new FileStream(fdataFile, FileMode.Create, FileAccess.Write, FileShare.None, 1048576))
            {
                using (FileStream origStream = new FileStream(fdataBackup, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576))
                {
                    origStream.CopyTo(outStream);
                }
                long gap = fontDataStart - origLen;
                if (gap > 0)
                    outStream.Write(new byte[gap], 0, (int)gap);
                outStream.Write(fontPatchData, 0, fontPatchData.Length);
            }

            float newSizeMB = new FileInfo(fdataFile).Length / (1024.0f * 1024.0f);
            Log(string.Format("  {0}: {1:F0} MB", FdataFileName, newSizeMB), Color.Gray);

            // Aktualizace RDB
            Log("  Patchuji root.rdb...", Color.Gray);
            Application.DoEvents();

            // Postavit mapu fileId → (offset, flag) pro fonty
            var fontMap = new Dictionary<uint, long[]>();
            for (int i = 0; i < fontEntries.Length; i++)
            {
                long offset = fontDataStart + fontEntries[i][1];
                fontMap[fontEntries[i][0]] = new long[] { offset, fontEntries[i][2] };
            }

            // The index is read from the backup, so patches are always applied to the original
            // entries.
            byte[] rdbData = File.ReadAllBytes(rdbBackup);
            using (MemoryStream newRdb = new MemoryStream())
            {
                // The first 32 bytes are copied unchanged, and entries start at offset 32.
                newRdb.Write(rdbData, 0, 32);
                int pos = 32;
                int patched = 0;

                // Loops while a full 48-byte entry header fits. It stops at the first record that
                // does not start with "IDRK", and everything from there on is copied unchanged
                // after the loop.
                while (pos + 48 <= rdbData.Length)
                {
                    if (rdbData[pos] != 'I' || rdbData[pos + 1] != 'D' ||
                        rdbData[pos + 2] != 'R' || rdbData[pos + 3] != 'K')
                        break;

                    // Header fields are read at fixed offsets: block size at 8, extension length
                    // at 16, and index, file id and type as 32-bit values at 32, 36 and 40.
                    ulong blockSize = BitConverter.ToUInt64(rdbData, pos + 8);
                    ulong extLen = BitConverter.ToUInt64(rdbData, pos + 16);
                    uint idx = BitConverter.ToUInt32(rdbData, pos + 32);
                    uint fileId = BitConverter.ToUInt32(rdbData, pos + 36);
                    uint typeId = BitConverter.ToUInt32(rdbData, pos + 40);

                    // Records are 4-byte aligned, so the stride is the block size rounded up. For
                    // example, 61 becomes 64.
                    int entryLen = (int)blockSize;
                    if (entryLen % 4 != 0) entryLen += 4 - (entryLen % 4);

                    // An entry is rebuilt only when its id is in the font map and its type
                    // matches. Every other entry is copied byte for byte.
                    if (fontMap.ContainsKey(fileId) && typeId == TKID_G1N)
                    {
                        long newOffset = fontMap[fileId][0];
                        uint newFlag = (uint)fontMap[fileId][1];
                        // Converts the absolute offset back to an index into the font data and
                        // reads a 64-bit value 24 bytes in. For example, 1072 - 1008 = 64, so
                        // bytes 88 to 95 are read.
                        int newDataStart = (int)(newOffset - fontDataStart);
                        ulong uncompSize = BitConverter.ToUInt64(fontPatchData, newDataStart + 24);

                        byte[] extData = new byte[0];
                        // The original middle bytes are kept only when the extension length is 13.
                        // They are the bytes between the 48-byte header and the 13-byte tail. For
                        // example, a block size of 80 keeps 80 - 48 - 13 = 19 bytes. Any other
                        // extension length drops them.
                        if (extLen == 13)
                        {
                            int extContentLen = (int)(blockSize - 48) - 13;
                            if (extContentLen > 0)
                            {
                                extData = new byte[extContentLen];
                                Array.Copy(rdbData, pos + 48, extData, 0, extContentLen);
                            }
                        }

                        using (MemoryStream entryStream = new MemoryStream())
                        using (BinaryWriter bw = new BinaryWriter(entryStream))
                        {
                            // The 48-byte header is rewritten with fields at the same offsets they
                            // were read from: 8-byte tag, block size, extension length 13, size,
                            // index, file id, type, and a constant.
                            ulong blockSizeNew = (ulong)(48 + extData.Length + 13);
                            bw.Write(Encoding.ASCII.GetBytes("IDRK0000"));
                            bw.Write(blockSizeNew);
                            bw.Write((ulong)13);
                            bw.Write(uncompSize);
                            bw.Write(idx);
                            bw.Write(fileId);
                            bw.Write(TKID_G1N);
                            bw.Write((uint)0x20000);
                            if (extData.Length > 0)
                                bw.Write(extData);
                            // The 13-byte tail is 2 + 4 + 4 + 2 + 1 bytes: a constant, the 32-bit
                            // absolute offset, the flag, the index constant and a zero byte. This
                            // matches the 13 written as the extension length.
                            bw.Write((ushort)0x0401);
                            bw.Write((uint)newOffset);
                            bw.Write(newFlag);
                            bw.Write((ushort)ORIG_RDX_INDEX);
                            bw.Write((byte)0x00);

                            byte[] entryData = entryStream.ToArray();
                            // Pads the new entry to 4 bytes. For example, an entry without middle
                            // bytes is 48 + 13 = 61 bytes long and gets 3 zero bytes, making 64.
                            int padding = (4 - entryData.Length % 4) % 4;
                            newRdb.Write(entryData, 0, entryData.Length);
                            if (padding > 0) newRdb.Write(new byte[padding], 0, padding);
                        }
                        patched++;
                    }
                    else
                    {
                        newRdb.Write(rdbData, pos, entryLen);
                    }
                    // Advances by the original record's padded length, so the next header is read
                    // from the backup layout whatever size the rewritten entry had.
                    pos += entryLen;
                }
                if (pos < rdbData.Length)
                    newRdb.Write(rdbData, pos, rdbData.Length - pos);

                // The live index is overwritten only once the whole new index has been built in
                // memory. The method returns true even when no entry matched.
                File.WriteAllBytes(rdbFile, newRdb.ToArray());
                Log(string.Format("  {0} fontů aktualizováno v RDB", patched), Color.FromArgb(200, 50, 50));
            }
            return true;
        }

        // ODINSTALACE
        private void BtnUninstall_Click(object sender, EventArgs e)
        {
            // Same pattern as installing: both buttons are disabled during the run, and exceptions
            // are logged.
            string gamePath = txtGamePath.Text.Trim();
            if (!ValidateGamePath(gamePath))
            {
                Log("[CHYBA] Složka archive nenalezena!", Color.Red);
                return;
            }
            txtLog.Clear();
            btnInstall.Enabled = false;
            btnUninstall.Enabled = false;
            try { Uninstall(gamePath); }
            catch (Exception ex) { Log("[CHYBA] " + ex.Message, Color.Red); }
            btnInstall.Enabled = true;
            btnUninstall.Enabled = true;
        }

        /// <summary>
        /// Restores whatever backups exist, and stops with a hint to verify files through Steam
        /// when there are none. Text backups are deleted after restoring, while the fdata and
        /// root.rdb ".original" files stay on disk for reuse by a later install.
        /// </summary>
        private void Uninstall(string gamePath)
        {
            Log("=== ODINSTALACE ===", Color.FromArgb(200, 50, 50));
            Log("");

            string archivePath = GetTargetPath(gamePath);
            string fdataPath = GetFdataPath(gamePath);

            bool hasTextBackup = false;
            // One existing backup is enough to run the text step. The loop below restores only the
            // files whose backups exist.
            foreach (string pak in PakFiles)
            {
                if (File.Exists(Path.Combine(archivePath, pak + BackupSuffix)))
                { hasTextBackup = true; break; }
            }

            bool hasFdataBackup = File.Exists(Path.Combine(fdataPath, FdataFileName + ".original"));
            bool hasRdbBackup = File.Exists(Path.Combine(fdataPath, RdbFileName + ".original"));

            if (!hasTextBackup && !hasFdataBackup && !hasRdbBackup)
            {
                Log("[INFO] Zálohy nenalezeny. Použij ověření souborů přes Steam.", Color.Yellow);
                return;
            }

            // For example, text backups alone give 1 step and a maximum of 10. Text plus any font
            // backup gives 2 steps and a maximum of 20.
            int totalSteps = (hasTextBackup ? 1 : 0) + ((hasFdataBackup || hasRdbBackup) ? 1 : 0);
            progressBar.Maximum = totalSteps * 10;
            progressBar.Value = 0;
            int step = 0;

            if (hasTextBackup)
            {
                step++;
                Log(string.Format("[{0}/{1}] Obnovuji textové soubory...", step, totalSteps), Color.White);
                bool any = false;
                foreach (string pak in PakFiles)
                {
                    string target = Path.Combine(archivePath, pak);
                    string backup = target + BackupSuffix;
                    if (File.Exists(backup))
                    {
                        // Overwrites the translated file. Deleting the backup afterwards lets the
                        // next install back up the restored original again.
                        File.Copy(backup, target, true);
                        File.Delete(backup);
                        any = true;
                    }
                }
                if (any) Log("  Textové soubory obnoveny", Color.Gray);
                progressBar.Value = step * 10;
            }

            if (hasFdataBackup || hasRdbBackup)
            {
                step++;
                Log(string.Format("[{0}/{1}] Obnovuji fontové soubory...", step, totalSteps), Color.White);
                Application.DoEvents();

                if (hasFdataBackup)
                {
                    string fdataFile = Path.Combine(fdataPath, FdataFileName);
                    string fdataBackup = fdataFile + ".original";
                    Log("  Obnovuji 0x877ca603.fdata (může trvat)...", Color.Gray);
                    Application.DoEvents();
                    // Copies the whole original over the enlarged file, which drops the appended
                    // font data.
                    File.Copy(fdataBackup, fdataFile, true);
                    Log("  0x877ca603.fdata obnoven", Color.Gray);
                }
                if (hasRdbBackup)
                {
                    string rdbFile = Path.Combine(fdataPath, RdbFileName);
                    string rdbBackup = rdbFile + ".original";
                    File.Copy(rdbBackup, rdbFile, true);
                    Log("  root.rdb obnoven", Color.Gray);
                }
                progressBar.Value = step * 10;
            }

            // Set to the maximum after all restores, even if only some backups were found.
            progressBar.Value = progressBar.Maximum;
            Log("", Color.White);
            Log("=== ODINSTALACE DOKONČENA ===", Color.Lime);
            Log("Hra je zpět v originálním stavu.", Color.White);
        }
    }
}
