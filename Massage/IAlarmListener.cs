/*
 * Callback contract for receiving an alarm and for reacting when its notification is tapped.
 */
namespace Massage
{
    public interface IAlarmListener
    {
        // アラーム通知
        void OnAlarm(string alarmType, string alarmMessage);
        // 通知タップ時
        void OnAlarmTapped(string alarmType, string alarmMessage);
    }
}
