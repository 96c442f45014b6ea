/*
 * Builds the list of historical data items for one ECU and access level. Each definition row from
 * the data layer is mapped into a HistoricalDataItem the same way the freeze-frame collection
 * does, but with its own column order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Windows.Documents;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Define the collection for historical data
    /// </summary>
    public class HistoricalDataItemsCollection : List<HistoricalDataItem>
    {
        #region methods

        /// <summary>
        /// Initializes a new instance of the <see cref="HistoricalDataItemsCollection"/> class.
        /// </summary>
        public HistoricalDataItemsCollection(int ECUDBIdentifier, int accessLevel)
        {
            var localList = new List<HistoricalDataItem>();

            var defList = App.TheDataLayer.GetAllHistoricalDataItems(ECUDBIdentifier, accessLevel);

            GetDescriptors(defList);
        }
        #endregion

        #region internal data

        /// <summary>
        /// The get all the descriptors from in a set. These will be
        /// cached in the collection
        /// </summary>
        /// <param name="items">
        /// </param>
        private void GetDescriptors(List<object[]> items)
        {
            // Columns by index: 0 name, 1 id, 2 name tag, 3 description tag, 5 address, 6 byte
            // offset, 7 size, 8 bit offset, 9 bit size, 10 multiplier, 11 offset, 12 unit, 13
            // format, 14 display function, 15 max, 16 min, 17 bound check, 18 big-endian, 19
            // access level; column 4 is not read. Null rows are skipped; a null cell throws on
            // ToString.
            foreach (object[] item in items)
            {
                if (item == null)
                {
                    continue;
                }

                HistoricalDataItem newDataItem = new HistoricalDataItem();
                newDataItem.NameTag = item[2].ToString();
                // An empty name falls back to the name tag.
                newDataItem.Name = item[0].ToString().Length == 0 ? item[2].ToString() : item[0].ToString();
                int intA = 0;
                // Failed parses leave 0 because TryParse zeroes its output.
                int.TryParse(item[1].ToString(), out intA);
                newDataItem.Id = intA;

                int intD = 0;
                int.TryParse(item[5].ToString(), out intD);
                newDataItem.Address = intD;

                int intE = 0;
                int.TryParse(item[6].ToString(), out intE);
                newDataItem.ByteOffset = intE;

                int intF = 0;
                int.TryParse(item[7].ToString(), out intF);
                newDataItem.Size = intF;

                int intG = 0;
                int.TryParse(item[8].ToString(), out intG);
                newDataItem.BitOffset = intG;

                int intH = 0;
                int.TryParse(item[9].ToString(), out intH);
                newDataItem.BitSize = intH;

                double doubleI = 0;
                double.TryParse(item[10].ToString(), out doubleI);
                newDataItem.Multiplier = doubleI;

                double doubleJ = 0;
                double.TryParse(item[11].ToString(), out doubleJ);
                newDataItem.Offset = doubleJ;

                newDataItem.DefaultUnit = item[12].ToString();
                newDataItem.DefaultFormatString = item[13].ToString();
                newDataItem.DisplayAsFunction = item[14].ToString();

                double doubleN = 0;
                double.TryParse(item[15].ToString(), out doubleN);
                newDataItem.MaxValue = doubleN;

                double doubleO = 0;
                double.TryParse(item[16].ToString(), out doubleO);
                newDataItem.MinValue = doubleO;

                int intP = 0;
                int.TryParse(item[17].ToString(), out intP);
                // Only exactly 1 sets CheckBounds, and likewise BigEndian below.
                newDataItem.CheckBounds = (intP == 1);

                int intQ = 0;
                int.TryParse(item[18].ToString(), out intQ);
                newDataItem.BigEndian = (intQ == 1);

                int intR = 0;
                int.TryParse(item[19].ToString(), out intR);
                newDataItem.AccessLevel = intR;
                
                // The second argument is empty while the engineering feature is locked, otherwise
                // the name tag.
                newDataItem.Description = App.TheDataLayer.GetDescriptionByTagName(item[3].ToString(), FeatureLock.IsLocked("engineering") ? "" : item[2].ToString());

                // Enum texts come from the freeze-frame enum lookup, keyed by the parsed Id.
                newDataItem.EnumItems = App.TheDataLayer.GetAllFreezeFrameEnums(intA);

                Add(newDataItem);
            }
        }
        #endregion
    }

   public class HistoricalDataItem : DataItemBase
   {
       /// <summary>
       /// Active, Interval and LastUpdated are not set by the collection; they start as false, 0
       /// and DateTime.MinValue.
       /// </summary>
       public bool Active { get; set; }

       public int Interval { get; set; }

       public DateTime LastUpdated { get; set; }
   }
}
