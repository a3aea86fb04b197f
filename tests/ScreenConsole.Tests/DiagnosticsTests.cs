/*
 * Launches the built console with --diagnostics and a report path, directly on Windows and through
 * mono elsewhere. It waits up to a minute for exit code 0, then requires the JSON report to pass,
 * with exactly four named checks in a fixed order.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ScreenConsole.Tests
{
    public class DiagnosticsTests
    {
        [Fact]
        public void SelfCheckOfTheBuiltConsolePasses()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "屏幕控制台.exe");
            string report = Path.Combine(TestHost.NewFolder(), "report.json");
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // Under mono the executable path becomes mono's first, quoted argument. Both paths are
            // quoted so spaces survive.
            ProcessStartInfo start = new ProcessStartInfo(windows ? exe : "mono", (windows ? "" : "\"" + exe + "\" ") + "--diagnostics \"" + report + "\"");
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }
            DiagnosticsReport result = JsonUtil.Deserialize<DiagnosticsReport>(File.ReadAllText(report));
            // The report's errors become the failure message, so a failed check shows why.
            Assert.True(result.ok, String.Join("\n", result.errors));
            Assert.Equal(new[] { "web-assets", "webview2-runtime", "display-enumeration", "local-http-server" }, result.checks);
        }
    }
}
