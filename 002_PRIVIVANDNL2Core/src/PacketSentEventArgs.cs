namespace PRIVIVAN.DNL2.Core
{
	using System;

	/// <summary>
	/// Carries an echo of a packet sent over a com link or protocol engine.
	/// </summary>
	public class PacketSentEventArgs : EventArgs
	{
		public IPacket Data { get; private set; }

		public PacketSentEventArgs(IPacket data)
		{
			Data = data;
		}
	}
}
