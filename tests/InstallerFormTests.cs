/*
 * Tests the installer window through its private controls: each test builds an InstallerForm,
 * fills its path box, clicks a button and reads the log, then checks the game files on disk. Each
 * test gets its own temp folder, made in the constructor and deleted in Dispose. The Steam test
 * plants a registry key and library files and checks the path the constructor finds on its own.
 * The install test checks the file contents byte by byte and also checks that a second install
 * changes nothing. The uninstall test checks that uninstalling brings every file back to its bytes
 * from before the install.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RiseOfTheRoninCZ.Tests
{
    /// <summary>
    /// Drives the installer window as Program creates it, on temp copies of the stand-in game in
    /// stubs/game and with the placeholder data of stubs/resources embedded. One class, so the
    /// tests run one after another and none sees another's Steam registry key.
    /// </summary>
    public class InstallerFormTests : IDisposable
    {
        /// <summary>
        /// Format "N" gives 32 hex digits with no dashes. xUnit makes a new instance for each test,
        /// so no two tests share a folder.
        /// </summary>
        private readonly string tempRoot = Path.Combine(Path.GetTempPath(), "ronin-tests-" + Guid.NewGuid().ToString("N"));

        public InstallerFormTests()
        {
            Directory.CreateDirectory(tempRoot);
        }

        public void Dispose()
        {
            // The delete is recursive, and it throws if any file under the folder is still open.
            Directory.Delete(tempRoot, true);
        }

        private static T Field<T>(InstallerForm form, string name)
        {
            // This reads a private instance field by its name. If the field is renamed in
            // InstallerForm, GetField returns null and this line throws NullReferenceException.
            return (T)typeof(InstallerForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        /// <summary>
        /// Shows a new window, sets its path box to the given folder and clicks the named button.
        /// Returns the log's text.
        /// </summary>
        private static string Click(string gamePath, string button)
        {
            using (InstallerForm form = new InstallerForm())
            {
                // The form is shown first because PerformClick raises Click only when the button
                // can be selected, and a hidden button cannot be.
                form.Show();
                Field<TextBox>(form, "txtGamePath").Text = gamePath;
                Field<Button>(form, button).PerformClick();
                // The log is read before the using block disposes the form.
                return Field<RichTextBox>(form, "txtLog").Text;
            }
        }

        /// <summary>
        /// Copies the stand-in game folder that the build puts beside the tests.
        /// </summary>
        private string CopyGame()
        {
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game");
            string game = Path.Combine(tempRoot, "game");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // The Substring keeps the relative path with its leading separator. For example,
                // source/archive/x becomes game/archive/x, so the copy keeps the same folder
                // layout.
                string target = game + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // File.Copy without overwrite throws if the target already exists, so each test
                // may call CopyGame only once.
                File.Copy(file, target);
            }
            return game;
        }

        [Fact]
        public void InstallRefusesFolderWithoutArchive()
        {
            // The temp folder is empty, so the game path has no archive folder.
            string log = Click(tempRoot, "btnInstall");

            Assert.Contains("[CHYBA] Složka archive nenalezena!", log);
            // The refused install must leave the folder empty, with no backups or other files.
            Assert.Empty(Directory.GetFileSystemEntries(tempRoot));
        }

        [Fact]
        public void BrowseButtonPutsPickedFolderInPathBox()
        {
            using (InstallerForm form = new InstallerForm())
            using (Timer timer = new Timer { Interval = 200 })
            {
                // Picks the temp folder in the open dialog and presses its OK button. Mono shows
                // the dialog in a form whose "owner" field holds the FolderBrowserDialog.
                timer.Tick += (sender, e) =>
                {
                    // The open dialog is taken to be any open form other than the installer
                    // window.
                    Form dialogForm = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    // Until the dialog appears, the timer keeps ticking every 200 ms.
                    if (dialogForm == null) return;
                    // The timer is stopped before the click so that a later tick cannot act on the
                    // dialog a second time.
                    timer.Stop();
                    var dialog = (FolderBrowserDialog)dialogForm.GetType()
                        .GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialogForm);
                    dialog.SelectedPath = tempRoot;
                    ((Button)dialogForm.AcceptButton).PerformClick();
                };
                form.Show();
                timer.Start();
                // PerformClick blocks while the modal dialog is open. The timer ticks are handled
                // by the dialog's message loop during that time.
                Field<Button>(form, "btnBrowse").PerformClick();
                Assert.Equal(tempRoot, Field<TextBox>(form, "txtGamePath").Text);
            }
        }

        [Fact]
        public void FindsGameThroughSteamLibraryManifest()
        {
            string steam = Path.Combine(tempRoot, "Steam");
            string library = Path.Combine(tempRoot, "Library");
            // The last folder name must match the installdir value written in the manifest below.
            string game = Path.Combine(library, "steamapps", "common", "RoninGame");
            Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
            Directory.CreateDirectory(Path.Combine(game, "archive"));
            // The library file points at the library folder. From there the game should be found
            // under steamapps/common plus the installdir.
            File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");
            File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_1340990.acf"),
                "\"AppState\"\n{\n\t\"installdir\"\t\t\"RoninGame\"\n}\n");

            // The test records whether the Valve key already existed, so the finally block removes
            // only what this test created.
            bool hadValve = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valve") != null;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Valve\Steam"))
                key.SetValue("InstallPath", steam);
            try
            {
                // The form is never shown here, so its constructor alone must fill the path box.
                Assert.Equal(game, Field<TextBox>(new InstallerForm(), "txtGamePath").Text);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(hadValve ? @"SOFTWARE\Valve\Steam" : @"SOFTWARE\Valve");
            }
        }

        [Fact]
        public void InstallWritesTextsAppendsFontsAndPatchesRdb()
        {
            string game = CopyGame();
            string archive = Path.Combine(game, "archive");
            string fdata = Path.Combine(game, "fdata_package_dx12", "0x877ca603.fdata");
            string rdb = Path.Combine(game, "fdata_package_dx12", "root.rdb");
            byte[] origFdata = File.ReadAllBytes(fdata);
            byte[] origRdb = File.ReadAllBytes(rdb);
            string origLnk = File.ReadAllText(Path.Combine(archive, "archive_13.lnk"));

            Assert.Contains("=== INSTALACE DOKONČENA ===", Click(game, "btnInstall"));

            Assert.StartsWith("Zástupný překlad (stubs/resources): archive_13.lnk", File.ReadAllText(Path.Combine(archive, "archive_13.lnk")));
            Assert.StartsWith("Zástupný překlad (stubs/resources): load_inf_13.bin", File.ReadAllText(Path.Combine(archive, "load_inf_13.bin")));
            Assert.Equal(origLnk, File.ReadAllText(Path.Combine(archive, "archive_13.lnk.czbackup")));
            Assert.True(File.Exists(Path.Combine(archive, "load_inf_13.bin.czbackup")));

            // The stand-in fdata is 59 bytes: 5 zero bytes align the 256-byte font block to 64.
            byte[] newFdata = File.ReadAllBytes(fdata);
            // The original 59 bytes plus 5 zero bytes make 64. The 256-byte font block follows
            // from there.
            Assert.Equal(64 + 256, newFdata.Length);
            Assert.Equal(origFdata, newFdata.Take(59));
            Assert.All(newFdata.Skip(59).Take(5), b => Assert.Equal(0, b));
            // The value at offset 24 of the font block is 0x1111. The first patched rdb entry
            // below carries the same value as its uncompressed size.
            Assert.Equal(0x1111UL, BitConverter.ToUInt64(newFdata, 64 + 24));

            // Font 1 (relative offset 0, flag 1) keeps its 8 extension bytes: 48 + 8 + 13 = 69,
            // padded to 72. Font 2 (relative offset 128, flag 3) has extension length 17 and so
            // loses its extension: 61, padded to 64. The other type id and the tail stay as they were.
            byte[] newRdb = File.ReadAllBytes(rdb);
            // The first 32 bytes of the rdb, before the first entry, must not change.
            Assert.Equal(origRdb.Take(32), newRdb.Take(32));
            AssertPatchedEntry(newRdb, 32, 69, 0x1111, 64, 1);
            Assert.Equal("EXTBYTES", Encoding.ASCII.GetString(newRdb, 80, 8));
            // The first entry starts at 32 and takes 72 bytes, so the second entry starts at 104.
            // Its offset of 192 is 64 plus its relative offset of 128.
            AssertPatchedEntry(newRdb, 104, 61, 0x2222, 192, 3);
            // The entries now end 4 bytes earlier than before: the old tail starts at 172 and the
            // new tail at 168.
            Assert.Equal(origRdb.Skip(172), newRdb.Skip(168));

            // The second install must leave both files byte-identical to the first, so nothing is
            // appended or patched again.
            Click(game, "btnInstall");
            Assert.Equal(newFdata, File.ReadAllBytes(fdata));
            Assert.Equal(newRdb, File.ReadAllBytes(rdb));
        }

        private static void AssertPatchedEntry(byte[] rdb, int pos, int blockSize, ulong uncompSize, uint offset, uint flag)
        {
            // Each entry starts with an 8-byte ASCII tag, then a 64-bit block size that leaves out
            // the padding, then a 64-bit 13, which is the length of the tail.
            Assert.Equal("IDRK0000", Encoding.ASCII.GetString(rdb, pos, 8));
            Assert.Equal((ulong)blockSize, BitConverter.ToUInt64(rdb, pos + 8));
            Assert.Equal(13UL, BitConverter.ToUInt64(rdb, pos + 16));
            Assert.Equal(uncompSize, BitConverter.ToUInt64(rdb, pos + 24));
            Assert.Equal(0x7860B9C4u, BitConverter.ToUInt32(rdb, pos + 40));
            // The tail is the last 13 bytes of the block: a 2-byte field, two 4-byte fields,
            // another 2-byte field and one zero byte.
            int tail = pos + blockSize - 13;
            Assert.Equal((ushort)0x0401, BitConverter.ToUInt16(rdb, tail));
            Assert.Equal(offset, BitConverter.ToUInt32(rdb, tail + 2));
            Assert.Equal(flag, BitConverter.ToUInt32(rdb, tail + 6));
            Assert.Equal((ushort)278, BitConverter.ToUInt16(rdb, tail + 10));
            // The zero byte and the padding must both be zero. For blockSize 69, that is 1 + 3 = 4
            // bytes, which ends the entry at pos + 72.
            Assert.All(rdb.Skip(tail + 12).Take(1 + (4 - blockSize % 4) % 4), b => Assert.Equal(0, b));
        }

        [Fact]
        public void UninstallRestoresBackupsOrSaysThereAreNone()
        {
            string game = CopyGame();
            string[] files = Directory.GetFiles(game, "*", SearchOption.AllDirectories);
            // The original bytes are captured before any install, keeping the same order as files.
            byte[][] originals = files.Select(File.ReadAllBytes).ToArray();

            // Before any install there are no backups, so uninstall only reports that.
            Assert.Contains("[INFO] Zálohy nenalezeny", Click(game, "btnUninstall"));

            Click(game, "btnInstall");
            Assert.Contains("=== ODINSTALACE DOKONČENA ===", Click(game, "btnUninstall"));

            // Every file must have its original bytes back, including the appended fdata and the
            // patched rdb.
            Assert.Equal(originals, files.Select(File.ReadAllBytes).ToArray());
            // After a successful uninstall, no .czbackup files may remain.
            Assert.Empty(Directory.GetFiles(game, "*.czbackup", SearchOption.AllDirectories));
        }
    }
}
