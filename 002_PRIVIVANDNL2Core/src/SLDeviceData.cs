/*
 * Builds and checks framed device packets. A frame is a 4-byte header (0xF0 ORed with the high
 * length nibble, the low length byte, a flag and a command), then the data, then a 2-byte CRC. The
 * command constructor wraps the data with WrapPacket and then re-parses the result through the
 * same CRC check used for received frames. Received frames come in through ParseHeader and the
 * header/body constructor. Packet returns the whole frame, and Payload returns the body, which
 * includes the two trailing CRC bytes.
 */
using PRIVIVAN.DNL2.Core.Devices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PRIVIVAN.DNL2.Core
{
    public class SLDeviceData : IPacket
    {
        private byte[] _rawData;
        private byte[] _deviceData;

        private SLDeviceDataHeader _header;
        private int _crc;

        public class SLDeviceDataHeader
        {
            
            public SLDeviceCommand Command;
            public byte Flag;
            public int BodyLength;
            public byte[] HeaderBytes;

            /// <summary>
            /// Leaves HeaderBytes null, so ToString and SLDeviceData's constructors throw when
            /// given this header.
            /// </summary>
            public SLDeviceDataHeader(SLDeviceCommand command, int bodyLength, byte flag)
            {
                HeaderBytes = null;
                Command = command;
                BodyLength = bodyLength;
                Flag = flag;
            }

            public SLDeviceDataHeader(byte[] headerBytes)
            {

                HeaderBytes = headerBytes;
                ParseHeader(headerBytes);
            }

            public void ParseHeader(byte[] headerBytes)
            {
                // Fewer than four header bytes throw.
                if (headerBytes.Length < 4) throw new Exception("TEMP");

                // Only the low nibble of byte 0 counts; for example, F1 2C gives 0x12C = 300. The
                // length covers the data only, not the flag, command or CRC.
                BodyLength = ((headerBytes[0] & 0x0f) << 8) + headerBytes[1];
                Flag = headerBytes[2];
                Command = (SLDeviceCommand)headerBytes[3];

                

            }

            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();
                foreach (byte elem in this.HeaderBytes)
                    builder.Append(elem.ToString("X2") + " ");

                return builder.ToString();
            }
        }

        public SLDeviceData(SLDeviceCommand command, byte flag, byte[] data)
        {
            byte[] wrappedData = WrapPacket(command, flag, data);
            byte[] headerBytes = new byte[4];
            // The body is the data plus the two CRC bytes.
            byte[] body = new byte[wrappedData.Length - 4];

            Array.Copy(wrappedData, headerBytes, 4);
            Array.Copy(wrappedData, 4, body, 0, wrappedData.Length - 4);

            SLDeviceDataHeader header = new SLDeviceDataHeader(headerBytes);
            
            // Init recomputes the CRC over the freshly wrapped bytes, so this constructor runs the
            // same check as a received frame.
            Init(header,body);
        }

        public static byte[] ToPacket(SLDeviceCommand command, byte flag, byte[] data)
        {
            return WrapPacket(command, flag, data);
        }

        private void Init(SLDeviceDataHeader header, byte[] body)
        {
            // The body must at least hold the CRC.
            if(body.Length < 2)
                throw new Exception("TESP");

            _header = header;

            byte[] headerBuff = header.HeaderBytes;

            _deviceData = new byte[headerBuff.Length + body.Length];
            Array.Copy(headerBuff, 0, _deviceData, 0, headerBuff.Length);
            Array.Copy(body, 0, _deviceData, headerBuff.Length, body.Length);

            _rawData = new byte[body.Length];
            Array.Copy(body, 0, _rawData, 0, body.Length);

            // The CRC covers the header and body except the last two bytes, which are read high
            // byte first and compared with it.
            _crc = Crc(_deviceData, _deviceData.Length - 2);
            int crcPacket = (_deviceData[_deviceData.Length - 2] << 8) + _deviceData[_deviceData.Length - 1];

            if (_crc != crcPacket)
                throw new Exception("BAD CRC");
        }

        /// <summary>
        /// Same checks as Init, for a header and body read from the link. A mismatched CRC throws.
        /// </summary>
        public SLDeviceData(SLDeviceDataHeader header, byte[] body)
        {
           

            if(body.Length < 2)
                throw new Exception("TESP");

            _header = header;

            byte[] headerBuff = header.HeaderBytes;

            _deviceData = new byte[headerBuff.Length + body.Length];
            Array.Copy(headerBuff, 0, _deviceData, 0, headerBuff.Length);
            Array.Copy(body, 0, _deviceData, headerBuff.Length, body.Length);

            _rawData = new byte[body.Length];
            Array.Copy(body, 0, _rawData, 0, body.Length);

            _crc = Crc(_deviceData, _deviceData.Length - 2);
            int crcPacket = (_deviceData[_deviceData.Length - 2] << 8) + _deviceData[_deviceData.Length - 1];

            if (_crc != crcPacket)
                throw new Exception("BAD CRC");
        }

        public static SLDeviceDataHeader ParseHeader(byte[] headerBytes)
        {
            return new SLDeviceDataHeader(headerBytes);
        }

        public byte[] Packet
        {
            get { return _deviceData; }
        }

        public byte[] Payload
        {
            get { return _rawData; }
        }

        public SLDeviceDataHeader Header
        {
            get { return _header; }
        }

        
        #region Helper methods
        /// <summary>
        /// A 16-bit CRC processed most significant bit first, starting from 0 with polynomial
        /// 0x9945 and no final XOR. Each byte is XORed into the high byte, then shifted eight
        /// times, and the polynomial is XORed in whenever bit 15 (32768) was set. A length of 0
        /// returns 0.
        /// </summary>
        private static int Crc(byte[] buffer, int length)
        {
            ushort crc = 0;
            ushort poly = 32768;
            int index;
            int i = 0;
            while(i < length)
            {
                crc = (ushort)(crc ^ ((int)buffer[i] << 8));
                index = 0;

                while(index < 8)
                {
                    if((crc & poly) != 0 )
                        crc = (ushort)((crc << 1)^0x9945);
                    else
                        crc <<= 1;
                    index++;
                }
                i++;
            }

            return (int)crc;
        }

        private static byte[] WrapPacket(SLDeviceCommand command, byte flag, byte[] data)
        {
            int dataLen = data.Length;
            // Only four bits of the high length byte fit beside the 0xF0 marker. For example, 300
            // data bytes give F1 2C.
            byte len_hi = (byte)(dataLen >> 8);
            byte len_lo = (byte)(dataLen & 0xFF);
            int checksum = 0xF0 | len_hi; // 1
            checksum += len_lo; // 2

            List<byte> packetList = new List<byte>(data);

            packetList.Insert(0, (byte)command); // 3
            packetList.Insert(0, flag); // 4
            packetList.Insert(0, len_lo); // 5
            // Each insert at index 0 pushes the earlier ones right, so the final order is
            // marker/length-high, length-low, flag, command, data.
            packetList.Insert(0, (byte)(0xF0 | len_hi));    // 6

            // We calculate the CRC:
            int crc = Crc(packetList.ToArray(), packetList.ToArray().Length);

            packetList.Add((byte)(crc >> 8)); // 7
            packetList.Add((byte)(crc & 0xFF)); // 8

            return packetList.ToArray();
        }
        #endregion

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach (byte elem in this._rawData)
                builder.Append(elem.ToString("X2")+" ");

            // Prints the header bytes followed by the body, including the CRC bytes.
            return _header.ToString()+builder.ToString();
        }
    }
}
