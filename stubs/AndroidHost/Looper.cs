// Stand-in of the Android host: the app's one main thread. Posted actions and timers run on it in
// order of their due time; GATT, scan and service work comes on other threads, as on a phone.
using System;
using System.Collections.Generic;
using System.Threading;

namespace AndroidHost
{
    /// <summary>
    /// Runs posted actions on a single background thread named main, earliest due time first and,
    /// on a tie, in order of posting; Invoke posts and blocks until done, StartTimer reposts while
    /// its callback returns true, and an action's exception is reported, not rethrown.
    /// </summary>
    public static class Looper
    {
        class Item { public DateTime due; public long seq; public Action action; }

        static readonly List<Item> queue = new List<Item>();
        static long seq;
        static Thread thread;

        public static bool IsMainThread { get { return Thread.CurrentThread == thread; } }

        public static void Start()
        {
            if (thread != null) return;
            thread = new Thread(loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public static void Post(Action action, double delayMs = 0)
        {
            lock (queue) {
                queue.Add(new Item { due = DateTime.Now.AddMilliseconds(delayMs), seq = seq++, action = action });
                Monitor.PulseAll(queue);
            }
        }

        /// <summary>Runs the action on the main thread and waits for it.</summary>
        public static void Invoke(Action action)
        {
            if (IsMainThread) { action(); return; }
            Exception error = null;
            using (var done = new ManualResetEventSlim()) {
                Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) throw new Exception("on the main thread: " + error.Message, error);
        }

        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Action tick = null;
            tick = () => { if (callback()) Post(tick, interval.TotalMilliseconds); };
            Post(tick, interval.TotalMilliseconds);
        }

        static void loop()
        {
            while (true) {
                Item next;
                lock (queue) {
                    while (true) {
                        next = null;
                        foreach (var i in queue)
                            if (next == null || i.due < next.due || (i.due == next.due && i.seq < next.seq)) next = i;
                        if (next != null && next.due <= DateTime.Now) break;
                        int wait = next == null ? 1000 : Math.Max(1, (int)(next.due - DateTime.Now).TotalMilliseconds);
                        Monitor.Wait(queue, wait);
                    }
                    queue.Remove(next);
                }
                try { next.action(); }
                catch (ThreadAbortException) { throw; }
                catch (Exception e) { HockeyApp.Android.CrashManager.Report(e); }
            }
        }
    }
}
