#region Namespaces
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using NLog;
#endregion

namespace PRIVIVAN.DNL2.Core.Protocols.J1939
{
    /// <summary>
    /// J1939-21, NMEA2000, FMS
    /// This engine runs a unique transport protocol called TP.CM
    /// </summary>
    public class J1939Engine : CANEngine, IProtocolEngine
    {
        private const int CmdTimeout = 1000;        // 1 second in milliseconds, as stated in SAE J1939-21

        // This is the J1939 TP.CM transport manager
        internal J1939TransportMgr transportMgr;
        // Our J1939 SA set during address claim
        private byte claimedAddress;

        /// <summary>
        /// This event keeps track of packet listener delegate pumping and synchronizes the listener thread
        /// to the thread of the ListenerDelegate invocation(s)
        /// </summary>
        private ManualResetEvent _advanceEvent;

        /// <summary>
        /// J1939PacketReceivedEvent delegate type
        /// </summary>
        public delegate void PacketReceivedEventHandler(J1939Packet packet);
        /// <summary>
        /// J1939PacketReceivedEvent - Fired when J1939 engine has received a packet from the CAN bus
        /// </summary>
        public event PacketReceivedEventHandler PacketReceived;

        /// <summary>
        /// J1939PacketSentEvent delegate type
        /// </summary>
        public delegate void PacketSentEventHandler(J1939Packet packet);
        /// <summary>
        /// J1939PacketSentEvent - Fired when J1939 engine has sent a packet onto the CAN bus
        /// </summary>
        public event PacketSentEventHandler PacketSent;

        // Need accessor for our claimed address
        /// <summary>
        /// If the J1939 engine has claimed an address. Value is 0xFF (255) until claimed
        /// </summary>
        public byte ClaimedAddress { get { return claimedAddress; } }

        /// <summary>
        /// This tool can only transmit/trigger the SAE J1939 TP.CM transport IF it has received a RTS CTS handshake 
        /// from an ECU in the last 500ms()). E.g. SAE, 'Controller Area Network (CAN) Network Management', Section 8.2.2.8.2
        /// </summary>
        public bool ThrottleTP
        {
            get { return _throttleTP; }
            set 
            { 
                // Setting ThrottleTP also drives DevByte on the CAN engine base: 16 when on, 0
                // when off. Initialize resets DevByte to 0 when given an EngineStartup, so set
                // ThrottleTP after Initialize to keep the value.
                _throttleTP = value;
                if (_throttleTP)
                    DevByte = 16;
                else
                    DevByte = 0;
            }
        }

        private bool _throttleTP;


        // PGN listener delegates
        private Dictionary<int, List<PGNListenerDelegate>> pgnListeners = new Dictionary<int, List<PGNListenerDelegate>>();

        // Name used in the last address claim, kept for contention
        private byte[] savedName = new byte[8];

        /// <summary>
        /// Ctor
        /// </summary>
        public J1939Engine()
            : base()
        {
            // ClaimedAddress stays 255 until ClaimAddress is called, and falls back to 255 when a
            // contention is lost. While it is 255, the receive filter passes only global and PDU2
            // traffic, since 255 equals the global PS.
            claimedAddress = 255;           // Initialize on Null address
            // Give reference back to ourselves
            transportMgr = new J1939TransportMgr(this);

            // Registered in the constructor so contention handling works before and after any
            // claim. Listener lookup uses the full PGN, so only claims sent to the global address
            // (PS 0xFF) reach addressClaimReceived.
            PgnListen(0xEEFF, addressClaimReceived);
        }

        /// <summary>
        /// Initializes the J1939 protocol engine
        /// </summary>
        public override void Initialize(IComLink link, IEngineStartup startup)
        {
            // The startup object is not forwarded to the base; only the bus is taken from it
            // below.
            base.Initialize(link, null);
            _advanceEvent = new ManualResetEvent(true);
            
            if (startup != null)
            {
                // SourceAddress from the startup is not applied here, so the engine keeps address
                // 255 until ClaimAddress. A startup of another type leaves bus and DevByte
                // unchanged.
                EngineStartup config = startup as EngineStartup;
                if (config != null)
                {
                    bus = config.Bus; // Set bus
                    this.DevByte = 0;
                }
            }

            Log.GetJ1939Log().Log(LogLevel.Trace, () => "J1939Engine.Initialize()");
            
            // Subscribed last, so frames are decoded only once the base link and bus are set.
            // Calling Initialize twice subscribes twice and delivers every frame twice.
            base.PacketReceived += new EventHandler<PacketReceivedEventArgs> (CANEngine_PacketReceived);
        }

