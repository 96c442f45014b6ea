namespace PRIVIVAN.DNL2.Core
{
	/// <summary>
	/// Denotes the connection state of an endpoint or communication link.
	/// </summary>
	public enum DeviceState
	{
		/// <summary>
		/// The device is disconnected or lost.
		/// </summary>
		DeviceLost,
		/// <summary>
		/// The device is connected or been restored.
		/// </summary>
		DeviceRestored
	}
}
