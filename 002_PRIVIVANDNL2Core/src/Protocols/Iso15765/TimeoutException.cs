using System;
using System.Runtime.Serialization;

namespace PRIVIVAN.DNL2.Core.Protocols.Iso15765
{
    /// <summary>
    /// This is the exception that is thrown on ISO15765 Timeouts.
    /// </summary>
    public class TimeoutException : Exception
    {
        #region Private Variables

        private Iso15765Packet _packet;
        
        #endregion

        #region Public Properties

        /// <summary>
        /// Service of the stored packet; throws if the exception was built with a null packet.
        /// </summary>
        public Iso15765Service AwaitingService
        {
            get { return this._packet.Service; }
        }

        public Iso15765Packet Packet
        {
            get { return this._packet; }
        }

        #endregion

        #region Exception Constructors

        /// <summary>
        /// Standard exception constructor with the packet only.
        /// </summary>
        public TimeoutException(Iso15765Packet packet)
        {
            this.InitializeException(packet);
        }

        /// <summary>
        /// Standard exception constructor with a custom message.
        /// </summary>
        /// <param name="message"></param>
        public TimeoutException(String message, Iso15765Packet packet) :
            base(message)
        {
            this.InitializeException(packet);
        }

        /// <summary>
        /// Standard exception constructor with a custom message and an inner exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public TimeoutException(String message, Exception innerException, Iso15765Packet packet) :
            base(message, innerException)
        {
            this.InitializeException(packet);
        }

        /// <summary>
        /// Standard exception constructor for serialization/deserialization.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public TimeoutException(SerializationInfo info, StreamingContext context, Iso15765Packet packet) :
            base(info, context)
        {
            this.InitializeException(packet);
        }

        #endregion

        #region Exception Methods

        /// <summary>
        /// Custom method to option custom return data.
        /// </summary>
        /// <param name="packet"></param>
        private void InitializeException(Iso15765Packet packet)
        {
            this._packet = packet;
        }

        /// <summary>
        /// If ToString(), the default textual exception dump fails,
        /// create your own custom textual dump of an exception.
        /// Console.WriteLine(exception) will break if ToString() fails.
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            return "Timeout waiting for service [" + this._packet.Service.ToString() + "]." + Environment.NewLine +
                "The packet was: " + this._packet.ToString() + Environment.NewLine + base.ToString();
        }
        #endregion
    }

}