        /// <summary>
        /// Arguments for the J1939 engine start up
        /// </summary>
        public class EngineStartup : IEngineStartup
        {
            private int _sourceAddress;
            private BusNumber _bus;

            /// <summary>
            /// The desired J1939 source address for the engine
            /// </summary>
            public int SourceAddress
            {
                get { return _sourceAddress; }
            }

            /// <summary>
            /// The CAN bus the engine will communicate over
            /// </summary>
            public BusNumber Bus
            {
                get { return _bus; }
            }

            /// <summary>
            /// Ctor
            /// </summary>
            /// <param name="sourceAddress"> SAE J1939 ECU source address for your OEM development purposes (i.e. 0xF9)</param>
            /// <param name="bus">The CAN bus the engine will communicate over</param>
            public EngineStartup(int sourceAddress, BusNumber bus)
            {
                _sourceAddress = sourceAddress;
                _bus = bus;
            }
        }

        /// <summary>
        /// Cleans up objects when disposing
        /// </summary>
        public override void Dispose() {
            
            Log.GetJ1939Log().Log(LogLevel.Trace, () => "J1939Engine.Dispose()");

            // A new delegate instance still unsubscribes, because delegates compare equal by
            // target and method.
            base.PacketReceived -= new EventHandler<PacketReceivedEventArgs>(CANEngine_PacketReceived);
            
            GC.SuppressFinalize(this);
            base.Dispose();
        }

        #region J1939 Public Protocol Functions
        /// <summary>
        /// SAE J1939-81 Address Claim, J1939 has no way to dynamically request an address 
        /// normative addresses usable by OEM ('proprietary')
        ///    F9 for a diagnostic tool
        ///    128 (80 hex) for a mobile service tool
        ///    250-253 & 178-181 for a vehicle interface device
        /// </summary>
        /// <param name="address">The requested J1939 source address for the engine</param>
        /// <param name="name">The 8 byte name for the requesting device</param>
        /// <returns>The J1939 source address claimed</returns>
        public byte ClaimAddress(byte address, byte[] name) {
            // name must have at most 8 bytes, since CopyTo throws on a longer array; a shorter
            // name leaves the remaining payload bytes zero.
            J1939Packet pkt = new J1939Packet();
            pkt.PGN = 0xEEFF;
            pkt.SA = address;
            pkt.Payload = new byte[8];
            name.CopyTo(pkt.Payload, 0);

            // Save the name in case we have a contention
            name.CopyTo(savedName, 0);

            // Set before sending so a competing claim that arrives at once is compared against
            // this address. The return value is always the requested address; a later loss of
            // contention shows only in ClaimedAddress, which drops to 255.
            claimedAddress = address;
            
            Send (pkt);

            return claimedAddress;
        }

        /// <summary>
        /// ISO 15031-5 J1939 / Appendix B . PG definition
        /// </summary>
        public static J1939Packet RequestPGN(byte src, byte dst, int pgn) {
            // Request PGN 0xEA00 with the destination in PS. The requested PGN goes least
            // significant byte first, e.g. 0xFEEC gives EC FE 00. A dst above 0xFF would spill
            // into PF.
            J1939Packet pkt = new J1939Packet(src, 0xEA00 | dst, new byte[] {   (byte)((pgn & 0x00FF)),
                                                                                    (byte)((pgn & 0xFF00) >> 8),
                                                                                    (byte)((pgn & 0xFF0000) >> 16)});
            return pkt;
        }

