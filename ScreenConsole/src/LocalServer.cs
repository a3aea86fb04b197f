/*
 * Serves the web pages, the media files and the host's JSON API on the loopback address. A plain
 * TcpListener is used rather than HttpListener so that Windows needs no URL reservation. Each
 * connection carries one request and is closed after the answer. The callbacks are the host's: the
 * server itself holds no project state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ScreenConsole
{
    internal sealed class LocalServer : IDisposable
    {
        /// <summary>
        /// Looked up by the extension of a web-root file, ignoring case; any other extension is
        /// sent as application/octet-stream. Media files take their type from MediaFormats instead.
        /// </summary>
        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" },
            { ".css", "text/css; charset=utf-8" },
            { ".js", "text/javascript; charset=utf-8" },
            { ".json", "application/json; charset=utf-8" },
            { ".svg", "image/svg+xml" },
            { ".png", "image/png" },
            { ".ico", "image/x-icon" }
        };

        private readonly string webRoot;
        private readonly int port;
        /// <summary>
        /// The host's callbacks run on thread-pool threads, one per request, so two requests can
        /// call them at the same time.
        /// </summary>
        private readonly Func<object> status;
        private readonly Func<ProjectState> state;
        /// <summary>
        /// command and message receive the raw request body and return a JSON string that is
        /// written unchanged. status, state and hostInit return objects that Route serializes.
        /// </summary>
        private readonly Func<string, string> command;
        private readonly Func<object> hostInit;
        private readonly Func<string, string> message;
        private TcpListener listener;
        /// <summary>
        /// Volatile so that AcceptLoop, on its own thread, sees the flag that Dispose sets.
        /// </summary>
        private volatile bool stopped;

        internal LocalServer(string webRoot, int port, Func<object> status, Func<ProjectState> state, Func<string, string> command, Func<object> hostInit, Func<string, string> message)
        {
            // Kept absolute and without a trailing separator, so Route can add exactly one
            // separator before its prefix test. For example, "C:\app\web\" is stored as
            // "C:\app\web".
            this.webRoot = Path.GetFullPath(webRoot).TrimEnd(Path.DirectorySeparatorChar);
            this.port = port;
            this.status = status;
            this.state = state;
            this.command = command;
            this.hostInit = hostInit;
            this.message = message;
        }

        internal string BaseUrl
        {
            get { return "http://127.0.0.1:" + port; }
        }

        internal void Start()
        {
            // Binding to the loopback address keeps other machines out. TcpListener.Start throws
            // if the port is already taken.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(AcceptLoop);
            // A background thread does not keep the process alive once the foreground threads end.
            thread.IsBackground = true;
            thread.Name = "ScreenConsole.LocalServer";
            thread.Start();
        }

        public void Dispose()
        {
            // The flag is set before Stop, so the exception that the blocked accept then gets is
            // read as shutdown rather than retried.
            stopped = true;
            if (listener != null)
            {
                // Stop's exceptions are swallowed, and a server that never started has no listener
                // to stop.
                try { listener.Stop(); } catch { }
            }
        }

        private void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch
                {
                    // Stop() ends the blocking accept with an exception; anything else is retried.
                    if (stopped) return;
                    continue;
                }
                // Handing each connection to the pool keeps a long transfer, such as video, from
                // holding up the next accept. Each iteration declares its own client, so each work
                // item captures its own.
                ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
            }
        }

        private void Serve(TcpClient client)
        {
            // Disposing the client closes the connection, which is how every response ends, since
            // each one says "Connection: close".
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    string method, target;
                    Dictionary<string, string> headers;
                    // When the head is empty, over 64 KiB or missing a target, the connection
                    // closes without an answer.
                    if (!ReadHead(stream, out method, out target, out headers)) return;
                    // The body is read before routing. A GET without Content-Length gets "".
                    string body = ReadBody(stream, headers);
                    Route(stream, method, target, headers, body);
                }
                catch
                {
                    // A client that goes away mid-answer (a video seek, say) is not an error.
                }
            }
        }

        private void Route(Stream stream, string method, string target, Dictionary<string, string> headers, string body)
        {
            int query = target.IndexOf('?');
            // The query is cut off before unescaping, so an escaped "%3F" stays in the path. For
            // example, "/media/a%20b?x=1" becomes "/media/a b".
            string path = Uri.UnescapeDataString(query < 0 ? target : target.Substring(0, query));
            try
            {
                // Both POST routes hand the body to a host callback and answer 200 with whatever
                // JSON it returns.
                if (method == "POST" && path == "/api/command") { WriteJson(stream, command(body)); return; }
                if (method == "POST" && path == "/api/message") { WriteJson(stream, message(body)); return; }
                if (method != "GET") { WriteText(stream, 405, "Method Not Allowed"); return; }
                if (path == "/health") { WriteJson(stream, JsonUtil.Serialize(new { ok = true, status = status() })); return; }
                if (path == "/api/status") { WriteJson(stream, JsonUtil.Serialize(status())); return; }
                if (path == "/api/state") { WriteJson(stream, JsonUtil.Serialize(state())); return; }
                if (path == "/api/host-init") { WriteJson(stream, JsonUtil.Serialize(hostInit())); return; }
                // Substring(7) removes "/media/", so "/media/abc/slides/2" passes "abc/slides/2".
                if (path.StartsWith("/media/", StringComparison.Ordinal)) { ServeMedia(stream, path.Substring(7), headers); return; }
                string relative = path == "/" ? "index.html" : path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                // GetFullPath collapses ".." segments, so the prefix test below sees where the
                // file really is.
                string file = Path.GetFullPath(Path.Combine(webRoot, relative));
                // Anything that resolves outside the web root, "/../state.json" say, is not served.
                if (!file.StartsWith(webRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
                {
                    WriteText(stream, 404, "Not Found");
                    return;
                }
                string type;
                // No range is passed, so web assets are always sent whole with 200.
                WriteFile(stream, file, ContentTypes.TryGetValue(Path.GetExtension(file), out type) ? type : "application/octet-stream", null);
            }
            catch (Exception ex)
            {
                // A throwing callback or serializer becomes a 500 carrying {ok:false,error}. An
                // exception thrown while writing reaches Serve's catch instead.
                WriteText(stream, 500, JsonUtil.Serialize(new { ok = false, error = ex.Message }), "application/json; charset=utf-8");
            }
        }

        /// <summary>
        /// "/media/{id}" is the file of a library item and "/media/{id}/slides/{n}" one slide of a
        /// source item. Only paths the project names are served, never an arbitrary file.
        /// </summary>
        private void ServeMedia(Stream stream, string rest, Dictionary<string, string> headers)
        {
            // "abc/slides/2" splits into ["abc","slides","2"]. Any shape other than one part or
            // three parts gets 404.
            string[] parts = rest.Split('/');
            // The state is fetched for each request, so lookups follow the current library. A null
            // state or library gives 404.
            ProjectState current = state();
            MediaItem item = current == null || current.library == null ? null : current.library.Find(delegate(MediaItem candidate)
            {
                // Ids match ordinally, so case counts. List.Find returns the first match, so of
                // two items with the same id the earlier one is served.
                return candidate != null && String.Equals(candidate.id, parts[0], StringComparison.Ordinal);
            });
            string file = null;
            int slide;
            if (item != null && parts.Length == 1)
            {
                file = item.path;
            }
            else if (item != null && parts.Length == 3 && parts[1] == "slides" && Int32.TryParse(parts[2], out slide)
                && item.sourceConfig != null && item.sourceConfig.slides != null && slide >= 0 && slide < item.sourceConfig.slides.Count)
            {
                // Slides are numbered from zero, and the index was checked against Count above.
                // For example, "/media/abc/slides/0" serves the first slide.
                file = item.sourceConfig.slides[slide].path;
            }
            // One 404 covers an unknown id, a bad shape, an empty path, and a file deleted after
            // the project named it.
            if (String.IsNullOrWhiteSpace(file) || !File.Exists(file))
            {
                WriteText(stream, 404, "Not Found");
                return;
            }
            MediaFormat format = MediaFormats.Find(file);
            string range;
            // The header dictionary ignores case, so "Range" is found. Only media responses honour
            // ranges.
            headers.TryGetValue("range", out range);
            WriteFile(stream, file, format != null && !String.IsNullOrEmpty(format.mime) ? format.mime : "application/octet-stream", range);
        }

        /// <summary>
        /// Answers a single "bytes=" range with 206 so that video can seek; a range that starts past
        /// the end is 416, and no range is the whole file.
        /// </summary>
        private static void WriteFile(Stream stream, string file, string contentType, string range)
        {
            // Sharing ReadWrite and Delete lets other writers change or remove the file while it
            // streams.
            using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long length = input.Length;
                long start = 0;
                // By default the whole file is sent. An empty file gives end -1 and a count of 0.
                long end = length - 1;
                int code = 200;
                if (!String.IsNullOrWhiteSpace(range) && range.Trim().StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first range of a list is used, so "bytes=100-199,300-" yields
                    // ["100","199"].
                    string[] bounds = range.Trim().Substring(6).Split(',')[0].Split('-');
                    long first, last;
                    // With length 1000, "bytes=-500" gives start 500 and end 999. A suffix longer
                    // than the file clamps start to 0.
                    if (bounds.Length == 2 && bounds[0].Trim().Length == 0 && Int64.TryParse(bounds[1], out last))
                    {
                        // "bytes=-500" is the last 500 bytes.
                        start = Math.Max(0, length - last);
                    }
                    else if (bounds.Length == 2 && Int64.TryParse(bounds[0], out first))
                    {
                        start = first;
                        // An open end, as in "bytes=100-", keeps the last byte as end. An end past
                        // the file is clamped: with length 1000, "bytes=900-5000" becomes 900-999.
                        if (Int64.TryParse(bounds[1], out last)) end = Math.Min(end, last);
                    }
                    // For example, with length 1000 "bytes=1000-" is 416, and so is
                    // "bytes=500-400".
                    if (start >= length || start > end)
                    {
                        WriteHead(stream, 416, "text/plain", 0, "Content-Range: bytes */" + length + "\r\n");
                        return;
                    }
                    code = 206;
                }
                // "bytes=0-99" gives a count of 100.
                long count = end - start + 1;
                // Accept-Ranges is sent on 200 responses too, which tells players they can seek.
                WriteHead(stream, code, contentType, count, "Accept-Ranges: bytes\r\n" + (code == 206 ? "Content-Range: bytes " + start + "-" + end + "/" + length + "\r\n" : ""));
                input.Seek(start, SeekOrigin.Begin);
                byte[] buffer = new byte[81920];
                while (count > 0)
                {
                    // The cast to int is within range because the value is at most the 81920-byte
                    // buffer length.
                    int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                    // If the file shrinks during the send, the loop stops after the bytes it could
                    // read.
                    if (read <= 0) break;
                    stream.Write(buffer, 0, read);
                    count -= read;
                }
            }
        }

        private static void WriteJson(Stream stream, string json)
        {
            WriteText(stream, 200, json, "application/json; charset=utf-8");
        }

        private static void WriteText(Stream stream, int code, string text, string contentType = "text/plain; charset=utf-8")
        {
            // A null text is sent as an empty body.
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
            WriteHead(stream, code, contentType, bytes.Length, "");
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteHead(Stream stream, int code, string contentType, long length, string extra)
        {
            string reason = code == 200 ? "OK" : code == 206 ? "Partial Content" : code == 404 ? "Not Found" : code == 416 ? "Range Not Satisfiable" : "Error";
            string head = "HTTP/1.1 " + code + " " + reason + "\r\nContent-Type: " + contentType + "\r\nContent-Length: " + length
                + "\r\nCache-Control: no-store\r\nConnection: close\r\n" + extra + "\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(head);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads the request line and headers byte by byte up to the blank line, so that no byte of
        /// the body is consumed here. Header names are kept in lower case.
        /// </summary>
        private static bool ReadHead(Stream stream, out string method, out string target, out Dictionary<string, string> headers)
        {
            method = target = null;
            headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            MemoryStream head = new MemoryStream();
            int value;
            while ((value = stream.ReadByte()) >= 0)
            {
                head.WriteByte((byte)value);
                long size = head.Length;
                // The last three bytes "\n\r\n", together with the "\r" before them, make the
                // blank line "\r\n\r\n" that ends the head.
                if (size >= 4 && head.GetBuffer()[size - 1] == '\n' && head.GetBuffer()[size - 2] == '\r' && head.GetBuffer()[size - 3] == '\n') break;
                if (size > 65536) return false;
            }
            // RemoveEmptyEntries drops the trailing empty lines that the blank line leaves.
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return false;
            // "GET /x HTTP/1.1" gives method GET and target "/x". The version is ignored.
            string[] request = lines[0].Split(' ');
            if (request.Length < 2) return false;
            // Upper-casing lets "get" route the same as GET.
            method = request[0].ToUpperInvariant();
            target = request[1];
            for (int index = 1; index < lines.Length; index += 1)
            {
                int colon = lines[index].IndexOf(':');
                // Lines without a colon, or starting with one, are skipped, and a repeated header
                // keeps its last value. Values are trimmed, so "Range: bytes=0-" stores
                // "bytes=0-".
                if (colon > 0) headers[lines[index].Substring(0, colon).Trim()] = lines[index].Substring(colon + 1).Trim();
            }
            return true;
        }

        private static string ReadBody(Stream stream, Dictionary<string, string> headers)
        {
            string value;
            int length;
            // A Content-Length that is missing, unparsable, zero or negative gives "".
            if (!headers.TryGetValue("content-length", out value) || !Int32.TryParse(value, out length) || length <= 0) return "";
            byte[] body = new byte[length];
            int offset = 0;
            while (offset < length)
            {
                int read = stream.Read(body, offset, length - offset);
                // If the client closes early, the loop ends with the bytes received so far.
                if (read <= 0) break;
                offset += read;
            }
            // Only the bytes actually received are decoded.
            return Encoding.UTF8.GetString(body, 0, offset);
        }
    }
}
