namespace PRIVIVAN.DNL2.Core.EndPoints
{
	using System;
	using System.Collections.Generic;
	using System.IO.Ports;
	using System.Linq;
	using System.Reflection;
	using System.Threading;

	/// <summary>
	/// The attribute strings name the static methods GetDeviceInfo and GetDeviceLocations, so
	/// renaming either method means updating these strings too. StateChanged is the event that
	/// EndPoint.ListenForStateChanges binds; a serial port gives no plug notice, so it is never raised.
	/// </summary>
	[EndPoint.StateChangeEventAttribute("StateChanged")]
	[EndPoint.QueryEndPointInfoAttribute("GetDeviceInfo")]
	[EndPoint.QueryLocationAttribute("GetDeviceLocations")]
	[EndPoint.ConfigSectionName("endPoints/SerialEndPoint")]
	public class SerialEndPoint : BaseEndPoint
	{
		/// <summary>
		/// The serial port object associated with this end point.
		/// </summary>
		private SerialPort _serialPort;

		/// <summary>
		/// Used to synchronize the on data recieved function.
		/// </summary>
		private object _onDataReceivedLock;

		private static event EndPoint.EndPointStateChangeDelegate StateChanged;

		/// <summary>
		/// Gets a value if the end point is connected.
		/// </summary>
		public override bool Connected
		{
			get { return (_serialPort != null && _serialPort.IsOpen); }
		}

		/// <summary>
		/// Opens the port.
		/// </summary>
		public override void Connect(EndPointInfo endPointInfo)
		{
			// endPointInfo.EndPointSpecific must be a SerialEndPoint.EndPointSpecificInfo. Any
			// other type makes the cast below yield null, and building the port then throws.
			base.PreConnect(endPointInfo);

			// Init onDataRecievedLock which protects threads entering _serialPort_DataReceived()
			_onDataReceivedLock = new object();

			// Get the given serial port deviceInfo
			EndPointSpecificInfo deviceInfo = endPointInfo.EndPointSpecific as EndPointSpecificInfo;

			//Set port to device
			_serialPort = new SerialPort(endPointInfo.ConnectionString, deviceInfo.BaudRate, deviceInfo.Parity, deviceInfo.DataBits, deviceInfo.StopBits);

			//Open SIB/port
			_serialPort.Open();
			Thread.Sleep(30);
			_serialPort.BaseStream.Flush();

			// Register Receive Handler
			_serialPort.DataReceived += new SerialDataReceivedEventHandler(_serialPort_DataReceived);
			_serialPort.ErrorReceived += new SerialErrorReceivedEventHandler(_serialPort_ErrorReceived);

			// If Open throws, this is never reached and _serialPort keeps the unopened port, so
			// Connected stays false.
			base.PostConnect(endPointInfo);
		}

		/// <summary>
		/// Disconnects and closes this serial end point.
		/// </summary>
		public override void Disconnect()
		{
			base.PreDisconnect();

			// Disconnect needs a prior Connect, since _serialPort is dereferenced here. When the
			// port is already closed, the handlers stay attached and the field is kept.
			if (_serialPort.IsOpen)
			{
				// Reset the port's read timeout
				_serialPort.ReadTimeout = 0;
				//First turn off data recieved handler
				_serialPort.DataReceived -= _serialPort_DataReceived;
				// Handlers come off before Close and before the field is cleared, because
				// _serialPort_DataReceived reads through _serialPort.
				_serialPort.ErrorReceived -= _serialPort_ErrorReceived;
				lock (_onDataReceivedLock)
				{
					//Close serialport
					_serialPort.Close();
					//Dispose of our serial port
					_serialPort = null;
				}
			}

			base.PostDisconnect();
		}

		/// <summary>
		/// Sends the given data and returns immediately.
		/// </summary>
		public override void Send(byte[] data)
		{
			this.Send(data, -1);
		}

		/// <summary>
		/// Sends the given data and returns immediately.
		/// </summary>
		public override void Send(byte[] data, int timeout)
		{
			// Both branches give timeout. SerialPort accepts only -1 (infinite) or a positive
			// value here. Zero or another negative number throws ArgumentOutOfRangeException
			// before anything is written.
			_serialPort.WriteTimeout = timeout == -1 ? -1 : timeout;
			// If the timeout expires, Write throws TimeoutException and the trace below is not
			// logged.
			_serialPort.Write(data, 0, data.Length);

			// The lambda defers the hex conversion until NLog finds Trace enabled for this logger.
			DNL2.Core.Log.GetComLog().Log(NLog.LogLevel.Trace, () => "EndPoint Tx: " + DNL2.Core.Utility.ToHexString(data));
		}

		/// <summary>
		/// Flushes the serial port's buffers.
		/// </summary>
		public override void FlushReceiveBuffers()
		{
			// Both the driver's input and the local buffer filled by _serialPort_DataReceived must
			// be cleared. Work items already queued may still raise DataAvailable afterwards.
			_serialPort.DiscardInBuffer();
			ClearDataBuffer();
		}
			

		/// <summary>
		/// Gets all device locations under this end point.
		/// </summary>
		public static List<EndPointInfo> GetDeviceLocations()
		{
			List<EndPointInfo> portInfo = new List<EndPointInfo>();
			string[] portNames = SerialPort.GetPortNames();

			//Build port info list
			foreach (string p in portNames)
				portInfo.Add(new EndPointInfo(p, null));

			return portInfo;
		}

