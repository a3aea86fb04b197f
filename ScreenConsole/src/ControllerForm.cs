/*
 * The console's main window. It owns the working project state, serves the control page and the
 * output pages through LocalServer, shows the control page in a WebView2, and opens one OutputForm
 * per chosen screen. Every change is saved to the working state file, stamped for the status poll
 * and pushed to each output. Commands and messages arrive on the server's threads and are run on
 * the UI thread, so the state is only ever changed there. Closing the window hides it to the tray;
 * only Exit ends the program.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ScreenConsole
{
    /// <summary>
    /// The body of POST /api/command; each action reads only the fields it needs.
    /// </summary>
    internal sealed class HostCommand
    {
        /// <summary>
        /// Picks the branch in RunCommand. A null action is matched as an empty string, so it
        /// reaches the default branch and the caller gets ok false with an unknown-command error.
        /// </summary>
        public string action;
        /// <summary>
        /// Read only by update-state. Its current scene, program and preview ids are overwritten
        /// from the form's state before it is normalized and kept.
        /// </summary>
        public ProjectState state;
        /// <summary>
        /// Used by open-project and the save actions. When null, save-project falls back to the
        /// current project path, and any case still without a path asks through a dialog.
        /// </summary>
        public string path;
        /// <summary>
        /// Read only by import-media. "video" selects the video filter, and any other value, null
        /// included, selects the image filter.
        /// </summary>
        public string kind;
        /// <summary>
        /// The media for preview, and for go-live when no sceneId is given.
        /// </summary>
        public string mediaId;
        /// <summary>
        /// A non-blank value makes go-live take the scene path instead of mediaId.
        /// </summary>
        public string sceneId;
        /// <summary>
        /// The on or off switch for both blackout and pause-outputs.
        /// </summary>
        public bool value;
    }

    /// <summary>
    /// The body of POST /api/message, sent by an output page.
    /// </summary>
    internal sealed class HostMessage
    {
        /// <summary>
        /// Only "panel-position" is acted on; every other type is answered with accepted false.
        /// </summary>
        public string type;
        /// <summary>
        /// Compared ordinally with CaptureToken, so case and every character must match.
        /// </summary>
        public string captureToken;
        /// <summary>
        /// Carries the screen id, the zone index and the new position of the dragged panel.
        /// </summary>
        public PanelPositionEdit edit;
    }

    /// <summary>
    /// The update fields are written by the download thread and read by update-progress on the UI
    /// thread. Every other field is changed only on the UI thread.
    /// </summary>
    internal sealed class ControllerForm : Form
    {
        /// <summary>
        /// Reported in every status reply and handed to the update check as the version now
        /// running.
        /// </summary>
        internal const string Version = "26.12.06.03";
        /// <summary>
        /// Tried first; when it is taken, FindAvailablePort returns a system-assigned loopback
        /// port, so BaseUrl can differ from run to run.
        /// </summary>
        private const int PreferredPort = 18630;

        /// <summary>
        /// Opened in OnLoad before WebView2 is created. A blank value keeps the working state
        /// loaded from disk.
        /// </summary>
        private readonly string launchProjectPath;
        private readonly LocalServer server;
        private readonly WebView2 view;
        private readonly TrayController tray;
        /// <summary>
        /// Holds one form per open screen. A form leaves the list through its own FormClosed
        /// handler, and the form added while the list is empty is the one given sound.
        /// </summary>
        private readonly List<OutputForm> outputs = new List<OutputForm>();
        /// <summary>
        /// Acts as a one-shot: FollowDue stops it before acting. GoLive, GoLiveMedia, OpenProject
        /// and new-project also stop it, so a follow-up armed by an earlier scene never fires into
        /// a later one.
        /// </summary>
        private readonly System.Windows.Forms.Timer followTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Polls the capture every 50 ms. It runs only after a capture has started and stops when
        /// the capture is released.
        /// </summary>
        private readonly System.Windows.Forms.Timer beatTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Null until OnLoad's asynchronous creation finishes, and still null if that fails.
        /// OpenOutputs passes whatever it holds at that moment to each output.
        /// </summary>
        private CoreWebView2Environment environment;
        private ProjectState state;
        private string projectPath;
        /// <summary>
        /// The follow-up of the scene GoLive made live last; FollowDue reads its target and
        /// transition.
        /// </summary>
        private SceneFollow pendingFollow;
        /// <summary>
        /// Null means the project's own transition applies. Only a follow-up go-live sets it, and a
        /// later go-live by hand clears it.
        /// </summary>
        private TransitionSettings liveTransition;
        /// <summary>
        /// Returned in every status reply and renewed on every Touch, so a poller can tell that
        /// something changed since its last look.
        /// </summary>
        private string updatedAt;
        /// <summary>
        /// True only after the last navigation of the control page succeeded.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Blackout and pause are runtime switches outside ProjectState. They are never written to
        /// the state file, but they travel in every state message.
        /// </summary>
        private bool blackout;
        private bool outputPaused;
        /// <summary>
        /// Set only by ExitApplication, so that OnFormClosing lets the close through instead of
        /// hiding the window.
        /// </summary>
        private bool exiting;
        private LoopbackAudioCapture musicCapture;
        private PanelChaseBeatDetector beatDetector;
        /// <summary>
        /// Result of the last update check, reused by StartUpdate so installing does not check
        /// again.
        /// </summary>
        private SoftwareUpdateInfo updateInfo;
        private SoftwareUpdateProgress updateProgress;
        /// <summary>
        /// While true, further install requests return without starting a second download.
        /// </summary>
        private bool updateRunning;
        private string updateError;

        /// <summary>
        /// Steps run in order: the state is loaded before the server is built, so its callbacks
        /// never see a null state. The server is started before the tray and the capture, which
        /// both depend on state that already exists.
        /// </summary>
        internal ControllerForm(string launchProjectPath)
        {
            this.launchProjectPath = launchProjectPath;
            // A fresh token each run, so only output pages opened by this run can move panels.
            CaptureToken = Guid.NewGuid().ToString("N");
            // The last working state from disk, before any project is opened.
            state = JsonUtil.LoadState();
            // Gives the status a stamp before anything has changed.
            Touch();
            Text = "天籁屏控助手";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 820);
            MinimumSize = new Size(960, 600);
            view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.White };
            Controls.Add(view);
            // The tick only hands over to FollowDue, which stops the timer itself.
            followTimer.Tick += delegate { FollowDue(); };
            beatTimer.Interval = 50;
            beatTimer.Tick += delegate { PumpBeats(); };
            // The status, state and init delegates run on the server's own threads and read fields
            // directly. Only HandleCommand and HandleMessage switch to the UI thread before
            // touching anything.
            server = new LocalServer(
                AppPaths.WebRoot,
                AppPaths.FindAvailablePort(PreferredPort),
                delegate { return BuildStatus(); },
                delegate { return state; },
                HandleCommand,
                delegate { return new { type = "host-init", state = state, transition = LiveTransition(), screens = DescribeScreens(), outputs = OutputIds() }; },
                HandleMessage);
            server.Start();
            // The last two delegates tell the tray whether any screen exists and whether any
            // output is open.
            tray = new TrayController(ShowMainWindow, OpenOutputs, CloseOutputs, ExitApplication,
                delegate { return Screen.AllScreens.Length > 0; },
                delegate { return outputs.Count > 0; });
            // A static event. Dispose removes the handler, so the static event stops holding on to
            // this form.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            UpdateTitle();
            // Starts the capture at once if the state loaded from disk already has a live music
            // chase.
            UpdateMusicCapture();
        }

        /// <summary>
        /// 32 hex digits from a new GUID in "N" format. Output pages receive it when OutputForm is
        /// built, and HandleMessage checks it.
        /// </summary>
        internal string CaptureToken { get; private set; }

        internal string BaseUrl
        {
            get { return server.BaseUrl; }
        }

        internal ProjectState State
        {
            get { return state; }
        }

        /// <summary>
        /// The project is opened before WebView2 is created, so the control page and any outputs
        /// start with it. Because the method is async void, the output opening at the end runs only
        /// after both awaits finish or fail.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!String.IsNullOrWhiteSpace(launchProjectPath))
            {
                OpenProjectFromExternalRequest(launchProjectPath);
            }
            try
            {
                // The WebView2 user data folder lives under DataRoot rather than beside the
                // executable. A null browser folder lets the installed runtime be found.
                environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppPaths.DataRoot, "WebView2"));
                await view.EnsureCoreWebView2Async(environment);
                // Attached before Navigate so the first result is seen. Every later navigation of
                // the page also resets ready.
                view.CoreWebView2.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs args)
                {
                    ready = args.IsSuccess;
                    Touch();
                    if (!args.IsSuccess) ShowFailure("控制页面加载失败：" + args.WebErrorStatus);
                };
                // The page is loaded from the local server rather than from disk, so its API calls
                // reach the same origin.
                view.CoreWebView2.Navigate(server.BaseUrl + "/index.html");
            }
            catch (Exception ex)
            {
                // The server keeps serving, so the control page still opens in a browser.
                ShowFailure(ex.Message);
            }
            // The catch does not return, so outputs still open on launch when WebView2 failed.
            if (state.settings.startOutputsOnLaunch)
            {
                OpenOutputs();
            }
        }

        /// <summary>
        /// Show undoes a Hide to the tray, and the WindowState check also restores a minimized
        /// window before it is brought forward.
        /// </summary>
        internal void ShowMainWindow()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Failures become a message box owned by this window instead of an exception, so callers
        /// such as OnLoad carry on with the current project.
        /// </summary>
        internal void OpenProjectFromExternalRequest(string path)
        {
            try
            {
                OpenProject(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "打开工程失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Load runs first, so if it throws, the state, the path and the follow timer stay as they
        /// were.
        /// </summary>
        internal void OpenProject(string path)
        {
            state = ProjectFileManager.Load(path);
            projectPath = ProjectFileManager.NormalizePath(path, true);
            followTimer.Stop();
            // The normalized path is what goes into the recent list and the title.
            ProjectFileManager.TouchRecent(projectPath);
            // Saving here also copies the opened project into the working state file.
            Changed(true);
        }

        internal void SaveProject(string path)
        {
            // projectPath takes the path that Save returns, not the one passed in.
            projectPath = ProjectFileManager.Save(path, state);
            ProjectFileManager.TouchRecent(projectPath);
            Changed(true);
        }

        /// <summary>
        /// Each file is checked and prepared on its own, so one bad file is reported by name and
        /// the others are still added.
        /// </summary>
        internal object ImportMedia(string[] files)
        {
            // Looked up once for the whole batch and handed to every Prepare call.
            string converter = MediaFormats.FindConverter();
            List<string> added = new List<string>();
            List<object> failed = new List<object>();
            foreach (string file in files)
            {
                try
                {
                    MediaFormat format = MediaFormats.Find(file);
                    // An unknown extension is recorded as a failure for this file alone; the loop
                    // goes on with the next one.
                    if (format == null) throw new InvalidDataException("不支持的文件格式。");
                    MediaItem item = new MediaItem();
                    // "media-" plus the first 12 hex digits of a new GUID, which gives an
                    // 18-character id.
                    item.id = "media-" + Guid.NewGuid().ToString("N").Substring(0, 12);
                    item.name = Path.GetFileNameWithoutExtension(file);
                    item.kind = format.kind;
                    // Prepare runs before the item is added, so a file that fails here never
                    // enters the library.
                    item.path = MediaFormats.Prepare(file, format, converter);
                    // The item is served by id under /media/, not by its path on disk.
                    item.url = "/media/" + item.id;
                    state.library.Add(item);
                    added.Add(item.id);
                }
                catch (Exception ex)
                {
                    failed.Add(new { name = Path.GetFileName(file), error = ex.Message });
                }
            }
            // Nothing is saved or pushed when every file failed.
            if (added.Count > 0) Changed(true);
            // ok stays true even when every file failed. Each failure is listed as its file name
            // with the error message.
            return new { ok = true, state = state, added = added, failed = failed };
        }

        /// <summary>
        /// Invoke blocks the server thread until the UI thread has run the command. A dialog opened
        /// by a command therefore holds the HTTP request open until it is closed.
        /// </summary>
        internal string HandleCommand(string body)
        {
            if (InvokeRequired)
            {
                return (string)Invoke(new Func<string, string>(HandleCommand), body);
            }
            try
            {
                // A body that parses to null becomes an empty command, which reaches the default
                // branch and is answered with ok false.
                return JsonUtil.Serialize(RunCommand(JsonUtil.Deserialize<HostCommand>(body) ?? new HostCommand()));
            }
            catch (Exception ex)
            {
                // Every exception from a command, thrown on purpose or not, goes back to the page
                // as its message.
                return JsonUtil.Serialize(new { ok = false, error = ex.Message });
            }
        }

        private object RunCommand(HostCommand request)
        {
            string path;
            switch (request.action ?? "")
            {
                case "update-state":
                    if (request.state == null) throw new InvalidDataException("缺少工程状态。");
                    // What is live and previewed changes only through its own commands, so an edit
                    // made on an older state never undoes a go-live made meanwhile.
                    request.state.currentSceneId = state.currentSceneId;
                    request.state.programMediaId = state.programMediaId;
                    request.state.previewMediaId = state.previewMediaId;
                    // Normalize fills in what the page left out before the result becomes the live
                    // state.
                    state = JsonUtil.Normalize(request.state);
                    Changed(true);
                    return new { ok = true, state = state };
                case "new-project":
                    // Normalize on null gives a fresh default project; clearing projectPath makes
                    // the next save-project ask for a path.
                    state = JsonUtil.Normalize(null);
                    projectPath = null;
                    followTimer.Stop();
                    Changed(true);
                    return new { ok = true, state = state };
                case "open-project":
                    // Returning cancelled, not an error, lets the page tell a dismissed dialog
                    // from a failure.
                    path = request.path ?? AskPath(new OpenFileDialog());
                    if (path == null) return new { ok = true, cancelled = true };
                    OpenProject(path);
                    return new { ok = true, state = state, path = projectPath };
                case "save-project":
                case "save-project-as":
                    // For save-project with no path and projectPath set, the project is saved
                    // there without asking. save-project-as skips projectPath, so it asks unless
                    // the request names a path.
                    path = request.path ?? (request.action == "save-project" ? projectPath : null) ?? AskPath(new SaveFileDialog());
                    if (path == null) return new { ok = true, cancelled = true };
                    SaveProject(path);
                    return new { ok = true, path = projectPath };
                case "recent-projects":
                    return new { ok = true, projects = ProjectFileManager.GetRecentProjects() };
                case "import-media":
                    string[] files = AskMediaFiles(request.kind);
                    if (files == null) return new { ok = true, cancelled = true };
                    return ImportMedia(files);
                case "preview":
                    state.previewMediaId = request.mediaId;
                    Changed(true);
                    return new { ok = true, state = state };
                case "go-live":
                    // An unknown scene or media id throws, and the page gets ok false with the
                    // reason.
                    if (!String.IsNullOrWhiteSpace(request.sceneId)) GoLive(request.sceneId);
                    else GoLiveMedia(request.mediaId);
                    return new { ok = true, state = state };
                case "blackout":
                    // Changed(false) pushes blackout to every output without writing the state
                    // file.
                    blackout = request.value;
                    Changed(false);
                    return new { ok = true };
                case "pause-outputs":
                    // Acts only on a real change. Hold also skips each item that is already in the
                    // asked state.
                    if (outputPaused != request.value) HoldLivePlayback(request.value);
                    outputPaused = request.value;
                    Changed(false);
                    return new { ok = true };
                case "open-outputs":
                    OpenOutputs();
                    return new { ok = true, outputs = OutputIds() };
                case "close-outputs":
                    CloseOutputs();
                    return new { ok = true, outputs = OutputIds() };
                case "identify-screens":
                    Screen[] screens = Screen.AllScreens;
                    for (int index = 0; index < screens.Length; index += 1)
                    {
                        // Each screen gets its own identifier form, given its index and 3000, and
                        // this method does not wait for them.
                        new ScreenIdentifierForm(screens[index], index, 3000).Show();
                    }
                    return new { ok = true };
                case "output-diagnostics":
                    // One snapshot per open output, in the order the outputs were opened.
                    return new { ok = true, outputs = outputs.Select(output => output.GetDiagnosticsSnapshot()).ToList() };
                case "check-update":
                    // Runs on the UI thread inside Invoke, so the window waits until the check
                    // returns.
                    updateInfo = SoftwareUpdater.Check(SoftwareUpdater.ManifestUrl, Version);
                    return new { ok = true, update = DescribeUpdate(updateInfo) };
                case "install-update":
                    // Throws, and so answers ok false, when the check finds no newer version.
                    StartUpdate();
                    return new { ok = true };
                case "update-progress":
                    // Copied once, so every field below comes from the same progress object even
                    // if the worker replaces it meanwhile.
                    SoftwareUpdateProgress progress = updateProgress;
                    return new
                    {
                        ok = true,
                        progress = new
                        {
                            running = updateRunning,
                            done = !updateRunning && progress != null && updateError == null,
                            percentage = progress == null ? 0d : progress.Percentage,
                            bytesReceived = progress == null ? 0L : progress.BytesReceived,
                            totalBytes = progress == null ? 0L : progress.TotalBytes,
                            error = updateError
                        }
                    };
                default:
                    throw new InvalidOperationException("未知命令：" + request.action);
            }
        }

        /// <summary>
        /// A panel dragged on an output page moves only with this run's token and while panels are
        /// unlocked; the position goes into the layouts that are live now.
        /// </summary>
        internal string HandleMessage(string body)
        {
            // Moves to the UI thread like HandleCommand, so layouts are changed only there.
            if (InvokeRequired)
            {
                return (string)Invoke(new Func<string, string>(HandleMessage), body);
            }
            bool accepted = false;
            try
            {
                // A body that fails to parse, or parses to null, ends in the empty catch and is
                // answered with accepted false.
                HostMessage message = JsonUtil.Deserialize<HostMessage>(body);
                PanelPositionEdit edit = message == null ? null : message.edit;
                if (message.type == "panel-position" && String.Equals(message.captureToken, CaptureToken, StringComparison.Ordinal)
                    && state.settings.panelsLocked != true && edit != null && edit.position != null)
                {
                    // Looks among the layouts that are live now, matching the screen id
                    // case-insensitively.
                    OutputLayoutState layout = LiveLayouts().Find(delegate(OutputLayoutState candidate)
                    {
                        return String.Equals(candidate.screenId, edit.screenId, StringComparison.OrdinalIgnoreCase);
                    });
                    // A zone index outside the live layout's list is ignored, not treated as an
                    // error.
                    if (layout != null && edit.zoneIndex >= 0 && edit.zoneIndex < layout.zonePositions.Count)
                    {
                        layout.zonePositions[edit.zoneIndex] = edit.position;
                        Changed(true);
                        accepted = true;
                    }
                }
            }
            catch
            {
            }
            // Always ok true; accepted alone tells the page whether the move was kept.
            return JsonUtil.Serialize(new { ok = true, accepted = accepted });
        }

        /// <summary>
        /// A go-live by hand or by key changes the outputs with the project transition; a follow-up
        /// hands in its own.
        /// </summary>
        private void GoLive(string sceneId, TransitionSettings transition = null)
        {
            // Null entries are skipped, and only the first scene with this id is used.
            SceneCue scene = state.scenes.Find(delegate(SceneCue candidate) { return candidate != null && candidate.id == sceneId; });
            if (scene == null) throw new InvalidOperationException("找不到场景。");
            state.currentSceneId = scene.id;
            // A scene with no media keeps the current program and changes only the scene and its
            // layouts.
            if (!String.IsNullOrWhiteSpace(scene.mediaId)) state.programMediaId = scene.mediaId;
            // A go-live by hand passes null, which returns LiveTransition to the project
            // transition.
            liveTransition = transition;
            followTimer.Stop();
            pendingFollow = scene.follow;
            if (scene.follow != null)
            {
                // The follow-up delay counts from this go-live.
                followTimer.Interval = scene.follow.delayMs;
                followTimer.Start();
            }
            // The playback stamp is set before Changed, so the state pushed to the outputs already
            // carries it.
            StartLivePlayback();
            Changed(true);
        }

        private void GoLiveMedia(string mediaId)
        {
            // The program must exist in the library, otherwise nothing changes and the call
            // throws.
            if (!state.library.Exists(delegate(MediaItem item) { return item != null && item.id == mediaId; }))
            {
                throw new InvalidOperationException("找不到媒体。");
            }
            followTimer.Stop();
            state.programMediaId = mediaId;
            // With no current scene, LiveLayouts falls back to the project layouts.
            state.currentSceneId = null;
            liveTransition = null;
            StartLivePlayback();
            Changed(true);
        }

        /// <summary>
        /// The follow-up fires once; a target that was deleted meanwhile is simply not reached.
        /// </summary>
        private void FollowDue()
        {
            // Stopped first, so the follow-up fires once even when GoLive throws.
            followTimer.Stop();
            try
            {
                // The follow's transition kind and length become liveTransition for this go-live
                // only.
                GoLive(pendingFollow.targetSceneId, new TransitionSettings { kind = pendingFollow.transition, durationMs = pendingFollow.transitionMs });
            }
            catch (InvalidOperationException)
            {
            }
        }

        private List<OutputLayoutState> LiveLayouts()
        {
            // Finds the scene whose id is currentSceneId; with no current scene, or an unknown
            // one, the result is null.
            SceneCue live = state.scenes.Find(delegate(SceneCue candidate) { return candidate != null && candidate.id == state.currentSceneId; });
            // A scene's own layouts count only when it has some, the same rule the output page uses.
            return live != null && live.outputLayouts != null && live.outputLayouts.Count > 0 ? live.outputLayouts : state.outputLayouts;
        }

        private IEnumerable<ZoneLayerState> LiveLayers()
        {
            // Each layout holds a list of zones, and each zone a list of layers. Null zones and
            // null layers are dropped while flattening.
            return LiveLayouts().SelectMany(layout => layout.zoneLayers).Where(zone => zone != null).SelectMany(zone => zone).Where(layer => layer != null);
        }

        private MediaItem LiveProgram()
        {
            // Null when programMediaId is null or names no item in the library.
            return state.library.Find(delegate(MediaItem item) { return item != null && item.id == state.programMediaId; });
        }

        private TransitionSettings LiveTransition()
        {
            return liveTransition ?? state.transition;
        }

        /// <summary>
        /// What goes live starts its layers, and the program its media, on one stamp, so every
        /// output and every sync group runs from the same moment; while paused they wait at their
        /// start.
        /// </summary>
        private void StartLivePlayback()
        {
            // One stamp for every item, so all layers and the program share the same start.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (ZoneLayerState layer in LiveLayers())
            {
                layer.playbackStartedAt = now;
                // A layer restarts from its own start second, while the program below restarts
                // from 0.
                layer.playbackOffsetSec = layer.startSec;
                layer.playbackPaused = outputPaused;
            }
            MediaItem program = LiveProgram();
            if (program == null) return;
            program.playbackStartedAt = now;
            program.playbackOffsetSec = 0;
            program.playbackPaused = outputPaused;
        }

        /// <summary>
        /// Pausing keeps each live playback at the position it reached; resuming starts it again
        /// from there, so every output goes on from the same frame.
        /// </summary>
        private void HoldLivePlayback(bool pause)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (ZoneLayerState layer in LiveLayers())
            {
                // Passes the layer's fields by ref, so Hold updates them in place.
                Hold(ref layer.playbackStartedAt, ref layer.playbackOffsetSec, ref layer.playbackPaused, pause, now);
            }
            MediaItem program = LiveProgram();
            if (program != null) Hold(ref program.playbackStartedAt, ref program.playbackOffsetSec, ref program.playbackPaused, pause, now);
        }

        /// <summary>
        /// Example: a layer started at 10000 ms with an offset of 2.0 s is paused at 13500, so its
        /// offset becomes 5.5 s. On resume at 20000, startedAt becomes 20000 and the offset stays
        /// 5.5. A startedAt of 0 adds nothing, and a clock that went back adds 0.
        /// </summary>
        private static void Hold(ref long startedAt, ref double offsetSec, ref bool paused, bool pause, long now)
        {
            if (paused == pause) return;
            if (pause && startedAt > 0) offsetSec += Math.Max(0, now - startedAt) / 1000.0;
            if (!pause) startedAt = now;
            paused = pause;
        }

        internal void OpenOutputs()
        {
            Screen[] screens = Screen.AllScreens;
            for (int index = 0; index < screens.Length; index += 1)
            {
                Screen screen = screens[index];
                // An empty selection means every screen is used. Ids are matched
                // case-insensitively against the device name.
                bool selected = state.selectedScreens.Count == 0 || state.selectedScreens.Exists(delegate(string id)
                {
                    return String.Equals(id, screen.DeviceName, StringComparison.OrdinalIgnoreCase);
                });
                // A screen that already has an output is skipped, so calling this again opens only
                // the missing ones.
                if (!selected || outputs.Exists(delegate(OutputForm open) { return open.ScreenId == screen.DeviceName; })) continue;
                // Sound plays from the first output only, so several screens never echo.
                OutputForm output = new OutputForm(screen, index, environment, server.BaseUrl, CaptureToken, state.settings.topMost, outputs.Count == 0);
                // Runs whether the output is closed by CloseOutputs or by itself, and keeps the
                // list and the status stamp current.
                output.FormClosed += delegate
                {
                    outputs.Remove(output);
                    Touch();
                };
                outputs.Add(output);
                output.Show();
                // Sent right after Show, so a new output starts from the current state without
                // waiting for a change.
                output.SendJson(StateMessage());
            }
            Touch();
        }

        internal void CloseOutputs()
        {
            // A copy, because each Close raises FormClosed, which removes the form from outputs
            // while the loop runs.
            foreach (OutputForm output in outputs.ToArray())
            {
                output.Close();
            }
            // Leaves the list empty whatever the handlers did.
            outputs.Clear();
            Touch();
        }

        internal void ExitApplication()
        {
            // Set before Close, so OnFormClosing lets this close through.
            exiting = true;
            CloseOutputs();
            // A failed save is ignored so the exit still happens.
            try { JsonUtil.SaveState(state); } catch { }
            Close();
        }

        /// <summary>
        /// Saves when the project changed (runtime switches such as blackout are not saved), then
        /// brings the status stamp, the outputs, the title and the music capture up to date.
        /// </summary>
        private void Changed(bool save)
        {
            if (save) JsonUtil.SaveState(state);
            Touch();
            // Serialized once and the same text sent to every output.
            string json = StateMessage();
            foreach (OutputForm output in outputs)
            {
                output.SendJson(json);
                // Applied on every change, so toggling topMost takes effect on outputs that are
                // already open.
                output.SetAlwaysOnTop(state.settings.topMost);
            }
            UpdateTitle();
            UpdateMusicCapture();
        }

        private void Touch()
        {
            // Round-trip "o" format in UTC.
            updatedAt = DateTime.UtcNow.ToString("o");
        }

        private string StateMessage()
        {
            // Carries the transition in effect, together with the runtime blackout and pause
            // switches.
            return JsonUtil.Serialize(new { type = "state", state = state, transition = LiveTransition(), blackout = blackout, paused = outputPaused });
        }

        private void UpdateTitle()
        {
            // The path is added in brackets only once the project has been opened or saved.
            Text = "天籁屏控助手 - " + state.settings.projectName + (projectPath == null ? "" : "  (" + projectPath + ")");
        }

        /// <summary>
        /// Capture runs only while a live layout has an enabled chase to music. Where it can't
        /// start (no WASAPI, as under Mono) the chase gets no beats and nothing else changes.
        /// </summary>
        private void UpdateMusicCapture()
        {
            // Looks only at the live layouts, so a chase in a scene that is not live starts no
            // capture.
            bool needed = LiveLayouts().Exists(delegate(OutputLayoutState layout)
            {
                return layout.panelChase != null && layout.panelChase.enabled && layout.panelChase.rhythm == "music";
            });
            // If Start fails, the capture stays assigned and the timer stays off. Later changes do
            // not try again until the need ends and the capture is released.
            if (needed && musicCapture == null)
            {
                musicCapture = new LoopbackAudioCapture();
                beatDetector = new PanelChaseBeatDetector();
                if (musicCapture.Start()) beatTimer.Start();
            }
            else if (!needed && musicCapture != null)
            {
                // The timer stops before the capture is disposed.
                beatTimer.Stop();
                musicCapture.Dispose();
                musicCapture = null;
                beatDetector = null;
            }
        }

        internal LoopbackAudioCapture MusicCapture
        {
            get { return musicCapture; }
        }

        /// <summary>
        /// Hands what the capture took since the last tick to the detector, and pushes the beat to
        /// every output each time the beat count grows.
        /// </summary>
        internal void PumpBeats()
        {
            // Null when there is no capture or it has nothing new; the tick then does nothing.
            AudioCaptureResult audio = musicCapture == null ? null : musicCapture.TakeNew();
            if (audio == null) return;
            // The detector counts beats. A beat is sent only when Read raised that count.
            long before = beatDetector.BeatIndex;
            beatDetector.Read(audio.Bytes, audio.SampleRate, audio.Channels, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            if (beatDetector.BeatIndex == before) return;
            // Each output gets the beat's time, its count and the interval the detector measured.
            string json = JsonUtil.Serialize(new { type = "panel-chase-beat", beatAt = beatDetector.BeatAt, beatIndex = beatDetector.BeatIndex, intervalMs = beatDetector.IntervalMs });
            foreach (OutputForm output in outputs)
            {
                output.SendJson(json);
            }
        }

        /// <summary>
        /// Copies only the fields the page shows.
        /// </summary>
        private static object DescribeUpdate(SoftwareUpdateInfo info)
        {
            return new
            {
                currentVersion = info.CurrentVersion,
                availableVersion = info.AvailableVersion,
                releaseAvailable = info.ReleaseAvailable,
                isUpdateAvailable = info.IsUpdateAvailable,
                fileName = info.InstallerFileName,
                sizeBytes = info.SizeBytes
            };
        }

        /// <summary>
        /// Downloads on a background thread; once the installer is verified and started the
        /// console exits, so the installer's wait for it ends.
        /// </summary>
        private void StartUpdate()
        {
            // A second install request while a download runs returns ok without starting anything.
            if (updateRunning) return;
            // Reuses the last check when there is one, so only an install without a prior check
            // goes online here.
            if (updateInfo == null) updateInfo = SoftwareUpdater.Check(SoftwareUpdater.ManifestUrl, Version);
            if (!updateInfo.IsUpdateAvailable) throw new InvalidOperationException("当前已是最新版本。");
            SoftwareUpdateInfo info = updateInfo;
            // Read on the UI thread and handed to the installer along with the downloaded file.
            string resumeProject = projectPath;
            updateRunning = true;
            updateError = null;
            updateProgress = null;
            // The download runs off the UI thread, so commands and polls keep being answered
            // meanwhile.
            Thread worker = new Thread(delegate()
            {
                try
                {
                    string installer = SoftwareUpdater.Download(info, Path.Combine(AppPaths.DataRoot, "Updates"), delegate(SoftwareUpdateProgress progress)
                    {
                        // Written on the worker thread; update-progress reads the latest one it
                        // finds.
                        updateProgress = progress;
                    });
                    // Launching and exiting go back to the UI thread, because ExitApplication
                    // closes forms.
                    BeginInvoke(new Action(delegate
                    {
                        try
                        {
                            SoftwareUpdater.LaunchInstaller(installer, resumeProject);
                            updateRunning = false;
                            ExitApplication();
                        }
                        catch (Exception ex)
                        {
                            // A launch failure leaves the console running and the message for
                            // update-progress to show.
                            updateError = ex.Message;
                            updateRunning = false;
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // A download failure ends here, without ever reaching the UI thread.
                    updateError = ex.Message;
                    updateRunning = false;
                }
            });
            // A background thread, so an unfinished download does not keep the process alive after
            // Exit.
            worker.IsBackground = true;
            worker.Start();
        }

        private string AskPath(FileDialog dialog)
        {
            // The dialog is disposed once the choice is read, whether it was cancelled or not.
            using (dialog)
            {
                dialog.Filter = ProjectFileManager.DialogFilter;
                dialog.DefaultExt = ProjectFileManager.Extension;
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        private string[] AskMediaFiles(string kind)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Multiselect = true;
                // WinForms filter form "label|patterns", one entry chosen by kind.
                dialog.Filter = (kind == "video" ? "视频" : "图片") + "|" + MediaFormats.Filter(kind);
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileNames : null;
            }
        }

        private RuntimeStatus BuildStatus()
        {
            RuntimeStatus status = new RuntimeStatus();
            status.version = Version;
            // The port is taken from BaseUrl, so it shows the one actually bound, not the
            // preferred one.
            status.port = new Uri(server.BaseUrl).Port;
            status.ready = ready;
            status.blackout = blackout;
            status.outputPaused = outputPaused;
            status.currentSceneId = state.currentSceneId;
            status.currentMediaId = state.programMediaId;
            status.screens = DescribeScreens();
            status.outputs = OutputIds();
            status.libraryCount = state.library.Count;
            status.sceneCount = state.scenes.Count;
            status.updatedAt = updatedAt;
            return status;
        }

        private List<string> OutputIds()
        {
            // Iterates a copy of the list, since this is also called through the status delegate
            // on server threads.
            return outputs.ToArray().Select(output => output.ScreenId).ToList();
        }

        /// <summary>
        /// A screen's id is its device name, the same id OutputForm and the layouts use.
        /// </summary>
        private static List<ScreenDescriptor> DescribeScreens()
        {
            // An output's index is its position in this array at the time it is asked.
            Screen[] screens = Screen.AllScreens;
            List<ScreenDescriptor> descriptors = new List<ScreenDescriptor>();
            for (int index = 0; index < screens.Length; index += 1)
            {
                Screen screen = screens[index];
                descriptors.Add(new ScreenDescriptor
                {
                    id = screen.DeviceName,
                    name = "屏幕 " + (index + 1) + (screen.Primary ? "（主屏）" : ""),
                    index = index,
                    x = screen.Bounds.X,
                    y = screen.Bounds.Y,
                    width = screen.Bounds.Width,
                    height = screen.Bounds.Height,
                    primary = screen.Primary,
                    workingWidth = screen.WorkingArea.Width,
                    workingHeight = screen.WorkingArea.Height
                });
            }
            return descriptors;
        }

        private void OnDisplaySettingsChanged(object sender, EventArgs args)
        {
            // BeginInvoke needs a window handle. SystemEvents raises this event on its own thread,
            // so the work is queued to the UI thread.
            if (!IsHandleCreated) return;
            BeginInvoke(new Action(delegate
            {
                Screen[] screens = Screen.AllScreens;
                foreach (OutputForm output in outputs)
                {
                    // Screens are matched by device name. An output whose screen is gone is left
                    // as it is.
                    int index = Array.FindIndex(screens, delegate(Screen screen) { return screen.DeviceName == output.ScreenId; });
                    if (index >= 0) output.UpdateTargetScreen(screens[index], index);
                }
                Touch();
            }));
        }

        private void ShowFailure(string message)
        {
            // Covers the whole window, and shows the browser URL because the server keeps running.
            Label label = new Label
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(17, 24, 33),
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft YaHei UI", 14),
                Text = "控制界面暂不可用\r\n\r\n" + message + "\r\n\r\n控制页面仍可在浏览器中打开：" + server.BaseUrl + "/index.html"
            };
            Controls.Add(label);
            label.BringToFront();
            // A view that failed is hidden: under Mono its paint stand-in validates nothing, so it
            // would be repainted without end and starve the timers.
            view.Visible = false;
        }

        /// <summary>
        /// Any close other than the user's, or one after Exit, goes through normally.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing the window only hides it: outputs keep running until Exit from the tray.
            if (!exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                tray.ShowBackgroundNoticeOnce();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A static event, so the handler is removed before the timers, the capture, the
                // server and the tray are disposed.
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
                followTimer.Dispose();
                beatTimer.Dispose();
                if (musicCapture != null) musicCapture.Dispose();
                server.Dispose();
                tray.Dispose();
                // Errors from disposing the view are ignored so base.Dispose still runs.
                try { view.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
