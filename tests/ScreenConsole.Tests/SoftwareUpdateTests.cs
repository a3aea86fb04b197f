/*
 * Tests SoftwareUpdater against a loopback HTTP server. Check reads a JSON manifest, compares its
 * dotted version with the current one and resolves the download URL against the manifest address.
 * Download streams the file into a directory, checks its SHA-256, reports progress and keeps only
 * the file name. The nested Server can pause between chunks so that progress is seen chunk by
 * chunk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace ScreenConsole.Tests
{
    public class SoftwareUpdateTests
    {
        [Theory]
        [InlineData("26.12.10.1", true)]
        [InlineData("26.12.6.3", false)]
        [InlineData("26.12.6", false)]
        [InlineData("26.12.6.3.1", true)]
        [InlineData(null, false)]
        public void Check_ReadsManifestAndComparesDottedVersions(string version, bool newer)
        {
            string manifest = new JavaScriptSerializer().Serialize(new { version = version, url = "setup.exe" });
            using (Server server = new Server(path => new[] { Encoding.UTF8.GetBytes(manifest) }, null))
            {
                SoftwareUpdateInfo info = SoftwareUpdater.Check(server.Url + "rel/manifest.json", "26.12.06.03");
                Assert.Equal(version != null, info.ReleaseAvailable);
                Assert.Equal(newer, info.IsUpdateAvailable);
                // The manifest's relative url resolves against the manifest address, replacing
                // manifest.json inside rel/, even when no version is given.
                Assert.Equal(server.Url + "rel/setup.exe", info.DownloadUri.ToString());
            }
        }

        [Fact]
        public void Check_WithoutAddress_SaysNoneIsSet()
        {
            Assert.Equal("未设置更新地址。", Assert.Throws<InvalidOperationException>(() => SoftwareUpdater.Check(" ", "1")).Message);
        }

        [Fact]
        public void Download_HashMismatch_FailsAndLeavesNoFile()
        {
            string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            using (Server server = new Server(path => new[] { Encoding.ASCII.GetBytes("abc") }, null))
            {
                SoftwareUpdateInfo info = new SoftwareUpdateInfo("1", "2", true, true, "setup.exe", new Uri(server.Url + "setup.exe"), 3L, new string('0', 64));
                // The 3-byte body does not match the expected hash, so Download throws rather than
                // keep the file.
                Assert.Throws<InvalidDataException>(() => SoftwareUpdater.Download(info, directory, null));
                Assert.False(File.Exists(Path.Combine(directory, "setup.exe")));
            }
            // Directory.Delete throws on a missing directory, so the test also relies on Download
            // having created it before the check failed.
            Directory.Delete(directory, true);
        }

        [Fact]
        public void Download_ReportsProgressAsBytesArrive_AndKeepsOnlyTheFileName()
        {
            // Four 25-byte chunks, each filled with its index, make a 100-byte body whose
            // lowercase hex SHA-256 is the expected hash.
            byte[][] chunks = Enumerable.Range(0, 4).Select(i => Enumerable.Repeat((byte)i, 25).ToArray()).ToArray();
            string sha = BitConverter.ToString(SHA256.Create().ComputeHash(chunks.SelectMany(c => c).ToArray())).Replace("-", "").ToLowerInvariant();
            string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            List<double> percentages = new List<double>();
            AutoResetEvent reported = new AutoResetEvent(false);
            // Each later chunk waits until the client has reported the bytes it already has.
            using (Server server = new Server(path => chunks, () => reported.WaitOne(5000)))
            {
                // The ../ prefix must be dropped so the file lands directly in the target
                // directory.
                SoftwareUpdateInfo info = new SoftwareUpdateInfo("1", "2", true, true, "../setup.exe", new Uri(server.Url + "setup.exe"), 100L, sha);
                string saved = SoftwareUpdater.Download(info, directory, p => { percentages.Add(p.Percentage); reported.Set(); });
                Assert.Equal(Path.Combine(directory, "setup.exe"), saved);
                Assert.Equal(100L, new FileInfo(saved).Length);
            }
            // The first report comes before the second chunk is sent, so it covers at most 25 of
            // the 100 bytes.
            Assert.True(percentages[0] <= 25d);
            Assert.Equal(percentages.OrderBy(p => p), percentages);
            Assert.Equal(100d, percentages.Last());
            Directory.Delete(directory, true);
        }

        // Answers each request on a free loopback port with respond(path), calling `between` between chunks.
        private sealed class Server : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            internal readonly string Url;

            internal Server(Func<string, byte[][]> respond, Action between)
            {
                // A TcpListener bound to port 0 gets a free port from the system; it is released
                // so that HttpListener can take the same port.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // GetContext throws once Dispose closes the listener, which ends this
                            // loop through the catch below.
                            HttpListenerContext context = listener.GetContext();
                            byte[][] body = respond(context.Request.Url.AbsolutePath);
                            // The total length is set before the first write, so the client knows
                            // the size while chunks are still arriving.
                            context.Response.ContentLength64 = body.Sum(c => c.Length);
                            for (int i = 0; i < body.Length; i++)
                            {
                                if (i > 0 && between != null) between();
                                context.Response.OutputStream.Write(body[i], 0, body[i].Length);
                                // Flushing each chunk sends it at once, so the client sees partial
                                // data before between blocks.
                                context.Response.OutputStream.Flush();
                            }
                            context.Response.Close();
                        }
                    }
                    catch (Exception) { } // closed
                }) { IsBackground = true }.Start();
            }

            public void Dispose() { listener.Close(); }
        }
    }
}