        #region CCP
        /// <summary>
        /// RCCP - DM-14, posted EECU to Tool, typ. 100ms
        /// </summary>
        /// <param name="src">J1939 source address</param>
        /// <param name="dst">J1939 destination address</param>
        /// <param name="cmd">Memory Access Command per J1939-73</param>
        /// <param name="length">How many bytes</param>
        /// <param name="ptrType">Pointer type; either Memory direct or Spacial through a mapping table</param>
        /// <param name="ptr">32-bit Hex address</param>
        /// <param name="space">Address Space indicator</param>
        /// <param name="key">Security Key</param>
        public static J1939Packet DM14(byte src, byte dst, MemAccessCommand cmd, int length, MemAccessPtrType ptrType, int ptr, byte space, int key)
        {
            byte[] data = new byte[8];

            // Clear all reserved fields
            data[1] = 0x01;
            // DM14 - byte2, bits 1-3, BootLoad and EDCPGen are reserved
            data[1] |= (byte)(((int)cmd) << 1);
            // Bytes1-2 Pointer Type (bits4-5) and reserved (bits 0-3, 6-8) 
            data[1] |= (byte)(((int)ptrType) << 4);

            // Only these commands carry a length. Length is 11 bits: the low 8 go to byte 0 and
            // bits 8-10 move to bits 5-7 of byte 1. E.g. length 0x123 gives byte 0 = 0x23 and adds
            // 0x20 to byte 1; bits above 0x7FF are dropped. DM15 unpacks the same layout.
            switch (cmd) {
                case MemAccessCommand.Erase:
                case MemAccessCommand.Read:
                case MemAccessCommand.Write:
                case MemAccessCommand.StatusReq:
                case MemAccessCommand.BootLoad:
                case MemAccessCommand.EDCPGen:
                    // Bytes1-2 Length for reads/writes, bits0-7
                    data[0] = (byte)((length & 0x00FF));
                    // Bytes1-2 Length for reads/writes, bits8-10 in byte2, i.e. lim=64Kbytes
                    data[1] |= (byte)((length & 0x0700) >> 3);
                    break;
                // OpCompleted and OpFailed send a zero length and no length bits.
                default:
                    data[0] = 0x00;
                    break;
            }

            // Bytes3-5 Pointer
            data[2] = (byte)((ptr & 0x000000FF));
            // ptr is split least significant byte first across bytes 2-4. Its top byte goes into
            // byte 5 only for Memory pointers; Spatial pointers put space there instead.
            data[3] = (byte)((ptr & 0x0000FF00) >> 8);
            data[4] = (byte)((ptr & 0x00FF0000) >> 16);

            // Byte6 Pointer extension, e.g. address extension for banking 
            if (ptrType == MemAccessPtrType.Memory) {
                // Memory, bits 29-32
                data[5] = (byte)((ptr & 0xFF000000) >> 24);
            }
            else {
                // Spatial address space 0-3
                data[5] = space;
            }

            // Bytes7-8 Key, Least significant 16 bits of security key
            data[6] = (byte)((key & 0x00FF));
            // Only the low 16 bits of key are sent; higher bits are ignored.
            data[7] = (byte)((key & 0xFF00) >> 8);

            // Sent by the Tool to the ECU
            J1939Packet pkt = new J1939Packet(src, 0xD900 | dst, data);
            return pkt;
        }

        /// <summary>
        /// DM15 from J1939-73 - Proceed with requested operation,  typ. 100ms
        /// </summary>
        public struct DM15Message {
            /// <summary>
            /// Status of the memory access command
            /// </summary>
            public MemAccessResponse status;
            /// <summary>
            /// Number of bytes
            /// </summary>
            public int length;
            /// <summary>
            /// Error Detection Code Pointer
            /// </summary>
            public int EDCP;
            /// <summary>
            /// EDCP extension
            /// </summary>
            public int EDCPext;
            /// <summary>
            /// Seed for bootloader/security
            /// </summary>
            public int seed;
        }

