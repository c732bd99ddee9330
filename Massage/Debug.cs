using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Massage
{
	/// <summary>
	/// The app's log: each line is printed and appended to output.log, which the crash report and
	/// the log console read. While cacheLog is set the lines are kept and written at the first Log
	/// after it is cleared.
	/// </summary>
	public static class Debug
	{
		public interface IStackTrace
		{
			string StackTrace();
		}

		public static bool cacheLog;
		static List<string> cache = new List<string>();

		public static void Log(object o)
		{
			string line = o == null ? "null" : o.ToString();
			Console.WriteLine(line);
			lock (cache) {
				cache.Add(line);
				if (cacheLog)
					return;
				var file = DependencyService.Get<ISaveAndLoad>();
				foreach (var l in cache)
					file.SaveTextAppend("output.log", l);
				cache.Clear();
			}
		}
	}
}
