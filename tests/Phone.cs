/*
 * Runs the launcher as a child mono process with its own HOME and LANG, writes commands to its
 * standard input and collects its standard output and error into one shared buffer. Do knows a
 * command was taken when the launcher's "> " echo of it appears. Screen sends "screen" and cuts
 * the page from that output. ScreenWith and WaitFor poll until text shows up or time runs out.
 * Dispose sends "quit", then fails the test on any crash report or a non-zero exit code. The
 * assembly attributes run tests one at a time, with the in-process collection ordered last.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Massage.Tests.InProcessLast", "Massage.Tests")]

namespace Massage.Tests
{
    /// <summary>
    /// The app started by the launcher, as a user starts it: commands go to its standard input and
    /// what it prints is read back. Each phone has storage of its own unless one is given.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        readonly Process process;
        readonly StreamWriter input;
        readonly StringBuilder output = new StringBuilder();
        public readonly string Storage;

        public Phone(string storage = null, string lang = "en_US.UTF-8")
        {
            // A fresh temporary folder for each phone unless one is given; passing an earlier
            // phone's Storage lets a new phone start with the same files.
            Storage = storage ?? Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Storage);
            var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.exe")) {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            // HOME is set to Storage, the same folder that File reads from.
            start.EnvironmentVariables["HOME"] = Storage;
            start.EnvironmentVariables["LANG"] = lang;
            process = Process.Start(start);
            input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
            // Both streams append to one buffer, under its lock, because these handlers run on
            // other threads while tests read Output.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>Sends commands, one a line, and waits until the launcher has taken them.</summary>
        public void Do(params string[] commands)
        {
            foreach (var c in commands) {
                // Counts echoed lines instead of looking at the tail: with 3 "> " lines before,
                // the command is taken once a fourth appears.
                int before = count("> ");
                input.WriteLine(c);
                waitUntil(() => count("> ") > before, 120, "the launcher to take " + c);
            }
        }

        /// <summary>The top page as the screen shows it now.</summary>
        public string Screen()
        {
            // Searching only past the length before the command keeps an earlier screen in the
            // output from matching.
            int from = Output.Length;
            Do("screen");
            waitUntil(() => Output.IndexOf("\n== ", from) >= 0, 10, "the screen");
            var text = Output.Substring(Output.IndexOf("\n== ", from) + 1);
            // The page ends at the next echoed command, or at the end of the output if none has
            // come yet.
            int next = text.IndexOf("\n> ");
            return next < 0 ? text : text.Substring(0, next);
        }

        /// <summary>The screen once it shows the text, at most the given seconds.</summary>
        public string ScreenWith(string text, double seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (true) {
                var screen = Screen();
                if (screen.Contains(text)) return screen;
                if (DateTime.Now > end) throw new Xunit.Sdk.XunitException("waited for " + text + " on the screen:\n" + screen);
                Thread.Sleep(200);
            }
        }

        /// <summary>Waits until the output from the given place holds the text, at most the given seconds.</summary>
        public void WaitFor(string text, double seconds = 10, int from = 0)
        {
            waitUntil(() => Output.IndexOf(text, from, StringComparison.Ordinal) >= 0, seconds, "\"" + text + "\"");
        }

        public string File(string name)
        {
            var path = Path.Combine(Storage, name);
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null;
        }

        int count(string prefix)
        {
            int n = 0;
            foreach (var line in Output.Split('\n')) if (line.StartsWith(prefix)) n++;
            return n;
        }

        void waitUntil(Func<bool> done, double seconds, string what)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done()) {
                // Gives up early if the launcher has exited, and puts the whole output in the
                // failure message.
                if (DateTime.Now > end || process.HasExited) throw new Xunit.Sdk.XunitException("waited for " + what + "; the phone showed:\n" + Output);
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            if (!process.HasExited) {
                input.WriteLine("quit");
                input.Close();
                if (!process.WaitForExit(5000)) process.Kill();
            }
            // Waiting without a timeout also lets the asynchronous readers drain, so Output is
            // complete before the checks.
            process.WaitForExit();
            Assert.DoesNotContain("[crash report]", Output);
            // The launcher exits with 1 whenever it has recorded a crash.
            Assert.Equal(0, process.ExitCode);
        }
    }
}
