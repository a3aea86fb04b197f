/*
 * Where the console keeps its files: the web assets beside the executable, and the working state,
 * recent list and activation request under the user's local application data. Also picks the
 * loopback port the local server listens on.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ScreenConsole
{
    internal static class AppPaths
    {
        internal static string BaseDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar); }
        }

        internal static string WebRoot
        {
            get { return Path.Combine(BaseDirectory, "web"); }
        }

        internal static string DataRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenConsole"); }
        }

        internal static string StatePath
        {
            get { return Path.Combine(DataRoot, "state.json"); }
        }

        internal static string RecentProjectsPath
        {
            get { return Path.Combine(DataRoot, "recent-projects.json"); }
        }

        internal static string ActivationRequestPath
        {
            get { return Path.Combine(DataRoot, "activation-request.txt"); }
        }

        internal static void EnsureDataDirectories()
        {
            Directory.CreateDirectory(DataRoot);
        }

        /// <summary>
        /// Returns the preferred port when it is above 0 and free on loopback, otherwise a port the
        /// system hands out for loopback.
        /// </summary>
        internal static int FindAvailablePort(int preferred)
        {
            if (preferred > 0)
            {
                try
                {
                    TcpListener probe = new TcpListener(IPAddress.Loopback, preferred);
                    probe.Start();
                    probe.Stop();
                    return preferred;
                }
                catch (SocketException)
                {
                }
            }
            TcpListener any = new TcpListener(IPAddress.Loopback, 0);
            any.Start();
            int port = ((IPEndPoint)any.LocalEndpoint).Port;
            any.Stop();
            return port;
        }
    }
}
