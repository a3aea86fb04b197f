/*
 * Looks up media formats by file extension from a JSON list in the web root, builds file-dialog
 * filters for one kind of media, and turns formats that need conversion into playable files in a
 * cache. Prepare returns the path unchanged when the format has no conversion target. Otherwise it
 * names the cache file by a SHA-256 of path, size and write time, and converts TIFF in-process
 * when it can. Every other case goes to the FFmpeg executable that FindConverter located. Each
 * conversion writes to its own staging file and is then moved into place, so the cached name only
 * ever holds a finished, non-empty result.
 */
namespace ScreenConsole {
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal sealed class MediaFormat {
    public string extension { get; set; }
    public string kind { get; set; }
    public string mime { get; set; }
    public string convert { get; set; }
}

internal static class MediaFormats {
    /// <summary>
    /// Built on first use and kept for the process; keys carry a leading dot and ignore case, so
    /// ".MP4" and ".mp4" find the same entry.
    /// </summary>
    private static readonly Lazy<Dictionary<string, MediaFormat>> Formats = new Lazy<Dictionary<string, MediaFormat>>(() => JsonUtil.Deserialize<List<MediaFormat>>(File.ReadAllText(Path.Combine(AppPaths.WebRoot, "media-formats.json"))).ToDictionary(format => "." + format.extension, StringComparer.OrdinalIgnoreCase));

    internal static MediaFormat Find(string path) {
        MediaFormat format;
        // GetExtension returns the dot form the keys use; a path with no extension yields "" and
        // therefore null.
        return Formats.Value.TryGetValue(Path.GetExtension(path), out format) ? format : null;
    }

    internal static string Filter(string kind) {
        // For example, image entries "png" and "jpg" give "*.png;*.jpg"; a kind with no entries
        // gives an empty string.
        return string.Join(";", Formats.Value.Values.Where(format => format.kind == kind).Select(format => "*." + format.extension));
    }

    /// <summary>
    /// Searched in order: next to the application, under the data root, then each PATH directory;
    /// null means none was found, which RunConverter reports as an error.
    /// </summary>
    internal static string FindConverter() {
        var packaged = Path.Combine(AppPaths.BaseDirectory, "tools", "ffmpeg", "bin", "ffmpeg.exe");
        if (File.Exists(packaged)) return packaged;
        var standalone = Path.Combine(AppPaths.DataRoot, "tools", "ffmpeg", "bin", "ffmpeg.exe");
        if (File.Exists(standalone)) return standalone;

        var pathValue = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var directory in pathValue.Split(Path.PathSeparator)) {
            var trimmed = directory.Trim().Trim('"');
            // Relative PATH entries are skipped so the result never depends on the current
            // directory.
            if (trimmed.Length == 0 || !Path.IsPathRooted(trimmed)) continue;
            var candidate = Path.Combine(trimmed, "ffmpeg.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    internal static string Prepare(string path, MediaFormat format, string converter) {
        if (string.IsNullOrEmpty(format.convert)) return path;
        var file = new FileInfo(path);
        var cacheDirectory = Path.Combine(AppPaths.DataRoot, "MediaCache");
        Directory.CreateDirectory(cacheDirectory);
        string hash;
        using (var sha256 = SHA256.Create()) {
            // Editing or replacing the source changes its size or write time and so the hash,
            // which keeps a stale cached file from being reused.
            var source = path + "\n" + file.Length + "\n" + file.LastWriteTimeUtc.Ticks;
            hash = BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", "");
        }
        var output = Path.Combine(cacheDirectory, hash + "." + format.convert);
        if (File.Exists(output)) return output;
        // A GUID per call keeps two conversions of the same source from writing into one file.
        var staging = Path.Combine(cacheDirectory, hash + "-" + Guid.NewGuid().ToString("N") + "." + format.convert);
        try {
            if (!TryConvertTiff(path, staging, format)) {
                RunConverter(converter, path, staging, format.kind);
            }
            // A missing or zero-length result counts as a failed conversion.
            if (!File.Exists(staging) || new FileInfo(staging).Length == 0L) throw new InvalidDataException("没有生成可播放的文件。");
            try {
                File.Move(staging, output);
            } catch (IOException) {
                // If another call already moved its result into place, that file is used; any
                // other move failure is rethrown.
                if (!File.Exists(output)) throw;
            }
            return output;
        } finally {
            // Runs on success and on failure; after a successful move the staging file no longer
            // exists.
            if (File.Exists(staging)) File.Delete(staging);
        }
    }

    private static bool TryConvertTiff(string path, string output, MediaFormat format) {
        if (format.mime != "image/tiff") return false;
        try {
            using (var image = System.Drawing.Image.FromFile(path)) image.Save(output, ImageFormat.Png);
            return true;
        } catch (ArgumentException) {
        } catch (System.Runtime.InteropServices.ExternalException) {
        } catch (OutOfMemoryException) {
            // GDI+ reports a compression or layout it cannot decode as out of memory.
        }
        // A decode or save failure falls through to FFmpeg instead of failing the whole
        // preparation.
        return false;
    }

    private static void RunConverter(string converter, string input, string output, string kind) {
        if (converter == null) throw new InvalidDataException("此格式需要带 libx264 的 FFmpeg。请安装完整版本并加入 PATH，或先转换成 PNG / MP4。");
        // Images keep only the first video frame as one PNG. Video is encoded as H.264 yuv420p and
        // padded to even dimensions, so 1921x1081 becomes 1922x1082. The "?" makes the audio
        // stream optional, and faststart moves the index to the front of the file.
        var videoFilters = kind == "image" ? "-map 0:v:0 -frames:v 1 -update 1 -c:v png" : "-map 0:v:0 -map 0:a:0? -c:v libx264 -preset fast -crf 20 -pix_fmt yuv420p -vf pad=ceil(iw/2)*2:ceil(ih/2)*2 -c:a aac -movflags +faststart";
        // -nostdin keeps FFmpeg from waiting on input, -y overwrites the staging file, and the
        // whitelist limits input to local files.
        var arguments = "-nostdin -hide_banner -loglevel error -y -protocol_whitelist file -i \"" + input + "\" " + videoFilters + " \"" + output + "\"";
        var startInfo = new ProcessStartInfo(converter, arguments) {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        using (var process = System.Diagnostics.Process.Start(startInfo)) {
            // Reading stderr before waiting keeps a full pipe from blocking FFmpeg and stalling
            // the wait.
            var errorRead = process.StandardError.ReadToEndAsync();
            // 1,200,000 ms is the 20-minute limit.
            if (!process.WaitForExit(1200000)) {
                process.Kill();
                throw new InvalidDataException("转换时间超过 20 分钟。");
            }
            if (process.ExitCode != 0) {
                var message = errorRead.Result.Trim();
                // Only the first 220 characters of FFmpeg's error text go into the message.
                if (message.Length > 220) message = message.Substring(0, 220);
                throw new InvalidDataException("FFmpeg 无法转换此文件。" + (message.Length == 0 ? "" : " " + message));
            }
        }
    }
}
}
