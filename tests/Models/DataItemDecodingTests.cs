using System.Reflection;
using DealerDiagnosticSystem;
using DealerDiagnosticSystem.Models.ECU;
using Xunit;

namespace Tests.Models
{
    /// <summary>
    /// Data items decoded by their DisplayAs function the way the ECU classes and the device log
    /// reader call it (by name on DataItemDisplayAs, falling back to GetDataItemValue), here from
    /// bytes already read (no ECU: the offline path).
    /// </summary>
    public class DataItemDecodingTests
    {
        private static void Decode(DataItemDescriptor item, bool throwException = false)
        {
            MethodInfo method = typeof(DataItemDisplayAs).GetMethod(item.DisplayAsFunction)
                ?? typeof(DataItemDisplayAs).GetMethod("GetDataItemValue");
            try
            {
                method.Invoke(new DataItemDisplayAs(), new object[] { null, item, throwException });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        [Fact]
        public void BitFieldsDecodeToEnumTextAndBool()
        {
            // Bits 12..15 of 00 34 (little-endian) hold 3.
            var mode = new DataItemDescriptor
            {
                DisplayAsFunction = "EnumConvertBitValue", BitOffset = 12, BitSize = 4, RawBytes = new byte[] { 0x00, 0x34 },
                EnumItems = new Dictionary<int, string> { { 2, "Idle" }, { 3, "Run" } },
            };
            Decode(mode);
            Assert.Equal("Run", mode.Value);
            Assert.Equal(3m, mode.DecimalValue);

            // Big-endian: 12 bits after the first 4 of 12 34 are 0x234.
            var wide = new DataItemDescriptor
            {
                DisplayAsFunction = "EnumConvertBitValue", BigEndian = true, BitOffset = 4, BitSize = 12,
                RawBytes = new byte[] { 0x12, 0x34 }, EnumItems = new Dictionary<int, string> { { 0x234, "ok" } },
            };
            Decode(wide);
            Assert.Equal("ok", wide.Value);

            var flag = new DataItemDescriptor { DisplayAsFunction = "BoolConvertValue", BitOffset = 1, BitSize = 1, RawBytes = new byte[] { 0x02 } };
            Decode(flag);
            Assert.Equal("True", flag.Value);

            var text = new DataItemDescriptor { DisplayAsFunction = "TextConvertValue", Size = 3, RawBytes = new byte[] { 0x4B, 0x34, 0x35 } };
            Decode(text);
            Assert.Equal("K45", text.Value);
        }

        [Fact]
        public void MissingOrUnknownValuesFollowThrowException()
        {
            // No bytes: "--" when not throwing, TimeoutException when asked to throw.
            var text = new DataItemDescriptor { DisplayAsFunction = "TextConvertValue", Size = 3 };
            Decode(text);
            Assert.Equal("--", text.Value);
            Assert.Throws<TimeoutException>(() => Decode(text, true));

            // Fewer bytes than the item's size read as missing.
            var shortText = new DataItemDescriptor { DisplayAsFunction = "TextConvertValue", Size = 4, RawBytes = new byte[] { 0x41 } };
            Decode(shortText, true);
            Assert.Equal("--", shortText.Value);

            // A raw value the enum table does not hold keeps the old value, or throws.
            var mode = new DataItemDescriptor
            {
                DisplayAsFunction = "EnumConvertBitValue", BitSize = 8, RawBytes = new byte[] { 7 }, Value = "old",
                EnumItems = new Dictionary<int, string> { { 1, "On" } },
            };
            Decode(mode);
            Assert.Equal("old", mode.Value);
            Assert.Throws<KeyNotFoundException>(() => Decode(mode, true));
        }
    }
}
