namespace PRIVIVAN.DNL2.Core
{
	using System;

	/// <summary>
	/// Delegate prototype which handles processing of data received by the underlying endpoint/com link.
	/// </summary>
	public delegate void DataReceivedDelegate(object sender, PacketReceivedEventArgs e);
}
