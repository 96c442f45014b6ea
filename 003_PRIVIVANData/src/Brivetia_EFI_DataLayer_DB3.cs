///////////////////////////////////////////////////////////////////////////////
//
// FILE
//    Brivetia_EFI_DataLayer_DB3.cs
//
// REMARKS
//    Data access layer into Brivetia VPA database
//
///////////////////////////////////////////////////////////////////////////////
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace PRIVIVAN.Data
{
    /// <summary>
    ///     Implements the DataLayer interface using an SQLite database
    /// </summary>
    public class Brivetia_EFI_DataLayer_DB3 : DataLayer
    {
        /// <summary>
        /// Makes a value fit inside a single-quoted SQL string literal by doubling each single
        /// quote, so it's becomes it''s. A null passes through as null, and the string
        /// concatenation around it then produces the empty literal ''. Every method below that
        /// places caller text inside a quoted SQL value goes through this.
        /// </summary>
        private static string Escape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Doubles each double quote so the value can sit inside a double-quoted SQL identifier;
        /// a"b becomes a""b between the quotes. GetFieldForDataItem uses it to place a
        /// caller-supplied column name into its query.
        /// </summary>
        private static string QuoteIdentifier(string value)
        {
            return value == null ? null : value.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Resolves a text tag to its translation in the language table picked by
        /// GetLanguageTableName, with nametag as the fallback. Most lookups in this class pass one
        /// tag as both arguments, so an untranslated tag is shown as itself.
        /// </summary>
        public override string GetDescriptionByTagName(string descriptiontag, string nametag)
        {         
            string desc = null;

            string LNGTable = GetLanguageTableName();
            String sql = "SELECT '" + LNGTable + "'.description FROM '" + LNGTable + "'  WHERE tag = '" + Escape(descriptiontag) + "'";
            List<object[]> queryresult = Query(sql);
            // When several language rows share the tag, each pass overwrites desc, so the last row
            // returned wins.
            foreach (object[] o in queryresult)
            {
                // A row whose description converts to an empty string falls back to nametag
                // instead of yielding an empty result.
                desc = o[0].ToString().Length == 0 ? nametag : o[0].ToString();
            }
            // desc is still null here only when the query returned no row at all.
            if (desc == null)
                desc = nametag;

            return desc;
        }
        
        /// <summary>
        /// Returns the translated description of the application an ECU belongs to. It returns null
        /// when the ECU id has no ecus row or its application id matches no ecu_applications row,
        /// because the INNER JOIN then drops the row.
        /// </summary>
        public override string GetECUApplicationDescription(int ecuid)
        {
            string ecuappdesc = null;

            string LNGTable = GetLanguageTableName();
            
            // The LEFT JOIN keeps the application row even when the language table has no entry
            // for its tag. The description column then comes back empty and the tag is used
            // instead.
            String sql = "SELECT '" + LNGTable + "'.description, ecu_applications.tag, ecu_applications.icon_file FROM ecu_applications LEFT JOIN '" + LNGTable + "' ON ecu_applications.tag = '" + LNGTable + "'.tag INNER JOIN ecus ON ecus.ecu_application_id = ecu_applications.id WHERE ecus.id = " + ecuid.ToString() + " LIMIT 1";
            List<object[]> queryresult = Query(sql);

            if (queryresult.Count == 1)
            {
                // Column 0 is the translated description and column 1 the raw application tag, so
                // an application with no translation returns its tag.
                ecuappdesc = queryresult[0][0].ToString().Length == 0 ? queryresult[0][1].ToString() : queryresult[0][0].ToString();
            }

            return ecuappdesc;
        }

        /// <summary>
        /// Reads ecus.ecu_type_tag as stored, untranslated. It returns null when no ECU row matches
        /// the id.
        /// </summary>
        public override string GetECUTypeTag(int ecuid)
        {
            string ecuTag = null;

            String sql = "SELECT ecu_type_tag FROM ecus WHERE ecus.id = " + ecuid.ToString() + " LIMIT 1";
            List<object[]> queryresult = Query(sql);

            if (queryresult.Count == 1)
            {
                ecuTag = queryresult[0][0].ToString();
            }

            return ecuTag;
        }

        /// <summary>
        /// Runs the same three-column query as GetECUApplicationDescription but returns column 2,
        /// icon_file. It returns null when the ECU or its application row is absent.
        /// </summary>
        public override string GetECUApplicationIconFilename(int ecuid)
        {
            string icon = null;

            string LNGTable = GetLanguageTableName();
            String sql = "SELECT '" + LNGTable + "'.description, ecu_applications.tag, ecu_applications.icon_file FROM ecu_applications LEFT JOIN '" + LNGTable + "' ON ecu_applications.tag = '" + LNGTable + "'.tag INNER JOIN ecus ON ecus.ecu_application_id = ecu_applications.id WHERE ecus.id = " + ecuid.ToString() + " LIMIT 1";
            List<object[]> queryresult = Query(sql);

            if (queryresult.Count == 1)
            {
                icon = queryresult[0][2].ToString();
            }

            return icon;
        }

        /// <summary>
        /// Maps trouble_codes.code_id, passed as text, to the code text in trouble_codes.code. It
        /// returns null when nothing matches; with several matches LIMIT 1 keeps a single row.
        /// </summary>
        public override string GetTroubleCodeFromCodeNumber(string codeNumber)
        {
            string code = null;

            String sql = "SELECT trouble_codes.code FROM trouble_codes WHERE trouble_codes.code_id = '" + Escape(codeNumber) + "' LIMIT 1";
            List<object[]> queryresult = Query(sql);

            if (queryresult.Count == 1)
            {
                code = queryresult[0][0].ToString();
            }

            return code;         
        }

        /// <summary>
        /// Returns an empty string for any code and vehicle, as does GetRecoveryDTC below, so
        /// callers get no condition or recovery text from this database.
        /// </summary>
        public override string GetConditionsDTC(string code, int vehicleid)
        {
            return "";
        }

        public override string GetRecoveryDTC(string code, int vehicleid) { 
            return "";
        }

        /// <summary>
        /// Returns the url of a trouble code, limited to codes linked through ecu_trouble_codes to
        /// an ECU that vehicle_ecus lists for the vehicle. It returns an empty string, not null,
        /// when no such code exists.
        /// </summary>
        public override string GetURLDTC(string code, int vehicleid) {
            String URLTEXT = "";  // URL text. 
            string LNGTable = GetLanguageTableName();
            // The subquery collects the trouble code ids of every ECU fitted to the vehicle, and
            // the code text must match one of those ids. With several matches LIMIT 1 returns only
            // one url.
            String sql = "SELECT trouble_codes.url FROM trouble_codes WHERE trouble_codes.code='" + Escape(code) + "' AND trouble_codes.id IN (SELECT trouble_code_id FROM ecu_trouble_codes JOIN vehicle_ecus ON (ecu_trouble_codes.ecu_id=vehicle_ecus.ecu_id) WHERE vehicle_ecus.vehicle_id=" + vehicleid + ") LIMIT 1";
            List<object[]> queryresult = Query(sql);
            
            if (queryresult.Count == 1)
            {
                URLTEXT = queryresult[0][0].ToString();
            }

            return URLTEXT;
        }

        /// <summary>
        /// Uses the same vehicle filter as GetURLDTC but returns the url_b column; gives an empty
        /// string when nothing matches.
        /// </summary>
        public override string GetURLBDTC(string code, int vehicleid) { 
            String URLTEXT = "";  // URL text. 
            string LNGTable = GetLanguageTableName();
            String sql = "SELECT trouble_codes.url_b FROM trouble_codes WHERE trouble_codes.code='" + Escape(code) + "' AND trouble_codes.id IN (SELECT trouble_code_id FROM ecu_trouble_codes JOIN vehicle_ecus ON (ecu_trouble_codes.ecu_id=vehicle_ecus.ecu_id) WHERE vehicle_ecus.vehicle_id=" + vehicleid + ") LIMIT 1";
            List<object[]> queryresult = Query(sql);
            
            if (queryresult.Count == 1)
            {
                URLTEXT = queryresult[0][0].ToString();
            }

            return URLTEXT;
        }

        /// <summary>
        /// Finds the code text for an SPN and FMI pair reported by one ECU; all three values must
        /// match. Unlike most string lookups here, it returns an empty string rather than null when
        /// no row exists.
        /// </summary>
        public override string GetTroubleCodeFromSPNFMI(int spn,int fmi,int ecuid)
        {
            string code = "";

            String sql = "SELECT code FROM trouble_code_spn_fmi WHERE spn=" + spn + " AND fmi=" + fmi + " AND ecu_id=" + ecuid + " LIMIT 1";
            List<object[]> queryresult = Query(sql);

            if (queryresult.Count == 1)
            {
                code = queryresult[0][0].ToString();
            }

            return code;     
        }

        /// <summary>
        /// Resolves code_id text to trouble_codes.id, but only when the code is mapped to this ECU
        /// through ecu_trouble_codes. A return of 0 means not found.
        /// </summary>
        public override int GetTroubleCodeId(string dtc, int ecuid)
        {
            int tcid = 0;

            String sql = "SELECT trouble_codes.id FROM trouble_codes INNER JOIN ecu_trouble_codes ON (trouble_codes.id = ecu_trouble_codes.trouble_code_id) WHERE ecu_trouble_codes.ecu_id = '" + ecuid.ToString() + "' AND trouble_codes.code_id = '" + Escape(dtc) + "' LIMIT 1";
            List<object[]> queryresult = Query(sql);

            if (queryresult.Count == 1)
            {
                String stid = queryresult[0][0].ToString();
                // TryParse leaves tcid at 0 when the stored id is not an integer, so 0 is the
                // single value meaning no id.
                int.TryParse(stid, out tcid);
            }

            return tcid;
        }

        /// <summary>
        /// Finds the code's description_tag for this ECU, then resolves that tag through
        /// GetDescriptionByTagName, which runs a second query and uses the tag as its fallback. It
        /// returns null when the code is not mapped to the ECU.
        /// </summary>
        public override string GetTroubleCodeDescription(string dtc, int ecuid, int vehicleid)
        {
            string tcdesc = null;

            string LNGTable = GetLanguageTableName();
            String sql = "SELECT '" + LNGTable + "'.description, trouble_codes.description_tag FROM trouble_codes INNER JOIN ecu_trouble_codes ON (trouble_codes.id = ecu_trouble_codes.trouble_code_id) LEFT JOIN '" + LNGTable + "' ON trouble_codes.description_tag = '" + LNGTable + "'.tag WHERE ecu_trouble_codes.ecu_id = '" + ecuid.ToString() + "' AND trouble_codes.code_id = '" + Escape(dtc) + "' LIMIT 1";
            List<object[]> queryresult = Query(sql);

            if (queryresult.Count == 1)
            {
                // The returned text comes from the second lookup on column 1, not from the
                // translated column 0 of this query.
                String descriptiontag = queryresult[0][1].ToString();
                tcdesc = GetDescriptionByTagName(descriptiontag, descriptiontag);
            }

            return tcdesc;
        }

        public override string GetTroubleCodeDetailDescription(int tcid, int vehicleid)
        {
            string tcdetaildesc = null;

            string LNGTable = GetLanguageTableName();
            String sql = "SELECT DISTINCT detail_description_tag FROM trouble_codes JOIN ecu_trouble_codes ON (trouble_codes.id = ecu_trouble_codes.trouble_code_id) WHERE trouble_codes.id=" + tcid.ToString() + " AND ecu_trouble_codes.ecu_id IN (SELECT ecu_id FROM vehicle_ecus WHERE vehicle_id=" + vehicleid.ToString() + ")";
            List<object[]> queryresult = Query(sql);

            // Exactly one row is required. Rows for several ECUs of the vehicle collapse into one
            // through DISTINCT; when no row is found, the method falls through to the
            // "information not available" text.
            if (queryresult.Count == 1)
            {
                String descriptiontag = queryresult[0][0].ToString();
                // The tag is also passed as the fallback, so a detail tag with no translation is
                // returned as it stands.
                tcdetaildesc = GetDescriptionByTagName(descriptiontag, descriptiontag);
            }
            else
            {
                // When the vehicle's ECUs carry different detail tags for the code, DISTINCT still
                // leaves two or more rows, and this not-available text is returned as well.
                tcdetaildesc = ResourceManager.GetString("InformationNotAvailable");
            }

            return tcdetaildesc;        
        }
      
        /// <summary>
        /// Lists the live data items an ECU supports. Each row has 22 columns in SELECT order: 0
        /// translated name, 1 id, 2 name_tag, 3 description_tag, 4 address, then through 12
        /// access_level, 13 interval, 20 broadcast and 21 signed. Callers read by position, so
        /// reordering or inserting columns breaks them.
        /// </summary>
        public override List<object[]> GetAllDataItems(int ecuid, int accesslevel)
        {            
            string LNGTable = GetLanguageTableName();

            // An item's level must be above 0 and at most the caller's level; accesslevel 2 admits
            // levels 1 and 2, and items at level 0 never appear. Historical and freeze-frame items
            // are left out because other methods below return them.
            String sql = "SELECT '" + LNGTable + "'.description, data_items.id, data_items.name_tag, data_items.description_tag, data_items.address, data_items.byte_offset, data_items.size, data_items.multiplier, data_items.offset, data_items.default_unit_tag, data_items.default_format, data_items.display_as_function, data_items.access_level, data_items.interval, data_items.default_max_value, data_items.default_min_value, data_items.check_bounds, data_items.big_endian,  data_items.bit_offset, data_items.bit_size, data_items.broadcast, data_items.signed FROM data_items INNER JOIN ecu_data_items ON (data_items.id = ecu_data_items.data_item_id) INNER JOIN ecus ON (ecus.id = ecu_data_items.ecu_id) LEFT JOIN '" + LNGTable + "' ON (data_items.name_tag = '" + LNGTable + "'.tag) WHERE ecu_data_items.ecu_id = '" + ecuid.ToString() + "' AND data_items.access_level <= " + accesslevel.ToString() + " AND data_items.access_level > 0 AND data_items.historical=0 AND data_items.freeze_frame=0";
            List<object[]> items = Query(sql);
            return items;
        }

        /// <summary>
        /// Returns the distinct ids of live data items supported by any ECU in the list, using the
        /// same access rule as GetAllDataItems. An empty list returns an empty result without
        /// running a query.
        /// </summary>
        public override List<int> GetAllDataItemsForECUs(System.Collections.ArrayList ecudbidentifers, int accesslevel)
        {
            List<int> dataitemids = new List<int>();
            if (ecudbidentifers.Count < 1)
                return dataitemids;

            string ecuidlist = "(";
            // The foreach unboxes each element to int, so the ArrayList must hold boxed ints; any
            // other element type throws InvalidCastException.
            foreach (int eid in ecudbidentifers){
                ecuidlist += "ecu_data_items.ecu_id='" + eid + "' OR ";
            }
            // Cuts off the trailing "OR " and closes the group. For ids 3 and 7 the loop builds
            // (ecu_data_items.ecu_id='3' OR ecu_data_items.ecu_id='7' OR , the last three
            // characters are removed, and ") AND " is added. With at least one id the length
            // always exceeds 4.
            if (ecuidlist.Length > 4)
            {
                ecuidlist = ecuidlist.Substring(0, ecuidlist.Length - 3);
                ecuidlist += ") AND ";
            }
            string whereclause = "WHERE " + ecuidlist;

            String sql = "SELECT DISTINCT ecu_data_items.data_item_id FROM ecu_data_items JOIN data_items ON (ecu_data_items.data_item_id = data_items.id) " + whereclause+" data_items.access_level <= " + accesslevel + " AND data_items.access_level > 0 AND data_items.historical=0 AND data_items.freeze_frame=0";
            List<object[]> result = Query(sql);

            foreach (object[] o in result)
            {
                int di = 0;
                // An id that does not parse is added as 0, not skipped.
                int.TryParse(o[0].ToString(),out di);
                dataitemids.Add(di);
            }

            return dataitemids;
        }

        /// <summary>
        /// Works like GetAllDataItemsForECUs but keeps only mappings flagged default_item='1', the
        /// items shown by default for those ECUs.
        /// </summary>
        public override List<int> GetDefaultDataItemsForECUs(System.Collections.ArrayList ecudbidentifers, int accesslevel)
        {
            List<int> dataitemids = new List<int>();
            if (ecudbidentifers.Count < 1)
                return dataitemids;

            string ecuidlist = "(";
            foreach (int eid in ecudbidentifers)
            {
                // The OR list is built and trimmed exactly as in GetAllDataItemsForECUs, and the
                // two methods must stay in step.
                ecuidlist += "ecu_data_items.ecu_id='" + eid + "' OR ";
            }
            if (ecuidlist.Length > 4)
            {
                ecuidlist = ecuidlist.Substring(0, ecuidlist.Length - 3);
                ecuidlist += ") AND ";
            }
            string whereclause = "WHERE " + ecuidlist;
            
            String sql = "SELECT DISTINCT ecu_data_items.data_item_id FROM ecu_data_items JOIN data_items ON (ecu_data_items.data_item_id = data_items.id) " + whereclause + " ecu_data_items.default_item='1' AND data_items.access_level <= " + accesslevel + " AND data_items.access_level > 0 AND data_items.historical=0 AND data_items.freeze_frame=0";
            List<object[]> result = Query(sql);

            foreach (object[] o in result)
            {
                int di = 0;
                int.TryParse(o[0].ToString(),out di);
                dataitemids.Add(di);
            }

            return dataitemids;
        }

        /// <summary>
        /// Fetches one live data item by id in the same 22-column layout as GetAllDataItems, so
        /// rows from either method can be handled alike. There is no caller access ceiling here,
        /// only a level above 0. An unknown id, a historical item or a freeze-frame item returns
        /// null.
        /// </summary>
        public override object[] GetDataItem(int id) {
            string LNGTable = GetLanguageTableName();

            string sql = "SELECT '" + LNGTable + "'.description, data_items.id, data_items.name_tag, data_items.description_tag, data_items.address, data_items.byte_offset, data_items.size, data_items.multiplier, data_items.offset, data_items.default_unit_tag, data_items.default_format, data_items.display_as_function, data_items.access_level, data_items.interval, data_items.default_max_value, data_items.default_min_value, data_items.check_bounds, data_items.big_endian,  data_items.bit_offset, data_items.bit_size, data_items.broadcast, data_items.signed FROM data_items LEFT JOIN '" + LNGTable + "' ON (data_items.name_tag = '" + LNGTable + "'.tag) WHERE data_items.id = '" + id.ToString() + "' AND data_items.access_level > 0 AND data_items.historical=0 AND data_items.freeze_frame=0";
            List<object[]> ret = Query(sql);
            if (ret.Count > 0)
                return ret[0];
            else
                return null;
        }

        /// <summary>
        /// Lists an ECU's freeze-frame items in 19 columns. interval, broadcast and signed are left
        /// out, so from default_max_value onward the indices differ from GetAllDataItems:
        /// default_max_value is 13 and bit_size is 18.
        /// </summary>
        public override List<object[]> GetAllFreezeFrameItems(int ecuid, int accesslevel){
            string LNGTable = GetLanguageTableName();

            String sql = "SELECT '" + LNGTable + "'.description, data_items.id, data_items.name_tag, data_items.description_tag, data_items.address, data_items.byte_offset, data_items.size, data_items.multiplier, data_items.offset, data_items.default_unit_tag, data_items.default_format, data_items.display_as_function, data_items.access_level, data_items.default_max_value, data_items.default_min_value, data_items.check_bounds, data_items.big_endian,  data_items.bit_offset, data_items.bit_size FROM data_items INNER JOIN ecu_data_items ON (data_items.id = ecu_data_items.data_item_id) INNER JOIN ecus ON (ecus.id = ecu_data_items.ecu_id) LEFT JOIN '" + LNGTable + "' ON (data_items.name_tag = '" + LNGTable + "'.tag) WHERE ecu_data_items.ecu_id = '" + ecuid.ToString() + "' AND data_items.access_level <= " + accesslevel.ToString() + " AND data_items.access_level > 0 AND data_items.historical=0 AND data_items.freeze_frame=1";
            List<object[]> items = Query(sql);

            return items;
        }

        /// <summary>
        /// Lists historical data items reached through the historical_data groups mapped to the
        /// ECU. Column order differs again: broadcast is at 4, bit_offset and bit_size at 8 and 9,
        /// and column 19 is the group's access level, not the item's.
        /// </summary>
        public override List<object[]> GetAllHistoricalDataItems(int ecuid, int accesslevel)
        {
            string LNGTable = GetLanguageTableName();
            // The access check uses historical_data.access_level, so the item's own level has no
            // effect. Rows are sorted by address, then byte_offset. With no DISTINCT, an item
            // found through two groups on the ECU appears twice.
            String sql = "SELECT '" + LNGTable + "'.description, data_items.id,  data_items.name_tag, data_items.description_tag, data_items.broadcast, data_items.address, data_items.byte_offset, data_items.size, data_items.bit_offset, data_items.bit_size, data_items.multiplier, data_items.offset, data_items.default_unit_tag, data_items.default_format, data_items.display_as_function, data_items.default_max_value, data_items.default_min_value, data_items.check_bounds, data_items.big_endian, historical_data.access_level FROM data_items INNER JOIN historical_data_data_items ON data_items.id = historical_data_data_items.data_item_id INNER JOIN historical_data ON historical_data_data_items.historical_data_id = historical_data.id INNER JOIN ecu_historical_data ON historical_data.id = ecu_historical_data.historical_data_id INNER JOIN ecus ON ecu_historical_data.ecu_id = ecus.id LEFT JOIN '" + LNGTable + "' ON data_items.name_tag = '" + LNGTable + "'.tag WHERE ecus.id = '" + ecuid.ToString() + "' AND historical_data.access_level <= " + accesslevel.ToString() + " AND historical_data.access_level > 0  AND data_items.historical=1 ORDER BY data_items.address, data_items.byte_offset";
            List<object[]> items = Query(sql);
            return items;
        }
        
        /// <summary>
        /// Reads one named column of a data item and returns it as text; the column name is placed
        /// in the query as a double-quoted identifier. It returns an empty string when the id is
        /// unknown or the item's level is not above 0.
        /// </summary>
        public override string GetFieldForDataItem(string field, int id){
            string LNGTable = GetLanguageTableName();
            String sql = "SELECT data_items.\"" + QuoteIdentifier(field) + "\" FROM data_items WHERE data_items.id = '" + id.ToString() + "' AND data_items.access_level > 0";
            List<object[]> items = Query(sql);
            if (items.Count > 0)
                return items[0][0].ToString();
            else
                return "";
        }

        /// <summary>
        /// Returns the icon file of the application of an ECU that supports the data item. When
        /// several ECUs map the item, DISTINCT without ORDER BY leaves it to SQLite which ECU comes
        /// first.
        /// </summary>
        public override string GetECUIconFromDataItemId(int dataitemid){
            string ecuicon = null;
            
            String sql = "SELECT DISTINCT ecu_data_items.ecu_id FROM ecu_data_items WHERE ecu_data_items.data_item_id = '"+dataitemid+"'";
            List<object[]> items = Query(sql);

            if (items.Count > 0)
            {
                int ecuid = 0;
                int.TryParse(items[0][0].ToString(),out ecuid);
                // An ECU id of 0, or one that fails to parse, skips the second query, and null is
                // returned.
                if (ecuid > 0) {
                    String sql2 = "SELECT ecu_applications.icon_file FROM ecu_applications JOIN ECUs ON (ecus.ecu_application_id = ecu_applications.id) WHERE ecus.id = '"+ecuid+"'";
                    List<object[]> items2 = Query(sql2);
                    // An ECU without an application row gives null.
                    if (items2.Count > 0)
                        return items2[0][0].ToString();
                }

            }   
            return ecuicon;
        }

        /// <summary>
        /// Returns the distinct live data item ids for all ECUs of the vehicle through
        /// vehicle_ecus, using the same access rule as GetAllDataItems. An item shared by several
        /// ECUs is listed once.
        /// </summary>
        public override List<int> GetAllDataItemsForVehicle(int vehicleid, int AccessLevel)
        {
            List<int> returnids = new List<int>();
            String sql = "SELECT DISTINCT ecu_data_items.data_item_id FROM ecu_data_items JOIN vehicle_ecus ON (vehicle_ecus.ecu_id = ecu_data_items.ecu_id) JOIN data_items ON (ecu_data_items.data_item_id = data_items.id) WHERE vehicle_ecus.vehicle_id='" + vehicleid + "' AND data_items.access_level <= " + AccessLevel + " AND data_items.access_level > 0 AND data_items.historical=0 AND data_items.freeze_frame=0";              
            List<object[]> items = Query(sql);
            foreach (object[] o in items)
            {
                int itemid = 0;
                int.TryParse(o[0].ToString(), out itemid);
                returnids.Add(itemid);
            }

            return returnids;
        }

        /// <summary>
        /// Works like GetAllDataItemsForVehicle but keeps only mappings flagged default_item='1';
        /// ids that fail to parse are added as 0.
        /// </summary>
        public override List<int> GetDefaultDataItemsForVehicle(int vehicleid, int AccessLevel){
            List<int> returnids = new List<int>();
            String sql = "SELECT DISTINCT ecu_data_items.data_item_id FROM ecu_data_items JOIN vehicle_ecus ON (vehicle_ecus.ecu_id = ecu_data_items.ecu_id) JOIN data_items ON (ecu_data_items.data_item_id = data_items.id) WHERE vehicle_ecus.vehicle_id='" + vehicleid + "' AND ecu_data_items.default_item='1' AND data_items.access_level <= " + AccessLevel + " AND data_items.access_level > 0 AND data_items.historical=0 AND data_items.freeze_frame=0";
            List<object[]> items = Query(sql);
            foreach (object[] o in items) {
                int itemid = 0;
                int.TryParse(o[0].ToString(), out itemid);
                returnids.Add(itemid);
            }
            return returnids;
        }

        /// <summary>
        /// Loads each id through GetDataItem, one query per id, in input order. An id that
        /// GetDataItem rejects adds a null entry, so the result length always equals the input
        /// count and positions line up.
        /// </summary>
        public override List<object[]> GetDataItems(List<int> items) {
            List<object[]> returnitems = new List<object[]>();
            foreach (int itemid in items) {
                returnitems.Add(GetDataItem(itemid));
            }

            return returnitems;
        }

        public override double GetDataItemTableLookupValue(string table_name, int rawdata)
        {
            double ret = 0;
            // Linear interpolation between two rows of the named conversion table. The first query
            // takes a row whose data is above rawdata, choosing the one with the nearest data.
            // The comparison is against a quoted string, so SQLite applies its type affinity rules
            // to the data column.
            List<object[]> resultitems = Query("SELECT data, value FROM data_item_conversion WHERE table_name='" + Escape(table_name) + "' AND data>'" + rawdata + "' ORDER BY data ASC LIMIT 1");
            // When no row lies above rawdata, the loop body never runs and 0 is returned. This
            // covers rawdata at or beyond the largest data value of the table. double.Parse throws
            // on stored text that is not a number.
            foreach (object[] o in resultitems)
            {
                double data_plus = double.Parse(o[0].ToString());
                double value_plus = double.Parse(o[1].ToString());
                double data = 0;
                double value = 0;
                // The lower row is a row whose data is at or below rawdata, choosing the one with
                // the nearest data. If no such row exists, data and value stay 0, so interpolation
                // runs from the origin.
                List<object[]> resultitems2 = Query("SELECT data, value FROM data_item_conversion WHERE table_name='" + Escape(table_name) + "' AND data<='" + rawdata + "' ORDER BY data DESC LIMIT 1");
                foreach (object[] o2 in resultitems2)
                {
                    data = double.Parse(o2[0].ToString());
                    value = double.Parse(o2[1].ToString());
                }
                // With rows (100, 10) and (200, 30) and rawdata 150, the upper row gives data_plus
                // 200 and value_plus 30, and the lower row gives 100 and 10. percent = 50 / 100 =
                // 0.5, so the result is 10 + 20 * 0.5 = 20.
                double percent = (rawdata - data) / (data_plus - data);
                ret = value + ((value_plus - value) * percent);
            }
            return ret;
        }
        /// <summary>
        /// Returns the distinct model years of the brand's vehicles with release_level at or below
        /// the given level, in descending order. Empty values are dropped.
        /// </summary>
        public override List<string> GetAllModelYears(int vehiclereleaselevel, string brand)
        {
            List<string> modelyears = new List<string>();
            
            List<object[]> result = Query("SELECT DISTINCT model_year FROM vehicles WHERE release_level<="+vehiclereleaselevel+" AND brand='"+Escape(brand)+"' ORDER BY model_year DESC");
            foreach (object[] o in result) {
                string qstr = o[0].ToString();
                if (!qstr.Equals(""))
                    modelyears.Add(qstr);
            }

            return modelyears;
        }
        /// <summary>
        /// Works like GetAllModelYears but also filters on the product line.
        /// </summary>
        public override List<string> GetModelYears(string productline, int vehiclereleaselevel, string brand)
        {
            List<string> modelyears = new List<string>() ;
            List<object[]> result = Query("SELECT DISTINCT model_year FROM vehicles WHERE line='" + Escape(productline) + "' AND release_level<=" + vehiclereleaselevel + " AND brand='" + Escape(brand) + "' ORDER BY model_year DESC");
            foreach (object[] o in result)
            {
                string qstr = o[0].ToString() ;
                if (!qstr.Equals(""))
                    modelyears.Add(qstr);
            }

            return modelyears;
        }

        /// <summary>
        /// Returns the distinct product lines of the brand within the release level, in ascending
        /// order. Query errors pass on to the caller, and empty lines are dropped.
        /// </summary>
        public override List<string> GetAllProductLines(int vehiclereleaselevel, string brand)
        {
            List<string> productlines = new List<string>();
            List<object[]> result;
            try
            {
                result = Query("SELECT DISTINCT line FROM vehicles WHERE release_level<=" + vehiclereleaselevel + " AND brand='"+Escape(brand)+"' ORDER BY line ASC");
            }
            catch(Exception)
            {
                throw;
            }
            foreach (object[] o in result)
            {
                string qstr = o[0].ToString();
                if (!qstr.Equals(""))
                {
                    productlines.Add(qstr);
                }
            }
            
            return productlines;
        }
        
        /// <summary>
        /// Lists vehicle models as [description, id] pairs. An empty productline or modelyear
        /// leaves that filter out, which selects one of four queries: year only, line only,
        /// neither, or both. Both strings must be non-null, since Equals is called on them.
        /// </summary>
        public override List<object[]> GetModels(string productline, string modelyear, int vehiclereleaselevel, string brand)
        {
            List<object[]> descisindex = new List<object[]>();
            List<object[]> result;

            if (productline.Equals("") && !modelyear.Equals("")) 
                result = Query("SELECT DISTINCT description, id FROM vehicles WHERE model_year='" + Escape(modelyear) + "' AND release_level<=" + vehiclereleaselevel + " AND brand='"+Escape(brand)+"' ORDER BY description ASC");
            else if (!productline.Equals("") && modelyear.Equals(""))
                result = Query("SELECT DISTINCT description, id FROM vehicles WHERE line='" + Escape(productline) + "' AND release_level<=" + vehiclereleaselevel + " AND brand='" + Escape(brand) + "' ORDER BY description ASC");
            else if (productline.Equals("") && modelyear.Equals(""))
                result = Query("SELECT DISTINCT description, id FROM vehicles WHERE release_level<=" + vehiclereleaselevel + " AND brand='" + Escape(brand) + "' ORDER BY description ASC");            
            else
            result = Query("SELECT DISTINCT description, id FROM vehicles WHERE model_year='" + Escape(modelyear) + "' AND line='" + Escape(productline) + "' AND release_level<=" + vehiclereleaselevel + " AND brand='" + Escape(brand) + "' ORDER BY description ASC");
            foreach (object[] o in result)
            {
                object[] items = new object[2];
                items[0] = o[0].ToString();
                int id;
                int.TryParse(o[1].ToString(), out id);
                // An id that fails to parse is stored as 0.
                items[1] = id;

                // Rows with an empty description are dropped even when their id is valid.
                if(!items[0].Equals(""))
                    descisindex.Add(items);
            }
            return descisindex;
        }


        /// <summary>
        /// Lists the actuator tests available for a vehicle. A test must pass the caller's level on
        /// its own access_level, which must also be above 0, and on the vehicle's test group
        /// access_level. Each returned array is [name, description, id, warning], with the texts
        /// translated.
        /// </summary>
        public override List<object[]> GetTests(int vehicleid, int accesslevel)
        {
            string LNGTable = GetLanguageTableName();
            List<object[]> returnitems = new List<object[]>();

            string sql = "SELECT DISTINCT actuator_tests.name_tag, actuator_tests.description_tag, actuator_tests.id, actuator_tests.access_level, actuator_tests.warning_tag, vehicle_actuator_test_groups.access_level as vehicleaccesslevel FROM actuator_tests INNER JOIN actuator_test_group_actuator_tests ON (actuator_tests.id=actuator_test_group_actuator_tests.actuator_test_id) INNER JOIN vehicle_actuator_test_groups ON (actuator_test_group_actuator_tests.actuator_test_group_id=vehicle_actuator_test_groups.actuator_test_group_id) WHERE vehicle_actuator_test_groups.vehicle_id='" + vehicleid + "' AND actuator_tests.access_level <= " + accesslevel + " AND actuator_tests.access_level > 0  AND vehicle_actuator_test_groups.access_level <= " + accesslevel + " ORDER BY actuator_tests.name_tag";

            List<object[]> queryresult = Query(sql);
            foreach (object[] o in queryresult)
            {
                object[] items = new object[4];
                String nametag = o[0].ToString();
                String desctag = o[1].ToString();
                String worntag = o[4].ToString();
                // Each row makes three GetDescriptionByTagName calls, each with its own query, so
                // n tests cost 3n + 1 queries.
                string name = GetDescriptionByTagName(nametag, nametag);
                string desc = GetDescriptionByTagName(desctag, desctag);
                string worn = GetDescriptionByTagName(worntag, worntag);
                items[0] = name;
                items[1] = desc;

                int id;
                int.TryParse(o[2].ToString(), out id);
                items[2] = id;
                items[3] = worn;
                // The name is empty only when the name tag itself is empty, because
                // GetDescriptionByTagName falls back to the tag; such rows are dropped.
                if (!items[0].Equals(""))
                    returnitems.Add(items);
            }
            return returnitems;
        }

        /// <summary>
        /// Returns the enabled commands of one actuator test in ascending command id order. Each is
        /// [ECU id, translated command name, param 1 to 4, prior command id]. Numbers that fail to
        /// parse become 0.
        /// </summary>
        public override List<object[]> GetAllTestCommands(int outputstatetestid) {
            string LNGTable = GetLanguageTableName();
            List<object[]> returnitems = new List<object[]>();

            string sql = "SELECT ecu_id, command_name_tag, param_1, param_2, param_3, param_4, prior_command_id, actuator_test_commands.id FROM actuator_test_commands " + // the base command table
                " INNER JOIN actuator_test_actuator_test_commands ON (actuator_test_commands.id = actuator_test_actuator_test_commands.actuator_test_command_id) " + // join to the table that holds the test to command mapping
                "WHERE actuator_test_actuator_test_commands.actuator_test_id='" + outputstatetestid + "' AND actuator_test_commands.enable > 0 ORDER BY actuator_test_commands.id ASC";

            List<object[]> queryresult = Query(sql);
            foreach(object[] o in queryresult)
            {
                object[] items = new object[7];
                int ecuid = 0;
                int.TryParse(o[0].ToString(),out ecuid);
                String cmdtag = o[1].ToString();
                string name = GetDescriptionByTagName(cmdtag, cmdtag);
                int param1 = 0;
                int.TryParse(o[2].ToString(),out param1);
                int param2 = 0;
                int.TryParse(o[3].ToString(),out param2);
                int param3 = 0;
                int.TryParse(o[4].ToString(),out param3);
                int param4 = 0;
                int.TryParse(o[5].ToString(),out param4);
                int priorcommandid = 0;
                int.TryParse(o[6].ToString(),out priorcommandid);
                
                items[0] = ecuid;
                items[1] = name;
                items[2] = param1;
                items[3] = param2;
                items[4] = param3;
                items[5] = param4;
                items[6] = priorcommandid;

                if (!items[0].Equals(""))
                    returnitems.Add(items);
            }
            return returnitems;
        }

        /// <summary>
        /// Reads the four parameters of one command as boxed ints, with unparsable values read as
        /// 0. When no command matches, the array still has four elements, all null, so callers must
        /// check for null before unboxing.
        /// </summary>
        public override object[] GetOutputStateTestParams(int cmdid){
            object[] paramlist = new object[4];
            string sql = "SELECT param_1, param_2, param_3, param_4 FROM actuator_test_commands " + // the base command table
                " WHERE actuator_test_commands.id='" + cmdid + "' LIMIT 1";
            List<object[]> queryresult = Query(sql);
            foreach (object[] o in queryresult) {
                int param1 = 0;
                int.TryParse(o[0].ToString(), out param1);
                int param2 = 0;
                int.TryParse(o[1].ToString(), out param2);
                int param3 = 0;
                int.TryParse(o[2].ToString(), out param3);
                int param4 = 0;
                int.TryParse(o[3].ToString(), out param4);

                paramlist[0] = param1;
                paramlist[1] = param2;
                paramlist[2] = param3;
                paramlist[3] = param4;     
            }
            return paramlist;
        }

        /// <summary>
        /// Resolves a vehicle id from line, year, model description and brand within the release
        /// level. It returns 0 unless exactly one row with a non-empty description matches. Two
        /// vehicles sharing a description but with different ids give two rows and also return 0.
        /// </summary>
        public override int GetVehicleId(string productline, string modelyear, string model, int vehiclereleaselevel, string brand) {
            List<object[]> descisindex = new List<object[]>();
            int vehicleid = 0;

            List<object[]> result = Query("SELECT DISTINCT description, id FROM vehicles WHERE model_year='" + Escape(modelyear) + "' AND line='" + Escape(productline) + "' AND description='" + Escape(model) + "' AND release_level<=" + vehiclereleaselevel + " AND brand='" + Escape(brand) + "' ORDER BY description ASC");
            foreach (object[] o in result)
            {
                object[] items = new object[2];
                items[0] = o[0].ToString();
                int id;
                int.TryParse(o[1].ToString(), out id);
                items[1] = id;

                if (!items[0].Equals(""))
                    descisindex.Add(items);
            }

            if( descisindex.Count == 1 ){
                String vistr = descisindex.ElementAt(0)[1].ToString();
                int.TryParse(vistr, out vehicleid) ;
            }

            return vehicleid ;
        }

        public override int GetServiceLampDataItemId(int ecuid) {
            return 0;
        }

        /// <summary>
        /// Returns ECU rows as [id, protocol, source_address, destination_address, ecu_type_tag,
        /// ecu_application_id, unique_id_item], ordered by application id, then type tag. A
        /// vehicleid of -1 returns every ECU in the table. No rows gives null rather than an empty
        /// list.
        /// </summary>
        public override List<object[]> GetECUsFromVehicleId(int vehicleid) {
            List<object[]> ekuitems = new List<object[]>();
            string sql = null;
            if (vehicleid == -1)
            {// return all ecus for all brands
                sql = "SELECT ecus.id, ecus.protocol, ecus.source_address, ecus.destination_address, ecus.ecu_type_tag, ecus.ecu_application_id, ecus.unique_id_item FROM ecus ORDER BY ecus.ecu_application_id, ecus.ecu_type_tag ASC";
            }
            else
            {// return all ecus for this model of vehicle only
                sql = "SELECT ecus.id, ecus.protocol, ecus.source_address, ecus.destination_address, ecus.ecu_type_tag, ecus.ecu_application_id, ecus.unique_id_item FROM ecus INNER JOIN vehicle_ecus ON (ecus.id = vehicle_ecus.ecu_id) WHERE vehicle_ecus.vehicle_id='" + vehicleid + "' ORDER BY ecus.ecu_application_id, ecus.ecu_type_tag ASC";
            }
            List<object[]> result = Query(sql);
            if (result.Count < 1)
                return null;
            
            return result;
        }

        /// <summary>
        /// Uses the same seven-column layout as GetECUsFromVehicleId and returns null unless
        /// exactly one row matches.
        /// </summary>
        public override object[] GetECUFromId(int id){
            String sql = null;
            sql = "SELECT ecus.id, ecus.protocol, ecus.source_address, ecus.destination_address, ecus.ecu_type_tag, ecus.ecu_application_id, ecus.unique_id_item FROM ecus WHERE ecus.id='" + id + "'";
            List<object[]> result = Query(sql);
            if (result.Count != 1)
                return null;

            return result[0];
        }

        /// <summary>
        /// Returns the vehicle's description, or null when the id is unknown or its release level
        /// is above the given one. The url, model year, product line and image methods below follow
        /// the same pattern for their columns.
        /// </summary>
        public override string GetModelFromVehicleId(int vehicleid, int vehiclereleaselevel){
            string ret = null;
            List<object[]> result = Query("SELECT description FROM vehicles WHERE id='" + vehicleid + "' AND release_level<="+vehiclereleaselevel);
            if (result.Count > 0)
            {
                ret = result[0][0].ToString();
            }
            return ret;
        }
        
        /// <summary>
        /// Maps a manufacturing number to its model number, taking the first row when there are
        /// several; returns null when there are none.
        /// </summary>
        public override string GetModelNumberFromMfgNum(string mfgnum) {
            string ret = null;
            List<object[]> result = Query("SELECT model_number FROM mfgnum_vehicles WHERE mfgnum='" + Escape(mfgnum) + "'");
            if (result.Count > 0)
            {
                ret = result[0][0].ToString();
            }
            return ret;
        }

        public override string GetURLFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string ret = null;
            List<object[]> result = Query("SELECT url FROM vehicles WHERE id='" + vehicleid + "' AND release_level<="+vehiclereleaselevel);
            if (result.Count > 0)
            {
                ret = result[0][0].ToString();
            }
            return ret;
        }


        public override string GetModelYearFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string ret = null;
            List<object[]> result = Query("SELECT model_year FROM vehicles WHERE id='" + vehicleid + "' AND release_level<=" + vehiclereleaselevel);
            if (result.Count > 0)
            {
                ret = result[0][0].ToString();
            }
            return ret;
        }


        public override string GetProductLineFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string ret = null;
            List<object[]> result = Query("SELECT line FROM vehicles WHERE id='" + vehicleid + "' AND release_level<=" + vehiclereleaselevel);
            if (result.Count > 0)
            {
                ret = result[0][0].ToString();
            }
            return ret;
        }

        /// <summary>
        /// True when at least one mfgnum_vehicles row carries exactly this model number.
        /// </summary>
        public override bool IsAValidModelNumber(string model)
        {
            bool ret = false;
            List<object[]> result = Query("SELECT model_number FROM mfgnum_vehicles WHERE model_number='" + Escape(model) + "'");
            if (result.Count > 0)
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Returns false for every checksum.
        /// </summary>
        public override bool IsACurrentEPSCalibration(string calchecksum)
        {
            return false;
        }

        /// <summary>
        /// Returns 0 when no row matches. vid then stays null, and int.TryParse on null returns
        /// false and sets vidint to 0. A stored value that is not numeric also gives 0.
        /// </summary>
        public override int GetVehicleIdFromMfgNum(string mfgnum) {
            string vid = null;
            int vidint = 0;
            List<object[]> result = Query("SELECT vehicle_id FROM mfgnum_vehicles WHERE mfgnum='" + Escape(mfgnum) + "'");
            if (result.Count > 0)
            {
                vid = result[0][0].ToString();
            }
            int.TryParse(vid, out vidint);
            return vidint;
        }

        /// <summary>
        /// A prefix match: the value followed by % in LIKE, so "AB" matches AB1 and AB22. SQLite's
        /// LIKE ignores the case of ASCII letters by default. Rows hold a single vehicle_id column,
        /// and duplicates are kept.
        /// </summary>
        public override List<object[]> GetVehicleIdsFromModelNumberStartsWith(string m)
        {
            List<object[]> result = Query("SELECT vehicle_id FROM mfgnum_vehicles WHERE model_number LIKE '"+Escape(m)+"%'");
            return result;
        }


        public override string GetImagePathFromVehicleId(int vehicleid, int vehiclereleaselevel) {
            string path = null ;
            List<object[]> result = Query("SELECT image_file FROM vehicles WHERE id='" + vehicleid + "' AND release_level<=" + vehiclereleaselevel);
            if (result.Count > 0)
            {
                path = result[0][0].ToString();
            }
            return path;
        }

        /// <summary>
        /// Returns null for all scale conversions, as does GetAllUnitConversions below, so callers
        /// must test for null rather than an empty list.
        /// </summary>
        public override List<object[]> GetAllScaleConversions() {
            return null;
        }

        public override List<object[]> GetAllUnitConversions() {
            return null;
        }

        /// <summary>
        /// Returns [id, metric_units_tag, english_units_tag] rows for the data item, or an empty
        /// list when none exist.
        /// </summary>
        public override List<object[]> DataItemsMapToUnits(int dataitemid) {
            List<object[]> ret = Query("SELECT id, metric_units_tag, english_units_tag FROM data_item_units WHERE data_item_id='" + dataitemid + "'");
            return ret;
        }

        /// <summary>
        /// Applies a linear conversion, value * multiplier + offset, from convert_units. Unit tags
        /// are compared without regard to case, lowered both in C# and in SQL. With multiplier 2.5,
        /// offset 1 and value 4 the result is 11. No matching row returns 0.
        /// </summary>
        public override decimal UnitConvert(decimal preconvertvalue, string fromUnits, string toUnits)
        {
            decimal ret = default(decimal) ;

            decimal mult = default(decimal) ;
            decimal offset = default(decimal) ;
            List<object[]> conversionitems = Query("SELECT multiplier, offset FROM convert_units WHERE lower(from_units_tag)='" + Escape(fromUnits.ToLower()) + "' AND lower(to_units_tag)='" + Escape(toUnits.ToLower()) + "'");
            if (conversionitems.Count > 0) {
                // A multiplier that fails to parse reads as 0, and the result is then the offset
                // alone.
                decimal.TryParse(conversionitems[0][0].ToString(),out mult);
                decimal.TryParse(conversionitems[0][1].ToString(), out offset);
                ret = preconvertvalue * mult + offset;
            }

            return ret;
        }


        /// <summary>
        /// Returns only the VIN and VehicleModel identification items of the ECU, always from the
        /// English table whatever the culture. The eight columns are [translated name, field_index,
        /// data_length, display_as_function, field_name_tag, start, security_access_level,
        /// display_as_version].
        /// </summary>
        public override List<object[]> GetVINAndModelNumberECUIDItems(int ecuid, int accesslevel) {
            string LNGTable = "language_en_us";

            String sql = "SELECT '" + LNGTable + "'.description, ecu_id_items.field_index, ecu_id_items.data_length, ecu_id_items.display_as_function, ecu_id_items.field_name_tag, ecu_id_items.start, ecu_id_items.security_access_level, ecu_id_items.display_as_version FROM ecu_id_items INNER JOIN ecu_ecu_id_items ON (ecu_id_items.id = ecu_ecu_id_items.ecu_id_item_id) INNER JOIN ecus ON (ecus.id = ecu_ecu_id_items.ecu_id) LEFT JOIN '" + LNGTable + "' ON (ecu_id_items.field_name_tag = '" + LNGTable + "'.tag) WHERE ecu_ecu_id_items.ecu_id = '" + ecuid.ToString() + "' AND (field_name_tag='VIN' OR field_name_tag='VehicleModel')";
            // An accesslevel of 0 or less skips the access filter entirely.
            if (accesslevel > 0)
                sql = sql + " AND ecu_id_items.access_level<=" + accesslevel;
            List<object[]> ret = Query(sql);
            return ret;
        }

        /// <summary>
        /// Returns only the ids of the ECU's identification items, one column per row, in
        /// display_order.
        /// </summary>
        public override List<object[]> GetAllECUID_Ids(int ecuid)
        {
            string LNGTable = GetLanguageTableName();

            String sql = "SELECT ecu_id_items.id FROM ecu_id_items INNER JOIN ecu_ecu_id_items ON (ecu_id_items.id = ecu_ecu_id_items.ecu_id_item_id) WHERE ecu_ecu_id_items.ecu_id = '" + ecuid.ToString() + "' ORDER BY ecu_id_items.display_order ASC";
            List<object[]> ret = Query(sql);
            return ret;
        }

        /// <summary>
        /// Returns every identification item of the ECU in the same eight columns as
        /// GetVINAndModelNumberECUIDItems, translated into the current language. An accesslevel of
        /// 0 or less skips the access filter.
        /// </summary>
        public override List<object[]> GetAllECUIDItems(int ecuid, int accesslevel)
        {
            string LNGTable = GetLanguageTableName();
            
            String sql = "SELECT '" + LNGTable + "'.description, ecu_id_items.field_index, ecu_id_items.data_length, ecu_id_items.display_as_function, ecu_id_items.field_name_tag, ecu_id_items.start, ecu_id_items.security_access_level, ecu_id_items.display_as_version FROM ecu_id_items INNER JOIN ecu_ecu_id_items ON (ecu_id_items.id = ecu_ecu_id_items.ecu_id_item_id) INNER JOIN ecus ON (ecus.id = ecu_ecu_id_items.ecu_id) LEFT JOIN '" + LNGTable + "' ON (ecu_id_items.field_name_tag = '" + LNGTable + "'.tag) WHERE ecu_ecu_id_items.ecu_id = '" + ecuid.ToString() + "'";
            if (accesslevel > 0)
                sql = sql + " AND ecu_id_items.access_level<=" + accesslevel;
            // ORDER BY is added after the optional filter so that it stays the last clause.
            sql+=" ORDER BY ecu_id_items.field_name_tag";
            List<object[]> ret = Query(sql);
            return ret;
        }
 
        /// <summary>
        /// Maps the enum values of a data item to their translated descriptions; enums with no
        /// language row are still included.
        /// </summary>
        public override Dictionary<int,string> GetAllEnums(int dataitemid) {
            Dictionary<int, string> enums = new Dictionary<int, string>();
            string LNGTable = GetLanguageTableName();
            string sql = "SELECT enums.value, '" + LNGTable + "'.description FROM enums INNER JOIN data_item_enums ON data_item_enums.enum_id=enums.id LEFT JOIN '" + LNGTable + "' ON enums.tag='" + LNGTable + "'.tag WHERE data_item_enums.data_item_id='" + dataitemid.ToString() + "'";
            List<object[]> ret = Query(sql);
            foreach (object[] o in ret)
            {
                int enumValue;
                string enumDescription;
                try{
                    int.TryParse(o[0].ToString(), out enumValue);
                    enumDescription =  o[1].ToString();
                }catch{
                    enumValue = 0;
                    enumDescription = "";
                }
                // Dictionary.Add throws ArgumentException on a repeated key. Two enums with the
                // same value, or two values that both fail to parse and become 0, make the method
                // throw.
                enums.Add(enumValue, enumDescription);
            }
            return enums;
        }

        /// <summary>
        /// Freeze-frame items use the same enum tables, so this hands off to GetAllEnums.
        /// </summary>
        public override Dictionary<int, string> GetAllFreezeFrameEnums(int dataitemid)
        {
            return GetAllEnums(dataitemid);
        }

        /// <summary>
        /// Returns every column of every trouble code in table column order, so the positions
        /// depend on the table layout.
        /// </summary>
        public override List<object[]> GetAllTroubleCodes()
        {
            List<object[]> returnitems = Query("SELECT * FROM trouble_codes");
            return returnitems;
        }

        /// <summary>
        /// Returns 11 columns, [id, model_year, line, series, description, release_level,
        /// image_file, url, primary_ecu_id, brand_id, sort], filtered by release level, with no
        /// sorting.
        /// </summary>
        public override List<object[]> GetAllVehicles(int vehiclereleaselevel)
        {
            List<object[]> ret = Query("SELECT id, model_year, line, series, description, release_level, image_file, url, primary_ecu_id, brand_id, sort FROM vehicles WHERE release_level<=" + vehiclereleaselevel);
            return ret;
        }

        /// <summary>
        /// Same columns and filter as GetAllVehicles, ordered by the sort column.
        /// </summary>
        public override List<object[]> GetAllVehiclesSorted(int vehiclereleaselevel)
        {
            List<object[]> ret = Query("SELECT id, model_year, line, series, description, release_level, image_file, url, primary_ecu_id, brand_id, sort FROM vehicles WHERE release_level<=" + vehiclereleaselevel + " ORDER BY sort ASC");
            return ret;
        }

        /// <summary>
        /// Used to retrieve the language-specific table name
        /// </summary>
        /// <returns></returns>
        public override string GetLanguageTableName()
        {
            string LNGTable = "language_en_us";

            // When UICulture is set, the thread's CurrentUICulture is replaced as a side effect,
            // so every query method that calls this also switches the culture of the calling
            // thread. A culture name that .NET does not know throws CultureNotFoundException.
            string Language = System.Globalization.CultureInfo.CurrentUICulture.IetfLanguageTag.ToString();
            if (!string.IsNullOrEmpty(UICulture))
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(UICulture);
                Language = System.Globalization.CultureInfo.CurrentUICulture.IetfLanguageTag.ToString();
            }
            
            // Matching ignores case. Only en-US, fr-CA, ru-RU and es-MX have tables; any other
            // tag, such as fr-FR or en-GB, uses the English table. en-US keeps the initial value
            // because no branch below names it.
            if (!Language.ToLower().Equals(("en-US").ToLower()) && !Language.ToLower().Equals(("fr-CA").ToLower()) && !Language.ToLower().Equals(("ru-RU").ToLower()) && !Language.ToLower().Equals(("es-MX").ToLower()))
            {
                LNGTable = "language_en_us";
            }
            else if (Language.ToLower().Equals(("fr-CA").ToLower()))
            {
                LNGTable = "language_fr_ca";
            }
            else if (Language.ToLower().Equals(("ru-RU").ToLower()))
            {
                LNGTable = "language_ru_ru";
            }
            else if (Language.ToLower().Equals(("es-MX").ToLower()))
            {
                LNGTable = "language_es_mx";
            }
            return LNGTable;
        }
        /// <summary>
        /// Used to retrieve the language tag, falling back to en-US for unsupported languages
        /// </summary>
        /// <returns></returns>
        public override string GetLanguage()
        {
            // Uses the same culture handling and side effect as GetLanguageTableName. It returns
            // the tag as the culture reports it, or "en-US" for an unsupported one, so the two
            // language lists must be kept in step.
            string Language = System.Globalization.CultureInfo.CurrentUICulture.IetfLanguageTag.ToString();
            if (!string.IsNullOrEmpty(UICulture))
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(UICulture);
                Language = System.Globalization.CultureInfo.CurrentUICulture.IetfLanguageTag.ToString();
            }
            if (!Language.ToLower().Equals(("en-US").ToLower()) && !Language.ToLower().Equals(("fr-CA").ToLower()) && !Language.ToLower().Equals(("ru-RU").ToLower()) && !Language.ToLower().Equals(("es-MX").ToLower()))
            {
                Language = "en-US";
            }
            return Language;
        }

        public override int GetCanId(int ecuid)
        {
            /* Get the ECU's CAN Identifier */
            List<object[]> ecu = Query("SELECT can_id FROM ecus WHERE id = " + ecuid.ToString());

            int can_id = 0;

            if (ecu.Count > 0) {
                try
                {
                    // The column is read as hexadecimal text, so "1A" gives 26. A parse failure is
                    // logged and leaves can_id at 0, the same value returned for an unknown ECU.
                    can_id = System.Convert.ToInt32(ecu[0][0].ToString(), 16);
                }
                catch (Exception ex)
                {
                    Logger.ErrorException("The CAN identifier for ECU \"" + ecuid.ToString() + "\" was not formatted correctly.", ex);
                    // The variable can_id is still set to zero (0), therefore we don't set it here.
                }
            }
            else
                Logger.Warn("The CAN identifier could not be obtained for the ECU with id = " + ecuid.ToString());

            return can_id;
        }

        /// <summary>
        /// Reads vehicles.primary_ecu_id. It returns 0 when the vehicle is unknown or the value
        /// cannot be converted to an int, and logs both cases.
        /// </summary>
        public override int GetPrimaryEcuId(int vehicleId)
        {
            List<object[]> ecu = Query("SELECT primary_ecu_id FROM vehicles WHERE id = " + vehicleId.ToString());

            int ecuId = 0;

            if (ecu.Count > 0)
            {
                try
                {
                    ecuId = System.Convert.ToInt32(ecu[0][0]);
                }
                catch (Exception ex)
                {
                    Logger.ErrorException("The CAN identifier for ECU \"" + vehicleId.ToString() + "\" was not formatted correctly.", ex);
                }
            }
            else
                Logger.Warn("The CAN identifier could not be obtained for the ECU with id = " + vehicleId.ToString());

            return ecuId;
        }

        public override int GetEnhancedAccessForVehicleId(int vehicleId)
        {
            // This field does not exist in this database, but this allows us to maintain compatibility.
            Logger.Warn("No enhanced_access field for vehicle id = " + vehicleId.ToString());
            return 0;
        }

        public override String GetEcuIdFieldIndex(int ecu, String fieldnametag)
        {
            // Only items mapped to the given ECU are considered. The first item with this tag
            // supplies the value.
            String sql = "SELECT ecu_id_items.field_index FROM ecu_id_items INNER JOIN ecu_ecu_id_items ON (ecu_id_items.id = ecu_ecu_id_items.ecu_id_item_id) where ecu_ecu_id_items.ecu_id = ? AND ecu_id_items.field_name_tag = '"+Escape(fieldnametag)+"'";

            // The ECU id is passed to Query separately to fill the ? placeholder, while the tag is
            // escaped into the text. It returns an empty string when no item matches.
            List<object[]> resultset = Query(sql, ecu);
            if (resultset.Count > 0)
            {
                return resultset[0][0].ToString();
            }
            else {
                return "";
            }
        }
        public override int GetEcuIdDataLength(int ecu, String fieldnametag)
        {
            // Same lookup as GetEcuIdFieldIndex for data_length, parsed as base 10, so "17" gives
            // 17. No row, or a value that is not a number, returns 0.
            String sql = "SELECT ecu_id_items.data_length FROM ecu_id_items INNER JOIN ecu_ecu_id_items ON (ecu_id_items.id = ecu_ecu_id_items.ecu_id_item_id) where ecu_ecu_id_items.ecu_id = ? AND ecu_id_items.field_name_tag = '" + Escape(fieldnametag) + "'";

            List<object[]> resultset = Query(sql, ecu);
            if (resultset.Count > 0)
            {
                int x = 0;
                try
                {
                    x = System.Convert.ToInt32(resultset[0][0].ToString(), 10);
                    return x;
                }
                catch{
                    return 0;
                }
            }
            else
            {
                return 0;
            }
        }
        public override String GetEcuIdDisplayAsFunction(int ecu, String fieldnametag)
        {
            // Same lookup as GetEcuIdFieldIndex for display_as_function; returns an empty string
            // when no item matches.
            String sql = "SELECT ecu_id_items.display_as_function FROM ecu_id_items INNER JOIN ecu_ecu_id_items ON (ecu_id_items.id = ecu_ecu_id_items.ecu_id_item_id) where ecu_ecu_id_items.ecu_id = ? AND ecu_id_items.field_name_tag = '" + Escape(fieldnametag) + "'";

            List<object[]> resultset = Query(sql, ecu);
            if (resultset.Count > 0)
            {
                return resultset[0][0].ToString();
            }
            else
            {
                return "";
            }
        }

        public override object[] GetEcuIdRow(int id)
        {
            string LNGTable = GetLanguageTableName();
            // Returns eight columns starting with the item id, where the other ID-item queries
            // start with the translated description. The list indexer throws
            // ArgumentOutOfRangeException when the id has no row.
            String sql = "SELECT ecu_id_items.id, ecu_id_items.field_index, ecu_id_items.data_length, ecu_id_items.display_as_function, ecu_id_items.field_name_tag, ecu_id_items.start, ecu_id_items.security_access_level, ecu_id_items.display_as_version FROM ecu_id_items where ecu_id_items.id = "+id.ToString();
            List<object[]> items = Query(sql);
            return items[0];
        }

        public override object[] GetEcuInfo(int id)
        {
            // Returns eight ECU columns in an order different from GetECUFromId: protocol is at 3
            // and can_id is included. It throws when the id has no row.
            String sql = "SELECT id, ecu_type_tag, ecu_application_id, protocol, source_address, destination_address, can_id, unique_id_item FROM ecus WHERE id=" + id;
            List<object[]> items = Query(sql);
            return items[0];
        }

        public override List<int> VehicleShouldBeInGroups(int vehicleId)
        {
            // The group, procedure and manual checks from here on return null or false for every
            // input.
            return null;
        }

        public override List<int> VehicleIsInGroups(int ecuid, string fieldname, string fieldvalue)
        {
            return null;
        }

        public override bool VehicleHasProcedureMapping(int vehicleId, string procedure)
        {
            return false;
        }

        public override bool VehicleSupportsProcedure(int vehicleId, string procedure)
        {
            return false;
        }

        public override string[] GetManualsForVehicle(int vehicleid, string document_type)
        {
            return null;
        }

        public override List<object[]> GetDataItems(int address) {
            string LNGTable = GetLanguageTableName();

            // Returns the live items stored at one address in 21 columns, the GetAllDataItems
            // layout without signed. No match gives null rather than an empty list.
            string sql = "SELECT '" + LNGTable + "'.description, data_items.id, data_items.name_tag, data_items.description_tag, data_items.address, data_items.byte_offset, data_items.size, data_items.multiplier, data_items.offset, data_items.default_unit_tag, data_items.default_format, data_items.display_as_function, data_items.access_level, data_items.interval, data_items.default_max_value, data_items.default_min_value, data_items.check_bounds, data_items.big_endian,  data_items.bit_offset, data_items.bit_size, data_items.broadcast FROM data_items LEFT JOIN '" + LNGTable + "' ON (data_items.name_tag = '" + LNGTable + "'.tag) WHERE data_items.address = '" + address.ToString() + "' AND data_items.access_level > 0 AND data_items.freeze_frame=0 AND data_items.historical=0";
            List<object[]> ret = Query(sql);
            if (ret.Count > 0)
                return ret;
            else
                return null;
        }

        public override int RequestIDForDataItemsId(int from)
        {
            // Maps a data item id to its RequestID in legacy_requests; returns 0 when there is no
            // row or the value is not numeric.
            string sql = "SELECT RequestID FROM legacy_requests WHERE data_item_id = '" + from.ToString() + "'";
            List<object[]> items = Query(sql);
            if (items.Count > 0) {
                string str = items[0][0].ToString();
                int i;
                int.TryParse(str, out i);
                return i;
            }
            else
                return 0;
        }

        public override int DataItemsIdForRequestID(int from)
        {
            // The reverse of RequestIDForDataItemsId: maps a RequestID to its data item id, with
            // the same 0 result when none is found.
            string sql = "SELECT data_item_id FROM legacy_requests WHERE RequestID = '" + from.ToString() + "'";
            List<object[]> items = Query(sql);
            if (items.Count > 0)
            {
                string str = items[0][0].ToString();
                int i;
                int.TryParse(str, out i);
                return i;
            }
            else
                return 0;
        }


        public override String FentanexSoftwareId(int moduleid, String key)
        {
            // The software id, injector group and part number methods below return an empty
            // string, false or null for every input.
            return "";
        }

        public override bool UpdateFentanexSoftwareId(int moduleid, String key, String filename)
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



        protected override IDbConnection GetOpenConnection(string connectionString)
        { // connectionString should be the same as ConnectionString but we are going to recreate it
            // While IsConnected is true, the stored connection is returned without reopening.
            // Otherwise a new SQLiteConnection is built from ConnectionString, not from the
            // argument, opened, and kept in _connection for later calls.
            if (!IsConnected)
            {                
                try
                {
                    SQLiteConnection ret = new SQLiteConnection(ConnectionString);
                    ret.Open();
                    // _connection is set only after Open succeeds, so a failed open leaves the
                    // stored connection unchanged, and the exception passes on to the caller.
                    _connection = ret;
                    return _connection;
                }
                catch (Exception)
                {
                    throw;
                }
            }
            else return _connection;
        }
    }
}
