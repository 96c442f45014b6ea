namespace PRIVIVAN.DNL2.Core
{
	using System;
	using EndPoints;

	/// <summary>
	/// Implementations may raise DataAvailable off the calling thread. SerialEndPoint raises it
	/// from the thread pool, so handlers must marshal to the UI thread before touching Windows
	/// Forms controls. Timeouts are in milliseconds, and SerialEndPoint takes -1 as no limit.
	/// </summary>
	public interface IComEndPoint : IDisposable
	{
		/// <summary>
		/// Occurs when the end point has new data available to be read.
		/// </summary>
		event EventHandler<EndPointDataAvailableEventArgs> DataAvailable;

		/// <summary>
		/// Occurs if the endpoint enecounters a device state change.
		/// </summary>
		event EventHandler<DeviceStateChangedArgs> DeviceStateChanged;

		/// <summary>
		/// Gets a value indicating if the end point is connected.
		/// </summary>
		bool Connected { get; }

		/// <summary>
		/// A public readonly count of the bytes available.
		/// </summary>
		int BytesAvailable { get; }

		/// <summary>
		/// Connects the serial port to the given info.
		/// </summary>
		void Connect(EndPointInfo endPointInfo);

		/// <summary>
		/// Closes the connection to the serial port.
		/// </summary>
		void Disconnect();

		/// <summary>
		/// Sends the given data and returns immediately.
		/// </summary>
		void Send(byte[] data);

		/// <summary>
		/// Sends the given data and returns immediately.
		/// </summary>
		/// <param name="data">The data to send.</param>
		/// <param name="timeout">Timeout in ms.</param>
		void Send(byte[] data, int timeout);

		/// <summary>
		/// Receives the given number of bytes in a blocking call with the given time out.
		/// </summary>
		byte[] Receive(int numBytes, int timeout);

		/// <summary>
		/// Flushes the end point's receive buffers.
		/// </summary>
		void FlushReceiveBuffers();
	}
}
