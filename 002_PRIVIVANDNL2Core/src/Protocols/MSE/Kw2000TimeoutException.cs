using System;

using System.Runtime.Serialization;

namespace PRIVIVAN.DNL2.Core.Protocols.MSE
{
    /// <summary>
    /// An exception type for failure to acknowledge (timeout)
    /// </summary>
    public class Kw2000TimeoutException : Exception
    {
        //Print the service waiting for
        //Print the raw standard packet
        private MSEPacket _packet;

        /// <summary>
        /// Timeout awaiting acknowledge for the following service
        /// </summary>
        public Service AwaitingService
        {
            get
            {
                // When MSEEngine times out after an OperationPending reply, it passes the last
                // pending NACK received. The service here is then NegativeAcknowlege rather than
                // the service of the request.
                return _packet.Service;
            }
        }

        /// <summary>
        /// The packet that could not be acknowledged
        /// </summary>
        public MSEPacket Packet
        {
            get { return _packet; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="packet">The packet that could not be acknowledged</param>
        public Kw2000TimeoutException(MSEPacket packet) { InitializeException(packet); }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="packet">The packet that could not be acknowledged</param>
        public Kw2000TimeoutException(string message, MSEPacket packet) : base(message) { InitializeException(packet); }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="innerException">Inner exception object</param>
        /// <param name="packet">The packet that could not be acknowledged</param>
        public Kw2000TimeoutException(string message, Exception innerException, MSEPacket packet) : base(message, innerException) { InitializeException(packet); }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="info">Serialization info object</param>
        /// <param name="context">Streaming context</param>
        /// <param name="packet">The packet that could not be acknowledged</param>
        public Kw2000TimeoutException(SerializationInfo info, StreamingContext context, MSEPacket packet) : base(info, context) { InitializeException(packet); }

        //Fill Packet member
        private void InitializeException(MSEPacket packet)
        {
            // The serialization constructor takes the packet as a separate argument; nothing is
            // read back from the SerializationInfo for it.
            _packet = packet;
        }

        /// <summary>
        /// String representation of object
        /// </summary>
        /// <returns>String</returns>
        public override string ToString()
        {
            // Packet must not be null; both its service and raw bytes are printed.
            return "Timeout waiting for service [" + _packet.Service.ToString() + "]." + Environment.NewLine + "The packet was: " + _packet.ToString() + Environment.NewLine + base.ToString();
        }
    }
}
