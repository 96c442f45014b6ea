/*
 * Models a KWP2000 message: a format held in the top two bits of the first byte, optional target
 * and source addresses, a service ID and data. Constructors build outgoing packets, the byte[]
 * constructor parses a received frame, and getRaw rebuilds the bytes for Packet and ToString.
 * LengthByteMode decides whether the length goes in the low six bits of the format byte or in a
 * separate length byte. getRaw also switches to the separate byte when the data is too long for
 * six bits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PRIVIVAN.DNL2.Core.Protocols;

namespace PRIVIVAN.DNL2.Core.Protocols.Keyword2000
{
    public class Keyword2000Packet : IPacket
    {
        private MessageFormat _format;
        private byte _targetAddress;
        private byte _sourceAddress;
        private byte _service;
        private byte[] _data;
        private LengthByteMode _lengthByteMode;
        private static MessageFormat _defaultAddressFormat;
        private static int _defaultSource;
        private static int _defaultTarget;

        public MessageFormat Format
        {
            get { return _format; }
        }

        public byte SourceAddress
        {
            get { return _sourceAddress; }
        }

        public byte TargetAddress
        {
            get { return _targetAddress; }
        }

        public byte[] Payload
        {
            get { return _data; }
        }

        public byte[] Packet
        {
            get
            {
                return getRaw();
            }
        }

        public Service Service
        {
            get { return (Service)_service; }
        }

        public LengthByteMode LengthByteMode { get { return _lengthByteMode; } set { _lengthByteMode = value; } }

        #region Constructors
        /// <summary>
        /// Builds a packet that always sends a separate length byte.
        /// </summary>
        public Keyword2000Packet(MessageFormat header, byte target, byte source, byte length, Service service, byte[] data)
        {
            this.LengthByteMode = LengthByteMode.AlwaysSend;

            this._format = header;
            this._targetAddress = target;
            this._sourceAddress = source;

            this._service = (byte)service;
            this._data = new byte[data.Length];
            data.CopyTo(this._data, 0);
        }

        /// <summary>
        /// Builds a packet that puts the length in the format byte when it fits.
        /// </summary>
        public Keyword2000Packet(MessageFormat header, byte target, byte source, Service service, byte[] data)
        {
            this.LengthByteMode = LengthByteMode.OnlySendIfNeeded;

            this._format = header;
            this._targetAddress = target;
            this._sourceAddress = source;

            this._service = (byte)service;
            this._data = new byte[data.Length];
            data.CopyTo(this._data, 0);
        }

        /// <summary>
        /// Keeps the caller's array rather than copying it, so later changes to that array show up
        /// in Payload. With the Default mode, getRaw uses the short form unless the data is too
        /// long for it.
        /// </summary>
        public Keyword2000Packet(Service service, params byte[] data)
        {
            // Set defaults...
            this._format = MessageFormat.NoAddressInformation;
            this._service = (byte)service;
            this._data = data;
            this._lengthByteMode = PRIVIVAN.DNL2.Core.Protocols.Keyword2000.LengthByteMode.Default;
        }

        /// <summary>
        /// Physical addressing with AlwaysSend, so getRaw always emits a separate length byte after
        /// target and source.
        /// </summary>
        public Keyword2000Packet(byte target, byte source, Service service, params byte[] data)
        {
            this._format = MessageFormat.PhysicalAddressing;
            this._targetAddress = target;
            this._sourceAddress = source;

            this._service = (byte)service;
            this._data = new byte[data.Length];
            data.CopyTo(this._data, 0);
            this._lengthByteMode = LengthByteMode.AlwaysSend;
        }

        /// <summary>
        /// Parses a received frame. The stored length counts the service byte plus data, so Payload
        /// gets size - 1 bytes.
        /// </summary>
        public Keyword2000Packet(byte[] data)
        {
            int size = 0;
            int i = 0;

            // The format enum's value is the top two bits of the first byte; getRaw writes it back
            // with a shift of 6.
            this._format = (MessageFormat)(data[0] >> 6);


            // Check the length byte...
            if ((data[0] & 0x3F) == 0)
            {
                // Low six bits of zero mean a separate length byte follows the header.
                this.LengthByteMode = LengthByteMode.AlwaysSend;
            }
            else
            {
                this.LengthByteMode = LengthByteMode.OnlySendIfNeeded;
                // For example, low bits of 3 give the service byte plus 2 data bytes.
                size = (byte)(data[0] & 0x3F);
            }

            switch (this.Format)
            {
                case MessageFormat.ExceptionMode:
                    throw new NotImplementedException("Exception mode (CARB) not implemented.");
                case MessageFormat.NoAddressInformation:
                    this._sourceAddress = 0;
                    this._targetAddress = 0;

                    if (this.LengthByteMode == LengthByteMode.AlwaysSend)
                    {
                        size = data[1];
                        this._service = data[2];
                        i = 3;
                    }
                    else
                    {
                        this._service = data[1];
                        i = 2;
                    }

                    // A length of 0 makes this size -1, and creating the array then throws
                    // OverflowException.
                    this._data = new byte[size - 1];
                    Array.Copy(data, i, this._data, 0, this._data.Length);

                    break;

                // Functional and physical addressing share one layout: target, source, an optional
                // length byte, then the service.
                case MessageFormat.FunctionalAddressing:
                case MessageFormat.PhysicalAddressing:

                    this._targetAddress = data[1];
                    this._sourceAddress = data[2];

                    if (this.LengthByteMode == LengthByteMode.AlwaysSend)
                    {
                        size = data[3];
                        this._service = data[4];
                        i = 5;
                    }
                    else
                    {
                        this._service = data[3];
                        i = 4;
                    }

                    this._data = new byte[size - 1];
                    Array.Copy(data, i, this._data, 0, this._data.Length);

                    break;

            }
        }
        #endregion

        public static void ConfigureDefault(MessageFormat addressFormat, int source, int target)
        {
            _defaultAddressFormat = addressFormat;
            _defaultSource = source;
            _defaultTarget = target;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach (byte elem in this.getRaw())
                builder.Append(elem.ToString("X2")+" ");

            return builder.ToString();
        }

        /// <summary>
        /// For example, physical addressing in AlwaysSend mode with service 0x10 and data {0x85}
        /// gives format byte, target, source, 02 10 85.
        /// </summary>
        public byte[] getRaw()
        {
            byte[] buff;
            switch (this.Format)
            {
                case MessageFormat.NoAddressInformation:
                    // Six bits hold at most 63, so data of 63 bytes or more (a length of 64 or
                    // more) needs the separate byte. Data of 62 bytes gives a length of 63, which
                    // still fits.
                    if (this.LengthByteMode == LengthByteMode.AlwaysSend || this.Payload.Length >= 0x3F)
                    {
                        buff = new byte[this.Payload.Length + 3];
                        buff[0] = (byte)((byte)this.Format << 6);
                        // The byte cast wraps for 255 or more data bytes.
                        buff[1] = (byte)(this.Payload.Length + 1);
                        buff[2] = (byte)this.Service;
                        this.Payload.CopyTo(buff, 3);
                    }
                    else
                    {
                        buff = new byte[this.Payload.Length + 2];
                        buff[0] = (byte)((byte)this.Format << 6);
                        buff[0] |= (byte)(this.Payload.Length + 1);
                        buff[1] = (byte)this.Service;
                        this.Payload.CopyTo(buff, 2);
                    }
                    break;
                case MessageFormat.PhysicalAddressing:
                case MessageFormat.FunctionalAddressing:
                    if (this.LengthByteMode == LengthByteMode.AlwaysSend || this.Payload.Length >= 0x3F)
                    {
                        buff = new byte[this.Payload.Length + 5];
                        buff[0] = (byte)((byte)this.Format << 6);
                        buff[1] = (byte)this.TargetAddress;
                        buff[2] = (byte)this.SourceAddress;
                        buff[3] = (byte)(this.Payload.Length + 1);
                        buff[4] = (byte)this.Service;

                        this.Payload.CopyTo(buff, 5);
                    }
                    else
                    {
                        buff = new byte[this.Payload.Length + 4];
                        buff[0] = (byte)((byte)this.Format << 6);
                        buff[0] |= (byte)(this.Payload.Length + 1);
                        buff[1] = (byte)this.TargetAddress;
                        buff[2] = (byte)this.SourceAddress;
                        buff[3] = (byte)this.Service;
                        this.Payload.CopyTo(buff, 4);
                    }
                    break;
                default:
                    // Exception-mode packets cannot be serialised, so Packet and ToString throw
                    // for them.
                    throw new NotImplementedException();
            }

            return buff;
        }
    }
}
