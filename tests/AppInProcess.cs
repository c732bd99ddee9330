using System;
using System.IO;
using System.Linq;
using System.Threading;
using AndroidHost;

namespace Massage.Tests
{
    /// <summary>
    /// The app started in this process as the launcher starts it, for the tests that call into it.
    /// </summary>
    public class AppInProcess
    {
        public AppInProcess()
        {
            Environment.SetEnvironmentVariable("LANG", "en_US.UTF-8");
            Host.Launch(typeof(Massage.Droid.MainActivity).Assembly);
            Until(() => Platform.Application != null && Platform.CurrentPage is DeviceListPage, 10);
        }

        public static void Until(Func<bool> done, double seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done()) {
                if (DateTime.Now > end) throw new TimeoutException();
                Thread.Sleep(50);
            }
        }

        public string Log { get { return File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "output.log")); } }
    }
}
