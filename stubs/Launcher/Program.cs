// The launcher: starts the app's launcher activity on the Android host's stand-in, then reads one
// command a line from standard input (see README.md) until "quit" or the end of the input.
using System;
using System.Reflection;
using AndroidHost;

static class Program
{
    static void Main()
    {
        Console.InputEncoding = Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        Host.Launch(Assembly.Load("Massage.Droid"));
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
            if (line.Trim().Length == 0) continue;
            Console.WriteLine("> " + line.Trim());
            try { Host.Execute(line); }
            catch (Exception e) { Console.WriteLine("error: " + (e.InnerException ?? e).Message); }
        }
        // The phone's system ends the app's process, foreground threads and all; so does the launcher.
        // It exits on the main thread: Mono runs the finalizers at the exit, and those that post to the
        // main thread would wait on its queue, up to Mono's 40 s, if that thread were paused holding it.
        Looper.Invoke(() => Environment.Exit(Host.Crashes.Count == 0 ? 0 : 1));
    }
}
