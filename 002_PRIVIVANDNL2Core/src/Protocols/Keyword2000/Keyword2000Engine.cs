/*
 * Runs KWP2000 request/response exchanges over an IComLink. Initialize subscribes to DataReceived
 * and takes the address format and addresses from an EngineStartup; the format chooses
 * _packetMaker, which Send(Service, data) uses to build packets. Incoming link packets whose byte
 * 3 is 0x81 are parsed and raised through PacketReceived. If a SendAndWait has armed a wait, they
 * are also matched against the expected response service or a NACK of the request. The receive
 * handler and SendAndWait share _serviceWait, _serviceToWaitFor and _waitPacketReceived under
 * lock(this), and use _advanceEvent as a handshake: after handing over a response, the receive
 * thread blocks until the waiting thread signals that it has read it.
 */
using System;
using System.Linq;
using PRIVIVAN.DNL2.Core.Protocols;
using System.Threading;

namespace PRIVIVAN.DNL2.Core.Protocols.Keyword2000
{
    public class Keyword2000Engine : IProtocolEngine
    {
        /// <summary>
        /// Read-only holder for the addresses and format given to Initialize. Initialize casts with
        /// as, so any other IEngineStartup type leads to a NullReferenceException.
        /// </summary>
        public class EngineStartup : IEngineStartup 
        {
            private int _sourceAddress;
            private int _targetAddress;
            private MessageFormat _addressFormat;

            public int SourceAddress
            {
                get { return this._sourceAddress; }
            }
            public int TargetAddress
            {
                get { return this._targetAddress; }
            }
            public MessageFormat AddressFormat
            {
                get { return this._addressFormat; }
            }

            public EngineStartup(int sourceAddress, int targetAddress, MessageFormat addressFormat)
            {
                this._sourceAddress = sourceAddress;
                this._targetAddress = targetAddress;
                this._addressFormat = addressFormat;
            }
        }

        public event EventHandler<PacketReceivedEventArgs> PacketReceived;
        public event EventHandler<PacketSentEventArgs> PacketSent;

        private IComLink _link;
        private LengthByteMode _lengthByteMode;
        /// <summary>
        /// Expected positive response service, which is the request service plus 0x40. It is set by
        /// SendAndWait and read by the receive handler.
        /// </summary>
        private Service _serviceToWaitFor;
        /// <summary>
        /// Non-null only while a SendAndWait is waiting; the receive handler clears it after most
        /// packets.
        /// </summary>
        private System.Threading.AutoResetEvent _serviceWait;
        private Keyword2000Packet _waitPacketReceived;
        private MessageFormat _messageFormatMode;
        private byte _sourceAddress;
        private byte _targetAddress;
        private Func<Service, byte[], Keyword2000Packet> _packetMaker;

        /// <summary>
        /// Only NoAddressInformation and PhysicalAddressing are accepted. The other values throw
        /// NotImplementedException before the mode or _packetMaker changes.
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
                        // The lambdas call instance methods, so addresses changed after the mode
                        // is set still apply to later packets.
                        _packetMaker = (p1,p2) => this.CreatePacketNoAddress(p1, p2);
                        break;
                    case MessageFormat.PhysicalAddressing:
                        _packetMaker = (p1, p2) => this.CreatePacketPhysical(p1, p2);
                        break;
                    default:
                        throw new NotImplementedException();
                }

