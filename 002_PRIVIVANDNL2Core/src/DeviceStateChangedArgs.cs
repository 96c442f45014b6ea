namespace PRIVIVAN.DNL2.Core
{
	using System;

	/// <summary>
	/// Carries the new state of an end point or com link.
	/// </summary>
	public class DeviceStateChangedArgs : EventArgs
	{
		public DeviceState State { get; private set; }

		public DeviceStateChangedArgs(DeviceState state)
		{
			State = state;
		}
	}
}
