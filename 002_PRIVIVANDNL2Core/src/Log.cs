namespace PRIVIVAN.DNL2.Core
{
	using NLog;

	/// <summary>
	/// The library's NLog loggers: library events, raw end point traffic, CAN frames and J1939.
	/// </summary>
	public static class Log
	{
		public static Logger GetLibLog() { return LogManager.GetLogger("DNL2.Lib"); }
		public static Logger GetComLog() { return LogManager.GetLogger("DNL2.Com"); }
		public static Logger GetCANLog() { return LogManager.GetLogger("DNL2.CAN"); }
		public static Logger GetJ1939Log() { return LogManager.GetLogger("DNL2.J1939"); }
	}
}
