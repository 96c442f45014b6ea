namespace PRIVIVAN.DNL2.Core.EndPoints
{
	using System;
	using System.Threading;
	using PRIVIVAN.DNL2.Core.Data;

	/// <summary>
	/// Common part of the end points: the DataAvailable/DeviceStateChanged events and a local
	/// receive buffer that the end point's reader fills and Receive reads from.
	/// </summary>
	public abstract class BaseEndPoint : IComEndPoint
	{
		public event EventHandler<EndPointDataAvailableEventArgs> DataAvailable;
		public event EventHandler<DeviceStateChangedArgs> DeviceStateChanged;

		private BufferedData _dataBuffer = new BufferedData();

		public abstract bool Connected { get; }

		/// <summary>
		/// Bytes received and not yet taken by Receive.
		/// </summary>
		public int BytesAvailable
		{
			get { return _dataBuffer.BytesAvailable; }
		}

		public abstract void Connect(EndPointInfo endPointInfo);
		public abstract void Disconnect();
		public abstract void Send(byte[] data);
		public abstract void Send(byte[] data, int timeout);
		public abstract void FlushReceiveBuffers();

		/// <summary>
		/// Blocks until numBytes have arrived and returns them; timeout in ms, -1 waits without limit.
		/// </summary>
		public byte[] Receive(int numBytes, int timeout)
		{
			int start = Environment.TickCount;
			while (_dataBuffer.BytesAvailable < numBytes)
			{
				if (timeout != -1 && Environment.TickCount - start >= timeout)
					throw new TimeoutException("Timeout waiting for " + numBytes.ToString() + " bytes (" + _dataBuffer.BytesAvailable.ToString() + " available)");
				Thread.Sleep(1);
			}
			return _dataBuffer.Read(numBytes);
		}

		public virtual void Dispose()
		{
		}

		protected virtual void PreConnect(EndPointInfo endPointInfo)
		{
			ClearDataBuffer();
		}

		protected virtual void PostConnect(EndPointInfo endPointInfo)
		{
			OnDeviceStateChanged(this, new DeviceStateChangedArgs(DeviceState.DeviceRestored));
		}

		protected virtual void PreDisconnect()
		{
		}

		protected virtual void PostDisconnect()
		{
			OnDeviceStateChanged(this, new DeviceStateChangedArgs(DeviceState.DeviceLost));
		}

		protected void WriteToDataBuffer(byte[] data)
		{
			WriteToDataBuffer(data, 0, data.Length);
		}

		/// <summary>
		/// BufferedData takes at most one buffer (1024 bytes) a write, so longer data goes in pieces.
		/// </summary>
		protected void WriteToDataBuffer(byte[] data, int offset, int count)
		{
			while (count > 0)
			{
				byte[] chunk = new byte[Math.Min(count, 1024)];
				Array.Copy(data, offset, chunk, 0, chunk.Length);
				_dataBuffer.Write(chunk);
				offset += chunk.Length;
				count -= chunk.Length;
			}
		}

		protected void ClearDataBuffer()
		{
			_dataBuffer = new BufferedData();
		}

		protected void OnDataAvailable(object sender, EndPointDataAvailableEventArgs e)
		{
			EventHandler<EndPointDataAvailableEventArgs> handler = DataAvailable;
			if (handler != null)
				handler(sender, e);
		}

		protected void OnDeviceStateChanged(object sender, DeviceStateChangedArgs e)
		{
			EventHandler<DeviceStateChangedArgs> handler = DeviceStateChanged;
			if (handler != null)
				handler(sender, e);
		}
	}
}
