/*
 * Holds one CAN frame: bus, ID, DLC and up to eight data bytes. It is built either by decoding an
 * incoming link packet or from an ID and data for sending. A decoded standard frame sets both
 * StandardId and ExtendedId. A frame built with an extended ID leaves StandardId at 0, and
 * CANEngine.Send relies on that to choose the format. The static ToPacket helpers produce the
 * 5-byte ID/DLC header followed by data, which is the payload layout the decoding constructor
 * reads.
 */
using System;
using System.Linq;
using System.Text;
using PRIVIVAN.DNL2.Core.Protocols;

namespace PRIVIVAN.DNL2.Core.Protocols
{
    public class CANPacket : IPacket
    {
        private short _standardId;
        private int _extendedId;
        private byte[] _data;
        private byte _dlc;

        #region properties
        public short StandardId
        {
            get
            {
                return _standardId;
            }
        }

        public int ExtendedId
        {
            get
            {
                return _extendedId;
            }
        }


        public byte[] Payload
        {
            get { return _data; }
        }

        public byte DLC
        {
            get { return _dlc; }
        }

        /// <summary>
        /// Always null, since a CANPacket keeps no raw link bytes.
        /// </summary>
        public byte[] Packet
        {
            get { return null;  }
        }
        #endregion 
        #region CTOR
        /// <summary>
        /// Builds a CANPacket based on an SL packet.
        /// </summary>
        /// <param name="data"></param>
        public CANPacket(IPacket data)
        {
            // When byte 3 is neither 0x31 nor 0x21, every field keeps its default, including a
            // null Payload, which CANEngine checks.
            if (data.Packet[3] != 0x31 && data.Packet[3] != 0x21)
                return;

            // Bit 0 of the flag byte selects the bus as CANEngine sends it: set means CAN2.
            this.Bus = (((data.Packet[2] & 0x1) == 1) ? BusNumber.CAN2 : BusNumber.CAN1);

            // Do we have a standard ID?
            if ((data.Payload[1] & 0x08) == 0x08)
            {
                // No. Make it extended...
                _extendedId = data.Payload[0] << 21;    // id28..id21
                _extendedId |= (data.Payload[1] & 0xE0) << 13;    // id20..id18;
                _extendedId |= (data.Payload[1] & 0x03) << 16;    // id17..id16
                _extendedId |= data.Payload[2] << 8; // Id15..id8
                _extendedId |= data.Payload[3]; // id7..id0
            }
            else
            {
                // Yes. Put it as an standard ID...
                _standardId = (short)((data.Payload[0] << 3) | (data.Payload[1] >> 5 & 0x7));
                // ExtendedId copies the standard ID so that code logging ExtendedId shows the ID
                // for both frame kinds.
                _extendedId = _standardId;    
            }

            // The DLC is read but not used to size the data. Eight bytes are always copied from
            // offset 5, so a payload shorter than 13 bytes makes Array.Copy throw
            // ArgumentException.
            this._dlc = data.Payload[4];
            // Put the data bytes...
            _data = new byte[8];
            Array.Copy(data.Payload, 5, _data, 0, 8);
        }

        public CANPacket(BusNumber bus,short standardId, byte[] data)
        {
            this.Bus = bus;
            this._standardId = standardId;
            this._extendedId = standardId;

            this._data = new byte[data.Length];
            Array.Copy(data, this._data, data.Length);
            // DLC is fixed at 8 whatever the data length.
            this._dlc = 8;
        }
        #endregion

        public BusNumber Bus { get; set; }

        public CANPacket(BusNumber bus, int extendedId, byte[] data)
        {
            this.Bus = bus;
            // _standardId stays 0, which marks this packet as extended for
            // CANEngine.Send(CANPacket).
            this._extendedId = extendedId;

            this._data = new byte[data.Length];
            Array.Copy(data, this._data, data.Length);
            this._dlc = 8;
        }

        /// <summary>
        /// Bytes 0 and 1 hold the ID left-aligned, bytes 2 and 3 are zero, and byte 4 is a DLC of
        /// 8. For example, 0x7DF gives FB E0 00 00 08 followed by the data.
        /// </summary>
        public static byte[] ToPacket(short standardId, byte[] data)
        {
            byte[] buff = new byte[5 + data.Length];
            buff[0] = (byte)(standardId >> 3);
            buff[1] = (byte)((standardId & 0x7) << 5);
            buff[2] = 0x00;
            buff[3] = 0x00;
            buff[4] = 0x08;
            Array.Copy(data, 0, buff, 5, data.Length);

            return buff;
        }

        /// <summary>
        /// Same bit packing as CANEngine's extended Send, without the leading 0x01. For example,
        /// 0x18DAF110 gives C6 CA F1 10 08 followed by the data.
        /// </summary>
        public static byte[] ToPacket(int extendedId, byte[] data)
        {
            byte[] buff = new byte[5 + data.Length];
            buff[0] = (byte)((extendedId & 0x1FE00000) >> 21);
            buff[1] = (byte)((extendedId & 0x1C0000) >> 13 | (extendedId & 0x30000) >> 16 | 0x08);
            buff[2] = (byte)((extendedId & 0xFF00) >> 8);
            buff[3] = (byte)(extendedId & 0xFF);
            buff[4] = 0x08;
            Array.Copy(data, 0, buff, 5, data.Length);

            return buff;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach (byte elem in this._data)
                builder.Append(elem.ToString("X2") + " ");

            // Prints the standard-ID header the same way ToPacket does, so an extended frame shows
            // 00 00 in place of its ID.
            return (this._standardId >> 3).ToString("X2") +
                " " + ((this._standardId & 0x7) << 5).ToString("X2") + " 00 00 " + builder.ToString();
        }

    }

}
