/*
 * Installs or upgrades the product from a zip archive embedded as a manifest resource, driven
 * entirely from one Windows Forms dialog on the UI thread. InstallerForm's button handler waits
 * for the running copy to exit. It then extracts and validates the payload into a sibling staging
 * directory, carries over project files, and hands that directory to InstallationSwap.
 * InstallationSwap renames the current install aside and the staging tree into place in its
 * constructor. Shortcuts, the file association and the uninstall key are written inside its using
 * block; only Commit keeps the new tree, while Dispose without Commit moves the old tree back. The
 * busy flag and progress bar are shared form state that block re-entry and closing while work
 * runs.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Windows.Forms;

namespace ScreenConsoleInstaller
{
    /// <summary>
    /// Build constants shared by the window title, the install marker file and the uninstall
    /// registry key.
    /// </summary>
    internal static class InstallerBuildInfo
    {
        internal const string ProductName = "天籁屏控助手";
        internal const string Version = "26.12.06.03";
    }

    /// <summary>
    /// Swaps a staged directory into the install location by two renames, and undoes them unless
    /// Commit is called. The swap happens in the constructor, so callers create it only once
    /// staging is complete and wrap it in using, so that an exception before Commit restores the
    /// previous install.
    /// </summary>
    internal sealed class InstallationSwap : IDisposable
    {
        private readonly string installDirectory;
        private readonly string stagingDirectory;
        private readonly string backupDirectory;
        /// <summary>
        /// originalMoved and replacementMoved record which rename succeeded, so RestoreOriginal
        /// reverses exactly those steps and clears each flag once it is reversed.
        /// </summary>
        private bool originalMoved;
        private bool replacementMoved;
        /// <summary>
        /// Set by Commit; it turns Rollback and Dispose into no-ops.
        /// </summary>
        private bool committed;

        internal InstallationSwap(string installDirectory, string stagingDirectory)
        {
            // Trailing separators are trimmed so GetDirectoryName yields the real parent: for
            // "C:\Apps\Tool\" it would return "C:\Apps\Tool" instead of "C:\Apps".
            this.installDirectory = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar);
            this.stagingDirectory = Path.GetFullPath(stagingDirectory).TrimEnd(Path.DirectorySeparatorChar);
            var parent = Path.GetDirectoryName(this.installDirectory);
            var stagingParent = Path.GetDirectoryName(this.stagingDirectory);
            // Requiring the same parent keeps both renames on one volume, where Directory.Move is
            // a rename; across volumes it throws. The comparison ignores case, as Windows paths
            // do.
            if (!string.Equals(parent, stagingParent, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("升级临时目录必须与安装目录位于同一磁盘位置。");
            }
            if (!Directory.Exists(this.stagingDirectory))
            {
                throw new DirectoryNotFoundException("升级临时目录不存在。");
            }
            // Rejects a junction or symbolic link for either directory, since moving or deleting
            // it would act on the link rather than on a real folder. The install directory is
            // checked only when it exists, which covers a fresh install.
            if (((File.GetAttributes(this.stagingDirectory) & FileAttributes.ReparsePoint) != 0)
                || (Directory.Exists(this.installDirectory) && ((File.GetAttributes(this.installDirectory) & FileAttributes.ReparsePoint) != 0)))
            {
                throw new InvalidOperationException("安装或升级目录不能使用重解析路径。");
            }
            backupDirectory = SetupProgram.CreateSiblingWorkDirectory(this.installDirectory, "backup");
            try
            {
                // On a fresh install nothing is moved aside and originalMoved stays false, so
                // Commit and RestoreOriginal skip the backup.
                if (Directory.Exists(this.installDirectory))
                {
                    Directory.Move(this.installDirectory, backupDirectory);
                    originalMoved = true;
                }
                Directory.Move(this.stagingDirectory, this.installDirectory);
                replacementMoved = true;
            }
            catch
            {
                // If the second rename fails after the first succeeded, replacementMoved is still
                // false, so only the backup is moved back. The staging files are deleted and the
                // exception is rethrown to the caller.
                RestoreOriginal();
                throw;
            }
        }

        /// <summary>
        /// Keeps the new install and deletes the backup. committed is set before the deletion, so a
        /// failing delete can never trigger a rollback later. A failure comes back as a message
        /// string instead of an exception; the string is empty on success or when there was no
        /// backup.
        /// </summary>
        internal string Commit()
        {
            committed = true;
            if (!originalMoved || !Directory.Exists(backupDirectory))
            {
                return string.Empty;
            }
            try
            {
                SetupProgram.DeleteDirectoryWithRetries(backupDirectory);
                return string.Empty;
            }
            catch (Exception ex)
            {
                return "旧版备份目录暂未清理：" + ex.Message;
            }
        }

        /// <summary>
        /// Reached through Dispose; after Commit it returns at once.
        /// </summary>
        internal void Rollback()
        {
            if (committed)
            {
                return;
            }
            RestoreOriginal();
        }

        /// <summary>
        /// Reverses the renames in order. The new tree is first moved to a "failed" sibling to free
        /// the install path, then the backup is renamed back. The finally block deletes the failed
        /// and staging directories with errors swallowed, so a cleanup failure never replaces the
        /// exception that caused the rollback.
        /// </summary>
        private void RestoreOriginal()
        {
            var failedDirectory = SetupProgram.CreateSiblingWorkDirectory(installDirectory, "failed");
            try
            {
                if (replacementMoved && Directory.Exists(installDirectory))
                {
                    Directory.Move(installDirectory, failedDirectory);
                    replacementMoved = false;
                }
                if (originalMoved && Directory.Exists(backupDirectory))
                {
                    Directory.Move(backupDirectory, installDirectory);
                    originalMoved = false;
                }
            }
            finally
            {
                try { SetupProgram.DeleteDirectoryWithRetries(failedDirectory); } catch { }
                try { SetupProgram.DeleteDirectoryWithRetries(stagingDirectory); } catch { }
            }
        }

        /// <summary>
        /// A using block that exits before Commit, including by exception, lands here and restores
        /// the previous install.
        /// </summary>
        public void Dispose()
        {
            if (!committed)
            {
                Rollback();
            }
        }
    }

    /// <summary>
    /// Single-dialog UI that performs the whole install on the UI thread, pumping messages with
    /// Application.DoEvents between steps.
    /// </summary>
    internal sealed class InstallerForm : Form
    {
        private readonly CheckBox desktopShortcut;
        private readonly CheckBox launchAfterInstall;
        private readonly Button installButton;
        private readonly Button cancelButton;
        private readonly Label statusLabel;
        private readonly ProgressBar progress;
        /// <summary>
        /// updateRequested only lengthens the wait for the running app to exit; resumeProjectPath
        /// is passed to the relaunched app.
        /// </summary>
        private readonly bool updateRequested;
        private readonly bool isUpgrade;
        private readonly string installedVersion;
        private readonly string resumeProjectPath;
        /// <summary>
        /// True while an install runs. InstallerFormClosing uses it to refuse closing, and SetBusy
        /// keeps it in step with the disabled controls.
        /// </summary>
        private bool busy;

        internal InstallerForm(bool updateRequested, string resumeProjectPath)
        {
            this.updateRequested = updateRequested;
            this.resumeProjectPath = resumeProjectPath ?? string.Empty;
            string detectedVersion;
            // isUpgrade is fixed at construction by whether an installed version is found. It
            // picks every install/upgrade label, the desktop checkbox default and the
            // project-preservation step.
            isUpgrade = SetupProgram.TryGetInstalledVersion(out detectedVersion);
            installedVersion = detectedVersion;
            Text = "天籁屏控助手" + (isUpgrade ? " \u5347\u7ea7\u7a0b\u5e8f " : " \u5b89\u88c5\u7a0b\u5e8f ") + InstallerBuildInfo.Version;
            ClientSize = new Size(560, 390);
            MinimumSize = new Size(576, 429);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            BackColor = Color.FromArgb(17, 24, 33);
            ForeColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            var header = new Panel { Dock = DockStyle.Top, Height = 112, BackColor = Color.FromArgb(26, 35, 47) };
            var logo = new Label
            {
                Text = "\u25b0",
                Font = new Font("Segoe UI Symbol", 30, FontStyle.Bold),
                ForeColor = Color.FromArgb(79, 140, 255),
                Bounds = new Rectangle(25, 24, 70, 60),
                TextAlign = ContentAlignment.MiddleCenter
            };
            var title = new Label
            {
                Text = (isUpgrade ? "\u5347\u7ea7" : "\u5b89\u88c5") + "天籁屏控助手",
                Font = new Font("Microsoft YaHei UI", 18, FontStyle.Bold),
                Bounds = new Rectangle(105, 27, 360, 40)
            };
            var subtitle = new Label
            {
                Text = isUpgrade
                    ? "v" + installedVersion + "  \u2192  v" + InstallerBuildInfo.Version
                    : "\u5c4f\u5e55\u5171\u4eab\u4e0e\u64ad\u63a7 · v" + InstallerBuildInfo.Version,
                ForeColor = Color.FromArgb(153, 169, 187),
                Bounds = new Rectangle(108, 69, 380, 25)
            };
            header.Controls.Add(logo); header.Controls.Add(title); header.Controls.Add(subtitle);

            var location = new Label { Text = "安装位置", ForeColor = Color.FromArgb(179, 190, 202), Bounds = new Rectangle(29, 139, 100, 24) };
            var path = new TextBox
            {
                ReadOnly = true,
                Text = SetupProgram.InstallDirectory,
                Bounds = new Rectangle(29, 166, 500, 31),
                BackColor = Color.FromArgb(9, 14, 20),
                ForeColor = Color.FromArgb(220, 229, 240),
                BorderStyle = BorderStyle.FixedSingle
            };
            desktopShortcut = new CheckBox
            {
                Text = "创建桌面快捷方式",
                Checked = isUpgrade ? SetupProgram.HasDesktopShortcutPreference(SetupProgram.InstallDirectory) : true,
                AutoSize = true,
                Bounds = new Rectangle(30, 218, 210, 28)
            };
            launchAfterInstall = new CheckBox
            {
                Text = (isUpgrade ? "\u5347\u7ea7" : "\u5b89\u88c5") + "完成后启动天籁屏控助手",
                Checked = true,
                AutoSize = true,
                Bounds = new Rectangle(270, 218, 250, 28)
            };
            progress = new ProgressBar { Bounds = new Rectangle(29, 264, 500, 18), Style = ProgressBarStyle.Continuous };
            statusLabel = new Label
            {
                Text = isUpgrade ? "准备升级。工程和当前用户设置将保留。" : "准备安装。默认创建桌面快捷方式。",
                ForeColor = Color.FromArgb(142, 156, 174),
                Bounds = new Rectangle(29, 291, 360, 28)
            };
            cancelButton = new Button
            {
                Text = "取消",
                DialogResult = DialogResult.Cancel,
                Bounds = new Rectangle(335, 330, 90, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(31, 42, 54),
                ForeColor = Color.White
            };
            cancelButton.FlatAppearance.BorderColor = Color.FromArgb(65, 79, 96);
            installButton = new Button
            {
                Text = isUpgrade ? "立即升级" : "立即安装",
                Bounds = new Rectangle(437, 330, 92, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(79, 140, 255),
                ForeColor = Color.White
            };
            installButton.FlatAppearance.BorderSize = 0;
            installButton.Click += InstallButtonClick;

            Controls.Add(header); Controls.Add(location); Controls.Add(path); Controls.Add(desktopShortcut);
            Controls.Add(launchAfterInstall); Controls.Add(progress); Controls.Add(statusLabel);
            Controls.Add(cancelButton); Controls.Add(installButton);
            // Enter triggers installButton and Esc the cancel button, whose DialogResult closes
            // the dialog unless the closing handler vetoes it.
            AcceptButton = installButton;
            CancelButton = cancelButton;
            FormClosing += new FormClosingEventHandler(InstallerFormClosing);
        }

        /// <summary>
        /// Vetoes every close while busy, including the cancel/Esc path and Alt+F4, and shows a
        /// please-wait status instead.
        /// </summary>
        private void InstallerFormClosing(object sender, FormClosingEventArgs e)
        {
            if (!busy)
            {
                return;
            }
            e.Cancel = true;
            statusLabel.Text = (isUpgrade ? "\u5347\u7ea7" : "\u5b89\u88c5") + "\u6b63\u5728\u8fdb\u884c\uff0c\u8bf7\u7a0d\u5019\u3002";
        }

        private void InstallButtonClick(object sender, EventArgs e)
        {
            // A missing WebView2 runtime only warns. The default button is No, and declining
            // returns before any state changes.
            if (!SetupProgram.IsWebView2RuntimeAvailable())
            {
                var selection = MessageBox.Show("未检测到 Microsoft Edge WebView2 Runtime。\n\n天籁屏控助手需要该运行环境才能显示控制界面和输出画面。可以继续安装，但启动前需要先从微软安装 WebView2 Runtime。\n\n仍然继续吗？", "缺少运行环境", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (selection != DialogResult.Yes)
                {
                    return;
                }
            }
            SetBusy(true, isUpgrade ? "正在等待已安装程序安全退出…" : "\u6b63\u5728\u5b89\u88c5\u2026");
            var stagingDirectory = string.Empty;
            try
            {
                // DoEvents repaints the busy state before the blocking checks. Re-entry cannot
                // happen because SetBusy disabled the buttons and closing is vetoed.
                Application.DoEvents();
                var destination = SetupProgram.InstallDirectory;
                if (Directory.Exists(destination))
                {
                    // An existing destination is validated before anything is moved, so a folder
                    // that fails the product check is never replaced.
                    SetupProgram.ValidateInstalledProduct(destination);
                }
                // The wait is 20 s when updateRequested, else 5 s. On timeout nothing on disk has
                // been touched; the form is made usable again and the handler returns so the user
                // can retry.
                if (isUpgrade && !SetupProgram.WaitForInstalledApplicationExit(
                    destination,
                    updateRequested ? 20000 : 5000))
                {
                    progress.Value = 0;
                    SetBusy(false, "\u7a0b\u5e8f\u4ecd\u5728\u8fd0\u884c\uff0c\u5c1a\u672a\u5f00\u59cb\u5347\u7ea7\u3002");
                    MessageBox.Show(
                        "“天籁屏控助手”仍在运行。\n\n"
                            + "\u8bf7\u7b49\u5f85\u4e3b\u7a0b\u5e8f\u81ea\u52a8\u9000\u51fa\uff0c\u6216\u4ece\u7cfb\u7edf\u6258\u76d8\u4e2d\u9009\u62e9\u9000\u51fa\uff0c"
                            + "\u7136\u540e\u518d\u70b9\u51fb\u201c\u7acb\u5373\u5347\u7ea7\u201d\u3002\n"
                            + "升级程序不会强制结束其他同名进程。",
                        "请先退出天籁屏控助手", MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }
                // The staging directory is a sibling of the destination so that InstallationSwap's
                // same-parent rule holds.
                stagingDirectory = SetupProgram.CreateSiblingWorkDirectory(destination, "staging");
                Directory.CreateDirectory(stagingDirectory);
                ExtractPayload(stagingDirectory);
                SetupProgram.ValidateStagedPayload(stagingDirectory);
                if (isUpgrade)
                {
                    // Runs before the swap, so projects from the old tree are already in the
                    // staged tree when it becomes the install directory.
                    SetupProgram.PreserveProjectFiles(destination, stagingDirectory);
                }

                var installedUninstaller = Path.Combine(stagingDirectory, "卸载屏幕控制台.exe");
                // The running installer executable is copied in as the uninstaller, which the
                // shortcut and registry entries later call with /uninstall.
                File.Copy(Application.ExecutablePath, installedUninstaller, true);
                // Marker file containing "ScreenConsole|" plus the build version, written as
                // UTF-8.
                File.WriteAllText(Path.Combine(stagingDirectory, ".screen-console-install"), "ScreenConsole|" + InstallerBuildInfo.Version, System.Text.Encoding.UTF8);
                progress.Value = 70;
                Application.DoEvents();
                string cleanupWarning;
                // Everything in this block runs after the new tree is live. An exception before
                // Commit disposes the swap, which rolls the directories back before the catch
                // below runs.
                using (var swap = new InstallationSwap(destination, stagingDirectory))
                {
                    var activeUninstaller = Path.Combine(destination, "卸载屏幕控制台.exe");
                    CreateShortcuts(destination, desktopShortcut.Checked);
                    SetupProgram.RegisterProjectFileAssociation(destination);
                    RegisterUninstaller(destination, activeUninstaller);
                    // Shortcuts under two other names are removed after the current ones have been
                    // created.
                    SetupProgram.RemoveShortcuts(destination, "屏幕控制台");
                    SetupProgram.RemoveShortcuts(destination, "天籁视听");
                    cleanupWarning = swap.Commit();
                }
                // The staging path no longer exists once the swap moved it. Clearing it keeps the
                // catch block from trying to delete it if a later step throws.
                stagingDirectory = string.Empty;
                progress.Value = 100;
                // busy is cleared before Close, so the closing handler lets the form close.
                SetBusy(false, isUpgrade ? "升级完成。" : "安装完成。");
                bool autoLaunchSucceeded = true;
                if (launchAfterInstall.Checked)
                {
                    // The resume path is wrapped in quotes so that spaces survive as one argument;
                    // an empty or whitespace path launches with no arguments.
                    var resumeArguments = string.IsNullOrWhiteSpace(resumeProjectPath)
                        ? string.Empty
                        : "\"" + resumeProjectPath + "\"";
                    autoLaunchSucceeded = SetupProgram.TryLaunchInstalledApplicationUnelevated(
                        Path.Combine(destination, "屏幕控制台.exe"), resumeArguments);
                }
                var completion = new System.Text.StringBuilder();
                completion.Append("“").Append(InstallerBuildInfo.ProductName)
                    .Append(isUpgrade ? "”升级完成。" : "”安装完成。");
                if (!string.IsNullOrWhiteSpace(cleanupWarning))
                {
                    completion.Append("\n\n")
                        .Append(cleanupWarning)
                        .Append("该目录不会影响新版本运行。");
                }
                if (launchAfterInstall.Checked && !autoLaunchSucceeded)
                {
                    completion.Append("\n\n无法通过当前用户的桌面外壳自动启动。")
                        .Append("请使用桌面或开始菜单快捷方式启动，以确保继续使用原用户的工程和设置。");
                }
                // The icon is Information only when there is no cleanup warning and the launch
                // succeeded or was not requested, since autoLaunchSucceeded starts true.
                MessageBox.Show(
                    completion.ToString(), isUpgrade ? "升级成功" : "安装成功",
                    MessageBoxButtons.OK,
                    string.IsNullOrWhiteSpace(cleanupWarning) && autoLaunchSucceeded
                        ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                Close();
            }
            catch (Exception ex)
            {
                // Non-empty only when the failure happened before the swap took the directory.
                // Deletion errors are swallowed so the original message is the one shown.
                if (!string.IsNullOrWhiteSpace(stagingDirectory))
                {
                    try { SetupProgram.DeleteDirectoryWithRetries(stagingDirectory); } catch { }
                }
                progress.Value = 0;
                SetBusy(false, (isUpgrade ? "升级" : "安装") + "失败，请查看错误信息。");
                MessageBox.Show((isUpgrade ? "升级" : "安装") + "没有完成：\n" + ex.Message,
                    isUpgrade ? "升级失败" : "安装失败", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Streams every entry of the embedded zip into the destination, advancing progress from 5
        /// to at most 65.
        /// </summary>
        private void ExtractPayload(string destination)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var payload = assembly.GetManifestResourceStream("ScreenConsolePayload"))
            {
                if (payload == null)
                {
                    throw new InvalidOperationException("安装包中的程序文件缺失。");
                }
                using (var archive = new ZipArchive(payload, ZipArchiveMode.Read))
                {
                    int processed = 0;
                    foreach (var entry in archive.Entries)
                    {
                        // Each entry path is resolved to an absolute path and must start with the
                        // destination plus a separator. The trailing separator stops a sibling
                        // like "C:\App2" from matching root "C:\App", and an entry like "../x.dll"
                        // resolves outside the root and throws.
                        var target = Path.GetFullPath(Path.Combine(destination, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                        var root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
                        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("安装包包含无效路径。");
                        }
                        // Entries with an empty Name are directory entries (FullName ends in "/"),
                        // so only the folder is created.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        var parent = Path.GetDirectoryName(target);
                        if (!string.IsNullOrEmpty(parent))
                        {
                            Directory.CreateDirectory(parent);
                        }
                        // FileMode.Create overwrites any existing file at the target.
                        using (var input = entry.Open()) using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            input.CopyTo(output);
                        }
                        processed++;
                        // Progress maps entries onto 5..65: with 30 entries, after 15 files it is
                        // 5 + 15*60/30 = 35. Math.Max guards an empty archive and Math.Min caps
                        // the value at 65. Directory entries are not counted in processed.
                        progress.Value = Math.Min(65, 5 + (processed * 60 / Math.Max(1, archive.Entries.Count)));
                        Application.DoEvents();
                    }
                }
            }
        }

        /// <summary>
        /// The launch and uninstall (/uninstall) Start menu shortcuts go into an all-users program
        /// folder named after the product.
        /// </summary>
        private static void CreateShortcuts(string installDirectory, bool createDesktop)
        {
            var appName = "天籁屏控助手";
            var exe = Path.Combine(installDirectory, "屏幕控制台.exe");
            var commonPrograms = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
            var programsDir = Path.Combine(commonPrograms, appName);
            Directory.CreateDirectory(programsDir);
            CreateShortcut(Path.Combine(programsDir, appName + ".lnk"), exe, installDirectory, "启动" + appName);
            CreateShortcut(Path.Combine(programsDir, "卸载" + appName + ".lnk"),
                Path.Combine(installDirectory, "卸载屏幕控制台.exe"), installDirectory, "卸载" + appName, "/uninstall");

            // For every directory the desktop helper returns, a shortcut with this name is handed
            // to RemoveOwnedShortcut along with the exe path before any new one is made. When the
            // box is unchecked, only this removal runs.
            foreach (var legacyDesktopDir in SetupProgram.DesktopDirectories())
            {
                SetupProgram.RemoveOwnedShortcut(Path.Combine(legacyDesktopDir, appName + ".lnk"), exe);
            }
            if (createDesktop)
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                var desktopShortcut = Path.Combine(desktop, appName + ".lnk");
                CreateShortcut(desktopShortcut, exe, installDirectory, "启动" + appName);
            }
        }

        /// <summary>
        /// Uses the WScript.Shell COM object through late binding, so no interop assembly is
        /// needed; Save writes the .lnk file.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string target, string workingDirectory, string description, string arguments = "")
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
            {
                throw new InvalidOperationException("系统快捷方式组件不可用。");
            }
            object shell = Activator.CreateInstance(shellType);
            object link = null;
            try
            {
                link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath });
                var linkType = link.GetType();
                linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
                linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { workingDirectory });
                linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { description });
                linkType.InvokeMember("Arguments", BindingFlags.SetProperty, null, link, new object[] { arguments });
                // ",0" selects the first icon resource in the target executable.
                linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
                linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            finally
            {
                // Both COM objects are released in finally, so a failed property set does not
                // leave them held.
                if (link != null && Marshal.IsComObject(link))
                {
                    Marshal.FinalReleaseComObject(link);
                }
                if (Marshal.IsComObject(shell))
                {
                    Marshal.FinalReleaseComObject(shell);
                }
            }
        }

        /// <summary>
        /// Writes the Programs and Features entry under HKLM, which needs an elevated process.
        /// CreateSubKey opens the key if it already exists, so a reinstall overwrites the values.
        /// </summary>
        private static void RegisterUninstaller(string installDirectory, string uninstaller)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ScreenConsole"))
            {
                if (key == null)
                {
                    throw new InvalidOperationException("无法创建卸载信息。");
                }
                key.SetValue("DisplayName", InstallerBuildInfo.ProductName);
                key.SetValue("DisplayVersion", InstallerBuildInfo.Version);
                key.SetValue("Publisher", InstallerBuildInfo.ProductName);
                key.SetValue("InstallLocation", installDirectory);
                key.SetValue("DisplayIcon", Path.Combine(installDirectory, "屏幕控制台.exe"));
                // The path is quoted so that a path containing spaces runs as one command.
                key.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
                key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /uninstall-quiet");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Runs after the swap, so the size reflects the new tree.
                key.SetValue("EstimatedSize", CalculateSizeKilobytes(installDirectory), RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Sums the sizes of all files below the directory, skipping any that cannot be read, and
        /// returns kilobytes clamped to 1..int.MaxValue: 1536 bytes gives 1, and 0 bytes also gives
        /// 1.
        /// </summary>
        private static int CalculateSizeKilobytes(string directory)
        {
            long bytes = 0;
            foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
            {
                try { bytes += new FileInfo(file).Length; } catch { }
            }
            return (int)Math.Min(int.MaxValue, Math.Max(1, bytes / 1024));
        }

        /// <summary>
        /// The single place that toggles busy, the input controls and the close box together;
        /// entering busy resets progress to 3.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            this.busy = busy;
            installButton.Enabled = !busy;
            cancelButton.Enabled = !busy;
            desktopShortcut.Enabled = !busy;
            launchAfterInstall.Enabled = !busy;
            ControlBox = !busy;
            UseWaitCursor = busy;
            statusLabel.Text = status;
            if (busy)
            {
                progress.Value = 3;
            }
        }
    }
}
