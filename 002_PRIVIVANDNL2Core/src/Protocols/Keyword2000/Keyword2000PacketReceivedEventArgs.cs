/*
 * Event arguments that expose a received Keyword2000Packet. The class derives straight from
 * EventArgs, so it is a separate type from the PacketReceivedEventArgs that Keyword2000Engine
 * raises.
 */
using System;
using PRIVIVAN.DNL2.Core.Protocols;

namespace PRIVIVAN.DNL2.Core.Protocols.Keyword2000
{
    public class Keyword2000PacketReceivedEventArgs : EventArgs
    {
        private Keyword2000Packet _packet;

        public Keyword2000Packet Packet { get { return _packet; } }

        public Keyword2000PacketReceivedEventArgs(Keyword2000Packet packet)
        {
            _packet = packet;
        }
    }
}
