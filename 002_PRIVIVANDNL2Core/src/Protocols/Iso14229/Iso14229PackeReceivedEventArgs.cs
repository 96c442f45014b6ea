/*
 * Wraps a received Iso14229Packet, exposed typed in Packet and also passed to the base.
 */
namespace PRIVIVAN.DNL2.Core.Protocols.Iso14229
{
    public class Iso14229PackeReceivedEventArgs :PacketReceivedEventArgs
    {
        public Iso14229Packet Packet;
        public Iso14229PackeReceivedEventArgs(Iso14229Packet packet):base (packet)
        {
            Packet = packet;
        }
    }
}
