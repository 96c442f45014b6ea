/*
 * Exception thrown for a KWP2000 negative response. It holds the NACK packet, the request it
 * answered, and a reason code read from byte 1 of the NACK payload; byte 0 of that payload is the
 * rejected request service, as Keyword2000Engine matches it. NackReason names some codes, and
 * other values are still cast into the enum. ToString puts the service, the reason and the
 * rejected packet's bytes in front of the base exception text.
 */
using System;
using System.Runtime.Serialization;

namespace PRIVIVAN.DNL2.Core.Protocols.Keyword2000
{
    public class Kw2000NackException : Exception
    {
        public enum NackReason : byte
        {

            SubFunctionNotSupported_InvalidFormat = 0x12,
            ConditionNotCorrect = 0x22,
            DownloadNotAccepted=0x40,
            IncorrectByteCountDuringBlockTransfer=0x79,
            RequiredTimeDelayNotExpired=0x37,
            SecurityAccessDenied_Required=0x33,
            InvalidKey=0x35,
            RequestOutOfRange=0x31,
            CanNotDownloadToSpecifiedAddress=0x42,
            CanNotUploadNumberOfBytesRequested=0x53,
            OperationPending=0x78
        }

        private Keyword2000Packet _nackPacket;
        private Keyword2000Packet _packetNacked;
        private NackReason _reason;

        public NackReason Reason { get { return _reason; } }

        public Keyword2000Packet PacketNacked
        {
            get { return _packetNacked; }
        }

        public Keyword2000Packet NackPacket
        {
            get { return _nackPacket; }
        }

        public Kw2000NackException(Keyword2000Packet nackPacket, Keyword2000Packet packetNacked)
        {
            InitializeException(nackPacket, packetNacked);
        }

        public Kw2000NackException(string message, Keyword2000Packet nackPacket, Keyword2000Packet packetNacked)
            : base(message)
        {
            InitializeException(nackPacket, packetNacked);
        }

        public Kw2000NackException(string message, Exception innerException, Keyword2000Packet nackPacket, Keyword2000Packet packetNacked)
            : base(message, innerException)
        {
            InitializeException(nackPacket, packetNacked);
        }

        public Kw2000NackException(SerializationInfo info, StreamingContext context, Keyword2000Packet nackPacket, Keyword2000Packet packetNacked)
            : base(info, context)
        {
            InitializeException(nackPacket, packetNacked);
        }

        private void InitializeException(Keyword2000Packet nackPacket, Keyword2000Packet packetNacked)
        {
            this._nackPacket = nackPacket;
            this._packetNacked = packetNacked;
            // Needs a non-null NACK packet with at least two payload bytes; otherwise every
            // constructor throws here.
            this._reason = (NackReason)nackPacket.Payload[1];
        }

        public override string ToString()
        {
            int val = 0;
            string reason = this._reason.ToString();

            // Enum.ToString gives decimal digits for a value without a name, so such values are
            // shown in hex instead. For example, 0x11 becomes "17" and then "0x11".
            if (Int32.TryParse(reason, out val))
                reason = "0x" + val.ToString("X2");

            // Needs a non-null packetNacked, since its Service and bytes are printed.
            return "Negative Acknowledge to service [" + this._packetNacked.Service.ToString() + "]." + Environment.NewLine
                + "The reason is: " + reason + "." + Environment.NewLine
                + "The packet Nacked was: " + this._packetNacked.ToString() + " [" + this._packetNacked.Service.ToString() + "]" + Environment.NewLine
                + base.ToString();

        }

    }
}
