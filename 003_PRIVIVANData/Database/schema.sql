-- SQLite schema of the data base DataLayer_DB3 reads (tables and columns as its SQL names them).
-- Flags are INTEGER (0/1); id and value columns carry a declared type so that the SQL's quoted
-- ids ('2') compare by number.
CREATE TABLE "en-US" (Tag TEXT, Description TEXT);
CREATE TABLE "fr-CA" (Tag TEXT, Description TEXT);
CREATE TABLE "ru-RU" (Tag TEXT, Description TEXT);
CREATE TABLE "es-MX" (Tag TEXT, Description TEXT);

CREATE TABLE ECUApplications (Id INTEGER PRIMARY KEY, Tag TEXT, IconFilename TEXT);
CREATE TABLE ECUs (Id INTEGER PRIMARY KEY, ECUTypeTag TEXT, ECUApplicationId INTEGER, Protocol TEXT, SourceAddress INTEGER, DestinationAddress INTEGER, CANId TEXT, UniqueIdItem INTEGER);
CREATE TABLE Vehicles (Id INTEGER PRIMARY KEY, ModelYear TEXT, Line TEXT, Series TEXT, Description TEXT, ReleaseLevel INTEGER, ImageFile TEXT, url TEXT, PrimaryEcu INTEGER, Brand TEXT, sort INTEGER, enhanced_access INTEGER);
CREATE TABLE VehiclesMapToECUs (VehiclesId INTEGER, ECUsId INTEGER);
CREATE TABLE MfgNumMapToVehicles (MfgNum TEXT, ModelNumber TEXT, VehiclesId INTEGER);
CREATE TABLE mfgnum_vehicles (model_number TEXT, vehicle_id INTEGER);
CREATE TABLE EPSCurrentCalibrations (CalChecksum TEXT);

CREATE TABLE DataItems (Id INTEGER PRIMARY KEY, NameTag TEXT, DescriptionTag TEXT, Address INTEGER, ByteOffset INTEGER, Size INTEGER, Multiplier REAL, Offset REAL, DefaultUnit TEXT, DefaultFormatString TEXT, DisplayAsFunction TEXT, AccessLevel INTEGER, Interval INTEGER, MaxValue REAL, MinValue REAL, CheckBounds INTEGER, BigEndian INTEGER, BitOffset INTEGER, BitSize INTEGER, Broadcast INTEGER, Signed INTEGER, GaugeDivisions INTEGER);
CREATE TABLE ECUsMapToDataItems (ECUId INTEGER, DataItemsId INTEGER, "Default" INTEGER);
CREATE TABLE Enum (Id INTEGER PRIMARY KEY, Value INTEGER, Tag TEXT);
CREATE TABLE DataItemsMapToEnum (DataItemsId INTEGER, EnumId INTEGER);
CREATE TABLE DataItemsMapToUnits (Id INTEGER PRIMARY KEY, DataItemsId INTEGER, MetricUnits TEXT, EnglishUnits TEXT);
CREATE TABLE ConvertUnits (FromUnits TEXT, ToUnits TEXT, Multiplier REAL, Offset REAL);
CREATE TABLE data_item_conversion (table_name TEXT, data REAL, value REAL);
CREATE TABLE legacy_requests (RequestID INTEGER, data_item_id INTEGER);

CREATE TABLE FreezeFrameDataItems (Id INTEGER PRIMARY KEY, NameTag TEXT, DescriptionTag TEXT, Address INTEGER, ByteOffset INTEGER, Size INTEGER, Multiplier REAL, Offset REAL, DefaultUnit TEXT, DefaultFormatString TEXT, DisplayAsFunction TEXT, AccessLevel INTEGER, MaxValue REAL, MinValue REAL, CheckBounds INTEGER, BigEndian INTEGER, BitOffset INTEGER, BitSize INTEGER);
CREATE TABLE ECUsMapToFreezeFrameDataItems (ECUId INTEGER, DataItemsId INTEGER);
CREATE TABLE FreezeFrameDataItemsMapToEnum (DataItemsId INTEGER, EnumId INTEGER);

