using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIVIVAN.DNL2.Core.Protocols.J1939
{
    /// <summary>
    /// Tracks multi-packet transfers in progress, one per peer pair, keyed by (source address
    /// &lt;&lt; 8) | destination address.
    /// </summary>
    internal class J1939TransportMgr
    {
        /// <summary>
        /// Holds both send and receive transactions under the same key, so a peer pair can have
        /// only one transfer at a time in either direction.
        /// </summary>
        private Dictionary<int, J1939TransportTransaction> sessions;
        private J1939Engine prot;

        public J1939TransportMgr(J1939Engine protocol)
        {
            this.prot = protocol;
            this.sessions = new Dictionary<int, J1939TransportTransaction>();
            // Listens on connection management frames addressed to this node; every new
            // announcement arrives here first.
            prot.PgnListen(0xEC00 | prot.ClaimedAddress, RTS_Received);
        }

        /// <summary>
        /// Starts an outgoing transfer and throws if the same source/destination pair already has
        /// one open.
        /// </summary>
        public void Send(J1939Packet pkt)
        {
            // Create a J1939TransportSend object
            // Add the sendobj to the sessions dictionary
            // Call sendobj.Transmit
            int tidx = (pkt.SA << 8) | pkt.PS;
            // The key pairs SA and PS; for example SA 0x00 and PS 0x17 give 0x0017.
            lock (sessions)
            {
                if (sessions.ContainsKey(tidx))
                {
                    throw new Exception("Session already in progress.");
                }
                J1939TransportSend sendObj = new J1939TransportSend(prot, pkt);
                sendObj.Address = tidx;
                sessions.Add(tidx, sendObj);
                sendObj.Transmit();
            }
        }

        /// <summary>
        /// Opens a receive transaction for an announcement unless one is already open for this
        /// pair.
        /// </summary>
        internal void RTS_Received(J1939Packet pkt)
        {
            if (pkt.Payload[0] != 16 && pkt.Payload[0] != 32)
            {
                // Not an announcement.
                return;
            }
            int tidx = (pkt.SA << 8) | pkt.PS;
            lock (sessions)
            {
                if (sessions.ContainsKey(tidx))
                {
                    // An announcement sent to this node while a transfer with the same sender is open
                    // is answered with an abort rather than a second transaction.
                    if (pkt.PS == prot.ClaimedAddress)
                    {
                        // We are already in a session with this joker
                        // Abort!
                        J1939TransportAbortPacket abortPkt = new J1939TransportAbortPacket(prot.ClaimedAddress, pkt.SA, 0, (byte)1);
                        prot.Send(abortPkt);
                    }
                }
                else
                {
                    // Not in a session with this device.
                    J1939TransportReceive recvObj = new J1939TransportReceive(prot, pkt);
                    // The key is set before the transaction is added, because the transaction later
                    // uses it to remove itself.
                    recvObj.Address = tidx;
                    sessions.Add(tidx, recvObj);
                    recvObj.Receive();
                }
            }
        }

        // Called by a send or receive session when it is done
        internal void Packet_Received(J1939TransportReceive sender, J1939Packet pkt)
        {
            // Removing the transaction before handing the message upward lets the same sender
            // start a new transfer straight away.
            lock (sessions)
            {
                sessions.Remove(sender.Address);
            }
            prot.J1939_PacketReceived(pkt);
        }

        internal void Transport_Completed(J1939TransportTransaction transObj)
        {
            lock (sessions)
            {
                sessions.Remove(transObj.Address);
            }
        }
    }

    /// <summary>
    /// Receives one transport transfer, rebuilding the message from 7-byte data frames that are
    /// numbered from 1.
    /// </summary>
    internal class J1939TransportReceive : J1939TransportTransaction
    {
        private J1939Packet ctrlPkt;
        private J1939Packet wholePkt;
        private byte numPktToRecv;
        private int numBytesToRecv;
        private byte expectedPkt;
        private J1939Engine.PGNListenerDelegate delDT;
        private J1939Engine.PGNListenerDelegate delCM;

        /// <summary>
        /// Registers data and management listeners at construction time; each exit path must
        /// unregister them.
        /// </summary>
        public J1939TransportReceive(J1939Engine protocol, J1939Packet announcePkt)
        {
            this.protObj = protocol;
            this.ctrlPkt = announcePkt;
            this.Source = announcePkt.SA;
            this.Destination = announcePkt.PS;

            delDT = new J1939Engine.PGNListenerDelegate(transportDT_received);
            protObj.PgnListen(0xEB00 | ctrlPkt.PS, delDT);
            delCM = new J1939Engine.PGNListenerDelegate(transportCM_received);
            protObj.PgnListen(0xEC00 | announcePkt.PS, delCM);

            timer = new System.Timers.Timer();
            timer.Elapsed += timer_Elapsed;
        }

        /// <summary>
        /// Reads the announcement: bytes 1-2 give the total size (LSB first), byte 3 the packet
        /// count, and bytes 5-7 the PGN. For example 0x14 0x00 means 20 bytes in 3 packets.
        /// </summary>
        public void Receive()
        {
            wholePkt = new J1939Packet(Source, ctrlPkt.Payload[5] | (ctrlPkt.Payload[6] << 8) | (ctrlPkt.Payload[7] << 16),
                                       new byte[ctrlPkt.Payload[1] | (ctrlPkt.Payload[2] << 8)]);
            numPktToRecv = ctrlPkt.Payload[3];
            numBytesToRecv = ctrlPkt.Payload[1] | (ctrlPkt.Payload[2] << 8);
            expectedPkt = 1;

            // Control byte 16 is a point-to-point request to send, which needs a clear to send
            // reply. A broadcast announcement (32) gets no reply.
            if (ctrlPkt.Payload[0] == 16)
            {
                // Send a Clear to Send
                J1939Packet cts = new J1939Packet(protObj.ClaimedAddress, 0xEC00 | ctrlPkt.SA,
                                             new byte[]
                    {
                        0x11, // CTS control byte
                        numPktToRecv,
                        0x01,
                        0xFF,
                        0xFF,
                        ctrlPkt.Payload[5],
                        ctrlPkt.Payload[6],
                        ctrlPkt.Payload[7] // PGN number in Intel (LSB) format
                    });
                // Byte 2 of the clear to send asks for sending to begin at packet 1, and byte 1
                // allows all announced packets in one go.
                cts.Priority = 7;
                protObj.Send(cts);
            }

            // The receiver waits at most 1250 ms for the next data frame; each frame restarts the
            // timer.
            timer.Interval = 1250;
            timer.Enabled = true;
        }

        /// <summary>
        /// The timeout aborts only point-to-point transfers. A broadcast that times out is left
        /// without an abort.
        /// </summary>
        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            timer.Enabled = false;
            if (ctrlPkt.Payload[0] == 16)
            {
                // Only sends CTS requests AND if we are managing the connection.
                sendAbort(3);
            }
            else
            {
                protObj.PgnUnListen(0xEB00 | ctrlPkt.PS, delDT);
                protObj.PgnUnListen(0xEC00 | ctrlPkt.PS, delCM);
                protObj.transportMgr.Transport_Completed(this);
            }
        }

        /// <summary>
        /// Only filters by sender and destination; an abort from the peer currently ends nothing
        /// here.
        /// </summary>
        private void transportCM_received(J1939Packet pkt)
        {
            if (ctrlPkt.SA != pkt.SA || ctrlPkt.PS != pkt.PS)
            {
                // Not our transport.
                return;
            }
            if (pkt.Payload[0] == 0xFF)
            {
                // Connection abort
                return;
            }
        }

        private void transportDT_received(J1939Packet pkt)
        {
            // Should we make sure it came from the right place?
            if (pkt.SA != ctrlPkt.SA || pkt.PS != ctrlPkt.PS)
            {
                // Not our transport
                return;
            }

            // After an out-of-sequence frame the transfer is ended and the frame is dropped.
            if (pkt.Payload[0] != expectedPkt)
            {
                timer.Enabled = false;
                // Out of sequence packet
                if (ctrlPkt.Payload[0] == 16)
                {
                    // We're managing this transport
                    sendAbort(0xFE);
                }
                else
                {
                    protObj.PgnUnListen(0xEB00 | ctrlPkt.PS, delDT);
                    protObj.PgnUnListen(0xEC00 | ctrlPkt.PS, delCM);
                    protObj.transportMgr.Transport_Completed(this);
                }
                return;
            }

            timer.Enabled = false;
            int numbytes;
            int copyidx;
            if (expectedPkt == numPktToRecv)
            {
                // The last frame carries only the remainder; for example 20 bytes in 3 packets
                // leave 20 - 14 = 6 bytes.
                numbytes = numBytesToRecv - ((expectedPkt - 1) * 7);
            }
            else
            {
                numbytes = 7;
            }
            // Frame n lands at offset (n-1)*7, because byte 0 of each frame is the sequence
            // number.
            copyidx = (expectedPkt - 1) * 7;
            // Keep the copy inside both the received frame and the announced message size
            numbytes = Math.Min(numbytes, Math.Min(wholePkt.Payload.Length - copyidx, pkt.Payload.Length - 1));
            if (copyidx >= 0 && numbytes > 0)
            {
                System.Array.Copy(pkt.Payload, 1, wholePkt.Payload, copyidx, numbytes);
            }

            // Check if this is the last packet
            if (expectedPkt == numPktToRecv)
            {
                // The end-of-message ack repeats the announcement bytes, with control byte 19 and
                // byte 4 set to 255.
                if (ctrlPkt.Payload[0] == 16)
                {
                    J1939Packet eom = new J1939Packet();
                    eom.Priority = 7;
                    eom.SA = protObj.ClaimedAddress;
                    eom.PGN = 0xEC00 | ctrlPkt.SA;
                    eom.Payload = new byte[8];
                    ctrlPkt.Payload.CopyTo(eom.Payload, 0);
                    eom.Payload[0] = 19;
                    eom.Payload[4] = 255;
                    protObj.send(eom);
                }
                // The listeners must be removed before the message is passed up, or later frames
                // for the same PGN would land in this finished object.
                protObj.PgnUnListen(0xEB00 | ctrlPkt.PS, delDT);
                protObj.PgnUnListen(0xEC00 | ctrlPkt.PS, delCM);
                // Done
                protObj.transportMgr.Packet_Received(this, wholePkt);
            }
            else
            {
                // Continue
                expectedPkt++;
                timer.Enabled = true;
            }
        }

        /// <summary>
        /// Sends an abort for the announced PGN, drops the listeners and removes this transaction
        /// from the manager.
        /// </summary>
        private void sendAbort(byte abortReason)
        {
            J1939TransportAbortPacket abortPkt = new J1939TransportAbortPacket(protObj.ClaimedAddress, ctrlPkt.SA,
                ctrlPkt.Payload[5] | (ctrlPkt.Payload[6] << 8) | (ctrlPkt.Payload[7] << 16), abortReason);
            protObj.PgnUnListen(0xEB00 | ctrlPkt.PS, delDT);
            protObj.PgnUnListen(0xEC00 | ctrlPkt.PS, delCM);
            protObj.send(abortPkt);
            protObj.transportMgr.Transport_Completed(this);
        }
    }

    /// <summary>
    /// Sends one message by transport: a broadcast announcement followed by the data, or a request
    /// to send that waits for the receiver's clear to send.
    /// </summary>
    internal class J1939TransportSend : J1939TransportTransaction
    {
        private J1939Packet outPkt;
        private int outPgn;
        private J1939Engine.PGNListenerDelegate delCM;

        public J1939TransportSend(J1939Engine protocol, J1939Packet sendPkt)
        {
            this.protObj = protocol;
            this.outPkt = sendPkt;
            this.Source = sendPkt.SA;
            this.Destination = sendPkt.PS;
            timer = new System.Timers.Timer();
            timer.Elapsed += timer_Elapsed;
        }

        /// <summary>
        /// Builds the announcement from the message and then changes the message's own PGN to the
        /// data transfer PGN.
        /// </summary>
        public void Transmit()
        {
            J1939Packet ctrlPkt = new J1939Packet();
            ctrlPkt.Priority = 7;
            ctrlPkt.PGN = 0xEC00 | Destination;
            ctrlPkt.SA = Source;
            int PayloadSize = outPkt.Payload.Length;
            ctrlPkt.Payload = new byte[8];
            ctrlPkt.Payload[1] = (byte)(PayloadSize & 0xFF); // Payload size in Intel (LSB) format (byte 0)
            ctrlPkt.Payload[2] = (byte)((PayloadSize & 0xFF00) >> 8); // Payload size in Intel (MSB) format (bye 1)
            // The packet count is ceil(size/7); for example 20 bytes give 3.
            ctrlPkt.Payload[3] = (byte)(Math.Ceiling((double)PayloadSize / 7)); // Number of packets to send
            // Byte 4 is filled with the packet count.
            ctrlPkt.Payload[4] = ctrlPkt.Payload[3]; // Should be max packets... but does not apply to our app.
            // In a PDU1 PGN the low byte is the destination address, which the announced PGN leaves 0.
            ctrlPkt.Payload[5] = (byte)(outPkt.PF > 239 ? outPkt.PS : 0); // PGN Number in Intel (LSB) format (byte 0)
            ctrlPkt.Payload[6] = (byte)((outPkt.PGN & 0xFF00) >> 8); // PGN Number in Intel (LSB) format (byte 1)
            ctrlPkt.Payload[7] = (byte)((outPkt.PGN & 0xFF0000) >> 16); // PGN Number in Intel (LSB) format (byte 2)

            // Now change the sending PGN on the packet; the abort still names the announced one.
            outPgn = outPkt.PGN;
            outPkt.PGN = 0xEB00 | outPkt.PS;
            
            // Destination 0xFF means broadcast: no handshake takes place, and the timer only paces
            // the data after the announcement.
            if (Destination == 0xFF)
            {
                // BAM announcement
                ctrlPkt.Payload[0] = 32; // Connection management control byte for BAM announcement
                timer.Interval = 50; // should be 50 +- 10 ms
            }
            else
            {
                // Destination appears to be a single device
                ctrlPkt.Payload[0] = 16; // Connection management control byte for RTS
                timer.Interval = 1250; // should be 1250 +- 100 ms
                delCM = new J1939Engine.PGNListenerDelegate(transportCM_received);
                // Only point-to-point sends listen for replies; in broadcast mode delCM stays
                // null.
                protObj.PgnListen(0xEC00 | outPkt.SA, delCM);
            }
            
            // Send RTS or BAM announcement
            protObj.send(ctrlPkt);
            timer.Enabled = true;
        }

        /// <summary>
        /// In broadcast mode this is the normal path that sends the data. In point-to-point mode it
        /// means the receiver never answered.
        /// </summary>
        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            timer.Enabled = false;
            if (outPkt.PS == 255)
            {
                // BAM announcement expired; Send broadcast
                protObj.send(outPkt);
                protObj.transportMgr.Transport_Completed(this);
            }
            else
            {
                // Abort the unicast
                sendAbort(3);
            }
        }

        private void transportCM_received(J1939Packet pkt)
        {
            // A reply comes from the receiver, so its SA and PS are checked against this message
            // with the two addresses swapped.
            if (outPkt.SA != pkt.PS || outPkt.PS != pkt.SA)
            {
                // Not concerning our transport
                return;
            }

            timer.Enabled = false;
            switch (pkt.Payload[0])
            {
                case 17:
                    // Clear to send
                    timer.Interval = 2500; // should be 2500 +- 250ms
                    protObj.send(outPkt);
                    timer.Enabled = true;
                    break;
                case 19:
                    // End of message ACK
                    protObj.PgnUnListen(0xEC00 | outPkt.SA, delCM);
                    protObj.transportMgr.Transport_Completed(this);
                    break;
                case 255:
                    // Connection abort!
                    protObj.PgnUnListen(0xEC00 | outPkt.SA, delCM);
                    protObj.transportMgr.Transport_Completed(this);
                    break;
                default:
                    break;
            }
        }

        private void sendAbort(byte abortReason)
        {
            J1939TransportAbortPacket abortPkt = new J1939TransportAbortPacket(protObj.ClaimedAddress, 
                outPkt.PS, outPgn, abortReason);
            protObj.PgnUnListen(0xEC00 | outPkt.SA, delCM);
            protObj.send(abortPkt);
            protObj.transportMgr.Transport_Completed(this);
        }
    }

    /// <summary>
    /// The base for one transfer. Source and Destination are the high and low bytes of Address, so
    /// setting either one keeps the other.
    /// </summary>
    internal class J1939TransportTransaction
    {
        protected J1939Engine protObj;
        protected int address;
        protected System.Timers.Timer timer;

        internal byte Source
        {
            get
            {
                return (byte)((this.address & 0xFF00) >> 8);
            }
            set
            {
                // For example, Source 0x17 with Destination 0x00 gives an address of 0x1700.
                this.address = (int)(value << 8) | this.Destination;
            }
        }

        internal byte Destination
        {
            get
            {
                return (byte)(this.address & 0xFF);
            }
            set
            {
                this.address = (int)(this.Source << 8) | value;
            }
        }

        internal int Address
        {
            get
            {
                return address;
            }
            set
            {
                address = value;
            }
        }
    }
}
