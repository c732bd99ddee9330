/*
 * Schedules and cancels local notifications through the Android alarm service. The static
 * TimeAlarmManager methods pack each request into Intent extras, with times written by ToString,
 * and start the AlarmCreator service; the service reads the extras back, parses the strings, and
 * sets or cancels an alarm whose PendingIntent broadcasts to TimedAlarm. The integer id is the
 * PendingIntent request code, so it is what ties a later cancel to an earlier schedule. When the
 * alarm fires, TimedAlarm posts a notification that opens MainActivity and also tells the app
 * directly when it is not in the background.
 */
using System;

using Android.App;
using Android.Content;

namespace Massage.Droid
{
  public class TimeAlarmManager
  {
    public TimeAlarmManager()
    {
    }

    public static void FireNotification(Context context, string title, string message, DateTime time, int id)
    {
      Intent t = new Intent(context, typeof(AlarmCreator));
      t.PutExtra("isCancel", false);
      t.PutExtra("isRepeating", false);
      // The time travels as a string and is read back with DateTime.Parse in AlarmCreator, so both
      // sides depend on the same culture format.
      t.PutExtra("time", time.ToString());
      t.PutExtra("message", message);
      t.PutExtra("title", title);
      t.PutExtra("id", id);
      t.AddFlags(ActivityFlags.NewTask);

      context.StartService(t);
    }

    public static void ScheduleRepeatingNotification(Context context, string title, string message, DateTime time, TimeSpan rep, int id)
    {
      Intent t = new Intent(context, typeof(AlarmCreator));
      t.PutExtra("isCancel", false);
      t.PutExtra("isRepeating", true);
      t.PutExtra("time", time.ToString());
      t.PutExtra("message", message);
      t.PutExtra("title", title);
      t.PutExtra("repeat", rep.ToString());
      t.PutExtra("id", id);
      t.AddFlags(ActivityFlags.NewTask);

      context.StartService(t);
    }

    public static void CancelRepeatingNotification(Context context, int id)
    {
      Intent t = new Intent(context, typeof(AlarmCreator));
      t.PutExtra("isCancel", true);
      t.PutExtra("isRepeating", true);
      t.PutExtra("id", id);
      t.AddFlags(ActivityFlags.NewTask);

      context.StartService(t);
    }

    public static void CancelNotification(Context context, int id)
    {
      Intent t = new Intent(context, typeof(AlarmCreator));
      t.PutExtra("isCancel", true);
      t.PutExtra("isRepeating", false);
      t.PutExtra("id", id);
      t.AddFlags(ActivityFlags.NewTask);

      context.StartService(t);
    }
  }

  [Service]
  public class AlarmCreator : IntentService
  {
    AlarmManager am;

    public AlarmCreator() : base("AlarmCreator")
    {
    }

    protected override void OnHandleIntent(Intent intent)
    {
      // The alarm service is fetched once and reused; each public method repeats this check
      // because it can also be called directly.
      if (am == null)
        am = GetSystemService(Context.AlarmService) as AlarmManager;

      bool cancel = intent.GetBooleanExtra("isCancel", false);
      if (cancel) {
        bool repeat = intent.GetBooleanExtra("isRepeating", false);
        // A missing id falls back to 1, in both the cancel and the schedule paths.
        int id = intent.GetIntExtra("id", 1);
        if (repeat)
          cancelRepeatingAlarm(id);
        else
          cancelAlarm(id);
        return;
      }

      bool repeating = intent.GetBooleanExtra("isRepeating", false);
      string stringTime = intent.GetStringExtra("time");
      DateTime time = DateTime.Parse(stringTime);
      string message = intent.GetStringExtra("message");
      string title = intent.GetStringExtra("title");
      int id2 = intent.GetIntExtra("id", 1);

      if (repeating) {
        string stringRep = intent.GetStringExtra("repeat");
        TimeSpan rep = TimeSpan.Parse(stringRep);
        setRepeatingAlarm(title, message, time, rep, id2);
      } else {
        setOneTimeAlarm(title, message, time, id2);
      }
    }

