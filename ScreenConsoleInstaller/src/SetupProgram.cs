/*
 * Entry point of the installer and the file-system, registry and shell helpers that InstallerForm
 * and InstallationSwap call. Without arguments, or with /update, it shows InstallerForm;
 * /uninstall and /uninstall-quiet remove the install without a window. Shortcut targets are read
 * and the desktop shell is reached through late-bound COM, as InstallerForm.CreateShortcut does,
 * so no interop assembly ships; where COM is missing a shortcut counts as not ours and is left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ScreenConsoleInstaller
{
    internal static class SetupProgram
    {
        private const string MarkerFileName = ".screen-console-install";
        private const string MarkerProduct = "ScreenConsole";
        private const string ApplicationExeName = "屏幕控制台.exe";
        private const string ProjectProgId = "ScreenConsole.Project";
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ScreenConsole";
        /// <summary>
        /// The Evergreen WebView2 runtime registers its version under this client of EdgeUpdate.
        /// </summary>
        private const string WebView2ClientKeyPath = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        private static readonly string[] RequiredWebAssets =
        {
            "index.html", "styles.css", "app.js", "output.html", "output.css", "output.js",
            "sync-utils.js", "source-render.js", "media-formats.json"
        };

        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            var command = args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty;
            if (command == "/uninstall" || command == "/uninstall-quiet")
            {
                Uninstall(command);
                return;
            }
            var update = command == "/update";
            Application.SetCompatibleTextRenderingDefault(false);
            // Shown modally: the cancel button closes the form through its DialogResult, which a
            // modeless form under Application.Run ignores.
            using (var form = new InstallerForm(update, update && args.Length > 1 ? args[1] : null))
            {
                form.ShowDialog();
            }
        }

        internal static string InstallDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), InstallerBuildInfo.ProductName); }
        }

        internal static bool TryGetInstalledVersion(out string version)
        {
            version = ReadMarkerVersion(InstallDirectory);
            return version != null;
        }

        internal static void ValidateInstalledProduct(string installDirectory)
        {
            if (ReadMarkerVersion(installDirectory) == null)
            {
                throw new InvalidOperationException("安装位置已存在其他文件夹，无法确认它属于天籁屏控助手，已停止安装：\n" + installDirectory);
            }
        }

        internal static bool HasDesktopShortcutPreference(string installDirectory)
        {
            return DesktopDirectories().Any(desktop =>
                PointsInto(ShortcutTarget(Path.Combine(desktop, InstallerBuildInfo.ProductName + ".lnk")), installDirectory));
        }

        internal static bool IsWebView2RuntimeAvailable()
        {
            // The machine-wide runtime registers in the 32-bit view (WOW6432Node on 64-bit
            // Windows), a per-user one under HKCU.
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                foreach (var root in new[] { machine, Registry.CurrentUser })
                {
                    using (var client = root.OpenSubKey(WebView2ClientKeyPath))
                    {
                        var version = client == null ? null : client.GetValue("pv") as string;
                        if (!string.IsNullOrEmpty(version) && version != "0.0.0.0")
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        internal static bool WaitForInstalledApplicationExit(string installDirectory, int timeoutMilliseconds)
        {
            var clock = Stopwatch.StartNew();
            while (IsAnyProcessRunningFrom(installDirectory))
            {
                if (clock.ElapsedMilliseconds >= timeoutMilliseconds)
                {
                    return false;
                }
                // Keeps the installer window painting while it waits.
                Application.DoEvents();
                Thread.Sleep(250);
            }
            return true;
        }

        internal static string CreateSiblingWorkDirectory(string directory, string purpose)
        {
            var basePath = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            string candidate;
            do
            {
                candidate = basePath + "." + purpose + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            }
            while (Directory.Exists(candidate) || File.Exists(candidate));
            return candidate;
        }

        internal static void ValidateStagedPayload(string stagingDirectory)
        {
            var required = new[] { ApplicationExeName }.Concat(RequiredWebAssets.Select(name => Path.Combine("web", name)));
            var missing = required.Where(name => !File.Exists(Path.Combine(stagingDirectory, name))).ToArray();
            if (missing.Length > 0)
            {
                throw new InvalidDataException("安装包不完整，缺少：" + string.Join("、", missing));
            }
        }

        internal static void PreserveProjectFiles(string oldDirectory, string stagingDirectory)
        {
            var oldRoot = Path.GetFullPath(oldDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var file in Directory.GetFiles(oldRoot, "*.scproj", SearchOption.AllDirectories))
            {
                var target = Path.Combine(stagingDirectory, Path.GetFullPath(file).Substring(oldRoot.Length));
                if (File.Exists(target))
                {
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        internal static void RegisterProjectFileAssociation(string installDirectory)
        {
            var command = "\"" + Path.Combine(installDirectory, ApplicationExeName) + "\" \"%1\"";
            using (var classes = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes"))
            using (var extension = classes.CreateSubKey(".scproj"))
            using (var progId = classes.CreateSubKey(ProjectProgId))
            using (var open = progId.CreateSubKey(@"shell\open\command"))
            {
                extension.SetValue(string.Empty, ProjectProgId);
                progId.SetValue(string.Empty, InstallerBuildInfo.ProductName + " 工程");
                open.SetValue(string.Empty, command);
            }
        }

        /// <summary>
        /// Removes a start-menu folder and desktop shortcuts named legacyName, but only shortcuts
        /// that point into installDirectory, so another install's entries stay.
        /// </summary>
        internal static void RemoveShortcuts(string installDirectory, string legacyName)
        {
            var programsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), legacyName);
            if (Directory.Exists(programsFolder))
            {
                foreach (var link in Directory.GetFiles(programsFolder, "*.lnk"))
                {
                    DeleteIfPointsInto(link, installDirectory);
                }
                if (!Directory.EnumerateFileSystemEntries(programsFolder).Any())
                {
                    Directory.Delete(programsFolder);
                }
            }
            foreach (var desktop in DesktopDirectories())
            {
                DeleteIfPointsInto(Path.Combine(desktop, legacyName + ".lnk"), installDirectory);
            }
        }

        internal static void RemoveOwnedShortcut(string shortcutPath, string executablePath)
        {
            var target = ShortcutTarget(shortcutPath);
            if (target != null && string.Equals(Path.GetFullPath(target), Path.GetFullPath(executablePath), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(shortcutPath);
            }
        }

        internal static IEnumerable<string> DesktopDirectories()
        {
            return new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory }
                .Select(Environment.GetFolderPath)
                .Where(path => path.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// The installer runs elevated; starting the app directly would run it as the
        /// administrator, with another profile's projects and settings. Asking the desktop
        /// Explorer to start it runs it as the signed-in user. The RCWs are left to the finalizer,
        /// since the installer closes right after.
        /// </summary>
        internal static bool TryLaunchInstalledApplicationUnelevated(string executablePath, string arguments)
        {
            try
            {
                var shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null)
                {
                    return false;
                }
                var windows = Invoke(Activator.CreateInstance(shellType), "Windows", BindingFlags.InvokeMethod);
                // FindWindowSW(CSIDL_DESKTOP, empty, SWC_DESKTOP, out hwnd, SWFO_NEEDDISPATCH);
                // the hwnd argument is an out parameter and has to be passed by reference.
                var byReference = new ParameterModifier(5);
                byReference[3] = true;
                var desktop = windows.GetType().InvokeMember("FindWindowSW", BindingFlags.InvokeMethod, null, windows,
                    new object[] { 0, null, 8, 0, 1 }, new[] { byReference }, null, null);
                var application = Invoke(Invoke(desktop, "Document", BindingFlags.GetProperty), "Application", BindingFlags.GetProperty);
                Invoke(application, "ShellExecute", BindingFlags.InvokeMethod,
                    executablePath, arguments, Path.GetDirectoryName(executablePath), "open", 1);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static void DeleteDirectoryWithRetries(string directory)
        {
            for (var attempt = 1; Directory.Exists(directory); attempt++)
            {
                try
                {
                    // Directory.Delete refuses read-only entries.
                    foreach (var entry in Directory.GetFileSystemEntries(directory, "*", SearchOption.AllDirectories))
                    {
                        File.SetAttributes(entry, File.GetAttributes(entry) & ~FileAttributes.ReadOnly);
                    }
                    Directory.Delete(directory, true);
                }
                catch (Exception ex) when (attempt < 5 && (ex is IOException || ex is UnauthorizedAccessException))
                {
                    // A virus scanner or an exiting process may still hold a file for a moment.
                    Thread.Sleep(300 * attempt);
                }
            }
        }

        private static void Uninstall(string command)
        {
            var quiet = command == "/uninstall-quiet";
            var self = Application.ExecutablePath;
            if (PointsInto(self, InstallDirectory))
            {
                // A running exe cannot be deleted on Windows, so a copy outside the directory does
                // the work; its working directory is moved out too, since that also locks a folder.
                var temporary = Path.Combine(Path.GetTempPath(), "ScreenConsoleUninstall-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temporary);
                var copy = Path.Combine(temporary, Path.GetFileName(self));
                File.Copy(self, copy);
                Process.Start(new ProcessStartInfo(copy, command) { UseShellExecute = false, WorkingDirectory = temporary });
                return;
            }
            if (!quiet && MessageBox.Show("确定要卸载天籁屏控助手吗？\n\n安装目录中的文件将被删除。", "卸载天籁屏控助手",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            try
            {
                // The copy that started this one may still be running from the install directory.
                if (!WaitForInstalledApplicationExit(InstallDirectory, 20000))
                {
                    throw new InvalidOperationException("天籁屏控助手仍在运行，请先从系统托盘退出后再卸载。");
                }
                foreach (var name in new[] { InstallerBuildInfo.ProductName, "屏幕控制台", "天籁视听" })
                {
                    RemoveShortcuts(InstallDirectory, name);
                }
                using (var classes = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes"))
                {
                    classes.DeleteSubKeyTree(".scproj", false);
                    classes.DeleteSubKeyTree(ProjectProgId, false);
                }
                Registry.LocalMachine.DeleteSubKeyTree(UninstallKeyPath, false);
                DeleteDirectoryWithRetries(InstallDirectory);
                if (!quiet)
                {
                    MessageBox.Show("天籁屏控助手已卸载。", "卸载完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                Environment.ExitCode = 1;
                if (!quiet)
                {
                    MessageBox.Show("卸载没有完成：\n" + ex.Message, "卸载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// The version in the marker file, or null when the file is missing, unreadable or names
        /// another product.
        /// </summary>
        private static string ReadMarkerVersion(string installDirectory)
        {
            try
            {
                var parts = File.ReadAllText(Path.Combine(installDirectory, MarkerFileName)).Trim().Split('|');
                return parts.Length == 2 && parts[0] == MarkerProduct && parts[1].Length > 0 ? parts[1] : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static bool IsAnyProcessRunningFrom(string installDirectory)
        {
            var selfId = Process.GetCurrentProcess().Id;
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        if (process.Id != selfId && PointsInto(process.MainModule.FileName, installDirectory))
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        // System and protected processes refuse MainModule; none of them runs from
                        // the install directory.
                    }
                }
            }
            return false;
        }

        private static bool PointsInto(string path, string directory)
        {
            var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return !string.IsNullOrEmpty(path) && Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static void DeleteIfPointsInto(string shortcutPath, string installDirectory)
        {
            if (PointsInto(ShortcutTarget(shortcutPath), installDirectory))
            {
                File.Delete(shortcutPath);
            }
        }

        /// <summary>
        /// The target of a .lnk file, or null when there is no such file or it cannot be read,
        /// which includes hosts without COM (Mono).
        /// </summary>
        private static string ShortcutTarget(string shortcutPath)
        {
            if (!File.Exists(shortcutPath))
            {
                return null;
            }
            try
            {
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                {
                    return null;
                }
                var link = Invoke(Activator.CreateInstance(shellType), "CreateShortcut", BindingFlags.InvokeMethod, shortcutPath);
                var target = Invoke(link, "TargetPath", BindingFlags.GetProperty) as string;
                return string.IsNullOrEmpty(target) ? null : target;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static object Invoke(object target, string member, BindingFlags kind, params object[] args)
        {
            return target.GetType().InvokeMember(member, kind, null, target, args);
        }
    }
}
