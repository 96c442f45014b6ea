/*
 * Builds data item descriptors from rows returned by the data layer, then reads and converts each
 * item's value either live from an ECU or from bytes already held on the descriptor. Both
 * DataItemsCollection constructors fetch rows and pass them to one parser, which maps fixed column
 * positions onto descriptor fields. Each DataItemDisplayAs method first picks a byte source: an
 * ECU request when an ECU is given, otherwise item.RawBytes. It then hands the bytes to a
 * DisplayAsBase conversion routine, which writes the result into the descriptor. The
 * throwException flag decides whether failures propagate or are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static DealerDiagnosticSystem.Logging;
using System.ComponentModel;

namespace DealerDiagnosticSystem.Models.ECU
{
    /// <summary>
    /// This is a collection of data items
    /// </summary>
    class DataItemsCollection : List<DataItemDescriptor>
    {
        /// <summary>
        /// This overload takes a list of item ids to populate from the database.
        /// </summary>
        /// <param name="Ids"></param>
        public DataItemsCollection(List<int> Ids)
        {
            List<DataItemDescriptor> di = new List<DataItemDescriptor>();
            // Each returned row is an object array in the column layout that GetDescriptors reads.
            List<object[]> items = App.TheDataLayer.GetDataItems(Ids);
            GetDescriptors(items);
        }
        /// <summary>
        /// This overload returns all of the available data item descriptors for the ecu vehicle pair.
        /// </summary>
        /// <param name="ECUDBIdentifier">The ECU identifier in  the ECUs table</param>
        /// <param name="accessLevel">Access level restriction ( 0 returns all item (super user)</param>
        public DataItemsCollection(int ECUDBIdentifier,  int accessLevel)
        {
            List<DataItemDescriptor> di = new List<DataItemDescriptor>();
            // The access level is passed straight through to the data layer; no filtering happens
            // here.
            List<object[]> items = App.TheDataLayer.GetAllDataItems(ECUDBIdentifier, accessLevel);           
            GetDescriptors(items);
        }
        /// <summary>
        /// Low level work horse that fills the collection
        /// </summary>
        /// <param name="items">object list of item attributes</param>
        private void GetDescriptors( List<object[]> items)
        {
            // Column layout: 0 display name, 1 id, 2 name tag, 3 description tag, 4 address, 5
            // byte offset, 6 size, 7 multiplier, 8 offset, 9 unit, 10 format string, 11 display
            // function, 12 access level, 13 interval, 14 max, 15 min, 16 check bounds, 17 big
            // endian, 18 bit offset, 19 bit size, 20 broadcast, 21 signed. Each row needs at least
            // 22 entries, and every entry is read with ToString.
            foreach (object[] dr in items)
            {
                // Null rows are skipped silently, so the collection can hold fewer descriptors
                // than there were rows.
                if (dr != null)
                {
                    DataItemDescriptor di = new DataItemDescriptor();
                    di.Active = false;
                    di.NameTag = dr[2].ToString();                 
                    // An empty display name falls back to the name tag; for example, columns ""
                    // and "RPM" give Name "RPM".
                    di.Name = (dr[0].ToString().Length == 0) ? dr[2].ToString() : dr[0].ToString();

                    int id = 0;
                    // TryParse sets the result to 0 on failure, so an unparsable numeric column
                    // here and below becomes 0 instead of throwing.
                    int.TryParse(dr[1].ToString(), out id);
                    di.Id = id;

                    int addr = 0;
                    int.TryParse(dr[4].ToString(), out addr);
                    di.Address = addr;

                    int bo = 0;
                    int.TryParse(dr[5].ToString(), out bo);
                    di.ByteOffset = bo;

                    int size = 0;
                    int.TryParse(dr[6].ToString(), out size);
                    di.Size = size;

                    double mult = 0;
                    double.TryParse(dr[7].ToString(), out mult);
                    di.Multiplier = mult;
                    
                    double offset = 0;
                    double.TryParse(dr[8].ToString(), out offset);
                    di.Offset = offset;

                    di.DefaultUnit = dr[9].ToString();
                    di.DefaultFormatString = dr[10].ToString();
                    di.DisplayAsFunction = dr[11].ToString();

                    int accessLevel = 0;
                    int.TryParse(dr[12].ToString(), out accessLevel);
                    di.AccessLevel = accessLevel;


                    int interval = 0;
                    int.TryParse(dr[13].ToString(), out interval);
                    di.Interval = interval;

                    double maxvalue = 0;
                    double.TryParse(dr[14].ToString(), out maxvalue);
                    di.MaxValue = maxvalue;

                    double minvalue = 0;
                    double.TryParse(dr[15].ToString(), out minvalue);
                    di.MinValue = minvalue;

                    int cb = 0;
                    int.TryParse(dr[16].ToString(), out cb);
                    // Flag columns count as true only for exactly 1; a 2, a blank or text that
                    // won't parse all give false.
                    di.CheckBounds = (cb == 1) ? true : false;

                    int be = 0;
                    int.TryParse(dr[17].ToString(), out be);
                    di.BigEndian = (be == 1) ? true : false;

                    int bitStart = 0;
                    int.TryParse(dr[18].ToString(), out bitStart);
                    di.BitOffset = bitStart;

                    int bitSize = 0;
                    int.TryParse(dr[19].ToString(), out bitSize);
                    di.BitSize = bitSize;

                    int bcast = 0;
                    int.TryParse(dr[20].ToString(), out bcast);
                    di.Broadcast = (bcast == 1) ? true : false;

                    int signed = 0;
                    int.TryParse(dr[21].ToString(), out signed);
                    di.Signed = (signed == 1) ? true : false;

                    // DateTime.MinValue marks the descriptor as never updated.
                    di.LastUpdated = DateTime.MinValue;
                    // The description is looked up by the description tag. When the "engineering"
                    // feature is locked, an empty string replaces the name tag as the second
                    // argument.
                    di.Description = App.TheDataLayer.GetDescriptionByTagName(dr[3].ToString(), FeatureLock.IsLocked("engineering") ? "" : dr[2].ToString());
                    // Enum entries are keyed by the parsed id, so a row whose id failed to parse
                    // queries id 0.
                    di.EnumItems = App.TheDataLayer.GetAllEnums(id);

                    this.Add(di);

                }
            }

        }
   
    }

    /// <summary>
    /// Turns a descriptor's raw bytes into its displayed value using the conversion routines
    /// inherited from DisplayAsBase.
    /// </summary>
    public class DataItemDisplayAs : DisplayAsBase
    {
        /// <summary>
        /// Uses a live ECU request when ecu is non-null and the cached item.RawBytes otherwise; the
        /// base overload does the bit extraction.
        /// </summary>
        protected ulong GetDataItemBits(IECU ecu, DataItemDescriptor item)
        {
            byte[] rawBytes = null;
            if (ecu != null)
            {
                rawBytes = ecu.RequestDataItem(item);
            }
            else
            {
                rawBytes = item.RawBytes;
            }
            return base.GetDataItemBits(rawBytes, item);
        }
        /// <summary>
        /// Signed counterpart of GetDataItemBits, used when the descriptor's Signed flag is set.
        /// </summary>
        protected Int64 GetDataItemBitsSigned(IECU ecu, DataItemDescriptor item)
        {
            byte[] rawBytes = null;
            if (ecu != null)
            {
                rawBytes = ecu.RequestDataItem(item);
            }
            else
            {
                rawBytes = item.RawBytes;
            }
            return base.GetDataItemBitsSigned(rawBytes, item);
        }
        /// <summary>
        /// Exceptions from fetching or converting are rethrown only when throwException is true;
        /// otherwise they are discarded.
        /// </summary>
        public void BoolConvertValue(IECU ecu, DataItemDescriptor item, bool throwException = true)
        {
            try
            {
                ulong bits = GetDataItemBits(ecu, item);
                BoolConvertFromRaw(bits, item);
            }
            catch
            {
                if (throwException) throw;
            }
        }

        public void EnumConvertBitValue(IECU ecu, DataItemDescriptor item, bool throwException = true)
        {
            try
            {
                ulong bits = GetDataItemBits(ecu, item);
                // The extracted bits are cast to int and used directly as the raw enum value.
                EnumConvertFromRaw((int)bits, item);
            }
            catch (Exception e)
            {
                if (throwException) throw;
            }
        }

        /// <summary>
        /// Unlike EnumConvertBitValue, this runs the full GetDataItemValue conversion first and
        /// then reads item.Value back as an integer. Locking on the item keeps another thread from
        /// changing Value between those two steps.
        /// </summary>
        public void EnumConvertValue(IECU ecu, DataItemDescriptor item, bool throwException = true)
        {          
                lock (item)
                {
                    GetDataItemValue(ecu, item, throwException);
                    if (item.Value != null)
                    {
                        try
                        {
                            // The "--" placeholder, or any non-integer text, makes int.Parse
                            // throw; the catch below swallows that, so Value keeps what
                            // GetDataItemValue set.
                            int raw = int.Parse(item.Value);
                            EnumConvertFromRaw(raw, item);

                        }
                        catch (Exception e)
                        {
                        }
                    }
             }
        }
        public void LinearConvertValue(IECU ecu, DataItemDescriptor item, bool throwException = true)
        {
            try
            {
                // The Signed flag selects sign-aware extraction; otherwise the unsigned bits are
                // cast to Int64 before the linear conversion.
                if (item.Signed)
                {
                    Int64 bits = GetDataItemBitsSigned(ecu, item);
                    LinearConvertFromRaw(bits, item);  
                }
                else
                {
                    ulong bits = GetDataItemBits(ecu, item);
                    LinearConvertFromRaw((Int64)bits, item);
                }

            }
            catch
            {
                if (throwException) throw;
            }
        }

        /// <summary>
        /// General read path, also used by EnumConvertValue: fetch bytes, check availability and
        /// length, then Convert.
        /// </summary>
        public void GetDataItemValue(IECU ecu, DataItemDescriptor item, bool throwException = true)
        {
            byte[] rawBytes = null;
            if (ecu != null)
            {
                try
                {
                    // A failed request is logged and not rethrown here; rawBytes stays null and
                    // falls through to the null handling below.
                    rawBytes = ecu.RequestDataItem(item); 
                }
                catch (Exception e)
                {
                    if (rawBytes != null)
                    {
                        Log.ErrorException("Error getting data item " + rawBytes.ToString(), e);
                    }
                    else
                    {
                        Log.ErrorException("Error getting data item, RequestDataItem returned null", e);
                    }
                }
            }
            else
            {
                rawBytes = item.RawBytes;
            }
            // When throwException is set, missing bytes become a TimeoutException naming the
            // item's address; otherwise the placeholder path below runs.
            if ((rawBytes == null) & throwException)
                throw new TimeoutException("The data item: " + item.Address.ToString() + " was not available within the allotted time frame");

            if (rawBytes == null)
            {
                item.Value = "--";
                return;
            }

            // Too few bytes also yields "--" whatever throwException is; for example, 2 bytes for
            // an item with Size 4.
            if ( rawBytes.Length < item.Size)
            {
                item.Value = "--";             
                return;

            }

            // Convert applies the item's configured conversion to the full byte array.
            Convert(rawBytes, item);
        }


        /// <summary>
        /// Same fetch, error and length rules as GetDataItemValue, but the bytes are rendered as
        /// text.
        /// </summary>
        public void TextConvertValue(IECU ecu, DataItemDescriptor item, bool throwException = true)
        {
            
            byte[] rawBytes = null;
            if (ecu != null)
            {
                try
                {
                    rawBytes = ecu.RequestDataItem(item); 
                }
                catch (Exception e)
                {
                    if (rawBytes != null)
                    {
                        Log.ErrorException("Error getting data item " + rawBytes.ToString(), e);
                    }
                    else
                    {
                        Log.ErrorException("Error getting data item, RequestDataItem returned null", e);
                    }

                }
            }
            else
            {
                rawBytes = item.RawBytes;
            }
            if ((rawBytes == null) & throwException)
                throw new TimeoutException("The data item: " + item.Address.ToString() + " was not available within the allotted time frame");

            if (rawBytes == null)
            {
                item.Value = "--";
                return;
            }

            if (rawBytes.Length < item.Size)
            {
                item.Value = "--";
                return;
            }
            TextConvertFromRaw(rawBytes,item);
        }

        /// <summary>
        /// Same fetch, error and length rules as GetDataItemValue, but the bytes are rendered as
        /// hexadecimal.
        /// </summary>
        public void HexConvertValue(IECU ecu, DataItemDescriptor item, bool throwException = true)
        {

            byte[] rawBytes = null;
            if (ecu != null)
            {
                try
                {
                    rawBytes = ecu.RequestDataItem(item);
                }
                catch (Exception e)
                {
                    if (rawBytes != null)
                    {
                        Log.ErrorException("Error getting data item " + rawBytes.ToString(), e);
                    }
                    else
                    {
                        Log.ErrorException("Error getting data item, RequestDataItem returned null", e);
                    }
                }
            }
            else
            {
                rawBytes = item.RawBytes;
            }
            if ((rawBytes == null) & throwException)
                throw new TimeoutException("The data item: " + item.Address.ToString() + " was not available within the allotted time frame");
            if (rawBytes == null)
            {
                item.Value = "--";
                return;
            }

            if (rawBytes.Length < item.Size)
            {
                item.Value = "--";
                return;
            }
            HexConvertFromRaw(rawBytes, item);
        }
        /// <summary>
        /// Identical to GetDataItemValue except that the live bytes come from RequestOdometerValue
        /// instead of RequestDataItem.
        /// </summary>
        public void OdometerValue(IECU ecu, DataItemDescriptor item, bool throwException = true)
        {
            byte[] rawBytes = null;
            if (ecu != null)
            {
                try
                {
                    rawBytes = ecu.RequestOdometerValue(item);
                }
                catch (Exception e)
                {
                    if (rawBytes != null)
                    {
                        Log.ErrorException("Error getting data item " + rawBytes.ToString(), e);
                    }
                    else
                    {

                        Log.ErrorException("Error getting data item, OdometerValue returned null", e);
                    }
                }
            }
            else
            {
                rawBytes = item.RawBytes;
            }
            if ((rawBytes == null) & throwException)
                throw new TimeoutException("The data item: " + item.Address.ToString() + " was not available within the allotted time frame");
            if (rawBytes == null)
            {
                item.Value = "--";
                return;
            }

            if (rawBytes.Length < item.Size)
            {
                item.Value = "--";
                return;
            }
            Convert(rawBytes, item);
        }
   }
}
