/*
 * Event arguments that give the decoded CANPacket both to the base class and as a typed Packet
 * field.
 */
using PRIVIVAN.DNL2.Core.Protocols;

namespace PRIVIVAN.DNL2.Core.Protocols
{
    public class CANPackeReceivedEventArgs: PacketReceivedEventArgs
    {
        public CANPacket Packet;
        public CANPackeReceivedEventArgs(CANPacket packet)
            :
            base(packet)
        {
            Packet = packet;
        }
    }


   
}
