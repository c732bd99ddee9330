/*
 * Runs the SMTP stub script under node, with its mail kept in the file passed through
 * SMTP_MAILBOX. Construction returns once the script prints a line containing "listening", and
 * Dispose kills the process and waits for it to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Massage.Tests
{
    /// <summary>The SMTP stand-in (stubs/smtp) while it is not disposed, its mail kept in the given file.</summary>
    sealed class MailServer : IDisposable
    {
        readonly Process server;

        public MailServer(string mailbox)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "smtp", "server.js"))) dir = dir.Parent;
            var start = new ProcessStartInfo("node", Path.Combine(dir.FullName, "stubs", "smtp", "server.js")) {
                UseShellExecute = false, RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["SMTP_MAILBOX"] = mailbox;
            server = Process.Start(start);
            while (!server.StandardOutput.ReadLine().Contains("listening")) { }
            // Keeps reading the redirected output so that the stub never blocks on a full pipe.
            new Thread(() => { while (server.StandardOutput.ReadLine() != null) { } }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
        }
    }
}
