/*
 * Two immutable holders: one carries the facts of an offered installer, the other turns a received
 * byte count into a percentage. Each sets its properties once in its constructor, and the private
 * setters are never called elsewhere in the class, so values stay fixed after creation.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ScreenConsole
{
    internal sealed class SoftwareUpdateInfo
    {
        /// <summary>
        /// Stores each argument unchanged with no checks, so a null uri or negative size passes
        /// through as is.
        /// </summary>
        internal SoftwareUpdateInfo(
            string currentVersion,
            string availableVersion,
            bool releaseAvailable,
            bool isUpdateAvailable,
            string installerFileName,
            Uri downloadUri,
            long sizeBytes,
            string sha256)
        {
            CurrentVersion = currentVersion;
            AvailableVersion = availableVersion;
            ReleaseAvailable = releaseAvailable;
            IsUpdateAvailable = isUpdateAvailable;
            InstallerFileName = installerFileName;
            DownloadUri = downloadUri;
            SizeBytes = sizeBytes;
            Sha256 = sha256;
        }
        internal string CurrentVersion { get; private set; }
        internal string AvailableVersion { get; private set; }
        internal bool ReleaseAvailable { get; private set; }
        /// <summary>
        /// Set independently of ReleaseAvailable; the class does not relate the two flags.
        /// </summary>
        internal bool IsUpdateAvailable { get; private set; }
        internal string InstallerFileName { get; private set; }
        internal Uri DownloadUri { get; private set; }
        internal long SizeBytes { get; private set; }
        internal string Sha256 { get; private set; }
    }

    internal sealed class SoftwareUpdateProgress
    {
        internal SoftwareUpdateProgress(long bytesReceived, long totalBytes)
        {
            BytesReceived = bytesReceived;
            TotalBytes = totalBytes;
            // Multiplying by 100d keeps the fraction: 750 of 1000 gives 75, while 1200 of 1000 is
            // capped at 100; a total of zero or less yields 0 instead of dividing by zero.
            Percentage = totalBytes > 0L
                ? Math.Min(100d, bytesReceived * 100d / totalBytes)
                : 0d;
        }
        internal long BytesReceived { get; private set; }
        internal long TotalBytes { get; private set; }
        internal double Percentage { get; private set; }
    }

    internal static class SoftwareUpdater
    {
        // The release server is a deployment choice, so its address lives in 屏幕控制台.exe.config.
        internal static string ManifestUrl
        {
            get { return ConfigurationManager.AppSettings["UpdateManifestUrl"]; }
        }

        internal static SoftwareUpdateInfo Check(string manifestUrl, string currentVersion)
        {
            if (String.IsNullOrWhiteSpace(manifestUrl))
            {
                throw new InvalidOperationException("未设置更新地址。");
            }
            Uri manifestUri = new Uri(manifestUrl.Trim());
            string json;
            using (WebClient client = new WebClient())
            {
                // The file name may be Chinese; WebClient would otherwise decode with the ANSI code page.
                client.Encoding = Encoding.UTF8;
                json = client.DownloadString(manifestUri);
            }
            Manifest manifest = new JavaScriptSerializer().Deserialize<Manifest>(json);
            bool releaseAvailable = !String.IsNullOrWhiteSpace(manifest.version);
            return new SoftwareUpdateInfo(
                currentVersion,
                manifest.version,
                releaseAvailable,
                releaseAvailable && CompareVersions(manifest.version, currentVersion) > 0,
                manifest.fileName,
                // A relative url names a file beside the manifest, so the release folder can move.
                String.IsNullOrWhiteSpace(manifest.url) ? null : new Uri(manifestUri, manifest.url),
                manifest.size,
                manifest.sha256);
        }

        /// <summary>
        /// Blocks until the installer is saved and verified; the caller runs it on a background thread.
        /// </summary>
        internal static string Download(SoftwareUpdateInfo info, string directory, Action<SoftwareUpdateProgress> progress)
        {
            Directory.CreateDirectory(directory);
            // Only the file name is taken from the manifest, so it cannot write outside the directory.
            string path = Path.Combine(directory, Path.GetFileName(info.InstallerFileName));
            try
            {
                long received = 0L;
                using (WebClient client = new WebClient())
                using (Stream source = client.OpenRead(info.DownloadUri))
                using (FileStream target = File.Create(path))
                {
                    byte[] buffer = new byte[81920];
                    int count;
                    while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        target.Write(buffer, 0, count);
                        received += count;
                        if (progress != null)
                        {
                            progress(new SoftwareUpdateProgress(received, info.SizeBytes));
                        }
                    }
                }
                string hash;
                using (SHA256 sha = SHA256.Create())
                using (FileStream saved = File.OpenRead(path))
                {
                    hash = BitConverter.ToString(sha.ComputeHash(saved)).Replace("-", "");
                }
                if (received != info.SizeBytes || !String.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("安装包校验失败：大小或 SHA-256 与发布信息不符。");
                }
            }
            catch
            {
                // A partial or altered installer must never be left where it could be started.
                File.Delete(path);
                throw;
            }
            return path;
        }

        internal static void LaunchInstaller(string installerPath, string projectPath)
        {
            ProcessStartInfo start = new ProcessStartInfo(
                installerPath,
                String.IsNullOrWhiteSpace(projectPath) ? "/update" : "/update \"" + projectPath + "\"");
            // The installer writes under Program Files, so Windows must elevate it. Mono has no UAC
            // and no "runas" verb, so elsewhere it starts plainly with the caller's rights.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                start.UseShellExecute = true;
                start.Verb = "runas";
            }
            else
            {
                start.UseShellExecute = false;
            }
            Process.Start(start);
        }

        // Versions compare part by part as numbers (26.12.10 > 26.12.6); a missing part counts as 0.
        private static int CompareVersions(string left, string right)
        {
            string[] a = left.Split('.');
            string[] b = (right ?? "").Split('.');
            for (int index = 0; index < Math.Max(a.Length, b.Length); index += 1)
            {
                long x = 0L;
                long y = 0L;
                if (index < a.Length) { Int64.TryParse(a[index], out x); }
                if (index < b.Length) { Int64.TryParse(b[index], out y); }
                if (x != y)
                {
                    return x < y ? -1 : 1;
                }
            }
            return 0;
        }

        // Field names match the manifest's JSON keys, which JavaScriptSerializer maps by name.
        private sealed class Manifest
        {
            public string version { get; set; }
            public string fileName { get; set; }
            public string url { get; set; }
            public long size { get; set; }
            public string sha256 { get; set; }
        }
    }
}
