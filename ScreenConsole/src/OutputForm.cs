/*
 * Opens one borderless window, kept off the taskbar and sized to a given monitor, with a WebView2
 * that loads the output page for that monitor. Browser setup waits until the window is first
 * shown. After that, messages from the page drive its state: "output-ready" marks the page ready
 * and flushes queued messages, "close-output" closes the window, and "output-diagnostics" stores a
 * snapshot. SendJson, SetAlwaysOnTop, UpdateTargetScreen and ShowFailure may be called from any
 * thread, because each re-posts itself to the UI thread with BeginInvoke. Messages sent before the
 * page is ready wait in a queue capped at 50.
 */
namespace ScreenConsole {
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class OutputForm : Form {
    private Screen targetScreen;
    private readonly CoreWebView2Environment environment;
    private readonly string outputUrl;
    /// <summary>
    /// Touched only on the UI thread, because SendJson marshals first and FlushPending runs from a
    /// WebView2 event.
    /// </summary>
    private readonly Queue<string> pending = new Queue<string>();
    /// <summary>
    /// Guards the snapshot and its time, since GetDiagnosticsSnapshot is not marshalled and may run
    /// on another thread.
    /// </summary>
    private readonly object diagnosticsLock = new object();
    private readonly WebView2 view;
    private bool ready;
    /// <summary>
    /// Set at the start of Dispose so calls arriving during teardown return early.
    /// </summary>
    private bool disposed;
    private object diagnosticsSnapshot;
    private string diagnosticsReceivedAt = "";

    internal OutputForm(Screen screen, int screenIndex, CoreWebView2Environment environment, string baseUrl, string captureToken, bool topMost, bool audioEnabled) {
        targetScreen = screen;
        this.environment = environment;
        // Device name and token are escaped so characters such as backslashes survive in the
        // query. This exact string is the only address navigation and incoming messages are
        // accepted from.
        outputUrl = baseUrl + "/output.html?screen=" + Uri.EscapeDataString(screen.DeviceName) + "&audio=" + (audioEnabled ? "1" : "0") + "&captureToken=" + Uri.EscapeDataString(captureToken);
        ScreenId = screen.DeviceName;
        ScreenIndex = screenIndex;
        Text = "天籁屏控助手 - 输出 " + (screenIndex + 1);
        BackColor = Color.Black;
        ForeColor = Color.White;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = targetScreen.Bounds;
        TopMost = topMost;
        ShowInTaskbar = false;
        KeyPreview = true;
        MinimumSize = new Size(320, 180);
        view = new WebView2 {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Color.Black
        };
        Controls.Add(view);
        Shown += (sender, args) => {
            // Bounds are applied again when shown so the window covers the monitor's current area.
            Bounds = targetScreen.Bounds;
            BeginInitialize();
        };
        KeyDown += OnKeyDown;
    }

    internal string ScreenId { get; private set; }

    internal int ScreenIndex { get; private set; }

    internal bool IsReady {
        get { return ready; }
    }

    /// <summary>
    /// Async void has no awaiting caller, so every failure here must be caught and shown in the
    /// window.
    /// </summary>
    private async void BeginInitialize() {
        try {
            await view.EnsureCoreWebView2Async(environment);
            var settings = view.CoreWebView2.Settings;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            // Pop-up windows are suppressed by marking each request handled.
            view.CoreWebView2.NewWindowRequested += (sender, args) => args.Handled = true;
            view.CoreWebView2.NavigationStarting += (sender, args) => {
                // Any navigation to an address other than outputUrl is cancelled; the initial
                // Navigate passes because it uses the same string.
                if (!string.Equals(args.Uri, outputUrl, StringComparison.OrdinalIgnoreCase)) args.Cancel = true;
            };
            view.CoreWebView2.ProcessFailed += (sender, args) => ShowFailure("输出渲染进程异常，请按 Esc 关闭后重新打开输出。");
            view.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            view.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            view.CoreWebView2.Navigate(outputUrl);
        } catch (Exception failure) {
            ShowFailure(failure.Message);
        }
    }

    private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args) {
        if (!args.IsSuccess) ShowFailure("输出页面加载失败：" + args.WebErrorStatus);
    }

