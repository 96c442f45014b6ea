/*
 * Holds one diagnostic message: addressing format, source and target ids, service byte and data,
 * with no frame bytes of its own, since the engine frames it. Static defaults shared by all
 * instances fill in the parameterless and service-only constructors.
 */
using System.Linq;
using System.Text;
using PRIVIVAN.DNL2.Core;

namespace PRIVIVAN.DNL2.Core.Protocols.Iso14229
{
    public class Iso14229Packet : IPacket 
    {
        public Iso14229Packet(AddressFormat fmt, int src, int tgt, Iso14229Service service, byte[] data)
        {
            _addrFormat = fmt;
            _source = src;
            _target = tgt;
            _service = service;
            _data = data;
        }

        /// <summary>
        /// Defaults: 11-bit normal addressing, both addresses 0.
        /// </summary>
        static Iso14229Packet()
        {
            _defaultAddressFormat = AddressFormat.Normal11bit;
            _defaultSource = 0x00;
            _defaultTarget = 0x00;
        }

        /// <summary>
        /// Changes the shared defaults; only packets built afterwards with the default constructors
        /// pick them up.
        /// </summary>
        public static void ConfigureDefault(AddressFormat addressFormat, int source, int target)
        {
            _defaultAddressFormat = addressFormat;
            _defaultSource = source;
            _defaultTarget = target;
        }

        public Iso14229Packet (IPacket data)
        {
        }

        public Iso14229Packet()
        {
            _addrFormat = _defaultAddressFormat;
            _source = _defaultSource;
            _target = _defaultTarget;
        }

        /// <summary>
        /// Uses the defaults as they stand at construction time.
        /// </summary>
        public Iso14229Packet(Iso14229Service service, params byte[] data)
            : this(_defaultAddressFormat, _defaultSource, _defaultTarget, service, data)
        {
        }

        private static AddressFormat _defaultAddressFormat;
        private static int _defaultSource;
        private static int _defaultTarget;

        private AddressFormat _addrFormat;
        private int _source;
        private int _target;
        private Iso14229Service _service;
        private byte[] _data;

        #region IPacket Implementation

        public AddressFormat AddressingMode
        {
            get
            {
                return _addrFormat;
            }
            set
            {
                _addrFormat = value;
            }
        }

        /// <summary>
        /// Always null; frame bytes are built from the fields, never stored here.
        /// </summary>
        public byte[] Packet
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the stored array itself, so later writes to it show through; the engine's
        /// reassembly relies on this.
        /// </summary>
        public byte[] Payload
        {
            get
            {
                return _data;
            }
        }

        public int Source
        {
            get
            {
                return _source;
            }
        }

        public int Target
        {
            get
            {
                return _target;
            }
        }

        #endregion

        public Iso14229Service Service
        {
            get { return _service; }
        }

        /// <summary>
        /// Needs a non-null payload. Prints the source as an 11-bit id split over two bytes, then
        /// service and data in hex; e.g. source 0x7E0, service 0x22, data F1 gives "FC 00 22 F1 ".
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach (byte b in _data) builder.Append(b.ToString("X2") + " ");

            return ((byte)((_source & 0x7F8) >> 3)).ToString("X2") + " " + 
                ((byte)((_source & 0x007) << 5)).ToString("X2") + " " + ((byte)_service).ToString("X2") + " " + builder.ToString();
        }
    }
}
