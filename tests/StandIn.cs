using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace IGI2GameFileIntegrityChecker.Tests
{
    /// <summary>The GitHub API stand-in of stubs/GitHubApi, serving a folder on a free local port.</summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly Process process;

        public StandIn(int port, string folder, int rateLimit = 60)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "GitHubApi.dll"), port.ToString(), Path.Combine(CheckerRun.Root, folder), rateLimit.ToString() },
                RedirectStandardOutput = true,
            };
            process = Process.Start(start);
            // Its first line says it is listening.
            process.StandardOutput.ReadLine();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The checker's settings that point both the API and the connectivity probe at the port.</summary>
        public static (string, string)[] Settings(int port) => new[]
        {
            ("IGI2_GITHUB_API_URL", $"http://localhost:{port}/"),
            ("IGI2_INTERNET_CHECK_URL", $"http://localhost:{port}/"),
        };

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }
}
