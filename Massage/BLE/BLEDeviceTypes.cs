/*
 * Defines error codes, connection states and the callback contract a listener implements to follow
 * a BLE device's connect, update and disconnect events.
 */
namespace Massage.BLE
{
    public enum BLEDeviceError
    {
        Unknown = -1,
        None = 0,
        TimeOut,
        BTDisable
    }

    public enum BLEDeviceState
    {
        Ready = 0,
        Connecting,
        Connected,
        Lost,
        Disconnecting
    }

    public interface IBLEDeviceBaseListener
    {
        void OnConnect(BLEDeviceBase t, BLEDeviceError error);
        void OnUpdate(BLEDeviceBase t);
        void OnDisconnect(BLEDeviceBase t, BLEDeviceError error);
    }
}
