using System;
using System.Threading;
using PRIVIVAN.DNL2.Core.Protocols.Keyword2000;



namespace PRIVIVAN.DNL2.Core.Protocols.MSE
{
    /// <summary>
    /// MSE variant of packet received event args.
    /// </summary>
    public class MSEPacketReceivedEventArgs : EventArgs
    {
        private MSEPacket _packet;

        /// <summary>
        /// Packet received
        /// </summary>
        public MSEPacket Packet
        {
            get { return _packet; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="packet">Packet received</param>
        public MSEPacketReceivedEventArgs(MSEPacket packet)
        {
            _packet = packet;
        }
    }

    /// <summary>
    /// Contains all functionality and low level parsing of MSE 1.0
    /// </summary>
    public class MSEEngine : IProtocolEngine
    {
        private IComLink _link;

        

        private LengthByteMode _lengthByteMode;

        private Service _serviceToWaitFor;

        /// <summary>
        /// Event raised when a packet is received
        /// </summary>
        public event EventHandler<PacketReceivedEventArgs> PacketReceived;

        /// <summary>
        /// Event raised when a packet is sent
        /// </summary>
        public event EventHandler<PacketSentEventArgs> PacketSent;

        private AutoResetEvent _serviceWait;
        private ManualResetEvent _advanceEvent = new ManualResetEvent(false);
        private MSEPacket _waitPacketReceived;

        private bool disposed = false;

        private MessageFormat _messageFormatMode;
        /// <summary>
        /// Address Format Mode to use.
        /// </summary>
        public MessageFormat MessageFormatMode
        {
            get { return _messageFormatMode; }
            set
            {
                switch (value)
                {
                    case MessageFormat.ExceptionMode:
                        throw new NotImplementedException();                        
                    case MessageFormat.FunctionalAddressing:
                        throw new NotImplementedException();
                    case MessageFormat.NoAddressInformation:
                        _packetMaker = CreatePacketNoAddress;
                        break;
                    case MessageFormat.PhysicalAddressing:
                        _packetMaker = CreatePacketPhysical;
                        break;
                    default:
                        throw new NotImplementedException();
                }
                _messageFormatMode = value;
            }
        }


        /// <summary>
        /// Represents the source or requestor address
        /// </summary>
        public byte SourceAddress
        {
            get { return _sourceAddress; }
            set { _sourceAddress = value; }
        }

        /// <summary>
        /// Represents the destination address
        /// </summary>
        public byte TargetAddress
        {
            get { return _targetAddress; }
            set { _targetAddress = value; }
        }

        private byte _sourceAddress;

        private byte _targetAddress;

        private Func<Service, byte[], MSEPacket> _packetMaker;



        /// <summary>
        /// The link associated with the protocol
        /// </summary>
        public IComLink COMLink
        {
            get { return _link; }
        }


        public virtual EngineType EngineType
        {
            get { return EngineType.MSE; }
        }

        /// <summary>
        /// Used to construct a new MSEEngine for use only on a com port
        /// <remarks>Caller also responsible for assigning the protocol engine type to be 'MSE'</remarks>
        /// </summary>
        public MSEEngine()
        {
        }

        /// <summary>
        /// Used to construct a new MSEEngine for use only on a com port
        /// <remarks>Caller also responsible for assigning the protocol engine type to be 'MSE'</remarks>
        /// </summary>
        /// <param name="link">The com link that this engine will control and use</param>
        public MSEEngine (IComLink link)
        {
            _lengthByteMode = LengthByteMode.AlwaysSend;
            MessageFormatMode = MessageFormat.NoAddressInformation;
            _advanceEvent = new ManualResetEvent(true);
        }

        /// <summary>
        /// Initializes the MSE Engine
        /// </summary>
        public virtual void Initialize(IComLink link, IEngineStartup startup)
        {
            _link = link;
            _link.DataReceived += new EventHandler<PacketReceivedEventArgs>(_link_DataReceived);
            MessageFormatMode = (startup as EngineStartup).AddressFormat;
            SourceAddress = (byte)(startup as EngineStartup).SourceAddress;
            TargetAddress = (byte)(startup as EngineStartup).TargetAddress;
        }

        private void _link_DataReceived(object sender, PacketReceivedEventArgs e)
        {
            if (e.Data.Packet[3] == 0x88 || e.Data.Packet[3] == 0x8A)
            {
                MSEPacket msePacket = new MSEPacket(e.Data.Payload);
                if (msePacket != null)
                {
                    OnPacketReceived(msePacket);
                            
                    lock (this)
                    {
                        if (_serviceWait != null)
                        {
                            if (msePacket != null)
                            {
                                _waitPacketReceived = msePacket;
                                _serviceWait.Set();
                                _advanceEvent.WaitOne();
                                _advanceEvent.Reset();
                                if (msePacket.Service != Service.NegativeAcknowlege || msePacket.Payload[2] != (byte)Kw2000NackException.NackReason.OperationPending)
                                    _serviceWait = null;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Attempts to set the COM port baud rate
        /// <remarks>Not implemented yet.</remarks>
        /// </summary>
        /// <param name="baudRate">Desired baud rate</param>
        public void SetBaudRate(int baudRate)
        {
        }

        private void OnPacketReceived(MSEPacket packet)
        {
            if (PacketReceived != null)
            {
                PacketReceived(this, new PacketReceivedEventArgs(packet));
            }
        }

        private MSEPacket CreatePacketPhysical(Service service, params byte[] data)
        {
            return new MSEPacket(_targetAddress, _sourceAddress, service, data);
            
        }

        private MSEPacket CreatePacketNoAddress(Service service, params byte[] data)
        {
            return new MSEPacket(service, data);            
        }

        /// <summary>
        /// Send an KW2000 MSE packet over serial
        /// </summary>
        /// <param name="service">KW2000 MSE Service</param>
        /// <param name="data">Data payload to send</param>
        /// <returns>The packet that was sent. Primary use is checking via the 'service' for the packet sent,
        /// thus you know if the request was received and negative acknowledged or not.</returns>
        public MSEPacket Send(Service service, params byte[] data)
        {
            MSEPacket packet = _packetMaker.Invoke(service, data);
            Send((IPacket)packet);
            return packet;
        }

        /// <summary>
        /// Sends a raw packet
        /// </summary>
        /// <param name="packet">Packet to send</param>
        public void Send(IPacket packet)
        {
            Send(packet as MSEPacket);
            if (PacketSent != null) PacketSent(this, new PacketSentEventArgs(packet));
        }

        /// <summary>
        /// Sends a raw packet
        /// </summary>
        /// <param name="packet">Packet to send</param>
        public void Send(MSEPacket packet)
        {
            _link.Send(0x00, packet.Packet);
        }

        /// <summary>
        /// Used to send a MSE packet and receive a specific expected packet in return.
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds</param>
        /// <param name="numRetries">Number of retries</param>
        /// <param name="service">MSE 1.0 Service</param>
        /// <param name="data">Data payload to send</param>
        /// <returns>Responding packet to 'service' sent</returns>
        public MSEPacket SendAndWait(int timeout, int numRetries, Service service, params byte[] data)
        {
            MSEPacket packetSent = null; 
            
            for (int retry = 0; retry < numRetries + 1; retry++)
            {
                //Priming to pump the loop once for the Service request
                _advanceEvent.Set();
                lock (this)
                {
                    _serviceWait = new AutoResetEvent(false);

                    _serviceToWaitFor = (Service)(((byte)service) + 0x40);
                    //Block pump for new packets
                    _advanceEvent.Reset();
                    packetSent = Send(service, data);
                }
                try
                {
                    if (_serviceWait.WaitOne(timeout))
                    {
                        if (_waitPacketReceived.Service == Service.NegativeAcknowlege)
                        {
                            if (_waitPacketReceived.Payload[2] == (byte)Kw2000NackException.NackReason.OperationPending)
                            {
                                //wait forever for appropriate response
                                while (true)
                                {
                                    //Release pump for new packets
                                    _advanceEvent.Set();

                                    if (_serviceWait.WaitOne(timeout))
                                    {
                                        if (_waitPacketReceived.Service == Service.NegativeAcknowlege)
                                        {
                                            if (_waitPacketReceived.Payload[2] == (byte)Kw2000NackException.NackReason.OperationPending)
                                            {
                                                
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        throw new Kw2000TimeoutException("A response has not been received from the target for at least " + (timeout / 1000d).ToString() + " seconds", _waitPacketReceived);
                                    }
                                }
                            }

                            if (_waitPacketReceived.Service == Service.NegativeAcknowlege)
                            {
                                //throw Negative Acknowledge Ex
                                throw new Kw2000NackException("A negative acknowledge has been received from the target", _waitPacketReceived, packetSent);
                            }
                            else
                            {
                                return _waitPacketReceived;
                            }
                        }
                        else
                        {
                            return _waitPacketReceived;
                        }
                    }
                    
                    
                }
                finally
                {
                    //Release pump for new packets
                    _advanceEvent.Set();
                }                
            }
            //If the process hasn't returned yet, we timed out
            throw new Kw2000TimeoutException("A response has not been received from the target for at least " + (timeout / 1000d).ToString () + " seconds", packetSent);
        }

        
        /// <summary>
        /// Final deliberate release of all native resources used
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
       
        /// <summary>
        /// Releases the subscription to the COM link
        /// </summary>
        /// <param name="disposing">Dispose deliberately from method rather than through the garbage collector</param>
        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (! this.disposed)
            {
                if (disposing)
                {
                    
                    _link.DataReceived -= new EventHandler<PacketReceivedEventArgs>(_link_DataReceived);                    
                }
                disposed = true;
            }
        }


        /// <summary>
        /// Engine startup properties
        /// </summary>
        public class EngineStartup : IEngineStartup
        {
            private int _sourceAddress;
            private int _targetAddress;
            private MessageFormat _addressFormat;

            /// <summary>
            /// Address of external tool (e.g. 0xF4)
            /// </summary>
            public int SourceAddress
            {
                get { return _sourceAddress; }
            }

            /// <summary>
            /// Address of the device connected
            /// </summary>
            public int TargetAddress
            {
                get { return _targetAddress; }
            }

            /// <summary>
            /// Type of address format that the MSE engine will use
            /// </summary>
            public MessageFormat AddressFormat
            {
                get { return _addressFormat; }
            }
        

            /// <summary>
            /// Constructs an EnginteStartupArgs object. 
            /// Properties for the arguments passed can be examined after construction
            /// </summary>
            /// <param name="sourceAddress">Source address (i.e. external tool)</param>
            /// <param name="targetAddress">Address of device connected</param>
            /// <param name="addressFormat">Type of address format to use</param>
            public EngineStartup(int sourceAddress, int targetAddress, MessageFormat addressFormat)
            {
                _sourceAddress = sourceAddress;
                _targetAddress = targetAddress;
                _addressFormat = addressFormat;
            }
        }
    }
}
