/*
 * Base console with no-op enable and disable hooks and an OnUpdate that returns true.
 */
namespace Massage.BLE {
	public class RemoteConsole
	{
		public RemoteConsole ()
		{
		}	

		public virtual void OnEnable() {
		}

		public virtual void OnDisable() {
		}

		public virtual bool OnUpdate(object data) {
			return true;
		}
	}
}
