namespace PRIVIVAN.DNL2.Core
{
	/// <summary>
	/// Defines the type which data can be processed in.
	/// </summary>
	public enum DataModeType
	{
		/// <summary>
		/// Specifies that data will be processed in interrupt mode.
		/// </summary>
		EventDriven,

		/// <summary>
		/// Specifies that data will be processed polling mode.
		/// </summary>
		Polled
	}
}
