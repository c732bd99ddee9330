/*
 * Runs timed callbacks from one shared 50 ms repeating timer started by the static constructor.
 * Start registers an entry that counts down interval seconds of real elapsed time and then calls
 * its function. The entry repeats until the function returns false or, when count is above 0,
 * count calls have been made. Stop only flags an entry, and flagged entries are removed at the end
 * of each tick. Paused entries keep their place, but their countdown does not advance.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Massage {
	public class Schedule {
		public delegate bool TimeFunc(object data);

		public class ScheduleObject {
			public TimeFunc function;
			public object data;
			public float interval;
			public bool useCount;
			public int count;
			public float currTime;
			public DateTime lastTime;
			public bool pause;
			public bool needRemove;
		}

		static DateTime lastTime = DateTime.Now;
		static Object threadLock = new object();

		static List<ScheduleObject> scheduleObjects = new List<ScheduleObject>();

		static Schedule() {
			lastTime = DateTime.Now;
			Xamarin.Forms.Device.StartTimer (TimeSpan.FromSeconds(0.05f), onTimer);
		}

		static bool onTimer () {
			var now = DateTime.Now;
			var deltaTime = (float)now.Subtract (lastTime).TotalSeconds;
			if(scheduleObjects == null){
				lock (threadLock) {
					scheduleObjects = new List<ScheduleObject> ();
				}
			}
			for (int i = 0; i < scheduleObjects.Count;i++) {
				ScheduleObject obj = scheduleObjects [i];
				if ( obj == null || obj.needRemove)
					continue;
				if (!obj.pause)
					obj.currTime -= deltaTime;
				if (obj.currTime <= 0) {					
					bool result = obj.function (obj.data);
					// Overshoot carries into the next period: with interval 1 and currTime -0.03,
					// the next countdown starts at 0.97.
					obj.currTime = obj.interval + obj.currTime;
					obj.count--;
					if (!result || (obj.useCount && obj.count == 0) ) {
						// Stop only flags the entry, which is skipped from then on; removal happens
						// after the loop so indexes stay valid during it.
						Stop (obj);
					}
				}
			}
			lock (threadLock) {
				scheduleObjects.RemoveAll ((ScheduleObject obj) => {
					return obj == null || obj.needRemove;
				});
			}
			lastTime = now;
			return true;
		}

		/// <summary>
		/// A count of 0 means unlimited repeats; an interval of 0 fires on every tick.
		/// </summary>
		public static ScheduleObject Start(TimeFunc func,object data,float interval = 0,int count = 0) {
			var obj = new ScheduleObject ();
			obj.function = func;
			obj.data = data;
			obj.interval = interval;
			obj.count = count;
			obj.useCount = count > 0;
			obj.currTime = obj.interval;
			obj.lastTime = DateTime.Now;
			lock (threadLock) {
				scheduleObjects.Add (obj);
			}
			return obj;
		}

		public static void Stop(ScheduleObject o) {
			if (o != null) {
				o.needRemove = true;
			}
		}
	}
}
