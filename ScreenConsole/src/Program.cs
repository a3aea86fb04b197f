/*
 * Starts the console as one instance per user, or runs a headless self-check when --diagnostics is
 * passed. Main builds a SingleInstanceCoordinator before any window exists. A later launch writes
 * its project path to a request file, signals a named event and exits. The primary opens
 * ControllerForm and, once the form has loaded, turns each signal into a UI-thread call that
 * restores the window and opens the path. ProjectFileManager loads and saves .scproj files through
 * a temporary file and keeps a capped, de-duplicated recent list on disk. ScreenIdentifierForm
 * shows a short-lived numbered card centered on one display.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;

namespace ScreenConsole
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        [STAThread]
        private static void Main(string[] args)
        {
            // The self-check runs before the single-instance lock is taken, so it works even while
            // the console is already open.
            if (HasArgument(args, "--diagnostics"))
            {
                RunDiagnostics(args);
                return;
            }

            string launchProjectPath = ProjectArgument(args);
            // The coordinator lives for the whole message loop, so the mutex stays held until the
            // main form closes and the using block disposes it.
            using (var coordinator = SingleInstanceCoordinator.CreateForCurrentUser())
            {
                if (!coordinator.IsPrimaryInstance)
                {
                    // A secondary launch passes its project path, possibly null, and exits without
                    // showing any window.
                    coordinator.SignalPrimaryInstance(launchProjectPath);
                    return;
                }

                // DPI awareness and the text-rendering default must be set before the first window
                // is created, so these calls precede ControllerForm.
                TryEnablePerMonitorDpi();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Exceptions on the UI thread are shown as a message and the loop keeps running.
                Application.ThreadException += delegate(Object sender, ThreadExceptionEventArgs eventArgs)
                {
                    MessageBox.Show(
                        eventArgs.Exception.Message,
                        "天籁屏控助手运行错误",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                };
                // Exceptions on other threads are appended to crash.log under AppPaths.DataRoot;
                // failures while logging are swallowed so the handler itself never throws.
                AppDomain.CurrentDomain.UnhandledException += delegate(Object sender, UnhandledExceptionEventArgs eventArgs)
                {
                    try
                    {
                        Exception ex = eventArgs.ExceptionObject as Exception;
                        File.AppendAllText(
                            Path.Combine(AppPaths.DataRoot, "crash.log"),
                            DateTime.Now.ToString("o") + " " + (ex == null ? Convert.ToString(eventArgs.ExceptionObject) : ex.ToString()) + Environment.NewLine,
                            Encoding.UTF8
                        );
                    }
                    catch
                    {
                    }
                };
                ControllerForm controller = new ControllerForm(launchProjectPath);
                // Listening starts only after Load, so the form already has a handle when the
                // listener thread calls BeginInvoke on it.
                controller.Load += delegate
                {
                    coordinator.StartListening(delegate(string projectPath)
                    {
                        RequestMainWindowActivation(controller, projectPath);
                    });
                };
                Application.Run(controller);
            }
        }

        /// <summary>
        /// Runs on the coordinator's listener thread and hands the work to the UI thread. If the
        /// form is closing, BeginInvoke can throw, and the request is dropped.
        /// </summary>
        private static void RequestMainWindowActivation(ControllerForm controller, String projectPath)
        {
            if (controller == null || controller.IsDisposed || controller.Disposing)
            {
                return;
            }
            try
            {
                controller.BeginInvoke(new Action(delegate
                {
                    // Rechecked because the form may close between queuing the call and running
                    // it.
                    if (controller.IsDisposed || controller.Disposing)
                    {
                        return;
                    }
                    RestoreMainWindow(controller);
                    // A blank request, from a second launch without a project, only brings the
                    // window forward.
                    if (!String.IsNullOrWhiteSpace(projectPath))
                    {
                        controller.OpenProjectFromExternalRequest(projectPath);
                    }
                }));
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static void RestoreMainWindow(ControllerForm controller)
        {
            controller.ShowMainWindow();
        }

        /// <summary>
        /// Each check appends its name to report.checks only after it passes. The first failure
        /// throws into the catch, which sets ok to false and records the exception, so later checks
        /// are skipped; for example, a missing app.js leaves checks empty.
        /// </summary>
        private static void RunDiagnostics(string[] args)
        {
            DiagnosticsReport report = new DiagnosticsReport();
            report.ok = true;
            report.version = ControllerForm.Version;
            report.timestamp = DateTime.Now.ToString("o");
            report.baseDirectory = AppPaths.BaseDirectory;
            LocalServer diagnosticsServer = null;
            try
            {
                AppPaths.EnsureDataDirectories();
                string[] requiredAssets = new string[]
                {
                    "index.html",
                    "styles.css",
                    "app.js",
                    "output.html",
                    "output.css",
                    "output.js",
                    "sync-utils.js",
                    "source-render.js",
                    "media-formats.json"
                };
                for (int index = 0; index < requiredAssets.Length; index += 1)
                {
                    string assetPath = Path.Combine(AppPaths.WebRoot, requiredAssets[index]);
                    if (!File.Exists(assetPath))
                    {
                        throw new FileNotFoundException("缺少网页资源", assetPath);
                    }
                }
                report.checks.Add("web-assets");
                // A null or blank version string is treated as a missing runtime.
                report.webView2Version = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                if (String.IsNullOrWhiteSpace(report.webView2Version))
                {
                    throw new InvalidOperationException("WebView2 Runtime 不可用。");
                }
                report.checks.Add("webview2-runtime");
                report.screenCount = Screen.AllScreens.Length;
                if (report.screenCount < 1)
                {
                    throw new InvalidOperationException("未检测到显示器。");
                }
                report.checks.Add("display-enumeration");

                // Starts a real server on a port from AppPaths.FindAvailablePort, with stub
                // callbacks that return fixed objects, so the check covers HTTP serving and not
                // project logic.
                ProjectState state = new ProjectState();
                int diagnosticsPort = AppPaths.FindAvailablePort(0);
                diagnosticsServer = new LocalServer(
                    AppPaths.WebRoot,
                    diagnosticsPort,
                    delegate { return new { ok = true, diagnostics = true }; },
                    delegate { return state; },
                    delegate(string command) { return JsonUtil.Serialize(new { ok = true }); },
                    delegate { return new { type = "host-init", state = state, screens = new object[0], outputs = new String[0] }; },
                    delegate(string message) { return JsonUtil.Serialize(new { ok = true, accepted = true }); }
                );
                diagnosticsServer.Start();
                using (WebClient client = new WebClient())
                {
                    // The body must contain the literal text "ok":true, compared
                    // case-insensitively; any other formatting fails the check.
                    string health = client.DownloadString(diagnosticsServer.BaseUrl + "/health");
                    if (health.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        throw new InvalidDataException("本地服务健康检查失败。");
                    }
                }
                report.checks.Add("local-http-server");
            }
            catch (Exception ex)
            {
                report.ok = false;
                report.errors.Add(ex.ToString());
            }
            finally
            {
                // The server is disposed whether or not the checks passed.
                if (diagnosticsServer != null)
                {
                    diagnosticsServer.Dispose();
                }
            }
            // The report goes to the argument after --diagnostics; if the flag is last, it goes to
            // diagnostics.json in the base directory.
            string reportPath = ArgumentAfter(args, "--diagnostics");
            if (String.IsNullOrWhiteSpace(reportPath))
            {
                reportPath = Path.Combine(AppPaths.BaseDirectory, "diagnostics.json");
            }
            // Failures while writing the report are ignored, and the exit code still reflects the
            // checks.
            try
            {
                string reportDirectory = Path.GetDirectoryName(Path.GetFullPath(reportPath));
                if (!String.IsNullOrWhiteSpace(reportDirectory))
                {
                    Directory.CreateDirectory(reportDirectory);
                }
                File.WriteAllText(reportPath, JsonUtil.Serialize(report), new UTF8Encoding(false));
            }
            catch
            {
            }
            // Exit code 0 means every check passed, 1 means one failed.
            Environment.ExitCode = report.ok ? 0 : 1;
        }

        /// <summary>
        /// Only exact matches count, ignoring case; no prefix or "=value" form is recognised.
        /// </summary>
        private static bool HasArgument(string[] args, string expected)
        {
            if (args == null)
            {
                return false;
            }
            for (int index = 0; index < args.Length; index += 1)
            {
                if (String.Equals(args[index], expected, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static string ArgumentAfter(string[] args, string expected)
        {
            if (args == null)
            {
                return null;
            }
            // The loop stops one short of the end, so a trailing flag yields null instead of
            // reading past the array.
            for (int index = 0; index < args.Length - 1; index += 1)
            {
                if (String.Equals(args[index], expected, StringComparison.OrdinalIgnoreCase))
                {
                    return args[index + 1];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first argument whose extension is .scproj, made absolute against the current
        /// directory. If GetFullPath throws, the raw value is returned as given.
        /// </summary>
        private static string ProjectArgument(string[] args)
        {
            if (args == null)
            {
                return null;
            }
            for (int index = 0; index < args.Length; index += 1)
            {
                string value = args[index];
                if (String.IsNullOrWhiteSpace(value) || !String.Equals(Path.GetExtension(value), ProjectFileManager.Extension, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try
                {
                    return Path.GetFullPath(value);
                }
                catch
                {
                    return value;
                }
            }
            return null;
        }

        /// <summary>
        /// Any failure, such as the entry point being absent on older Windows, is swallowed and the
        /// process keeps its default DPI mode.
        /// </summary>
        private static void TryEnablePerMonitorDpi()
        {
            try
            {
                // -4 corresponds to Per Monitor V2 when supported by the OS.
                SetProcessDpiAwarenessContext(new IntPtr(-4));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// One entry of the list returned by GetRecentProjects; modifiedAt is in round-trip "o" format,
    /// or empty when the file time cannot be read.
    /// </summary>
    internal sealed class RecentProjectInfo
    {
        public string path;
        public string name;
        public string modifiedAt;
    }

    internal static class ProjectFileManager
    {
        internal const string Extension = ".scproj";
        internal const string DialogFilter = "天籁屏控助手工程 (*" + Extension + ")|*" + Extension;
        /// <summary>
        /// 64 × 1024 × 1024 = 67,108,864 bytes, checked both on load and on save.
        /// </summary>
        private const long MaximumProjectBytes = 64L * 1024L * 1024L;
        private const int MaximumRecentProjects = 8;
        /// <summary>
        /// Serialises the read-modify-write of the recent list between threads of this process
        /// only.
        /// </summary>
        private static readonly object RecentLock = new object();

        /// <summary>
        /// The size is checked before the file is read, so an oversized file is rejected without
        /// loading it; the parsed state is passed through JsonUtil.Normalize before it is returned.
        /// </summary>
        internal static ProjectState Load(string path)
        {
            string fullPath = NormalizePath(path, true);
            FileInfo info = new FileInfo(fullPath);
            if (info.Length > MaximumProjectBytes)
            {
                throw new InvalidDataException("工程文件超过 64 MB，已拒绝打开。");
            }
            string json = File.ReadAllText(fullPath, Encoding.UTF8);
            ProjectState state = JsonUtil.Deserialize<ProjectState>(json);
            return JsonUtil.Normalize(state);
        }

        /// <summary>
        /// Writes the normalized state to a uniquely named temporary file beside the target, checks
        /// its size, then swaps it in. The target directory must already exist and is never
        /// created. Returns the absolute path actually written.
        /// </summary>
        internal static string Save(string path, ProjectState state)
        {
            string fullPath = NormalizePath(path, false);
            string directory = Path.GetDirectoryName(fullPath);
            if (String.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                throw new DirectoryNotFoundException("工程保存目录不存在。");
            }
            ProjectState normalized = JsonUtil.Normalize(state);
            string json = JsonUtil.Serialize(normalized);
            string temporaryPath = fullPath + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));
                FileInfo temporaryInfo = new FileInfo(temporaryPath);
                if (temporaryInfo.Length > MaximumProjectBytes)
                {
                    throw new InvalidDataException("工程数据超过 64 MB，无法保存。");
                }
                // An existing file is replaced in one step. If File.Replace fails, the temporary
                // file is copied over the target; temporaryPath stays set, so the finally block
                // deletes it.
                if (File.Exists(fullPath))
                {
                    try
                    {
                        File.Replace(temporaryPath, fullPath, null, true);
                        temporaryPath = null;
                    }
                    catch
                    {
                        File.Copy(temporaryPath, fullPath, true);
                    }
                }
                else
                {
                    // With no existing target, the temporary file is simply renamed into place.
                    File.Move(temporaryPath, fullPath);
                    temporaryPath = null;
                }
            }
            finally
            {
                // temporaryPath is null only after a successful replace or move. On any other
                // outcome, including the size check failing, the leftover file is deleted and the
                // original project stays as it was.
                if (!String.IsNullOrWhiteSpace(temporaryPath))
                {
                    try
                    {
                        if (File.Exists(temporaryPath))
                        {
                            File.Delete(temporaryPath);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return fullPath;
        }

        /// <summary>
        /// Trims the input and makes it absolute, then requires the .scproj extension in any case.
        /// For example, " show.SCPROJ " is accepted; requireExisting adds the check that the file
        /// exists.
        /// </summary>
        internal static string NormalizePath(string path, bool requireExisting)
        {
            if (String.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("工程文件路径为空。");
            }
            string fullPath = Path.GetFullPath(path.Trim());
            if (!String.Equals(Path.GetExtension(fullPath), Extension, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("只支持 .scproj 工程文件。");
            }
            if (requireExisting && !File.Exists(fullPath))
            {
                throw new FileNotFoundException("找不到工程文件。", fullPath);
            }
            return fullPath;
        }

        /// <summary>
        /// The file must exist. Any earlier entry for it is removed and it is put first, then the
        /// list is cleaned and capped. For example, touching C in [A, B, C] gives [C, A, B];
        /// touching a new file when 8 are listed drops the last one.
        /// </summary>
        internal static void TouchRecent(string path)
        {
            string fullPath = NormalizePath(path, true);
            lock (RecentLock)
            {
                List<String> paths = ReadRecentPaths();
                paths.RemoveAll(delegate(String value)
                {
                    return String.Equals(value, fullPath, StringComparison.OrdinalIgnoreCase);
                });
                paths.Insert(0, fullPath);
                WriteRecentPaths(CleanRecentPaths(paths));
            }
        }

        /// <summary>
        /// The cleaned list is written back so missing files drop out of the stored list. A write
        /// failure is ignored, so listing still works on a read-only data folder.
        /// </summary>
        internal static List<RecentProjectInfo> GetRecentProjects()
        {
            lock (RecentLock)
            {
                List<String> paths = CleanRecentPaths(ReadRecentPaths());
                try
                {
                    WriteRecentPaths(paths);
                }
                catch
                {
                }
                List<RecentProjectInfo> infos = new List<RecentProjectInfo>();
                foreach (string path in paths)
                {
                    RecentProjectInfo info = new RecentProjectInfo();
                    info.path = path;
                    info.name = Path.GetFileNameWithoutExtension(path);
                    try
                    {
                        info.modifiedAt = File.GetLastWriteTime(path).ToString("o");
                    }
                    catch
                    {
                        info.modifiedAt = "";
                    }
                    infos.Add(info);
                }
                return infos;
            }
        }

        /// <summary>
        /// Skips blank, unparsable and missing paths. Duplicates are compared ignoring case and the
        /// first occurrence is kept. Scanning stops once 8 entries are kept.
        /// </summary>
        private static List<String> CleanRecentPaths(List<String> paths)
        {
            List<String> result = new List<String>();
            foreach (string path in paths)
            {
                if (String.IsNullOrWhiteSpace(path))
                {
                    continue;
                }
                string fullPath;
                try
                {
                    fullPath = NormalizePath(path, true);
                }
                catch
                {
                    continue;
                }
                bool duplicate = false;
                foreach (string existing in result)
                {
                    if (String.Equals(existing, fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (!duplicate)
                {
                    result.Add(fullPath);
                }
                if (result.Count >= MaximumRecentProjects)
                {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// A missing or unreadable file yields an empty list, so a corrupt list is simply replaced
        /// on the next write.
        /// </summary>
        private static List<String> ReadRecentPaths()
        {
            AppPaths.EnsureDataDirectories();
            if (!File.Exists(AppPaths.RecentProjectsPath))
            {
                return new List<String>();
            }
            try
            {
                string json = File.ReadAllText(AppPaths.RecentProjectsPath, Encoding.UTF8);
                List<String> paths = JsonUtil.Deserialize<List<String>>(json);
                return paths == null ? new List<String>() : paths;
            }
            catch
            {
                return new List<String>();
            }
        }

        /// <summary>
        /// Uses one fixed temporary name, then copies it over the list file. Write errors propagate
        /// to the caller; GetRecentProjects swallows them, TouchRecent does not.
        /// </summary>
        private static void WriteRecentPaths(List<String> paths)
        {
            AppPaths.EnsureDataDirectories();
            string json = JsonUtil.Serialize(paths ?? new List<String>());
            string temporaryPath = AppPaths.RecentProjectsPath + ".tmp";
            try
            {
                File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));
                File.Copy(temporaryPath, AppPaths.RecentProjectsPath, true);
            }
            finally
            {
                try
                {
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// A borderless, topmost card centered on one screen that shows its 1-based number plus
    /// resolution and device name. It closes on a click, on Escape, or when the timer fires.
    /// </summary>
    internal sealed class ScreenIdentifierForm : Form
    {
        private readonly System.Windows.Forms.Timer closeTimer;

        internal ScreenIdentifierForm(Screen screen, int screenIndex, int durationMs)
            : base()
        {
            if (screen == null)
            {
                throw new ArgumentNullException("screen");
            }
            Text = "天籁屏控助手 - 识别屏幕 " + (screenIndex + 1);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(24, 34, 52);
            ForeColor = Color.White;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;
            // Width is a third of the screen clamped to 300..460, and height a quarter clamped to
            // 190..270. A 1920 × 1080 screen gives 460 × 270; a 1280 × 720 screen gives 426 × 190.
            int width = Math.Min(460, Math.Max(300, screen.Bounds.Width / 3));
            int height = Math.Min(270, Math.Max(190, screen.Bounds.Height / 4));
            Bounds = new Rectangle(
                screen.Bounds.Left + (screen.Bounds.Width - width) / 2,
                screen.Bounds.Top + (screen.Bounds.Height - height) / 2,
                width,
                height);
            Label numberLabel = new Label();
            numberLabel.AutoSize = false;
            numberLabel.Dock = DockStyle.Fill;
            numberLabel.Font = new Font("Microsoft YaHei UI", 60F, FontStyle.Bold, GraphicsUnit.Point);
            numberLabel.ForeColor = Color.FromArgb(245, 248, 255);
            numberLabel.TextAlign = ContentAlignment.MiddleCenter;
            numberLabel.Text = (screenIndex + 1).ToString();
            Label captionLabel = new Label();
            captionLabel.AutoSize = false;
            captionLabel.Dock = DockStyle.Bottom;
            captionLabel.Height = 64;
            captionLabel.Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Regular, GraphicsUnit.Point);
            captionLabel.ForeColor = Color.FromArgb(188, 210, 245);
            captionLabel.TextAlign = ContentAlignment.MiddleCenter;
            captionLabel.Text =
                "屏幕 " + (screenIndex + 1) + (screen.Primary ? "  ·  主屏" : "") +
                "\r\n" + screen.Bounds.Width + " × " + screen.Bounds.Height + "  ·  " + screen.DeviceName;
            // The fill label is added first so that the docking layout places the bottom caption
            // before the fill label takes the remaining space.
            Controls.Add(numberLabel);
            Controls.Add(captionLabel);
            numberLabel.Click += delegate { Close(); };
            captionLabel.Click += delegate { Close(); };
            Click += delegate { Close(); };
            KeyDown += delegate(Object sender, KeyEventArgs args)
            {
                if (args.KeyCode == Keys.Escape)
                {
                    Close();
                }
            };
            closeTimer = new System.Windows.Forms.Timer();
            // Durations under one second are raised to 1000 ms.
            closeTimer.Interval = Math.Max(1000, durationMs);
            closeTimer.Tick += delegate
            {
                closeTimer.Stop();
                Close();
            };
            // The rounded region and the timer start only on Shown, once the window has its final
            // size.
            Shown += delegate
            {
                ApplyRoundedRegion();
                closeTimer.Start();
            };
        }

        protected override bool ShowWithoutActivation
        {
            get
            {
                return true;
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams value = base.CreateParams;
                // Adds two extended window style bits to the base creation parameters.
                value.ExStyle |= 0x00000080 | 0x08000000;
                return value;
            }
        }

        protected override void OnPaint(PaintEventArgs args)
        {
            base.OnPaint(args);
            using (Pen border = new Pen(Color.FromArgb(104, 154, 239), 4F))
            {
                args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // A 4-pixel pen drawn at a 2-pixel inset with width minus 5 keeps the whole stroke
                // inside the client area.
                args.Graphics.DrawRectangle(border, 2, 2, ClientSize.Width - 5, ClientSize.Height - 5);
            }
        }

        /// <summary>
        /// Clips the window to a rectangle with arced corners. The constant is used as the side of
        /// each arc's bounding square, and the clip also trims the corners of the painted border.
        /// </summary>
        private void ApplyRoundedRegion()
        {
            Rectangle area = new Rectangle(0, 0, Width, Height);
            using (GraphicsPath path = new GraphicsPath())
            {
                const int radius = 26;
                path.AddArc(area.Left, area.Top, radius, radius, 180F, 90F);
                path.AddArc(area.Right - radius, area.Top, radius, radius, 270F, 90F);
                path.AddArc(area.Right - radius, area.Bottom - radius, radius, radius, 0F, 90F);
                path.AddArc(area.Left, area.Bottom - radius, radius, radius, 90F, 90F);
                path.CloseFigure();
                Region = new Region(path);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stop and Dispose are each guarded, so a failure in one does not stop the rest of
                // disposal.
                try { closeTimer.Stop(); } catch { }
                try { closeTimer.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Decides which process is primary through a per-user named mutex in the session-local
    /// namespace. A secondary process writes its request to a file and then sets a named auto-reset
    /// event. The primary's listener thread wakes on that event, then reads and deletes the file.
    /// </summary>
    internal sealed class SingleInstanceCoordinator : IDisposable
    {
        private const String NamePrefix = @"Local\ScreenConsole";

        private readonly Mutex instanceMutex;
        private readonly EventWaitHandle activationEvent;
        private readonly ManualResetEvent stopEvent;
        private readonly String activationEventName;
        private Thread listenerThread;
        private bool ownsMutex;
        private bool disposed;

        private SingleInstanceCoordinator()
        {
            string userKey = CurrentUserKey();
            string mutexName = NamePrefix + ".Mutex." + userKey;
            activationEventName = NamePrefix + ".Activate." + userKey;
            bool createdNew;
            // initiallyOwned is true, so createdNew reports whether this process created the mutex
            // and now owns it; when the mutex already exists, this process does not own it.
            instanceMutex = new Mutex(true, mutexName, out createdNew);
            ownsMutex = createdNew;
            stopEvent = new ManualResetEvent(false);
            // Only the primary clears a stale request file and creates the activation event.
            if (createdNew)
            {
                AppPaths.EnsureDataDirectories();
                try
                {
                    if (File.Exists(AppPaths.ActivationRequestPath))
                    {
                        File.Delete(AppPaths.ActivationRequestPath);
                    }
                }
                catch
                {
                }
                bool ignoredCreatedNew;
                // With auto-reset, each Set wakes one wait. Several signals sent before the
                // listener runs can merge into one wake-up, and only the last request written to
                // the file is read.
                activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, activationEventName, out ignoredCreatedNew);
            }
        }

        internal bool IsPrimaryInstance
        {
            get
            {
                return ownsMutex;
            }
        }

        internal static SingleInstanceCoordinator CreateForCurrentUser()
        {
            return new SingleInstanceCoordinator();
        }

        /// <summary>
        /// Writes the request first, so the file is in place before the primary wakes.
        /// </summary>
        internal void SignalPrimaryInstance(String projectPath)
        {
            if (disposed || IsPrimaryInstance)
            {
                return;
            }
            WriteActivationRequest(projectPath);
            // A new process can open the Mutex before the owner has created
            // the activation event. Retry briefly instead of losing the signal.
            for (int attempt = 0; attempt < 20; attempt += 1)
            {
                try
                {
                    using (EventWaitHandle handle = EventWaitHandle.OpenExisting(activationEventName))
                    {
                        handle.Set();
                        break;
                    }
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    Thread.Sleep(50);
                }
                catch (UnauthorizedAccessException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Does nothing in a secondary instance, with a null callback, or when already listening.
        /// The callback runs on a background thread, and its exceptions are swallowed so the loop
        /// keeps waiting.
        /// </summary>
        internal void StartListening(Action<String> activationRequested)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SingleInstanceCoordinator");
            }
            if (!IsPrimaryInstance || activationEvent == null || activationRequested == null)
            {
                return;
            }
            if (listenerThread != null)
            {
                return;
            }
            listenerThread = new Thread(delegate()
            {
                WaitHandle[] handles = new WaitHandle[] { activationEvent, stopEvent };
                while (true)
                {
                    // Index 0 is the activation event and index 1 the stop event, matching the
                    // order of the array above.
                    int signaledIndex = WaitHandle.WaitAny(handles);
                    if (signaledIndex == 1)
                    {
                        return;
                    }
                    try
                    {
                        activationRequested(ReadActivationRequest());
                    }
                    catch
                    {
                    }
                }
            });
            listenerThread.IsBackground = true;
            listenerThread.Name = "ScreenConsole.SingleInstance";
            listenerThread.Start();
        }

        /// <summary>
        /// Stops the listener first and waits up to 2 seconds for it before disposing the handles
        /// it waits on. The mutex is released only if this instance owns it; an
        /// ApplicationException from the release is ignored.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            stopEvent.Set();
            if (listenerThread != null && listenerThread.IsAlive)
            {
                listenerThread.Join(2000);
            }
            listenerThread = null;
            if (activationEvent != null)
            {
                activationEvent.Dispose();
            }
            stopEvent.Dispose();
            if (ownsMutex)
            {
                try
                {
                    instanceMutex.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                }
                ownsMutex = false;
            }
            instanceMutex.Dispose();
        }

        // Per-user names keep sessions of different users separate.
        private static String CurrentUserKey()
        {
            // The account SID is preferred. Otherwise domain and user name are joined with a
            // hyphen, and anything other than letters, digits, '-' and '_' becomes '_'; for
            // example, domain WORK and user a.b give WORK-a_b.
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    if (identity != null && identity.User != null)
                    {
                        return identity.User.Value;
                    }
                }
            }
            catch
            {
            }
            string fallback = Environment.UserDomainName + "-" + Environment.UserName;
            char[] characters = fallback.ToCharArray();
            for (int index = 0; index < characters.Length; index += 1)
            {
                char character = characters[index];
                if (!Char.IsLetterOrDigit(character) && character != '-' && character != '_')
                {
                    characters[index] = '_';
                }
            }
            return new String(characters);
        }

        /// <summary>
        /// Uses the same temporary-then-replace steps as ProjectFileManager.Save; a null path is
        /// written as an empty file. All errors are swallowed, so the event is still signalled
        /// afterwards.
        /// </summary>
        private static void WriteActivationRequest(String projectPath)
        {
            try
            {
                AppPaths.EnsureDataDirectories();
                String temporaryPath = AppPaths.ActivationRequestPath + ".tmp-" + Guid.NewGuid().ToString("N");
                try
                {
                    File.WriteAllText(temporaryPath, projectPath ?? String.Empty, new UTF8Encoding(false));
                    if (File.Exists(AppPaths.ActivationRequestPath))
                    {
                        try
                        {
                            File.Replace(temporaryPath, AppPaths.ActivationRequestPath, null, true);
                            temporaryPath = null;
                        }
                        catch
                        {
                            File.Copy(temporaryPath, AppPaths.ActivationRequestPath, true);
                        }
                    }
                    else
                    {
                        File.Move(temporaryPath, AppPaths.ActivationRequestPath);
                        temporaryPath = null;
                    }
                }
                finally
                {
                    if (!String.IsNullOrWhiteSpace(temporaryPath))
                    {
                        try
                        {
                            if (File.Exists(temporaryPath))
                            {
                                File.Delete(temporaryPath);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The request file is deleted after reading so each request is used once. A blank or
        /// unreadable request returns null, which the caller treats as activate-only.
        /// </summary>
        private static String ReadActivationRequest()
        {
            try
            {
                if (!File.Exists(AppPaths.ActivationRequestPath))
                {
                    return null;
                }
                String value = File.ReadAllText(AppPaths.ActivationRequestPath, Encoding.UTF8).Trim();
                try
                {
                    File.Delete(AppPaths.ActivationRequestPath);
                }
                catch
                {
                }
                return String.IsNullOrWhiteSpace(value) ? null : value;
            }
            catch
            {
                return null;
            }
        }
    }
}
