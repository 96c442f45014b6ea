/*
 * Wraps a received Iso15765Packet, exposed typed in Packet and also handed to the base.
 */
namespace PRIVIVAN.DNL2.Core.Protocols.Iso15765
{
    public class Iso15765PackeReceivedEventArgs :PacketReceivedEventArgs
    {
        public Iso15765Packet Packet;
        public Iso15765PackeReceivedEventArgs(Iso15765Packet packet):base (packet)
        {
            Packet = packet;
        }
    }
}
