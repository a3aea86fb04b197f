/*
 * Two immutable holders: one carries the facts of an offered installer, the other turns a received
 * byte count into a percentage. Each sets its properties once in its constructor, and the private
 * setters are never called elsewhere in the class, so values stay fixed after creation.
 */
using System;
using System.Security.Cryptography;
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
            // The cast to double keeps the fraction: 750 of 1000 gives 75, while 1200 of 1000 is
            // capped at 100; a total of zero or less yields 0 instead of dividing by zero.
            Percentage = totalBytes > 0L
                ? Math.Min(100d, (double)bytesReceived * 100d / totalBytes)
                : 0d;
        }
        internal long BytesReceived { get; private set; }
        internal long TotalBytes { get; private set; }
        internal double Percentage { get; private set; }
    }
}
