/*
 * Answers lookups of vehicle, ECU, trouble-code, data-item and document records from an SQLite
 * database by building SQL text and passing it to the inherited Query method, whose rows the code
 * reads as object arrays by SELECT column position. Display text comes from a language table named
 * after the culture tag picked by GetLanguageTableName, and GetDescriptionByTagName turns a tag
 * into that text, falling back to the tag itself. String arguments go through EscapeSql before
 * they are placed inside quoted literals, while integer arguments are concatenated directly. When
 * nothing matches, most lookups return null, an empty string, an empty list or 0 rather than
 * throwing. GetOpenConnection opens one SQLite connection and keeps it in _connection for later
 * calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Globalization;

namespace PRIVIVAN.Data
{
    //! Data access methods using SQLite for DB v3. Inherits from DataLayer
    public class DataLayer_DB3 : DataLayer
    {
        /// <summary>
        /// Doubles every single quote so the value can sit inside a single-quoted SQL literal, for
        /// example it's becomes it''s. A null input stays null, and concatenating that null into a
        /// query gives an empty literal.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Looks up descriptiontag in the current language table and returns its Description text.
        /// If no row matches, or the matching description is empty, nametag is returned instead.
        /// Most callers pass the same tag twice, so an untranslated tag is shown as the raw tag.
        /// </summary>
        public override string GetDescriptionByTagName(string descriptiontag, string nametag)
        {
            string res = null;

            // The language tag is used as the table name; it is quoted because tags such as en-US
            // contain a hyphen.
            string language = GetLanguageTableName();
            string sql = "SELECT '" + language + "'.Description FROM '" + language + "'  WHERE Tag = '" + EscapeSql(descriptiontag) + "'";

            List<Object[]> rows;
            rows = Query(sql);
            // If several rows share the tag, each one overwrites res, so the last row returned
            // wins.
            foreach (Object[] row in rows)
            {
                res = (row[0].ToString().Length == 0) ? nametag : row[0].ToString();
            }
            if (res == null)
                res = nametag;
            return res;
        }

        /// <summary>
        /// Returns the localized description of the application that the ECU belongs to, or null
        /// when the ECU has no application row. ECUs links to ECUApplications through
        /// ECUApplicationId.
        /// </summary>
        public override string GetECUApplicationDescription(int ecuid)
        {
            string res = null;

            string language = GetLanguageTableName();
            // The LEFT JOIN keeps the application row even when the language table has no entry
            // for its tag, so column 1 (the tag) is still there as a fallback.
            string sql = "SELECT '" + language + "'.Description, ECUApplications.Tag, ECUApplications.IconFilename FROM ECUApplications LEFT JOIN '" + language + "' ON ECUApplications.Tag = '" + language + "'.Tag INNER JOIN ECUs ON ECUs.ECUApplicationId = ECUApplications.Id WHERE ECUs.Id = " + ecuid.ToString() + " LIMIT 1";

            List<Object[]> rows;
            rows = Query(sql);
            // LIMIT 1 means the count is only 0 or 1 here.
            if (rows.Count == 1)
            {
                // An empty description falls back to the application tag in column 1.
                res = (rows[0][0].ToString().Length == 0) ? rows[0][1].ToString() : rows[0][0].ToString();
            }

            return res;
        }

        /// <summary>
        /// Returns the ECUTypeTag text stored on the ECU row, or null when no ECU has this id.
        /// </summary>
        public override string GetECUTypeTag(int ecuid)
        {
            string res = null;

            string sql = "SELECT ECUTypeTag FROM ECUs WHERE ECUs.Id = " + ecuid.ToString() + " LIMIT 1";

            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count == 1)
            {
                res = rows[0][0].ToString();
            }

            return res;
        }

        /// <summary>
        /// Runs the same query as GetECUApplicationDescription but returns column 2, the
        /// application's icon file name, or null when the ECU has no application row.
        /// </summary>
        public override string GetECUApplicationIconFilename(int ecuid)
        {
            string res = null;

            string language = GetLanguageTableName();
            string sql = "SELECT '" + language + "'.Description, ECUApplications.Tag, ECUApplications.IconFilename FROM ECUApplications LEFT JOIN '" + language + "' ON ECUApplications.Tag = '" + language + "'.Tag INNER JOIN ECUs ON ECUs.ECUApplicationId = ECUApplications.Id WHERE ECUs.Id = " + ecuid.ToString() + " LIMIT 1";

            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count == 1)
            {
                res = rows[0][2].ToString();
            }
            return res;
        }

        /// <summary>
        /// Maps a trouble code's CodeID to its Code text, or null when no row matches.
        /// </summary>
        public override string GetTroubleCodeFromCodeNumber(string codeNumber)
        {
            string res = null;

            string sql = "SELECT TroubleCodes.Code FROM TroubleCodes WHERE TroubleCodes.CodeID = '" + EscapeSql(codeNumber) + "' LIMIT 1";

            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count == 1)
            {
                res = rows[0][0].ToString();
            }
            return res;
        }

        /// <summary>
        /// Returns the localized conditions text for a trouble code on a given vehicle. The code is
        /// matched on TroubleCodes.Code, and only detail rows mapped to the vehicle through
        /// VehiclesMapToTroubleCodesDetails are considered. Returns an empty string when the
        /// vehicle has no such detail.
        /// </summary>
        public override string GetConditionsDTC(string code, int vehicleid)
        {
            string res = "";

            string language = GetLanguageTableName();
            string sql = "SELECT TroubleCodesDetails.ConditionsTag FROM TroubleCodesDetails JOIN TroubleCodes ON (TroubleCodes.Id=TroubleCodesDetails.TroubleCodesId) WHERE TroubleCodes.Code='" + EscapeSql(code) + "' AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails WHERE VehiclesId=" + vehicleid + ") LIMIT 1";
            List<Object[]> rows;

            rows = Query(sql);
            if (rows.Count == 1)
            {
                string tag = rows[0][0].ToString();
                // The stored value is a tag, so it is translated; a missing translation yields the
                // tag itself.
                res = GetDescriptionByTagName(tag, tag);
            }

            return res;
        }

        /// <summary>
        /// Same match as GetConditionsDTC, but it reads and translates RecoveryTag. Returns an
        /// empty string when the vehicle has no detail row for the code.
        /// </summary>
        public override string GetRecoveryDTC(string code, int vehicleid)
        {
            string res = "";

            string language = GetLanguageTableName();
            string sql = "SELECT TroubleCodesDetails.RecoveryTag FROM TroubleCodesDetails JOIN TroubleCodes ON (TroubleCodes.Id=TroubleCodesDetails.TroubleCodesId) WHERE TroubleCodes.Code='" + EscapeSql(code) + "' AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails WHERE VehiclesId=" + vehicleid + ") LIMIT 1";
            List<Object[]> rows;

            rows = Query(sql);
            if (rows.Count == 1)
            {
                string tag = rows[0][0].ToString();
                res = GetDescriptionByTagName(tag, tag);
            }

            return res;
        }

        /// <summary>
        /// Same match as GetConditionsDTC, but it returns the URL column as stored, without
        /// translation, or an empty string when there is no detail row.
        /// </summary>
        public override string GetURLDTC(string code, int vehicleid)
        {
            string res = "";

            string language = GetLanguageTableName();
            string sql = "SELECT TroubleCodesDetails.URL FROM TroubleCodesDetails JOIN TroubleCodes ON (TroubleCodes.Id=TroubleCodesDetails.TroubleCodesId) WHERE TroubleCodes.Code='" + EscapeSql(code) + "' AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails WHERE VehiclesId=" + vehicleid + ") LIMIT 1";
            List<Object[]> rows;

            rows = Query(sql);
            if (rows.Count == 1)
            {
                res = rows[0][0].ToString();
            }

            return res;
        }
        /// <summary>
        /// Same as GetURLDTC but reads the URLB column; an empty string means no vehicle-specific
        /// detail.
        /// </summary>
        public override string GetURLBDTC(string code, int vehicleid)
        {
            string res = "";

            string language = GetLanguageTableName();
            string sql = "SELECT TroubleCodesDetails.URLB FROM TroubleCodesDetails JOIN TroubleCodes ON (TroubleCodes.Id=TroubleCodesDetails.TroubleCodesId) WHERE TroubleCodes.Code='" + EscapeSql(code) + "' AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails WHERE VehiclesId=" + vehicleid + ") LIMIT 1";
            List<Object[]> rows;

            rows = Query(sql);
            if (rows.Count == 1)
            {
                res = rows[0][0].ToString();
            }

            return res;
        }

        /// <summary>
        /// Finds the trouble code for an SPN and FMI pair reported by a given ECU. All three values
        /// must match; otherwise an empty string is returned.
        /// </summary>
        public override string GetTroubleCodeFromSPNFMI(int spn, int fmi, int ecuid)
        {
            string res = "";
            string sql = "SELECT Code FROM TroubleCodeSPNFMI WHERE SPN=" + spn + " AND FMI=" + fmi + " AND ECUId=" + ecuid + " LIMIT 1";
            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count == 1)
            {
                res = rows[0][0].ToString();
            }
            return res;
        }

        /// <summary>
        /// Returns the TroubleCodes.Id for a code id that is mapped to the ECU through
        /// ECUsMapToTroubleCodes. Returns 0 when the code is not mapped to that ECU or the id does
        /// not parse.
        /// </summary>
        public override int GetTroubleCodeId(string dtc, int ecuid)
        {
            int res = 0;

            string sql = "SELECT TroubleCodes.Id FROM TroubleCodes INNER JOIN ECUsMapToTroubleCodes ON (TroubleCodes.Id = ECUsMapToTroubleCodes.TroubleCodesId) WHERE ECUsMapToTroubleCodes.ECUId = '" + ecuid.ToString() + "' AND TroubleCodes.CodeID = '" + EscapeSql(dtc) + "' LIMIT 1";

            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count == 1)
            {
                string id = rows[0][0].ToString();
                // On a failed parse TryParse sets res to 0, so an unparsable id and a missing row
                // give the same result.
                int.TryParse(id, out res);
            }
            return res;
        }

        public override string GetTroubleCodeDescription(string dtc, int ecuid, int vehicleid)
        {
            // Stays null when neither the vehicle-specific query nor the ECU fallback finds a row.
            string res = null;

            string language = GetLanguageTableName();
            // The first attempt matches the vehicle-specific detail on TroubleCodes.CodeId.
            string sql = "SELECT TroubleCodesDetails.DescriptionTag FROM TroubleCodesDetails JOIN TroubleCodes ON (TroubleCodes.Id=TroubleCodesDetails.TroubleCodesId) WHERE TroubleCodes.CodeId='" + EscapeSql(dtc) + "' AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails WHERE VehiclesId=" + vehicleid + ") LIMIT 1";

            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count == 1)
            {
                string tag = rows[0][0].ToString();
                res = GetDescriptionByTagName(tag, tag);
            }
            else
            {
                // Fallback used when the vehicle has no detail row: the code's own description
                // tag, limited to codes mapped to the ECU.
                sql = "SELECT '" + language + "'.Description, TroubleCodes.DescriptionTag FROM TroubleCodes INNER JOIN ECUsMapToTroubleCodes ON (TroubleCodes.Id = ECUsMapToTroubleCodes.TroubleCodesId) LEFT JOIN '" + language + "' ON TroubleCodes.DescriptionTag = '" + language + "'.Tag WHERE ECUsMapToTroubleCodes.ECUId = '" + ecuid.ToString() + "' AND TroubleCodes.CodeID = '" + EscapeSql(dtc) + "' LIMIT 1";
                rows = Query(sql);
                if (rows.Count == 1)
                {
                    // Column 0 already holds the joined description, but the tag in column 1 is
                    // translated again through GetDescriptionByTagName, which also supplies the
                    // tag as a fallback when the description is empty.
                    string tag = rows[0][1].ToString();
                    res = GetDescriptionByTagName(tag, tag);
                }
            }
            return res;
        }

        /// <summary>
        /// Returns the translated DetailsTag of the detail row for trouble code id tcid that is
        /// mapped to the vehicle. tcid is a TroubleCodes.Id, such as the value from
        /// GetTroubleCodeId, not the code text.
        /// </summary>
        public override string GetTroubleCodeDetailDescription(int tcid, int vehicleid)
        {
            string res = null;

            string language = GetLanguageTableName();
            string sql = "SELECT TroubleCodesDetails.DetailsTag FROM TroubleCodesDetails WHERE TroubleCodesDetails.TroubleCodesId = " + tcid.ToString() + " AND TroubleCodesDetails.Id IN (SELECT TroubleCodesDetailsId FROM VehiclesMapToTroubleCodesDetails WHERE VehiclesId=" + vehicleid +  ") LIMIT 1";

            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count == 1)
            {
                string tag = rows[0][0].ToString();
                res = GetDescriptionByTagName(tag, tag);
            }
            else
            {
                // Without a vehicle-specific detail the caller gets the resource text keyed
                // InformationNotAvailable instead of null or an empty string.
                res = ResourceManager.GetString("InformationNotAvailable");
            }
            
            return res;
        }

        /// <summary>
        /// Returns every data item mapped to the ECU whose AccessLevel lies from 1 up to
        /// accesslevel; for example accesslevel 2 admits items at levels 1 and 2 but not 0 or 3.
        /// Each row has 22 columns: the localized name (empty or null when there is no translation)
        /// at 0, Id at 1, then the item columns in the listed order through Signed at 21.
        /// </summary>
        public override List<Object[]> GetAllDataItems(int ecuid, int accesslevel)
        {
            string language = GetLanguageTableName();
            string sql = "SELECT '" + language + "'.Description, DataItems.Id, DataItems.NameTag, DataItems.DescriptionTag, DataItems.Address, DataItems.ByteOffset, DataItems.Size, DataItems.Multiplier, DataItems.Offset, DataItems.DefaultUnit, DataItems.DefaultFormatString, DataItems.DisplayAsFunction, DataItems.AccessLevel, DataItems.Interval, DataItems.MaxValue, DataItems.MinValue, DataItems.CheckBounds, DataItems.BigEndian,  DataItems.BitOffset, DataItems.BitSize, DataItems.Broadcast, DataItems.Signed FROM DataItems INNER JOIN ECUsMapToDataItems ON (DataItems.Id = ECUsMapToDataItems.DataItemsId) INNER JOIN ECUs ON (ECUs.Id = ECUsMapToDataItems.ECUId) LEFT JOIN '" + language + "' ON (DataItems.NameTag = '" + language + "'.Tag) WHERE ECUsMapToDataItems.ECUId = '" + ecuid.ToString() + "' AND DataItems.AccessLevel <= " + accesslevel.ToString() + " AND DataItems.AccessLevel > 0";

            List<Object[]> rows;
            rows = Query(sql);
            return rows;
        }
        
        /// <summary>
        /// Returns the distinct ids of data items mapped to any of the given ECU ids and allowed at
        /// accesslevel. An empty list returns at once, because the WHERE clause below needs at
        /// least one ECU term.
        /// </summary>
        public override List<int> GetAllDataItemsForECUs(ArrayList ecudbidentifers, int accesslevel)
        {
            List<int> dblist = new List<int>();
            if (ecudbidentifers.Count < 1)// no ECUs defined 
                return dblist;
            String dbstrIdentifiers = "(";
            // Each element is cast to int by foreach, so the ArrayList must hold boxed ints; any
            // other element type makes the cast throw.
            foreach (int ecudbid in ecudbidentifers)
            {
                dbstrIdentifiers += "ECUsMapToDataItems.ECUId='" + ecudbid + "' OR ";
            }
            if (dbstrIdentifiers.Length > 4)
            {
                // For ids 3 and 7 the text is "(ECUsMapToDataItems.ECUId='3' OR
                // ECUsMapToDataItems.ECUId='7' OR ". Dropping the last three characters removes
                // the trailing "OR " and the result ends as "...='7' ) AND ", which the
                // access-level conditions then extend.
                dbstrIdentifiers = dbstrIdentifiers.Substring(0, dbstrIdentifiers.Length - 3);//remove last OR
                dbstrIdentifiers += ") AND ";
            }
            String dbstrWhere = "WHERE " + dbstrIdentifiers;

            // DISTINCT keeps an item that is shared by several of the ECUs to one entry in the
            // result.
            string sql = "SELECT DISTINCT ECUsMapToDataItems.DataItemsId FROM ECUsMapToDataItems JOIN DataItems ON (ECUsMapToDataItems.DataItemsId = DataItems.Id) " + dbstrWhere + " DataItems.AccessLevel <= " + accesslevel + " AND DataItems.AccessLevel > 0";

            List<Object[]> rows;
            rows = Query(sql);

            foreach (Object[] row in rows)
            {
                int iVal;
                Int32.TryParse(row[0].ToString(), out iVal);
                // An id that does not parse is added as 0, not skipped.
                dblist.Add(iVal);
            }

            return dblist;
        }

        /// <summary>
        /// Builds the same OR clause as GetAllDataItemsForECUs but also keeps only mappings flagged
        /// as default.
        /// </summary>
        public override List<int> GetDefaultDataItemsForECUs(ArrayList ecudbidentifers, int accesslevel)
        {
            List<int> dblist = new List<int>();
            if (ecudbidentifers.Count < 1)// no ECUs defined 
                return dblist;
            String dbstrIdentifiers = "(";
            foreach (int ecudbid in ecudbidentifers)
            {
                dbstrIdentifiers += "ECUsMapToDataItems.ECUId='" + ecudbid + "' OR ";
            }
            if (dbstrIdentifiers.Length > 4)
            {
                dbstrIdentifiers = dbstrIdentifiers.Substring(0, dbstrIdentifiers.Length - 3);//remove last OR
                dbstrIdentifiers += ") AND ";
            }
            String dbstrWhere = "WHERE " + dbstrIdentifiers;

            // Default is bracketed because it is an SQL keyword; the flag is compared with the
            // text '1'.
            string sql = "SELECT DISTINCT ECUsMapToDataItems.DataItemsId FROM ECUsMapToDataItems JOIN DataItems ON (ECUsMapToDataItems.DataItemsId = DataItems.Id) " + dbstrWhere + " ECUsMapToDataItems.[Default]='1' AND DataItems.AccessLevel <= " + accesslevel + " AND DataItems.AccessLevel > 0";

            List<Object[]> rows;
            rows = Query(sql);

            foreach (Object[] row in rows)
            {
                int iVal;
                Int32.TryParse(row[0].ToString(), out iVal);
                dblist.Add(iVal);
            }

            return dblist;
        }

        /// <summary>
        /// Returns one data item row in the same 22-column layout as GetAllDataItems, or null when
        /// the id is missing or its AccessLevel is 0. No upper access-level limit is applied here.
        /// </summary>
        public override Object[] GetDataItem(int id)
        {
            string language = GetLanguageTableName();
            string sql = "SELECT '" + language + "'.Description, DataItems.Id, DataItems.NameTag, DataItems.DescriptionTag, DataItems.Address, DataItems.ByteOffset, DataItems.Size, DataItems.Multiplier, DataItems.Offset, DataItems.DefaultUnit, DataItems.DefaultFormatString, DataItems.DisplayAsFunction, DataItems.AccessLevel, DataItems.Interval, DataItems.MaxValue, DataItems.MinValue, DataItems.CheckBounds, DataItems.BigEndian,  DataItems.BitOffset, DataItems.BitSize, DataItems.Broadcast, DataItems.Signed FROM DataItems LEFT JOIN '" + language + "' ON (DataItems.NameTag = '" + language + "'.Tag) WHERE DataItems.Id = '" + id.ToString() + "' AND DataItems.AccessLevel > 0";

            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count > 0)
                return rows[0];
            else
                return null;
        }

        /// <summary>
        /// Returns the freeze-frame items mapped to the ECU, with the same access-level window as
        /// GetAllDataItems. The layout has 19 columns: it lacks Interval, Broadcast and Signed, so
        /// MaxValue sits at 13, and BitOffset and BitSize sit at 17 and 18.
        /// </summary>
        public override List<Object[]> GetAllFreezeFrameItems(int ecuid, int accesslevel)
        {
            string language = GetLanguageTableName();
            string sql = "SELECT '" + language + "'.Description, FreezeFrameDataItems.Id, FreezeFrameDataItems.NameTag, FreezeFrameDataItems.DescriptionTag, FreezeFrameDataItems.Address, FreezeFrameDataItems.ByteOffset, FreezeFrameDataItems.Size, FreezeFrameDataItems.Multiplier, FreezeFrameDataItems.Offset, FreezeFrameDataItems.DefaultUnit, FreezeFrameDataItems.DefaultFormatString, FreezeFrameDataItems.DisplayAsFunction, FreezeFrameDataItems.AccessLevel, FreezeFrameDataItems.MaxValue, FreezeFrameDataItems.MinValue, FreezeFrameDataItems.CheckBounds, FreezeFrameDataItems.BigEndian,  FreezeFrameDataItems.BitOffset, FreezeFrameDataItems.BitSize FROM FreezeFrameDataItems INNER JOIN ECUsMapToFreezeFrameDataItems ON (FreezeFrameDataItems.Id = ECUsMapToFreezeFrameDataItems.DataItemsId) INNER JOIN ECUs ON (ECUs.Id = ECUsMapToFreezeFrameDataItems.ECUId) LEFT JOIN '" + language + "' ON (FreezeFrameDataItems.NameTag = '" + language + "'.Tag) WHERE ECUsMapToFreezeFrameDataItems.ECUId = '" + ecuid.ToString() + "' AND FreezeFrameDataItems.AccessLevel <= " + accesslevel.ToString() + " AND FreezeFrameDataItems.AccessLevel > 0";

            List<Object[]> rows;
            rows = Query(sql);
            return rows;
        }

        /// <summary>
        /// Returns the historical data items of every historical data group mapped to the ECU,
        /// sorted by Address and then ByteOffset. The access check uses the group's AccessLevel,
        /// not the item's, and that level is returned last at column 19. Broadcast comes early at
        /// column 4, so the indexes differ from those of GetAllDataItems.
        /// </summary>
        public override List<Object[]> GetAllHistoricalDataItems(int ecuid, int accesslevel)
        {
            string language = GetLanguageTableName();
            string sql = "SELECT '" + language + "'.Description, HistoricalDataItems.Id,  HistoricalDataItems.NameTag, HistoricalDataItems.DescriptionTag, HistoricalDataItems.Broadcast, HistoricalDataItems.Address, HistoricalDataItems.ByteOffset, HistoricalDataItems.Size, HistoricalDataItems.BitOffset, HistoricalDataItems.BitSize, HistoricalDataItems.Multiplier, HistoricalDataItems.Offset, HistoricalDataItems.DefaultUnit, HistoricalDataItems.DefaultFormatString, HistoricalDataItems.DisplayAsFunction, HistoricalDataItems.MaxValue, HistoricalDataItems.MinValue, HistoricalDataItems.CheckBounds, HistoricalDataItems.BigEndian, HistoricalData.AccessLevel FROM HistoricalDataItems INNER JOIN HistoricalDataMapToHistoricalDataItems ON HistoricalDataItems.Id = HistoricalDataMapToHistoricalDataItems.HistoricalDataItemsId INNER JOIN HistoricalData ON HistoricalDataMapToHistoricalDataItems.HistoricalDataId = HistoricalData.Id INNER JOIN ECUsMapToHistoricalData ON HistoricalData.Id = ECUsMapToHistoricalData.HistoricalDataId INNER JOIN ECUs ON ECUsMapToHistoricalData.ECUId = ECUs.Id LEFT JOIN '" + language + "' ON HistoricalDataItems.NameTag = '" + language + "'.Tag WHERE ECUs.Id = '" + ecuid.ToString() + "' AND HistoricalData.AccessLevel <= " + accesslevel.ToString() + " AND HistoricalData.AccessLevel > 0 ORDER BY HistoricalDataItems.Address, HistoricalDataItems.ByteOffset";

            List<Object[]> rows;
            rows = Query(sql);
            return rows;
        }

        /// <summary>
        /// Returns one column of a data item as text, or an empty string when the field name is
        /// rejected, the item is missing or its AccessLevel is 0.
        /// </summary>
        public override string GetFieldForDataItem(string field, int id)
        {
            string language = GetLanguageTableName();
            // The field name is placed in the SQL unquoted, so only word characters are accepted,
            // optionally in brackets, such as Multiplier or [Default]. Anything else, including
            // null, returns an empty string before any query runs.
            if (field == null || !Regex.IsMatch(field, @"^\[?\w+\]?$"))
                return "";
            string sql = "SELECT DataItems." + field + " FROM DataItems WHERE DataItems.Id = '" + id.ToString() + "' AND DataItems.AccessLevel > 0";

            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count > 0)
                return rows[0][0].ToString();
            else
                return "";
        }

        /// <summary>
        /// Finds an ECU that the data item is mapped to and returns the icon file name of that
        /// ECU's application. Returns null when the item has no mapping or the ECU id does not
        /// parse to a positive number.
        /// </summary>
        public override string GetECUIconFromDataItemId(int dataitemid)
        {
            string filename = null;

            string sql = "SELECT DISTINCT ECUsMapToDataItems.ECUId FROM ECUsMapToDataItems WHERE ECUsMapToDataItems.DataItemsId = '" + dataitemid + "'";
            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count > 0)
            {
                int ecuid;
                // Only the first returned mapping is used when the item belongs to several ECUs.
                int.TryParse(rows[0][0].ToString(), out ecuid);
                if (ecuid > 0)
                {
                    sql = "SELECT ECUApplications.IconFilename FROM ECUApplications JOIN ECUs ON (ECUs.ECUApplicationId = ECUApplications.Id) WHERE ECUs.Id = '" + ecuid + "'";
                    List<Object[]> rows2;
                    rows2 = Query(sql);
                    // An ECU without an application row gives null.
                    if (rows2.Count > 0)
                        return rows2[0][0].ToString();
                }

            }

            return filename;
        }

        /// <summary>
        /// Returns the distinct data item ids that are reachable from the vehicle through its ECUs
        /// (VehiclesMapToECUs, then ECUsMapToDataItems) and allowed at AccessLevel, so an item
        /// shared by two of the vehicle's ECUs appears once.
        /// </summary>
        public override List<int> GetAllDataItemsForVehicle(int vehicleid, int AccessLevel)
        {
            List<int> dblist = new List<int>();

            string sql = "SELECT DISTINCT ECUsMapToDataItems.DataItemsId FROM ECUsMapToDataItems JOIN VehiclesMapToECUs ON (VehiclesMapToECUs.ECUsId = ECUsMapToDataItems.ECUId) JOIN DataItems ON (ECUsMapToDataItems.DataItemsId = DataItems.Id) WHERE VehiclesMapToECUs.VehiclesId='" + vehicleid + "' AND DataItems.AccessLevel <= " + AccessLevel + " AND DataItems.AccessLevel > 0";

            List<Object[]> rows;
            rows = Query(sql);

            foreach (Object[] row in rows)
            {
                int iVal;
                Int32.TryParse(row[0].ToString(), out iVal);
                dblist.Add(iVal);
            }

            return dblist;
        }

        /// <summary>
        /// Same path as GetAllDataItemsForVehicle, limited to mappings whose Default flag is '1'.
        /// </summary>
        public override List<int> GetDefaultDataItemsForVehicle(int vehicleid, int AccessLevel)
        {
            List<int> dblist = new List<int>();

            string sql = "SELECT DISTINCT ECUsMapToDataItems.DataItemsId FROM ECUsMapToDataItems JOIN VehiclesMapToECUs ON (VehiclesMapToECUs.ECUsId = ECUsMapToDataItems.ECUId) JOIN DataItems ON (ECUsMapToDataItems.DataItemsId = DataItems.Id) WHERE VehiclesMapToECUs.VehiclesId='" + vehicleid + "' AND ECUsMapToDataItems.[Default]='1' AND DataItems.AccessLevel <= " + AccessLevel + " AND DataItems.AccessLevel > 0";

            List<Object[]> rows;
            rows = Query(sql);

            foreach (Object[] row in rows)
            {
                int iVal;
                Int32.TryParse(row[0].ToString(), out iVal);
                dblist.Add(iVal);
            }

            return dblist;
        }
        
        /// <summary>
        /// Runs one GetDataItem query per id, so the result has the same length and order as items.
        /// A missing or level-0 item leaves a null entry; for example ids 5 and 9 with 9 missing
        /// give a row for 5, then null.
        /// </summary>
        public override List<Object[]> GetDataItems(List<Int32> items)
        {
            List<Object[]> newlist = new List<object[]>();
            foreach (int i in items)
            {
                newlist.Add(GetDataItem(i));
            }
            return newlist;
        }

        /// <summary>
        /// Converts a raw value through the named table in data_item_conversion. Rows are data and
        /// value points, and the result lies on the straight line between the points that bracket
        /// rawdata.
        /// </summary>
        public override double GetDataItemTableLookupValue(string table_name, int rawdata)
        {
            double res = 0;
            // Linear interpolation in a lookup table. The upper point is the row with the nearest
            // data above rawdata. The lower point is the row with the nearest data below rawdata.
            // Example: upper (data 100, value 50), lower (data 0, value 0) and rawdata 40 give
            // slope 0.4 and a result of 20. If no upper row exists, the loop body never runs and 0
            // is returned.
            List<Object[]> rows = Query("SELECT data, value FROM data_item_conversion WHERE table_name='" + EscapeSql(table_name) + "' AND data>'" + rawdata + "' ORDER BY data ASC LIMIT 1");
            foreach (Object[] row in rows)
            {
                double data1 = double.Parse(row[0].ToString());
                double value1 = double.Parse(row[1].ToString());
                double data0 = 0;
                double value0 = 0;
                // A rawdata equal to a table point takes that point as the lower bound, which gives
                // its value. If no lower row exists, data0 and value0 stay 0, and the line is
                // drawn from the origin to the upper point.
                List<Object[]> rows2 = Query("SELECT data, value FROM data_item_conversion WHERE table_name='" + EscapeSql(table_name) + "' AND data<='" + rawdata + "' ORDER BY data DESC LIMIT 1");
                foreach (Object[] row2 in rows2)
                {
                    data0 = double.Parse(row2[0].ToString());
                    value0 = double.Parse(row2[1].ToString());
                }

                // Example with a real lower row: rawdata 150 between (100, 50) and (200, 90) gives
                // slope (150 - 100) / (200 - 100) = 0.5 and a result of 50 + 40 * 0.5 = 70.
                double slope = (rawdata - data0) / (data1 - data0);
                res = value0 + (value1 - value0) * slope;
            }
            return res;
        }

        /// <summary>
        /// Returns the distinct non-empty model years of the brand's vehicles released up to
        /// vehiclereleaselevel, newest first by the database ordering.
        /// </summary>
        public override List<string> GetAllModelYears(int vehiclereleaselevel, string brand)
        {
            List<string> list = new List<string>();
            List<Object[]> rows = Query("SELECT DISTINCT ModelYear FROM Vehicles WHERE ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY ModelYear DESC");
            foreach (Object[] row in rows)
            {
                string s = row[0].ToString();
                if (!s.Equals("")) list.Add(s);
            }
            return list;
        }
        /// <summary>
        /// Same as GetAllModelYears but limited to one product line.
        /// </summary>
        public override List<string> GetModelYears(string productline, int vehiclereleaselevel, string brand)
        {
            List<string> list = new List<string>();
            List<Object[]> rows = Query("SELECT DISTINCT ModelYear FROM Vehicles WHERE Line='" + EscapeSql(productline) + "' AND ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY ModelYear DESC");
            foreach (Object[] row in rows)
            {
                string s = row[0].ToString();
                if (!s.Equals("")) list.Add(s);
            }
            return list;
        }
        /// <summary>
        /// Returns the distinct non-empty product lines of the brand's vehicles released up to
        /// vehiclereleaselevel, in ascending order.
        /// </summary>
        public override List<string> GetAllProductLines(int vehiclereleaselevel, string brand)
        {
            List<string> list = new List<string>();
            List<Object[]> rows;
            try
            {
                rows = Query("SELECT DISTINCT Line FROM Vehicles WHERE ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Line ASC");
            }
            catch (Exception)
            {
                throw;
            }
        
            foreach (Object[] row in rows)
            {
                string s = row[0].ToString();
                if (!s.Equals(""))
                {
                    list.Add(s);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns each model as a pair of its description string and its Id as an int, with the
        /// query picked by which filters are empty. Both productline and modelyear must be
        /// non-null, because Equals is called on them.
        /// </summary>
        public override List<Object[]> GetModels(string productline, string modelyear, int vehiclereleaselevel, string brand)
        {
            List<Object[]> list = new List<Object[]>();
            List<Object[]> rows;
            // An empty string means that filter is not applied: an empty line with a non-empty
            // year filters by year only, two empty values filter by release level and brand only,
            // and the last branch applies both filters.
            if (productline.Equals("") && !modelyear.Equals(""))
                rows = Query("SELECT DISTINCT Description, Id FROM Vehicles WHERE ModelYear='" + EscapeSql(modelyear) + "' AND ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Description ASC");
            else if (!productline.Equals("") && modelyear.Equals(""))
                rows = Query("SELECT DISTINCT Description, Id FROM Vehicles WHERE Line='" + EscapeSql(productline) + "' AND ReleaseLevel<=" + vehiclereleaselevel  + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Description ASC");
            else if (productline.Equals("") && modelyear.Equals(""))
                rows = Query("SELECT DISTINCT Description, Id FROM Vehicles WHERE ReleaseLevel<=" + vehiclereleaselevel  + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Description ASC");
            else
                rows = Query("SELECT DISTINCT Description, Id FROM Vehicles WHERE ModelYear='" + EscapeSql(modelyear) + "' AND Line='" + EscapeSql(productline) + "' AND ReleaseLevel<=" + vehiclereleaselevel  + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Description ASC");

            // Models with an empty description are dropped; an Id that does not parse becomes 0.
            foreach (Object[] row in rows)
            {
                Object[] obj = new Object[2];
                obj[0] = row[0].ToString();
                int resultint;
                Int32.TryParse(row[1].ToString(), out resultint);
                obj[1] = resultint;
                if (!obj[0].Equals(""))
                    list.Add(obj);
            }
            return list;
        }

        /// <summary>
        /// Returns the output-state tests that the vehicle reaches through its test groups. The
        /// test's AccessLevel must be from 1 up to accesslevel, and the vehicle-to-group mapping's
        /// own AccessLevel must not exceed accesslevel.
        /// </summary>
        public override List<Object[]> GetTests(int vehicleid, int accesslevel)
        {
            string language = GetLanguageTableName();
            List<Object[]> list = new List<Object[]>();
            string sql = "SELECT DISTINCT OutputStateTests.NameTag, OutputStateTests.DescriptionTag, OutputStateTests.Id, OutputStateTests.AccessLevel, OutputStateTests.WarningTag, VehiclesMapToOutputStateTestGroups.AccessLevel as vehicleaccesslevel FROM OutputStateTests INNER JOIN OutputStateTestGroupsMapToOutputStateTests ON (OutputStateTests.Id=OutputStateTestGroupsMapToOutputStateTests.OutputStateTestsId) INNER JOIN VehiclesMapToOutputStateTestGroups ON (OutputStateTestGroupsMapToOutputStateTests.OutputStateTestGroupsId=VehiclesMapToOutputStateTestGroups.OutputStateTestGroupsId) WHERE VehiclesMapToOutputStateTestGroups.VehiclesId='" + vehicleid + "' AND OutputStateTests.AccessLevel <= " + accesslevel + " AND OutputStateTests.AccessLevel > 0  AND VehiclesMapToOutputStateTestGroups.AccessLevel <= " + accesslevel + " ORDER BY OutputStateTests.NameTag";
            List<Object[]> rows;
            rows = Query(sql);
            foreach (Object[] row in rows)
            {
                // Slots are 0 the translated name, 1 the translated description, 2 the test id as
                // an int and 3 the translated warning; the order differs from the SELECT, where
                // the warning tag is column 4.
                Object[] obj = new Object[4];
                string nametag = row[0].ToString();
                string desctag = row[1].ToString();
                string warningtag = row[4].ToString();
                obj[0] = GetDescriptionByTagName(nametag, nametag);
                obj[1] = GetDescriptionByTagName(desctag, desctag);
                obj[3] = GetDescriptionByTagName(warningtag, warningtag);
                int resultint;
                Int32.TryParse(row[2].ToString(), out resultint);
                obj[2] = resultint;  // OutputStateTest id
                // A test whose translated name comes back empty is not listed.
                if (!obj[0].Equals(""))
                    list.Add(obj);
            }
            return list;
        }

        /// <summary>
        /// Returns the enabled commands of an output-state test in ascending command Id order. Each
        /// entry has seven slots: ECU id, translated command name, param1 to param4 and the prior
        /// command id, all numbers parsed as ints.
        /// </summary>
        public override List<Object[]> GetAllTestCommands(int outputstatetestid)
        {
            string language = GetLanguageTableName();
            List<Object[]> list = new List<Object[]>();
            // Enable > 0 keeps only enabled commands, and the Id ordering gives a stable sequence
            // for a test.
            string sql = "SELECT ECUId, CommandNameTag, param1, param2, param3, param4, PriorCommandId, OutputStateCommands.Id FROM OutputStateCommands  INNER JOIN OutputStateTestsMapToOutputStateCommands ON (OutputStateCommands.Id = OutputStateTestsMapToOutputStateCommands.OutputStateCommandsId) WHERE OutputStateTestsMapToOutputStateCommands.OutputStateTestsId='" + outputstatetestid + "' AND OutputStateCommands.Enable > 0 ORDER BY OutputStateCommands.Id ASC";
            
            List<Object[]> rows;
            rows = Query(sql);
            foreach (Object[] row in rows)
            {
                Object[] obj = new Object[7];
                int resultint;
                Int32.TryParse(row[0].ToString(), out resultint);
                string descriptiontag = row[1].ToString();
                string descriptionvalue = GetDescriptionByTagName(descriptiontag, descriptiontag);
                obj[0] = resultint;  // ecuid
                obj[1] = descriptionvalue;  // command name

                int id1;
                int id2;
                int id3;
                int id4;
                int id5;
                Int32.TryParse(row[2].ToString(), out id1);
                obj[2] = id1;  // Param1
                Int32.TryParse(row[3].ToString(), out id2);
                obj[3] = id2;  // Param2
                Int32.TryParse(row[4].ToString(), out id3);
                obj[4] = id3;  // Param3
                Int32.TryParse(row[5].ToString(), out id4);
                obj[5] = id4;  // Param4
                Int32.TryParse(row[6].ToString(), out id5);
                obj[6] = id5;  // priorcommandid

                if (!obj[0].Equals(""))
                    list.Add(obj);
            }
            return list;
        }

        public override object[] GetOutputStateTestParams(int cmdid)
        {
            // The four slots stay null when no command has this id; otherwise they hold param1 to
            // param4 as ints, with 0 for unparsable values.
            Object[] param = new Object[4];
            string sql = "SELECT param1, param2, param3, param4 FROM OutputStateCommands  WHERE OutputStateCommands.Id='" + cmdid + "' LIMIT 1";
            
            List<Object[]> rows;
            rows = Query(sql);
            foreach (Object[] row in rows)
            {
                int id1;
                int id2;
                int id3;
                int id4;
                Int32.TryParse(row[0].ToString(), out id1);
                Int32.TryParse(row[1].ToString(), out id2);
                Int32.TryParse(row[2].ToString(), out id3);
                Int32.TryParse(row[3].ToString(), out id4);
                param[0] = id1;
                param[1] = id2;
                param[2] = id3;
                param[3] = id4;
            }
            return param;
        }

        /// <summary>
        /// Returns the vehicle Id that matches model year, line, model description, release level
        /// and brand together. Returns 0 when nothing matches, when more than one distinct
        /// description and Id pair matches, or when the Id does not parse.
        /// </summary>
        public override int GetVehicleId(string productline, string modelyear, string model, int vehiclereleaselevel, string brand)
        {
            List
            <Object[]> list = new List<Object[]>();
            int retval = 0;

            List<Object[]> rows = Query("SELECT DISTINCT Description, Id FROM Vehicles" +
                    " WHERE ModelYear='" + EscapeSql(modelyear) + "'" +
                    " AND Line='" + EscapeSql(productline) + "'" +
                    " AND Description='" + EscapeSql(model) + "'" +
                    " AND ReleaseLevel<=" + vehiclereleaselevel + " AND Brand='" + EscapeSql(brand) + "' ORDER BY Description ASC");

            foreach (Object[] row in rows)
            {
                Object[] obj = new Object[2];
                obj[0] = row[0].ToString();
                int resultint;
                Int32.TryParse(row[1].ToString(), out resultint);
                obj[1] = resultint;
                if (!obj[0].Equals(""))
                    list.Add(obj);
            }
            // Requiring exactly one entry means an ambiguous match is treated the same as no
            // match.
            if (list.Count == 1)
            {
                string id = list.ElementAt(0)[1].ToString();
                int.TryParse(id, out retval);
                return retval;
            }
            else
                return 0;
        }

        /// <summary>
        /// Returns the id of the data item named LV_MAINT_REQ that is mapped to the ECU, or 0 when
        /// there is none or more than one.
        /// </summary>
        public override int GetServiceLampDataItemId(int ecuid)
        {
            List
            <Object[]> list = new List<Object[]>();
            int retval = 0;

            string sql = "SELECT DataItems.Id FROM DataItems " +
                " INNER JOIN ECUsMapToDataItems ON (DataItems.Id = ECUsMapToDataItems.DataItemsId) " +
                "WHERE ECUsMapToDataItems.ECUId='" + ecuid + "' AND DataItems.NameTag='LV_MAINT_REQ'";
            
            List<Object[]> rows;
            rows = Query(sql);

            foreach (Object[] row in rows)
            {
                Object[] obj = new Object[1];
                int resultint;
                Int32.TryParse(row[0].ToString(), out resultint);
                obj[0] = resultint;
                if (!obj[0].Equals(""))
                    list.Add(obj);
            }
            if (list.Count == 1)
            {
                string id = list.ElementAt(0)[0].ToString();
                int.TryParse(id, out retval);
                return retval;
            }
            else
                return 0;
        }

        /// <summary>
        /// Returns ECU rows with seven columns: Id, Protocol, SourceAddress, DestinationAddress,
        /// ECUTypeTag, ECUApplicationId and UniqueIdItem, ordered by application id and then type
        /// tag.
        /// </summary>
        public override List<Object[]> GetECUsFromVehicleId(int vehicleid)
        {
            // we could select just the ECU itself but we also want the protocol type of the ECU
            List<Object[]> list = new List<Object[]>();

            string sql = null;
            if (vehicleid == -1)
            {
                // we want all the ECUs for the engineering interface
                sql = "SELECT ECUs.Id, ECUs.Protocol, ECUs.SourceAddress, ECUs.DestinationAddress, ECUs.ECUTypeTag, ECUs.ECUApplicationId, ECUs.UniqueIdItem " +
                    "FROM ECUs ORDER BY ECUs.ECUApplicationId, ECUs.ECUTypeTag ASC";
            }
            else
            {
                sql = "SELECT ECUs.Id, ECUs.Protocol, ECUs.SourceAddress, ECUs.DestinationAddress, ECUs.ECUTypeTag, ECUs.ECUApplicationId, ECUs.UniqueIdItem " +
                    "FROM ECUs INNER JOIN VehiclesMapToECUs ON (ECUs.Id = VehiclesMapToECUs.ECUsId) "+
                    "WHERE VehiclesMapToECUs.VehiclesId='" + vehicleid + "' "+
                    "ORDER BY ECUs.ECUApplicationId, ECUs.ECUTypeTag ASC";
            }

            List<Object[]> rows;
            rows = Query(sql);
            // Callers get null, not an empty list, when the vehicle has no ECUs.
            if (rows.Count < 1)
                return null;
            return rows;
        }

        /// <summary>
        /// Returns one ECU row in the same seven-column layout as GetECUsFromVehicleId, or null
        /// unless exactly one row matches the id.
        /// </summary>
        public override Object[] GetECUFromId(int id)
        {
            string sql = null;
            sql = "SELECT ECUs.Id, ECUs.Protocol, ECUs.SourceAddress, ECUs.DestinationAddress, ECUs.ECUTypeTag, ECUs.ECUApplicationId, ECUs.UniqueIdItem FROM ECUs WHERE ECUs.Id='" + id + "'";
            List<Object[]> rows;
            rows = Query(sql);
            
            if (rows.Count != 1)
                return null;
            return rows[0];

        }

        /// <summary>
        /// Returns the vehicle's Description, or null when the id is missing or the vehicle's
        /// ReleaseLevel is above vehiclereleaselevel.
        /// </summary>
        public override string GetModelFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string s = null;
            List<Object[]> rows = Query("SELECT Description FROM Vehicles WHERE Id='" + vehicleid + "' AND ReleaseLevel<=" + vehiclereleaselevel);
            if (rows.Count > 0)
            {
                s = rows[0][0].ToString();
            }
            return s;
        }
        /// <summary>
        /// Maps a manufacturing number to its model number; the first row wins, and null means no
        /// mapping.
        /// </summary>
        public override string GetModelNumberFromMfgNum(string mfgnum)
        {
            string s = null;
            List<Object[]> rows = Query("SELECT ModelNumber FROM MfgNumMapToVehicles WHERE MfgNum='" + EscapeSql(mfgnum) + "'");
            if (rows.Count > 0)
            {
                s = rows[0][0].ToString();
            }
            return s;
        }
        /// <summary>
        /// Returns the vehicle's url column under the same release-level rule as
        /// GetModelFromVehicleId, or null.
        /// </summary>
        public override string GetURLFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string s = null;
            List<Object[]> rows = Query("SELECT url FROM Vehicles WHERE Id='" + vehicleid + "' AND ReleaseLevel<=" + vehiclereleaselevel);
            if (rows.Count > 0)
            {
                s = rows[0][0].ToString();
            }
            return s;
        }
        /// <summary>
        /// Returns the vehicle's ModelYear under the same release-level rule, or null.
        /// </summary>
        public override string GetModelYearFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string s = null;
            List<Object[]> rows = Query("SELECT ModelYear FROM Vehicles WHERE Id='" + vehicleid + "' AND ReleaseLevel<=" + vehiclereleaselevel);
            if (rows.Count > 0)
            {
                s = rows[0][0].ToString();
            }
            return s;
        }

        /// <summary>
        /// Returns the vehicle's product Line under the same release-level rule, or null.
        /// </summary>
        public override string GetProductLineFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string s = null;
            List<Object[]> rows = Query("SELECT Line FROM Vehicles WHERE Id='" + vehicleid + "' AND ReleaseLevel<=" + vehiclereleaselevel);
            if (rows.Count > 0)
            {
                s = rows[0][0].ToString();
            }
            return s;
        }
        /// <summary>
        /// True when at least one manufacturing-number mapping row carries exactly this model
        /// number.
        /// </summary>
        public override bool IsAValidModelNumber(string model)
        {
            bool retval = false;
            List<Object[]> rows = Query("SELECT ModelNumber FROM MfgNumMapToVehicles WHERE ModelNumber='" + EscapeSql(model) + "'");
            if (rows.Count > 0)
            {
                retval = true;
            }
            return retval;
        }

        /// <summary>
        /// True when the checksum appears in EPSCurrentCalibrations; the match is an exact text
        /// comparison.
        /// </summary>
        public override bool IsACurrentEPSCalibration(string calchecksum)
        {
            bool retval = false;
            List<Object[]> rows = Query("SELECT CalChecksum FROM EPSCurrentCalibrations WHERE CalChecksum='" + EscapeSql(calchecksum) + "'");
            if (rows.Count > 0)
            {
                retval = true;
            }
            return retval;
        }

        /// <summary>
        /// Maps a manufacturing number to a vehicle id through MfgNumMapToVehicles, taking the
        /// first row.
        /// </summary>
        public override int GetVehicleIdFromMfgNum(string mfgnum)
        {
            string s = null;
            int retval = 0;
            List<Object[]> rows = Query("SELECT VehiclesId FROM MfgNumMapToVehicles WHERE MfgNum='" + EscapeSql(mfgnum) + "'");
            if (rows.Count > 0)
            {
                s = rows[0][0].ToString();
            }
            // With no row s is still null, and TryParse of null fails and yields 0, so 0 means not
            // found or not a number.
            Int32.TryParse(s, out retval);
            return retval;
        }

        /// <summary>
        /// Returns vehicle_id rows whose model_number begins with m. EscapeSql only doubles quotes,
        /// so % or _ inside m also act as LIKE wildcards, and SQLite's default LIKE ignores ASCII
        /// letter case.
        /// </summary>
        public override List<object[]> GetVehicleIdsFromModelNumberStartsWith(string m)
        {
            List<Object[]> rows = Query("SELECT vehicle_id FROM mfgnum_vehicles WHERE model_number LIKE '" + EscapeSql(m) + "%'");
            return rows;
        }

        /// <summary>
        /// Returns the vehicle's ImageFile value under the same release-level rule as
        /// GetModelFromVehicleId, or null.
        /// </summary>
        public override string GetImagePathFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string s = null;
            List<Object[]> rows = Query("SELECT ImageFile FROM Vehicles WHERE Id='" + vehicleid + "' AND ReleaseLevel<=" + vehiclereleaselevel);
            if (rows.Count > 0)
            {
                s = rows[0][0].ToString();
            }
            return s;
        }

        /// <summary>
        /// Returns every UnitScale row with all columns in table order.
        /// </summary>
        public override List<Object[]> GetAllScaleConversions()
        {
            List<Object[]> rows = Query("select * from UnitScale");
            return rows;
        }

        /// <summary>
        /// Returns every UnitConversion row with all columns in table order.
        /// </summary>
        public override List<Object[]> GetAllUnitConversions()
        {
            List<Object[]> rows = Query("select * from UnitConversion");
            return rows;
        }

        /// <summary>
        /// Returns the unit mappings of a data item as rows of Id, MetricUnits and EnglishUnits.
        /// </summary>
        public override List<Object[]> DataItemsMapToUnits(int dataitemid)
        {
            List<Object[]> rows = Query("SELECT Id, MetricUnits, EnglishUnits FROM DataItemsMapToUnits WHERE DataItemsId='" + dataitemid + "'");
            return rows;
        }

        /// <summary>
        /// Converts a value with the first ConvertUnits row whose unit names match, ignoring case
        /// on both sides. Returns 0 when no row matches; fromUnits and toUnits must be non-null,
        /// because ToLower is called on them.
        /// </summary>
        public override decimal UnitConvert(decimal preconvertvalue, string fromUnits, string toUnits)
        {
            decimal convertedvalue = 0;
            List<Object[]> rows = Query("SELECT Multiplier, Offset FROM ConvertUnits WHERE lower(FromUnits)='" + EscapeSql(fromUnits.ToLower()) + "' AND lower(ToUnits)='" + EscapeSql(toUnits.ToLower()) + "'");
            if (rows.Count > 0)
            {
                decimal mult = 0;
                decimal.TryParse(rows[0][0].ToString(), out mult);
                decimal offset = 0;
                decimal.TryParse(rows[0][1].ToString(), out offset);
                // Multiply first, then add the offset: 10 with multiplier 1.8 and offset 32 gives
                // 50. A multiplier that fails to parse stays 0, so the result is the offset alone.
                convertedvalue = preconvertvalue * mult + offset;
            }
            return convertedvalue;
        }

        /// <summary>
        /// Returns only the ECU-id items tagged VIN or VehicleModel for the ECU, always described
        /// from the en-US table whatever the UI language. Rows have eight columns: description,
        /// FieldIndex, DataLength, DisplayAsFunction, FieldNameTag, Start, SecurityAccessLevel and
        /// DisplayAsVersion.
        /// </summary>
        public override List<Object[]> GetVINAndModelNumberECUIDItems(int ecuid, int accesslevel)
        {
            string language = "en-US";
            string sql = "SELECT '" + language + "'.Description, ECUIDItems.FieldIndex, ECUIDItems.DataLength, ECUIDItems.DisplayAsFunction, ECUIDItems.FieldNameTag, ECUIDItems.Start, ECUIDItems.SecurityAccessLevel, ECUIDItems.DisplayAsVersion FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) INNER JOIN ECUs ON (ECUs.Id = ECUsMapToECUIDItems.ECUId) LEFT JOIN '" + language + "' ON (ECUIDItems.FieldNameTag = '" + language + "'.Tag) WHERE ECUsMapToECUIDItems.ECUId = '" + ecuid.ToString() + "' AND (FieldNameTag='VIN' OR FieldNameTag='VehicleModel')";

            // An accesslevel of 0 or below adds no access filter, so every matching item is
            // returned.
            if (accesslevel > 0)
                sql += " AND ECUIDItems.AccessLevel<=" + accesslevel.ToString();

            List<Object[]> rows;
            rows = Query(sql);
            return rows;
        }

        /// <summary>
        /// Returns the ids of all ECU-id items mapped to the ECU, in DisplayOrder, with no access
        /// filter.
        /// </summary>
        public override List<Object[]> GetAllECUID_Ids(int ecuid)
        {
            string language = GetLanguageTableName();
            string sql = "SELECT ECUIDItems.Id FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) WHERE ECUsMapToECUIDItems.ECUId = '" + ecuid.ToString() + "' ORDER BY ECUIDItems.DisplayOrder ASC";

            List<Object[]> rows;
            rows = Query(sql);
            return rows;
        }
        /// <summary>
        /// Returns all ECU-id items mapped to the ECU in the same eight-column layout as
        /// GetVINAndModelNumberECUIDItems, but with descriptions from the current language table.
        /// </summary>
        public override List<Object[]> GetAllECUIDItems(int ecuid, int accesslevel)
        {
            string language = GetLanguageTableName();
            string sql = "SELECT '" + language + "'.Description, ECUIDItems.FieldIndex, ECUIDItems.DataLength, ECUIDItems.DisplayAsFunction, ECUIDItems.FieldNameTag, ECUIDItems.Start, ECUIDItems.SecurityAccessLevel, ECUIDItems.DisplayAsVersion FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) INNER JOIN ECUs ON (ECUs.Id = ECUsMapToECUIDItems.ECUId) LEFT JOIN '" + language + "' ON (ECUIDItems.FieldNameTag = '" + language + "'.Tag) WHERE ECUsMapToECUIDItems.ECUId = '" + ecuid.ToString() + "'";

            if (accesslevel > 0)
                sql += " AND ECUIDItems.AccessLevel<=" + accesslevel.ToString();

            // ORDER BY is appended last because the optional access clause above must come before
            // it in the SQL.
            sql += " ORDER BY ECUIDItems.FieldNameTag";
            List<Object[]> rows;
            rows = Query(sql);
            return rows;
        }

        //! Retrieve the enumerated values and their descriptions for a data item
        public override Dictionary<int, string> GetAllEnums(int dataitemid)
        {
            // Keys are the enum values of the data item and values are their localized
            // descriptions.
            Dictionary<int, string> dbdict = new Dictionary<int, string>();
            string language = GetLanguageTableName();

            List<Object[]> rows;
            string sql = "SELECT Enum.Value, '" + language + "'.Description FROM Enum INNER JOIN DataItemsMapToEnum ON DataItemsMapToEnum.EnumId=Enum.Id LEFT JOIN '"+ language +"' ON Enum.Tag='" + language + "'.Tag WHERE DataItemsMapToEnum.DataItemsId='" + dataitemid.ToString() + "'";
            rows = Query(sql);
            foreach (Object[] row in rows)
            {
                Object[] obj = new Object[2];
                int j;
                string k;
                try
                {
                    // TryParse never throws and gives 0 for an unparsable value; the catch covers
                    // a failure while reading the description, which resets that entry to 0 with
                    // empty text.
                    Int32.TryParse(row[0].ToString(), out j);
                    k = row[1].ToString();
                }
                catch
                {
                    j = 0;
                    k = "";
                }
                // Add throws if two enum rows for the item give the same key, including two values
                // that both fall back to 0.
                dbdict.Add(j, k);
            }
            return dbdict;
        }

        //! Retrieve the enumerated values and their descriptions for a freeze frame data item
        public override Dictionary<int, string> GetAllFreezeFrameEnums(int dataitemid)
        {
            // Same as GetAllEnums, but the enums are found through FreezeFrameDataItemsMapToEnum,
            // so the id must be a freeze-frame item id.
            Dictionary<int, string> dbdict = new Dictionary<int, string>();
            string language = GetLanguageTableName();

            List<Object[]> rows;
            string sql = "SELECT Enum.Value, '" + language + "'.Description FROM Enum INNER JOIN FreezeFrameDataItemsMapToEnum ON FreezeFrameDataItemsMapToEnum.EnumId=Enum.Id LEFT JOIN '" + language + "' ON Enum.Tag='" + language + "'.Tag WHERE FreezeFrameDataItemsMapToEnum.DataItemsId='" + dataitemid.ToString() + "'";
            rows = Query(sql);
            foreach (Object[] row in rows)
            {
                Object[] obj = new Object[2];
                int j;
                string k;
                try
                {
                    Int32.TryParse(row[0].ToString(), out j);
                    k = row[1].ToString();
                }
                catch
                {
                    j = 0;
                    k = "";
                }
                // As in GetAllEnums, a repeated key makes Add throw.
                dbdict.Add(j, k);
            }
            return dbdict;
        }

        /// <summary>
        /// Returns every TroubleCodes row with all columns in table order.
        /// </summary>
        public override List<Object[]> GetAllTroubleCodes()
        {
            List<Object[]> rows;
            rows = Query("select * from TroubleCodes");
            return rows;
        }

        /// <summary>
        /// Returns every vehicle row whose ReleaseLevel is at most vehiclereleaselevel, in no
        /// particular order.
        /// </summary>
        public override List<Object[]> GetAllVehicles(int vehiclereleaselevel)
        {
            List<Object[]> rows;
            rows = Query("select * from Vehicles where ReleaseLevel<=" + vehiclereleaselevel);
            return rows;
        }

        /// <summary>
        /// Same rows as GetAllVehicles, ordered by the sort column.
        /// </summary>
        public override List<Object[]> GetAllVehiclesSorted(int vehiclereleaselevel)
        {
            List<Object[]> rows;
            rows = Query("select * from Vehicles where ReleaseLevel<=" + vehiclereleaselevel +" order by sort asc");
            return rows;
        }

        //! Return the string to select the appropriate language table.
        public override string GetLanguageTableName()
        {
            // Starts from the current UI culture tag. When the inherited UICulture is set, the
            // current thread's UI culture is replaced with it first, so every call also changes
            // that thread's culture.
            string res = CultureInfo.CurrentUICulture.IetfLanguageTag.ToString();
            if (!string.IsNullOrEmpty(UICulture))
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(UICulture);
                res = CultureInfo.CurrentUICulture.IetfLanguageTag.ToString();
            }
    
            // Only en-US, fr-CA, ru-RU and es-MX are accepted, compared case-insensitively; any
            // other tag such as de-DE becomes en-US, so each query names one of these four
            // language tables.
            if (!res.ToLower().Equals("en-us") && 
                !res.ToLower().Equals("fr-ca") &&
                !res.ToLower().Equals("ru-ru") &&
                !res.ToLower().Equals("es-mx"))
            {
                res = "en-US";
            }
            return res;
        }

        /// <summary>
        /// Gives the same value as GetLanguageTableName, including its change to the thread's UI
        /// culture.
        /// </summary>
        public override string GetLanguage()
        {
            return GetLanguageTableName();
        }

        /// <summary>
        /// Reads the ECU's CANId column as hexadecimal text, so 18F gives 399. A missing row logs a
        /// warning, text that does not parse logs an error, and both return 0.
        /// </summary>
        public override int GetCanId(int ecuid)
        {
            List<Object[]> rows = Query("select CANId from ECUs where Id = " + ecuid.ToString());
            int res = 0;
            if (rows.Count > 0)
            {
                try
                {
                    res = Convert.ToInt32(rows[0][0].ToString(), 16);
                }
                catch (Exception e)
                {
                    Logger.ErrorException("The CAN identifier for ECU \"" + ecuid.ToString() + "\" was not formatted correctly.", e);
                }
            }
            else
                Logger.Warn("The CAN identifier could not be obtained for the ECU with id = " + ecuid.ToString());
            return res;
        }

        /// <summary>
        /// Returns the PrimaryEcu value of the vehicle as an int. A missing vehicle logs a warning,
        /// a value Convert cannot turn into an int logs an error, and both return 0.
        /// </summary>
        public override int GetPrimaryEcuId(int vehicleId)
        {
            List<Object[]> rows = Query("select PrimaryEcu from Vehicles where Id = " + vehicleId.ToString());
            int res = 0;
            if (rows.Count > 0)
            {
                try
                {
                    res = Convert.ToInt32(rows[0][0]);
                }
                catch (Exception e)
                {
                    Logger.ErrorException("The CAN identifier for ECU \"" + vehicleId.ToString() + "\" was not formatted correctly.", e);
                }
            }
            else
                Logger.Warn("The CAN identifier could not be obtained for the ECU with id = " + vehicleId.ToString());
            return res;
        }

        /// <summary>
        /// Returns the vehicle's enhanced_access value as an int, using the same logging and 0
        /// result on a missing row or a bad value as GetPrimaryEcuId.
        /// </summary>
        public override int GetEnhancedAccessForVehicleId(int vehicleId)
        {
            List<Object[]> rows = Query("select enhanced_access from Vehicles where Id = " + vehicleId.ToString());
            int res = 0;
            if (rows.Count > 0)
            {
                try
                {
                    res = Convert.ToInt32(rows[0][0]);
                }
                catch (Exception e)
                {
                    Logger.ErrorException("The enhanced_access field for \"" + vehicleId.ToString() + "\" was not formatted correctly.", e);
                }
            }
            else
                Logger.Warn("No enhanced_access field for vehicle id = " + vehicleId.ToString());
            return res;
        }

        public override string GetEcuIdFieldIndex(int ecu, string fieldnametag)
        {
            // Only items mapped to the given ECU are considered. The first item with this tag
            // supplies the value.
            string sql = "SELECT ECUIDItems.FieldIndex FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) where ECUsMapToECUIDItems.ECUId = ? AND ECUIDItems.FieldNameTag = '" + EscapeSql(fieldnametag) + "'";
            // The ECU id is passed to Query alongside the ? placeholder rather than concatenated
            // into the text; an empty string means no item with this tag is mapped to the ECU.
            List<Object[]> rows;
            rows = Query(sql, ecu);
            if (rows.Count > 0)
            {
                return rows[0][0].ToString();
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Returns the DataLength of the first ECU-id item with this tag mapped to the ECU, parsed
        /// as decimal, so 16 gives 16. A missing row or text that does not parse returns 0.
        /// </summary>
        public override int GetEcuIdDataLength(int ecu, string fieldnametag)
        {
            string sql = "SELECT ECUIDItems.DataLength FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) where ECUsMapToECUIDItems.ECUId = ? AND ECUIDItems.FieldNameTag = '" + EscapeSql(fieldnametag) + "'";
            List<Object[]> rows;
            rows = Query(sql, ecu);
            if (rows.Count > 0)
            {
                try
                {
                    int retval = Convert.ToInt32(rows[0][0].ToString(), 10);
                    return retval;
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
        public override string GetEcuIdDisplayAsFunction(int ecu, string fieldnametag)
        {
            // Uses the same ECU and tag match as GetEcuIdFieldIndex.
            string sql = "SELECT ECUIDItems.DisplayAsFunction FROM ECUIDItems INNER JOIN ECUsMapToECUIDItems ON (ECUIDItems.Id = ECUsMapToECUIDItems.ECUIDItemsId) where ECUsMapToECUIDItems.ECUId = ? AND ECUIDItems.FieldNameTag = '" + EscapeSql(fieldnametag) + "'";
            List<Object[]> rows;
            rows = Query(sql, ecu);
            if (rows.Count > 0)
            {
                return rows[0][0].ToString();
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Returns one ECU-id item by its own Id. Here column 0 is the Id, not a description as in
        /// GetAllECUIDItems. The id must exist, since rows[0] throws on an empty result.
        /// </summary>
        public override Object[] GetEcuIdRow(int id)
        {
            string language = GetLanguageTableName();
            string sql = "SELECT ECUIDItems.Id, ECUIDItems.FieldIndex, ECUIDItems.DataLength, ECUIDItems.DisplayAsFunction, ECUIDItems.FieldNameTag, ECUIDItems.Start, ECUIDItems.SecurityAccessLevel, ECUIDItems.DisplayAsVersion FROM ECUIDItems where ECUIDItems.Id = " + id.ToString();

            List<Object[]> rows;
            rows = Query(sql);
            return rows[0];
        }
        /// <summary>
        /// Returns every column of one ECU row in table order; the id must exist, since rows[0]
        /// throws on an empty result.
        /// </summary>
        public override Object[] GetEcuInfo(int id)
        {
            string sql = "select * from ECUs where Id=" + id;

            List<Object[]> rows;
            rows = Query(sql);
            return rows[0];
        }

        /// <summary>
        /// Returns the distinct group ids the vehicle is mapped to in VehiclesMapToVehicleGroups,
        /// in ascending order; an unparsable id becomes 0.
        /// </summary>
        public override List<int> VehicleShouldBeInGroups(int vehicleId)
        {
            List<int> groups = new List<int>();
            string sql = "SELECT DISTINCT VehicleGroupsId FROM VehiclesMapToVehicleGroups WHERE VehiclesId=" + vehicleId + " ORDER BY VehicleGroupsId ASC";
            List<Object[]> rows;
            rows = Query(sql);
            foreach (Object[] row in rows)
            {
                int isVal;
                Int32.TryParse(row[0].ToString(), out isVal);
                groups.Add(isVal);
            }
            return groups;
        }

        /// <summary>
        /// Returns the distinct group ids whose validation rows match this ECU, field tag and field
        /// value exactly, in the same ascending form as VehicleShouldBeInGroups.
        /// </summary>
        public override List<int> VehicleIsInGroups(int ecuid, string fieldname, string fieldvalue)
        {
            List<int> groups = new List<int>();
            string sql = "SELECT DISTINCT VehicleGroupsId FROM VehicleValidation WHERE ECUsId=" + ecuid + " AND ECUIDFieldNameTag='" + EscapeSql(fieldname) + "' AND ECUIDFieldValue='" + EscapeSql(fieldvalue) + "'  ORDER BY VehicleGroupsId ASC";
            List<Object[]> rows;
            rows = Query(sql);
            foreach (Object[] row in rows)
            {
                int isVal;
                Int32.TryParse(row[0].ToString(), out isVal);
                groups.Add(isVal);
            }
            return groups;
        }

        /*! Query the database for the vehicle/procedure mapping 
            \param vehicleId The vehicle id. This id will be used to search for the Vehicle/supported procedure mapping 
            \param procedure The name of the procedure. This name will be used with the vehicle id to search for the Vehicle/Supported procedure mapping
        */
        public override bool VehicleHasProcedureMapping(int vehicleId, string procedure)
        {
            List<int> groups = new List<int>();
            // Returns true whenever a mapping row exists, whatever its Supported value;
            // VehicleSupportsProcedure is the variant that checks the value.
            string sql = "SELECT Supported FROM VehiclesMapToProcedures JOIN Procedures ON VehiclesMapToProcedures.ProceduresId = Procedures.Id WHERE VehiclesMapToProcedures.VehiclesId=" + vehicleId + " AND Procedures.Procedure='" + EscapeSql(procedure) + "'";
            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count > 0)
                return true;
            else
                return false;
        }

        /*! Query the database for whether the vehicle supports the procedure
            \param vehicleId The vehicle id. This id will be used to search for the Vehicle/supported procedure mapping 
            \param procedure The name of the procedure. This name will be used with the vehicle id to search for the Vehicle/Supported procedure mapping
        */
        public override bool VehicleSupportsProcedure(int vehicleId, string procedure) 
        {
            List<int> groups = new List<int>();
            // Same query as VehicleHasProcedureMapping, but only the first row's Supported value
            // counts: any nonzero integer means supported, while 0, text that does not parse or no
            // row mean false.
            string sql = "SELECT Supported FROM VehiclesMapToProcedures JOIN Procedures ON VehiclesMapToProcedures.ProceduresId = Procedures.Id WHERE VehiclesMapToProcedures.VehiclesId=" + vehicleId + " AND Procedures.Procedure='" + EscapeSql(procedure) + "'";
            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count > 0)
            {
                string s = rows[0][0].ToString();
                int i;
                Int32.TryParse(s, out i);
                if (i != 0)
                    return true;
                else return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Returns up to two document URLs of the given type for the vehicle. English documents
        /// (language en_us or any) come first in document_index order; when the UI language is
        /// fr-CA or ru-RU, localized documents then replace or extend those slots. Only one of the
        /// two localized blocks can run, since the language has a single value.
        /// </summary>
        public override string[] GetManualsForVehicle(int vehicleid, string document_type)
        {
            List<string> res = new List<string>();
            string sql = "SELECT language, url, document_index, document_type FROM documents JOIN vehicle_documents ON (vehicle_documents.document_id=documents.id) where vehicle_documents.vehicle_id = '" + vehicleid + "' AND documents.document_type='" + EscapeSql(document_type) + "' AND (language='en_us' OR language='any') ORDER BY document_index";
            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count > 0)
            {
                res.Add(rows[0][1].ToString());
            }
            if (rows.Count > 1)
            {
                res.Add(rows[1][1].ToString());
            }

            // optionally add French 
            if (GetLanguageTableName().ToLower().Equals("fr-ca"))
            {
                string sql2 = "SELECT language, url, document_index, document_type FROM documents JOIN vehicle_documents ON (vehicle_documents.document_id=documents.id) where vehicle_documents.vehicle_id = '" + vehicleid + "' AND documents.document_type='" + EscapeSql(document_type) + "' AND language='fr_ca' ORDER BY document_index";
                List<Object[]> rows2;
                rows2 = Query(sql2);
                if (rows2.Count > 0)
                {
                    // A localized document with index "1" replaces slot 0 (appended when no English
                    // document exists). Any other index goes to slot 1, or is appended when only one
                    // English document exists.
                    if (res.Count > 0 && rows2[0][2].ToString().Equals("1"))
                        res[0] = rows2[0][1].ToString();
                    else
                    {
                        if (rows.Count > 1)
                            res[1] = rows2[0][1].ToString();
                        else
                            res.Add(rows2[0][1].ToString());
                    }
                }
                // A second localized row replaces slot 1 when two English documents exist and is
                // appended otherwise. For example, English A and B with French F1 (index 1) and F2
                // give F1 and F2; with no English documents both French URLs are appended, giving
                // F1 then F2.
                if (rows2.Count > 1)
                {
                    if (rows.Count > 1)
                        res[1] = rows2[1][1].ToString();
                    else
                        res.Add(rows2[1][1].ToString());
                }
            }
            //add the Russian documents
            if (GetLanguageTableName().ToLower().Equals("ru-ru"))
            {
                // The Russian block follows the same slot rules as the French block above, using
                // language ru_ru.
                string sql3 = "SELECT language, url, document_index, document_type FROM documents JOIN vehicle_documents ON (vehicle_documents.document_id=documents.id) where vehicle_documents.vehicle_id = '" + vehicleid + "' AND documents.document_type='" + EscapeSql(document_type) + "' AND language='ru_ru' ORDER BY document_index";
                List<Object[]> rows3;
                rows3 = Query(sql3);
                if (rows3.Count > 0)
                {
                    if (res.Count > 0 && rows3[0][2].ToString().Equals("1"))
                        res[0] = rows3[0][1].ToString();
                    else
                    {
                        if (rows.Count > 1)
                            res[1] = rows3[0][1].ToString();
                        else
                            res.Add(rows3[0][1].ToString());
                    }
                }
                if (rows3.Count > 1)
                {
                    if (rows.Count > 1)
                        res[1] = rows3[1][1].ToString();
                    else
                        res.Add(rows3[1][1].ToString());
                }
            }
            // The array can hold more than two URLs when there is one English document and two
            // localized ones.
            return res.ToArray();
        }

        /// <summary>
        /// Returns every data item at the given address in a 21-column layout, which is that of
        /// GetAllDataItems without Signed. Returns null instead of an empty list when none has
        /// AccessLevel above 0; no upper access limit applies.
        /// </summary>
        public override List<Object[]> GetDataItems(int address)
        {
            string language = GetLanguageTableName();
            string sql = "SELECT '" + language + "'.Description, DataItems.Id, DataItems.NameTag, DataItems.DescriptionTag, DataItems.Address, DataItems.ByteOffset, DataItems.Size, DataItems.Multiplier, DataItems.Offset, DataItems.DefaultUnit, DataItems.DefaultFormatString, DataItems.DisplayAsFunction, DataItems.AccessLevel, DataItems.Interval, DataItems.MaxValue, DataItems.MinValue, DataItems.CheckBounds, DataItems.BigEndian,  DataItems.BitOffset, DataItems.BitSize, DataItems.Broadcast FROM DataItems LEFT JOIN '" + language + "' ON (DataItems.NameTag = '" + language + "'.Tag) WHERE DataItems.Address = '" + address.ToString() + "' AND DataItems.AccessLevel > 0";

            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count > 0)
                return rows;
            else
                return null;
        }

        // manage RequestID<->DataItems ID map
        public override int RequestIDForDataItemsId(int from)
        {
            // Maps a data item id to its legacy RequestID, returning 0 when there is no mapping or
            // the value does not parse.
            string sql = "SELECT RequestID FROM legacy_requests WHERE data_item_id = '" + from + "'";
            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count > 0)
            {
                string id = rows[0][0].ToString();
                int retval;
                int.TryParse(id, out retval);
                return retval;
            }
            else
                return 0;
        }
        /// <summary>
        /// The reverse of RequestIDForDataItemsId: maps a RequestID to its data item id, or 0.
        /// </summary>
        public override int DataItemsIdForRequestID(int from)
        {
            string sql = "SELECT data_item_id FROM legacy_requests WHERE RequestID = '" + from + "'";
            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count > 0)
            {
                string id = rows[0][0].ToString();
                int retval;
                int.TryParse(id, out retval);
                return retval;
            }
            else
                return 0;
        }

        // fentanex access ---------------------------------
        public override string FentanexSoftwareId(int moduleid, string key)
        {
            // Returns the stored Filename for a module and calibration file key, or an empty
            // string when there is none.
            string sql = "SELECT Filename FROM fentanex_software_id WHERE Module = '" + moduleid + "' AND CalibrationFile='" + EscapeSql(key) + "'"; 
            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count > 0)
            {
                return (rows[0][0].ToString());
            }
            return "";
        }
        /// <summary>
        /// Replaces the file name stored for a module and key: any existing rows for that pair are
        /// deleted, then one new row is inserted. It always returns true once the statements have
        /// run.
        /// </summary>
        public override bool UpdateFentanexSoftwareId(int moduleid, string key, string filename)
        {
            string sql = "SELECT Filename FROM fentanex_software_id WHERE Module = '" + moduleid + "' AND CalibrationFile='" + EscapeSql(key) + "'";
            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count > 0)
            {
                // Deleting first means that after the insert only one row remains for this module
                // and key.
                sql = "DELETE FROM fentanex_software_id WHERE Module = '" + moduleid + "' AND CalibrationFile='" + EscapeSql(key) + "'";
                Query(sql);
            }
            sql = "INSERT INTO fentanex_software_id (CalibrationFile, Filename, Module) VALUES ('" + EscapeSql(key) + "','" + EscapeSql(filename) + "','" + moduleid + "')";
            Query(sql);
            return true;
        }
        /// <summary>
        /// Returns the injector groups linked to the vehicle whose status is Active. Each row holds
        /// 13 columns: group number, part number, programming method, status, current service part
        /// number and the four min and max value pairs.
        /// </summary>
        public override List<Object[]> InjectorGroupForVehicleId(int vehicleId)
        {
            List<int> groups = new List<int>();
            string sql = "SELECT group_number, part_number, programming_method, status, current_service_part_number, value_1_min, value_1_max, value_2_min, value_2_max, value_3_min, value_3_max, value_4_min, value_4_max FROM injector_groups JOIN vehicle_injector_group ON vehicle_injector_group.injector_group_number = injector_groups.group_number WHERE vehicle_injector_group.vehicle_id=" + vehicleId + " AND injector_groups.status='Active'";
            List<Object[]> rows;
            rows = Query(sql);
            return rows;
        }

        /// <summary>
        /// True when some injector group row pairs this part number with this group number.
        /// </summary>
        public override bool InjectorPartNumberIsInGroup(string injectorpartnumber, string injectorgroupnumber)
        {
            List<int> groups = new List<int>();
            string sql = "SELECT group_number FROM injector_groups WHERE part_number='" + EscapeSql(injectorpartnumber) + "' AND group_number='" + EscapeSql(injectorgroupnumber) + "'";
            List<Object[]> rows;
            rows = Query(sql);
            if (rows.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the stored connection while IsConnected is true. Otherwise it opens a new SQLite
        /// connection built from the ConnectionString property and keeps it in _connection, so
        /// later calls reuse that connection.
        /// </summary>
        protected override IDbConnection GetOpenConnection(string connectionString)
        {
            if (!IsConnected)
            {
                try
                {
                    SQLiteConnection conn = new SQLiteConnection(ConnectionString); //Creating the connection with specific connection string
                    conn.Open(); //Open the Connection
                    _connection = conn;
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
