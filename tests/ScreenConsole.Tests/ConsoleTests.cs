/*
 * Exercises the console's local HTTP server and its controller form end to end. TestHost's static
 * constructor points the data root at a scratch folder before any test reads a state path, NewForm
 * clears the working state file before building a form, and Http sends hand-built requests over a
 * raw socket. LocalServerTests wires a server to delegates and checks routing, path escapes and
 * byte ranges. ControllerFormTests drive a form through JSON commands and messages, then read the
 * result from its State, the saved state file or its HTTP endpoints. Wait pumps the WinForms
 * message loop so timer-driven work can run, and Pending reads an output window's private queue by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;
using Xunit;

// The console keeps one working state file, so tests that touch it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScreenConsole.Tests
{
    internal static class TestHost
    {
        // Points AppPaths.DataRoot (LocalApplicationData under Mono) at a scratch folder.
        static TestHost()
        {
            // The static constructor runs before the first use of any TestHost member, so every
            // form built in this process shares this one data root.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
        }

        internal static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call yields a new folder
            // under the temp path; nothing here deletes them.
            string folder = Path.Combine(Path.GetTempPath(), "sc-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static ControllerForm NewForm()
        {
            NewFolder();
            // Deleting the shared state file lets each form start with no saved state from an
            // earlier test.
            if (File.Exists(AppPaths.StatePath)) File.Delete(AppPaths.StatePath);
            return new ControllerForm(null);
        }

        internal static string Command(ControllerForm form, string json)
        {
            return form.HandleCommand(json);
        }

        /// <summary>
        /// One raw HTTP exchange, so that paths reach the server exactly as written.
        /// </summary>
        internal static string Http(string baseUrl, string method, string path, string body = "", string headers = "")
        {
            // Only the host and port of the base URL are used; the path goes out verbatim in the
            // request line.
            Uri uri = new Uri(baseUrl);
            using (TcpClient client = new TcpClient(uri.Host, uri.Port))
            {
                byte[] content = Encoding.UTF8.GetBytes(body);
                // Content-Length counts UTF-8 bytes, not characters, and the body {"action":"x"}
                // gives 14. Each extra header must end in CRLF, and the final CRLF closes the
                // header block.
                string head = method + " " + path + " HTTP/1.1\r\nHost: x\r\nContent-Length: " + content.Length + "\r\n" + headers + "\r\n";
                NetworkStream stream = client.GetStream();
                stream.Write(Encoding.ASCII.GetBytes(head), 0, head.Length);
                stream.Write(content, 0, content.Length);
                // ReadToEnd returns only once the server closes the connection, and the text
                // includes the status line and headers, so callers match on raw strings such as
                // "HTTP/1.1 404".
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }
    }

    public class LocalServerTests
    {
        [Fact]
        public void RoutesPagesApiAndMediaWithRanges()
        {
            string web = TestHost.NewFolder();
            File.WriteAllText(Path.Combine(web, "index.html"), "<h1>control</h1>");
            // secret.txt sits in the temp folder one level above the web root, so it is served
            // only if a ".." path escapes the root.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(web), "secret.txt"), "secret");
            string video = Path.Combine(TestHost.NewFolder(), "clip.mp4");
            File.WriteAllText(video, "0123456789abcdefghij");
            ProjectState state = new ProjectState();
            state.library.Add(new MediaItem { id = "m1", kind = "video", path = video });
            List<string> seen = new List<string>();
            // The command and message delegates log every body they receive in seen, so the last
            // assertion checks both the exact bodies and their order.
            using (LocalServer server = new LocalServer(web, AppPaths.FindAvailablePort(0),
                delegate { return new { ok = true }; },
                delegate { return state; },
                delegate(string body) { seen.Add("command " + body); return "{\"ok\":true,\"from\":\"command\"}"; },
                delegate { return new { type = "host-init" }; },
                delegate(string body) { seen.Add("message " + body); return "{\"ok\":true,\"accepted\":false}"; }))
            {
                server.Start();
                Assert.Contains("\"ok\":true", TestHost.Http(server.BaseUrl, "GET", "/health"));
                Assert.Contains("<h1>control</h1>", TestHost.Http(server.BaseUrl, "GET", "/"));
                Assert.Contains("text/html", TestHost.Http(server.BaseUrl, "GET", "/index.html"));
                // A literal ".." and its percent-encoded form must both end in 404 rather than
                // reaching the file above the root.
                Assert.StartsWith("HTTP/1.1 404", TestHost.Http(server.BaseUrl, "GET", "/../secret.txt"));
                Assert.StartsWith("HTTP/1.1 404", TestHost.Http(server.BaseUrl, "GET", "/%2e%2e/secret.txt"));
                Assert.StartsWith("HTTP/1.1 404", TestHost.Http(server.BaseUrl, "GET", "/media/missing"));
                Assert.Contains("\"type\":\"host-init\"", TestHost.Http(server.BaseUrl, "GET", "/api/host-init"));

                // The clip is 20 bytes. Because bytes=10-14 is inclusive, it returns offsets 10 to
                // 14, which are "abcde", and the Content-Range total is 20.
                string part = TestHost.Http(server.BaseUrl, "GET", "/media/m1", "", "Range: bytes=10-14\r\n");
                Assert.StartsWith("HTTP/1.1 206", part);
                Assert.Contains("Content-Range: bytes 10-14/20", part);
                Assert.Contains("video/mp4", part);
                Assert.EndsWith("\r\n\r\nabcde", part);
                // The suffix range -5 means the last five bytes, offsets 15 to 19, which are
                // "fghij".
                Assert.EndsWith("\r\n\r\nfghij", TestHost.Http(server.BaseUrl, "GET", "/media/m1", "", "Range: bytes=-5\r\n"));
                // A start of 20 equals the file length, so no byte satisfies the range and the
                // server answers 416.
                Assert.StartsWith("HTTP/1.1 416", TestHost.Http(server.BaseUrl, "GET", "/media/m1", "", "Range: bytes=20-\r\n"));

                Assert.Contains("\"from\":\"command\"", TestHost.Http(server.BaseUrl, "POST", "/api/command", "{\"action\":\"x\"}"));
                Assert.Contains("\"accepted\":false", TestHost.Http(server.BaseUrl, "POST", "/api/message", "{\"type\":\"y\"}"));
                Assert.Equal(new[] { "command {\"action\":\"x\"}", "message {\"type\":\"y\"}" }, seen);
            }
        }
    }

    public class ControllerFormTests
    {
        [Fact]
        public void UpdateStateIsNormalizedSavedAndCounted()
        {
            using (ControllerForm form = TestHost.NewForm())
            {
                // A single-space project name and a brightness of 900 are both sent, so the result
                // shows how the form normalizes each one.
                string answer = TestHost.Command(form, "{\"action\":\"update-state\",\"state\":{\"settings\":{\"projectName\":\" \"},"
                    + "\"library\":[{\"id\":\"c1\",\"kind\":\"color\",\"brightness\":900}]}}");
                Assert.Contains("\"ok\":true", answer);
                // Reading the file rather than form.State shows the command also saved the state
                // to AppPaths.StatePath.
                ProjectState saved = JsonUtil.Deserialize<ProjectState>(File.ReadAllText(AppPaths.StatePath));
                // A brightness of 900 is stored as 200.
                Assert.Equal(200, saved.library[0].brightness);
                // A whitespace-only name is replaced by the fixed fallback name, the same one
                // new-project sets.
                Assert.Equal("未命名工程", saved.settings.projectName);
                Assert.Contains("\"libraryCount\":1", TestHost.Http(form.BaseUrl, "GET", "/api/status"));
                // An update-state with no state object gets an error message back, not a reset
                // state.
                Assert.Contains("缺少工程状态", TestHost.Command(form, "{\"action\":\"update-state\"}"));
                // An unknown action is answered with ok false.
                Assert.Contains("\"ok\":false", TestHost.Command(form, "{\"action\":\"no-such\"}"));
            }
        }

        [Fact]
        public void ProjectsSaveOpenAndListRecent()
        {
            string folder = TestHost.NewFolder();
            string path = Path.Combine(folder, "show.scproj");
            using (ControllerForm form = TestHost.NewForm())
            {
                TestHost.Command(form, "{\"action\":\"update-state\",\"state\":{\"settings\":{\"projectName\":\"晚会\"}}}");
                // The path is JSON-serialized so that backslashes and quotes in it survive inside
                // the command string.
                Assert.Contains("show.scproj", TestHost.Command(form, "{\"action\":\"save-project-as\",\"path\":" + JsonUtil.Serialize(path) + "}"));
                TestHost.Command(form, "{\"action\":\"new-project\"}");
                Assert.Equal("未命名工程", form.State.settings.projectName);
                TestHost.Command(form, "{\"action\":\"open-project\",\"path\":" + JsonUtil.Serialize(path) + "}");
                Assert.Equal("晚会", form.State.settings.projectName);
                // The window title also carries the opened project's name.
                Assert.Contains("晚会", form.Text);
                // The recent list names each entry by its file name without the extension, so
                // show.scproj appears as "show".
                Assert.Contains("\"name\":\"show\"", TestHost.Command(form, "{\"action\":\"recent-projects\"}"));
                // A path that does not end in .scproj, here x.txt, is refused with an error
                // message.
                Assert.Contains("只支持 .scproj", TestHost.Command(form, "{\"action\":\"open-project\",\"path\":\"x.txt\"}"));
            }
            // A second launch hands its project to the running window.
            using (ControllerForm form = TestHost.NewForm())
            {
                form.OpenProjectFromExternalRequest(path);
                Assert.Equal("晚会", form.State.settings.projectName);
                // The externally opened path ends up first in the recent-projects list, even
                // though this form started from a cleared state file.
                Assert.Equal(path, ProjectFileManager.GetRecentProjects()[0].path);
            }
        }

        [Fact]
        public void ImportAddsGoodFilesAndReportsBadOnes()
        {
            string folder = TestHost.NewFolder();
            string image = Path.Combine(folder, "logo.png");
            string odd = Path.Combine(folder, "notes.xyz");
            File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
            File.WriteAllText(odd, "?");
            // A TIFF that GDI+ cannot decode goes on to FFmpeg, which this machine does not have.
            string tiff = Path.Combine(folder, "scan.tif");
            File.WriteAllBytes(tiff, new byte[] { 0x49, 0x49, 0x2A, 0, 8, 0, 0, 0, 1, 2, 3, 4 });
            using (ControllerForm form = TestHost.NewForm())
            {
                // The files go in the order odd, image, tiff. Serializing the result lets the
                // assertions search each file's entry and error text.
                string answer = JsonUtil.Serialize(form.ImportMedia(new[] { odd, image, tiff }));
                // Assert.Single shows the two failed files added nothing. logo.png holds only
                // three bytes yet is still imported as an image.
                MediaItem item = Assert.Single(form.State.library);
                Assert.Equal("image", item.kind);
                Assert.Equal("/media/" + item.id, item.url);
                Assert.Contains("notes.xyz", answer);
                Assert.Contains("不支持的文件格式", answer);
                Assert.Contains("scan.tif\",\"error\":\"此格式需要带 libx264 的 FFmpeg", answer);
                // The item's url is served by the form's own server, so the import also registered
                // the file for /media.
                Assert.StartsWith("HTTP/1.1 200", TestHost.Http(form.BaseUrl, "GET", item.url));
            }
        }

        [Fact]
        public void GoLiveFollowsUpAndLiveSwitchesShowInStatus()
        {
            using (ControllerForm form = TestHost.NewForm())
            {
                // Scene s1 shows a and follows on to s2 after 150 ms with a 300 ms cut, while the
                // project transition is a 1200 ms fade.
                string project = "{\"library\":[{\"id\":\"a\",\"kind\":\"color\"},{\"id\":\"b\",\"kind\":\"text\"}],\"transition\":{\"kind\":\"fade\",\"durationMs\":1200},"
                    + "\"scenes\":[{\"id\":\"s1\",\"mediaId\":\"a\",\"follow\":{\"targetSceneId\":\"s2\",\"delayMs\":150,\"transition\":\"cut\",\"transitionMs\":300}},{\"id\":\"s2\",\"mediaId\":\"b\"}]";
                // The project text leaves its closing brace off; the closing braces here finish
                // it, and the edit below appends currentSceneId and programMediaId before closing
                // it.
                TestHost.Command(form, "{\"action\":\"update-state\",\"state\":" + project + "}}");
                TestHost.Command(form, "{\"action\":\"go-live\",\"sceneId\":\"s1\"}");
                // go-live sets the program media to the scene's media at once. The follow-up to s2
                // happens later, on the form's timer.
                Assert.Equal("a", form.State.programMediaId);
                // A follow-up runs only while the message loop is pumped, so Wait gives it up to 5
                // s to reach s2.
                Wait(5000, () => form.State.currentSceneId == "s2");
                Assert.Equal("s2", form.State.currentSceneId);
                Assert.Equal("b", form.State.programMediaId);
                // The follow-up changes the outputs with its own transition, a go-live by hand with the project's.
                Assert.Equal("cut 300", LiveTransition(form));
                // An edit sent from a page that still shows s1 live does not take s1 live again.
                TestHost.Command(form, "{\"action\":\"update-state\",\"state\":" + project + ",\"currentSceneId\":\"s1\",\"programMediaId\":\"a\"}}");
                // The stale currentSceneId and programMediaId in the edit are ignored, so s2 stays
                // live.
                Assert.Equal("s2", form.State.currentSceneId);
                Assert.Equal("b", form.State.programMediaId);
                // Opening a project stops the follow-up of the one before.
                string path = Path.Combine(TestHost.NewFolder(), "follow.scproj");
                // Taking s1 live by hand again schedules the 150 ms follow-up to s2 once more.
                TestHost.Command(form, "{\"action\":\"go-live\",\"sceneId\":\"s1\"}");
                Assert.Equal("fade 1200", LiveTransition(form));
                TestHost.Command(form, "{\"action\":\"save-project-as\",\"path\":" + JsonUtil.Serialize(path) + "}");
                TestHost.Command(form, "{\"action\":\"open-project\",\"path\":" + JsonUtil.Serialize(path) + "}");
                // The condition is always false, so this pumps for the full 400 ms, well past the
                // 150 ms delay. If the follow-up had survived the open, s2 would now be live.
                Wait(400, () => false);
                Assert.Equal("s1", form.State.currentSceneId);
                // An unknown scene id is answered with an error message and changes nothing.
                Assert.Contains("找不到场景", TestHost.Command(form, "{\"action\":\"go-live\",\"sceneId\":\"nope\"}"));

                TestHost.Command(form, "{\"action\":\"blackout\",\"value\":true}");
                TestHost.Command(form, "{\"action\":\"pause-outputs\",\"value\":true}");
                // The status endpoint reports both output flags together with the scene still
                // live.
                string status = TestHost.Http(form.BaseUrl, "GET", "/api/status");
                Assert.Contains("\"blackout\":true", status);
                Assert.Contains("\"outputPaused\":true", status);
                Assert.Contains("\"currentSceneId\":\"s1\"", status);
            }
        }

        [Fact]
        public void LivePlaybackStartsOnOneStampAndHoldsWhilePaused()
        {
            using (ControllerForm form = TestHost.NewForm())
            {
                // Both zones show video v, and layer l1 also starts 2 s into it.
                TestHost.Command(form, "{\"action\":\"update-state\",\"state\":{\"library\":[{\"id\":\"v\",\"kind\":\"video\"}],"
                    + "\"outputLayouts\":[{\"screenId\":\"S1\",\"template\":\"columns-2\",\"zoneLayers\":[[{\"id\":\"l1\",\"mediaId\":\"v\",\"startSec\":2}],[{\"id\":\"l2\",\"mediaId\":\"v\"}]]}]}}");
                TestHost.Command(form, "{\"action\":\"go-live\",\"mediaId\":\"v\"}");
                // These references are taken once, and the later assertions see changes through
                // them, so the pause and resume commands update these objects in place.
                ZoneLayerState first = form.State.outputLayouts[0].zoneLayers[0][0], second = form.State.outputLayouts[0].zoneLayers[1][0];
                MediaItem program = form.State.library[0];
                // Both layers and the program item share one start stamp, so every output begins
                // playback at the same moment.
                Assert.True(first.playbackStartedAt > 0);
                Assert.Equal(first.playbackStartedAt, second.playbackStartedAt);
                Assert.Equal(first.playbackStartedAt, program.playbackStartedAt);
                // The offset starts at the layer's startSec, here 2.
                Assert.Equal(2, first.playbackOffsetSec);
                Thread.Sleep(300);
                TestHost.Command(form, "{\"action\":\"pause-outputs\",\"value\":true}");
                Assert.True(second.playbackPaused);
                // After about 300 ms, pausing fixes the offset at the elapsed time. The lower
                // bound 0.25 allows for timer slack.
                Assert.InRange(second.playbackOffsetSec, 0.25, 2);
                // l1's held offset stays its 2 s start plus the same elapsed time as l2, within a
                // millisecond.
                Assert.InRange(first.playbackOffsetSec - second.playbackOffsetSec, 1.999, 2.001);
                double held = program.playbackOffsetSec;
                long started = program.playbackStartedAt;
                TestHost.Command(form, "{\"action\":\"pause-outputs\",\"value\":false}");
                Assert.False(program.playbackPaused);
                Assert.Equal(held, program.playbackOffsetSec);
                // Resuming keeps the held offset and takes a new, later start stamp, so playback
                // continues from where it stopped instead of jumping by the paused time.
                Assert.True(program.playbackStartedAt > started);
            }
        }

        [Fact]
        public void PanelPositionNeedsTokenAndUnlockedPanels()
        {
            using (ControllerForm form = TestHost.NewForm())
            {
                // A live scene whose own layouts are empty leaves the project's live, as on the output page.
                TestHost.Command(form, "{\"action\":\"update-state\",\"state\":{\"outputLayouts\":[{\"screenId\":\"S1\",\"template\":\"columns-2\"}],"
                    + "\"scenes\":[{\"id\":\"s1\",\"outputLayouts\":[]}]}}");
                TestHost.Command(form, "{\"action\":\"go-live\",\"sceneId\":\"s1\"}");
                // Each call sends a panel-position message with the given token that moves zone 1
                // to (12, -3).
                Func<string, string> move = delegate(string token)
                {
                    return form.HandleMessage("{\"type\":\"panel-position\",\"captureToken\":\"" + token
                        + "\",\"edit\":{\"screenId\":\"s1\",\"zoneIndex\":1,\"position\":{\"x\":12,\"y\":-3}}}");
                };
                // A token other than form.CaptureToken is refused.
                Assert.Contains("\"accepted\":false", move("wrong"));
                Assert.Contains("\"accepted\":true", move(form.CaptureToken));
                Assert.Equal(12, form.State.outputLayouts[0].zonePositions[1].x);
                // LoadState reads the saved file, so an accepted edit is also persisted, not just
                // held in memory.
                Assert.Equal(12, JsonUtil.LoadState().outputLayouts[0].zonePositions[1].x);
                // The lock is set directly on State without a command, and it makes even the
                // correct token fail.
                form.State.settings.panelsLocked = true;
                Assert.Contains("\"accepted\":false", move(form.CaptureToken));
            }
        }

        [Fact]
        public void MusicChaseBeatsReachTheOutputs()
        {
            using (ControllerForm form = TestHost.NewForm())
            {
                TestHost.Command(form, "{\"action\":\"update-state\",\"state\":{\"outputLayouts\":[{\"screenId\":\"S1\",\"template\":\"columns-2\","
                    + "\"panelChase\":{\"enabled\":true,\"rhythm\":\"music\"}}]}}");
                // Enabling a music-rhythm chase is enough to create MusicCapture.
                Assert.NotNull(form.MusicCapture);
                // Opening the outputs creates the OutputForm windows whose pending queues Pending
                // reads.
                TestHost.Command(form, "{\"action\":\"open-outputs\"}");
                // Three seconds of 48 kHz stereo: silence with a 60 Hz kick of 50 ms every 500 ms.
                const int rate = 48000;
                // Each frame holds 2 channels of 16 bits, or 4 bytes, so 3 s at 48000 frames per
                // second is 576000 bytes.
                byte[] pcm = new byte[rate * 3 * 4];
                for (int frame = 0; frame < rate * 3; frame += 1)
                {
                    // The 500 ms period is 24000 frames. The first 2400 frames of each period, 50
                    // ms, carry a 60 Hz sine of amplitude 20000, and the rest are zero.
                    short sample = frame % (rate / 2) < rate / 20 ? (short)(Math.Sin(2 * Math.PI * 60 * frame / rate) * 20000) : (short)0;
                    for (int channel = 0; channel < 2; channel += 1)
                    {
                        // Each 16-bit sample is written little-endian, low byte first, with the
                        // same value in both channels.
                        pcm[frame * 4 + channel * 2] = (byte)sample;
                        pcm[frame * 4 + channel * 2 + 1] = (byte)(sample >> 8);
                    }
                }
                // One second of zeros, 192000 bytes, goes in first, and the next assertion shows
                // silence posts no beat.
                form.MusicCapture.Append(new byte[rate * 4], rate * 4, new WaveFormat(rate, 16, 2));
                form.PumpBeats();
                Assert.Empty(Pending(form));
                form.MusicCapture.Append(pcm, pcm.Length, new WaveFormat(rate, 16, 2));
                form.PumpBeats();
                // After the kicks, exactly one chase-beat message is waiting for the first output.
                string beat = Assert.Single(Pending(form));
                Dictionary<string, object> pushed = JsonUtil.Deserialize<Dictionary<string, object>>(beat);
                Assert.True(Convert.ToInt64(pushed["beatIndex"]) >= 3);
                // The interval must lie within 20 ms of the 500 ms kick spacing.
                Assert.InRange(Convert.ToInt32(pushed["intervalMs"]), 480, 520);
                form.CloseOutputs();
            }
        }

        // Runs the form's timers for up to ms, or until done.
        private static void Wait(int ms, Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < ms)
            {
                // DoEvents delivers pending window messages, WinForms timer ticks among them, on
                // this thread. Sleeping alone would never let the form's timers fire.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        // The transition the outputs are told to use for what went live last.
        private static string LiveTransition(ControllerForm form)
        {
            string init = TestHost.Http(form.BaseUrl, "GET", "/api/host-init");
            // The response is raw, so the JSON body starts 4 characters after the first blank line
            // (CRLF CRLF).
            Dictionary<string, object> body = JsonUtil.Deserialize<Dictionary<string, object>>(init.Substring(init.IndexOf("\r\n\r\n") + 4));
            Dictionary<string, object> transition = (Dictionary<string, object>)body["transition"];
            // It yields, for example, "cut 300" or "fade 1200".
            return transition["kind"] + " " + transition["durationMs"];
        }

        // What the first output still holds to post once its page is ready, less the state pushes.
        private static List<string> Pending(ControllerForm form)
        {
            // Reflection reads the form's private outputs list and the first window's private
            // pending queue, so a rename of either field breaks this helper.
            object outputs = typeof(ControllerForm).GetField("outputs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            OutputForm output = ((List<OutputForm>)outputs)[0];
            Queue<string> pending = (Queue<string>)typeof(OutputForm).GetField("pending", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(output);
            // Only messages containing "panel-chase-beat" are kept, so state pushes queued beside
            // them do not count.
            return pending.Where(json => json.Contains("panel-chase-beat")).ToList();
        }
    }
}