    private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
        // Messages from any other page are ignored.
        if (!string.Equals(args.Source, outputUrl, StringComparison.OrdinalIgnoreCase)) return;
        Dictionary<string, object> message;
        try { message = JsonUtil.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson); }
        catch { return; }
        object action;
        if (!message.TryGetValue("action", out action)) return;
        var name = Convert.ToString(action);
        if (string.Equals(name, "output-ready", StringComparison.Ordinal)) {
            ready = true;
            FlushPending();
        } else if (string.Equals(name, "close-output", StringComparison.Ordinal)) {
            Close();
        } else if (string.Equals(name, "output-diagnostics", StringComparison.Ordinal)) {
            object payload;
            // A message without "snapshot" clears the stored one to null.
            if (!message.TryGetValue("snapshot", out payload)) payload = null;
            lock (diagnosticsLock) {
                diagnosticsSnapshot = payload;
                // Round-trip "o" format, local time with offset.
                diagnosticsReceivedAt = DateTime.Now.ToString("o");
            }
        }
    }

    internal object GetDiagnosticsSnapshot() {
        lock (diagnosticsLock) {
            // Built under the lock so the snapshot and its receipt time always belong together.
            return new { screenId = ScreenId, screenIndex = ScreenIndex, ready = ready, receivedAt = diagnosticsReceivedAt, snapshot = diagnosticsSnapshot };
        }
    }

    internal void SendJson(string json) {
        if (disposed || IsDisposed) return;
        if (InvokeRequired) {
            // Re-posted to the UI thread and delivered later, in call order.
            BeginInvoke(new Action<string>(SendJson), json);
            return;
        }
        if (!ready || view.CoreWebView2 == null) {
            pending.Enqueue(json);
            while (pending.Count > 50) pending.Dequeue();
            return;
        }
        // Anything left queued by an earlier failed post goes first, so no message is lost or
        // overtaken; a failed post keeps its message queued under the same cap.
        try { FlushPending(); view.CoreWebView2.PostWebMessageAsJson(json); }
        catch {
            pending.Enqueue(json);
            while (pending.Count > 50) pending.Dequeue();
        }
    }

    internal void SetAlwaysOnTop(bool value) {
        if (InvokeRequired) {
            BeginInvoke(new Action<bool>(SetAlwaysOnTop), value);
            return;
        }
        TopMost = value;
    }

    internal void UpdateTargetScreen(Screen screen, int screenIndex) {
        // A null screen or a disposed form leaves the window where it is.
        if (screen == null || disposed || IsDisposed) return;
        if (InvokeRequired) {
            BeginInvoke(new Action<Screen, int>(UpdateTargetScreen), screen, screenIndex);
            return;
        }
        targetScreen = screen;
        ScreenIndex = screenIndex;
        Text = "天籁屏控助手 - 输出 " + (screenIndex + 1);
        Bounds = screen.Bounds;
    }

    private void FlushPending() {
        while (ready && view.CoreWebView2 != null && pending.Count > 0) {
            view.CoreWebView2.PostWebMessageAsJson(pending.Peek());
            pending.Dequeue();
        }
    }

    private void ShowFailure(string message) {
        if (disposed || IsDisposed) return;
        if (InvokeRequired) {
            BeginInvoke(new Action<string>(ShowFailure), message);
            return;
        }
        // Clearing ready makes later SendJson calls queue instead of posting to a failed page.
        ready = false;
        var label = new Label {
            Dock = DockStyle.Fill,
            BackColor = Color.Black,
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Microsoft YaHei UI", 16),
            Text = "输出窗口暂不可用\r\n\r\n" + message + "\r\n\r\n按 Esc 关闭"
        };
        Controls.Add(label);
        // The label covers the browser view; each failure adds another label on top.
        label.BringToFront();
        // The failed view is hidden: under Mono its paint stand-in validates nothing, so it would be
        // repainted without end and starve every timer of the console.
        view.Visible = false;
    }

    private void OnKeyDown(object sender, KeyEventArgs args) {
        if (args.KeyCode == Keys.Escape) {
            Close();
            args.Handled = true;
        }
    }

    protected override void Dispose(bool disposing) {
        disposed = true;
        if (disposing) {
            // A failure while disposing the view is swallowed so base disposal still runs.
            try { view.Dispose(); } catch {}
        }
        base.Dispose(disposing);
    }
}
}
