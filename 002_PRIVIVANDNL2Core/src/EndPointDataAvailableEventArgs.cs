namespace PRIVIVAN.DNL2.Core
{
	using System;

	/// <summary>
	/// Carries the bytes an end point has just received.
	/// </summary>
	public class EndPointDataAvailableEventArgs : EventArgs
	{
		public byte[] Data { get; private set; }

		public EndPointDataAvailableEventArgs(byte[] data)
		{
			Data = data;
		}
	}
}