        /// <summary>
        /// RCCP - DM-15, sent from ECU to tool
        /// 0) Proceed
        /// 1) Busy
        /// 4) Completed
        /// 5) Failed
        /// </summary>
        /// <param name="pkt">J1939 packet received</param>
        public static DM15Message DM15(J1939Packet pkt) {
            DM15Message dm15;

			// Payload must have at least 8 bytes. Length uses the DM14 layout, with bits 5-7 of
			// byte 1 becoming bits 8-10: bytes 0x10 and 0x20 give 0x110 = 272. Status is bits 1-3
			// of byte 1.
			dm15.length = pkt.Payload[0] | ((pkt.Payload[1] & 0xE0) << 3);
			dm15.status = ((MemAccessResponse)((pkt.Payload[1] & 0x0E) >> 1));
			// EDCP is 24 bits, low byte first; the seed is the last two bytes, low byte first.
			dm15.EDCP = pkt.Payload[2] | (pkt.Payload[3] << 8) | (pkt.Payload[4]) << 16;
			dm15.EDCPext = pkt.Payload[5];
			dm15.seed = pkt.Payload[6] | (pkt.Payload[7] << 8);

            return dm15;
        }

        /// <summary>
        /// Memory access commands per J1939-73
        /// </summary>
        public enum MemAccessCommand
        {
            /// <summary>
            /// Erase
            /// </summary>
            Erase = 0,
            /// <summary>
            /// Read
            /// </summary>
            Read = 1,
            /// <summary>
            /// Write
            /// </summary>
            Write = 2,
            /// <summary>
            /// Status request
            /// </summary>
            StatusReq = 3,
            /// <summary>
            /// Operation completed
            /// </summary>
            OpCompleted = 4,
            /// <summary>
            /// Operation failed
            /// </summary>
            OpFailed = 5,
            /// <summary>
            /// Boot load
            /// </summary>
            BootLoad = 6,
            /// <summary>
            /// Error detection code pointer generation
            /// </summary>
            EDCPGen = 7
        }

        /// <summary>
        /// Memory access pointer types
        /// </summary>
        public enum MemAccessPtrType
        {
            /// <summary>
            /// Direct memory address
            /// </summary>
            Memory = 0,
            /// <summary>
            /// Spatial address through a mapping table
            /// </summary>
            Spatial = 1
        }

        /// <summary>
        /// Memory access responses (DM15 status)
        /// </summary>
        public enum MemAccessResponse
        {
            /// <summary>
            /// Proceed
            /// </summary>
            Proceed = 0,
            /// <summary>
            /// Busy
            /// </summary>
            Busy = 1,
            /// <summary>
            /// Operation completed
            /// </summary>
            OpCompleted = 4,
            /// <summary>
            /// Operation failed
            /// </summary>
            OpFailed = 5
        }
        #endregion


        /// <summary>
        /// Constructs a J15939 Data Transfer Packet
        /// </summary>
        public static J1939Packet DM16(byte src, byte dst, byte[] data)
        {
            byte[] d = new byte[data.Length + 1];
            
            // Byte 0 carries the count for up to 7 data bytes and 255 above that. With more than 7
            // bytes the packet exceeds 8 bytes, so Send routes it through TP.CM. E.g. 5 bytes give
            // a 6-byte frame starting 0x05; 20 bytes give 21 bytes starting 0xFF.
            d[0] = (byte)((data.Length < (7 + 1)) ? data.Length : 255); 
         
            Array.Copy(data, 0, d, 1, data.Length);
            
            J1939Packet pkt = new J1939Packet(src, 0xD700 | dst, d);

            // Priority 7 is the lowest in PriorityType.
            pkt.Priority = 7;

            return pkt;
        }

        /// <summary>
        /// DM18 format for ECSPR, to request boot load key transfer
        /// </summary>
        public struct DM18 {
            // Source address
            public byte source;
            // Destination
            public byte dest;
            // Security Entity Type
            public SecurityEntityType entityType;
            // 0 - invalid
            // 40-8 - Long Response Seed
            // 48-8 - Long Response Key
            // 0 - session key
            // 0 - certificate
            public int length;
            // whichever of the above types
            public ulong parameter;

            /// <summary>
            /// Ctor
            /// </summary>
            public DM18(byte src, byte dst, SecurityEntityType type, int len, UInt64 param) {
                source = src;
                dest = dst;

                entityType = type;
                length = len;
                parameter = param;
            }

