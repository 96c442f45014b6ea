/*
 * Reads diagnostic reference data from a SQLite database on behalf of the DataLayer base class:
 * vehicles, ECUs, data items, trouble codes, output-state tests, units and manuals. Each method
 * builds SQL text, runs it through the inherited Query helper, which returns rows as object
 * arrays, and turns the first row or every row into strings, ints or reshaped arrays. Text that
 * users see is taken from a per-language table chosen by GetLanguageTableName, either joined into
 * the query or looked up afterwards by tag through GetDescriptionByTagName. String arguments go
 * through EscapeSql before being placed between quotes; numbers are concatenated directly. A
 * missing row usually comes back as null, an empty string or 0, but a few methods index the first
 * row directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Data;
using System.Data.SQLite;

namespace PRIVIVAN.Data
{
/// <summary>
/// Every query in this class is a SELECT. The only state it touches is the cached connection in
/// _connection and the thread UI culture that GetLanguageTableName may set.
/// </summary>
public class Solnera_DataLayer_DB3 : DataLayer
    {
        #region Public Methods

        /// <summary>
        /// Returns the translated Description for descriptiontag, falling back to nametag. Each
        /// returned row overwrites str, so when a tag appears more than once the last row wins. An
        /// empty Description gives nametag, and so does a tag with no row at all, through the null
        /// check after the loop. Most callers pass the same tag twice, so an untranslated tag "X"
        /// comes back as "X".
        /// </summary>
        public override string GetDescriptionByTagName(string descriptiontag, string nametag)
        {
            string str = null;

            //Get the possible language table to select the strings from the database.
            string langtable = GetLanguageTableName();

            // The language tag, for example en-US, is used as the table name itself, so each
            // supported language needs its own table with Tag and Description columns.
            string query_str = "SELECT '" + langtable + "'.Description FROM '" + langtable + "'  WHERE Tag = '" + EscapeSql(descriptiontag) + "'";

            List<object[]> results = Query(query_str);

            foreach (object[] row in results)
            {
                if (row[0].ToString().Length == 0)//row[0] is the "Description" field
                {
                    str = nametag;
                }
                else
                {
                    str = row[0].ToString();
                }
            }
            if (str == null)
                str = nametag;
            return str;
        }

        /// <summary>
        /// Follows the chain ECU id → ECUs.ECUApplicationId → ECUApplications and LEFT JOINs the
        /// language table, so an application with no translation still yields a row. Returns null
        /// when the ECU does not exist or has no application.
        /// </summary>
        public override string GetECUApplicationDescription(int ecuid)
        {
            string ecuappdesc = null;

            //Get the possible language table to select the strings from the database.
            string langtable = GetLanguageTableName();

            string query_str = "SELECT '" + langtable + "'.Description, ECUApplications.Tag, ECUApplications.IconFilename FROM ECUApplications LEFT JOIN '" + langtable + "' ON ECUApplications.Tag = '" + langtable + "'.Tag INNER JOIN ECUs ON ECUs.ECUApplicationId = ECUApplications.Id WHERE ECUs.Id = " + ecuid.ToString() + " LIMIT 1";

            List<object[]> results = Query(query_str);

            if (results.Count == 1)
            {
                // Column 0 is the translated Description and column 1 the application Tag. A row
                // ("", "APP_X", ...) therefore returns "APP_X", while ("Engine", "APP_X", ...)
                // returns "Engine".
                ecuappdesc = results[0][0].ToString().Length == 0 ? results[0][1].ToString() : results[0][0].ToString();
            }
            return ecuappdesc;
        }

        /// <summary>
        /// Returns the raw ECUTypeTag with no translation, or null when no ECU has that id.
        /// </summary>
        public override string GetECUTypeTag(int ecuid)
        {
            string ecuapptag = null;

            string query_str = "SELECT ECUTypeTag FROM ECUs WHERE ECUs.Id = " + ecuid.ToString() + " LIMIT 1";

            List<object[]> results = Query(query_str);

            if (results.Count == 1)
            {
                ecuapptag = results[0][0].ToString();
            }
            return ecuapptag;
        }

        /// <summary>
        /// Runs the same join as GetECUApplicationDescription but reads only column 2,
        /// IconFilename. Returns null when the ECU or its application is missing.
        /// </summary>
        public override string GetECUApplicationIconFilename(int ecuid)
        {
            string ecuappicon = null;

            string langtable = GetLanguageTableName();

            string query_str = "SELECT '" + langtable + "'.Description, ECUApplications.Tag, ECUApplications.IconFilename FROM ECUApplications LEFT JOIN '" + langtable + "' ON ECUApplications.Tag = '" + langtable + "'.Tag INNER JOIN ECUs ON ECUs.ECUApplicationId = ECUApplications.Id WHERE ECUs.Id = " + ecuid.ToString() + " LIMIT 1";

            List<object[]> results = Query(query_str);

            if (results.Count == 1)
            {
                ecuappicon = results[0][2].ToString();
            }
            return ecuappicon;
        }


        /// <summary>
        /// Looks the code up by its CodeID column and returns its Code column, so this maps one
        /// identifier form to the other. Returns null when nothing matches.
        /// </summary>
        public override string GetTroubleCodeFromCodeNumber(string codeNumber)
        {
            string tc = null;
            string query_str = "SELECT TroubleCodes.Code FROM TroubleCodes WHERE TroubleCodes.CodeID = '" + EscapeSql(codeNumber) + "' LIMIT 1";
            List<object[]> results = Query(query_str);

            if (results.Count == 1)
            {
                tc = results[0][0].ToString();
            }

            return tc;
        }

        /// <summary>
        /// Filters in two steps. The trouble code is matched on its Code column, and the details
        /// row must also be mapped to the vehicle through VehiclesMapToTroubleCodesDetails. The
        /// ConditionsTag found is translated. Returns an empty string, not null, when the code has
        /// no details for that vehicle.
        /// </summary>
        public override string GetConditionsDTC(string code, int vehicleid)
        {
            string tc_conditions = "";

            //Get the possible language table to select the strings from the database.
            string langtable = GetLanguageTableName();


            string query_str = "SELECT TroubleCodesDetails.ConditionsTag FROM TroubleCodesDetails JOIN TroubleCodes ON (TroubleCodes.Id=TroubleCodesDetails.TroubleCodesId) WHERE TroubleCodes.Code='" + EscapeSql(code) + "' AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails " +
                "WHERE VehiclesId=" + vehicleid + ") LIMIT 1";

            List<object[]> results = Query(query_str);

            if (results.Count == 1)
            {
                string tag = results[0][0].ToString();
                tc_conditions = GetDescriptionByTagName(tag, tag);
            }
            return tc_conditions;
        }

        /// <summary>
        /// Uses the same code-and-vehicle filter as GetConditionsDTC but reads and translates
        /// RecoveryTag. Returns an empty string when nothing is mapped.
        /// </summary>
        public override string GetRecoveryDTC(string code, int vehicleid)
        {
            string tc_recovery = "";

            //Get the possible language table to select the strings from the database.
            string langtable = GetLanguageTableName();


            string query_str = "SELECT TroubleCodesDetails.RecoveryTag FROM TroubleCodesDetails JOIN TroubleCodes ON (TroubleCodes.Id=TroubleCodesDetails.TroubleCodesId) WHERE TroubleCodes.Code='" + EscapeSql(code) + "' AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails " +
                "WHERE VehiclesId=" + vehicleid + ") LIMIT 1";

            List<object[]> results = Query(query_str);

            if (results.Count == 1)
            {
                string tag = results[0][0].ToString();
                tc_recovery = GetDescriptionByTagName(tag, tag);
            }
            return tc_recovery;
        }

        /// <summary>
        /// Uses the same code-and-vehicle filter but returns the URL column exactly as stored, with
        /// no translation. Returns an empty string when nothing is mapped.
        /// </summary>
        public override string GetURLDTC(string code, int vehicleid)
        {
            string tc_url = "";

            //Get the possible language table to select the strings from the database.
            string langtable = GetLanguageTableName();


            string query_str = "SELECT TroubleCodesDetails.URL FROM TroubleCodesDetails JOIN TroubleCodes ON (TroubleCodes.Id=TroubleCodesDetails.TroubleCodesId) WHERE TroubleCodes.Code='" + EscapeSql(code) + "' AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails " +
                "WHERE VehiclesId=" + vehicleid + ") LIMIT 1";

            List<object[]> results = Query(query_str);

            if (results.Count == 1)
            {
                tc_url = results[0][0].ToString();
            }
            return tc_url;
        }

        /// <summary>
        /// Same as GetURLDTC but reads the URLB column.
        /// </summary>
        public override string GetURLBDTC(string code, int vehicleid)
        {
            string tc_url = "";

            //Get the possible language table to select the strings from the database.
            string langtable = GetLanguageTableName();


            string query_str = "SELECT TroubleCodesDetails.URLB FROM TroubleCodesDetails JOIN TroubleCodes ON (TroubleCodes.Id=TroubleCodesDetails.TroubleCodesId) WHERE TroubleCodes.Code='" + EscapeSql(code) + "' AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails " +
                "WHERE VehiclesId=" + vehicleid + ") LIMIT 1";

            List<object[]> results = Query(query_str);

            if (results.Count == 1)
            {
                tc_url = results[0][0].ToString();
            }
            return tc_url;
        }

        /// <summary>
        /// Requires an exact match on SPN, FMI and ECU id together. Returns an empty string rather
        /// than null when there is no such triple.
        /// </summary>
        public override string GetTroubleCodeFromSPNFMI(int spn, int fmi, int ecuid)
        {
            string tc = "";
            string query_str = "SELECT Code FROM TroubleCodeSPNFMI WHERE SPN=" + spn + " AND FMI=" + fmi + " AND ECUId=" + ecuid + " LIMIT 1";
            List<object[]> results = Query(query_str);

            if (results.Count == 1)
            {
                tc = results[0][0].ToString();
            }
            return tc;
        }

        /// <summary>
        /// Returns TroubleCodes.Id for a CodeID that is mapped to the given ECU through
        /// ECUsMapToTroubleCodes. A missing row or an Id that does not parse as an int leaves r at
        /// 0.
        /// </summary>
        public override int GetTroubleCodeId(string dtc, int ecuid)
        {
            int r = 0;
            string query_str = "SELECT TroubleCodes.Id FROM TroubleCodes INNER JOIN ECUsMapToTroubleCodes ON (TroubleCodes.Id = ECUsMapToTroubleCodes.TroubleCodesId) WHERE ECUsMapToTroubleCodes.ECUId = '" + ecuid.ToString() +
                  "' AND TroubleCodes.CodeID = '" + EscapeSql(dtc) + "' LIMIT 1";
            List<object[]> results = Query(query_str);

            if (results.Count == 1)
            {
                string rs = results[0][0].ToString();
                int.TryParse(rs, out r);
            }
            return r;
        }

        /// <summary>
        /// Tries the vehicle-specific details row first, matched on CodeId and the vehicle mapping.
        /// If there is none, it falls back to the code's general DescriptionTag, but only when the
        /// code is mapped to the ECU. Either tag is resolved through GetDescriptionByTagName.
        /// Returns null when neither query finds a row.
        /// </summary>
        public override string GetTroubleCodeDescription(string dtc, int ecuid, int vehicleid)
        {
            string tc_descr = null;

            //Get the possible language table to select the strings from the database.
            string langtable = GetLanguageTableName();

            string query_str = "SELECT TroubleCodesDetails.DescriptionTag FROM TroubleCodesDetails JOIN TroubleCodes ON (TroubleCodes.Id=TroubleCodesDetails.TroubleCodesId) WHERE TroubleCodes.CodeId='" + EscapeSql(dtc) + "' AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails " +
                "WHERE VehiclesId=" + vehicleid + ") LIMIT 1";

            List<object[]> results = Query(query_str);

            if (results.Count == 1)
            {
                string tag = results[0][0].ToString();
                tc_descr = GetDescriptionByTagName(tag, tag);

            }
            else
            {
                // The translated Description in column 0 is selected but not used. Column 1, the
                // raw DescriptionTag, is passed to GetDescriptionByTagName, which performs the
                // translation and the tag fallback.
                query_str = "SELECT '" + langtable + "'.Description, TroubleCodes.DescriptionTag FROM TroubleCodes INNER JOIN ECUsMapToTroubleCodes ON (TroubleCodes.Id = ECUsMapToTroubleCodes.TroubleCodesId) LEFT JOIN '" + langtable + "' ON TroubleCodes.DescriptionTag = '" + langtable + "'.Tag WHERE ECUsMapToTroubleCodes.ECUId = '" + ecuid.ToString() + "' AND TroubleCodes.CodeID = '" + EscapeSql(dtc) + "' LIMIT 1";
                results = Query(query_str);

                if (results.Count == 1)
                {
                    string tag = results[0][1].ToString();
                    tc_descr = GetDescriptionByTagName(tag, tag);
                }
            }

            return tc_descr;
        }

        /// <summary>
        /// tcid is compared with TroubleCodesDetails.TroubleCodesId, which is TroubleCodes.Id, the
        /// value GetTroubleCodeId returns. The details row must also be mapped to the vehicle.
        /// </summary>
        public override string GetTroubleCodeDetailDescription(int tcid, int vehicleid)
        {
            string tc_details = null;

            //Get the possible language table to select the strings from the database.
            string langtable = GetLanguageTableName();


            string query_str = "SELECT TroubleCodesDetails.DetailsTag FROM TroubleCodesDetails WHERE TroubleCodesDetails.TroubleCodesId = " + tcid.ToString() +
                " AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails WHERE VehiclesId=" + vehicleid + ") LIMIT 1";

            List<object[]> results = Query(query_str);

            if (results.Count == 1)
            {
                string tag = results[0][0].ToString();
                tc_details = GetDescriptionByTagName(tag, tag);

            }
            else
            {
                // With no vehicle-specific details, the method returns a localized resource string
                // instead of null, so callers always get text to display.
                tc_details = ResourceManager.GetString("InformationNotAvailable");

            }

            return tc_details;
        }

        /// <summary>
        /// Returns a 22-column row for each data item mapped to the ECU whose AccessLevel lies in
        /// 1..accesslevel. Callers read the columns by position. Column 0 is the translated name
        /// and is empty or null when the language table has no row for the NameTag, because of the
        /// LEFT JOIN. Items with AccessLevel 0 or below never appear.
        /// </summary>
        public override List<object[]> GetAllDataItems(int ecuid, int accesslevel)
        {
            //Get the possible language table to select the strings from the database.
            string langtable = GetLanguageTableName();

            string query_str = "SELECT '" + langtable + "'.Description, DataItems.Id, DataItems.NameTag, DataItems.DescriptionTag, DataItems.Address, DataItems.ByteOffset, DataItems.Size, DataItems.Multiplier, DataItems.Offset, DataItems.DefaultUnit, DataItems.DefaultFormatString, DataItems.DisplayAsFunction, DataItems.AccessLevel, DataItems.Interval, DataItems.MaxValue, DataItems.MinValue, DataItems.CheckBounds, DataItems.BigEndian,  DataItems.BitOffset, DataItems.BitSize, DataItems.Broadcast, DataItems.Signed FROM DataItems INNER JOIN ECUsMapToDataItems ON (DataItems.Id = ECUsMapToDataItems.DataItemsId) INNER JOIN ECUs ON (ECUs.Id = ECUsMapToDataItems.ECUId) LEFT JOIN '" + langtable + "' ON (DataItems.NameTag = '" + langtable + "'.Tag) WHERE ECUsMapToDataItems.ECUId = '" + ecuid.ToString() + "' AND DataItems.AccessLevel <= " + accesslevel.ToString() + " AND DataItems.AccessLevel > 0";
            List<object[]> results = Query(query_str);
            return results;
        }

        /// <summary>
        /// Returns the distinct data item ids mapped to any of the ECUs in ecudbidentifers,
        /// filtered by access level. Each element is unboxed to int in the foreach, so a non-int
        /// element throws InvalidCastException. An empty list returns an empty result without
        /// querying.
        /// </summary>
        public override List<int> GetAllDataItemsForECUs(System.Collections.ArrayList ecudbidentifers, int accesslevel)
        {
            List<int> udi = new List<int>(); //unique data items for ecus

            if (ecudbidentifers.Count < 1) return udi; //if empty list -> return empty List.

            // Builds an OR group. For ids 3 and 7 the text becomes "(...ECUId='3' OR ...ECUId='7'
            // OR ", then the last three characters "OR " are cut and ") AND " is appended, giving
            // "(...ECUId='3' OR ...ECUId='7' ) AND ". The length check always passes once one id
            // has been added.
            string where = "(";
            foreach (int e in ecudbidentifers)
            {
                where += "ECUsMapToDataItems.ECUId='" + e + "' OR ";
            }
            //remove the last OR
            if (where.Length > 4)
            {
                where = where.Substring(0, where.Length - 3);
                where += ") AND ";
            }

            string where_clause = "WHERE " + where;
            // where_clause ends with "AND ", so the access-level conditions complete the WHERE
            // clause directly.
            string query_str = "SELECT DISTINCT ECUsMapToDataItems.DataItemsId FROM ECUsMapToDataItems JOIN DataItems ON (ECUsMapToDataItems.DataItemsId = DataItems.Id) " + where_clause + " DataItems.AccessLevel <= " + accesslevel + " AND DataItems.AccessLevel > 0";
            List<object[]> results = Query(query_str);

            foreach (object[] row in results)
            {
                int i;
                // An id that does not parse is added as 0 rather than skipped.
                int.TryParse(row[0].ToString(), out i);
                udi.Add(i);
            }

            return udi; // Unique Data Items for ECUs


        }

        /// <summary>
        /// Same OR-group construction as GetAllDataItemsForECUs, with one extra condition: only
        /// mappings flagged Default = '1' count.
        /// </summary>
        public override List<int> GetDefaultDataItemsForECUs(System.Collections.ArrayList ecudbidentifers, int accesslevel)
        {
            List<int> udi = new List<int>(); //unique default data items for ecus

            if (ecudbidentifers.Count < 1) return udi; //if empty list -> return empty List.

            string where = "(";
            foreach (int e in ecudbidentifers)
            {
                where += "ECUsMapToDataItems.ECUId='" + e + "' OR ";
            }
            if (where.Length > 4)
            {
                where = where.Substring(0, where.Length - 3);
                where += ") AND ";
            }
            string where_clause = "WHERE " + where;
            // Default is written in brackets because it is an SQL keyword; SQLite accepts brackets
            // as identifier quotes.
            string query_str = "SELECT DISTINCT ECUsMapToDataItems.DataItemsId FROM ECUsMapToDataItems JOIN DataItems ON (ECUsMapToDataItems.DataItemsId = DataItems.Id) " + where_clause + " ECUsMapToDataItems.[Default]='1' AND DataItems.AccessLevel <= " + accesslevel + " AND DataItems.AccessLevel > 0";
            List<object[]> results = Query(query_str);
            foreach (object[] row in results)
            {
                int i;
                int.TryParse(row[0].ToString(), out i);
                udi.Add(i);
            }

            return udi; // Unique Data Items for ECUs
        }

        /// <summary>
        /// Returns one row with the same 22 columns as GetAllDataItems, or null. Items with
        /// AccessLevel 0 or below are treated as missing here as well, but no upper access limit is
        /// applied.
        /// </summary>
        public override object[] GetDataItem(int id)
        {
            //Get the possible language table to select the strings from the database.
            string langtable = GetLanguageTableName();

            string query_str = "SELECT '" + langtable + "'.Description, DataItems.Id, DataItems.NameTag, DataItems.DescriptionTag, DataItems.Address, DataItems.ByteOffset, DataItems.Size, DataItems.Multiplier, DataItems.Offset, DataItems.DefaultUnit, DataItems.DefaultFormatString, DataItems.DisplayAsFunction, DataItems.AccessLevel, DataItems.Interval, DataItems.MaxValue, DataItems.MinValue, DataItems.CheckBounds, DataItems.BigEndian,  DataItems.BitOffset, DataItems.BitSize, DataItems.Broadcast, DataItems.Signed FROM DataItems LEFT JOIN '" + langtable + "' ON (DataItems.NameTag = '" + langtable + "'.Tag) WHERE DataItems.Id = '" + id.ToString() + "' AND DataItems.AccessLevel > 0";
            List<object[]> results = Query(query_str);
            if (results.Count > 0) return results[0];
            else
                return null;
        }

        /// <summary>
        /// Freeze-frame rows have 19 columns. Interval, Broadcast and Signed are absent, so every
        /// column after AccessLevel (index 12) sits at a different index than in a DataItems row.
        /// </summary>
        public override List<object[]> GetAllFreezeFrameItems(int ecuid, int accesslevel)
        {

            //Get the possible language table to select the strings from the database.
            string langtable = GetLanguageTableName();

            string query_str = "SELECT '" + langtable + "'.Description, FreezeFrameDataItems.Id, FreezeFrameDataItems.NameTag, FreezeFrameDataItems.DescriptionTag, FreezeFrameDataItems.Address, FreezeFrameDataItems.ByteOffset, FreezeFrameDataItems.Size, FreezeFrameDataItems.Multiplier, FreezeFrameDataItems.Offset, FreezeFrameDataItems.DefaultUnit, FreezeFrameDataItems.DefaultFormatString, FreezeFrameDataItems.DisplayAsFunction, FreezeFrameDataItems.AccessLevel, FreezeFrameDataItems.MaxValue, FreezeFrameDataItems.MinValue, FreezeFrameDataItems.CheckBounds, FreezeFrameDataItems.BigEndian,  FreezeFrameDataItems.BitOffset, FreezeFrameDataItems.BitSize FROM FreezeFrameDataItems INNER JOIN ECUsMapToFreezeFrameDataItems ON (FreezeFrameDataItems.Id = ECUsMapToFreezeFrameDataItems.DataItemsId) INNER JOIN ECUs ON (ECUs.Id = ECUsMapToFreezeFrameDataItems.ECUId) LEFT JOIN '" + langtable + "' ON (FreezeFrameDataItems.NameTag = '" + langtable + "'.Tag) WHERE ECUsMapToFreezeFrameDataItems.ECUId = '" + ecuid.ToString() + "' AND FreezeFrameDataItems.AccessLevel <= " + accesslevel.ToString() + " AND FreezeFrameDataItems.AccessLevel > 0";

            List<object[]> results = Query(query_str);

            return results;
        }
        /// <summary>
        /// Historical rows have 20 columns in their own order: Broadcast is at index 4, BitOffset
        /// and BitSize come before Multiplier, and AccessLevel is last. The access filter uses the
        /// AccessLevel of the HistoricalData group, not of the item. Rows are sorted by Address and
        /// then ByteOffset.
        /// </summary>
        public override List<object[]> GetAllHistoricalDataItems(int ecuid, int accesslevel)
        {
            //Get the possible language table to select the strings from the database.
            string langtable = GetLanguageTableName();

            string query_str = "SELECT '" + langtable + "'.Description, HistoricalDataItems.Id,  HistoricalDataItems.NameTag, HistoricalDataItems.DescriptionTag, HistoricalDataItems.Broadcast, HistoricalDataItems.Address, HistoricalDataItems.ByteOffset, HistoricalDataItems.Size, HistoricalDataItems.BitOffset, HistoricalDataItems.BitSize, HistoricalDataItems.Multiplier, HistoricalDataItems.Offset, HistoricalDataItems.DefaultUnit, HistoricalDataItems.DefaultFormatString, HistoricalDataItems.DisplayAsFunction, HistoricalDataItems.MaxValue, HistoricalDataItems.MinValue, HistoricalDataItems.CheckBounds, HistoricalDataItems.BigEndian, HistoricalData.AccessLevel FROM HistoricalDataItems INNER JOIN HistoricalDataMapToHistoricalDataItems ON HistoricalDataItems.Id = HistoricalDataMapToHistoricalDataItems.HistoricalDataItemsId INNER JOIN HistoricalData ON HistoricalDataMapToHistoricalDataItems.HistoricalDataId = HistoricalData.Id INNER JOIN ECUsMapToHistoricalData ON HistoricalData.Id = ECUsMapToHistoricalData.HistoricalDataId INNER JOIN ECUs ON ECUsMapToHistoricalData.ECUId = ECUs.Id LEFT JOIN '" + langtable + "' ON HistoricalDataItems.NameTag = '" + langtable + "'.Tag WHERE ECUs.Id = '" + ecuid.ToString() + "' AND HistoricalData.AccessLevel <= " + accesslevel.ToString() + " AND HistoricalData.AccessLevel > 0 ORDER BY HistoricalDataItems.Address, HistoricalDataItems.ByteOffset";

            List<object[]> results = Query(query_str);

            return results;
        }

        /// <summary>
        /// field is placed into the SELECT as a column name, so it must be a DataItems column name.
        /// Returns an empty string when the item does not exist or has AccessLevel 0 or below.
        /// </summary>
        public override string GetFieldForDataItem(string field, int id)
        {
            //Get the possible language table to select the strings from the database.
            string langtable = GetLanguageTableName();

            string query_str = "SELECT DataItems." + field + " FROM DataItems WHERE DataItems.Id = '" + id.ToString() + "' AND DataItems.AccessLevel > 0";
            List<object[]> results = Query(query_str);
            if (results.Count > 0) return results[0][0].ToString();
            else
                return "";
        }

        /// <summary>
        /// An item can be mapped to several ECUs. Only the first ECU id returned is used to find
        /// the application icon.
        /// </summary>
        public override string GetECUIconFromDataItemId(int dataitemid)
        {
            string iconname = null;
            string query_str = "SELECT DISTINCT ECUsMapToDataItems.ECUId FROM ECUsMapToDataItems WHERE ECUsMapToDataItems.DataItemsId = '" + dataitemid + "'";
            List<object[]> results = Query(query_str);

            if (results.Count > 0)
            {
                int ecuid;
                // An id that does not parse leaves ecuid at 0, which the check below treats as no
                // ECU and so yields null.
                int.TryParse(results[0][0].ToString(), out ecuid);
                if (ecuid > 0)
                {
                    string query_str2 = "SELECT ECUApplications.IconFilename FROM ECUApplications JOIN ECUs ON (ECUs.ECUApplicationId = ECUApplications.Id) WHERE ECUs.Id = '" + ecuid + "'";
                    List<object[]> results2 = Query(query_str2);
                    // An ECU without an application row gives null.
                    if (results2.Count > 0)
                        return results2[0][0].ToString();
                }
            }
            return iconname;
        }

        /// <summary>
        /// Collects every distinct data item mapped to any ECU of the vehicle through
        /// VehiclesMapToECUs, with AccessLevel in 1..AccessLevel. Ids that do not parse are added
        /// as 0.
        /// </summary>
        public override List<int> GetAllDataItemsForVehicle(int vehicleid, int AccessLevel)
        {
            List<int> items = new List<int>();

            string query_str = "SELECT DISTINCT ECUsMapToDataItems.DataItemsId FROM ECUsMapToDataItems JOIN VehiclesMapToECUs ON (VehiclesMapToECUs.ECUsId = ECUsMapToDataItems.ECUId) JOIN DataItems ON (ECUsMapToDataItems.DataItemsId = DataItems.Id) WHERE VehiclesMapToECUs.VehiclesId='" + vehicleid + "' AND DataItems.AccessLevel <= " + AccessLevel + " AND DataItems.AccessLevel > 0";
            List<object[]> results = Query(query_str);
            foreach (object[] row in results)
            {
                int i;
                int.TryParse(row[0].ToString(), out i);
                items.Add(i);
            }

            return items;
        }

        /// <summary>
        /// Same as GetAllDataItemsForVehicle, restricted to mappings flagged Default = '1'.
        /// </summary>
        public override List<int> GetDefaultDataItemsForVehicle(int vehicleid, int AccessLevel)
        {
            List<int> items = new List<int>();

            string query_str = "SELECT DISTINCT ECUsMapToDataItems.DataItemsId FROM ECUsMapToDataItems JOIN VehiclesMapToECUs ON (VehiclesMapToECUs.ECUsId = ECUsMapToDataItems.ECUId) JOIN DataItems ON (ECUsMapToDataItems.DataItemsId = DataItems.Id) WHERE VehiclesMapToECUs.VehiclesId='" + vehicleid + "' AND ECUsMapToDataItems.[Default]='1' AND DataItems.AccessLevel <= " + AccessLevel + " AND DataItems.AccessLevel > 0";
            List<object[]> results = Query(query_str);
            foreach (object[] row in results)
            {
                int i;
                int.TryParse(row[0].ToString(), out i);
                items.Add(i);
            }

            return items;
        }

        /// <summary>
        /// Calls GetDataItem once per id, so the result keeps the input order and length. Ids that
        /// are not found or have AccessLevel 0 or below appear as null entries.
        /// </summary>
        public override List<object[]> GetDataItems(List<int> items)
        {
            List<object[]> results = new List<object[]>();
            foreach (int i in items)
            {
                results.Add(GetDataItem(i));
            }
            return results;
        }


        /// <summary>
        /// Linear interpolation between two rows of data_item_conversion for the named table. The
        /// first query picks a row whose data is above rawdata, the second one whose data is at or
        /// below it, and the result is v2 + (v - v2) * (rawdata - d2) / (d - d2). Example: below
        /// row (10, 100), above row (20, 200), rawdata 15 gives scale 0.5 and a result of 150. If
        /// no row lies above rawdata the loop never runs and 0 is returned.
        /// </summary>
        public override double GetDataItemTableLookupValue(string table_name, int rawdata)
        {
            double converted_value = 0;

            //try to get something greater than the rawdata value
            List<object[]> results = Query("SELECT data, value FROM data_item_conversion WHERE table_name='" + EscapeSql(table_name) + "' AND data>'" + rawdata + "' ORDER BY data ASC LIMIT 1");
            foreach (object[] row in results)
            {
                // double.Parse throws FormatException if a stored data or value entry is not
                // numeric; the exception is not caught here.
                double d = double.Parse(row[0].ToString());
                double v = double.Parse(row[1].ToString());

                // d2 and v2 stay 0 when no row lies at or below rawdata, so the interpolation then
                // runs from (0, 0). For example, rawdata 5 with an upper row (10, 100) gives scale
                // 0.5 and a result of 50.
                double d2 = 0;
                double v2 = 0;
                //try to get something less than or equal to the rawdata value
                List<object[]> results2 = Query("SELECT data, value FROM data_item_conversion WHERE table_name='" + EscapeSql(table_name) + "' AND data<='" + rawdata + "' ORDER BY data DESC LIMIT 1");
                foreach (object[] row2 in results2)
                {
                    d2 = double.Parse(row2[0].ToString());
                    v2 = double.Parse(row2[1].ToString());
                }

                //interpolate  
                double scale = (rawdata - d2) / (d - d2);
                converted_value = v2 + (v - v2) * scale;
            }
            return converted_value;
        }


        /// <summary>
        /// Returns the distinct ModelYear values for the brand with ReleaseLevel at or below the
        /// given level, newest first. Empty years are skipped.
        /// </summary>
        public override List<string> GetAllModelYears(int vehiclereleaselevel, string brand)
        {
            List<string> r = new List<string>();

            List<object[]> results = Query("SELECT DISTINCT ModelYear FROM Vehicles WHERE ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY ModelYear DESC");

            foreach (object[] row in results)
            {
                string item = row[0].ToString();
                if (!item.Equals(""))
                    r.Add(item);
            }

            return r;
        }

        /// <summary>
        /// Same as GetAllModelYears but limited to one product line.
        /// </summary>
        public override List<string> GetModelYears(string productline, int vehiclereleaselevel, string brand)
        {
            List<string> r = new List<string>();

            List<object[]> results = Query("SELECT DISTINCT ModelYear FROM Vehicles WHERE Line='" + EscapeSql(productline) + "' AND ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY ModelYear DESC");

            foreach (object[] row in results)
            {
                string item = row[0].ToString();
                if (!item.Equals(""))
                    r.Add(item);
            }

            return r;
        }
        /// <summary>
        /// Returns the distinct product lines for the brand, sorted ascending, dropping empty
        /// names. Any exception from Query reaches the caller.
        /// </summary>
        public override List<string> GetAllProductLines(int vehiclereleaselevel, string brand)
        {
            List<string> r = new List<string>();
            List<object[]> results;
            try
            {
                results = Query("SELECT DISTINCT Line FROM Vehicles WHERE ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Line ASC");
            }
            catch (Exception)
            {
                throw;
            }

            foreach (object[] row in results)
            {
                string item = row[0].ToString();
                if (!item.Equals(""))
                {
                    r.Add(item);
                }
            }
            return r;
        }

        /// <summary>
        /// An empty productline or modelyear means no filter on that column, which gives four query
        /// variants. For example, ("", "2020") filters only on year and ("", "") lists every
        /// released model of the brand. A null argument throws NullReferenceException on Equals.
        /// </summary>
        public override List<object[]> GetModels(string productline, string modelyear, int vehiclereleaselevel, string brand)
        {
            List<object[]> r = new List<object[]>();
            List<object[]> results;

            if (productline.Equals("") && !modelyear.Equals(""))
                results = Query("SELECT DISTINCT Description, Id FROM Vehicles WHERE ModelYear='" + EscapeSql(modelyear) + "' AND ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Description ASC");
            else if (!productline.Equals("") && modelyear.Equals(""))
                results = Query("SELECT DISTINCT Description, Id FROM Vehicles WHERE Line='" + EscapeSql(productline) + "' AND ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Description ASC");
            else if (productline.Equals("") && modelyear.Equals(""))
                results = Query("SELECT DISTINCT Description, Id FROM Vehicles WHERE ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Description ASC");
            else
                results = Query("SELECT DISTINCT Description, Id FROM Vehicles WHERE ModelYear='" + EscapeSql(modelyear) + "' AND Line='" + EscapeSql(productline) + "' AND ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Description ASC");

            // Each result row holds the description string and the Id as Int32. An Id that does
            // not parse becomes 0, and rows with an empty description are dropped.
            foreach (object[] row in results)
            {
                object[] newrow = new object[2];
                newrow[0] = row[0].ToString();
                Int32 i;
                Int32.TryParse(row[1].ToString(), out i);
                newrow[1] = i;
                if (!newrow[0].Equals(""))
                    r.Add(newrow);
            }
            return r;
        }

        /// <summary>
        /// A test is returned only when both its own AccessLevel and the AccessLevel of the
        /// vehicle's test-group mapping are within accesslevel. The test's own level must also be
        /// above 0. Each output row has four entries: translated name, translated description, Id
        /// and translated warning.
        /// </summary>
        public override List<object[]> GetTests(int vehicleid, int accesslevel)
        {
            //Get the possible language table to select the strings from the database.
            string langtable = GetLanguageTableName();

            List<object[]> r = new List<object[]>();

            string query_str = "SELECT DISTINCT OutputStateTests.NameTag, OutputStateTests.DescriptionTag, OutputStateTests.Id, OutputStateTests.AccessLevel, OutputStateTests.WarningTag, VehiclesMapToOutputStateTestGroups.AccessLevel as vehicleaccesslevel FROM OutputStateTests INNER JOIN OutputStateTestGroupsMapToOutputStateTests ON (OutputStateTests.Id=OutputStateTestGroupsMapToOutputStateTests.OutputStateTestsId) INNER JOIN VehiclesMapToOutputStateTestGroups ON (OutputStateTestGroupsMapToOutputStateTests.OutputStateTestGroupsId=VehiclesMapToOutputStateTestGroups.OutputStateTestGroupsId) WHERE VehiclesMapToOutputStateTestGroups.VehiclesId='" + vehicleid + "' AND OutputStateTests.AccessLevel <= " + accesslevel + " AND OutputStateTests.AccessLevel > 0  AND VehiclesMapToOutputStateTestGroups.AccessLevel <= " + accesslevel + " ORDER BY OutputStateTests.NameTag";
            List<object[]> results = Query(query_str);

            foreach (object[] row in results)
            {
                object[] newrow = new object[4];
                string name = row[0].ToString();
                string description = row[1].ToString();
                string warning = row[4].ToString();

                // Makes three extra queries per test, one for each tag. A tag with no translation
                // is shown as the tag text.
                string ns_name = GetDescriptionByTagName(name, name);
                string ns_description = GetDescriptionByTagName(description, description);
                string warning_msg = GetDescriptionByTagName(warning, warning);

                newrow[0] = ns_name;
                newrow[1] = ns_description;

                Int32 i;
                Int32.TryParse(row[2].ToString(), out i);

                newrow[2] = i;
                newrow[3] = warning_msg;
                // GetDescriptionByTagName returns the tag itself when no translation exists, so
                // only a test with an empty NameTag is dropped here.
                if (!newrow[0].Equals(""))
                    r.Add(newrow);
            }
            return r;
        }

        /// <summary>
        /// Returns the enabled commands of one test in ascending command Id order. Each row has
        /// seven entries: ECU id, translated command name, param1 to param4 and PriorCommandId. Any
        /// integer that does not parse becomes 0.
        /// </summary>
        public override List<object[]> GetAllTestCommands(int outputstatetestid)
        {
            //Get the possible language table to select the strings from the database.
            string langtable = GetLanguageTableName();

            List<object[]> r = new List<object[]>();

            string query_str = "SELECT ECUId, CommandNameTag, param1, param2, param3, param4, PriorCommandId, OutputStateCommands.Id FROM OutputStateCommands " +
                " INNER JOIN OutputStateTestsMapToOutputStateCommands ON (OutputStateCommands.Id = OutputStateTestsMapToOutputStateCommands.OutputStateCommandsId) " +
                "WHERE OutputStateTestsMapToOutputStateCommands.OutputStateTestsId='" + outputstatetestid + "' AND OutputStateCommands.Enable > 0 ORDER BY OutputStateCommands.Id ASC";
            List<object[]> results = Query(query_str);

            foreach (object[] row in results)
            {
                object[] newrow = new object[7];

                Int32 ecuid;
                Int32.TryParse(row[0].ToString(), out ecuid);

                string name = row[1].ToString();
                string ns_name = GetDescriptionByTagName(name, name);

                Int32 param1;
                Int32.TryParse(row[2].ToString(), out param1);

                Int32 param2;
                Int32.TryParse(row[3].ToString(), out param2);

                Int32 param3;
                Int32.TryParse(row[4].ToString(), out param3);

                Int32 param4;
                Int32.TryParse(row[5].ToString(), out param4);

                Int32 priorcommand;
                Int32.TryParse(row[6].ToString(), out priorcommand);

                newrow[0] = ecuid;
                newrow[1] = ns_name;
                newrow[2] = param1;
                newrow[3] = param2;
                newrow[4] = param3;
                newrow[5] = param4;
                newrow[6] = priorcommand;


                if (!newrow[0].Equals(""))
                    r.Add(newrow);
            }
            return r;
        }


        /// <summary>
        /// Always returns a four-slot array. When no command has cmdid, every slot stays null;
        /// otherwise each slot holds an Int32, with 0 for a value that does not parse.
        /// </summary>
        public override object[] GetOutputStateTestParams(int cmdid)
        {
            object[] r = new object[4];

            string query_str = "SELECT param1, param2, param3, param4 FROM OutputStateCommands " +
                "WHERE OutputStateCommands.Id='" + cmdid + "' LIMIT 1";
            List<object[]> results = Query(query_str);

            foreach (object[] row in results)
            {
                Int32 param1;
                Int32.TryParse(row[0].ToString(), out param1);

                Int32 param2;
                Int32.TryParse(row[1].ToString(), out param2);

                Int32 param3;
                Int32.TryParse(row[2].ToString(), out param3);

                Int32 param4;
                Int32.TryParse(row[3].ToString(), out param4);


                r[0] = param1;
                r[1] = param2;
                r[2] = param3;
                r[3] = param4;


            }
            return r;
        }

        /// <summary>
        /// Returns the vehicle Id only when exactly one row with a non-empty description matches
        /// line, year, model, release level and brand. No match, or more than one, returns 0.
        /// </summary>
        public override int GetVehicleId(string productline, string modelyear, string model, int vehiclereleaselevel, string brand)
        {
            List<object[]> r = new List<object[]>();
            int vehicleid = 0;

            List<object[]> results = Query("SELECT DISTINCT Description, Id FROM Vehicles WHERE ModelYear='" + EscapeSql(modelyear) + "' AND Line='" + EscapeSql(productline) + "' AND Description='" + EscapeSql(model) + "' AND ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Description ASC");

            foreach (object[] row in results)
            {
                object[] newrow = new object[2];
                newrow[0] = row[0].ToString();
                Int32 i;
                Int32.TryParse(row[1].ToString(), out i);
                newrow[1] = i;
                if (!newrow[0].Equals(""))
                    r.Add(newrow);
            }

            if (r.Count != 1) return 0;
            else
            {
                string vid = r.ElementAt(0)[1].ToString();
                int.TryParse(vid, out vehicleid);
                return vehicleid;
            }
        }


        /// <summary>
        /// Finds the data item named LV_MAINT_REQ that is mapped to the ECU. Returns 0 unless
        /// exactly one such item exists.
        /// </summary>
        public override int GetServiceLampDataItemId(int ecuid)
        {
            List<object[]> r = new List<object[]>();
            int dataitemid = 0;

            List<object[]> results = Query("SELECT DataItems.Id FROM DataItems " +
                " INNER JOIN ECUsMapToDataItems ON (DataItems.Id = ECUsMapToDataItems.DataItemsId) WHERE ECUsMapToDataItems.ECUId='" + ecuid + "' AND DataItems.NameTag='LV_MAINT_REQ'");

            foreach (object[] row in results)
            {
                object[] newrow = new object[1];
                Int32 i;
                Int32.TryParse(row[0].ToString(), out i);
                newrow[0] = i;
                if (!newrow[0].Equals(""))
                    r.Add(newrow);
            }

            if (r.Count != 1) return 0;
            else
            {
                string did = r.ElementAt(0)[0].ToString();
                int.TryParse(did, out dataitemid);
                return dataitemid;
            }
        }


        /// <summary>
        /// A vehicleid of -1 selects every ECU, without the vehicle mapping join. Rows have seven
        /// columns, ordered by application id and then type tag.
        /// </summary>
        public override List<object[]> GetECUsFromVehicleId(int vehicleid)
        {
            List<object[]> r = new List<object[]>();

            string query_str = null;

            if (vehicleid == -1)
            {
                query_str = "SELECT ECUs.Id, ECUs.Protocol, ECUs.SourceAddress, ECUs.DestinationAddress, ECUs.ECUTypeTag, ECUs.ECUApplicationId, ECUs.UniqueIdItem FROM ECUs ORDER BY ECUs.ECUApplicationId, ECUs.ECUTypeTag ASC";
            }
            else
            {
                query_str = "SELECT ECUs.Id, ECUs.Protocol, ECUs.SourceAddress, ECUs.DestinationAddress, ECUs.ECUTypeTag, ECUs.ECUApplicationId, ECUs.UniqueIdItem FROM ECUs INNER JOIN VehiclesMapToECUs ON (ECUs.Id = VehiclesMapToECUs.ECUsId) WHERE VehiclesMapToECUs.VehiclesId='" + vehicleid + "' ORDER BY ECUs.ECUApplicationId, ECUs.ECUTypeTag ASC";
            }

            List<object[]> results = Query(query_str);

            // No ECUs returns null, not an empty list, so callers must check for null before
            // iterating.
            if (results.Count < 1)
            {
                return null;
            }
            else
                return results;
        }

        /// <summary>
        /// Returns the same seven columns as GetECUsFromVehicleId, or null unless exactly one ECU
        /// has the id.
        /// </summary>
        public override object[] GetECUFromId(int id)
        {
            string query_str = null;
            query_str = "SELECT ECUs.Id, ECUs.Protocol, ECUs.SourceAddress, ECUs.DestinationAddress, ECUs.ECUTypeTag, ECUs.ECUApplicationId, ECUs.UniqueIdItem FROM ECUs WHERE ECUs.Id='" + id + "'";
            List<object[]> results = Query(query_str);

            if (results.Count != 1)
            {
                return null;
            }
            else
                return results[0];
        }


        /// <summary>
        /// Returns null both when the vehicle does not exist and when its ReleaseLevel is above
        /// vehiclereleaselevel.
        /// </summary>
        public override string GetModelFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string model = null;
            List<object[]> results = Query("SELECT Description FROM Vehicles WHERE Id='" + vehicleid + "' AND ReleaseLevel<=" + vehiclereleaselevel);
            if (results.Count > 0)
            {
                model = results[0][0].ToString();
            }
            return model;
        }

        /// <summary>
        /// Returns the ModelNumber of the first matching manufacturing-number row, or null when
        /// there is none.
        /// </summary>
        public override string GetModelNumberFromMfgNum(string mfgnum)
        {
            string modelnumber = null;
            List<object[]> results = Query("SELECT ModelNumber FROM MfgNumMapToVehicles WHERE MfgNum='" + EscapeSql(mfgnum) + "'");
            if (results.Count > 0)
            {
                modelnumber = results[0][0].ToString();
            }
            return modelnumber;
        }

        /// <summary>
        /// Returns the vehicle's url column, or null when the vehicle is missing or above the
        /// release level.
        /// </summary>
        public override string GetURLFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string url = null;
            List<object[]> results = Query("SELECT url FROM Vehicles WHERE Id='" + vehicleid + "' AND ReleaseLevel<=" + vehiclereleaselevel);
            if (results.Count > 0)
            {
                url = results[0][0].ToString();
            }
            return url;
        }

        /// <summary>
        /// Returns the ModelYear column, with the same null rule as GetModelFromVehicleId.
        /// </summary>
        public override string GetModelYearFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string model = null;
            List<object[]> results = Query("SELECT ModelYear FROM Vehicles WHERE Id='" + vehicleid + "' AND ReleaseLevel<=" + vehiclereleaselevel);
            if (results.Count > 0)
            {
                model = results[0][0].ToString();
            }
            return model;
        }

        /// <summary>
        /// Returns the product Line column, with the same null rule as GetModelFromVehicleId.
        /// </summary>
        public override string GetProductLineFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string model = null;
            List<object[]> results = Query("SELECT Line FROM Vehicles WHERE Id='" + vehicleid + "' AND ReleaseLevel<=" + vehiclereleaselevel);
            if (results.Count > 0)
            {
                model = results[0][0].ToString();
            }
            return model;
        }

        /// <summary>
        /// True when at least one MfgNumMapToVehicles row has exactly this ModelNumber.
        /// </summary>
        public override bool IsAValidModelNumber(string model)
        {
            bool isvalid = false;
            List<object[]> results = Query("SELECT ModelNumber FROM MfgNumMapToVehicles WHERE ModelNumber='" + EscapeSql(model) + "'");
            if (results.Count > 0)
            {
                isvalid = true;
            }
            return isvalid;
        }

        /// <summary>
        /// True when the checksum appears in EPSCurrentCalibrations; the text must match exactly.
        /// </summary>
        public override bool IsACurrentEPSCalibration(string calchecksum)
        {
            bool isvalid = false;
            List<object[]> results = Query("SELECT CalChecksum FROM EPSCurrentCalibrations WHERE CalChecksum='" + EscapeSql(calchecksum) + "'");
            if (results.Count > 0)
            {
                isvalid = true;
            }
            return isvalid;
        }

        /// <summary>
        /// myve stays null when there is no row. int.TryParse on null fails and leaves ve at 0, so
        /// a missing or non-numeric id returns 0.
        /// </summary>
        public override int GetVehicleIdFromMfgNum(string mfgnum)
        {
            string myve = null;
            int ve = 0;
            List<object[]> results = Query("SELECT VehiclesId FROM MfgNumMapToVehicles WHERE MfgNum='" + EscapeSql(mfgnum) + "'");
            if (results.Count > 0)
            {
                myve = results[0][0].ToString();
            }
            int.TryParse(myve, out ve);
            return ve;
        }

        /// <summary>
        /// Prefix match using LIKE 'm%'. A % or _ inside m still acts as a LIKE wildcard, and
        /// SQLite's LIKE ignores ASCII case by default.
        /// </summary>
        public override List<object[]> GetVehicleIdsFromModelNumberStartsWith(string m)
        {
            List<object[]> results = Query("SELECT vehicle_id FROM mfgnum_vehicles WHERE model_number LIKE '" + EscapeSql(m) + "%'");
            return results;
        }



        /// <summary>
        /// Returns the ImageFile column, with the same null rule as the other vehicle lookups.
        /// </summary>
        public override string GetImagePathFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string path = null;
            List<object[]> results = Query("SELECT ImageFile FROM Vehicles WHERE Id='" + vehicleid + "' AND ReleaseLevel<=" + vehiclereleaselevel);
            if (results.Count > 0)
            {
                path = results[0][0].ToString();
            }
            return path;
        }

        /// <summary>
        /// Returns every UnitScale row with all its columns, in the table's own column order.
        /// </summary>
        public override List<object[]> GetAllScaleConversions()
        {
            List<object[]> results = Query("select * from UnitScale");
            return results;
        }

        public override List<object[]> GetAllUnitConversions()
        {
            List<object[]> results = Query("select * from UnitConversion");
            return results;
        }
        /// <summary>
        /// Returns rows with three columns (Id, MetricUnits, EnglishUnits) for one data item; the
        /// list is empty when nothing is mapped.
        /// </summary>
        public override List<object[]> DataItemsMapToUnits(int dataitemid)
        {
            List<object[]> results = Query("SELECT Id, MetricUnits, EnglishUnits FROM DataItemsMapToUnits WHERE DataItemsId='" + dataitemid + "'");
            return results;
        }

        /// <summary>
        /// Both unit names are lowercased on both sides of the comparison, so the match ignores
        /// case. The result is value × Multiplier + Offset, for example 100 × 1.8 + 32 = 212. With
        /// no conversion row the result is 0, and a part that does not parse counts as 0.
        /// </summary>
        public override decimal UnitConvert(decimal preconvertvalue, string fromUnits, string toUnits)
        {
            decimal r = new decimal();

            List<object[]> results = Query("SELECT Multiplier, Offset FROM ConvertUnits WHERE lower(FromUnits)='" + EscapeSql(fromUnits.ToLower()) + "' AND lower(ToUnits)='" + EscapeSql(toUnits.ToLower()) + "'");
            if (results.Count > 0)
            {
                decimal multiplier = new decimal();
                decimal.TryParse(results[0][0].ToString(), out multiplier);
                decimal offset = new decimal();
                decimal.TryParse(results[0][1].ToString(), out offset);

                r = (preconvertvalue * multiplier) + offset;
            }
            return r;
        }

        /// <summary>
        /// Always uses the en-US table, whatever the UI culture, and returns only the VIN and
        /// VehicleModel fields. An accesslevel of 0 or less applies no access filter.
        /// </summary>
        public override List<object[]> GetVINAndModelNumberECUIDItems(int ecuid, int accesslevel)
        {
            //Override language for now...
            string langtable = "en-US";

            string query_str = "SELECT '" + langtable + "'.Description, ECUIDItems.FieldIndex, ECUIDItems.DataLength, ECUIDItems.DisplayAsFunction, ECUIDItems.FieldNameTag, ECUIDItems.Start, ECUIDItems.SecurityAccessLevel, ECUIDItems.DisplayAsVersion FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) INNER JOIN ECUs ON (ECUs.Id = ECUsMapToECUIDItems.ECUId) LEFT JOIN '" + langtable + "' ON (ECUIDItems.FieldNameTag = '" + langtable + "'.Tag) WHERE ECUsMapToECUIDItems.ECUId = '" + ecuid.ToString() + "' AND (FieldNameTag='VIN' OR FieldNameTag='VehicleModel')";

            if (accesslevel > 0)
                query_str = query_str + " AND ECUIDItems.AccessLevel<=" + accesslevel.ToString();

            List<object[]> results = Query(query_str);
            return results;
        }

        /// <summary>
        /// Returns only the ECUIDItems ids mapped to the ECU, in DisplayOrder order.
        /// </summary>
        public override List<object[]> GetAllECUID_Ids(int ecuid)
        {
            string langtable = GetLanguageTableName();
            string query_str = "SELECT ECUIDItems.Id FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) WHERE ECUsMapToECUIDItems.ECUId = '" + ecuid.ToString() + "' ORDER BY ECUIDItems.DisplayOrder ASC";


            List<object[]> results = Query(query_str);
            return results;
        }


        /// <summary>
        /// Returns the same eight columns as GetVINAndModelNumberECUIDItems, but for every
        /// identification field and translated into the current language. An accesslevel of 0 or
        /// less applies no access filter.
        /// </summary>
        public override List<object[]> GetAllECUIDItems(int ecuid, int accesslevel)
        {
            string langtable = GetLanguageTableName();
            string query_str = "SELECT '" + langtable + "'.Description, ECUIDItems.FieldIndex, ECUIDItems.DataLength, ECUIDItems.DisplayAsFunction, ECUIDItems.FieldNameTag, ECUIDItems.Start, ECUIDItems.SecurityAccessLevel, ECUIDItems.DisplayAsVersion FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) INNER JOIN ECUs ON (ECUs.Id = ECUsMapToECUIDItems.ECUId) LEFT JOIN '" + langtable + "' ON (ECUIDItems.FieldNameTag = '" + langtable + "'.Tag) WHERE ECUsMapToECUIDItems.ECUId = '" + ecuid.ToString() + "'";

            if (accesslevel > 0)
                query_str = query_str + " AND ECUIDItems.AccessLevel<=" + accesslevel.ToString();

            //*** My DB isn't ordered correctly, therefore we need to sort it
            query_str = query_str + " ORDER BY ECUIDItems.FieldNameTag";


            List<object[]> results = Query(query_str);
            return results;
        }

        #region CONSUMER SAFETY
        /// <summary>
        /// Maps each enum value of the data item to its translated text. A missing translation
        /// gives an empty string or the text of a null value, depending on what Query returns.
        /// </summary>
        public override Dictionary<int, string> GetAllEnums(int dataitemid)
        {
            Dictionary<int, string> enums = new Dictionary<int, string>();
            string langtable = GetLanguageTableName();

            string query_str = "SELECT Enum.Value, '" + langtable + "'.Description FROM Enum INNER JOIN DataItemsMapToEnum ON DataItemsMapToEnum.EnumId=Enum.Id LEFT JOIN '" + langtable + "' ON Enum.Tag='" + langtable + "'.Tag WHERE DataItemsMapToEnum.DataItemsId='" + dataitemid + "'";

            List<object[]> results = Query(query_str);
            foreach (object[] row in results)
            {
                object[] newrow = new object[2];
                int i = 0;
                string s = "";
                try
                {
                    int.TryParse(row[0].ToString(), out i);
                    s = row[1].ToString();
                }
                catch
                {
                    i = 0;
                    s = "";
                }
                // Dictionary.Add throws ArgumentException on a duplicate key. This happens if two
                // enum rows share a Value, or if two values fail to parse and both become 0.
                enums.Add(i, s);
            }
            return enums;
        }


        /// <summary>
        /// Same as GetAllEnums, but joined through FreezeFrameDataItemsMapToEnum for freeze-frame
        /// item ids.
        /// </summary>
        public override Dictionary<int, string> GetAllFreezeFrameEnums(int dataitemid)
        {
            Dictionary<int, string> enums = new Dictionary<int, string>();
            string langtable = GetLanguageTableName();

            string query_str = "SELECT Enum.Value, '" + langtable + "'.Description FROM Enum INNER JOIN FreezeFrameDataItemsMapToEnum ON FreezeFrameDataItemsMapToEnum.EnumId=Enum.Id LEFT JOIN '" + langtable + "' ON Enum.Tag='" + langtable + "'.Tag WHERE FreezeFrameDataItemsMapToEnum.DataItemsId='" + dataitemid + "'";

            List<object[]> results = Query(query_str);
            foreach (object[] row in results)
            {
                object[] newrow = new object[2];
                int i = 0;
                string s = "";
                try
                {
                    int.TryParse(row[0].ToString(), out i);
                    s = row[1].ToString();
                }
                catch
                {
                    i = 0;
                    s = "";
                }
                enums.Add(i, s);
            }
            return enums;
        }
        #endregion


        /// <summary>
        /// Returns every TroubleCodes row with all its columns.
        /// </summary>
        public override List<object[]> GetAllTroubleCodes()
        {
            List<object[]> results = Query("select * from TroubleCodes");
            return results;
        }

        /// <summary>
        /// Returns every Vehicles row at or below the release level, in the order the database
        /// returns them.
        /// </summary>
        public override List<object[]> GetAllVehicles(Int32 vehiclereleaselevel)
        {
            List<object[]> results = Query("select * from Vehicles where ReleaseLevel<=" + vehiclereleaselevel);
            return results;
        }

        // Get's Vehicles Sorted by the Sort Column
        public override List<object[]> GetAllVehiclesSorted(Int32 vehiclereleaselevel)
        {
            List<object[]> results = Query("select * from Vehicles where ReleaseLevel<=" + vehiclereleaselevel + " order by sort asc");
            return results;
        }

        /// <summary>
        /// Starts from the thread's UI culture tag. When UICulture is set, it first assigns that
        /// culture to the current thread, which changes the UI culture for everything else on the
        /// thread. Only en-US, fr-CA, ru-RU and es-MX are accepted, compared without case; any
        /// other tag, such as de-DE, becomes en-US.
        /// </summary>
        public override string GetLanguageTableName()
        {
            string newlangtable = System.Globalization.CultureInfo.CurrentUICulture.IetfLanguageTag.ToString();// en - US, ru - RU, fr - CA, es - MX
            if (!string.IsNullOrEmpty(UICulture))
            {
                // Creating the CultureInfo throws CultureNotFoundException if UICulture is not a
                // known culture name.
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(UICulture);
                newlangtable = System.Globalization.CultureInfo.CurrentUICulture.IetfLanguageTag.ToString();
            }

            if (!newlangtable.ToLower().Equals("en-us") && !newlangtable.ToLower().Equals("fr-ca") && !newlangtable.ToLower().Equals("ru-ru") && !newlangtable.ToLower().Equals("es-mx"))
            {
                newlangtable = "en-US";
            }

            return newlangtable;
        }

        /// <summary>
        /// Returns the same value as GetLanguageTableName and has the same side effect on the
        /// thread culture.
        /// </summary>
        public override string GetLanguage()
        {
            return GetLanguageTableName();
        }


        #endregion

        #region Protected Methods

        /// <summary>
        /// The CANId column is stored as hexadecimal text, for example "7E0" parses to 2016. A bad
        /// format is logged as an error and a missing ECU as a warning; both return 0.
        /// </summary>
        public override int GetCanId(int ecuid)
        {
            List<object[]> results = Query("select CANId from ECUs where Id = " + ecuid.ToString());
            int canid = 0;
            if (results.Count > 0)
            {
                try
                {
                    canid = Convert.ToInt32(results[0][0].ToString(), 16);
                }
                catch (Exception e)
                {
                    Logger.ErrorException("The CAN identifier for ECU \"" + ecuid.ToString() + "\" was not formatted correctly.", e);
                }
            }
            else
                Logger.Warn("The CAN identifier could not be obtained for the ECU with id = " + ecuid.ToString());

            return canid;
        }

        /// <summary>
        /// Convert.ToInt32 on the raw value throws for a null or non-numeric PrimaryEcu. The error
        /// is logged and 0 is returned, as it is when the vehicle is missing.
        /// </summary>
        public override int GetPrimaryEcuId(int vehicleId)
        {
            List<object[]> results = Query("select PrimaryEcu from Vehicles where Id = " + vehicleId.ToString());
            int primaryecu = 0;
            if (results.Count > 0)
            {
                try
                {
                    primaryecu = Convert.ToInt32(results[0][0]);
                }
                catch (Exception e)
                {
                    Logger.ErrorException("The CAN identifier for ECU \"" + vehicleId.ToString() + "\" was not formatted correctly.", e);
                }
            }
            else
                Logger.Warn("The CAN identifier could not be obtained for the ECU with id = " + vehicleId.ToString());

            return primaryecu;
        }

        /// <summary>
        /// Returns 0 when the vehicle is missing or enhanced_access cannot be converted; each case
        /// is logged.
        /// </summary>
        public override int GetEnhancedAccessForVehicleId(int vehicleId)
        {
            List<object[]> results = Query("select enhanced_access from Vehicles where Id = " + vehicleId.ToString());
            int limit = 0;
            if (results.Count > 0)
            {
                try
                {
                    limit = Convert.ToInt32(results[0][0]);
                }
                catch (Exception e)
                {
                    Logger.ErrorException("The enhanced_access field for \"" + vehicleId.ToString() + "\" was not formatted correctly.", e);
                }
            }
            else
                Logger.Warn("No enhanced_access field for vehicle id = " + vehicleId.ToString());

            return limit;
        }

        #endregion

        /// <summary>
        /// Only items mapped to the given ECU are considered; the first ECUIDItems row with the
        /// tag is returned, or an empty string when none exists.
        /// </summary>
        public override string GetEcuIdFieldIndex(int ecu, string fieldnametag)
        {
            // The ECU id is passed as a separate argument for the ? placeholder, while the tag is
            // escaped and placed inline.
            string sqlStr = "SELECT ECUIDItems.FieldIndex FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) where ECUsMapToECUIDItems.ECUId = ? AND ECUIDItems.FieldNameTag = '" + EscapeSql(fieldnametag) + "'";
            List<object[]> results = Query(sqlStr, ecu);

            if (results.Count > 0)
            {
                return results[0][0].ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Like GetEcuIdFieldIndex, matches on ecu and tag. A missing row or a non-decimal value
        /// returns 0.
        /// </summary>
        public override int GetEcuIdDataLength(int ecu, string fieldnametag)
        {
            string sqlStr = "SELECT ECUIDItems.DataLength FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) where ECUsMapToECUIDItems.ECUId = ? AND ECUIDItems.FieldNameTag = '" + EscapeSql(fieldnametag) + "'";
            List<object[]> results = Query(sqlStr, ecu);

            if (results.Count > 0)
            {
                int i = 0;
                try
                {
                    i = Convert.ToInt32(results[0][0].ToString(), 10);
                }
                catch
                {
                    return 0;
                }
                return i;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Same lookup as GetEcuIdFieldIndex but returns DisplayAsFunction, or an empty string when
        /// no row exists.
        /// </summary>
        public override string GetEcuIdDisplayAsFunction(int ecu, string fieldnametag)
        {
            string sqlStr = "SELECT ECUIDItems.DisplayAsFunction FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) where ECUsMapToECUIDItems.ECUId = ? AND ECUIDItems.FieldNameTag = '" + EscapeSql(fieldnametag) + "'";
            List<object[]> results = Query(sqlStr, ecu);

            if (results.Count > 0)
            {
                return results[0][0].ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns an eight-column ECUIDItems row headed by Id. When no row has the id, results[0]
        /// throws ArgumentOutOfRangeException instead of returning null.
        /// </summary>
        public override object[] GetEcuIdRow(int id)
        {
            string langtable = GetLanguageTableName();
            List<object[]> results = Query("SELECT ECUIDItems.Id, ECUIDItems.FieldIndex, ECUIDItems.DataLength, ECUIDItems.DisplayAsFunction, ECUIDItems.FieldNameTag, ECUIDItems.Start, ECUIDItems.SecurityAccessLevel, ECUIDItems.DisplayAsVersion FROM ECUIDItems where ECUIDItems.Id = " + id.ToString());
            return results[0];
        }

        /// <summary>
        /// Returns every column of the ECU row. A missing id throws ArgumentOutOfRangeException
        /// from results[0].
        /// </summary>
        public override object[] GetEcuInfo(int id)
        {
            string query_str = "select * from ECUs where Id=" + id;
            List<object[]> results = Query(query_str);
            return results[0];
        }

        /// <summary>
        /// Returns the distinct group ids mapped to the vehicle, sorted ascending, with 0 for any
        /// id that does not parse.
        /// </summary>
        public override List<int> VehicleShouldBeInGroups(int vehicleId)
        {
            List<int> groups = new List<int>();
            string query_str = "SELECT DISTINCT VehicleGroupsId FROM VehiclesMapToVehicleGroups WHERE VehiclesId=" + vehicleId + " ORDER BY VehicleGroupsId ASC";
            List<object[]> results = Query(query_str);
            foreach (object[] row in results)
            {
                int i;
                int.TryParse(row[0].ToString(), out i);
                groups.Add(i);
            }
            return groups;
        }

        /// <summary>
        /// Returns the distinct groups whose validation row matches this ECU, identification field
        /// name and exact field value, sorted ascending.
        /// </summary>
        public override List<int> VehicleIsInGroups(int ecuid, string fieldname, string fieldvalue)
        {
            List<int> groups = new List<int>();
            string query_str = "SELECT DISTINCT VehicleGroupsId FROM VehicleValidation WHERE ECUsId=" + ecuid + " AND ECUIDFieldNameTag='" + EscapeSql(fieldname) + "' AND ECUIDFieldValue='" + EscapeSql(fieldvalue) + "'  ORDER BY VehicleGroupsId ASC";
            List<object[]> results = Query(query_str);
            foreach (object[] row in results)
            {
                int i;
                int.TryParse(row[0].ToString(), out i);
                groups.Add(i);
            }

            return groups;
        }

        /// <summary>
        /// True when any mapping row exists for the vehicle and procedure, whatever its Supported
        /// value.
        /// </summary>
        public override bool VehicleHasProcedureMapping(int vehicleId, string procedure)
        {
            string query_str = "SELECT Supported FROM VehiclesMapToProcedures JOIN Procedures ON VehiclesMapToProcedures.ProceduresId = Procedures.Id WHERE VehiclesMapToProcedures.VehiclesId=" + vehicleId + " AND Procedures.Procedure='" + EscapeSql(procedure) + "'";
            List<object[]> results = Query(query_str);
            return results.Count > 0;
        }

        /// <summary>
        /// Checks only the first mapping row. Supported must parse to a non-zero int; text that
        /// does not parse reads as 0, so the result is false.
        /// </summary>
        public override bool VehicleSupportsProcedure(int vehicleId, string procedure)
        {
            string query_str = "SELECT Supported FROM VehiclesMapToProcedures JOIN Procedures ON VehiclesMapToProcedures.ProceduresId = Procedures.Id WHERE VehiclesMapToProcedures.VehiclesId=" + vehicleId + " AND Procedures.Procedure='" + EscapeSql(procedure) + "'";
            List<object[]> results = Query(query_str);
            if (results.Count > 0)
            {
                int supported;
                int.TryParse(results[0][0].ToString(), out supported);
                return supported != 0;
            }
            return false;
        }

        /// <summary>
        /// Takes at most the first two URLs, ordered by document_index, from documents in language
        /// en_us or any.
        /// </summary>
        public override string[] GetManualsForVehicle(int vehicleid, string document_type)
        {
            List<string> manuals = new List<string>();

            string query_str = "SELECT language, url, document_index, document_type FROM documents JOIN vehicle_documents ON (vehicle_documents.document_id=documents.id) where vehicle_documents.vehicle_id = '" + vehicleid + "' AND documents.document_type='" + EscapeSql(document_type) + "' AND (language='en_us' OR language='any') ORDER BY document_index";
            List<object[]> results = Query(query_str);

            if (results.Count > 0)
            {
                manuals.Add(results[0][1].ToString());
            }
            if (results.Count > 1)
            {
                manuals.Add(results[1][1].ToString());
            }

            //Localized manuals replace the default ones where available.
            if (GetLanguageTableName().ToLower().Equals("fr-ca"))
            {
                AddLocalizedManuals(manuals, results.Count, vehicleid, document_type, "fr_ca");
            }
            if (GetLanguageTableName().ToLower().Equals("ru-ru"))
            {
                AddLocalizedManuals(manuals, results.Count, vehicleid, document_type, "ru_ru");
            }

            return manuals.ToArray();
        }

        /// <summary>
        /// defaultcount is the number of default rows found, so defaultcount &gt; 1 means that slot
        /// 1 of manuals exists. A first localized row with document_index "1" replaces slot 0, or
        /// is added when no default exists; any other first row replaces slot 1 when possible, and
        /// the second localized row does the same. For example, defaults [A, B] with localized rows
        /// of index 1 (C) and 2 (D) give [C, D], while a lone default [A] with one localized row of
        /// index 2 (E) gives [A, E].
        /// </summary>
        private void AddLocalizedManuals(List<string> manuals, int defaultcount, int vehicleid, string document_type, string language)
        {
            string query_str = "SELECT language, url, document_index, document_type FROM documents JOIN vehicle_documents ON (vehicle_documents.document_id=documents.id) where vehicle_documents.vehicle_id = '" + vehicleid + "' AND documents.document_type='" + EscapeSql(document_type) + "' AND language='" + language + "' ORDER BY document_index";
            List<object[]> localized = Query(query_str);

            if (localized.Count > 0)
            {
                string url = localized[0][1].ToString();
                if (localized[0][2].ToString().Equals("1"))
                {
                    if (manuals.Count > 0)
                        manuals[0] = url;
                    else
                        manuals.Add(url);
                }
                else if (defaultcount > 1)
                    manuals[1] = url;
                else
                    manuals.Add(url);
            }
            if (localized.Count > 1)
            {
                if (defaultcount > 1)
                    manuals[1] = localized[1][1].ToString();
                else
                    manuals.Add(localized[1][1].ToString());
            }
        }

        /// <summary>
        /// Returns all data items at the given Address with AccessLevel above 0, or null when there
        /// are none. Rows have 21 columns: the DataItems layout without Signed.
        /// </summary>
        public override List<object[]> GetDataItems(int address)
        {
            //Get the possible language table to select the strings from the database.
            string langtable = GetLanguageTableName();

            string query_str = "SELECT '" + langtable + "'.Description, DataItems.Id, DataItems.NameTag, DataItems.DescriptionTag, DataItems.Address, DataItems.ByteOffset, DataItems.Size, DataItems.Multiplier, DataItems.Offset, DataItems.DefaultUnit, DataItems.DefaultFormatString, DataItems.DisplayAsFunction, DataItems.AccessLevel, DataItems.Interval, DataItems.MaxValue, DataItems.MinValue, DataItems.CheckBounds, DataItems.BigEndian,  DataItems.BitOffset, DataItems.BitSize, DataItems.Broadcast FROM DataItems LEFT JOIN '" + langtable + "' ON (DataItems.NameTag = '" + langtable + "'.Tag) WHERE DataItems.Address = '" + address.ToString() + "' AND DataItems.AccessLevel > 0";
            List<object[]> results = Query(query_str);
            if (results.Count > 0) return results;
            else
                return null;
        }

        /// <summary>
        /// Looks up the legacy RequestID for a data item id. Returns 0 when no row exists or the
        /// value does not parse; DataItemsIdForRequestID performs the reverse lookup.
        /// </summary>
        public override int RequestIDForDataItemsId(int from)
        {
            string query_str = "SELECT RequestID FROM legacy_requests WHERE data_item_id = '" + from.ToString() + "'";
            List<object[]> results = Query(query_str);
            if (results.Count > 0)
            {
                string s1 = results[0][0].ToString();
                int i;
                int.TryParse(s1, out i);
                return i;
            }
            else
                return 0;

        }

        /// <summary>
        /// Reverse of RequestIDForDataItemsId. Returns 0 when the RequestID is unknown.
        /// </summary>
        public override int DataItemsIdForRequestID(int from)
        {

            string query_str = "SELECT data_item_id FROM legacy_requests WHERE RequestID = '" + from.ToString() + "'";
            List<object[]> results = Query(query_str);
            if (results.Count > 0)
            {
                string s1 = results[0][0].ToString();
                int i;
                int.TryParse(s1, out i);
                return i;
            }
            else
                return 0;

        }

        public override string FentanexSoftwareId(int moduleid, string key)
        {
            return "";
        }

        public override bool UpdateFentanexSoftwareId(int moduleid, string key, string filename)
        {
            return false;
        }

        public override List<object[]> InjectorGroupForVehicleId(int vehicleId)
        {
            return null;
        }

        public override bool InjectorPartNumberIsInGroup(string injectorpartnumber, string injectorgroupnumber)
        {
            return false;
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside one quoted SQL literal, for example
        /// a'b becomes a''b. Null is returned unchanged.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// While IsConnected is true, the connection stored earlier is returned again. Otherwise a
        /// new SQLiteConnection is opened from the ConnectionString property and cached in
        /// _connection. An exception from Open reaches the caller, and nothing is cached in that
        /// case.
        /// </summary>
        protected override System.Data.IDbConnection GetOpenConnection(string connectionString)
        {
            //Already connected
            if (!IsConnected)
            {
                try
                {
                    SQLiteConnection connection = new SQLiteConnection(ConnectionString);
                    connection.Open();
                    _connection = connection;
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
