/*
 * Builds the list of freeze-frame items for one ECU and access level. The constructor fetches
 * definition rows from the data layer, and GetDescriptors turns each row into a FreezeFrameItem,
 * looking up its description and enum texts with two more data-layer calls per row.
 */
using System.Collections.Generic;
using System.Linq;

namespace DealerDiagnosticSystem
{
    public class FreezeFrameItemsCollection : List<FreezeFrameItem>
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="FreezeFrameItemsCollection"/> class.
        /// </summary>
        public FreezeFrameItemsCollection(int ECUDBIdentifier, int accessLevel)
        {
            var localList = new List<FreezeFrameItem>();

            var defList = App.TheDataLayer.GetAllFreezeFrameItems(ECUDBIdentifier, accessLevel);

            GetDescriptors(defList);
        }

        /// <summary>
        /// The get all the descriptors from in a set. These will be
        /// cached in the collection
        /// </summary>
        /// <param name="items">
        /// </param>
        private void GetDescriptors(List<object[]> items)
        {
            // Columns by index: 0 name, 1 id, 2 name tag, 3 description tag, 4 address, 5 byte
            // offset, 6 size, 7 multiplier, 8 offset, 9 unit, 10 format, 11 display function, 12
            // access level, 13 max, 14 min, 15 bound check, 16 big-endian, 17 bit offset, 18 bit
            // size. Null rows are skipped, but a null cell throws on ToString.
            foreach (object[] item in items)
            {
                if (item == null)
                {
                    continue;
                }

                FreezeFrameItem tempWatcherRow = new FreezeFrameItem();
                tempWatcherRow.NameTag = item[2].ToString();
                // An empty name falls back to the name tag.
                tempWatcherRow.Name = item[0].ToString().Length == 0 ? item[2].ToString() : item[0].ToString();
                int intA = 0;
                // A value that fails to parse leaves 0, since TryParse sets its output to 0 on
                // failure; doubles parse with the current culture.
                int.TryParse(item[1].ToString(), out intA);
                tempWatcherRow.Id = intA;

                int intD = 0;
                int.TryParse(item[4].ToString(), out intD);
                tempWatcherRow.Address = intD;

                int intE = 0;
                int.TryParse(item[5].ToString(), out intE);
                tempWatcherRow.ByteOffset = intE;

                int intF = 0;
                int.TryParse(item[6].ToString(), out intF);
                tempWatcherRow.Size = intF;

                double doubleG = 0;
                double.TryParse(item[7].ToString(), out doubleG);
                tempWatcherRow.Multiplier = doubleG;

                double doubleH = 0;
                double.TryParse(item[8].ToString(), out doubleH);
                tempWatcherRow.Offset = doubleH;

                tempWatcherRow.DefaultUnit = item[9].ToString();
                tempWatcherRow.DefaultFormatString = item[10].ToString();
                tempWatcherRow.DisplayAsFunction = item[11].ToString();

                int intJ = 0;
                int.TryParse(item[12].ToString(), out intJ);
                tempWatcherRow.AccessLevel = intJ;

                double doubleK = 0;
                double.TryParse(item[13].ToString(), out doubleK);
                tempWatcherRow.MaxValue = doubleK;

                double doubleL = 0;
                double.TryParse(item[14].ToString(), out doubleL);
                tempWatcherRow.MinValue = doubleL;

                int intM = 0;
                int.TryParse(item[15].ToString(), out intM);
                // Flags are true only for exactly 1; 2 or text gives false.
                tempWatcherRow.CheckBounds = (intM == 1);

                int intN = 0;
                int.TryParse(item[16].ToString(), out intN);
                tempWatcherRow.BigEndian = (intN == 1);

                int intO = 0;
                int.TryParse(item[17].ToString(), out intO);
                tempWatcherRow.BitOffset = intO;

                int intP = 0;
                int.TryParse(item[18].ToString(), out intP);
                tempWatcherRow.BitSize = intP;

                // The second argument is empty while the engineering feature is locked, otherwise
                // the name tag.
                tempWatcherRow.Description = App.TheDataLayer.GetDescriptionByTagName(item[3].ToString(), FeatureLock.IsLocked("engineering")?"":item[2].ToString());
                // Keyed by the parsed Id, so a row whose id fails to parse gets the enums for 0.
                tempWatcherRow.EnumItems = App.TheDataLayer.GetAllFreezeFrameEnums(intA);
                Add(tempWatcherRow);
            }
        }
    }
}
