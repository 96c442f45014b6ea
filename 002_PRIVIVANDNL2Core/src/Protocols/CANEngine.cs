/*
 * Connects an IComLink to CAN traffic. Initialize subscribes to the link's DataReceived event.
 * Each incoming packet is decoded into a CANPacket, raised through PacketReceived, and then handed
 * to every delegate registered for its ID in CANAddressListeners. The Send overloads put an 11-bit
 * or 29-bit ID header in front of the data bytes and pass the buffer to the link with a device
 * byte built from bus and DevByte. SendAndWait uses both halves: it listens on the reply address,
 * sends, and blocks on waitData until Data_Received stores the reply in waitPacket. _link is set
 * only by Initialize, so sends and Dispose need Initialize to have run first.
 */
using System;
using System.Collections.Generic;
using PRIVIVAN.DNL2.Core.Protocols;
using NLog;
namespace PRIVIVAN.DNL2.Core.Protocols
{
    public class CANEngine : IProtocolEngine, IDisposable
    {
        protected IComLink _link;
        public event EventHandler<PacketReceivedEventArgs> PacketReceived;
        /// <summary>
        /// waitData and waitPacket are single fields shared by SendAndWait and Data_Received, so
        /// concurrent SendAndWait calls on one engine use the same pair.
        /// </summary>
        System.Threading.AutoResetEvent waitData;
        CANPacket waitPacket;
        /// <summary>
        /// Maps a standard ID to the delegates that want frames with that ID; every read and write
        /// of this dictionary happens inside lock(this).
        /// </summary>
        Dictionary<int, List<CANAddressListenerDelegate>> CANAddressListeners = new Dictionary<int, List<CANAddressListenerDelegate>>();

        public IComLink COMLink
        {
            get { return this._link; }
        }


        public virtual EngineType EngineType
        {
            get { return PRIVIVAN.DNL2.Core.EngineType.CAN; }
        }

        public event EventHandler<PacketSentEventArgs> PacketSent;
        protected bool disposed = false;
        /// <summary>
        /// bus and DevByte are ORed together into the device byte passed as the first argument of
        /// _link.Send.
        /// </summary>
        public BusNumber bus { get; set; }
        public byte DevByte { get; set; }

        public virtual void Initialize(IComLink link, IEngineStartup startup)
        {
            this._link = link;
            this._link.DataReceived += new EventHandler<PacketReceivedEventArgs>(_link_DataReceived);
        }

        private void _link_DataReceived(object sender, PacketReceivedEventArgs e)
        {
            // Decoding and listener dispatch happen whether or not PacketReceived has a subscriber.
            {
                CANPacket packet = new CANPacket(e.Data);
                // CANPacket's constructor returns early on a packet type it does not decode, which
                // leaves Payload null, so such packets are dropped here with no log, event or
                // listener call.
                if (packet.Payload != null)
                {
                    Log.GetCANLog().Log(LogLevel.Trace, () => "Rx: [ID]" + packet.ExtendedId.ToString("X8") + " [dlc]" + packet.DLC.ToString("X2") + " [Data]" + Utility.ToHexString(packet.Payload));
                    if (PacketReceived != null)
                        PacketReceived(this, new CANPackeReceivedEventArgs(packet));

                    List<CANAddressListenerDelegate> delList;
                    lock (this)
                    {
                        // The lookup key is StandardId, which stays 0 for an extended frame, so
                        // extended frames reach only listeners registered at address 0.
                        if (!CANAddressListeners.TryGetValue((int)packet.StandardId, out delList))
                            return;

                        // The list is copied while the lock is held so listeners run outside the
                        // lock and can listen or unlisten, as SendAndWait does, without changing
                        // the list being enumerated.
                        delList = new List<CANAddressListenerDelegate>(delList);
                    }

                    foreach (CANAddressListenerDelegate del in delList)
                    {
                        del(packet);
                    }
                }
            }
        }

        public void Send(short standardId, params byte[] data)
        {
            // Standard layout: byte 0 is 0x00, bytes 1 and 2 hold the 11-bit ID left-aligned, and
            // the data follows. For example, 0x7DF gives FB in byte 1 and E0 in byte 2.
            byte[] buff = new byte[3 + data.Length];

            buff[0] = 0x00;
            buff[1] = (byte)(((byte)(standardId >> 3)) & 0xFF);
            buff[2] = (byte)((standardId & 0x7) << 5);

            Log.GetCANLog().Log(LogLevel.Trace, () => "Tx: [ID]" + standardId.ToString("X4") + " [dlc]" + data.Length + " [Data]" + Utility.ToHexString(data));

            Array.Copy(data, 0, buff, 3, data.Length);
            
            // The link receives the header plus data, not a CANPacket.
            _link.Send((byte)((byte)bus | DevByte), buff);
           


            // Subscribers get a freshly built CANPacket made from bus, ID and data, not the buffer
            // that was sent.
            if (PacketSent != null)
                PacketSent(this, new PacketSentEventArgs(new CANPacket(bus, standardId, data)));
        }