            /// <summary>
            /// Ctor
            /// </summary>
            public DM18(J1939Packet pkt)
            {
                source = pkt.SA;
                dest = pkt.PS;

                // Byte 0 plus the high nibble of byte 1 form a 12-bit length, and the low nibble
                // of byte 1 is the entity type. E.g. bytes 0x23, 0x11 give length 0x123 and type
                // LongKey.
                entityType = (SecurityEntityType)(pkt.Payload[1] & 0x0F);
                length = (pkt.Payload[0] | ((pkt.Payload[1] & 0xF0) << 4));
                parameter = 0;

                // Collects parameter bytes from index 2 onward, least significant first. It stops
                // at length, at 8 bytes or at the end of the payload. E.g. length 3 with bytes 11
                // 22 33 gives 0x332211.
                for (int i = 1; i <= length && i <= 8 && 1 + i < pkt.Payload.Length; i++) parameter |= (UInt64)(((UInt64)pkt.Payload[1+i])<<(8*(i-1)));
            }

            /// <summary>
            /// Convert to massage
            /// </summary>
            public J1939Packet ToPacket() {
                J1939Packet message = new J1939Packet();
                message.SA = source;
                message.PGN = 0xD400 | dest;
                message.DLC = 8;
                message.Priority = 6;

                message.Payload = new byte[8];
                // Bytes not written below stay 0xFF.
                for (int i = 0; i < message.Payload.Length; i++) message.Payload[i] = 0xFF;

                message.Payload[0] = (byte)(length & 0xFF);
                // Length bits 8-11 move into the high nibble, matching the parsing constructor, so
                // entityType must fit in the low nibble.
                message.Payload[1] = (byte)(((length & 0x0F00) >> 4) | ((byte)entityType));

                ulong mask = 0xFF;
                // The 8-byte frame leaves room for 6 parameter bytes, so higher parameter bytes
                // are not sent even when length is larger.
                for (int i = 0; i < length && i + 2 < message.Payload.Length; i++)
                {
                    message.Payload[i + 2] = (byte)((parameter & mask) >> (i * 8));
                    mask = mask << 8;
                }

                return message;
            }
        }

        #endregion


        /// <summary>
        /// Security entity types carried in DM18
        /// </summary>
        public enum SecurityEntityType
        {
            /// <summary>
            /// These values occupy the low nibble of DM18 byte 1.
            /// </summary>
            LongSeed = 0,
            LongKey = 1,
            SessionKey = 2,
            Certificate = 3
        }
        #region Network functions

        

        /// <summary>
        /// <para>Send a J1939 packet - payloads over 8 bytes go through the TP.CM transport</para>
        /// </summary>
        public void Send(J1939Packet packet) {
            
            // Payload must not be null. Frames of up to 8 bytes go straight to the bus; longer
            // ones use a new J1939TransportSend on each call.
            if (packet.Payload.Length > 8) {
                J1939TransportSend tSend = new J1939TransportSend(this, packet);
                tSend.Transmit();
            }
            else {
                send(packet);
            }
        }

        /// <summary>
        /// <para>Internal only function for sending a J1939 packet as a CAN message</para>
        /// </summary>
        internal void send(J1939Packet packet) {
            // 29-bit ID: priority in bits 26-28, PGN in bits 8-25, SA in bits 0-7. E.g. priority
            // 6, PGN 0xEA00 and SA 0xF9 give 0x18EA00F9. A priority above 7 or a PGN wider than 18
            // bits runs past 29 bits.
            int id = packet.Priority << 26;
            id |= packet.PGN << 8;
            id |= packet.SA;

            // PacketSent fires before the frame is handed to the base, so handlers run even if the
            // base send then throws.
            if (PacketSent != null)
                PacketSent(packet);

            Log.GetJ1939Log().Log(LogLevel.Trace, () => "Tx: [PGN]" + packet.PGN.ToString("X4") + " [PF]" + packet.PF.ToString("X2") + " [PS]" + packet.PS.ToString("X2") + " [SA]" + packet.SA.ToString("X2") + " [CAN]" + Utility.ToHexString(packet.Payload));

            Send(id, packet.Payload);
        }
        #endregion

        #region PGN Listeners