                _messageFormatMode = value;
            }
        }

        public byte SourceAddress
        {
            set { _sourceAddress = value; }
            get { return _sourceAddress; }
        }

        public byte TargetAddress
        {
            set { _targetAddress = value; }
            get { return _targetAddress; }
        }

        public IComLink COMLink
        {
            get { return this._link; }
        }

        public virtual EngineType EngineType
        {
            get { return PRIVIVAN.DNL2.Core.EngineType.KW2000; }
        }

        /// <summary>
        /// With this constructor, _packetMaker stays null until Initialize sets MessageFormatMode,
        /// and _advanceEvent keeps its unsignalled initial value.
        /// </summary>
        public Keyword2000Engine()
        {
        }

        /// <summary>
        /// The link argument is not stored; _link is set only by Initialize. This constructor
        /// replaces _advanceEvent with a signalled one.
        /// </summary>
        public Keyword2000Engine(IComLink link)
        {
            this._lengthByteMode = LengthByteMode.AlwaysSend;
            this.MessageFormatMode = MessageFormat.NoAddressInformation;
            this._advanceEvent = new ManualResetEvent(true);
        }

        public virtual void Initialize(IComLink link, IEngineStartup startup)
        {
            this._link = link;
            this._link.DataReceived += new EventHandler<PacketReceivedEventArgs>(_link_DataReceived);
            this.MessageFormatMode = (startup as EngineStartup).AddressFormat;
            this.SourceAddress = (byte)(startup as EngineStartup).SourceAddress;
            this.TargetAddress = (byte)(startup as EngineStartup).TargetAddress;
        }

        private void _link_DataReceived(object sender, PacketReceivedEventArgs e)
        {
            // Link packets whose byte 3 is anything other than 0x81 are ignored.
            if (e.Data.Packet[3] != 0x81)
                return;

            // Parsing happens on the link's event thread, so a parse exception, such as one for
            // exception-mode format, is thrown out of this handler.
            Keyword2000Packet k = new Keyword2000Packet(e.Data.Payload);

            if (k != null)
            {
                OnPacketReceived(k);

                // Are we waiting for a packet to be responded to another packet...
                lock (this)
                {
                    // A non-null _serviceWait means a SendAndWait has armed a wait for
                    // _serviceToWaitFor.
                    if (this._serviceWait != null)
                    {
                        if (k != null)
                        {
                            // We received either some response or some NACK
                            if (k.Service == this._serviceToWaitFor)
                            {
                                // We received the response of the requested service...
                                this._waitPacketReceived = k;
                                // The response is published before the signal so the waiter reads
                                // the new packet.
                                this._serviceWait.Set();

                                // This thread now blocks while still holding lock(this), until
                                // SendAndWait sets _advanceEvent after reading the response; Reset
                                // then closes the handshake again for the next packet.
                                this._advanceEvent.WaitOne();
                                this._advanceEvent.Reset();
                            }
                            else if (k.Service == Service.NegativeAcknowlege && k.Payload[0] == ((byte)this._serviceToWaitFor - 0x40))
                            {
                                // We received a NACK to the response of the requested service...
                                this._waitPacketReceived = k;
                                // A negative acknowledge is matched when Payload[0] equals the
                                // original request service.
                                this._serviceWait.Set();

                                // Same handshake as for a positive response. For a pending NACK,
                                // SendAndWait sets _advanceEvent before it waits for the next
                                // response.
                                this._advanceEvent.WaitOne();
                                this._advanceEvent.Reset();
                            }

                            // Any packet received while a wait is armed clears it, matched or not,
                            // except a pending NACK (0x78): SendAndWait goes on waiting for the reply.
                            if (k.Service != Service.NegativeAcknowlege || k.Payload[1] != 0x78)
                                this._serviceWait = null;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// SendAndWait sets this at the start of each attempt, before any response and in its
        /// finally block. The receive handler waits on it after each matched response.
        /// </summary>
        private ManualResetEvent _advanceEvent = new ManualResetEvent(false);

        public void SetBaudRate(int baudRate)
        {
        }

        private void OnPacketReceived(Keyword2000Packet packet)
        {
            if (PacketReceived != null)
            {
                PacketReceived(this, new PacketReceivedEventArgs(packet));
            }
        }

        private Keyword2000Packet CreatePacketPhysical(Service service, params byte[] data)
        {
            return new Keyword2000Packet(this._targetAddress, this._sourceAddress, service, data);
        }

        private Keyword2000Packet CreatePacketNoAddress(Service service, params byte[] data)
        {
            return new Keyword2000Packet(service, data);
        }

        /// <summary>
        /// Throws NullReferenceException if no message format was ever set. The built packet is
        /// returned so SendAndWait can attach it to exceptions.
        /// </summary>
        public Keyword2000Packet Send(Service service, params byte[] data)
        {
            Keyword2000Packet packet;

            packet = this._packetMaker(service, data);

            this.Send((IPacket)packet);
            return packet;
        }

        /// <summary>
        /// PacketSent is raised from this overload, which Send(Service, data) goes through. Calling
        /// Send(Keyword2000Packet) directly raises no event.
        /// </summary>
        public void Send(IPacket packet)
        {
            this.Send(packet as Keyword2000Packet);

            if (PacketSent != null)
                PacketSent(this, new PacketSentEventArgs(packet));
            
        }

        public void Send(Keyword2000Packet packet)
        {
            // The device byte is always 0x00 for KWP2000 traffic.
            _link.Send(0x00, packet.Packet);
        }

        public Keyword2000Packet SendAndWait(int timeout, int numRetries,  Service service, params byte[] data)
        {
            Keyword2000Packet packetSent = null;
            // Makes numRetries + 1 attempts, but only a plain timeout leads to another one. A NACK
            // and a timeout while a response is pending both throw at once.
            for (int attempts = 0; attempts < numRetries + 1; attempts++)
            {
                // Releases a receive thread that may still be blocked from an earlier exchange
                // before the new wait is armed.
                _advanceEvent.Set();

                lock (this)
                {
                    this._serviceWait = new System.Threading.AutoResetEvent(false);
                    // A positive response uses the request service plus 0x40. For example, a
                    // request with service 0x10 waits for 0x50.
                    this._serviceToWaitFor = (Service)(((byte)service) + 0x40);
                    this._advanceEvent.Reset();
                    // Sending inside the lock means the receive handler, which takes the same
                    // lock, cannot process the reply before the wait fields are set.
                    packetSent = Send(service, data);
                }

                try
                {
                    if (this._serviceWait.WaitOne(timeout))
                    {
                        if (this._waitPacketReceived.Service == Service.NegativeAcknowlege)
                        {
                            // OperationPending (0x78): the receive handler left _serviceWait
                            // armed, so the loop keeps waiting, one timeout per response, until a
                            // response that is not pending arrives.
                            if (this._waitPacketReceived.Payload[1] == 0x78)   // Do we need to wait for the ECM?
                            {
                                while (true)
                                {
                                    // Lets the receive thread finish with the pending NACK before
                                    // the next response is awaited.
                                    _advanceEvent.Set();
                                    if (_serviceWait.WaitOne(timeout))
                                    {
                                        if (_waitPacketReceived.Service == Service.NegativeAcknowlege && this._waitPacketReceived.Payload[1] == 0x78)   // Do we need to wait for the ECM?
                                        { 

                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        // For example, a timeout of 2500 ms shows as 2.5 seconds
                                        // in the message.
                                        throw new Kw2000TimeoutException("A response has not been received from the target for at least " + ((double)timeout/1000.0).ToString() + " seconds", this._waitPacketReceived);    
                                    }

                                    
                                }

                            }
                            
                            // Any NACK other than a pending one ends the call with the NACK and
                            // the request that caused it.
                            if (this._waitPacketReceived.Service == Service.NegativeAcknowlege)
                                 throw new Kw2000NackException("A negative acknowledge has been received from the target", this._waitPacketReceived, packetSent);
 
                            return this._waitPacketReceived;
                        } 

                        return this._waitPacketReceived;
                    }
                }
                finally 
                {
                    // Runs on every exit path, including exceptions, so a receive thread blocked
                    // in its handshake is always released.
                    _advanceEvent.Set();
                }
            }

            // Reached only after every attempt timed out; packetSent is the last request sent.
            throw new Kw2000TimeoutException("A response has not been received from the target for at least " + ((double)timeout/1000.0).ToString() + " seconds", packetSent);
        }

        #region IDisposable Members
        private bool disposed = false;

        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Throws NullReferenceException if Initialize never set _link.
                    _link.DataReceived -= _link_DataReceived;
                }

                // Indicate that the instance has been disposed.
                disposed = true;

            }
        }
    }
}
