using System.Collections.Generic;
using System.Linq;


namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Shared definition of one value read from the unit: where its bytes sit, how to scale them,
    /// and the result after conversion.
    /// </summary>
    public class DataItemBase
    {
        /// <summary>
        /// Maps raw integers to display text for enum items; a raw value not in the map makes the
        /// enum conversion throw.
        /// </summary>
        public Dictionary<int, string> EnumItems;

        public int Id { get; set; }

        public int AccessLevel { get; set; }

        public string Name { get; set; }

        public string NameTag { get; set; }

        public string Description { get; set; }

        public bool Broadcast { get; set; }

        public int Address { get; set; }

        public int ByteOffset { get; set; }

        /// <summary>
        /// Size is in bytes and is used together with ByteOffset; BitOffset and BitSize are used
        /// only by the bit extraction methods.
        /// </summary>
        public int Size { get; set; }

        public int BitOffset { get; set; }

        public int BitSize { get; set; }

        public double Multiplier { get; set; }

        public double Offset { get; set; }

        public string DefaultUnit { get; set; }

        public string DefaultFormatString { get; set; }

        public string DisplayAsFunction { get; set; }

        public double MaxValue { get; set; }

        public double MinValue { get; set; }

        public bool CheckBounds { get; set; }

        public bool BigEndian { get; set; }

        /// <summary>
        /// Current value after converted from raw. This is a string
        /// so it can represent booleans and enums.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Current value as decimal after converted from raw. This can 
        /// only be used for numeric type values.
        /// </summary>
        public decimal DecimalValue { get; set; }

        public bool IsErrorValue { get; set; }

        /// <summary>
        /// Raw data bytes read from the ecu.
        /// </summary>
        public byte[] RawBytes { get; set; }

        /// <summary>
        /// Selects the signed byte conversion in Convert.
        /// </summary>
        public bool Signed { get; set; }
    }
}