        /// <summary>
        /// Delegate signature, for use with the J1939ENgine.PgnListen and J1939Engine.PGnUnListen functions
        /// </summary>
        public delegate void PGNListenerDelegate(J1939Packet pkt);

        /// <summary>
        /// Registers a PGN Listener delegate
        /// </summary>
        public void PgnListen(int pgn, PGNListenerDelegate del)
        {
            List<PGNListenerDelegate> listenerList;
            // Duplicates are allowed. The same delegate added twice is called twice, and
            // PgnUnListen removes one instance per call.
            lock (pgnListeners)
            {
                if (!pgnListeners.TryGetValue(pgn, out listenerList))
                {
                    listenerList = new List<PGNListenerDelegate>();
                    pgnListeners.Add(pgn, listenerList);
                }

                listenerList.Add(del);
            }
            Log.GetJ1939Log().Log(LogLevel.Trace, () => "PgnListen " + pgn + " count " + listenerList.Count);
        }

        /// <summary>
        /// Removes a PGN Listener delegate
        /// </summary>
        public void PgnUnListen(int pgn, PGNListenerDelegate del)
        {
            List<PGNListenerDelegate> listenerList;
            lock (pgnListeners)
            {
                if (!pgnListeners.TryGetValue(pgn, out listenerList))
                    return;

                // Empty lists stay in the dictionary after their last delegate is removed.
                listenerList.Remove(del);
            }
            Log.GetJ1939Log().Log(LogLevel.Trace, () => "PgnUnListen " + pgn + " count " + listenerList.Count);
        }

        J1939Packet waitPacket;

        /// <summary>
        /// NAME contention compares bytes from byte 7 down, byte 7 being the most significant. If
        /// the incoming NAME is lower it wins, and we drop to 255 without sending. Otherwise our
        /// claim is repeated to defend the address. A payload longer than 8 bytes would index past
        /// savedName.
        /// </summary>
        private void addressClaimReceived(J1939Packet pkt)
        {
            if (pkt.SA == claimedAddress)
            {
                for(int i = pkt.Payload.Length - 1; i >= 0; i--)
                {
                    if (pkt.Payload[i] != savedName[i])
                    {
                        if (pkt.Payload[i] < savedName[i])
                        {
                            claimedAddress = 255;
                            return;
                        }
                        break;
                    }
                }
                
                // Send another just to be nice
                J1939Packet rspPkt = new J1939Packet();
                rspPkt.SA = claimedAddress;
                rspPkt.PGN = 0xEEFF;
                rspPkt.Payload = new byte[8];
                savedName.CopyTo(rspPkt.Payload, 0);

                Send(rspPkt);
            }
        }

        AutoResetEvent waitData;
        /// <summary>
        /// A blocking method call for use with J1939Engine.PgnListen and J1939Engine.PgnUnListen.
        /// </summary>
        /// <param name="msTimeout">Milliseconds, sets maximum time for the call to block</param>
        /// <param name="numRetries">Number of further times to request/wait when no response arrives</param>
        /// <param name="reqPkt">The packet to send</param>
        /// <param name="listenPgn">The expected response packet's PGN</param>
        public J1939Packet SendAndWait(int msTimeout, int numRetries, J1939Packet reqPkt, int listenPgn)
        {
            // waitPacket and waitData are engine fields, so only one SendAndWait may run at a
            // time; a second call replaces both.
            waitPacket = null;
            waitData = new AutoResetEvent(false);
            // Listening starts before the first send so a fast reply is not missed.
            PgnListen(listenPgn, Data_Received);
            // There are numRetries + 1 attempts in all. E.g. msTimeout 250 with numRetries 2 sends
            // up to 3 requests and blocks up to 750 ms. Returns null when nothing arrives; with
            // reqPkt null it only waits.
            for (int attempt = 0; attempt < numRetries + 1; attempt++)
            {
                if (reqPkt != null) 
                    Send(reqPkt);

                // Any packet with listenPgn from any source ends the wait, provided it passes the
                // filter in J1939_PacketReceived.
                if (waitData.WaitOne(msTimeout))
                    break;
            }
            PgnUnListen(listenPgn, Data_Received);

            return waitPacket;
        }

