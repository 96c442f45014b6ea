/*
 * Exception for a reply that never arrived, carrying one packet; both AwaitingService and the
 * message read that packet, so it must be non-null.
 */
using System;

namespace PRIVIVAN.DNL2.Core.Protocols.Iso14229
{
    [Serializable()]
    public class TimeoutException : Exception
    {
        private Iso14229Packet _packet;

        /// <summary>
        /// For SendAndWait this is the request's service, or the pending negative reply's if the
        /// wait after it expired.
        /// </summary>
        public Iso14229Service AwaitingService
        {
            get { return _packet.Service; }
        }

        public Iso14229Packet Packet
        {
            get { return _packet; }
        }

        public TimeoutException(Iso14229Packet packet)
        {
            InitializeException(packet);
        }

        public TimeoutException(string message, Iso14229Packet packet)
            : base(message)
        {
            InitializeException(packet);
        }

        public TimeoutException(string message, Exception innerException,
                                Iso14229Packet packet)
            : base(message, innerException)
        {
            InitializeException(packet);
        }

        /// <summary>
        /// The base restores message data; the packet comes from the argument.
        /// </summary>
        public TimeoutException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context, Iso14229Packet packet)
            : base(info, context)
        {
            InitializeException(packet);
        }


        private void InitializeException(Iso14229Packet packet)
        {
            _packet = packet;
        }

        /// <summary>
        /// Prints the service, the packet in hex and the base exception text.
        /// </summary>
        public override string ToString()
        {
            return "Timeout waiting for service [" + _packet.Service.ToString() + "]." + 
                Environment.NewLine + "The packet was: " + _packet.ToString() + Environment.NewLine +
                base.ToString();
        }

        
    }
}
