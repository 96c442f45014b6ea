namespace PRIVIVAN.DNL2.Core
{
	using System;

	/// <summary>
	/// Carries a packet received over a com link or protocol engine.
	/// </summary>
	public class PacketReceivedEventArgs : EventArgs
	{
		public IPacket Data { get; private set; }

		public PacketReceivedEventArgs(IPacket data)
		{
			Data = data;
		}
	}
}
