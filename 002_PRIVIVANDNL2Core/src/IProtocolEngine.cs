namespace PRIVIVAN.DNL2.Core
{
	using System;

	/// <summary>
	/// Defines the protocol type for the given engine.
	/// </summary>
	public enum EngineType
	{
		/// <summary>
		/// Values are implicit, counting from 0 in this order (CAN is 0, MSE is 5). Inserting or
		/// reordering members renumbers the ones after it, which changes any value that was stored
		/// or compared as an integer.
		/// </summary>
		CAN,
		Iso15765,
		Iso14229,
		J1939,
		KW2000,
		MSE
	}
	
	/// <summary>
	/// Represents an object which can be considered a communication protocol.
	/// </summary>
	/// <remarks>
	/// Protocols can be added to the system by implementing this interface.
	/// </remarks>
	public interface IProtocolEngine
	{
		/// <summary>
		/// Gets a reference to the protocol engine's communication link.
		/// </summary>
		IComLink COMLink { get; }

		/// <summary>
		/// Gets a reference to the protocol engine's underlying protocol.
		/// </summary>
		EngineType EngineType { get; }

		/// <summary>
		/// Sets up this protocol engine with the given end point and startup.
		/// </summary>
		void Initialize(IComLink link, IEngineStartup startup);

		/// <summary>
		/// Occurs when a packet is received over the protocol engine.
		/// </summary>
		event EventHandler<PacketReceivedEventArgs> PacketReceived;

		/// <summary>
		/// Occurs when a packet is sent over the protocol engine.
		/// </summary>
		event EventHandler<PacketSentEventArgs> PacketSent;

		/// <summary>
		/// Sends the given packet.
		/// </summary>
		/// <param name="packet">The packet to send.</param>
		void Send(IPacket packet);

		/// <summary>
		/// Closes/releases all resources associated with the protocol engine.
		/// </summary>
		void Dispose();
	}
}
