/*
 * Contract to schedule an optionally repeating alarm and to cancel one by title.
 */
using System;

namespace Massage
{
    public interface IAlarmManager
    {
        void CreateAlarm(DateTime alarmTime, string title, string msg, bool repeat, TimeSpan repeatTime);
        void CancelAlarm(string title);
    }
}
