/*
 * Builds a system-tray icon whose context menu and double-click pass control back to
 * caller-supplied delegates for showing the window, opening or closing outputs and exiting. The
 * constructor wires everything up and shows the icon at once. The menu's Opening event re-queries
 * the two state predicates, so item enablement is fresh each time the menu appears. Balloon
 * notices go through one guarded method. Dispose hides the icon and releases the menu and any
 * extracted icon, after which every other call returns early.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ScreenConsole
{
    internal sealed class TrayController : IDisposable
    {
        private readonly NotifyIcon notifyIcon;
        private readonly ContextMenuStrip menu;
        private readonly ToolStripMenuItem openOutputsItem;
        private readonly ToolStripMenuItem closeOutputsItem;
        /// <summary>
        /// These predicates are optional; null is allowed and is handled in RefreshCommandState.
        /// </summary>
        private readonly Func<bool> canOpenOutputs;
        private readonly Func<bool> hasOpenOutputs;
        /// <summary>
        /// Kept only so Dispose can release the icon loaded from the executable; the shared system
        /// fallback icon is never stored here.
        /// </summary>
        private Icon extractedIcon;
        /// <summary>
        /// Set on the first notice, so repeated minimising shows the balloon only once per
        /// instance.
        /// </summary>
        private bool backgroundNoticeShown;
        private bool disposed;

        internal TrayController(
            Action showMainWindow,
            Action openOutputs,
            Action closeOutputs,
            Action exitApplication,
            Func<bool> canOpenOutputs,
            Func<bool> hasOpenOutputs)
        {
            // Only the four actions are required; the two predicates may be null.
            if (showMainWindow == null) throw new ArgumentNullException("showMainWindow");
            if (openOutputs == null) throw new ArgumentNullException("openOutputs");
            if (closeOutputs == null) throw new ArgumentNullException("closeOutputs");
            if (exitApplication == null) throw new ArgumentNullException("exitApplication");

            this.canOpenOutputs = canOpenOutputs;
            this.hasOpenOutputs = hasOpenOutputs;

            menu = new ContextMenuStrip();
            ToolStripMenuItem showItem = new ToolStripMenuItem("显示主界面");
            showItem.Click += delegate { showMainWindow(); };

            openOutputsItem = new ToolStripMenuItem("打开输出");
            openOutputsItem.Click += delegate { openOutputs(); };

            closeOutputsItem = new ToolStripMenuItem("关闭输出");
            closeOutputsItem.Click += delegate { closeOutputs(); };

            ToolStripMenuItem exitItem = new ToolStripMenuItem("退出天籁屏控助手");
            exitItem.Click += delegate { exitApplication(); };

            menu.Items.Add(showItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(openOutputsItem);
            menu.Items.Add(closeOutputsItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exitItem);
            // Enablement is computed when the menu opens rather than when state changes, so
            // callers never need to notify this class.
            menu.Opening += delegate { RefreshCommandState(); };

            notifyIcon = new NotifyIcon();
            notifyIcon.Text = "天籁屏控助手";
            notifyIcon.ContextMenuStrip = menu;
            notifyIcon.Icon = LoadApplicationIcon();
            notifyIcon.DoubleClick += delegate { showMainWindow(); };
            // Visible is set last, so the icon appears only after its menu and image are assigned.
            notifyIcon.Visible = true;
        }

        internal void ShowBackgroundNoticeOnce()
        {
            if (disposed || backgroundNoticeShown) return;
            backgroundNoticeShown = true;
            ShowMessage("天籁屏控助手仍在运行", "程序已缩小到系统托盘。双击托盘图标可恢复，右键可打开输出或退出。", ToolTipIcon.Info);
        }

        internal void ShowMessage(string title, string message, ToolTipIcon icon)
        {
            if (disposed) return;
            try
            {
                notifyIcon.BalloonTipTitle = title ?? "天籁屏控助手";
                notifyIcon.BalloonTipText = message ?? string.Empty;
                notifyIcon.BalloonTipIcon = icon;
                notifyIcon.ShowBalloonTip(3500);
            }
            catch
            {
                // 托盘通知不应影响主程序。
            }
        }

        private void RefreshCommandState()
        {
            if (disposed) return;
            try
            {
                // A null opening predicate leaves the item enabled, but a null closing predicate
                // disables its item. For example, with both null, open is enabled and close is
                // disabled. A predicate that throws disables its item.
                openOutputsItem.Enabled = canOpenOutputs == null || canOpenOutputs();
            }
            catch { openOutputsItem.Enabled = false; }

            try
            {
                closeOutputsItem.Enabled = hasOpenOutputs != null && hasOpenOutputs();
            }
            catch { closeOutputsItem.Enabled = false; }
        }

        private Icon LoadApplicationIcon()
        {
            try
            {
                extractedIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                // If extraction throws or returns null, the stock application icon is used
                // instead.
                if (extractedIcon != null) return extractedIcon;
            }
            catch
            {
            }
            return SystemIcons.Application;
        }

        public void Dispose()
        {
            // Repeated calls do nothing. Each release step is wrapped separately, so one failure
            // does not skip the rest.
            if (disposed) return;
            disposed = true;
            try { notifyIcon.Visible = false; } catch { }
            try { notifyIcon.Dispose(); } catch { }
            try { menu.Dispose(); } catch { }
            if (extractedIcon != null)
            {
                try { extractedIcon.Dispose(); } catch { }
                extractedIcon = null;
            }
        }
    }
}
