namespace PRIVIVAN.DNL2.Core
{
	/// <summary>
	/// Represents an object that implements the IPacket interface.
	/// </summary>
	public interface IPacket
	{
		/// <summary>
		/// Gets the raw packet associated with this object.
		/// </summary>
		byte[] Packet { get; }

		/// <summary>
		/// Gets the payload associated with this object.
		/// </summary>
		byte[] Payload { get; }
	}
}
