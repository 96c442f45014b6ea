/*
 * Declares the contract for a data layer that mostly answers lookups over vehicle diagnostic
 * reference data: trouble codes, parameters and presets, vehicles and their ECUs, output state
 * tests, scale and unit conversions, ECU identification fields, grouping, manuals and localized
 * text. Most members take an ECU id, a vehicle id, or a release or access level, and return a
 * single value or rows typed as untyped object arrays. Because rows come back as object[], callers
 * depend on each implementation's column order and must cast each element themselves. The int ids
 * returned by members such as GetVehicleId and GetPrimaryEcuId have the same types as the id
 * arguments that the other lookups take.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;


namespace PRIVIVAN.Data {
	/// <summary>
	/// Callers hold implementations through this interface, so any member added here must then be
	/// supplied by every implementing class before it compiles.
	/// </summary>
	public interface IDataLayer
    {
        //
        // Localized Resources
        //
        System.Resources.ResourceManager ResourceManager { get; }
        /// <summary>
        /// Units is the only member with a setter; ResourceManager is read-only and everything else
        /// is a method.
        /// </summary>
        string Units { get; set; }
        

        //
        // DTC Codes
        //
        String GetDescriptionByTagName(String descriptiontag, String nametag);
        String GetECUApplicationDescription(int ecuid);
        String GetECUApplicationIconFilename(int ecuid);
        string GetECUTypeTag(int ecuid);
        String GetTroubleCodeFromCodeNumber(string codeNumber);
        String GetTroubleCodeFromSPNFMI(int spn, int fmi, int ecuid);
        int GetTroubleCodeId(string dtc, int ecuid);
        string GetTroubleCodeDescription(String dtc, int ecuid, int vehicleid);
        string GetTroubleCodeDetailDescription(int tcid, int vehicleid);
        string GetConditionsDTC(string code, int vehicleid);
        string GetRecoveryDTC(string code, int vehicleid);
        string GetURLDTC(string code, int vehicleid);
        string GetURLBDTC(string code, int vehicleid);

        //
        // Parameters
        //
        object[] GetDataItem(int id);
        /// <summary>
        /// This overload and GetDataItems(int address) in the integrator section differ only in
        /// argument type: passing a List&lt;int&gt; selects this one, while passing a plain int
        /// selects the address overload.
        /// </summary>
        List<object[]> GetDataItems(List<int> items);
        string GetFieldForDataItem(string field, int id);
        double GetDataItemTableLookupValue(string field, int val);
        List<object[]> GetAllDataItems(int ecuid, int accesslevel);
        List<object[]> GetAllFreezeFrameItems(int ecuid, int accesslevel);
        List<object[]> GetAllHistoricalDataItems(int ecuid, int accesslevel);
        String GetECUIconFromDataItemId(int dataitemid);

        // 
        // Parameter Presets
        //
        List<int> GetAllDataItemsForVehicle(int vehicleid, int accesslevel);
        List<int> GetDefaultDataItemsForVehicle(int vehicleid, int accesslevel);
        /// <summary>
        /// The ECU collection is a non-generic ArrayList, so the compiler does not check its
        /// element type; callers must pass elements of whatever type the implementation expects.
        /// </summary>
        List<int> GetAllDataItemsForECUs(ArrayList ecus, int accesslevel);
        List<int> GetDefaultDataItemsForECUs(ArrayList ecus, int accesslevel);

        //
        // Vehicles
        //
        List<string> GetAllModelYears(Int32 vehiclereleaselevel, String brand);
        List<string> GetModelYears(String productline, Int32 vehiclereleaselevel, String brand);
        List<string> GetAllProductLines(Int32 vehiclereleaselevel, String brand);
        List<object[]> GetModels(String productline, String modelyear, Int32 vehiclereleaselevel, String brand);

        // 
        // Output State Tests
        //
        List<object[]> GetTests(int vehicleid, int accesslevel);
        List<object[]> GetAllTestCommands(int outputstatetestid);
        object[] GetOutputStateTestParams(int cmdid);

        //
        // Vehicle Info
        //
        string GetURLFromVehicleId(int vehicleid, int vehiclereleaselevel); 
        string GetModelFromVehicleId(int vehicleid, int vehiclereleaselevel);
        string GetModelNumberFromMfgNum(string mfgnum);
        string GetModelYearFromVehicleId(int vehicleid, int vehiclereleaselevel);
        string GetProductLineFromVehicleId(int vehicleid, int vehiclereleaselevel);
        string GetImagePathFromVehicleId(int vehicleid, int vehiclereleaselevel);
        bool IsAValidModelNumber(string model);
        bool IsACurrentEPSCalibration(string calchecksum);
        int GetVehicleIdFromMfgNum(string mfgnum);
        List<object[]> GetVehicleIdsFromModelNumberStartsWith(string m);
        int GetVehicleId(String productline, String modelyear, String model, Int32 vehiclereleaselevel, string brand);

        //
        // ECU Data
        //
        List<object[]> GetECUsFromVehicleId(int vehicleid);
        object[] GetECUFromId(int id);

        //
        // Scale Conversions
        //
        List<object[]> GetAllScaleConversions();
        List<object[]> GetAllUnitConversions();

        //
        // ECU/ID and Fields (Vehicle Information)
        //
        List<object[]> GetVINAndModelNumberECUIDItems(int ecuid, int accesslevel);
        List<object[]> GetAllECUIDItems(int ecuid, int accesslevel);
        List<object[]> GetAllECUID_Ids(int ecuid);

        //
        // Trouble Codes
        //
        List<object[]> GetAllTroubleCodes();
        List<object[]> GetAllVehicles(int vehiclereleaselevel);
        List<object[]> GetAllVehiclesSorted(int vehiclereleaselevel);

        // 
        // ResouceID 
        // 
        String GetLanguageTableName();
        String GetLanguage();

        //
        // Data Item Helpers
        //
        List<object[]> DataItemsMapToUnits(int dataitemid);
        /// <summary>
        /// Takes and returns decimal, whereas GetDataItemTableLookupValue returns double, so
        /// chaining the two needs an explicit cast from double to decimal.
        /// </summary>
        decimal UnitConvert(decimal preconvertvalue, string fromUnits, string toUnits);
        /// <summary>
        /// The result is keyed by int, so each key maps to exactly one string and duplicate keys
        /// cannot appear in it.
        /// </summary>
        Dictionary<int,string> GetAllEnums(int dataitemid);
        Dictionary<int,string> GetAllFreezeFrameEnums(int dataitemid);

        //
        // Can ID's
        //
        int GetCanId(int ecuid);

        //
        // Testing 
        //
        List<object[]> Query(string query, params object[] values);

        //
        // Service Lamp
        //
        int GetServiceLampDataItemId(int ecu);
        
        //
        // Vehicle ECU's
        //
        int GetPrimaryEcuId(int vehicleId);
        int GetEnhancedAccessForVehicleId(int vehicleId);

        // 
        // VIN Data
        //
        string GetEcuIdFieldIndex(int ecu, string fieldnametag);
        int GetEcuIdDataLength(int ecu, string fieldnametag);
        string GetEcuIdDisplayAsFunction(int ecu, string fieldnametag);
        object[] GetEcuIdRow(int id);

        // 
        // from ECU driven VIN, the ECU ID.
        //
        object[] GetEcuInfo(int id);

        //
        // ECU Grouping
        //
        List<int> VehicleShouldBeInGroups(int vehicleId);
        List<int> VehicleIsInGroups(int ecuid, String fieldname, String fieldvalue);
        bool VehicleHasProcedureMapping(int vehicleId, string procedure);
        bool VehicleSupportsProcedure(int vehicleId, string procedure);
        string[] GetManualsForVehicle(int vehicleid, string document_type);

        //
        // Integrator ID Translation
        //
        List<object[]> GetDataItems(int address);
        /// <summary>
        /// This method and DataItemsIdForRequestID both take and return a plain int, so the
        /// compiler cannot catch an id passed to the wrong one of the pair.
        /// </summary>
        int RequestIDForDataItemsId(int from);
        int DataItemsIdForRequestID(int from);

        //
        // Fentanex Software Ids
        //
        String FentanexSoftwareId(int moduleid, String key);
        bool UpdateFentanexSoftwareId(int moduleid, String key, String filename);

        //
        // Injectors
        //
        List<object[]> InjectorGroupForVehicleId(int vehicleId);
        bool InjectorPartNumberIsInGroup(String injectorpartnumber, String injectorgroupnumber);
    }
}
