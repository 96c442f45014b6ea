/*
 * Converts raw ECU bytes into a DataItemBase's Value text and DecimalValue, writing results into
 * the item instead of returning them. Convert reads a byte-aligned integer, signed or unsigned
 * according to item.Signed, and scales it with LinearConvertFromRaw. The bool, enum, ASCII and hex
 * converters take their raw value directly. The protected bit helpers pull BitOffset/BitSize
 * fields.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DealerDiagnosticSystem
{
  public class DisplayAsBase
  {
    /// <summary>
    /// Converts a bool type, so if the rawValue is 1, then true, else false
    /// </summary>
    /// <param name="rawValue"></param>
    /// <param name="item"></param>
    public void BoolConvertFromRaw(ulong rawValue, DataItemBase item)
    {
      // Only exactly 1 is true: raw 2 gives "False" with DecimalValue 2.
      bool valBool = (rawValue == 1) ? true : false;
      item.DecimalValue = rawValue;
      item.Value = valBool.ToString();
    }

    /// <summary>
    /// Converts an enum value into its corresponding description
    /// </summary>
    /// <param name="rawValue"></param>
    /// <param name="item"></param>
    public void EnumConvertFromRaw(int rawValue, DataItemBase item)
    {
      // A raw value missing from EnumItems throws KeyNotFoundException.
      string tempVal = item.EnumItems[rawValue];
      item.DecimalValue = rawValue;
      item.Value = tempVal;
    }

    /// <summary>
    /// Linear function of the format: (RawValue * Multiplier) + Offset OR
    /// setValue = (rawValue * item.Multiplier) + item.Offset;
    /// </summary>
    /// <param name="rawValue"></param>
    /// <param name="item"></param>
    public void LinearConvertFromRaw(Int64 rawValue, DataItemBase item)
    {
      string localValue;
      // Example: raw 200, Multiplier 0.5, Offset -40 gives 60.
      decimal setValue = ((decimal)rawValue * (decimal)item.Multiplier + (decimal)item.Offset);
      // Out-of-range values still go into DecimalValue; only Value shows the error text.
      if (item.CheckBounds && (setValue > (decimal)item.MaxValue || setValue < (decimal)item.MinValue))
      {
        localValue = App.TheDataLayer.GetDescriptionByTagName("ERR", "ERR");
        item.IsErrorValue = true;
      }
      else
      {
        // en-US keeps '.' as the decimal separator whatever the machine culture.
        localValue = setValue.ToString(item.DefaultFormatString, CultureInfo.CreateSpecificCulture("en-US"));
        item.IsErrorValue = false;
      }
      item.DecimalValue = setValue;
      item.Value = localValue;
    }

    /// <summary>
    /// Returns an ASCII string of the bytes
    /// </summary>
    /// <param name="rawValue"></param>
    /// <param name="item"></param>
    public void TextConvertFromRaw(byte[] rawValue, DataItemBase item)
    {
      // Bytes above 0x7F decode as '?'.
      string localValue = Encoding.ASCII.GetString(rawValue);
      item.IsErrorValue = false;
      item.DecimalValue = 0;
      item.Value = localValue;
    }

    public void HexConvertFromRaw(byte[] rawValue, DataItemBase item)
    {
      string localValue = rawValue.ToHexString();
      item.IsErrorValue = false;
      item.DecimalValue = 0;
      item.Value = localValue;
    }

    public void Convert(byte[] data, DataItemBase item)
    {
      Int64 valueToConvert;

      if (item.Signed)
      {
        valueToConvert = ItemByteArrayToInt32(data, item);
      }
      else
      {
        valueToConvert = ItemByteArrayToUInt32(data, item);
      }
      LinearConvertFromRaw(valueToConvert, item);
    }

    /// <summary>
    /// This calculation should be a 1 step calculation... for simplicity
    /// this method has been written as 3 steps
    /// </summary>
    /// <param name="rawData"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    protected ulong GetDataItemBits(byte[] rawData, DataItemBase item)
    {
      int address = item.Address;
      int byteOffset = item.BitOffset;
      int realItemSize = item.BitSize;
      bool htl = item.BigEndian;
      int copyOffset;

      // declare and allocate enough memory for a 8-byte variable
      byte[] targetOne = new byte[8];

      long copyCount;

      if (htl)
      {
        // Reverses rawData in place, so the caller's array comes back reversed. Example: 4 bytes,
        // BitOffset 0, BitSize 16 copy reversed bytes 2 and 3, which are original bytes 1 and 0,
        // giving (b0 << 8) | b1.
        Array.Reverse(rawData);
        copyOffset = rawData.Length - (int)Math.Ceiling((byteOffset + realItemSize) / 8.0);
        copyCount = (int)Math.Ceiling(realItemSize / 8.0);
      }
      else
      {
        // Example: BitOffset 12, BitSize 4 copies byte 1 only; the shift by 4 and mask 0xF below
        // leave its high nibble.
        copyOffset = byteOffset / 8;
        copyCount = (int)Math.Ceiling((byteOffset + realItemSize) / 8.0) - copyOffset;
      }

      // A copyCount above 8, or a range past the end of rawData, makes Array.Copy throw.
      Array.Copy(rawData, copyOffset, targetOne, 0, copyCount);
      ulong tempVal = BitConverter.ToUInt64(targetOne, 0);

      // Byte-aligned fields over 8 bits that are not whole bytes shift right by 8 - BitSize % 8,
      // e.g. 4 for BitSize 12.
      if ((byteOffset % 8 == 0) && (realItemSize > 8) && (realItemSize % 8 != 0))
      {
        tempVal >>= (8 - (realItemSize % 8));
      }
      else if ((byteOffset % 8 != 0) && realItemSize < 8)
      {
        tempVal >>= (byteOffset % 8);
      }
      tempVal &= (ulong)(Math.Pow(2, realItemSize) - 1);
      return tempVal;
    }

    protected long GetDataItemBitsSigned(byte[] rawData, DataItemBase item)
    {
      int byteOffset = item.BitOffset;
      int realItemSize = item.BitSize;
      bool htl = item.BigEndian;
      int copyOffset;

      // declare and allocate enough memory for a 8-byte variable
      byte[] targetOne = new byte[8];

      long copyCount;

      if (htl)
      {
        Array.Reverse(rawData);
        copyOffset = rawData.Length - (int)Math.Ceiling((byteOffset + realItemSize) / 8.0);
        copyCount = (int)Math.Ceiling(realItemSize / 8.0);
      }
      else
      {
        copyOffset = byteOffset / 8;
        copyCount = (int)Math.Ceiling((byteOffset + realItemSize) / 8.0) - copyOffset;
      }

      Array.Copy(rawData, copyOffset, targetOne, 0, copyCount);
      long tempVal = BitConverter.ToInt64(targetOne, 0);

      if ((byteOffset % 8 == 0) && (realItemSize > 8) && (realItemSize % 8 != 0))
      {
        tempVal >>= (8 - (realItemSize % 8));
      }
      else if ((byteOffset % 8 != 0) && realItemSize < 8)
      {
        tempVal >>= (byteOffset % 8);
      }
      // The mask clears the sign bits; the top bit of the field is then extended as the sign.
      tempVal &= (long)(Math.Pow(2, realItemSize) - 1);
      // Example: BitSize 4 and field 0xE have bit 3 set, so 14 - 16 = -2.
      if (realItemSize < 64 && ((tempVal >> (realItemSize - 1)) & 1) != 0)
      {
        tempVal -= (1L << realItemSize);
      }
      return tempVal;
    }

    /// <summary>
    /// Uses ByteOffset and Size, not the bit fields; a Size above 4 makes the copy into the 4-byte
    /// buffer throw.
    /// </summary>
    protected Int32 ItemByteArrayToInt32(byte[] data, DataItemBase item)
    {
      byte[] local = new byte[4];
      if (item.BigEndian)
      {
        // Bytes are right-aligned then reversed: Size 2 with 12 34 gives 00 00 12 34, then 34 12
        // 00 00, read as 0x1234.
        Array.Copy(data,
          item.ByteOffset,
          local,
          (4 - item.Size),
          item.Size);
        Array.Reverse(local);
      }
      else
      {
        Array.Copy(data,
          item.ByteOffset,
          local,
          0,
          item.Size);
      }
      // Sizes 1 and 2 are sign-extended from their width; Size 3 keeps a zero top byte and is
      // never negative.
      if (item.Size == 2)
      {
        return BitConverter.ToInt16(local, 0);
      }
      else if (item.Size == 1)
      {
        if (local[0] > 0x7f)
        {
          // ToInt16 sees the byte as 0..255, so e.g. 0xFE gives 254 - 256 = -2.
          return BitConverter.ToInt16(local, 0) - 0x100;
        }
        else
        {
          return BitConverter.ToInt16(local, 0);
        }
      }
      else
        return BitConverter.ToInt32(local, 0);
    }

    protected UInt32 ItemByteArrayToUInt32(byte[] data, DataItemBase item)
    {
      byte[] local = new byte[4];
      if (item.BigEndian)
      {
        Array.Copy(data,
          item.ByteOffset,
          local,
          (4 - item.Size),
          item.Size);
        Array.Reverse(local);
      }
      else
      {
        Array.Copy(data,
          item.ByteOffset,
          local,
          0,
          item.Size);
      }
      // The spare high bytes stay zero, so every size is zero-extended.
      return BitConverter.ToUInt32(local, 0);
    }

  }
}