        private void CANEngine_PacketReceived(object sender, PacketReceivedEventArgs e)
        {

            CANPacket packet = e.Data as CANPacket;

            // Frames with ExtendedId 0 are skipped, as are frames with bit 25 set.
            if (packet.ExtendedId > 0)
            {
                // R bit is the MSB, then the DP, then the PF
                if ((packet.ExtendedId & 0x02000000) == 0x00)
                {

                    // SA is bits 0-7 and the PGN is bits 8-24, including DP. Priority is not taken
                    // from the ID, so received packets report the default 6. E.g. ID 0x18FEF100
                    // gives SA 0x00 and PGN 0xFEF1.
                    J1939Packet jPkt = new J1939Packet((byte)(packet.ExtendedId & 0xff), ((packet.ExtendedId & 0x1ffff00) >> 8), packet.Payload);

                    Log.GetJ1939Log().Log(LogLevel.Trace, () => "Rx: [PGN]" + jPkt.PGN.ToString("X4") + " [PF]" + jPkt.PF.ToString("X2") + " [PS]" + jPkt.PS.ToString("X2") + " [SA]" + jPkt.SA.ToString("X2") + " [CAN]" + Utility.ToHexString(jPkt.Payload));

                    J1939_PacketReceived(jPkt);
                }
            }
        }

        

        internal void J1939_PacketReceived(J1939Packet jPkt) {

            // PacketReceived sees every decoded frame; only the transport and listener dispatch
            // below is filtered.
            if (PacketReceived != null)
                PacketReceived(jPkt);
            
            // Passes frames addressed to ClaimedAddress, global frames, PDU2 frames (PF above 239,
            // where PS is not an address) and PGN 0xD700 exactly.
            if ((jPkt.PS == claimedAddress || jPkt.PS == 0xFF || jPkt.PF > 239) || jPkt.PGN == 0xD700)
            {
                if (jPkt.PF == 236) // PGN 60416 for CM, PGN 60160 for DTs
                {
                    // Control bytes 16 and 32 go to the transport manager; other TP.CM frames
                    // reach only PGN listeners.
                    if (jPkt.Payload[0] == 16 || jPkt.Payload[0] == 32)
                        transportMgr.RTS_Received(jPkt);
                }

                List<PGNListenerDelegate> delList;
                List<PGNListenerDelegate> tempDelList;
                lock (pgnListeners)
                {
                    // Listeners are keyed by the full PGN including PS, so a PDU1 listener must
                    // register with the destination byte included.
                    if (!pgnListeners.TryGetValue(jPkt.PGN, out delList))
                        return;
                    // Delegates run on a copy outside the lock. A listener may then add or remove
                    // listeners without altering the list being iterated, and other threads are
                    // not blocked while listeners run.
                    tempDelList = new List<PGNListenerDelegate>(delList);
                }
                
                foreach (PGNListenerDelegate del in tempDelList)
                    del(jPkt);
                
            }
            
        }

        private void Data_Received(J1939Packet pkt)
        {
            // waitPacket is stored before the event is set, so the waiter reads this packet on
            // waking. Later matching packets overwrite it until the waiter unlistens.
            waitPacket = pkt;
            waitData.Set();
        }

        #endregion

        
    }

    /// <summary>
    /// Structure to hold the PGN and its contents as a J1939 packet which is a submodule of a CAN packet
    /// Priority and Source Address are described within the 29 bit ID
    /// </summary>
    public class J1939Packet : IPacket
    {
        // Priorities from SAE J1939-21
        // In order from highest priority to lowest priority
        /// <summary>
        /// Priority Type enumerations
        /// </summary>
        public enum PriorityType : byte
        {
            /// <summary>
            /// Network Management
            /// </summary>
            P0 = 0,
            /// <summary>
            /// Torque/Speed Control Messages, Lane Departure
            /// </summary>
            P1 = 1,
            /// <summary>
            /// Time Critical, Engine Fuel, Vehicle Configuration I
            /// </summary>
            P2 = 2,
            /// <summary>
            /// Normal for Proprietary
            /// </summary>
            P3 = 3,
            /// <summary>
            /// Normal for Standardized
            /// </summary>
            P4 = 4,
            /// <summary>
            /// Information for EGR, Cruise Control, Fan Drive 1
            /// </summary>
            P5 = 5,
            /// <summary>
            /// Maintenance, Trip, Engine Hours
            /// </summary>
            P6 = 6,
            /// <summary>
            /// Lowest Priority
            /// </summary>
            P7 = 7
        }

