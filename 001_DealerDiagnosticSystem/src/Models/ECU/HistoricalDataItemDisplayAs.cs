using System;
using PRIVIVAN.DNL2.Core;
using Logging = DealerDiagnosticSystem.Logging;

namespace DealerDiagnosticSystem.Models.ECU
{
  /// <summary>
  /// Historical counterpart of the live data conversions. Methods are found by name through
  /// reflection using the item's DisplayAsFunction, so each public converter must keep the (IECU,
  /// HistoricalDataItem, bool) signature.
  /// </summary>
  public class HistoricalDataItemDisplayAs : DisplayAsBase
  {
    /// <summary>
    /// Any exception from the ECU request is passed straight to the caller, so the converters'
    /// throwException flag decides whether it surfaces.
    /// </summary>
    protected ulong GetDataItemBits(IECU ecu, HistoricalDataItem item)
    {
      byte[] value = null;

      value = ecu.RequestHistoricalDataItem(item);
      return GetDataItemBits(value, item);
    }

    #region OVERLOADED_FUNCTIONS
    /// <summary>
    /// Convert the data value into a boolean value per the description in the BoolConversionFunction
    /// </summary>
    /// <param name="throwException">throw exception on error when true, don't throw exception when false</param>
    public void BoolConvertValue(IECU ecu, HistoricalDataItem item, bool throwException = true)
    {
      try
      {
        // Reading and conversion share one try, so a failed request and a failed conversion are
        // handled the same way.
        var dataItemBits = GetDataItemBits(ecu, item);
        BoolConvertFromRaw(dataItemBits, item);
      }
      catch
      {
        if (throwException)
          throw;
      }
    }

    /// <summary>
    /// Convert the value to a value described by an enumeration type on a bit-by-bit basis (used when a single value
    /// is interpreted as a set of enum values where multiple values can be valid at once
    /// </summary>
    /// <param name="throwException">throw exception on error when true, don't throw exception when false</param>
    public void EnumConvertBitValue(IECU ecu, HistoricalDataItem item, bool throwException = true)
    {
      try
      { 
        var dataItemBits = GetDataItemBits(ecu, item);
        // The bits are cast to int, so anything above bit 31 is lost before the enum lookup.
        EnumConvertFromRaw((int)dataItemBits, item);
      }
      catch (Exception)
      {
        if (throwException)
          throw;
      }
    }

    /// <summary>
    /// Convert the data value into a string based on items description in the EnumList, default to just displaying the
    /// result as an integer value if there is no conversion for the data item value
    /// </summary>
    /// <param name="throwException">throw exception on error when true, don't throw exception when false</param>
    public void EnumConvertValue(IECU ecu, HistoricalDataItem item, bool throwException = true)
    {
      // The item is locked across the read and the parse so that Value cannot be replaced between
      // being set and being parsed.
      lock (item) //To avoid change during parsing
      {
      // This call sets item.Value to "--" on a missing or short reply, and Int32.Parse then fails
      // on it, so such items keep "--" on screen.
      GetDataItemValue(ecu, item, throwException); // parses it into an ASCII string of hex values
      if (item.Value != null)
      {
        try
        {
          var val = Int32.Parse(item.Value); // convert the string to an integer
          EnumConvertFromRaw(val, item);
          return;
        }
        catch
        {
          // A parse failure is swallowed even when throwException is true, leaving item.Value as
          // the unconverted string.
          return; // since it's hex values, it cannot be alpha characters so if the integer conversion fails, something is really wrong
        }
      }
      }
    }

    /// <summary>
    /// Convert the data value to a value using the linear conversion defined in the description with the current units
    /// </summary>
    /// <param name="throwException">throw exception on error when true, don't throw exception when false</param>
    public void LinearConvertValue(IECU ecu, HistoricalDataItem item, bool throwException = true)
    {
      try
      {
        var dataItemBits = GetDataItemBits(ecu, item);
        LinearConvertFromRaw((long)dataItemBits, item);
      }
      catch
      {
        if (throwException)
          throw;
      }
    }

    /// <summary>
    /// Fallback method used by the reflection dispatch when DisplayAsFunction names no method on
    /// this class.
    /// </summary>
    public void GetDataItemValue(IECU ecu, HistoricalDataItem item, bool throwException = true)
    {
      byte[] value = null;

      try
      {
        //new method just read the historical data item
        value = ecu.RequestHistoricalDataItem(item);
      }
      catch (Exception ex)
      {
        // value is only assigned when the request returns, so inside this catch it is always null
        // and the second message is the one logged.
        if (value != null)
        {
          DealerDiagnosticSystem.Logging.Log.ErrorException("Error getting data item " + value.ToString(), ex);
        }
        else
        {
          DealerDiagnosticSystem.Logging.Log.ErrorException("Error getting data item, RequestHistoricalDataItem returned null", ex);
        }
      }
      // A missing reply becomes a TimeoutException only when throwException is set; otherwise the
      // item shows "--".
      if (value == null && throwException)
        throw new TimeoutException("The data item: " + item.Address.ToString() +
                                   " was not available within the allotted time frame");
      if (value == null)
        item.Value = "--";
      else
      {
        // A reply shorter than the item's declared Size is shown as "--" instead of being
        // converted from too few bytes.
        if (value.Length < item.Size)
        {
          item.Value = "--";
        }
        else
        {
          Convert(value, item);
        }
      }
    }

    #endregion OVERLOADED_FUNCTIONS
  }
}
