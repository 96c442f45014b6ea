/*
 * Abstract base for a database-backed lookup layer over vehicle diagnostic data such as trouble
 * codes, data items, ECUs, models and unit conversions. A concrete subclass supplies
 * GetOpenConnection and implements every lookup, and Create<T> builds one and fills in its logger,
 * resource manager, culture, connection string and units. Query is the shared access helper: it
 * opens the connection on first use, keeps it in _connection for all later calls, binds the
 * caller's values as unnamed parameters in order, and returns each row as an object array. Locking
 * on the instance keeps concurrent calls from using that single connection at the same time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Resources;
using NLog;

namespace PRIVIVAN.Data
{
    public abstract class DataLayer : IDataLayer
    {
        /// <summary>
        /// Stays null until the first Query call assigns it from GetOpenConnection; after that the
        /// same connection object is kept for every later query on this instance.
        /// </summary>
        protected IDbConnection _connection;
        /// <summary>
        /// Normally set once by Create through ConnectionString, and read only when Query first
        /// needs a connection.
        /// </summary>
        protected string _connectionString;

        /// <summary>
        /// These four fields are only stored and exposed through properties here; nothing in this
        /// class reads them for its own work, so derived classes decide how they are used.
        /// </summary>
        protected System.Resources.ResourceManager _resourcemanager;
        protected string _uiculture;
        protected NLog.Logger _logger;
        protected string _units;

        // Must be overridden by derived class to provide new connection
        protected abstract IDbConnection GetOpenConnection(string connectionString);

        #region abstract data methods
        /// <summary>
        /// Each lookup below is left to the derived class; the only data access code this base
        /// provides is Query.
        /// </summary>
        public abstract string GetDescriptionByTagName(string descriptiontag, string nametag);
        public abstract string GetECUApplicationDescription(int ecuid);
        public abstract string GetECUApplicationIconFilename(int ecuid);
        public abstract string GetTroubleCodeFromCodeNumber(string codeNumber);
        public abstract int GetTroubleCodeId(string dtc, int ecuid);
        public abstract string GetTroubleCodeFromSPNFMI(int spn, int fmi, int ecuid);
        public abstract string GetTroubleCodeDescription(string dtc, int ecuid, int vehicleid);
        public abstract string GetTroubleCodeDetailDescription(int tcid, int vehicleid);
        public abstract string GetConditionsDTC(string code, int vehicleid);
        public abstract string GetRecoveryDTC(string code, int vehicleid);
        public abstract string GetURLDTC(string code, int vehicleid);
        public abstract string GetURLBDTC(string code, int vehicleid);
        public abstract List<object[]> GetAllDataItems(int ecuid, int accesslevel);
        public abstract List<object[]> GetAllFreezeFrameItems(int ecuid, int accesslevel);
        public abstract List<object[]> GetAllHistoricalDataItems(int ecuid, int accesslevel);
        public abstract string GetECUIconFromDataItemId(int dataitemid);
        public abstract List<int> GetAllDataItemsForVehicle(int vehicleid, int accesslevel);
        public abstract List<int> GetDefaultDataItemsForVehicle(int vehicleid, int accesslevel);
        /// <summary>
        /// The ECU list is an untyped ArrayList, so the element type is whatever the implementation
        /// and its callers agree on.
        /// </summary>
        public abstract List<int> GetAllDataItemsForECUs(System.Collections.ArrayList ecus, int accesslevel);
        public abstract List<int> GetDefaultDataItemsForECUs(System.Collections.ArrayList ecus, int accesslevel);
        public abstract object[] GetDataItem(int id);
        public abstract List<object[]> GetDataItems(List<int> items);
        public abstract double GetDataItemTableLookupValue(string field, int val);
        public abstract string GetFieldForDataItem(string field, int id);
        public abstract List<string> GetAllModelYears(int vehiclereleaselevel, string brand);
        public abstract List<string> GetModelYears(string productline, int vehiclereleaselevel, string brand);
        public abstract List<string> GetAllProductLines(int vehiclereleaselevel, string brand);
        public abstract List<object[]> GetModels(string productline, string modelyear, int vehiclereleaselevel, string brand);
        public abstract List<object[]> GetTests(int vehicleid, int accesslevel);
        public abstract List<object[]> GetAllTestCommands(int outputstatetestid);
        public abstract Object[] GetOutputStateTestParams(int cmdid);
        public abstract string GetURLFromVehicleId(int vehicleid, int vehiclereleaselevel);
        public abstract string GetModelFromVehicleId(int vehicleid, int vehiclereleaselevel);
        public abstract string GetModelNumberFromMfgNum(string mfgnum);
        public abstract string GetModelYearFromVehicleId(int vehicleid, int vehiclereleaselevel);
        public abstract string GetProductLineFromVehicleId(int vehicleid, int vehiclereleaselevel);
        public abstract bool IsAValidModelNumber(String model);
        public abstract bool IsACurrentEPSCalibration(String calchecksum);
        public abstract int GetVehicleIdFromMfgNum(string mfgnum);
        public abstract List<Object[]> GetVehicleIdsFromModelNumberStartsWith(string m);
        public abstract string GetImagePathFromVehicleId(int vehicleid, int vehiclereleaselevel);
        public abstract int GetVehicleId(string productline, string modelyear, string model, int vehiclereleaselevel, string brand);
        public abstract List<object[]> GetECUsFromVehicleId(int vehicleid);
        public abstract object[] GetECUFromId(int id);
        public abstract string GetECUTypeTag(int id);
        public abstract List<object[]> GetAllScaleConversions();
        public abstract List<object[]> GetAllUnitConversions();
        public abstract List<object[]> GetVINAndModelNumberECUIDItems(int ecuid, int accesslevel);
        public abstract List<object[]> GetAllECUIDItems(int ecuid, int accesslevel);
        public abstract List<object[]> GetAllECUID_Ids(int ecuid);
        public abstract List<Object[]> GetAllTroubleCodes();
        public abstract List<object[]> GetAllVehicles(int vehiclereleaselevel);
        public abstract List<object[]> GetAllVehiclesSorted(int vehiclereleaselevel);
        public abstract string GetLanguageTableName();
        public abstract string GetLanguage();
        public abstract List<object[]> DataItemsMapToUnits(int dataitemid);
        public abstract decimal UnitConvert(decimal preconvertvalue, string fromUnits, string toUnits);
        public abstract Dictionary<int, string> GetAllEnums(int dataitemid);
        public abstract Dictionary<int, string> GetAllFreezeFrameEnums(int dataitemid);
        public abstract int GetServiceLampDataItemId(int ecu);

        //ECUID Calibration Fingerprint
        public abstract int GetCanId(int ecuid);
        public abstract int GetPrimaryEcuId(int vehicleId);
        public abstract int GetEnhancedAccessForVehicleId(int vehicleId);
        public abstract string GetEcuIdFieldIndex(int ecu, string fieldnametag);
        public abstract int GetEcuIdDataLength(int ecu, string fieldnametag);
        public abstract string GetEcuIdDisplayAsFunction(int ecu, string fieldnametag);
        public abstract Object[] GetEcuIdRow(int id);
        public abstract Object[] GetEcuInfo(int id);
        public abstract List<int> VehicleShouldBeInGroups(int vehicleId);
        public abstract List<int> VehicleIsInGroups(int ecuid, string fieldname, string fieldvalue);
        public abstract bool VehicleHasProcedureMapping(int vehicleId, string procedure);
        public abstract bool VehicleSupportsProcedure(int vehicleId, string procedure);
        public abstract String[] GetManualsForVehicle(int vehicleid, string document_type);
        /// <summary>
        /// Overloads GetDataItems(List&lt;int&gt;) above; C# picks between them by argument type,
        /// so passing an int selects this one.
        /// </summary>
        public abstract List<Object[]> GetDataItems(int address);
        public abstract int RequestIDForDataItemsId(int from);
        public abstract int DataItemsIdForRequestID(int from);

        public abstract string FentanexSoftwareId(int moduleid, string key);
        public abstract bool UpdateFentanexSoftwareId(int moduleid, string key, string filename);

        public abstract List<Object[]> InjectorGroupForVehicleId(int vehicleId);
        public abstract bool InjectorPartNumberIsInGroup(string injectorpartnumber, string injectorgroupnumber);

        #endregion

        /// <summary>
        /// True only after Query has created the connection and its State reports Open; Query
        /// itself does not consult this property.
        /// </summary>
        protected bool IsConnected
        {
            get
            {
                return ( _connection != null ) && ( _connection.State == ConnectionState.Open );
            }
        }

        /// <summary>
        /// Protected, yet Create can set it because Create is a member of DataLayer working through
        /// a DataLayer-typed reference.
        /// </summary>
        protected string ConnectionString
        {
            get
            {
                return _connectionString;
            }
            
            set
            {
                _connectionString = value;
            }
        }

        public ResourceManager ResourceManager
        {
            get
            {
                return _resourcemanager;
            }
            set
            {
                _resourcemanager = value;
            }
        }

        /// <summary>
        /// Protected like ConnectionString, so outside code can supply the culture only through
        /// Create.
        /// </summary>
        protected string UICulture
        {
            get
            {
                return _uiculture;
            }
            set
            {
                _uiculture = value;
            }
        }

        public Logger Logger
        {
            get
            {
                return _logger;
            }
            set
            {
                _logger = value;
            }
        }

        public string Units
        {
            get
            {
                return _units;
            }
            set
            {
                _units = value;
            }
        }

        #region helper methods

        /// <summary>
        /// The new() constraint requires T to have a public parameterless constructor, and the
        /// result is handed back as IDataLayer. No connection is opened here; for example,
        /// Create&lt;SomeLayer&gt;(log, cs, rm, "en-US", "metric") only stores cs, and the database
        /// is first touched by the first Query call.
        /// </summary>
        public static IDataLayer Create<T>(Logger logger, string connectionString, ResourceManager rm, string uiculture, string units) where T : DataLayer,new()
        {
	  
                DataLayer dataLayer = new T();

                dataLayer.Logger = logger;
                dataLayer.ResourceManager = rm;
                dataLayer.UICulture = uiculture;
                dataLayer.ConnectionString = connectionString;
                dataLayer.Units = units;

            return dataLayer;
        }
        #endregion

        #region classmethods
        
        /// <summary>
        /// Returns an empty list, never null, when the query yields no rows. Values become
        /// parameters in the order given, with no names, so placeholders in the text must be ones
        /// the provider matches by position; Query(sql, 7, 2) adds a first parameter of 7 and a
        /// second of 2.
        /// </summary>
        public List<object[]> Query(string query, params object[] values)
        {
            // Serializes every Query call on this instance, because they all share one connection,
            // which is opened lazily and can then have only one active reader here.
            lock ( this )
            {
                try
                {
                    List<object[]> result = new List<object[]>();

                    // Lazy open on first use; from then on a non-null connection is reused as it
                    // is.
                    if ( _connection == null ) _connection = GetOpenConnection(ConnectionString);

                    using ( IDbCommand cmd = _connection.CreateCommand() )
                    {
                        cmd.CommandText = query;
                        cmd.Connection = _connection;
                        // With no extra arguments, values is an empty array and the command runs
                        // without parameters.
                        foreach ( object value in values )
                        {
                            IDbDataParameter parameter = cmd.CreateParameter();
                            parameter.Value = value;
                            cmd.Parameters.Add(parameter);
                        }
                        // The reader is disposed before the command, and the whole reader is
                        // drained into memory before the method returns.
                        using ( IDataReader reader = cmd.ExecuteReader() )
                        {
                            while ( reader.Read() )
                            {
                                // A fresh array per row, sized to the reader's column count, so
                                // rows from different queries can differ in length; GetValues
                                // fills it in column order and database nulls arrive as
                                // DBNull.Value.
                                object[] item = new object[reader.FieldCount];
                                reader.GetValues(item);
                                result.Add(item);
                            }
                        }
                    }

                    return result;
                }
                catch ( Exception )
                {
                    // Rethrowing with a bare throw keeps the original stack trace; the lock is
                    // released as the exception leaves the lock block, and nothing is recorded
                    // through the logger here.
                    throw;
                }
            }
        }
        
        #endregion
    }
}