		/// <summary>
		/// Gets the device information from the given location.
		/// </summary>
		public static EndPointInfo GetDeviceInfo(string location, Dictionary<string, string> args)
		{
			// Initialize defaults
			int baudRate = 0;
			int dataBits = 0;
			Parity parity = Parity.Even;
			StopBits stopBits = StopBits.None;

			// Get endpoint specific info by reflection
			List<PropertyInfo> pi = PRIVIVAN.DNL2.Core.DNLReflection.GetPropertiesWithAttributeType(typeof(EndPointSpecificInfo), typeof(PRIVIVAN.DNL2.Core.PRIVIVANNameAttribute));
			// Each property's PRIVIVANNameAttribute name is the key into args, and a missing key
			// throws KeyNotFoundException. Example: BaudRate "9600", DataBits "8", Parity "None"
			// and StopBits "1" give 9600, 8, Parity.None and StopBits.One.
			foreach (var p in pi)
			{
				// Map endpointspecific info to properties
				List<PRIVIVANNameAttribute> atts = PRIVIVAN.DNL2.Core.DNLReflection.GetTypedAttributes<PRIVIVANNameAttribute>(typeof(EndPointSpecificInfo), p.Name);
				if (p.Name == "BaudRate")
					baudRate = EndPointSpecificInfo.BaudRateFromString(args[atts[0].Name]);
				else if (p.Name == "DataBits")
					dataBits = EndPointSpecificInfo.DataBitsFromString(args[atts[0].Name]);
				else if (p.Name == "Parity")
					parity = EndPointSpecificInfo.ParityFromString(args[atts[0].Name]);
				else if (p.Name == "StopBits")
					stopBits = EndPointSpecificInfo.StopBitsFromString(args[atts[0].Name]);
			}

			return new EndPointInfo(location, new EndPointSpecificInfo(baudRate, parity, dataBits, stopBits));
		}

		public static EndPointInfo GetDeviceInfo(string location, int baudRate, Parity parity, int dataBits, StopBits stopBits)
		{
			return new EndPointInfo(location, new EndPointSpecificInfo(baudRate, parity, dataBits, stopBits));
		}

		void _serialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
		{
			Log.GetLibLog().Error("Serial port error: " + e.EventType.ToString());
		}

		/// <summary>
		/// Processes data received by the given serial port.
		/// </summary>
		private void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			//Lock out multithreaded access
			lock (_onDataReceivedLock)
			{
				if (_serialPort == null || !_serialPort.IsOpen)
					return;

				// Read all data as the event can sometimes fire late. (e.g. response bytes < message bytes)
				byte[] data = new byte[_serialPort.BytesToRead];
				// All bytes pending now are read at once, so one event may carry several messages
				// or part of one. The lock keeps buffer writes in arrival order, and each queued
				// work item gets its own array.
				_serialPort.Read(data, 0, data.Length);

				// Taking a hint from the Bluetooth end point code, also push all read data into a local buffer.
				// This makes reads match up to the calling engine
				WriteToDataBuffer(data);

				// Need to queue this even so NotifyDataAvailable isn't blocking
				ThreadPool.QueueUserWorkItem((state) => { OnDataAvailable(this, new EndPointDataAvailableEventArgs(data)); });
				
			} //End lock		
		}//End _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)


		#region Endpoint Specific Class

		/// <summary>
		/// Class which holds all details related to this end point.
		/// </summary>
		public class EndPointSpecificInfo
		{
			#region Private Properties

			private int _baudRate;
			private Parity _parity;
			private int _dataBits;
			private StopBits _stopBits;

			#endregion

			#region Public Properties

			/// <summary>
			/// Gets a reference to the baud rate for this end point.
			/// </summary>
			[PRIVIVANName("BaudRate")]
			public int BaudRate
			{
				get { return _baudRate; }
			}

			/// <summary>
			/// Gets a reference to the parity for this end point.
			/// </summary>
			[PRIVIVANName("Parity")]
			public Parity Parity
			{
				get { return _parity; }
			}

			/// <summary>
			/// Gets a reference to the data bits for this end point.
			/// </summary>
			[PRIVIVANName("DataBits")]
			public int DataBits
			{
				get { return _dataBits; }
			}

			/// <summary>
			/// Gets a reference to the stop bits for this end point.
			/// </summary>
			[PRIVIVANName("StopBits")]
			public StopBits StopBits
			{
				get { return _stopBits; }
			}

			#endregion

			#region Constructors

			public EndPointSpecificInfo(int baudRate, Parity parity, int dataBits, StopBits stopBits)
			{
				_baudRate = baudRate;
				_parity = parity;
				_dataBits = dataBits;
				_stopBits = stopBits;
			}

			#endregion

			#region Utility Functions

			/// <summary>
			/// Convert.ToInt32 returns 0 for null and throws FormatException for non-numeric text.
			/// </summary>
			public static int BaudRateFromString(string value)
			{
				return Convert.ToInt32(value);
			}

			/// <summary>
			/// This is an exact, case-sensitive match on the Parity member names. Anything else,
			/// null included, throws ArgumentException.
			/// </summary>
			public static Parity ParityFromString(string value)
			{
				if (value == "Even")
					return Parity.Even;
				else if (value == "Mark")
					return Parity.Mark;
				else if (value == "None")
					return Parity.None;
				else if (value == "Odd")
					return Parity.Odd;
				else if (value == "Space")
					return Parity.Space;
				else
					throw new ArgumentException();
			}

			public static int DataBitsFromString(string value)
			{
				return Convert.ToInt32(value);
			}

			/// <summary>
			/// Accepts "1", "1.5", "2" and "None". Member names such as "One" throw
			/// ArgumentException.
			/// </summary>
			public static StopBits StopBitsFromString(string value)
			{
				if (value == "1")
					return StopBits.One;
				else if (value == "1.5")
					return StopBits.OnePointFive;
				else if (value == "None")
					return StopBits.None;
				else if (value == "2")
					return StopBits.Two;
				else
					throw new ArgumentException();
			}

			#endregion
		}

		#endregion
	}
}
