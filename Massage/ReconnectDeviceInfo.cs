using System;
using Massage.BLE;

namespace Massage
{
	/// <summary>
	/// One device being reconnected: until when to try, and whether the session resumes after.
	/// </summary>
	public class ReconnectDeviceInfo
	{
		public BLEDeviceBase device;
		public DateTime endTime;
		public bool resumeWorkingAfterConnect;
	}
}
