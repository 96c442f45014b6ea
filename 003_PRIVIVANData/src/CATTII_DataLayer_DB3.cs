/*
 * Answers the diagnostic application's lookups against a SQLite database, covering vehicles, ECUs,
 * data items, trouble codes, output-state tests, unit conversions, manuals and injector groups.
 * Each method builds one SQL statement as text, runs it through the inherited Query method and
 * reshapes the returned object[] rows into strings, ints, lists or dictionaries. When nothing
 * matches, a method returns null, an empty string or 0, depending on the method. Text shown to
 * users is stored as tags, which are resolved through a per-language table chosen by
 * GetLanguageTableName, either by a LEFT JOIN in the query or by a second lookup through
 * GetDescriptionByTagName. Access levels and vehicle release levels act as upper bounds in most
 * WHERE clauses, and GetOpenConnection supplies the connection, opening one only when IsConnected
 * is false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
namespace PRIVIVAN.Data
{
    /// <summary>
    /// Implements the DataLayer lookups for a SQLite database. The only state it assigns is
    /// _connection, set in GetOpenConnection. Every other value is read from the database on each
    /// call, so results reflect the database at call time and nothing is cached here.
    /// </summary>
    public class CATTII_DataLayer_DB3 : DataLayer
    {
        //Doubles single quotes so a value can be placed inside a quoted SQL literal
        private static string EscapeSql(string value)
        {
            // For example, it's becomes it''s. A null value stays null, and when concatenated into
            // the SQL text it adds nothing, so the surrounding quotes become an empty literal.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Resolves a text tag through the current language table. Each returned row overwrites
        /// returnvalue, so with several rows the last one wins. An empty description falls back to
        /// nametag, and so does a tag with no row. Callers in this class pass the same tag for both
        /// arguments, so an untranslated tag is shown as the tag itself.
        /// </summary>
        public override string GetDescriptionByTagName(string descriptiontag, string nametag)
        {
            string returnvalue = null;

            //Query Language Table
            string lang = GetLanguageTableName();
            // lang is both the table name and the qualifier of its Description column, so en-US
            // gives SELECT 'en-US'.Description FROM 'en-US'.
            string logcommand = "SELECT '" + lang + "'.Description FROM '" + lang + "'  WHERE Tag = '" + EscapeSql(descriptiontag) + "'";
            List<object[]> queryresults = Query(logcommand);

            foreach (object[] values in queryresults)
            {
                returnvalue = values[0].ToString().Length == 0 ? nametag : values[0].ToString();
            }

            // With no matching row, returnvalue is still null here, so the caller's fallback text
            // is used.
            if (returnvalue == null) returnvalue = nametag;
            return returnvalue;
        }

        /// <summary>
        /// Returns the localized description of the application the ECU belongs to, or null when
        /// the ECU id has no application row. The query returns three columns: description,
        /// application tag and icon file name.
        /// </summary>
        public override string GetECUApplicationDescription(int ecuid)
        {
            //Get the ECU's language meta data
            string returnval = null;

            string lang = GetLanguageTableName();

            //Query for the Tag and Icons
            string command1 = "SELECT '" + lang + "'.Description, ECUApplications.Tag, ECUApplications.IconFilename FROM ECUApplications LEFT JOIN '" + lang + "' ON ECUApplications.Tag = '" + lang + "'.Tag INNER JOIN ECUs ON ECUs.ECUApplicationId = ECUApplications.Id WHERE ECUs.Id = " + ecuid.ToString() + " LIMIT 1";
            var returndata = Query(command1);
            if (returndata.Count == 1)
            {
                // The LEFT JOIN keeps the application row even when no translation exists. When
                // the description text is empty, the raw Tag in column 1 is returned instead.
                returnval = returndata[0][0].ToString().Length == 0 ? returndata[0][1].ToString() : returndata[0][0].ToString();
            }

            return returnval;
        }

        /// <summary>
        /// Returns the ECU's ECUTypeTag as stored, without translation, or null for an unknown id.
        /// </summary>
        public override string GetECUTypeTag(int ecuid)
        {
            string returnval = null;

            //Query for the data
            string command1 = "SELECT ECUTypeTag FROM ECUs WHERE ECUs.Id = " + ecuid.ToString() + " LIMIT 1";
            var returndata = Query(command1);
            if (returndata.Count == 1)
            {
                returnval = returndata[0][0].ToString();
            }

            return returnval;
        }

        /// <summary>
        /// Runs the same three-column query as GetECUApplicationDescription but returns only column
        /// 2, the icon file name. Returns null when the ECU is not found.
        /// </summary>
        public override string GetECUApplicationIconFilename(int ecuid)
        {
            //Get the ECU's language meta data
            string returnval = null;

            string lang = GetLanguageTableName();

            //Query for the data
            string command1 = "SELECT '" + lang + "'.Description, ECUApplications.Tag, ECUApplications.IconFilename FROM ECUApplications LEFT JOIN '" + lang + "' ON ECUApplications.Tag = '" + lang + "'.Tag INNER JOIN ECUs ON ECUs.ECUApplicationId = ECUApplications.Id WHERE ECUs.Id = " + ecuid.ToString() + " LIMIT 1";
            var returndata = Query(command1);
            if (returndata.Count == 1)
            {
                returnval = returndata[0][2].ToString();
            }

            return returnval;
        }

        /// <summary>
        /// Maps a CodeID value to its Code text, or returns null when the CodeID is unknown. LIMIT
        /// 1 means only the first row is read.
        /// </summary>
        public override string GetTroubleCodeFromCodeNumber(string codeNumber)
        {
            //Get the DTC Code
            string returnval = null;

            //Query for the data
            string command1 = "SELECT TroubleCodes.Code FROM TroubleCodes WHERE TroubleCodes.CodeID = '" + EscapeSql(codeNumber) + "' LIMIT 1";
            var returndata = Query(command1);
            if (returndata.Count == 1)
            {
                returnval = returndata[0][0].ToString();
            }

            return returnval;
        }


        /// <summary>
        /// Looks up the conditions text for a trouble code as detailed for one vehicle. The code is
        /// matched on TroubleCodes.Code, and only detail rows linked to the vehicle through
        /// VehiclesMapToTroubleCodesDetails count. The ConditionsTag found is translated with
        /// GetDescriptionByTagName. With no match, the result is an empty string, not null.
        /// </summary>
        public override string GetConditionsDTC(string code, int vehicleid)
        {
            string result = "";
            string lang = GetLanguageTableName();

            //Query for the data
            string command = "SELECT TroubleCodesDetails.ConditionsTag FROM TroubleCodesDetails JOIN TroubleCodes ON (TroubleCodes.Id=TroubleCodesDetails.TroubleCodesId) WHERE TroubleCodes.Code='" + EscapeSql(code) + "' AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails WHERE VehiclesId=" + vehicleid + ") LIMIT 1";
            var returndata = Query(command);
            if (returndata.Count == 1)
            {
                var Tag = returndata[0][0].ToString();
                result = GetDescriptionByTagName(Tag, Tag);
            }

            return result;
        }

        /// <summary>
        /// Same shape as GetConditionsDTC but reads RecoveryTag and translates it. An empty string
        /// means the code has no detail row for this vehicle.
        /// </summary>
        public override string GetRecoveryDTC(string code, int vehicleid)
        {
            string result = "";
            string lang = GetLanguageTableName();

            //Query for the data
            string command = "SELECT TroubleCodesDetails.RecoveryTag FROM TroubleCodesDetails JOIN TroubleCodes ON (TroubleCodes.Id=TroubleCodesDetails.TroubleCodesId) WHERE TroubleCodes.Code='" + EscapeSql(code) + "' AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails WHERE VehiclesId=" + vehicleid + ") LIMIT 1";
            var returndata = Query(command);
            if (returndata.Count == 1)
            {
                var Tag = returndata[0][0].ToString();
                result = GetDescriptionByTagName(Tag, Tag);
            }

            return result;
        }

        /// <summary>
        /// Returns the URL column of the vehicle-specific detail row as stored, without
        /// translation. Returns an empty string when the code has no detail for the vehicle.
        /// </summary>
        public override string GetURLDTC(string code, int vehicleid)
        {
            string result = "";
            string lang = GetLanguageTableName();

            //Query for the data
            string command = "SELECT TroubleCodesDetails.URL FROM TroubleCodesDetails JOIN TroubleCodes ON (TroubleCodes.Id=TroubleCodesDetails.TroubleCodesId) WHERE TroubleCodes.Code='" + EscapeSql(code) + "' AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails WHERE VehiclesId=" + vehicleid + ") LIMIT 1";
            var returndata = Query(command);
            if (returndata.Count == 1)
            {
                result = returndata[0][0].ToString();
            }

            return result;
        }

        /// <summary>
        /// Same as GetURLDTC but reads the URLB column.
        /// </summary>
        public override string GetURLBDTC(string code, int vehicleid)
        {
            string result = "";
            string lang = GetLanguageTableName();

            //Query for the data
            string command = "SELECT TroubleCodesDetails.URLB FROM TroubleCodesDetails JOIN TroubleCodes ON (TroubleCodes.Id=TroubleCodesDetails.TroubleCodesId) WHERE TroubleCodes.Code='" + EscapeSql(code) + "' AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails WHERE VehiclesId=" + vehicleid + ") LIMIT 1";
            var returndata = Query(command);
            if (returndata.Count == 1)
            {
                result = returndata[0][0].ToString();
            }

            return result;
        }


        /// <summary>
        /// Maps an SPN/FMI pair reported by one ECU to a trouble code string. All three numbers
        /// must match a TroubleCodeSPNFMI row; for example, SPN 100 with FMI 1 on ECU 3 only finds
        /// a row stored with exactly those values. Otherwise the result is an empty string.
        /// </summary>
        public override string GetTroubleCodeFromSPNFMI(int spn, int fmi, int ecuid)
        {
            //Get the DTC Code
            string returnval = "";

            //Query for the data
            string command1 = "SELECT Code FROM TroubleCodeSPNFMI WHERE SPN=" + spn + " AND FMI=" + fmi + " AND ECUId=" + ecuid + " LIMIT 1";
            var returndata = Query(command1);
            if (returndata.Count == 1)
            {
                returnval = returndata[0][0].ToString();
            }

            return returnval;
        }

        /// <summary>
        /// Returns TroubleCodes.Id for a CodeID that is mapped to the given ECU through
        /// ECUsMapToTroubleCodes. The result is 0 when the code is not mapped to that ECU or the id
        /// text is not numeric, so 0 doubles as "not found".
        /// </summary>
        public override int GetTroubleCodeId(string dtc, int ecuid)
        {
            int returnval = 0;
            //Query for the data
            string command2 = "SELECT TroubleCodes.Id FROM TroubleCodes INNER JOIN ECUsMapToTroubleCodes ON (TroubleCodes.Id = ECUsMapToTroubleCodes.TroubleCodesId) WHERE ECUsMapToTroubleCodes.ECUId = '" + ecuid.ToString() + "' AND TroubleCodes.CodeID = '" + EscapeSql(dtc) + "' LIMIT 1";
            var data = Query(command2);
            if (data.Count == 1)
            {
                var stringVal = data[0][0].ToString();
                // TryParse leaves returnval at 0 when the text is not an integer.
                Int32.TryParse(stringVal, out returnval);

            }
            return returnval;

        }

        /// <summary>
        /// Looks the description up in two steps. First it tries a vehicle-specific detail row for
        /// the CodeId. If that finds nothing, it uses the general DescriptionTag of the code as
        /// mapped to the ECU. Either tag is translated with GetDescriptionByTagName, and null means
        /// neither step found a row.
        /// </summary>
        public override string GetTroubleCodeDescription(string dtc, int ecuid, int vehicleid)
        {
            //Query for the description
            string returnval = null;

            string lang = GetLanguageTableName();
            //Query for the data
            string command1 = "SELECT TroubleCodesDetails.DescriptionTag FROM TroubleCodesDetails JOIN TroubleCodes ON (TroubleCodes.Id=TroubleCodesDetails.TroubleCodesId) WHERE TroubleCodes.CodeId='" + EscapeSql(dtc) + "' AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails WHERE VehiclesId=" + vehicleid + ") LIMIT 1";
            var data = Query(command1);
            // LIMIT 1 caps the row count at one, so this branch is taken whenever any
            // vehicle-specific detail exists.
            if (data.Count == 1)
            {
                var Tag = data[0][0].ToString();
                returnval = GetDescriptionByTagName(Tag, Tag);

            }
            else
            {
                //Query for the description by ECU
                string command2 = "SELECT '" + lang + "'.Description, TroubleCodes.DescriptionTag FROM TroubleCodes INNER JOIN ECUsMapToTroubleCodes ON (TroubleCodes.Id = ECUsMapToTroubleCodes.TroubleCodesId) LEFT JOIN '" + lang + "' ON TroubleCodes.DescriptionTag = '" + lang + "'.Tag WHERE ECUsMapToTroubleCodes.ECUId = '" + ecuid.ToString() + "' AND TroubleCodes.CodeID = '" + EscapeSql(dtc) + "' LIMIT 1";
                var data2 = Query(command2);
                if (data2.Count == 1)
                {
                    // The tag in column 1 is resolved through GetDescriptionByTagName, which
                    // returns the tag itself when the language table has no text for it.
                    var Tag = data2[0][1].ToString();
                    returnval = GetDescriptionByTagName(Tag, Tag);
                }
            }

            return returnval;
        }

        /// <summary>
        /// Returns the translated DetailsTag of the trouble code's detail row for the vehicle. tcid
        /// is a TroubleCodes.Id, such as the value GetTroubleCodeId returns.
        /// </summary>
        public override string GetTroubleCodeDetailDescription(int tcid, int vehicleid)
        {
            //Query for the description
            string returnval = null;

            string lang = GetLanguageTableName();
            //Query for the data
            string command1 = "SELECT TroubleCodesDetails.DetailsTag FROM TroubleCodesDetails WHERE TroubleCodesDetails.TroubleCodesId = " + tcid.ToString() + " AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails WHERE VehiclesId=" + vehicleid + ") LIMIT 1";
            var data = Query(command1);
            if (data.Count == 1)
            {
                var Tag = data[0][0].ToString();
                returnval = GetDescriptionByTagName(Tag, Tag);

            }
            else
            {
                // With no vehicle-specific detail, the text stored under the
                // InformationNotAvailable resource key is returned instead of a translated tag.
                returnval = ResourceManager.GetString("InformationNotAvailable");
            }

            return returnval;
        }

        /// <summary>
        /// Returns every data item mapped to the ECU whose AccessLevel lies between 1 and
        /// accesslevel; for accesslevel 2, items at levels 1 and 2 come back, and level-0 items
        /// never do. Each row has 22 columns: the translated name at index 0, then Id, NameTag,
        /// DescriptionTag, Address, ByteOffset, Size, Multiplier, Offset, DefaultUnit,
        /// DefaultFormatString, DisplayAsFunction, AccessLevel, Interval, MaxValue, MinValue,
        /// CheckBounds, BigEndian, BitOffset, BitSize, Broadcast, and Signed at index 21.
        /// </summary>
        public override List<object[]> GetAllDataItems(int ecuid, int accesslevel)
        {
            string lang = GetLanguageTableName();
            string command = "SELECT '" + lang + "'.Description, DataItems.Id, DataItems.NameTag, DataItems.DescriptionTag, DataItems.Address, DataItems.ByteOffset, DataItems.Size, DataItems.Multiplier, DataItems.Offset, DataItems.DefaultUnit, DataItems.DefaultFormatString, DataItems.DisplayAsFunction, DataItems.AccessLevel, DataItems.Interval, DataItems.MaxValue, DataItems.MinValue, DataItems.CheckBounds, DataItems.BigEndian,  DataItems.BitOffset, DataItems.BitSize, DataItems.Broadcast, DataItems.Signed FROM DataItems INNER JOIN ECUsMapToDataItems ON (DataItems.Id = ECUsMapToDataItems.DataItemsId) INNER JOIN ECUs ON (ECUs.Id = ECUsMapToDataItems.ECUId) LEFT JOIN '" + lang + "' ON (DataItems.NameTag = '" + lang + "'.Tag) WHERE ECUsMapToDataItems.ECUId = '" + ecuid.ToString() + "' AND DataItems.AccessLevel <= " + accesslevel.ToString() + " AND DataItems.AccessLevel > 0";
            var data = Query(command);
            return data;
        }

        /// <summary>
        /// Returns the distinct ids of data items mapped to any of the given ECUs, within the same
        /// 1..accesslevel band as GetAllDataItems. An empty ECU list returns an empty list without
        /// running a query.
        /// </summary>
        public override List<int> GetAllDataItemsForECUs(ArrayList ecudbidentifers, int accesslevel)
        {
            List<int> diids = new List<int>();
            if (ecudbidentifers.Count < 1) return diids;

            // Builds an OR chain of ECU matches. For ids 3 and 7 it grows to
            // (ECUsMapToDataItems.ECUId='3' OR ECUsMapToDataItems.ECUId='7' OR , and the trim
            // below turns it into (...='3' OR ...='7' ) AND , so the access-level conditions can
            // follow directly.
            string where = "(";
            // Each ArrayList element is unboxed to int, so an element of any other type throws
            // InvalidCastException.
            foreach (int i in ecudbidentifers)
            {
                where += "ECUsMapToDataItems.ECUId='" + i + "' OR ";
            }

            // At least one id has been added by this point, so the clause is longer than four
            // characters and the trim runs. Cutting the last three characters drops the trailing
            // OR and leaves one space before the closing parenthesis.
            if (where.Length > 4)
            {
                //Remove the last 'OR '
                where = where.Substring(0, where.Length - 3);
                where += ") AND ";
            }

            string wclause = "WHERE " + where;

            // The where clause ends with AND, so the access conditions are appended straight after
            // it, giving WHERE (...) AND DataItems.AccessLevel <= n AND DataItems.AccessLevel > 0.
            string command = "SELECT DISTINCT ECUsMapToDataItems.DataItemsId FROM ECUsMapToDataItems " + "JOIN DataItems ON (ECUsMapToDataItems.DataItemsId = DataItems.Id) " + wclause + " DataItems.AccessLevel <= " + accesslevel + " AND DataItems.AccessLevel > 0";

            List<object[]> diidstrings = Query(command);
            foreach (object[] item in diidstrings)
            {
                int i;
                // A non-numeric id becomes 0 and is still added to the list.
                int.TryParse(item[0].ToString(), out i);
                diids.Add(i);
            }

            return diids;
        }

        /// <summary>
        /// Same as GetAllDataItemsForECUs, but the ECU-to-item mapping's Default flag must also be
        /// '1'. The Default column name is bracketed because DEFAULT is an SQL keyword.
        /// </summary>
        public override List<int> GetDefaultDataItemsForECUs(ArrayList ecudbidentifers, int accesslevel)
        {
            List<int> diids = new List<int>();
            if (ecudbidentifers.Count < 1) return diids;

            string where = "(";
            foreach (int i in ecudbidentifers)
            {
                where += "ECUsMapToDataItems.ECUId='" + i + "' OR ";
            }

            if (where.Length > 4)
            {
                //Remove the last 'OR '
                where = where.Substring(0, where.Length - 3);
                where += ") AND ";
            }

            string wclause = "WHERE " + where;

            string command = "SELECT DISTINCT ECUsMapToDataItems.DataItemsId FROM ECUsMapToDataItems " + "JOIN DataItems ON (ECUsMapToDataItems.DataItemsId = DataItems.Id) " + wclause + " ECUsMapToDataItems.[Default]='1' AND DataItems.AccessLevel <= " + accesslevel + " AND DataItems.AccessLevel > 0";

            List<object[]> diidstrings = Query(command);
            foreach (object[] item in diidstrings)
            {
                int i;
                int.TryParse(item[0].ToString(), out i);
                diids.Add(i);
            }

            return diids;
        }




        /// <summary>
        /// Returns one data item row in the same 22-column layout as GetAllDataItems, with no ECU
        /// or caller access filter; only items with AccessLevel 0 or below are excluded. Returns
        /// null when the id is missing or excluded that way.
        /// </summary>
        public override object[] GetDataItem(int id)
        {
            /*****THIS FUNCTION ASSUMES THE CURRENT USER LANGUAGE AS SELECTED IN THE APPLICATION****/
            //Query for the specified data item
            string lang = GetLanguageTableName();
            string command = "SELECT '" + lang + "'.Description, DataItems.Id, DataItems.NameTag, DataItems.DescriptionTag, DataItems.Address, DataItems.ByteOffset, DataItems.Size, DataItems.Multiplier, DataItems.Offset, DataItems.DefaultUnit, DataItems.DefaultFormatString, DataItems.DisplayAsFunction, DataItems.AccessLevel, DataItems.Interval, DataItems.MaxValue, DataItems.MinValue, DataItems.CheckBounds, DataItems.BigEndian,  DataItems.BitOffset, DataItems.BitSize, DataItems.Broadcast, DataItems.Signed FROM DataItems LEFT JOIN '" + lang + "' ON (DataItems.NameTag = '" + lang + "'.Tag) WHERE DataItems.Id = '" + id.ToString() + "' AND DataItems.AccessLevel > 0";

            var data = Query(command);

            //returns null if no data was located
            if (data.Count > 0)
                return data[0];
            else
                return null;
        }

        /// <summary>
        /// Freeze-frame counterpart of GetAllDataItems. Rows have 19 columns: translated name, Id,
        /// NameTag, DescriptionTag, Address, ByteOffset, Size, Multiplier, Offset, DefaultUnit,
        /// DefaultFormatString, DisplayAsFunction, AccessLevel, MaxValue, MinValue, CheckBounds,
        /// BigEndian, BitOffset and BitSize. There is no Interval, Broadcast or Signed column, so
        /// indexes from MaxValue onward differ from data item rows, for example MaxValue at 13
        /// instead of 14.
        /// </summary>
        public override List<object[]> GetAllFreezeFrameItems(int ecuid, int accesslevel)
        {
            /*****THIS FUNCTION ASSUMES THE CURRENT USER LANGUAGE AS SELECTED IN THE APPLICATION****/
            //Query for the specified data item
            string lang = GetLanguageTableName();
            string command = "SELECT '" + lang + "'.Description, FreezeFrameDataItems.Id, FreezeFrameDataItems.NameTag, FreezeFrameDataItems.DescriptionTag, FreezeFrameDataItems.Address, FreezeFrameDataItems.ByteOffset, FreezeFrameDataItems.Size, FreezeFrameDataItems.Multiplier, FreezeFrameDataItems.Offset, FreezeFrameDataItems.DefaultUnit, FreezeFrameDataItems.DefaultFormatString, FreezeFrameDataItems.DisplayAsFunction, FreezeFrameDataItems.AccessLevel, FreezeFrameDataItems.MaxValue, FreezeFrameDataItems.MinValue, FreezeFrameDataItems.CheckBounds, FreezeFrameDataItems.BigEndian,  FreezeFrameDataItems.BitOffset, FreezeFrameDataItems.BitSize FROM FreezeFrameDataItems INNER JOIN ECUsMapToFreezeFrameDataItems ON (FreezeFrameDataItems.Id = ECUsMapToFreezeFrameDataItems.DataItemsId) INNER JOIN ECUs ON (ECUs.Id = ECUsMapToFreezeFrameDataItems.ECUId) LEFT JOIN '" + lang + "' ON (FreezeFrameDataItems.NameTag = '" + lang + "'.Tag) WHERE ECUsMapToFreezeFrameDataItems.ECUId = '" + ecuid.ToString() + "' AND FreezeFrameDataItems.AccessLevel <= " + accesslevel.ToString() + " AND FreezeFrameDataItems.AccessLevel > 0";

            var data = Query(command);

            return data;
        }

        /// <summary>
        /// Returns the items of every historical data group mapped to the ECU, filtered by the
        /// group's AccessLevel (1..accesslevel) rather than the item's. Columns: translated name,
        /// Id, NameTag, DescriptionTag, Broadcast, Address, ByteOffset, Size, BitOffset, BitSize,
        /// Multiplier, Offset, DefaultUnit, DefaultFormatString, DisplayAsFunction, MaxValue,
        /// MinValue, CheckBounds, BigEndian, and the group AccessLevel at index 19. Rows are sorted
        /// by Address, then ByteOffset. The query has no DISTINCT, so an item in two such groups
        /// appears once per group.
        /// </summary>
        public override List<object[]> GetAllHistoricalDataItems(int ecuid, int accesslevel)
        {
            /*****THIS FUNCTION ASSUMES THE CURRENT USER LANGUAGE AS SELECTED IN THE APPLICATION****/
            //Query for the specified data item
            string lang = GetLanguageTableName();
            string command = "SELECT '" + lang + "'.Description, HistoricalDataItems.Id,  HistoricalDataItems.NameTag, HistoricalDataItems.DescriptionTag, HistoricalDataItems.Broadcast, HistoricalDataItems.Address, HistoricalDataItems.ByteOffset, HistoricalDataItems.Size, HistoricalDataItems.BitOffset, HistoricalDataItems.BitSize, HistoricalDataItems.Multiplier, HistoricalDataItems.Offset, HistoricalDataItems.DefaultUnit, HistoricalDataItems.DefaultFormatString, HistoricalDataItems.DisplayAsFunction, HistoricalDataItems.MaxValue, HistoricalDataItems.MinValue, HistoricalDataItems.CheckBounds, HistoricalDataItems.BigEndian, HistoricalData.AccessLevel FROM HistoricalDataItems INNER JOIN HistoricalDataMapToHistoricalDataItems ON HistoricalDataItems.Id = HistoricalDataMapToHistoricalDataItems.HistoricalDataItemsId INNER JOIN HistoricalData ON HistoricalDataMapToHistoricalDataItems.HistoricalDataId = HistoricalData.Id INNER JOIN ECUsMapToHistoricalData ON HistoricalData.Id = ECUsMapToHistoricalData.HistoricalDataId INNER JOIN ECUs ON ECUsMapToHistoricalData.ECUId = ECUs.Id LEFT JOIN '" + lang + "' ON HistoricalDataItems.NameTag = '" + lang + "'.Tag WHERE ECUs.Id = '" + ecuid.ToString() + "' AND HistoricalData.AccessLevel <= " + accesslevel.ToString() + " AND HistoricalData.AccessLevel > 0 ORDER BY HistoricalDataItems.Address, HistoricalDataItems.ByteOffset";

            var data = Query(command);

            return data;
        }

        /// <summary>
        /// Reads one named column of a data item. field is inserted directly as the column name, so
        /// it must be an existing DataItems column. With no enabled row, an empty string is
        /// returned.
        /// </summary>
        public override string GetFieldForDataItem(string field, int id)
        {
            /*****THIS FUNCTION ASSUMES THE CURRENT USER LANGUAGE AS SELECTED IN THE APPLICATION****/
            //Query for the specified data item
            string lang = GetLanguageTableName();
            string command = "SELECT DataItems." + field + " FROM DataItems WHERE DataItems.Id = '" + id.ToString() + "' AND DataItems.AccessLevel > 0";

            var data = Query(command);

            //returns null if no data was located
            if (data.Count > 0)
                return data[0][0].ToString();
            else
                return "";
        }

        /// <summary>
        /// Finds an ECU the data item is mapped to and returns that ECU's application icon file
        /// name. When several ECUs share the item, the first row returned is used, and the query
        /// has no ORDER BY, so this code does not fix which ECU that is.
        /// </summary>
        public override string GetECUIconFromDataItemId(int dataitemid)
        {
            string returnval = null;
            //Get the matching ECU's of the data item
            string ecucommand = "SELECT DISTINCT ECUsMapToDataItems.ECUId FROM ECUsMapToDataItems WHERE ECUsMapToDataItems.DataItemsId = '" + dataitemid + "'";

            var ecudata = Query(ecucommand);
            if (ecudata.Count > 0)
            {
                //Select zeroth; doesn't matter because we only need the icon
                int ecuid;
                int.TryParse(ecudata[0][0].ToString(), out ecuid);

                // A non-numeric ECU id parses to 0 and fails this test, so the method returns
                // null.
                if (ecuid > 0)
                {
                    string filenamecommand = "SELECT ECUApplications.IconFilename FROM ECUApplications JOIN ECUs ON (ECUs.ECUApplicationId = ECUApplications.Id) WHERE ECUs.Id = '" + ecuid + "'";
                    var filenamedata = Query(filenamecommand);
                    // An ECU without an application row gives null.
                    if (filenamedata.Count > 0)
                        return filenamedata[0][0].ToString();
                }
            }

            return returnval;
        }

        /// <summary>
        /// Returns the distinct ids of data items on any ECU mapped to the vehicle, with
        /// AccessLevel between 1 and AccessLevel. An item shared by two of the vehicle's ECUs
        /// appears once.
        /// </summary>
        public override List<int> GetAllDataItemsForVehicle(int vehicleid, int AccessLevel)
        {
            //Query all data item identifers for the specified vehicle and access level
            //This doesn't return the data items that the user may not have
            //access to, but the use can activate them using the edit feature and
            //configuration utility

            List<int> defaultdataitems = new List<int>();

            string command = "SELECT DISTINCT ECUsMapToDataItems.DataItemsId FROM ECUsMapToDataItems " +
                             "JOIN VehiclesMapToECUs ON (VehiclesMapToECUs.ECUsId = ECUsMapToDataItems.ECUId) " +
                             "JOIN DataItems ON (ECUsMapToDataItems.DataItemsId = DataItems.Id) " +
                             "WHERE VehiclesMapToECUs.VehiclesId='" + vehicleid + "' AND DataItems.AccessLevel <= " + AccessLevel + " AND DataItems.AccessLevel > 0";

            //return results
            var data = Query(command);

            foreach (object[] values in data)
            {
                //Convert to an int !
                int diid;
                int.TryParse(values[0].ToString(), out diid);
                defaultdataitems.Add(diid);
            }


            return defaultdataitems;

        }

        /// <summary>
        /// Same as GetAllDataItemsForVehicle, but only items whose ECU mapping has Default set to
        /// '1'.
        /// </summary>
        public override List<int> GetDefaultDataItemsForVehicle(int vehicleid, int AccessLevel)
        {
            //Query the Default Data Item Ids for the selected Vehicle ID
            /*****THIS FUNCTION DOES NOT RETURN MULTILINGUAL DATA ITEMS !!!!!*/
            List<int> defaultdataitems = new List<int>();

            string command = "SELECT DISTINCT ECUsMapToDataItems.DataItemsId FROM ECUsMapToDataItems JOIN VehiclesMapToECUs ON (VehiclesMapToECUs.ECUsId = ECUsMapToDataItems.ECUId) JOIN DataItems ON (ECUsMapToDataItems.DataItemsId = DataItems.Id) WHERE VehiclesMapToECUs.VehiclesId='" + vehicleid + "' AND ECUsMapToDataItems.[Default]='1' AND DataItems.AccessLevel <= " + AccessLevel + " AND DataItems.AccessLevel > 0";


            //return results
            var data = Query(command);

            foreach (object[] values in data)
            {
                //Convert to an int !
                int diid;
                int.TryParse(values[0].ToString(), out diid);
                defaultdataitems.Add(diid);
            }

            return defaultdataitems;
        }

        /// <summary>
        /// Fetches each id with its own GetDataItem query. The result has one entry per input id,
        /// in input order, and an entry is null where GetDataItem found nothing, so callers must
        /// check entries for null.
        /// </summary>
        public override List<object[]> GetDataItems(List<int> items)
        {
            List<object[]> result = new List<object[]>();
            foreach (int diid in items)
            {
                result.Add(GetDataItem(diid));
            }
            return result;
        }

        /// <summary>
        /// Converts a raw reading by linear interpolation between the nearest conversion rows above
        /// and at-or-below the reading. For example, rows (10, 100) and (20, 300) with rawdata 15
        /// give ratio (15-10)/(20-10) = 0.5 and value 100 + 200 * 0.5 = 200. When no row is found
        /// above rawdata, the loop never runs and 0 is returned.
        /// </summary>
        public override double GetDataItemTableLookupValue(string table_name, int rawdata)
        {
            //this method uses some simple interpolation to estimate and return a fault code table value
            double dataitemvalue = 0;

            // data is compared against rawdata as a quoted literal. Of the candidates above
            // rawdata, the one with the nearest data is taken.
            var upperdata = Query("SELECT data, value FROM data_item_conversion WHERE table_name='" + EscapeSql(table_name) + "' AND data>'" + rawdata + "' ORDER BY data ASC LIMIT 1");

            foreach (object[] upperrow in upperdata)
            {
                // double.Parse throws FormatException on non-numeric text and uses the thread's
                // current culture for the decimal separator.
                double upperd = double.Parse(upperrow[0].ToString());
                double upperv = double.Parse(upperrow[1].ToString());
                // If no row is at or below rawdata, these stay 0 and interpolation starts from the
                // point (0, 0). For example, rawdata 5 with only the row (10, 100) above gives 0 +
                // 100 * 0.5 = 50.
                double lowerd = 0;
                double lowerv = 0;

                // Of the candidates at or below rawdata, the one with the nearest data is taken.
                var lowerdata = Query("SELECT data, value FROM data_item_conversion WHERE table_name='" + EscapeSql(table_name) + "' AND data<='" + rawdata + "' ORDER BY data DESC LIMIT 1");

                foreach (object[] lowerrow in lowerdata)
                {
                    lowerd = double.Parse(lowerrow[0].ToString());
                    lowerv = double.Parse(lowerrow[1].ToString());
                }


                double ratio = (rawdata - lowerd) / (upperd - lowerd);
                dataitemvalue = lowerv + (upperv - lowerv) * ratio;


            }

            return dataitemvalue;
        }


        /// <summary>
        /// Returns the distinct model years of the brand's vehicles whose ReleaseLevel is at most
        /// vehiclereleaselevel, in descending column order.
        /// </summary>
        public override List<String> GetAllModelYears(int vehiclereleaselevel, string brand)
        {
            List<String> modelyearlist = new List<string>();

            var modelyeardata = Query("SELECT DISTINCT ModelYear FROM Vehicles WHERE ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY ModelYear DESC");

            //Extract the query strings
            foreach (object[] values in modelyeardata)
            {
                String stringdata = values[0].ToString();
                // Blank model years are skipped rather than listed.
                if (!stringdata.Equals(""))
                    modelyearlist.Add(stringdata);
            }

            return modelyearlist;
        }

        //Returns a list of the model years of the selected product line
        public override List<String> GetModelYears(string productline, int vehiclereleaselevel, string brand)
        {
            // Same as GetAllModelYears, with an extra exact match on the product line stored in
            // Vehicles.Line.
            List<String> modelyearlist = new List<string>();

            var modelyeardata = Query("SELECT DISTINCT ModelYear FROM Vehicles WHERE Line='" + EscapeSql(productline) + "' AND ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY ModelYear DESC");

            //Extract the query strings
            foreach (object[] values in modelyeardata)
            {
                String stringdata = values[0].ToString();
                if (!stringdata.Equals(""))
                    modelyearlist.Add(stringdata);
            }

            return modelyearlist;
        }

        /// <summary>
        /// Returns the distinct non-empty product lines (Vehicles.Line) of the brand in ascending
        /// order, limited to release levels up to vehiclereleaselevel. Any exception from Query is
        /// rethrown unchanged.
        /// </summary>
        public override List<String> GetAllProductLines(int vehiclereleaselevel, string brand)
        {
            /***** USE THE NEW VEHICLE.LINE COLUMN *****/
            List<String> productlinelist = new List<string>();

            List<object[]> productlinedata;
            try
            {
                productlinedata = Query("SELECT DISTINCT Line FROM Vehicles WHERE ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Line ASC");
            }
            catch (Exception)
            {
                throw;
            }

            //Extract the query strings
            foreach (object[] values in productlinedata)
            {
                String stringdata = values[0].ToString();
                if (!stringdata.Equals(""))
                {

                    productlinelist.Add(stringdata);
                }
            }

            return productlinelist;

        }

        /// <summary>
        /// Returns [description, id] pairs for the brand's vehicles within the release level,
        /// filtered by whichever of productline and modelyear is non-empty. An empty string means
        /// no filter on that field, so four query shapes cover the combinations; for example,
        /// productline "" with modelyear "2019" filters on the year only. Both arguments must be
        /// non-null, because Equals is called on them.
        /// </summary>
        public override List<object[]> GetModels(string productline, string modelyear, int vehiclereleaselevel, string brand)
        {
            /***** REPLACED TITLE WITH DESCRIPTION! *****/

            List<object[]> modellist = new List<object[]>();

            //Build SQL Conditions
            List<object[]> valuesdata;
            if (productline.Equals("") && !modelyear.Equals(""))
                valuesdata = Query("SELECT DISTINCT Description, Id FROM Vehicles WHERE ModelYear='" + EscapeSql(modelyear) + "' AND ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Description ASC");
            else if (!productline.Equals("") && modelyear.Equals(""))
                valuesdata = Query("SELECT DISTINCT Description, Id FROM Vehicles WHERE Line='" + EscapeSql(productline) + "' AND ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Description ASC");
            else if (productline.Equals("") && modelyear.Equals(""))
                valuesdata = Query("SELECT DISTINCT Description, Id FROM Vehicles WHERE ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Description ASC");
            else
                valuesdata = Query("SELECT DISTINCT Description, Id FROM Vehicles WHERE ModelYear='" + EscapeSql(modelyear) + "' AND Line='" + EscapeSql(productline) + "' AND ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Description ASC");



            //Add to the list
            foreach (object[] rows in valuesdata)
            {
                //Initialize:
                object[] values = new object[2];
                values[0] = rows[0].ToString();
                int i;
                // A non-numeric Id becomes 0 in the pair.
                int.TryParse(rows[1].ToString(), out i);
                values[1] = i;//result

                // Vehicles with an empty description are left out of the list.
                if (!values[0].Equals("")) modellist.Add(values);
            }

            return modellist;

        }


        /// <summary>
        /// Returns [name, description, test id, warning] for each output-state test reachable from
        /// the vehicle through its test groups. A test needs AccessLevel between 1 and accesslevel,
        /// and the vehicle-to-group mapping AccessLevel must also be at most accesslevel. Name,
        /// description and warning are each translated with GetDescriptionByTagName, which costs
        /// three extra queries per row. Rows come back in NameTag order, not translated-name order.
        /// </summary>
        public override List<object[]> GetTests(int vehicleid, int accesslevel)
        {
            /*****THIS FUNCTION ASSUMES THE CURRENT USER LANGUAGE AS SELECTED IN THE APPLICATION*/
            String lang = GetLanguageTableName();

            List<object[]> modellist = new List<object[]>();

            //Query for the Name and DescriptionT of the Tests
            List<object[]> valuesdata = Query("SELECT DISTINCT OutputStateTests.NameTag, OutputStateTests.DescriptionTag, OutputStateTests.Id, OutputStateTests.AccessLevel, OutputStateTests.WarningTag, VehiclesMapToOutputStateTestGroups.AccessLevel as vehicleaccesslevel FROM OutputStateTests INNER JOIN OutputStateTestGroupsMapToOutputStateTests ON (OutputStateTests.Id=OutputStateTestGroupsMapToOutputStateTests.OutputStateTestsId) INNER JOIN VehiclesMapToOutputStateTestGroups ON (OutputStateTestGroupsMapToOutputStateTests.OutputStateTestGroupsId=VehiclesMapToOutputStateTestGroups.OutputStateTestGroupsId) WHERE VehiclesMapToOutputStateTestGroups.VehiclesId='" + vehicleid + "' AND OutputStateTests.AccessLevel <= " + accesslevel + " AND OutputStateTests.AccessLevel > 0  AND VehiclesMapToOutputStateTestGroups.AccessLevel <= " + accesslevel + " ORDER BY OutputStateTests.NameTag");


            //Extract the query strings
            foreach (object[] rows in valuesdata)
            {
                //Initialize:
                object[] values = new object[4];
                // The row columns are NameTag, DescriptionTag, Id, AccessLevel, WarningTag and the
                // mapping's level. DISTINCT spans all six, so a test reached through groups with
                // different mapping levels yields one row per level.
                string name = rows[0].ToString();//name
                string description = rows[1].ToString();//description
                string warningtag = rows[4].ToString();//warningtag

                string namestring = GetDescriptionByTagName(name, name);
                string descriptionstring = GetDescriptionByTagName(description, description);
                string warningstring = GetDescriptionByTagName(warningtag, warningtag);

                values[0] = namestring;
                values[1] = descriptionstring;
                int i;
                int.TryParse(rows[2].ToString(), out i);
                values[2] = i;//oststestid

                values[3] = warningstring;//warning tag

                if (!values[0].Equals("")) modellist.Add(values);
            }

            return modellist;

        }


        /// <summary>
        /// Returns the enabled commands of one output-state test in ascending command Id order,
        /// each as [ECU id, translated command name, param1, param2, param3, param4, prior command
        /// id]. Any numeric field that is empty or non-numeric becomes 0, so a prior command id of
        /// 0 cannot be told apart from a missing one. The command's own Id, selected as column 7,
        /// sets the order but is not copied into the result.
        /// </summary>
        public override List<object[]> GetAllTestCommands(int outputstatetestid)
        {
            //Get the command's NameTag references
            /*****THIS FUNCTION ASSUMES THE CURRENT USER LANGUAGE AS SELECTED IN THE APPLICATION*/
            String lang = GetLanguageTableName();

            List<object[]> commandlist = new List<object[]>();

            //Query for the Name and Description of the Tests
            List<object[]> valuesdata = Query("SELECT ECUId, CommandNameTag, param1, param2, param3, param4, PriorCommandId, OutputStateCommands.Id FROM OutputStateCommands " +
                                                       " INNER JOIN OutputStateTestsMapToOutputStateCommands ON (OutputStateCommands.Id = OutputStateTestsMapToOutputStateCommands.OutputStateCommandsId) WHERE OutputStateTestsMapToOutputStateCommands.OutputStateTestsId='" + outputstatetestid + "' AND OutputStateCommands.Enable > 0" + " ORDER BY OutputStateCommands.Id ASC");


            //Extract the query strings
            foreach (object[] rows in valuesdata)
            {
                //Initialize:
                object[] values = new object[7];
                int ecuid;
                int.TryParse(rows[0].ToString(), out ecuid);
                string commandnametag = rows[1].ToString();
                string description = GetDescriptionByTagName(commandnametag, commandnametag);
                int param1;
                int.TryParse(rows[2].ToString(), out param1);
                int param2;
                int.TryParse(rows[3].ToString(), out param2);
                int param3;
                int.TryParse(rows[4].ToString(), out param3);
                int param4;
                int.TryParse(rows[5].ToString(), out param4);
                int priorcommandid;
                int.TryParse(rows[6].ToString(), out priorcommandid);

                values[0] = ecuid;//name
                values[1] = description;//description
                values[2] = param1;
                values[3] = param2;
                values[4] = param3;
                values[5] = param4;
                values[6] = priorcommandid;

                if (!values[0].Equals("")) commandlist.Add(values);
            }

            return commandlist;
        }

        /// <summary>
        /// Returns the four integer parameters of one OutputStateCommands row. When the id is
        /// unknown, the loop never runs and all four slots stay null rather than 0. A found row
        /// with non-numeric params gives 0 in those slots.
        /// </summary>
        public override object[] GetOutputStateTestParams(int cmdid)
        {

            object[] results = new object[4];
            string getparamscommand = "SELECT param1, param2, param3, param4 FROM OutputStateCommands " +
                                                       " WHERE OutputStateCommands.Id='" + cmdid + "' LIMIT 1";
            var paramdata = Query(getparamscommand);
            foreach (object[] paramrows in paramdata)
            {
                int p1;
                int p2;
                int p3;
                int p4;
                int.TryParse(paramrows[0].ToString(), out p1);
                int.TryParse(paramrows[1].ToString(), out p2);
                int.TryParse(paramrows[2].ToString(), out p3);
                int.TryParse(paramrows[3].ToString(), out p4);
                results[0] = p1;
                results[1] = p2;
                results[2] = p3;
                results[3] = p4;
            }
            return results;
        }

        /// <summary>
        /// Resolves a vehicle id from product line, model year and model description within the
        /// brand and release level, each matched on exact text. The id is returned only when
        /// exactly one row with a non-empty description matches, and 0 otherwise, including when
        /// the same description exists under two ids.
        /// </summary>
        public override int GetVehicleId(string productline, string modelyear, string model, int vehiclereleaselevel, string brand)
        {

            List<object[]> modellist = new List<object[]>();
            int result = 0;

            //Build SQL Conditions
            List<object[]> valuesdata = Query("SELECT DISTINCT Description, Id FROM Vehicles WHERE ModelYear='" + EscapeSql(modelyear) + "' AND Line='" + EscapeSql(productline) + "' AND Description='" + EscapeSql(model) + "' AND ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Description ASC");



            //Add to the list
            foreach (object[] rows in valuesdata)
            {
                //Initialize:
                object[] values = new object[2];
                values[0] = rows[0].ToString();

                int id;
                int.TryParse(rows[1].ToString(), out id);
                values[1] = id;//result

                if (!values[0].Equals("")) modellist.Add(values);
            }

            if (modellist.Count != 1)
                return 0;

            // values[1] already holds the parsed id. It is turned back into text and parsed again,
            // which yields the same number.
            var answer = modellist.ElementAt(0)[1].ToString();
            Int32.TryParse(answer, out result);


            return result;
        }

        /// <summary>
        /// Returns the id of the data item with the fixed NameTag in the query that is mapped to
        /// the ECU. Zero means no such item, or more than one such item mapped to the ECU.
        /// </summary>
        public override int GetServiceLampDataItemId(int ecuid)
        {
            List<object[]> modellist = new List<object[]>();
            int result = 0;

            //Build SQL Conditions
            List<object[]> valuesdata = Query("SELECT DataItems.Id FROM DataItems " +
                                                " INNER JOIN ECUsMapToDataItems ON (DataItems.Id = ECUsMapToDataItems.DataItemsId) WHERE ECUsMapToDataItems.ECUId='" + ecuid + "' AND DataItems.NameTag='LV_MAINT_REQ'");



            //Add to the list
            foreach (object[] rows in valuesdata)
            {
                //Initialize:
                object[] values = new object[1];

                int id;
                int.TryParse(rows[0].ToString(), out id);
                values[0] = id;//result

                if (!values[0].Equals("")) modellist.Add(values);
            }

            if (modellist.Count != 1)
                return 0;

            var answer = modellist.ElementAt(0)[0].ToString();
            Int32.TryParse(answer, out result);


            return result;

        }


        /// <summary>
        /// Returns ECU rows as Id, Protocol, SourceAddress, DestinationAddress, ECUTypeTag,
        /// ECUApplicationId and UniqueIdItem, sorted by application id, then type tag. A vehicleid
        /// of -1 lists every ECU in the database, and any other id lists the ECUs mapped to that
        /// vehicle. Null, not an empty list, is returned when nothing matches, so callers must
        /// check for null before iterating.
        /// </summary>
        public override List<object[]> GetECUsFromVehicleId(int vehicleid)
        {
            List<object[]> values = new List<object[]>();
            string command = null;

            if (vehicleid == -1)
            {
                command = "SELECT ECUs.Id, ECUs.Protocol, ECUs.SourceAddress, ECUs.DestinationAddress, ECUs.ECUTypeTag, ECUs.ECUApplicationId, ECUs.UniqueIdItem FROM ECUs ORDER BY ECUs.ECUApplicationId, ECUs.ECUTypeTag ASC";

            }
            else
            {
                command = "SELECT ECUs.Id, ECUs.Protocol, ECUs.SourceAddress, ECUs.DestinationAddress, ECUs.ECUTypeTag, ECUs.ECUApplicationId, ECUs.UniqueIdItem FROM ECUs " +
                             "INNER JOIN VehiclesMapToECUs ON (ECUs.Id = VehiclesMapToECUs.ECUsId) WHERE VehiclesMapToECUs.VehiclesId='" + vehicleid + "' ORDER BY ECUs.ECUApplicationId, ECUs.ECUTypeTag ASC";
            }
            var data = Query(command);
            if (data.Count < 1)
                return null;
            else
                return data;
        }

        /// <summary>
        /// Returns one ECU row in the same seven-column layout as GetECUsFromVehicleId, or null
        /// unless exactly one ECU has the id.
        /// </summary>
        public override object[] GetECUFromId(int id)
        {
            string command = null;

            command = "SELECT ECUs.Id, ECUs.Protocol, ECUs.SourceAddress, ECUs.DestinationAddress, ECUs.ECUTypeTag, ECUs.ECUApplicationId, ECUs.UniqueIdItem FROM ECUs " +
                         "WHERE ECUs.Id='" + id + "'";

            var data = Query(command);
            if (data.Count != 1)
                return null;
            else
                return data[0];
        }


        /// <summary>
        /// Returns the vehicle's Description, or null when the id is unknown or its ReleaseLevel is
        /// above vehiclereleaselevel. For example, a vehicle at release level 3 is hidden from a
        /// caller passing 2.
        /// </summary>
        public override string GetModelFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {

            /***** USE THE NEW VEHICLE.DESCRIPTION COLUMN *****/
            string result = null;
            var modeldata = Query("SELECT Description FROM Vehicles WHERE Id='" + vehicleid + "' AND ReleaseLevel<=" + vehiclereleaselevel);

            if (modeldata.Count > 0)
            {
                result = modeldata[0][0].ToString();
            }

            return result;
        }

        /// <summary>
        /// Returns the ModelNumber of the first MfgNumMapToVehicles row for the manufacturing
        /// number, or null if there is none. The query has no ORDER BY, so with duplicates this
        /// code does not fix which row comes first.
        /// </summary>
        public override string GetModelNumberFromMfgNum(string mfgnum)
        {
            string returnvalue = null;

            var returnvaluedata = Query("SELECT ModelNumber FROM MfgNumMapToVehicles WHERE MfgNum='" + EscapeSql(mfgnum) + "'");

            //only return the first matching data
            if (returnvaluedata.Count > 0)
            {
                returnvalue = returnvaluedata[0][0].ToString();
            }

            return returnvalue;
        }

        /// <summary>
        /// Reports the tag chosen by GetLanguageTableName, including that method's change to the
        /// thread's UI culture when UICulture is set.
        /// </summary>
        public override string GetLanguage()
        {
            return GetLanguageTableName();
        }

        /// <summary>
        /// Returns the vehicle's url column under the same release-level rule as
        /// GetModelFromVehicleId, or null when the vehicle is hidden or unknown.
        /// </summary>
        public override string GetURLFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            /***** USE THE NEW VEHICLE.URL COLUMN *****/
            string result = null;
            var udata = Query("SELECT url FROM Vehicles WHERE Id='" + vehicleid + "' AND ReleaseLevel<=" + vehiclereleaselevel);

            if (udata.Count > 0)
            {
                result = udata[0][0].ToString();
            }

            return result;
        }

        /// <summary>
        /// Returns ModelYear under the same release-level rule, or null when the vehicle is hidden
        /// or unknown.
        /// </summary>
        public override string GetModelYearFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string result = null;
            var moddata = Query("SELECT ModelYear FROM Vehicles WHERE Id='" + vehicleid + "' AND ReleaseLevel<=" + vehiclereleaselevel);

            if (moddata.Count > 0)
            {
                result = moddata[0][0].ToString();
            }

            return result;
        }
        /// <summary>
        /// Returns the Line column under the same release-level rule, or null when the vehicle is
        /// hidden or unknown.
        /// </summary>
        public override string GetProductLineFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {

            /***** DEPRECATED IN FAVOR OF THE NEW VEHICLE.LINE COLUMN *****/
            string result = null;
            var linedata = Query("SELECT Line FROM Vehicles WHERE Id='" + vehicleid + "' AND ReleaseLevel<=" + vehiclereleaselevel);

            if (linedata.Count > 0)
            {
                result = linedata[0][0].ToString();
            }

            return result;
        }





        /// <summary>
        /// Returns true when at least one manufacturing-number mapping has this exact model number
        /// text.
        /// </summary>
        public override bool IsAValidModelNumber(string model)
        {
            bool result = false;
            var moddata = Query("SELECT ModelNumber FROM MfgNumMapToVehicles WHERE ModelNumber='" + EscapeSql(model) + "'");

            if (moddata.Count > 0)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Returns true when the checksum text appears in EPSCurrentCalibrations, and false
        /// otherwise.
        /// </summary>
        public override bool IsACurrentEPSCalibration(string calchecksum)
        {
            bool result = false;
            var moddata = Query("SELECT CalChecksum FROM EPSCurrentCalibrations WHERE CalChecksum='" + EscapeSql(calchecksum) + "'");

            if (moddata.Count > 0)
            {
                result = true;
            }

            return result;
        }



        /// <summary>
        /// Returns the VehiclesId of the first row for the manufacturing number. With no row,
        /// returnvalue stays null, TryParse of null fails, and the result is 0.
        /// </summary>
        public override int GetVehicleIdFromMfgNum(string mfgnum)
        {
            string returnvalue = null;
            int result = 0;

            var result1 = Query("SELECT VehiclesId FROM MfgNumMapToVehicles WHERE MfgNum='" + EscapeSql(mfgnum) + "'");

            //only return the first matching data
            if (result1.Count > 0)
            {
                returnvalue = result1[0][0].ToString();
            }

            Int32.TryParse(returnvalue, out result);
            return result;
        }



        /// <summary>
        /// Returns the vehicle_id rows whose model_number begins with m. Only quotes are escaped,
        /// so % or _ inside m still act as LIKE wildcards, and SQLite's LIKE ignores case for ASCII
        /// letters by default. An empty m matches every row.
        /// </summary>
        public override List<object[]> GetVehicleIdsFromModelNumberStartsWith(string m)
        {
            var result1 = Query("SELECT vehicle_id FROM mfgnum_vehicles WHERE model_number LIKE '" + EscapeSql(m) + "%'");
            return result1;
        }



        /// <summary>
        /// Returns the vehicle's ImageFile entry under the release-level rule, or null when the
        /// vehicle is hidden or unknown.
        /// </summary>
        public override string GetImagePathFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {

            /***** USE THE NEW VEHICLE.IMAGE COLUMN *****/
            string returnvalue = null;

            var returnvaluedata = Query("SELECT ImageFile FROM Vehicles WHERE Id='" + vehicleid + "' AND ReleaseLevel<=" + vehiclereleaselevel);

            if (returnvaluedata.Count > 0)
            {
                returnvalue = returnvaluedata[0][0].ToString();
            }

            return returnvalue;
        }

        /// <summary>
        /// Returns every UnitScale row, with all columns in table order.
        /// </summary>
        public override List<object[]> GetAllScaleConversions()
        {
            var scaleconversions = Query("select * from UnitScale");
            return scaleconversions;
        }

        /// <summary>
        /// Returns every UnitConversion row, with all columns in table order.
        /// </summary>
        public override List<object[]> GetAllUnitConversions()
        {
            var unitconversions = Query("select * from UnitConversion");

            return unitconversions;
        }

        /// <summary>
        /// Returns [Id, MetricUnits, EnglishUnits] rows for the data item; one item can have
        /// several rows.
        /// </summary>
        public override List<object[]> DataItemsMapToUnits(int dataitemid)
        {
            var data = Query("SELECT Id, MetricUnits, EnglishUnits FROM DataItemsMapToUnits WHERE DataItemsId='" + dataitemid + "'");
            return data;
        }

        /// <summary>
        /// Converts a value using the ConvertUnits row whose FromUnits and ToUnits match the
        /// arguments, ignoring case, as value * Multiplier + Offset. For example, Multiplier 1.8
        /// and Offset 32 turn 100 into 212. With no matching row the result is 0, which cannot be
        /// told apart from a real zero, and a non-numeric Multiplier or Offset is taken as 0. Null
        /// unit strings throw NullReferenceException at ToLower.
        /// </summary>
        public override decimal UnitConvert(decimal preconvertvalue, string fromUnits, string toUnits)
        {
            //Execute a SELECT command query
            decimal result;
            result = 0.0M;

            //Convert the "from" string to lowercase
            string lowerfrom = fromUnits.ToLower();
            string lowerto = toUnits.ToLower();

            var data = Query("SELECT Multiplier, Offset FROM ConvertUnits WHERE lower(FromUnits)='" + EscapeSql(lowerfrom) + "' AND lower(ToUnits)='" + EscapeSql(lowerto) + "'");
            //Are there any results?
            if (data.Count > 0)
            {
                decimal m;
                m = 0;
                // decimal.TryParse reads the text with the current culture's number format and
                // sets m to 0 on failure.
                decimal.TryParse(data[0][0].ToString(), out m);
                decimal o;
                o = 0;
                decimal.TryParse(data[0][1].ToString(), out o);
                result = (preconvertvalue * m) + o;
            }

            return result;
        }


        /// <summary>
        /// Returns the ECU's id items limited to the VIN and VehicleModel field tags, with names
        /// taken from the en-US table whatever the current language. An accesslevel of 0 or below
        /// skips the access filter; a positive value keeps items with AccessLevel up to it.
        /// Columns: translated name, FieldIndex, DataLength, DisplayAsFunction, FieldNameTag,
        /// Start, SecurityAccessLevel and DisplayAsVersion.
        /// </summary>
        public override List<Object[]> GetVINAndModelNumberECUIDItems(int ecuid, int accesslevel)
        {
            string lang = "en-US";
            string command = "SELECT '" + lang + "'.Description, ECUIDItems.FieldIndex, ECUIDItems.DataLength, ECUIDItems.DisplayAsFunction, ECUIDItems.FieldNameTag, ECUIDItems.Start, ECUIDItems.SecurityAccessLevel, ECUIDItems.DisplayAsVersion FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) INNER JOIN ECUs ON (ECUs.Id = ECUsMapToECUIDItems.ECUId) LEFT JOIN '" + lang + "' ON (ECUIDItems.FieldNameTag = '" + lang + "'.Tag) WHERE ECUsMapToECUIDItems.ECUId = '" + ecuid.ToString() + "' AND (FieldNameTag='VIN' OR FieldNameTag='VehicleModel')";


            if (accesslevel > 0)
                command = command + " AND ECUIDItems.AccessLevel<=" + accesslevel.ToString();

            var data = Query(command);
            return data;
        }

        /// <summary>
        /// Returns the ids of the ECU's id items, ordered by DisplayOrder.
        /// </summary>
        public override List<Object[]> GetAllECUID_Ids(int ecuid)
        {
            string lang = GetLanguageTableName();
            string command = "SELECT ECUIDItems.Id FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) WHERE ECUsMapToECUIDItems.ECUId = '" + ecuid.ToString() + "' ORDER BY ECUIDItems.DisplayOrder ASC";

            var data = Query(command);
            return data;
        }
        /// <summary>
        /// Returns all of the ECU's id items in the same eight-column layout as
        /// GetVINAndModelNumberECUIDItems, but translated into the current language and sorted by
        /// FieldNameTag. The access filter is added only for a positive accesslevel, and it is
        /// appended before ORDER BY so the clauses stay in valid order.
        /// </summary>
        public override List<Object[]> GetAllECUIDItems(int ecuid, int accesslevel)
        {
            string lang = GetLanguageTableName();
            string command = "SELECT '" + lang + "'.Description, ECUIDItems.FieldIndex, ECUIDItems.DataLength, ECUIDItems.DisplayAsFunction, ECUIDItems.FieldNameTag, ECUIDItems.Start, ECUIDItems.SecurityAccessLevel, ECUIDItems.DisplayAsVersion FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) INNER JOIN ECUs ON (ECUs.Id = ECUsMapToECUIDItems.ECUId) LEFT JOIN '" + lang + "' ON (ECUIDItems.FieldNameTag = '" + lang + "'.Tag) WHERE ECUsMapToECUIDItems.ECUId = '" + ecuid.ToString() + "'";


            if (accesslevel > 0)
                command = command + " AND ECUIDItems.AccessLevel<=" + accesslevel.ToString();

            command = command + " ORDER BY ECUIDItems.FieldNameTag";

            var data = Query(command);
            return data;
        }


        /// <summary>
        /// Builds a value-to-text map of the enumeration attached to a data item, with text from
        /// the current language table. A repeated Enum.Value for the same item makes Dictionary.Add
        /// throw ArgumentException, so each value must appear once per item.
        /// </summary>
        public override Dictionary<int, string> GetAllEnums(int dataitemid)
        {
            Dictionary<int, string> rdata = new Dictionary<int, string>();

            string lang = GetLanguageTableName();
            string command = "SELECT Enum.Value, '" + lang + "'.Description FROM Enum " + "INNER JOIN DataItemsMapToEnum ON DataItemsMapToEnum.EnumId=Enum.Id " + "LEFT JOIN '" + lang + "' ON Enum.Tag='" + lang + "'.Tag " + "WHERE DataItemsMapToEnum.DataItemsId='" + dataitemid.ToString() + "'";

            List<object[]> data = Query(command);

            foreach (object[] results in data)
            {
                object[] rvals = new object[2];

                int val;
                string name;

                try
                {
                    // A non-numeric value parses to 0 without throwing; the catch only applies if
                    // reading a column throws.
                    int.TryParse(results[0].ToString(), out val);
                    name = results[1].ToString();
                }
                catch
                {
                    val = 0;
                    name = "";
                }


                rdata.Add(val, name);
            }

            return rdata;
        }


        /// <summary>
        /// Freeze-frame counterpart of GetAllEnums, using FreezeFrameDataItemsMapToEnum; the same
        /// one-row-per-value rule applies.
        /// </summary>
        public override Dictionary<int, string> GetAllFreezeFrameEnums(int dataitemid)
        {
            Dictionary<int, string> rdata = new Dictionary<int, string>();


            string lang = GetLanguageTableName();
            string command = "SELECT Enum.Value, '" + lang + "'.Description FROM Enum " + "INNER JOIN FreezeFrameDataItemsMapToEnum ON FreezeFrameDataItemsMapToEnum.EnumId=Enum.Id " + "LEFT JOIN '" + lang + "' ON Enum.Tag='" + lang + "'.Tag " + "WHERE FreezeFrameDataItemsMapToEnum.DataItemsId='" + dataitemid.ToString() + "'";

            List<object[]> data = Query(command);

            foreach (object[] results in data)
            {
                object[] rvals = new object[2];

                int val;
                string name;

                try
                {
                    int.TryParse(results[0].ToString(), out val);
                    name = results[1].ToString();
                }
                catch
                {
                    val = 0;
                    name = "";
                }

                rdata.Add(val, name);
            }

            return rdata;
        }




        /// <summary>
        /// Returns every TroubleCodes row with all columns.
        /// </summary>
        public override List<object[]> GetAllTroubleCodes()
        {
            var data = Query("select * from TroubleCodes");
            return data;
        }

        /// <summary>
        /// Returns all columns of every vehicle whose ReleaseLevel is at most vehiclereleaselevel,
        /// with no ORDER BY.
        /// </summary>
        public override List<object[]> GetAllVehicles(int vehiclereleaselevel)
        {

            var data = Query("select * from Vehicles where ReleaseLevel<=" + vehiclereleaselevel);
            return data;
        }

        /// <summary>
        /// Returns the same rows as GetAllVehicles, ordered by the sort column ascending.
        /// </summary>
        public override List<object[]> GetAllVehiclesSorted(int vehiclereleaselevel)
        {
            var data = Query("select * from Vehicles where ReleaseLevel<=" + vehiclereleaselevel + " order by sort asc");
            return data;
        }

        /// <summary>
        /// Chooses the language tag that names the translation table, starting from the thread's UI
        /// culture. When UICulture is set, it first replaces the current thread's UI culture with
        /// that value. Only en-US, fr-CA, ru-RU and es-MX are accepted, compared without case, and
        /// any other tag falls back to en-US. For example, UICulture de-DE sets the thread culture
        /// to de-DE but returns en-US.
        /// </summary>
        public override string GetLanguageTableName()
        {
            //Get System Language - default

            String current_culture_tag = CultureInfo.CurrentUICulture.IetfLanguageTag.ToString();

            if (!String.IsNullOrEmpty(UICulture))
            {
                // new CultureInfo throws CultureNotFoundException for an unknown name. Setting the
                // thread's UI culture here also affects later ResourceManager lookups on this
                // thread, such as the one in GetTroubleCodeDetailDescription.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(UICulture);
                current_culture_tag = CultureInfo.CurrentUICulture.IetfLanguageTag.ToString();
            }



            // The comparison uses the lower-cased tag, but the returned tag keeps the culture's
            // own casing, such as fr-CA.
            if ((!current_culture_tag.ToLower().Equals("en-us"))
                && (!current_culture_tag.ToLower().Equals("fr-ca"))
                && (!current_culture_tag.ToLower().Equals("ru-ru"))
                && (!current_culture_tag.ToLower().Equals("es-mx")))
                current_culture_tag = "en-US";                         //reset to default

            return current_culture_tag;

        }



        /// <summary>
        /// Reads the ECU's CANId column as hexadecimal text; for example, 1A gives 26. Unparsable
        /// text is logged as an error and a missing ECU as a warning, and both return 0, so 0 means
        /// no usable identifier.
        /// </summary>
        public override int GetCanId(int ecuid)
        {
            List<object[]> row = Query("select CANId from ECUs where Id = " + ecuid.ToString());

            int result = 0;
            if (row.Count > 0)
            {
                try
                {
                    result = Convert.ToInt32(row[0][0].ToString(), 16);
                }
                catch (Exception e)
                {
                    Logger.ErrorException("The CAN identifier for ECU \"" + ecuid.ToString() + "\" was not formatted correctly.", e);
                }
            }
            else
                Logger.Warn("The CAN identifier could not be obtained for the ECU with id = " + ecuid.ToString());

            return result;
        }

        /// <summary>
        /// Returns the vehicle's PrimaryEcu as an int. A missing vehicle, or a value
        /// Convert.ToInt32 rejects, is logged and gives 0.
        /// </summary>
        public override int GetPrimaryEcuId(int vehicleId)
        {
            List<object[]> row = Query("select PrimaryEcu from Vehicles where Id = " + vehicleId.ToString());

            int result = 0;
            if (row.Count > 0)
            {
                try
                {
                    // Convert.ToInt32 converts the column object directly rather than parsing
                    // text. A null object gives 0, and DBNull throws InvalidCastException, which
                    // the catch handles.
                    result = Convert.ToInt32(row[0][0]);
                }
                catch (Exception e)
                {
                    Logger.ErrorException("The CAN identifier for ECU \"" + vehicleId.ToString() + "\" was not formatted correctly.", e);
                }
            }
            else
                Logger.Warn("The CAN identifier could not be obtained for the ECU with id = " + vehicleId.ToString());

            return result;
        }

        /// <summary>
        /// Returns the vehicle's enhanced_access value. A missing vehicle or an unconvertible value
        /// is logged and gives 0.
        /// </summary>
        public override int GetEnhancedAccessForVehicleId(int vehicleId)
        {
            List<object[]> row = Query("select enhanced_access from Vehicles where Id = " + vehicleId.ToString());

            int result = 0;
            if (row.Count > 0)
            {
                try
                {
                    result = Convert.ToInt32(row[0][0]);
                }
                catch (Exception e)
                {
                    Logger.ErrorException("The enhanced_access field for \"" + vehicleId.ToString() + "\" was not formatted correctly.", e);
                }
            }
            else
                Logger.Warn("No enhanced_access field for vehicle id = " + vehicleId.ToString());

            return result;
        }

        /// <summary>
        /// Only items mapped to the given ECU are considered. The first ECUIDItems row with the
        /// tag is used. Returns an empty string when there is none.
        /// </summary>
        public override String GetEcuIdFieldIndex(int ecu, String fieldnametag)
        {
            // The ECU id is passed to Query alongside the ? placeholder, while the tag is quoted
            // into the SQL text.
            string command = "SELECT ECUIDItems.FieldIndex FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) where ECUsMapToECUIDItems.ECUId = ? AND ECUIDItems.FieldNameTag = '" + EscapeSql(fieldnametag) + "'";
            var data = Query(command, ecu);
            if (data.Count > 0)
            {
                return data[0][0].ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the DataLength of the ECU's id item with this tag, parsed as base 10 from the
        /// first matching row. Returns 0 when there is no such item or the text is not a decimal
        /// integer.
        /// </summary>
        public override int GetEcuIdDataLength(int ecu, String fieldnametag)
        {
            string command = "SELECT ECUIDItems.DataLength FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) where ECUsMapToECUIDItems.ECUId = ? AND ECUIDItems.FieldNameTag = '" + EscapeSql(fieldnametag) + "'";
            var data = Query(command, ecu);

            if (data.Count > 0)
            {
                int returnval = 0;
                try
                {
                    // Convert.ToInt32 with base 10 throws on text such as 8.0, and the catch turns
                    // any such failure into 0.
                    returnval = Convert.ToInt32(data[0][0].ToString(), 10);
                    return returnval;
                }
                catch
                {
                    return 0;
                }

            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Matches on the ECU and tag, like GetEcuIdFieldIndex. Returns an empty string when
        /// nothing matches.
        /// </summary>
        public override string GetEcuIdDisplayAsFunction(int ecu, String fieldnametag)
        {
            string command = "SELECT ECUIDItems.DisplayAsFunction FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) where ECUsMapToECUIDItems.ECUId = ? AND ECUIDItems.FieldNameTag = '" + EscapeSql(fieldnametag) + "'";
            var data = Query(command, ecu);

            if (data.Count > 0)
            {
                return data[0][0].ToString();
            }
            else
            {
                return "";
            }
        }


        /// <summary>
        /// Returns one ECUIDItems row by its own Id, with columns Id, FieldIndex, DataLength,
        /// DisplayAsFunction, FieldNameTag, Start, SecurityAccessLevel and DisplayAsVersion. The id
        /// must exist, because with no row data[0] throws ArgumentOutOfRangeException.
        /// </summary>
        public override object[] GetEcuIdRow(int id)
        {
            string lang = GetLanguageTableName();
            string command = "SELECT ECUIDItems.Id, ECUIDItems.FieldIndex, ECUIDItems.DataLength, ECUIDItems.DisplayAsFunction, ECUIDItems.FieldNameTag, ECUIDItems.Start, ECUIDItems.SecurityAccessLevel, ECUIDItems.DisplayAsVersion FROM ECUIDItems where ECUIDItems.Id = " + id.ToString();
            var data = Query(command);

            return data[0];
        }




        /// <summary>
        /// Returns every column of the ECU row. The id must exist, because data[0] throws
        /// ArgumentOutOfRangeException when the query finds nothing.
        /// </summary>
        public override object[] GetEcuInfo(int id)
        {
            string command = "select * from ECUs where Id=" + id;
            var data = Query(command);

            return data[0];

        }


        /// <summary>
        /// Lists the vehicle group ids the vehicle is mapped to, each once, in ascending order. A
        /// non-numeric id becomes 0.
        /// </summary>
        public override List<int> VehicleShouldBeInGroups(int vehicleId)
        {
            List<int> result = new List<int>();

            string command = "SELECT DISTINCT VehicleGroupsId FROM VehiclesMapToVehicleGroups WHERE VehiclesId=" + vehicleId + " ORDER BY VehicleGroupsId ASC";

            var data = Query(command);
            foreach (object[] values in data)
            {
                //Convert to an int !
                int vgid;
                int.TryParse(values[0].ToString(), out vgid);
                result.Add(vgid);
            }

            return result;
        }

        /// <summary>
        /// Lists the vehicle group ids whose validation rule matches one ECU id field value read
        /// from the given ECU. Both the field tag and the value are matched on exact text, and each
        /// group appears once, in ascending order.
        /// </summary>
        public override List<int> VehicleIsInGroups(int ecuid, string fieldname, string fieldvalue)
        {
            List<int> result = new List<int>();

            string command = "SELECT DISTINCT VehicleGroupsId FROM VehicleValidation WHERE ECUsId=" + ecuid + " AND ECUIDFieldNameTag='" + EscapeSql(fieldname) + "' AND ECUIDFieldValue='" + EscapeSql(fieldvalue) + "'  ORDER BY VehicleGroupsId ASC";


            var data = Query(command);
            foreach (object[] values in data)
            {
                //Convert to an int !
                int vgid;
                int.TryParse(values[0].ToString(), out vgid);
                result.Add(vgid);
            }

            return result;
        }

        /// <summary>
        /// Returns true when any mapping row links the vehicle to the named procedure, whatever its
        /// Supported value; VehicleSupportsProcedure is the method that checks that value.
        /// </summary>
        public override bool VehicleHasProcedureMapping(int vehicleId, string procedure)
        {
            List<int> result = new List<int>();

            string command = "SELECT Supported FROM VehiclesMapToProcedures JOIN Procedures ON VehiclesMapToProcedures.ProceduresId = Procedures.Id WHERE VehiclesMapToProcedures.VehiclesId=" + vehicleId + " AND Procedures.Procedure='" + EscapeSql(procedure) + "'";

            var data = Query(command);
            if (data.Count > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns true only when a mapping exists and the first row's Supported value parses to a
        /// non-zero integer. For example, Supported 0 gives false here while
        /// VehicleHasProcedureMapping gives true. Non-numeric text also gives false.
        /// </summary>
        public override bool VehicleSupportsProcedure(int vehicleId, string procedure)
        {
            List<int> result = new List<int>();

            string command = "SELECT Supported FROM VehiclesMapToProcedures JOIN Procedures ON VehiclesMapToProcedures.ProceduresId = Procedures.Id WHERE VehiclesMapToProcedures.VehiclesId=" + vehicleId + " AND Procedures.Procedure='" + EscapeSql(procedure) + "'";

            var data = Query(command);
            if (data.Count > 0)
            {
                var str = data[0][0].ToString();
                int val;
                Int32.TryParse(str, out val);
                if (val != 0)
                    return true;
                else
                    return false;
            }
            else
                return false;



        }

        /// <summary>
        /// Returns the Active injector groups linked to the vehicle, 13 columns each: group_number,
        /// part_number, programming_method, status, current_service_part_number, then value_1_min
        /// through value_4_max as min/max pairs. A group stored with several part_number rows
        /// yields one row per part.
        /// </summary>
        public override List<object[]> InjectorGroupForVehicleId(int vehicleId)
        {
            List<int> result = new List<int>();

            string command = "SELECT group_number, part_number, programming_method, status, current_service_part_number, value_1_min, value_1_max, value_2_min, value_2_max, value_3_min, value_3_max, value_4_min, value_4_max FROM injector_groups JOIN vehicle_injector_group ON vehicle_injector_group.injector_group_number = injector_groups.group_number WHERE vehicle_injector_group.vehicle_id=" + vehicleId + " AND injector_groups.status='Active'";

            var data = Query(command);

            return data;
        }


        /// <summary>
        /// Returns true when injector_groups has a row pairing this part number with this group
        /// number. Status is not checked, so parts of inactive groups also count.
        /// </summary>
        public override bool InjectorPartNumberIsInGroup(string injectorpartnumber, string injectorgroupnumber)
        {
            List<int> result = new List<int>();

            string command = "SELECT group_number FROM injector_groups WHERE part_number='" + EscapeSql(injectorpartnumber) + "' AND group_number='" + EscapeSql(injectorgroupnumber) + "'";

            var data = Query(command);

            if (data.Count > 0)
            {
                return true;
            }
            else
                return false;
        }


        /// <summary>
        /// Returns manual URLs of the given document type for the vehicle. English or
        /// language-neutral documents, ordered by document_index, fill slots 0 and 1; when the
        /// current language is fr-CA or ru-RU, localized documents then replace or extend those
        /// slots. Language codes in the documents table use underscores (en_us, fr_ca, ru_ru),
        /// unlike the hyphenated culture tags.
        /// </summary>
        public override string[] GetManualsForVehicle(int vehicleid, string document_type)
        {
            //Get list of English language manuals for the provded vehicle ID
            List<String> result = new List<string>();
            string command = "SELECT language, url, document_index, document_type FROM documents JOIN vehicle_documents ON (vehicle_documents.document_id=documents.id) where vehicle_documents.vehicle_id = '" + vehicleid + "' AND documents.document_type='" + EscapeSql(document_type) + "' AND (language='en_us' OR language='any') ORDER BY document_index";


            var data = Query(command);

            // Only the first two English or neutral rows are kept; any further rows are ignored.
            if (data.Count > 0)
            {
                result.Add(data[0][1].ToString());
            }

            if (data.Count > 1)
            {
                result.Add(data[1][1].ToString());
            }



            //If the current language is french, see if additional french manuals are available

            if (GetLanguageTableName().ToLower().Equals("fr-ca"))
            {
                string commandf = "SELECT language, url, document_index, document_type FROM documents JOIN vehicle_documents ON (vehicle_documents.document_id=documents.id) where vehicle_documents.vehicle_id = '" + vehicleid + "' AND documents.document_type='" + EscapeSql(document_type) + "' AND language='fr_ca' ORDER BY document_index";

                var dataf = Query(commandf);

                // Worked case: English rows E1 (index 1) and E2 (index 2) with French rows F1
                // (index 1) and F2 (index 2) give [F1, F2]. With no English rows, F1 is appended
                // and becomes slot 0.
                if (dataf.Count > 0)
                {
                    // A localized document with document_index 1 replaces slot 0 (appended when no
                    // English document exists). Any other index goes to slot 1.
                    if (result.Count > 0 && dataf[0][2].ToString().Equals("1"))
                        result[0] = dataf[0][1].ToString();
                    else
                    {
                        // With only one English document, slot 1 does not exist yet, so the
                        // localized URL is appended rather than written to index 1.
                        if (data.Count > 1)
                            result[1] = dataf[0][1].ToString();
                        else
                            result.Add(dataf[0][1].ToString());
                    }
                }

                // The second localized row overwrites slot 1 when two English documents exist, and
                // is appended otherwise. For example, one English document plus localized rows
                // with indexes 2 and 3 gives three entries.
                if (dataf.Count > 1)
                {
                    if (data.Count > 1)
                        result[1] = dataf[1][1].ToString();
                    else
                        result.Add(dataf[1][1].ToString());
                }

            }

            //If the current language is russian, see if additional russian language manuals are available
            if (GetLanguageTableName().ToLower().Equals("ru-ru"))
            {
                // The Russian branch applies the same slot rules as the French one, using ru_ru
                // documents.
                string commandrus = "SELECT language, url, document_index, document_type FROM documents JOIN vehicle_documents ON (vehicle_documents.document_id=documents.id) where vehicle_documents.vehicle_id = '" + vehicleid + "' AND documents.document_type='" + EscapeSql(document_type) + "' AND language='ru_ru' ORDER BY document_index";

                var datarus = Query(commandrus);

                if (datarus.Count > 0)
                {
                    if (result.Count > 0 && datarus[0][2].ToString().Equals("1"))
                        result[0] = datarus[0][1].ToString();
                    else
                    {
                        if (data.Count > 1)
                            result[1] = datarus[0][1].ToString();
                        else
                            result.Add(datarus[0][1].ToString());
                    }
                }

                if (datarus.Count > 1)
                {
                    if (data.Count > 1)
                        result[1] = datarus[1][1].ToString();
                    else
                        result.Add(datarus[1][1].ToString());
                }

            }


            return result.ToArray();
        }

        /// <summary>
        /// Returns all enabled data items at one Address, or null when there are none. Rows have 21
        /// columns: the GetDataItem layout without the final Signed column, so Broadcast is last,
        /// at index 20. Unlike GetDataItem, the result is a list, since many items can share an
        /// address.
        /// </summary>
        public override List<object[]> GetDataItems(int address)
        {
            /*****THIS FUNCTION ASSUMES THE CURRENT USER LANGUAGE AS SELECTED IN THE APPLICATION****/
            //Query for the specified data item
            string lang = GetLanguageTableName();
            string command = "SELECT '" + lang + "'.Description, DataItems.Id, DataItems.NameTag, DataItems.DescriptionTag, DataItems.Address, DataItems.ByteOffset, DataItems.Size, DataItems.Multiplier, DataItems.Offset, DataItems.DefaultUnit, DataItems.DefaultFormatString, DataItems.DisplayAsFunction, DataItems.AccessLevel, DataItems.Interval, DataItems.MaxValue, DataItems.MinValue, DataItems.CheckBounds, DataItems.BigEndian,  DataItems.BitOffset, DataItems.BitSize, DataItems.Broadcast FROM DataItems LEFT JOIN '" + lang + "' ON (DataItems.NameTag = '" + lang + "'.Tag) WHERE DataItems.Address = '" + address.ToString() + "' AND DataItems.AccessLevel > 0";

            var data = Query(command);

            //returns null if no data was located
            if (data.Count > 0)
                return data;
            else
                return null;

        }



        /// <summary>
        /// Maps a data item id to its legacy RequestID, using the first row returned. Returns 0
        /// when the item is unmapped or the value is not numeric.
        /// </summary>
        public override int RequestIDForDataItemsId(int from)
        {
            string command = "SELECT RequestID FROM legacy_requests WHERE data_item_id = '" + from.ToString() + "'";

            var data = Query(command);

            if (data.Count > 0)
            {
                var rid = data[0][0].ToString();
                int result;
                Int32.TryParse(rid, out result);
                return result;
            }
            else
                return 0;
        }

        /// <summary>
        /// Inverse of RequestIDForDataItemsId: maps a RequestID to a data item id, returning 0 when
        /// it is unmapped or not numeric.
        /// </summary>
        public override int DataItemsIdForRequestID(int from)
        {
            string command = "SELECT data_item_id FROM legacy_requests WHERE RequestID = '" + from.ToString() + "'";

            var data = Query(command);

            if (data.Count > 0)
            {
                var did = data[0][0].ToString();
                int result;
                Int32.TryParse(did, out result);
                return result;
            }
            else
                return 0;
        }

        /// <summary>
        /// Returns the Filename stored for a module and calibration file key, or an empty string
        /// when no row exists.
        /// </summary>
        public override String FentanexSoftwareId(int moduleid, String key)
        {
            string command = "SELECT Filename FROM fentanex_software_id WHERE Module = '" + moduleid + "' AND CalibrationFile='" + EscapeSql(key) + "'";

            var data = Query(command);

            if (data.Count > 0)
            {
                return data[0][0].ToString();

            }
            else
                return "";
        }

        /// <summary>
        /// Stores filename for the module and key by deleting any existing rows for that pair and
        /// inserting one new row, so one row remains when both statements succeed. It returns true
        /// after the insert; failures surface as exceptions from Query rather than as false.
        /// </summary>
        public override bool UpdateFentanexSoftwareId(int moduleid, String key, String filename)
        {
            //check if the id already exists
            string command = "SELECT Filename FROM fentanex_software_id WHERE Module = '" + moduleid + "' AND CalibrationFile='" + EscapeSql(key) + "'";

            var data = Query(command);

            if (data.Count > 0)
            {
                //delete the existing entry!
                command = "DELETE FROM fentanex_software_id WHERE Module = '" + moduleid + "' AND CalibrationFile='" + EscapeSql(key) + "'";

                // Query runs the DELETE here, and its returned rows are ignored.
                Query(command);
            }

            //insert the new text software ID
            command = "INSERT INTO fentanex_software_id (CalibrationFile, Filename, Module) VALUES ('" + EscapeSql(key) + "','" + EscapeSql(filename) + "','" + moduleid + "')";


            Query(command);
            return true;
        }



        /// <summary>
        /// Opens a SQLite connection at the default ConnectionString.
        /// </summary>
        /// <returns>An open SQLite connection.</returns>
        protected override IDbConnection GetOpenConnection(string connectionString)
        {

            //Only open one connection.
            if (!IsConnected)
            {
                // The new connection is kept in _connection, and later calls return that stored
                // connection while IsConnected is true. If Open fails, the exception is rethrown
                // unchanged and _connection keeps its previous value.
                try
                {
                    //Create a new instance of a connection
                    var instance1 = new SQLiteConnection(ConnectionString);
                    instance1.Open();

                    //Assign to the local pointer
                    _connection = instance1;

                    return _connection;
                }
                catch (Exception)
                {
                    throw;
                }
            }
            else
                return _connection;
        }
    }
}
