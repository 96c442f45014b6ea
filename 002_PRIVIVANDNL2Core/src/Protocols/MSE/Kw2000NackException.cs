using System;

using System.Runtime.Serialization;
using PRIVIVAN.DNL2.Core.Protocols.Keyword2000;

namespace PRIVIVAN.DNL2.Core.Protocols.MSE
{
    /// <summary>
    /// Exception used to signal a negative acknowledge for an MSE packet
    /// </summary>
    public class Kw2000NackException : Exception
    {
        /// <summary>
        /// NACK Reason Codes
        /// </summary>
        public enum NackReason : byte
        {
            /// <summary>
            /// SubFunction not supported - Invalid Format
            /// </summary>
            SubFunctionNotSupported_InvalidFormat = 0x12,
            /// <summary>
            /// Conditions not correct
            /// </summary>
            ConditionNotCorrect = 0x22,
            /// <summary>
            /// Download not allowed
            /// </summary>
            DownloadNotAccepted = 0x40,
            /// <summary>
            /// Incorrect byte count during a block transfer
            /// </summary>
            IncorrectByteCountDuringBlockTransfer = 0x79,
            /// <summary>
            /// Time interval betweet a SecurityAccess Request message and a SendKey message has not expired since the last failed attempt.
            /// </summary>
            RequiredTimeDelayNotExpired = 0x37,
            /// <summary>
            /// Security access requested but not given
            /// </summary>
            SecurityAccessDenied_Required = 0x33, //invalidSecurityAccessDenied
            /// <summary>
            /// Key sent didm't match the key in the ECU/node
            /// </summary>
            InvalidKey = 0x35,
            /// <summary>
            /// Out of range request, or unsupported
            /// </summary>
            RequestOutOfRange = 0x31,
            /// <summary>
            /// Can't program a fixed memory service
            /// </summary>
            CanNotDownloadToSpecifiedAddress = 0x42,
            /// <summary>
            /// Can't read requested number of bytes
            /// </summary>
            CanNotUploadNumberOfBytesRequested = 0x53,
            /// <summary>
            /// Operation Pending
            /// </summary>
            OperationPending = 0x78


        }

        private MSEPacket _nackPacket;
        private MSEPacket _packetNacked;
        private NackReason _reason;
        
        /// <summary>
        /// The condition/reason for the nack.
        /// </summary>
        public NackReason Reason 
        { 
            get { return _reason; }
        }
        
        /// <summary>
        /// Packet that was NACKed
        /// </summary>
        public MSEPacket PacketNacked
        {
            get { return _packetNacked; }
        }
        
        /// <summary>
        /// NACK Packet received
        /// </summary>
        public MSEPacket NackPacket
        {
            get { return _nackPacket; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="nackPacket">NACK packet received</param>
        /// <param name="packetNacked">Packet that was NACKed (Negative Acknowledged)</param>
        public Kw2000NackException(MSEPacket nackPacket, MSEPacket packetNacked) { InitializeException(nackPacket, packetNacked); }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="nackPacket">NACK packet received</param>
        /// <param name="packetNacked">Packet that was NACKed (Negative Acknowledged)</param>
        public Kw2000NackException(string message, MSEPacket nackPacket, MSEPacket packetNacked) : base(message) { InitializeException(nackPacket, packetNacked); }
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="innerException">Inner exception object</param>
        /// <param name="nackPacket">NACK packet received</param>
        /// <param name="packetNacked">Packet that was NACKed (Negative Acknowledged)</param>
        public Kw2000NackException(string message, Exception innerException, MSEPacket nackPacket, MSEPacket packetNacked) : base(message, innerException) { InitializeException(nackPacket, packetNacked); }
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="info">Serialization info object</param>
        /// <param name="context">Streaming context</param>
        /// <param name="nackPacket">NACK packet received</param>
        /// <param name="packetNacked">Packet that was NACKed (Negative Acknowledged)</param>
        public Kw2000NackException(SerializationInfo info, StreamingContext context, MSEPacket nackPacket, MSEPacket packetNacked) : base(info, context) { InitializeException(nackPacket, packetNacked); }

        //Fill reason member
        private void InitializeException(MSEPacket nackPacket, MSEPacket packetNacked)
        {
            _nackPacket = nackPacket;
            _packetNacked = packetNacked;
            // Reason is the third payload byte. For a packet built from received bytes, Payload
            // starts with the service byte itself, so this is the third byte of the frame.
            // nackPacket needs at least 3 payload bytes, or construction throws.
            _reason = (NackReason)nackPacket.Payload[2];            
        }
        
        /// <summary>
        /// String representation of object
        /// </summary>
        /// <returns>String</returns>
        public override string ToString()
        {
            // Convert known numeric negative acknowledge errors to a readable format
            int reason = 0;
            // Enum.ToString returns the number for codes without a name, and only then does
            // TryParse succeed and switch the text to hex. E.g. an undefined 126 becomes 0x7E,
            // while named codes show their name.
            string negativeAcknowledgeReason = _reason.ToString (); 
            if (int.TryParse(negativeAcknowledgeReason, out reason)) negativeAcknowledgeReason = "0x" +  reason.ToString("X2");
 
            // packetNacked must not be null here, since its service and bytes are printed twice.
            return "Negative Acknowledge to service [" + _packetNacked.Service.ToString () + "]." + Environment.NewLine + "The reason is: " + negativeAcknowledgeReason  + "." + Environment.NewLine + "The packet Nacked was: " + _packetNacked.ToString() + " [" + _packetNacked.Service.ToString() + "]" +  Environment.NewLine + base.ToString();
        }
    }
}
