namespace PRIVIVAN.DNL2.Core.Devices
{
	using System;

	/// <summary>
	/// Command which either specifies a device command or response
	/// </summary>
	public enum SLDeviceCommand : byte
	{
		// Device Command Imps
		ReportVersion = 0x11,
		ReportId = 0x12,
		ReportInf = 0x13,
		BaudSerial = 0x1D,
		Protocol = 0x1E,
		Reboot = 0x1F,
		SendCAN = 0x21,
		ConfigCAN = 0x22,
		TraceOn = 0x23,
		TraceOff = 0x24,
		SetMask = 0x25,
		SetFilter = 0x26,
		SendCANX = 0x27,
		SoftFilter = 0x28,
		/// <summary>
		/// Asks for the system information (bootloader, hardware, application); the reply is 0x70.
		/// </summary>
		Boot = 0x30,

		CANReply = 0x31,
		CANTrace = 0x32,
		NoReply = 0x33,
		FlowControl = 0x34,
		Disconnect = 0x35,
		Reconnect = 0x36,
		BadCommand = 0x37,
		DebugBin = 0x38,
		DebugText = 0x39,
		WakeUp = 0x3A,
		Busy = 0x3B,
		CommsLost = 0x3C,

		SendIso = 0x41,
		BaudIso = 0x42,
		TimeOutIso = 0x43,
		KeysIso = 0x44,

		SendMse = 0x48,
		KeysMse = 0x49,
		InfoMse = 0x4A,
		StateMse = 0x4B,

		EcuPower = 0x50,
		/// <summary>
		/// 0x51 to 0x53 are also ReportVersionResponse, ReportIdResponse and ReportInfResponse. A
		/// received byte there cannot be told apart by enum name, and one switch cannot list two
		/// names of the same value.
		/// </summary>
		ConfigExtDevs = 0x51,
		SetExtDevs = 0x52,
		ClearExtDevs = 0x53,
		GetExtDevs = 0x54,

		// Device Response Imps
		ReportVersionResponse = 0x51,
		/// <summary>
		/// Each response is its command plus 0x40. For example, ReportId 0x12 gives
		/// ReportIdResponse 0x52, and SendIso 0x41 gives SendIsoResponse 0x81.
		/// </summary>
		ReportIdResponse = 0x52,
		ReportInfResponse = 0x53,
		BaudSerialResponse = 0x5D,
		ProtocolResponse = 0x5E,
		RebootResponse = 0x5F,
		/// <summary>
		/// 0x61 to 0x64 are shared with SendCANResponse through TraceOffResponse, so ToString or
		/// Enum.GetName on those bytes may return a log command name.
		/// </summary>
		GetLogInfo = 0x60,
		ReadLogPages = 0x61,
		EraseLogPages = 0x62,
		SetLogMode = 0x63,
		InitLogFS = 0x64,

		SendCANResponse = 0x61,
		ConfigCANResponse = 0x62,
		TraceOnResponse = 0x63,
		TraceOffResponse = 0x64,
		SetMaskResponse = 0x65,
		SetFilterResponse = 0x66,
		SendCANXResponse = 0x67,
		SoftFilterResponse = 0x68,

		DoneProgramming = 0x73,
		InvokeReflash = 0x77,
		WriteData = 0x78,

		SendIsoResponse = 0x81,
		BaudIsoResponse = 0x82,
		TimeOutIsoResponse = 0x83,
		KeysIsoResponse = 0x84,

		SendMseResponse = 0x88,
		KeysMseResponse = 0x89,
		InfoMseResponse = 0x8A,
		StateMseResponse = 0x8B,

		EcuPowerResponse = 0x90,
		ConfigExtDevsResponse = 0x91,
		SetExtDevsResponse = 0x92,
		ClearExtDevsResponse = 0x93,
		GetExtDevsResponse = 0x94
	};

	/// <summary>
	/// Enum denoting the valid mask filters for setting the horizon SLDevice
	/// </summary>
	public enum SLDeviceMask
	{
		RXM0 = 0,
		RXM1 = 1
	}

	/// <summary>
	/// Enum denoting the valid receiver filters for setting the horizon SLDevice
	/// </summary>
	public enum SLDeviceFilter
	{
		RXF0 = 0,
		RXF1 = 1,
		RXF2 = 2,
		RXF3 = 3,
		RXF4 = 4,
		RXF5 = 5
	}

	/// <summary>
	/// Represents the PRIVIVAN Serial Link External Device
	/// </summary>
	/// <seealso cref="ISLDevice"/>
	public interface ISLDevice : IComLink
	{
		/// <summary>
		/// Sends the given SLDevice command (as byte array conversion to unsigned byte), flag, and packed/stuffed data byte array (or non-stuffed, if send handler property isn't set) to the link's endpoint.
		/// </summary>
		/// <param name="command">The SLDevice command.  Cannot be a response command.</param>
		/// <param name="flag">Single byte Serial Link flag</param>
		/// <param name="data">Packed/stuffed array of bytes to send the given command</param>
		void Send(SLDeviceCommand command, byte flag, byte[] data);

		/// <summary>
		/// Sends the given SLDevice command (as byte array conversion to unsigned byte), flag, and packed/stuffed data byte array (or non-stuffed, if send handler property isn't set) to the link's endpoint.
		/// </summary>
		/// <param name="command">The SLDevice command.  Cannot be a response command.</param>
		/// <param name="data">Packed/stuffed or unstuffed array of bytes to send the given command</param>
		/// <param name="timeout">Timeout in ms</param>
		/// <returns>The response from the SLDevice, as a SLDeviceData object.</returns>
		SLDeviceData SendAndWait(SLDeviceCommand command, byte[] data, int timeout);

		/// <summary>
		/// Sets the hardware mask of the SLDevice
		/// </summary>
		/// <param name="mask">The hardware mask to set.  Can be RXM0 or RXM1.</param>
		/// <param name="value">The value to assign the given mask.</param>
		/// <param name="timeout">Timeout in ms</param>
		/// <seealso cref="ISLDevice.SendAndWait"/>
		SLDeviceData SetHardwareMask(SLDeviceMask mask, UInt32 value, int timeout);

		/// <summary>
		/// Sets the hardware filter of the SLDevice
		/// </summary>
		/// <param name="filter">The hardware filter to set.  Can be RXF0 through RXF5.</param>
		/// <param name="value">The value to assign the given filter.</param>
		/// <param name="timeout">Timeout in ms</param>
		/// <seealso cref="ISLDevice.SendAndWait"/>
		SLDeviceData SetHardwareFilter(SLDeviceFilter filter, UInt32 value, int timeout);
	}
}
