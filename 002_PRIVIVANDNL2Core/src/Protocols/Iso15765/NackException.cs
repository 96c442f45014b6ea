/*
 * Negative-reply exception for Iso15765 packets, holding the reply and the request it rejects.
 * Construction reads the reason from the reply's second payload byte, and ToString names the
 * reason or shows an undefined one in hex.
 */
using System;
using System.Linq;

namespace PRIVIVAN.DNL2.Core.Protocols.Iso15765
{
    // Represents a Nack we receive from the Engine/ECU.
    // Nack (Negative Acknowledge) is a response to a request
    // Normally indicates an error.
    [Serializable()]
    public class NackException : Exception
    {
        /// <summary>
        /// Values match the reply's code byte; a byte matching no member still casts to this type,
        /// unnamed.
        /// </summary>
        public enum NackReason:byte
        {
            SubFunctionNotSupported_InvalidFormat = 0x12,
            ConditionNotCorrect = 0x22,
            DownloadNotAccepted = 0x40,
            IncorrectByteCountDuringBlockTransfer = 0x79,
            RequiredTimeDelayNotExpired = 0x37,
            SecurityAccessDenied_Required=0x33,
            InvalidKey=0x35,
            RequestOutOfRange = 0x31,
            CanNotDownloadToSpecifiedAddress = 0x42,
            CanNotUploadNumberOfBytesRequested = 0x53,
            OperationPending=0x78
        }

        private Iso15765Packet _nackPacket;
        private Iso15765Packet _packetNacked;
        private NackReason _reason;

        public NackReason Reason
        {
            get { return _reason; }
        }

        public Iso15765Packet PacketNacked
        {
            get { return _packetNacked; }
        }

        public Iso15765Packet NackPacket
        {
            get { return _nackPacket; }
        }

        public NackException(Iso15765Packet nackPacket, Iso15765Packet packetNacked)
        {
            InitializeException(nackPacket, packetNacked);
        }

        public NackException(string message, Iso15765Packet nackPacket, Iso15765Packet packetNacked)
            : base(message)
        {
            InitializeException(nackPacket, packetNacked);
        }

        public NackException(string message, Exception innerException,
                                Iso15765Packet nackPacket, Iso15765Packet packetNacked)
            : base(message, innerException)
        {
            InitializeException(nackPacket, packetNacked);
        }
        /// <summary>
        /// Message state comes from the serialization info through the base; both packets come from
        /// the trailing arguments.
        /// </summary>
        public NackException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context, Iso15765Packet nackPacket, Iso15765Packet packetNacked)
            : base(info, context)
        {
            InitializeException(nackPacket, packetNacked);
        }


        private void InitializeException(Iso15765Packet nackPacket, Iso15765Packet packetNacked)
        {
            _nackPacket = nackPacket;
            _packetNacked = packetNacked;
            // Index 1 is read, with the rejected service expected at index 0; a reply with fewer
            // than two payload bytes cannot be wrapped.
            _reason = (NackReason)nackPacket.Payload[1];
        }

        public override string ToString()
        {
            int temp = 0;
            string reason = _reason.ToString();
            // An undefined code's ToString is its decimal digits, which TryParse accepts, while
            // named members do not parse. Example: 0x10 prints "16" and is rewritten to "0x10".
            if (int.TryParse(reason, out temp))
                reason = "0x" + temp.ToString("X2");

            // Reads the rejected request, so that packet must be non-null; the text ends with the
            // base exception output.
            return "Negative Acknowledge to service [" + _packetNacked.Service.ToString() + "]." +
                Environment.NewLine + "The reason is: " + reason + "." + Environment.NewLine +
                "The packet Nacked was: " + _packetNacked.ToString() + " [" + _packetNacked.Service.ToString() + "]" + Environment.NewLine + base.ToString();
        }



    }
}
