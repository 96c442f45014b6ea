/*
 * Runs a request/response diagnostic exchange over CAN. Outgoing requests become a single frame,
 * or one buffer holding a first-frame header, the service byte and the data. Incoming frames
 * carrying the target id are reassembled and raised as packets. Initialize must run first: it
 * copies addresses from the startup object, creates the gate event and subscribes to received
 * frames. SendAndWait arms a shared wait state under lock(this), sends, and blocks; the receive
 * handler matches each completed packet against that state, hands it over and then parks on the
 * gate until the waiter releases it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIVIVAN.DNL2.Core.Protocols.Iso15765;
using System.Threading;
using PRIVIVAN.DNL2.Core;

namespace PRIVIVAN.DNL2.Core.Protocols.Iso14229
{
    public class Iso14229Engine : CANEngine, IProtocolEngine
    {
        /// <summary>
        /// Settings read once by Initialize, which copies the values, so the engine's own address
        /// properties can later change independently.
        /// </summary>
        public class EngineStartup:IEngineStartup
        {
            private int _sourceAddress;
            private int _targetAddress;
            private AddressFormat _addressFormat;
            private BusNumber _bus;

            public int SourceAddress
            {
                get { return _sourceAddress; }
            }

            public int TargetAddress
            {
                get { return _targetAddress; }
            }

            public AddressFormat AddressFormat
            {
                get { return _addressFormat; }
            }

            public BusNumber Bus
            {
                get
                {
                    return _bus;
                }
            }

            public EngineStartup(int sourceAddress, int targetAddress, AddressFormat addressFormat, BusNumber bus)
            {
                _sourceAddress = sourceAddress;
                _targetAddress = targetAddress;
                _addressFormat = addressFormat;
                _bus = bus;
            }
        }


        #region Properties

        /// <summary>
        /// Read on every send and by the receive filter, so setting the public properties after
        /// Initialize affects the next frame.
        /// </summary>
        private int _sourceAddress;
        private int _targetAddress;
        private AddressFormat _addressFormat;

        /// <summary>
        /// Reassembly state for one segmented message at a time; a new first frame replaces it.
        /// </summary>
        private int _multiFrameLen;
        private int _multiFrameRecd;
        private byte[] _multiFrameData;
        /// <summary>
        /// Wraps _multiFrameData by reference, so bytes copied into that array by consecutive
        /// frames show up in this packet's Payload.
        /// </summary>
        private Iso14229Packet _multiFrame;

        /// <summary>
        /// Shared with SendAndWait under lock(this): a non-null _serviceWait means a wait is armed,
        /// and _waitPacketReceived holds the matched reply.
        /// </summary>
        private Iso14229Service _serviceToWaitFor;
        private AutoResetEvent _serviceWait;
        private Iso14229Packet _waitPacketReceived;

        /// <summary>
        /// Gate the receive handler blocks on after a hand-over, keeping _waitPacketReceived fixed
        /// until SendAndWait has read it.
        /// </summary>
        private ManualResetEvent _advanceEvent;

        public event EventHandler<PacketReceivedEventArgs> PacketReceived;
        public override EngineType EngineType
        {
            get { return EngineType.Iso14229; }
        }

        public int SourceAddress
        {
            get { return _sourceAddress; }
            set { _sourceAddress = value; }
        }

        public int TargetAddress
        {
            get { return _targetAddress; }
            set { _targetAddress = value; }
        }

        public AddressFormat AddressFormat
        {
            get { return _addressFormat; }
            set { _addressFormat = value; }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Initialize must be called before any send or wait, because it creates _advanceEvent and
        /// hooks received frames.
        /// </summary>
        public Iso14229Engine()
        {
        }
        #endregion

        public override void Initialize(IComLink link, IEngineStartup startup)
        {
            base.Initialize(link, null);

            _advanceEvent = new ManualResetEvent(true);

            // Save startup parameters
            if (startup != null)
            {
                // A null startup or one of another type leaves addresses and format unchanged.
                EngineStartup engineStartup = startup as EngineStartup;
                if (engineStartup != null)
                {
                    _sourceAddress = engineStartup.SourceAddress;
                    _targetAddress = engineStartup.TargetAddress;
                    _addressFormat = engineStartup.AddressFormat;
                    this.bus = engineStartup.Bus;
                    this.DevByte = (byte)DevByteDef.Only_SA;
                }
            }
            
            // Hook on the packet received event
            base.PacketReceived += CANEngine_PacketReceived;
        }

        /// <summary>
        /// Produces a packet when a single frame arrives or the last byte of a segmented message is
        /// copied, raises it through PacketReceived, and offers it to an armed SendAndWait.
        /// </summary>
        private void CANEngine_PacketReceived(object sender, PacketReceivedEventArgs e)
        {
            CANPacket canPacket = e.Data as CANPacket;

            Iso14229Packet packet = null;
            // Frames whose 11-bit or 29-bit id is not the target address return early.
            if (canPacket.StandardId != _targetAddress && canPacket.ExtendedId != _targetAddress)
                return;

            if (canPacket.StandardId == _targetAddress || canPacket.ExtendedId == _targetAddress)
            {
                // High nibble of byte 0 is the frame type: 0 single, 1 first, 2 consecutive, 3
                // flow control; other values yield no packet.
                byte ctr = (byte)((canPacket.Payload[0] & 0xF0) >> 4);

                switch (ctr)
                {
                    case 0: // Single Frame
                        // The low nibble counts the service byte too, hence the minus one; the cap
                        // keeps the copy inside the frame. Example: 8-byte frame 03 62 11 22 ..
                        // gives min(2, 6) = 2 data bytes, 11 22, with service 0x62.
                        int newLength = Math.Min((canPacket.Payload[0] & 0xF) - 1, canPacket.Payload.Length - 2);

                        byte[] data;
                        // A length nibble of 0 or 1 gives an empty payload.
                        if (newLength > 0)
                        {
                            data = new byte[newLength];
                            Array.Copy(canPacket.Payload, 2, data, 0, newLength);
                        }
                        else
                            data = new byte[0];

                        packet = new Iso14229Packet(_addressFormat, _targetAddress, 0, (Iso14229Service)canPacket.Payload[1], data);

                        if (PacketReceived != null)
                            PacketReceived(this, new Iso14229PackeReceivedEventArgs(packet));

                        break;
                    case 1: // First Frame
                        // Twelve-bit length from the low nibble of byte 0 and byte 1, counting the
                        // service byte at index 2. Example: 10 14 gives 20, so 19 data bytes.
                        _multiFrameLen = ((canPacket.Payload[0] & 0xF) << 8) + canPacket.Payload[1];
                        _multiFrameLen--; // Subtract one for service
                        if (_multiFrameLen < 0)
                            _multiFrameLen = 0;
                        _multiFrameData = new byte[_multiFrameLen];
                        // A first frame carries at most 5 data bytes, bounded also by the expected
                        // length and the frame size.
                        _multiFrameRecd = Math.Max(0, Math.Min(5, Math.Min(_multiFrameLen, canPacket.Payload.Length - 3)));
                        Array.Copy(canPacket.Payload, 3, _multiFrameData, 0, _multiFrameRecd);
                        _multiFrame = new Iso14229Packet(_addressFormat, _targetAddress, _sourceAddress, (Iso14229Service)canPacket.Payload[2], _multiFrameData);
                        SendFlowControl();
                        break;
                    case 2: // Continuation of multiframe
                        if (_multiFrameData == null)
                            break;
                        int amountToCopy;
                        // Each consecutive frame adds up to 7 bytes after its type byte.
                        // Continuing the example: 5, then 12, then 19 completes it.
                        if (_multiFrameLen - _multiFrameRecd < 7)
                            amountToCopy = _multiFrameLen - _multiFrameRecd;
                        else
                            amountToCopy = 7;
                        amountToCopy = Math.Max(0, Math.Min(amountToCopy, canPacket.Payload.Length - 1));
                        Array.Copy(canPacket.Payload, 1, _multiFrameData, _multiFrameRecd, amountToCopy);
                        _multiFrameRecd += amountToCopy;

                        // Only reaching exactly the expected length completes the message.
                        if (_multiFrameRecd == _multiFrameLen)
                        {
                            if (PacketReceived != null)
                                PacketReceived(this, new Iso14229PackeReceivedEventArgs(_multiFrame));
                            packet = _multiFrame;
                        }
                        break;
                    case 3: // Flow Control. Should come from target to source.. but not done over can.   Will be picked up at the CAN layer
                        break;
                }

                // Same lock SendAndWait holds while arming, so a reply is never compared against a
                // half-set wait.
                lock (this)
                {
                    if (_serviceWait != null)
                    {
                        if (packet != null)
                        {
                            // A positive reply matches when its service is the request plus 0x40.
                            // A negative reply matches when Payload[0] is the request itself, e.g.
                            // request 0x22 waits for 0x62 or a negative reply naming 0x22.
                            if (packet.Service == _serviceToWaitFor)
                            {
                                _waitPacketReceived = packet;
                                _serviceWait.Set();

                                // Parks this thread, still holding the lock, until SendAndWait
                                // sets the gate; Reset re-arms it for the next hand-over.
                                _advanceEvent.WaitOne();
                                _advanceEvent.Reset();
                            }
                            else if (packet.Service == Iso14229Service.NegativeAcknowlege &&
                                packet.Payload[0] == (byte)_serviceToWaitFor - 0x40)
                            {
                                _waitPacketReceived = packet;
                                _serviceWait.Set();

                                _advanceEvent.WaitOne();
                                _advanceEvent.Reset();
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Answers a first frame with an unpadded three-byte flow control frame on the source
        /// address.
        /// </summary>
        private void SendFlowControl()
        {
            if (_addressFormat == AddressFormat.Extended29bit)
            {
                // A 29-bit id goes through the Int32 overload of base.Send.
                base.Send(_sourceAddress, new byte[] { 0x30, 0, 0x01 });
                return;
            }
            // The short cast picks the base.Send overload used for 11-bit ids.
            base.Send((short)_sourceAddress, new byte[] { 0x30, // Clear to send
                    0, // Separation Time between packets, 0 = none
                    0x01 // rest are don't care
            });
        }

        private void _link_DataReceived(object sender, PacketReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Returns the built request so SendAndWait can attach it to its exceptions.
        /// </summary>
        public Iso14229Packet Send(Iso14229Service service, params byte[] data)
        {
            Iso14229Packet packet = new Iso14229Packet(_addressFormat, _sourceAddress, _targetAddress, service, data);
            Send(packet);

            return packet;
        }

        public void Send(IPacket packet)
        {
            Send(packet as Iso14229Packet);
        }

        /// <summary>
        /// Builds the first frame or a single frame; 11-bit normal and 29-bit extended addressing
        /// build the same frames (sent on an 11-bit or a 29-bit id), and any other format throws.
        /// </summary>
        public void Send(Iso14229Packet packet)
        {
            byte[] toSend;
            int payloadLen;
            // The length counts the service byte, so a null payload still sends one byte.
            if (packet.Payload == null)
                payloadLen = 1;
            else
                payloadLen = packet.Payload.Length + 1;

            switch (packet.AddressingMode)
            {
                case AddressFormat.Normal11bit:
                case AddressFormat.Extended29bit:
                    if (payloadLen > 7)
                    {
                        // The whole segmented message goes in one buffer, not split into 8-byte
                        // frames here, and only 12 bits of the length fit. Example: 19 data bytes
                        // give length 20, so 10 14 svc d0..d18, 22 bytes in all.
                        toSend = new byte[2 + payloadLen];
                        toSend[0] = (byte)(0x10 + ((payloadLen & 0xF00) >> 8));
                        toSend[1] = (byte)(payloadLen & 0xFF);
                        toSend[2] = (byte)(packet.Service);
                        if (packet.Payload != null)
                            packet.Payload.CopyTo(toSend, 3);


                    }
                    else
                    {
                        // A single frame is always 8 bytes padded with 0x55, e.g. service plus 2
                        // bytes gives 03 svc d0 d1 55 55 55 55.
                        toSend = new byte[8];

                        for (int i = 0; i < toSend.Length; i++)
                            toSend[i] = 0x55;

                        toSend[0] = (byte)(payloadLen & 0x0F);
                        toSend[1] = (byte)(packet.Service);
                        if (packet.Payload != null)
                            packet.Payload.CopyTo(toSend, 2);
                    }
                    break;
                default:
                    throw new Exception("TEST");
            }

            if (packet.AddressingMode == AddressFormat.Extended29bit)
            {
                base.Send(packet.Source, toSend);
                return;
            }

            // An 11-bit id keeps only its low 16 bits before the short cast.
            short source = (short)(packet.Source & 0xFFFF);

            base.Send(source, toSend);

        }

        /// <summary>
        /// Tries up to numRetries + 1 sends (numRetries 2 gives three), each waiting timeout
        /// milliseconds. Only a plain expiry retries; a final negative reply, or a pending reply
        /// followed by silence, throws at once.
        /// </summary>
        public Iso14229Packet SendAndWait(int timeout, int numRetries, Iso14229Service service, params byte[] data)
        {
            Iso14229Packet sent = null;

            for (int i = 0; i < numRetries + 1; i++)
            {

                // Must precede lock(this): a handler parked on the gate still holds that lock, and
                // setting the gate lets it release it.
                _advanceEvent.Set(); // release all waits

                lock (this)
                {
                    _serviceWait = new AutoResetEvent(false);
                    _serviceToWaitFor = (Iso14229Service)((byte)service + (byte)0x40);

                    _advanceEvent.Reset();
                    // Sent inside the lock so no reply is matched before the wait state is set.
                    sent = Send(service, data);
                }

                try
                {
                    if (_serviceWait.WaitOne(timeout))
                    {
                        if (_waitPacketReceived.Service == Iso14229Service.NegativeAcknowlege)
                        {
                            // Each further pending reply restarts a full timeout, so the total
                            // wait has no fixed bound.
                            if (_waitPacketReceived.Payload[1] == 0x78) // OperationPending (ISO1422-1 2006/E p41)
                            {
                                while (true)
                                {
                                    // Frees the handler parked after the previous pending reply so
                                    // the next reply can be matched.
                                    _advanceEvent.Set(); // release all waits
                                    if (_serviceWait.WaitOne(timeout))
                                    {
                                        if (_waitPacketReceived.Service == Iso14229Service.NegativeAcknowlege &&
                                            _waitPacketReceived.Payload[1] == 0x78)
                                            continue;
                                        else
                                            break;
                                    }
                                    else
                                    {
                                        // Carries the pending reply rather than the request, and
                                        // skips remaining retries.
                                        throw new TimeoutException(_waitPacketReceived);
                                    }
                                }
                            }

                            if (_waitPacketReceived.Service == Iso14229Service.NegativeAcknowlege)
                                throw new NackException(_waitPacketReceived, sent);
                            return _waitPacketReceived;
                        }

                        return _waitPacketReceived;
                    }
                }
                finally
                {
                    // Runs on every exit: frees a parked handler and disarms the wait, so later
                    // replies go only to PacketReceived.
                    _advanceEvent.Set();
                    lock (this)
                    {
                        _serviceWait = null;
                    }
                }
            }

            throw new TimeoutException(sent);
        }

        /// <summary>
        /// Same framing as Send, but preceded by 4 id bytes and a length byte of 8, with data
        /// starting at index 5 and zero fill instead of 0x55.
        /// </summary>
        private byte[] PacketToMCPBytes(Iso14229Packet pkt)
        {
            byte[] toSend;
            int PayloadLen;
            if (pkt.Payload == null)
            {
                PayloadLen = 1;
            }
            else
            {
                PayloadLen = pkt.Payload.Length + 1;
            }

            switch (pkt.AddressingMode)
            {
                case AddressFormat.Normal11bit:
                case AddressFormat.Extended29bit:
                    if (PayloadLen > 7)
                    {
                        toSend = new byte[7 + PayloadLen];
                        toSend[5] = (byte)(0x10 + ((PayloadLen & 0xF00) >> 8));
                        toSend[6] = (byte)(PayloadLen & 0xFF);
                        toSend[7] = (byte)(pkt.Service);
                        if (pkt.Payload != null)
                            pkt.Payload.CopyTo(toSend, 8);

                    }
                    else
                    {
                        toSend = new byte[13];
                        toSend[5] = (byte)(PayloadLen & 0x0F);
                        toSend[6] = (byte)(pkt.Service);
                        if (pkt.Payload != null)
                            pkt.Payload.CopyTo(toSend, 7);
                        for (int i = PayloadLen + 6; i < 13; i++)
                            toSend[i] = 0x00;
                    }

                    if (pkt.AddressingMode == AddressFormat.Extended29bit)
                    {
                        // Byte 0 holds id bits 28..21, byte 1 bits 20..18 in its top three bits
                        // with its low two bits set, bytes 2 and 3 bits 15..0.
                        toSend[0] = (byte)((pkt.Source & 0x1FE00000) >> 21);
                        toSend[1] = (byte)(((pkt.Source & 0x1C0000) >> 13) | 0x3);
                        toSend[2] = (byte)((pkt.Source & 0x0000FF00) >> 8);
                        toSend[3] = (byte)((pkt.Source & 0x000000FF));
                        toSend[4] = 0x08;
                        break;
                    }
                    // Byte 0 holds id bits 10..3, byte 1 bits 2..0 in its top three bits; e.g.
                    // 0x7E0 gives FC 00.
                    toSend[0] = (byte)((int)(pkt.Source & 0x7F8) >> 3);
                    toSend[1] = (byte)((int)(pkt.Source & 0x007) << 5);
                    toSend[2] = 0x00;
                    toSend[3] = 0x00;
                    toSend[4] = 0x08; // machine resport is 8 bytes
                    break;
                default:
                    throw new Exception("Address Mode not yet supported.");
            }

            return toSend;
        }
    }
}
