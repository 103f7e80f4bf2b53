/*
 * Launches one FTP server for the whole test run and exposes its port and root folder. The Lazy
 * runs Start on the first read of Port or Root, so a run that never touches FTP never starts
 * Python. Start picks a free port, launches the server with write access on a new temporary
 * folder, and returns only once a TCP connect succeeds.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SlabImporter.Tests;

/// <summary>Debian's pyftpdlib, a real FTP server, on 127.0.0.1 for the whole run.</summary>
static class FtpServer
{
    public const string User = "slabs";
    public const string Password = "ftpsecret";
    static readonly Lazy<(int Port, string Root)> server = new(Start);

    public static int Port => server.Value.Port;

    public static string Root => server.Value.Root;

    static (int, string) Start()
    {
        var root = SlabFiles.NewFolder();
        // Binding port 0 lets the operating system choose a free port. The listener is stopped at
        // once so the server can bind that number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var process = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -u {User} -P {Password} -d {root} -w")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true
        });
        // Standard error is read into an empty handler so the child's error pipe is drained.
        process.ErrorDataReceived += (sender, e) => { };
        process.BeginErrorReadLine();
        // The server is killed when the test process exits.
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => process.Kill();
        // Tries to connect every 100 ms. After 50 failures, or once the server process has exited,
        // the filter no longer matches and the SocketException escapes, failing the first test
        // that needs the server.
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return (port, root);
            }
            catch (SocketException) when (tries < 50 && !process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }
}