        public void Send(int extendedId, params byte[] data)
        {
            // Extended layout: byte 0 is 0x01 and bytes 1 to 4 hold the 29-bit ID. Bit 3 of byte 2
            // is set, which is the same bit CANPacket(IPacket) tests to recognise an extended
            // frame.
            byte[] buff = new byte[5 + data.Length];

            buff[0] = 0x01;
            buff[1] = (byte)((extendedId & 0x1FE00000) >> 21);  // id28..id21
            // For example, ID 0x18DAF110 gives C6 CA F1 10 in bytes 1 to 4.
            buff[2] = (byte)((extendedId & 0x1C0000) >> 13 | (extendedId & 0x30000) >> 16 | 0x08);
            buff[3] = (byte)((extendedId & 0xFF00) >> 8);
            buff[4] = (byte)(extendedId & 0xFF);
            Log.GetCANLog().Log(LogLevel.Trace, () => "Tx: [ID]" + extendedId.ToString("X8") + " [dlc]" + data.Length + " [Data]" + Utility.ToHexString(data));
            Array.Copy(data, 0, buff, 5, data.Length);

            _link.Send((byte)((byte)bus | DevByte), buff);

            if (PacketSent != null)
                PacketSent(this, new PacketSentEventArgs(new CANPacket(bus, extendedId, data)));
        }

        public void Send(IPacket packet)
        {
            // A packet that is not a CANPacket becomes null here, and the overload below then
            // throws NullReferenceException on p.StandardId.
            this.Send(packet as CANPacket);
        }

        /// <summary>
        /// Sends the frame on this engine's bus; StandardId is 0 for an extended-ID frame.
        /// </summary>
        public void Send(CANPacket p)
        {
            if (p.StandardId != 0)
                this.Send(p.StandardId, p.Payload);
            else
                this.Send(p.ExtendedId, p.Payload);
        }

        public CANPacket SendAndWait(int msTimeout, int numRetries, CANPacket reqPkt, int listenAddr)
        {
            CANPacket ret = null;
            // Makes numRetries + 1 attempts, so 0 means a single try. If every attempt times out,
            // the result is null.
            for (int attempt = 0; attempt < numRetries + 1; attempt++)
            {
                ret = null;
                this.waitData = new System.Threading.AutoResetEvent(false);
                // The listener is registered before the request is sent so a quick reply is not
                // missed. The delegate built again at the later unlisten call has the same target
                // and method, so it compares equal and List.Remove finds it.
                this.CANAddressListen(listenAddr, new CANAddressListenerDelegate(this.Data_Received));
                // A null reqPkt makes the call wait for a frame on listenAddr without sending
                // anything.
                if (reqPkt != null)
                    this.Send(reqPkt);

                if (this.waitData.WaitOne(msTimeout))
                    ret = this.waitPacket;

                this.CANAddressUnListen(listenAddr, new CANAddressListenerDelegate(this.Data_Received));

                if (ret != null)
                    return ret;
            }

            return ret;
        }

        /// <summary>
        /// Duplicates are allowed: a delegate added twice is called twice per frame and needs two
        /// CANAddressUnListen calls.
        /// </summary>
        public void CANAddressListen(int addr, CANAddressListenerDelegate del)
        {
            lock (this)
            {
                List<CANAddressListenerDelegate> delList;
                if (!this.CANAddressListeners.TryGetValue(addr, out delList))
                {
                    delList = new List<CANAddressListenerDelegate>();
                    this.CANAddressListeners.Add(addr, delList);
                }

                delList.Add(del);
            }
        }

        public void CANAddressUnListen(int addr, CANAddressListenerDelegate del)
        {
            lock (this)
            {
                List<CANAddressListenerDelegate> delList;
                // Lists that become empty stay in the dictionary.
                if (!this.CANAddressListeners.TryGetValue(addr, out delList))
                    return;

                delList.Remove(del);
            }
        }

       public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Delegate to transferer the received packet to the SendAndWait callback...
       public delegate void CANAddressListenerDelegate(CANPacket pkt);

       // Private callback to call the callback set on SendAndWait
       private void Data_Received(CANPacket pkt)
       {
           waitPacket = pkt;            // Put the response in an global access variable to return it
           this.waitData.Set();         // Signal the request thread we have received the response
       }

       public delegate void PacketReceivedEventHandler(CANPacket packet);
       public delegate void PacketSentEventHandler(CANPacket packet);

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The handler is detached only on an explicit Dispose. If Initialize never
                    // ran, _link is null and this line throws.
                    _link.DataReceived -= _link_DataReceived;   
                }

                // Indicate that the instance has been disposed.
                disposed = true;

            }
        }
    }


    
}
