/*
 * Runs a throwaway FTP server as an xUnit collection fixture. The constructor creates a temporary
 * root containing repository2/mods and picks a free loopback port. It then starts pyftpdlib on
 * that root with write access, waits until the port accepts connections and only then sets
 * REPOSITORY_URL. Tests read uploads back straight from Root. Dispose kills the process and
 * deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ServerDeployer.FTP;
using Xunit;

namespace ServerDeployer.Tests
{
    /// <summary>
    /// Starts Debian's pyftpdlib on a free loopback port with a fresh repository folder, and
    /// points the library at it before any test touches Control.
    /// </summary>
    public class FtpServer : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format gives a folder name of 32 hex digits, so separate runs never share
        /// a root.
        /// </summary>
        public String Root { get; } = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"));
        Process server;

        public FtpServer()
        {
            Directory.CreateDirectory(Path.Combine(Root, "repository2", "mods"));
            // Binding to port 0 makes the system choose a free port; the probe is stopped at once
            // so pyftpdlib can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            ProcessStartInfo start = new ProcessStartInfo("/usr/bin/python3");
            // "-w" grants write permission, which every upload in the tests needs.
            foreach (String arg in new[] { "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", port.ToString(), "-d", Root, "-u", "<ftp-user>", "-P", "<ftp-password>", "-w" })
            {
                start.ArgumentList.Add(arg);
            }
            start.RedirectStandardError = true;
            server = Process.Start(start);
            // Reading stderr asynchronously keeps the redirected pipe drained, so the server
            // cannot stall on a full buffer.
            server.BeginErrorReadLine();

            // Retries every 100 ms; the exception filter lets the SocketException escape once i
            // reaches 100 (about ten seconds) or as soon as the server process has exited.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) break;
                }
                catch (SocketException) when (i < 100 && !server.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
            Environment.SetEnvironmentVariable("REPOSITORY_URL", "ftp://127.0.0.1:" + port + "/");
        }

        public String ReadFile(String path)
        {
            return File.ReadAllText(Path.Combine(Root, path));
        }

        /// <summary>
        /// Writes a local file with the given text, to be uploaded as destination.
        /// </summary>
        public static UploadFile Local(String destination, String text)
        {
            String source = Path.GetTempFileName();
            File.WriteAllText(source, text);
            return new UploadFile(destination, source);
        }

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// xUnit creates one FtpServer for all classes marked [Collection("FTP")] and disposes it after
    /// the last of them, so repository state carries over between tests.
    /// </summary>
    [CollectionDefinition("FTP")]
    public class FtpCollection : ICollectionFixture<FtpServer>
    {
    }
}
