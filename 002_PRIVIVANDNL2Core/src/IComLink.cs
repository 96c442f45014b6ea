namespace PRIVIVAN.DNL2.Core
{
	using System;
	using EndPoints;

	/// <summary>
	/// Represents a communcation link which Protocol Engines can connect to.
	/// </summary>
	public interface IComLink
	{
		/// <summary>
		/// Gets a value indicating if this device is connected.
		/// </summary>
		bool Connected { get; }

		/// <summary>
		/// Gets a reference to the active protocol engine.
		/// </summary>
		IProtocolEngine ActiveEngine { get; }

		/// <summary>
		/// Gets a reference to the connected device's information.
		/// </summary>
		EndPointInfo ConnectedDeviceInfo { get; }

		/// <summary>
		/// Occurs if the endpoint enecounters a device state change.
		/// </summary>
		event EventHandler<DeviceStateChangedArgs> DeviceStateChanged;

		/// <summary>
		/// Connects the serial port to the given info.
		/// </summary>
		void Connect(EndPointInfo devInfo);

		/// <summary>
		/// Closes the connection to the serial port.
		/// </summary>
		void Disconnect();

		/// <summary>
		/// The type of end point that backs this com link.
		/// </summary>
		Type EndPointType { get; }

		/// <summary>
		/// Receives the given number of bytes in a non-blocking manner.
		/// </summary>
		IPacket Receive();

		/// <summary>
		/// Sends the given data and returns immediately.
		/// </summary>
		void Send(IPacket data);

		/// <summary>
		/// Sends the given command, flag, and data as a CMD + Flag + Data packet.
		/// </summary>
		void Send(byte flag, byte[] data);

		/// <summary>
		/// Occurs when the end point has new data available to be read.
		/// </summary>
		event EventHandler<PacketReceivedEventArgs> DataReceived;

		/// <summary>
		/// Occurs when a packet is sent supplying an echo of what was sent.
		/// </summary>
		event EventHandler<PacketSentEventArgs> DataSent;

		/// <summary>
		/// Connects the com link's protocol engine to the given engine type.
		/// </summary>
		EngineType GetProtocolEngine<EngineType>(IEngineStartup startup) where EngineType : class, IProtocolEngine, new();

		/// <summary>
		/// Flushes the internal receive buffer and endpoint (if possible).
		/// </summary>
		void FlushReceiveBuffers();
	}
}
