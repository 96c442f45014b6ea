/*
 * Carries service requests and responses over the CAN engine, splitting outgoing payloads into
 * single, first and consecutive frames and rebuilding incoming ones. Frames from the target
 * address are decoded in CANEngine_PacketReceived; a first frame starts reassembly and immediately
 * triggers a flow-control frame, and each finished packet is raised as PacketReceived. SendAndWait
 * and the receive handler share _serviceWait, _serviceToWaitFor and _waitPacketReceived under
 * lock(this). After handing over a matching reply, the handler blocks on _advanceEvent until
 * SendAndWait has read it. Initialize must run first, because it creates _advanceEvent and
 * subscribes to the base engine.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PRIVIVAN.DNL2.Core.Protocols.Iso15765
{
    public class Iso15765Engine : CANEngine, IProtocolEngine
    {
        /// <summary>
        /// Carries the addresses, address format and bus that Initialize copies into the engine; it
        /// has no setters.
        /// </summary>
        public class EngineStartup : IEngineStartup
        {
            private Int32 _sourceAddress;
            private Int32 _targetAddress;
            private AddressFormat _addressFormat;
            private BusNumber _bus;

            public Int32 SourceAddress { get { return this._sourceAddress; } }
            public Int32 TargetAddress { get { return this._targetAddress; } }
            public AddressFormat AddressFormat { get { return this._addressFormat; } }
            public BusNumber Bus { get { return this._bus; } }

            public EngineStartup(
                Int32 sourceAddress,
                Int32 targetAddress,
                AddressFormat addressFormat,
                BusNumber bus)
            {
                this._sourceAddress = sourceAddress;
                this._targetAddress = targetAddress;
                this._addressFormat = addressFormat;
                this._bus = bus;
            }
        }

        #region Instance Variables

        private Int32 _sourceAddress;
        private Int32 _targetAddress;
        private AddressFormat _addressFormat;

        /// <summary>
        /// Reassembly state: _multiFrameLen is the expected data length, not counting the service
        /// byte; _multiFrameRecd is the number of bytes filled; _multiFrameSeq is the next sequence
        /// number. A null _multiFrameData means no message is being rebuilt.
        /// </summary>
        private Int32 _multiFrameLen;
        private Int32 _multiFrameRecd;
        private Int32 _multiFrameSeq;
        private Byte[] _multiFrameData;

        /// <summary>
        /// Packet built when the first frame arrives; it is raised when the received count reaches
        /// the expected length.
        /// </summary>
        private Iso15765Packet _multiFrame;

        /// <summary>
        /// Reply service that SendAndWait is waiting for, that is the request plus 0x40.
        /// </summary>
        private Iso15765Service _serviceToWaitFor;
        /// <summary>
        /// Non-null while a SendAndWait is waiting; the handler signals it when it has stored a
        /// match.
        /// </summary>
        private AutoResetEvent _serviceWait;
        private Iso15765Packet _waitPacketReceived;

        /// <summary>
        /// Starts signalled; the handler waits on it after each handoff, and SendAndWait sets it to
        /// let the handler go on.
        /// </summary>
        private ManualResetEvent _advanceEvent;

        /// <summary>
        /// When true, long payloads are cut into 8-byte frames here; when false, one oversized
        /// buffer is given to base.Send.
        /// </summary>
        private bool _handleMultiPacketSend; 

        #endregion

        /// <summary>
        /// The base PacketReceived carries raw CAN frames; this one carries decoded Iso15765
        /// packets.
        /// </summary>
        public event EventHandler<PacketReceivedEventArgs> PacketReceived;

        #region Instance Properties

        public override PRIVIVAN.DNL2.Core.EngineType EngineType
        {
            get { return PRIVIVAN.DNL2.Core.EngineType.Iso15765; }
        }

        public Int32 SourceAddress
        {
            get { return this._sourceAddress; }
            set { this._sourceAddress = value; }
        }

        public Int32 TargetAddress
        {
            get {return this._targetAddress; }
            set { this._targetAddress = value; }
        }

        public AddressFormat AddressFormat
        {
            get { return this._addressFormat; }
            set { this._addressFormat = value; }
        }

        public bool HandleMultiPacketSend
        {
            get { return this._handleMultiPacketSend; }
            set { this._handleMultiPacketSend = value; }
        }


        #endregion

        #region Constructor

        public Iso15765Engine()
        {
            HandleMultiPacketSend = false;
        }

        #endregion

        #region Instance Methods

        public override void Initialize(IComLink link, IEngineStartup startup)
        {
            // The base engine gets no startup; this class applies its own startup values
            // afterwards.
            base.Initialize(link, null);

            this._advanceEvent = new ManualResetEvent(true);

            // A startup of any other type is ignored, and the addresses stay 0.
            if (startup != null)
            {
                EngineStartup e = startup as EngineStartup;
                if (e != null)
                {
                    this._sourceAddress = e.SourceAddress;
                    this._targetAddress = e.TargetAddress;
                    this._addressFormat = e.AddressFormat;
                    this.bus = e.Bus;
                    this.DevByte = 0;
                }
            }

            base.PacketReceived += new EventHandler<PacketReceivedEventArgs>(CANEngine_PacketReceived);
        }

        private void CANEngine_PacketReceived(object sender, PacketReceivedEventArgs e)
        {
            CANPacket canPkt = e.Data as CANPacket;

            Iso15765Packet packetReceived = null;

            int dataLength;
            byte[] dataPayload;

            // Frames are accepted when either the standard or the extended id equals the target
            // address. The high nibble of the first byte selects the frame type: 0 single, 1
            // first, 2 consecutive, 3 ignored.
            if (canPkt.StandardId == _targetAddress || canPkt.ExtendedId == _targetAddress)
            {
                switch ((canPkt.Payload[0] & 0xF0) >> 4)
                {
                    case 0x0:
                        // The low nibble counts the service byte too. For example, 03 50 01 02
                        // gives service 0x50 with data {01 02}. Frames too short for their stated
                        // length are dropped.
                        dataLength = (canPkt.Payload[0] & 0x0F) - 1;
                        if (canPkt.Payload.Length < 2 || dataLength > canPkt.Payload.Length - 2)
                            break;
                        if (dataLength > 0)
                        {
                            dataPayload = new byte[dataLength];
                            Array.Copy(canPkt.Payload, 2, dataPayload, 0, dataLength);
                        }
                        else
                            dataPayload = new byte[0];
                        packetReceived = new Iso15765Packet(
                           _addressFormat,
                           _targetAddress,
                           0,
                           (Iso15765Service)canPkt.Payload[1],
                           dataPayload);

                        if (PacketReceived != null)
                            PacketReceived(this, new Iso15765PackeReceivedEventArgs(packetReceived));
                        break;

                    case 0x1:
                        // A first frame must fill all 8 bytes; a shorter one, or one whose length
                        // is too small, also cancels any message being rebuilt.
                        if (canPkt.Payload.Length < 8)
                        {
                            _multiFrameData = null;
                            break;
                        }

                        // The 12-bit length comes from byte 0's low nibble and byte 1, minus the
                        // service byte; for example, 10 14 gives 19 data bytes. Byte 2 is the
                        // service, and bytes 3-7 are the first five data bytes.
                        int firstFrameLen = (((canPkt.Payload[0] & 0xF) << 8) + canPkt.Payload[1]) - 1;
                        if (firstFrameLen < 5)
                        {
                            _multiFrameData = null;
                            break;
                        }

                        // A new first frame replaces any reassembly that was still in progress.
                        _multiFrameLen = firstFrameLen;
                        _multiFrameData = new byte[_multiFrameLen];

                        _multiFrameRecd = 5;
                        _multiFrameSeq = 1;
                        Array.Copy(canPkt.Payload, 3, _multiFrameData, 0, 5);
                        
                        _multiFrame = new Iso15765Packet(
                                         _addressFormat,
                                         _targetAddress,
                                         _sourceAddress,
                                         (Iso15765Service)canPkt.Payload[2],
                                         _multiFrameData);

                        // Flow control is sent as soon as the first frame is handled, before any
                        // consecutive frame can be processed.
                        SendFlowControl();
                        break;

                    case 0x2:
                        int multiToCopy;

                        // Consecutive frames that arrive with no reassembly open are ignored.
                        if (_multiFrameData == null || _multiFrameRecd >= _multiFrameLen)
                            break;

                        // The expected sequence starts at 1 and wraps from 15 to 0; a mismatch
                        // abandons the whole message.
                        if ((canPkt.Payload[0] & 0x0F) != _multiFrameSeq)
                        {
                            _multiFrameData = null;
                            break;
                        }
                        _multiFrameSeq = (_multiFrameSeq + 1) & 0x0F;

                        // Each frame adds up to 7 bytes, and the last adds the remainder. For
                        // example, 19 data bytes: 5 from the first frame, then 7 and 7 complete
                        // it.
                        if (_multiFrameLen - _multiFrameRecd < 7)
                            multiToCopy = _multiFrameLen - _multiFrameRecd;
                        else
                            multiToCopy = 7;

                        if (multiToCopy > canPkt.Payload.Length - 1)
                        {
                            _multiFrameData = null;
                            break;
                        }

                        Array.Copy(canPkt.Payload, 1, _multiFrameData, _multiFrameRecd, multiToCopy);
                        _multiFrameRecd += multiToCopy;

                        // Clearing the buffer makes stray consecutive frames that follow a
                        // completed message be ignored.
                        if (_multiFrameRecd == _multiFrameLen)
                        {
                            _multiFrameData = null;
                            if (PacketReceived != null)
                                PacketReceived(this, new Iso15765PackeReceivedEventArgs(_multiFrame));

                            packetReceived = _multiFrame;
                        }

                        break;

                    case 0x3:

                        break;
                }

                // Uses the same lock that SendAndWait holds while arming a wait, so the pending
                // service and its event are read together.
                lock (this)
                {
                    if (_serviceWait != null)
                    {
                        if (packetReceived != null)
                        {
                            if (packetReceived.Service == _serviceToWaitFor)
                            {
                                // The handler hands over the reply and then stays blocked, still
                                // holding the lock, until SendAndWait sets _advanceEvent. That
                                // keeps a later frame from overwriting _waitPacketReceived before
                                // it has been read.
                                _waitPacketReceived = packetReceived;
                                _serviceWait.Set();

                                // Wait until advance event.
                                _advanceEvent.WaitOne();
                                // Closes the event again so that the next handoff also blocks.
                                _advanceEvent.Reset();

                                _serviceWait = null;
                            }
                            else if (packetReceived.Service == Iso15765Service.NegativeAcknowlege &&
                                     packetReceived.Payload.Length > 1 &&
                                     packetReceived.Payload[0] == (byte)_serviceToWaitFor - 0x40)
                            {
                                _waitPacketReceived = packetReceived;
                                _serviceWait.Set();

                                // Wait until advance event.
                                _advanceEvent.WaitOne();
                                _advanceEvent.Reset();

                                // If this was a response pending... leave _serviceWait alone
                                if (_waitPacketReceived.Payload[1] != 0x78)
                                    _serviceWait = null;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends a fixed 3-byte flow-control frame from the source address; the Int16 cast picks
        /// the 11-bit overload of base.Send.
        /// </summary>
        private void SendFlowControl()
        {
            if (_addressFormat == Iso15765.AddressFormat.Normal11bit)
            {
                base.Send((Int16)this._sourceAddress , new byte[] { 0x30, 0x00, 0x01 });
            }
            else
            {
                base.Send(this._sourceAddress, new byte[] { 0x30, 0x00, 0x01 });
            }
        }

        private void _link_DataReceived(object sender, PacketReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Send Iso15765 Data Packet.
        /// </summary>
        /// <param name="service">The service type.</param>
        /// <param name="data">The servcie payload.</param>
        public Iso15765Packet Send(Iso15765Service service, params byte[] data)
        {
            // The packet is built from the configured source and target, and returned so callers
            // can cite it in exceptions.
            Iso15765Packet packet = new Iso15765Packet(_addressFormat, _sourceAddress, _targetAddress, service, data);
            this.Send(packet);
            return packet;
        }

        public void Send(IPacket packet)
        {
            Send(packet as Iso15765Packet);
        }
        public void Send(Iso15765Packet packet)
        {
            byte[] buffer;
            int len;
            // len counts the service byte plus the payload, so a null payload gives 1.
            if (packet.Payload == null)
                len = 1;
            else
                len = packet.Payload.Length + 1;

            switch (packet.AddressingMode)
            {
                case Core.Protocols.Iso15765.AddressFormat.Normal11bit:
                    // len above 7 does not fit a single frame. The first frame header is nibble 1
                    // plus a 12-bit length; for example, 19 payload bytes give len 20 and the
                    // header 10 14 followed by the service.
                    if (len > 7)
                    {
                        // Without HandleMultiPacketSend, the whole message is built as one 2 + len
                        // buffer and given to base.Send in one call.
                        buffer = HandleMultiPacketSend ? new byte[8] : new byte[2 + len];

                        buffer[0] = (byte)(0x10 + (byte)((len & 0xF00) >> 8));
                        buffer[1] = (byte)(len & 0xFF);
                        buffer[2] = (byte)packet.Service;

                        if (packet.Payload != null)
                        {
                            if (HandleMultiPacketSend)
                            {
                                int numPackets;
                                // The first frame carries 5 payload bytes after the three header
                                // bytes, and each later frame carries up to 7 after byte 0. The
                                // frame count is ceil((payload + 2) / 7); for example, 19 bytes
                                // give 3 frames of 5, 7 and 7. All frames are sent back to back
                                // within this loop.
                                int i = packet.Payload.Length, srcIndex = 0, dstIndex = 3, copyCnt = 5;
                                Int16 source = (Int16)(packet.Source & 0xffff);

                                numPackets = (int)Math.Ceiling((float)(packet.Payload.Length + 2) / 7.0f);

                                for (int x = 0; x < numPackets; x++)
                                {
                                    Array.Copy(packet.Payload, srcIndex, buffer, dstIndex, copyCnt);
                                    dstIndex = 1;
                                    srcIndex = srcIndex + copyCnt;
                                    i = i - copyCnt;
                                    copyCnt = i < 7 ? i : 7;
                                    
                                    base.Send(source, buffer);
                                    // Each following frame is marked 0x2n, n the sequence number 1..15, 0, 1...
                                    buffer[0] = (byte)(0x20 | ((x + 1) & 0x0F));
                                }
                                return;
                            }
                            else
                                packet.Payload.CopyTo(buffer, 3);
                        }
                    }
                    else
                    {
                        // A single frame is padded to 8 bytes with 0x55; service 0x22 with data
                        // {F1 90} becomes 03 22 F1 90 55 55 55 55.
                        buffer = new byte[8];
                        for (int i = 0; i < buffer.Length; i++) buffer[i] = 0x55;

                        buffer[0] = (byte)(len & 0xF);
                        buffer[1] = (byte)packet.Service;
                        if (packet.Payload != null) packet.Payload.CopyTo(buffer, 2);
                    }


                    // The CAN id is the low 16 bits of the packet's Source.
                    Int16 target = (Int16)(packet.Source & 0xffff);
                    base.Send(target, buffer);
                    break;

                // Same framing as the 11-bit case, but the Int32 Source is passed to base.Send
                // unchanged.
                case Core.Protocols.Iso15765.AddressFormat.Extended29bit:
                    if (len > 7)
                    {
                        buffer = HandleMultiPacketSend ? new byte[8] : new byte[2 + len];

                        buffer[0] = (byte)(0x10 + (byte)((len & 0xF00) >> 8));
                        buffer[1] = (byte)(len & 0xFF);
                        buffer[2] = (byte)packet.Service;

                        if (packet.Payload != null)
                        {
                            if (HandleMultiPacketSend)
                            {
                                int numPackets;
                                int i = packet.Payload.Length, srcIndex = 0, dstIndex = 3, copyCnt = 5;

                                numPackets = (int)Math.Ceiling((float)(packet.Payload.Length + 2) / 7.0f);

                                for (int x = 0; x < numPackets; x++)
                                {
                                    Array.Copy(packet.Payload, srcIndex, buffer, dstIndex, copyCnt);
                                    dstIndex = 1;
                                    srcIndex = srcIndex + copyCnt;
                                    i = i - copyCnt;
                                    copyCnt = i < 7 ? i : 7;

                                    base.Send(packet.Source, buffer);
                                    buffer[0] = (byte)(0x20 | ((x + 1) & 0x0F));
                                }
                                return;
                            }
                            else
                                packet.Payload.CopyTo(buffer, 3);
                        }
                    }
                    else
                    {
                        buffer = new byte[8];
                        for (int i = 0; i < buffer.Length; i++) buffer[i] = 0x55;

                        buffer[0] = (byte)(len & 0xF);
                        buffer[1] = (byte)packet.Service;
                        if (packet.Payload != null) packet.Payload.CopyTo(buffer, 2);
                    }


                    base.Send(packet.Source, buffer);
                    break;

                default:
                    // Any other address format throws.
                    throw new Exception("TEST");
            }
        }

        /// <summary>
        /// This method send an Iso15765 packet and blocks until
        /// a response is received.
        /// </summary>
        /// <param name="timeout"></param>
        /// <param name="numRetries"></param>
        /// <param name="service"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public Iso15765Packet SendAndWait(
            int timeout, 
            int numRetries, 
            Iso15765Service service, 
            params byte[] data)
        {
            // Each attempt arms a wait, sends the request and waits up to timeout; when all
            // numRetries + 1 attempts time out, the last sent packet goes into TimeoutException.
            // For example, numRetries 2 can block for three timeouts.
            Iso15765Packet sent = null;

            for (int i = 0; i < numRetries + 1; i++)
            {
                // Setting the event first frees a handler still blocked from an earlier handoff,
                // so it can leave the lock this attempt needs.
                _advanceEvent.Set();

                lock (this)
                {
                    _serviceWait = new AutoResetEvent(false);
                    // The expected reply is the request plus 0x40, with byte wrap-around; for
                    // example, 0x22 expects 0x62.
                    _serviceToWaitFor = (Iso15765Service)(byte)((byte)(service) + 0x40);
                    // Reset before sending, so that a matching handler pauses until this method
                    // has read the reply.
                    _advanceEvent.Reset();

                    // Sending inside the lock means no reply can be checked before the wait state
                    // is fully set.
                    sent = this.Send(service, data);
                }
                try
                {
                    if (_serviceWait.WaitOne(timeout))
                    {
                        if (_waitPacketReceived.Service == Iso15765Service.NegativeAcknowlege)
                        {
                            // A negative reply with code 0x78 keeps the wait open: the handler is
                            // released, and each further wait gets a fresh full timeout.
                            if (_waitPacketReceived.Payload[1] == 0x78)
                            {
                                while (true)
                                {
                                    _advanceEvent.Set();

                                    if (_serviceWait.WaitOne(timeout))
                                    {
                                        if (_waitPacketReceived.Service == Iso15765Service.NegativeAcknowlege &&
                                            _waitPacketReceived.Payload[1] == 0x78)
                                        {
                                            continue;
                                        }

                                        break;
                                    }
                                    else
                                    {
                                        // A timeout in this phase carries the last received
                                        // pending reply, not the sent request.
                                        throw new TimeoutException(_waitPacketReceived);
                                    }
                                }
                            }

                            // A final negative reply throws NackException holding both the reply
                            // and the request.
                            if (_waitPacketReceived.Service == Iso15765Service.NegativeAcknowlege)
                                throw new NackException(this._waitPacketReceived, sent);
                            else
                                return _waitPacketReceived;
                        }
                        else
                        {
                            return _waitPacketReceived;
                        }
                    }
                }
                finally
                {
                    // Runs after every attempt, whether it returned, threw or timed out, so the
                    // handler is never left blocked.
                    _advanceEvent.Set();
                }
            }
            throw new TimeoutException(sent);
        }

        /// <summary>
        /// Builds a flat frame: id in bytes 0-3, byte 4 set to 8, and from byte 5 the same header,
        /// service and payload as Send. A short message gets a 13-byte buffer with zero padding.
        /// </summary>
        private byte[] PacketToMCPBytes(Iso15765Packet pkt)
        {
            byte[] buffer;
            int len;

            if (pkt.Payload == null)
            {
                len = 1;
            }
            else
            {
                len = pkt.Payload.Length + 1;
            }

            switch (pkt.AddressingMode)
            {
                case Core.Protocols.Iso15765.AddressFormat.Normal11bit:
                    if (len > 7)
                    {
                        buffer = new byte[7 + len];

                        buffer[5] = (byte)(0x10 + (byte)((len & 0xF00) >> 8));
                        buffer[6] = (byte)(len & 0xFF);
                        buffer[7] = (byte)pkt.Service;
                        if (pkt.Payload != null)
                            pkt.Payload.CopyTo(buffer, 8);
                    }
                    else
                    {
                        buffer = new byte[13];
                        buffer[5] = (byte)(len & 0xF);
                        buffer[6] = (byte)pkt.Service;
                        if (pkt.Payload != null)
                            pkt.Payload.CopyTo(buffer, 7);

                        for (int i = len + 6; i < 13; i++)
                            buffer[i] = 0x0;
                    }

                    // In the 11-bit layout, byte 0 holds id bits 10-3 and byte 1 holds bits 2-0 in
                    // its top three bits; id 0x7E0 gives FC 00.
                    buffer[0] = (byte)((pkt.Source & 0x7F8) >> 3);
                    buffer[1] = (byte)(((pkt.Source & 0x7) << 5));
                    buffer[2] = 0x0;
                    buffer[3] = 0x0;
                    buffer[4] = (0x8);
                    break;

                case Core.Protocols.Iso15765.AddressFormat.Extended29bit:
                    if (len > 7)
                    {
                        buffer = new byte[7 + len];

                        buffer[5] = (byte)(0x10 + (byte)((len & 0xF00) >> 8));
                        buffer[6] = (byte)(len & 0xFF);
                        buffer[7] = (byte)pkt.Service;
                        if (pkt.Payload != null)
                            pkt.Payload.CopyTo(buffer, 8);
                    }
                    else
                    {
                        buffer = new byte[13];
                        buffer[5] = (byte)(len & 0xF);
                        buffer[6] = (byte)pkt.Service;
                        if (pkt.Payload != null) pkt.Payload.CopyTo(buffer, 7);

                        for (int i = len + 6; i < 13; i++)
                            buffer[i] = 0x0;
                    }

                    // In the 29-bit layout, byte 0 holds bits 28-21 and byte 1 holds bits 20-18 in
                    // its top three bits, with its low two bits always set. Bytes 2-3 hold bits
                    // 15-0, and bits 17-16 are not carried.
                    buffer[0] = (byte)((pkt.Source & 0x1FE00000) >> 21);
                    buffer[1] = (byte)(((pkt.Source & 0x1C0000) >> 13) | 0x3);
                    buffer[2] = (byte)((pkt.Source & 0x0000FF00) >> 8);
                    buffer[3] = (byte)((pkt.Source & 0x000000FF));
                    buffer[4] = (0x8);
                    break;

                default:
                    throw new Exception("Address Mode not yet supported.");
            }

            return buffer;
        }

        #endregion


    };
}
