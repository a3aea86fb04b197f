/*
 * Tests the installer's helpers against scratch trees under a temp root that Dispose removes;
 * xUnit builds a new instance per test, so each test gets its own root. Tree writes each file with
 * its folder's name as content, so a file's text shows which tree it came from. The swap,
 * sibling-folder, payload and project-copy tests stay inside that root. The last two tests use the
 * real InstallDirectory, and the uninstall test also writes registry keys under LocalMachine
 * before invoking the installer's entry point.
 */
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using ScreenConsoleInstaller;
using Xunit;

namespace ScreenConsole.Tests
{
    // One class, so the two tests that use the real InstallDirectory never run at the same time.
    // Under Mono ProgramFiles is empty, which makes InstallDirectory a folder in the working
    // directory; the tests refuse to run where it already exists.
    public class InstallerTests : IDisposable
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ScreenConsole";
        private readonly string root = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));

        public InstallerTests() { Directory.CreateDirectory(root); }

        public void Dispose() { SetupProgram.DeleteDirectoryWithRetries(root); }

        private string Tree(string name, params string[] files)
        {
            var directory = Path.Combine(root, name);
            Directory.CreateDirectory(directory);
            foreach (var file in files)
            {
                var path = Path.Combine(directory, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing the tree's name into each file is what lets the project-copy test tell
                // old copies from new ones.
                File.WriteAllText(path, name);
            }
            return directory;
        }

        [Fact]
        public void SwapCommitKeepsTheNewTreeAndDisposeWithoutCommitRestoresTheOld()
        {
            var install = Tree("app", "old.txt");
            using (var swap = new InstallationSwap(install, Tree("staging", "new.txt")))
            {
                // A successful Commit returns an empty string.
                Assert.Equal(string.Empty, swap.Commit());
            }
            Assert.True(File.Exists(Path.Combine(install, "new.txt")));
            // After the commit the root holds only the install folder, so the staging folder and
            // any backup are gone.
            Assert.Equal(new[] { install }, Directory.GetDirectories(root));

            using (new InstallationSwap(install, Tree("staging2", "newer.txt")))
            {
                // While the swap is open, the install path already shows the staged tree.
                Assert.True(File.Exists(Path.Combine(install, "newer.txt")));
            }
            // Disposing without Commit brings back the previous tree, the new.txt left by the
            // committed swap.
            Assert.True(File.Exists(Path.Combine(install, "new.txt")));
            Assert.Equal(new[] { install }, Directory.GetDirectories(root));
        }

        [Fact]
        public void SiblingWorkDirectoryIsAFreshPathBesideTheInstallDirectory()
        {
            var install = Tree("app");
            // A trailing separator on the install path still places the sibling in root. The path
            // is returned but not created, and two calls give different paths.
            var sibling = SetupProgram.CreateSiblingWorkDirectory(install + Path.DirectorySeparatorChar, "staging");
            Assert.Equal(root, Path.GetDirectoryName(sibling));
            Assert.False(Directory.Exists(sibling));
            Assert.NotEqual(sibling, SetupProgram.CreateSiblingWorkDirectory(install, "staging"));
        }

        [Fact]
        public void EmbeddedPayloadHoldsTheConsoleAndItsPages()
        {
            var zip = Path.Combine(root, "payload.zip");
            // The embedded payload resource is copied to a zip file, then unpacked the way an
            // install would stage it.
            using (var payload = typeof(SetupProgram).Assembly.GetManifestResourceStream("ScreenConsolePayload"))
            using (var file = File.Create(zip))
            {
                payload.CopyTo(file);
            }
            var staging = Path.Combine(root, "staging");
            ZipFile.ExtractToDirectory(zip, staging);
            SetupProgram.ValidateStagedPayload(staging);
            Assert.Empty(Directory.GetFiles(staging, "*.pdb", SearchOption.AllDirectories));
            // With web/sync-utils.js removed, validation throws InvalidDataException, so that file
            // is one of those it requires.
            File.Delete(Path.Combine(staging, "web", "sync-utils.js"));
            Assert.Throws<InvalidDataException>(() => SetupProgram.ValidateStagedPayload(staging));
        }

        [Fact]
        public void PreserveProjectFilesCopiesOnlyProjectsTheNewTreeLacks()
        {
            var old = Tree("old", "a.scproj", Path.Combine("shows", "b.scproj"), "c.scproj", "notes.txt");
            var staging = Tree("new", "c.scproj");
            // a.scproj and shows/b.scproj are copied with their relative paths, c.scproj keeps the
            // new tree's copy, and notes.txt is left behind.
            SetupProgram.PreserveProjectFiles(old, staging);
            Assert.Equal("old", File.ReadAllText(Path.Combine(staging, "a.scproj")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(staging, "shows", "b.scproj")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(staging, "c.scproj")));
            Assert.False(File.Exists(Path.Combine(staging, "notes.txt")));
        }

        [Fact]
        public void MarkerFileDecidesWhetherAFolderIsTheInstalledProduct()
        {
            // A marker file whose content is not the product's ("other") is rejected, and so is a
            // folder with no marker at all.
            var other = Tree("other", ".screen-console-install");
            Assert.Throws<InvalidOperationException>(() => SetupProgram.ValidateInstalledProduct(other));
            Assert.Throws<InvalidOperationException>(() => SetupProgram.ValidateInstalledProduct(Tree("empty")));

            var install = SetupProgram.InstallDirectory;
            Assert.False(Directory.Exists(install));
            Directory.CreateDirectory(install);
            try
            {
                // The marker holds the product name and the version separated by "|", and
                // TryGetInstalledVersion returns the part after it.
                File.WriteAllText(Path.Combine(install, ".screen-console-install"), "ScreenConsole|26.12.06.03", System.Text.Encoding.UTF8);
                string version;
                Assert.True(SetupProgram.TryGetInstalledVersion(out version));
                Assert.Equal("26.12.06.03", version);
                SetupProgram.ValidateInstalledProduct(install);
            }
            finally
            {
                // The folder is removed even if an assertion fails, so later runs do not find it
                // existing.
                SetupProgram.DeleteDirectoryWithRetries(install);
            }
        }

        [Fact]
        public void QuietUninstallRemovesTheAssociationTheUninstallKeyAndTheFolder()
        {
            var install = SetupProgram.InstallDirectory;
            Assert.False(Directory.Exists(install));
            Directory.CreateDirectory(Path.Combine(install, "web"));
            File.WriteAllText(Path.Combine(install, "web", "index.html"), string.Empty);
            SetupProgram.RegisterProjectFileAssociation(install);
            // The uninstall key is created here only so that its removal can be checked.
            Registry.LocalMachine.CreateSubKey(UninstallKey).Dispose();
            string progId;
            using (var classes = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes"))
            using (var extension = classes.OpenSubKey(".scproj"))
            using (var command = classes.OpenSubKey(extension.GetValue(string.Empty) + @"\shell\open\command"))
            {
                // The extension's default value names the ProgID, and that ProgID's open command
                // runs the installed exe with the quoted "%1".
                progId = (string)extension.GetValue(string.Empty);
                Assert.Equal("\"" + Path.Combine(install, "屏幕控制台.exe") + "\" \"%1\"", command.GetValue(string.Empty));
            }

            // Invoking the installer's entry point with /uninstall-quiet runs it as it would run
            // from the command line.
            typeof(SetupProgram).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "/uninstall-quiet" } });

            Assert.False(Directory.Exists(install));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\.scproj"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\" + progId));
            // The folder, the extension key, the ProgID key and the uninstall key must all be
            // gone.
            Assert.Null(Registry.LocalMachine.OpenSubKey(UninstallKey));
        }
    }
}