    //No Repeat
    public void setOneTimeAlarm(String title, String message, DateTime time, int id)
    {
      if (am == null)
        am = GetSystemService(Context.AlarmService) as AlarmManager;

      Intent t = new Intent(this, typeof(TimedAlarm));
      t.PutExtra("message", message);
      t.PutExtra("title", title);
      t.PutExtra("id", id);

      // Android matches PendingIntents by request code and target, ignoring extras, so the id
      // alone decides which alarm a later cancel finds.
      PendingIntent pt = PendingIntent.GetBroadcast(this, id, t, PendingIntentFlags.OneShot);

      DateTime now = DateTime.Now;
      // A time already passed is moved one day ahead: at 22:00 a target of 08:00 today becomes
      // 08:00 tomorrow, a delay of 36,000,000 ms.
      if (now > time)
        time = time.AddDays(1);
      TimeSpan ts = time.Subtract(now);

      long delay = (long)ts.TotalMilliseconds;
      // The delay is added to the boot-relative elapsed clock, so changing the wall clock after
      // scheduling does not move the alarm, and the device is woken when it fires.
      am.Set(AlarmType.ElapsedRealtimeWakeup, Android.OS.SystemClock.ElapsedRealtime() + delay, pt);
    }

    //Repeating
    public void setRepeatingAlarm(String title, String message, DateTime time, TimeSpan rep, int id)
    {
      if (am == null)
        am = GetSystemService(Context.AlarmService) as AlarmManager;

      Intent t = new Intent(this, typeof(TimedAlarm));
      t.PutExtra("message", message);
      t.PutExtra("title", title);
      t.PutExtra("id", id);

      PendingIntent pt = PendingIntent.GetBroadcast(this, id, t, PendingIntentFlags.UpdateCurrent);

      DateTime now = DateTime.Now;
      if (now > time)
        time = time.AddDays(1);
      TimeSpan ts = time.Subtract(now);

      long delay = (long)ts.TotalMilliseconds;
      long interval = (long)rep.TotalMilliseconds;
      // The interval is the repeat span in milliseconds, e.g. a TimeSpan of one day gives
      // 86,400,000.
      am.SetRepeating(AlarmType.ElapsedRealtimeWakeup, Android.OS.SystemClock.ElapsedRealtime() + delay, interval, pt);
    }

    public void cancelRepeatingAlarm(int id)
    {
      if (am == null)
        am = GetSystemService(Context.AlarmService) as AlarmManager;

      // The cancel intent carries no extras; it only needs the same target and request code as the
      // scheduled one to match it.
      Intent t = new Intent(this, typeof(TimedAlarm));
      PendingIntent pt = PendingIntent.GetBroadcast(this, id, t, PendingIntentFlags.UpdateCurrent);

      am.Cancel(pt);
    }

    public void cancelAlarm(int id)
    {
      if (am == null)
        am = GetSystemService(Context.AlarmService) as AlarmManager;

      Intent t = new Intent(this, typeof(TimedAlarm));
      PendingIntent pt = PendingIntent.GetBroadcast(this, id, t, PendingIntentFlags.OneShot);

      am.Cancel(pt);
    }
  }

  [BroadcastReceiver]
  public class TimedAlarm : BroadcastReceiver
  {
    /// <summary>
    /// Returns true only when the app's process is listed with Service importance; if the process
    /// is not listed at all it returns false.
    /// </summary>
    public static bool isBackground(Context context)
    {
      ActivityManager am = context.GetSystemService(Context.ActivityService) as ActivityManager;
      foreach (var process in am.RunningAppProcesses) {
        if (process.ProcessName == context.PackageName) {
          return process.Importance == Importance.Service;
        }
      }

      return false;
    }

    public override void OnReceive(Context context, Intent intent)
    {
      string message = intent.GetStringExtra("message");
      string title = intent.GetStringExtra("title");

      Intent newIntent = new Intent(context, typeof(MainActivity));
      newIntent.SetAction(Intent.ActionMain);
      newIntent.AddCategory(Intent.CategoryLauncher);
      newIntent.PutExtra("AlarmType", title);
      newIntent.PutExtra("AlarmMessage", message);
      newIntent.SetFlags(ActivityFlags.SingleTop | ActivityFlags.NewTask);

      // The in-app callback runs only when the app is not in the background; the system
      // notification is posted in both cases.
      if (!isBackground(context)) {
        App.instance.OnAlarm(title, message);
      }

      PendingIntent pt = PendingIntent.GetActivity(context, 0, newIntent, PendingIntentFlags.OneShot);

      Notification.Builder builder = new Notification.Builder(context).SetContentIntent(pt)
        .SetContentTitle(title)
        .SetContentText(message)
        .SetSmallIcon(Resource.Drawable.icon);

      Notification n = builder.Build();
      n.Defaults = NotificationDefaults.Vibrate;

      NotificationManager nm = context.GetSystemService(Context.NotificationService) as NotificationManager;
      // Every alarm uses notification id 0, so a new notification replaces the previous one
      // instead of stacking.
      nm.Notify(0, n);
    }
  }
}