        private byte _prio;
        private int _pgn;
        private byte _sa;
        private byte _dlc;
        private byte[] _data;

        /// <summary>
        /// <para>Parameter Group Number - This is not the CAN ID, it is the equivalent of CAN ID for J1939</para>
        /// </summary>
        public int PGN
        {
            get { return _pgn; }
            set { _pgn = value; }
        }

        /// <summary>
        /// <para>Extended Data Page bit value, derived from PGN</para>
        /// </summary>
        public byte EDP
        {
            // EDP is PGN bit 17, DP bit 16, PF bits 8-15 and PS bits 0-7. E.g. PGN 0x1FEF1 gives
            // DP 1, PF 0xFE and PS 0xF1.
            get { return (byte)((_pgn & 0x20000) >> 17); }
        }

        /// <summary>
        /// <para>Data Page bit value, derived from PGN</para>
        /// </summary>
        public byte DP
        {
            get { return (byte)((_pgn & 0x10000) >> 16); }
        }

        /// <summary>
        /// <para>PDU Format bit values, derived from PGN</para>
        /// </summary>
        public byte PF
        {
            get { return (byte)((_pgn & 0xFF00) >> 8); }
        }

        /// <summary>
        /// <para>PDU Specific bit values, derived from PGN</para>
        /// </summary>
        public byte PS
        {
            get { return (byte)(_pgn & 0xFF); }
        }

        /// <summary>
        /// <para>Packet priority</para>
        /// </summary>
        public byte Priority {
            get { return _prio; }
            set { _prio = value;  }
        }

        /// <summary>
        /// <para>Source Adddress</para>
        /// </summary>
        public byte SA
        {
            get { return _sa; }
            set { _sa = value; }
        }

        /// <summary>
        /// <para>Data Length Code</para>
        /// </summary>
        public byte DLC
        {
            get { return _dlc; }
            // DLC is checked only here; the Payload length is not tied to it.
            set { if (value > 8) throw new ArgumentOutOfRangeException("DLC", "DLC cannot be greater than 8."); _dlc = value; }
        }

        /// <summary>
        /// <para>Ctor</para>
        /// </summary>
        public J1939Packet() { _dlc = 8; _prio = 6; }

        /// <summary>
        /// <para>Ctor</para>
        /// </summary>
        public J1939Packet(byte source, int pgn, byte[] data)
            : this()
        {
            SA = source;
            PGN = pgn;
            // The data array is stored by reference, so later changes to it show in Payload.
            _data = data;
        }

        /// <summary>
        /// J1939 packet as a byte stream
        /// </summary>
        public byte[] Packet
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Access to the J1939 packet payload
        /// </summary>
        public byte[] Payload
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
            }
        }
    }

    


    /// <summary>
    /// J1939 Transport Protocol - Connection Management (TP.CM) is called when a packet to be transmit is greater than
    /// the proprietary CAN maximum message with length
    /// </summary>
    internal class J1939TransportAbortPacket : J1939Packet
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public J1939TransportAbortPacket(byte source, byte dest, int pgn, byte abortReason) 
            : base (source, 0xEC00 | dest, 
            new byte[] {    0xFF,                                               // CM=Abort 
                            (byte)abortReason,                                  // See SAE J1939-21 for reason codes
                            0xFF,                                               // Reserved Field
                            0xFF,                                               // Reserved Field
                            0xFF,                                               // Reserved Field
                            (byte)(pgn & 0xFF),                                 // PGN LSB -> MSB
                            (byte)((pgn & 0xFF00) >> 8),                        // PGN
                            (byte)((pgn & 0xFF0000) >> 16)                      // PGN MSB
                        })
        {
        }
    }
    

    
}
