using System;
using System.Text;

namespace PRIVIVAN.DNL2.Core.Protocols.MSE
{
    /// <summary>
    /// Represents an MSE 1.0 KW2000 packet.
    /// </summary>
    public class MSEPacket : IPacket
    {
        /// <summary>
        /// Non addressing format options available.
        /// </summary>
        private MessageFormat _format;

        /// <summary>
        /// Physically addressable target's link layer address.
        /// </summary>
        private byte _targetAddress;

        /// <summary>
        /// The link layer source address of the sender.
        /// </summary>
        private byte _sourceAddress;

        /// <summary>
        /// Service: the primary message content indicator.
        /// </summary>
        private byte _service;
      
        /// <summary>
        /// Packet payload containing the message content (service specific).
        /// </summary>
        private byte[] _data;

        private LengthByteMode _lengthByteMode;

        /// <summary>
        /// Non addressing format options available.
        /// </summary>
        public MessageFormat Format
        {
            get { return _format; }
        }
        
        /// <summary>
        /// The source address of the MSEPacket.
        /// </summary>
        public byte SourceAddress
        {
            get { return _sourceAddress; }
        }

        /// <summary>
        /// The destination (target) address of the MSEPacket.
        /// </summary>
        public byte TargetAddress
        {
            get { return _targetAddress; }
        }

        /// <summary>
        /// Message content
        /// </summary>
        public byte[] Payload
        {
            get { return _data; }
        }

        /// <summary>
        /// The total packet content represented in as a byte array
        /// </summary>
        public byte[] Packet
        {
            get { return getRaw(); }
        }

        /// <summary>
        /// The service of the received packet.
        /// <remarks>Type enumeration for service types is found under the Service Namespace.</remarks>
        /// </summary>
        public Service Service
        {
            get { return (Service)_service; }
        }

        /// <summary>
        /// Flag for always, if needed, or not at all sending a length value (derived from the payload length)
        /// when creating the outgoing packet.
        /// <remarks>Includes logic to determine if actually needed.</remarks>
        /// </summary>
        public LengthByteMode LengthByteMode
        {
            get { return _lengthByteMode; }
            set { _lengthByteMode = value; }
        }

        /// <summary>
        /// Constructor for MSE Packet.
        /// </summary>
        /// <param name="service">The service type of the packet.</param>
        /// <param name="data">The payload of the packet (service specific).</param>
        public MSEPacket(MessageFormat header, byte target, byte source, byte length, Service service, Byte[] data)
        {
            this.LengthByteMode = LengthByteMode.AlwaysSend;
            _format = header;

            _targetAddress = target;
            _sourceAddress = source;
            _service = (byte)service;
            // The caller's array is copied, so later changes to it do not affect the packet.
            _data = new byte[data.Length];
            data.CopyTo(_data, 0);
        }

        /// <summary>
        /// Constructor for MSE Packet.
        /// </summary>
        /// <param name="service">The service type of the packet.</param>
        /// <param name="data">The payload of the packet (service specific).</param>
        public MSEPacket(MessageFormat header, byte target, byte source, Service service, Byte[] data)
        {
            this.LengthByteMode = LengthByteMode.OnlySendIfNeeded;
            _format = header;

            _targetAddress = target;
            _sourceAddress = source;
            _service = (byte)service;
            //let the length be determined by the InformationLength calculated from the payload length.
            _data = new byte[data.Length];
            data.CopyTo(_data, 0);
        }
        
        /// <summary>
        /// Constructor for MSE Packet with no address information.
        /// </summary>
        /// <param name="service">The service type of the packet.</param>
        /// <param name="data">The payload of the packet (service specific).</param>
        public MSEPacket(Service service, params Byte[] data)
        {
            _format = MessageFormat.NoAddressInformation;
            _service = (byte)service;
            // Unlike the addressed constructors, data is kept by reference, so later changes by
            // the caller show in Payload and Packet.
            _data = data;
            //Let the length of the packet passed be used and be determined by the payload length too.
            _lengthByteMode = LengthByteMode.Default;

        }
        
        /// <summary>
        /// Constructor for MSE packet with Physical Addressing
        /// </summary>
        /// <param name="target">Destination target address</param>
        /// <param name="source">Source requestor address</param>
        /// <param name="service">MSE 1.0 Service</param>
        /// <param name="data">Payload of packet</param>
        public MSEPacket(byte target, byte source, Service service, params Byte[] data)
        {
            _format = MessageFormat.PhysicalAddressing;
            _targetAddress = target;
            _sourceAddress = source;
            _service = (byte)service;
            _data = new Byte[data.Length];
            data.CopyTo (_data, 0);
            //Calculate the length by the payload
            _lengthByteMode = LengthByteMode.AlwaysSend;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="data">Byte array of full packet</param>
        public MSEPacket(Byte[] data)
        {            
            // Payload is all but the last two bytes and starts with data[0], which is also taken
            // as the service. E.g. A0 B1 C2 D3 E4 gives service 0xA0 and Payload A0 B1 C2. data
            // needs at least 2 bytes; a shorter array gives a negative size and the allocation
            // throws OverflowException. Format and addresses keep their defaults.
            int length = data.Length - 2;
            int startIndex = 0;

            _data = new Byte[length];
            Array.Copy(data, startIndex, _data, 0, length);
            _service = data[0];
        }

        private static MessageFormat _defaultAddressFormat;
        private static int _defaultSource;
        private static int _defaultTarget;

        /// <summary>
        /// Configures the format of the packet to be used as a default for subsequent packets. Only has
        /// affect on MSE type packets.
        /// </summary>
        public static void ConfigureDefault(MessageFormat addressFormat, int source, int target)
        {
            _defaultAddressFormat = addressFormat;
            _defaultSource = source;
            _defaultTarget = target;
        }

        /// <summary>
        /// Override for the 'ToString' method.
        /// </summary>
        /// <returns>String representation of packet.</returns>
        public override string ToString()
        {
            // Each byte is written as two hex digits followed by a space, e.g. service 0x10 with
            // payload 81 gives "10 81 ".
            StringBuilder sb = new StringBuilder();
            foreach (byte data in getRaw())
                sb.Append(data.ToString("X2") + " ");
            return sb.ToString();
        }


        /// <summary>
        /// Returns formatted bytes for sending, specifically for MSE 1.0 packets.
        /// </summary>
        /// <returns>MSE Packet as an array of bytes</returns>
        public byte[] getRaw()
        {

            // Raw bytes are the service followed by the payload; format, addresses and
            // LengthByteMode do not change the output.
            byte[] b = new byte[Payload.Length + 1];
            b[0] = (byte)this.Service;
            this.Payload.CopyTo(b, 1);
            return b;

        }
    }
}