CREATE TABLE HistoricalDataItems (Id INTEGER PRIMARY KEY, NameTag TEXT, DescriptionTag TEXT, Broadcast INTEGER, Address INTEGER, ByteOffset INTEGER, Size INTEGER, BitOffset INTEGER, BitSize INTEGER, Multiplier REAL, Offset REAL, DefaultUnit TEXT, DefaultFormatString TEXT, DisplayAsFunction TEXT, MaxValue REAL, MinValue REAL, CheckBounds INTEGER, BigEndian INTEGER);
CREATE TABLE HistoricalData (Id INTEGER PRIMARY KEY, AccessLevel INTEGER);
CREATE TABLE HistoricalDataMapToHistoricalDataItems (HistoricalDataId INTEGER, HistoricalDataItemsId INTEGER);
CREATE TABLE ECUsMapToHistoricalData (ECUId INTEGER, HistoricalDataId INTEGER);

CREATE TABLE TroubleCodes (Id INTEGER PRIMARY KEY, Code TEXT, CodeID TEXT, DescriptionTag TEXT);
CREATE TABLE ECUsMapToTroubleCodes (ECUId INTEGER, TroubleCodesId INTEGER);
CREATE TABLE TroubleCodesDetails (Id INTEGER PRIMARY KEY, TroubleCodesId INTEGER, DescriptionTag TEXT, DetailsTag TEXT, ConditionsTag TEXT, RecoveryTag TEXT, URL TEXT, URLB TEXT);
CREATE TABLE VehiclesMapToTroubleCodesDetails (VehiclesId INTEGER, TroubleCodesDetailsId INTEGER);
CREATE TABLE TroubleCodeSPNFMI (Code TEXT, SPN INTEGER, FMI INTEGER, ECUId INTEGER);

CREATE TABLE OutputStateTests (Id INTEGER PRIMARY KEY, NameTag TEXT, DescriptionTag TEXT, AccessLevel INTEGER, WarningTag TEXT);
CREATE TABLE OutputStateTestGroupsMapToOutputStateTests (OutputStateTestGroupsId INTEGER, OutputStateTestsId INTEGER);
CREATE TABLE VehiclesMapToOutputStateTestGroups (VehiclesId INTEGER, OutputStateTestGroupsId INTEGER, AccessLevel INTEGER);
CREATE TABLE OutputStateCommands (Id INTEGER PRIMARY KEY, ECUId INTEGER, CommandNameTag TEXT, param1 INTEGER, param2 INTEGER, param3 INTEGER, param4 INTEGER, PriorCommandId INTEGER, Enable INTEGER);
CREATE TABLE OutputStateTestsMapToOutputStateCommands (OutputStateTestsId INTEGER, OutputStateCommandsId INTEGER);

CREATE TABLE ECUIDItems (Id INTEGER PRIMARY KEY, FieldIndex TEXT, DataLength INTEGER, DisplayAsFunction TEXT, FieldNameTag TEXT, Start INTEGER, SecurityAccessLevel INTEGER, DisplayAsVersion INTEGER, AccessLevel INTEGER, DisplayOrder INTEGER);
CREATE TABLE ECUsMapToECUIDItems (ECUId INTEGER, ECUIDItemsId INTEGER);

CREATE TABLE VehiclesMapToVehicleGroups (VehiclesId INTEGER, VehicleGroupsId INTEGER);
CREATE TABLE VehicleValidation (VehicleGroupsId INTEGER, ECUsId INTEGER, ECUIDFieldNameTag TEXT, ECUIDFieldValue TEXT);
CREATE TABLE Procedures (Id INTEGER PRIMARY KEY, Procedure TEXT);
CREATE TABLE VehiclesMapToProcedures (VehiclesId INTEGER, ProceduresId INTEGER, Supported INTEGER);

CREATE TABLE documents (id INTEGER PRIMARY KEY, language TEXT, url TEXT, document_index INTEGER, document_type TEXT);
CREATE TABLE vehicle_documents (vehicle_id INTEGER, document_id INTEGER);

CREATE TABLE fentanex_software_id (CalibrationFile TEXT, Filename TEXT, Module INTEGER);
CREATE TABLE injector_groups (group_number TEXT, part_number TEXT, programming_method TEXT, status TEXT, current_service_part_number TEXT, value_1_min INTEGER, value_1_max INTEGER, value_2_min INTEGER, value_2_max INTEGER, value_3_min INTEGER, value_3_max INTEGER, value_4_min INTEGER, value_4_max INTEGER);
CREATE TABLE vehicle_injector_group (vehicle_id INTEGER, injector_group_number TEXT);
