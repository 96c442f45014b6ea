/*
 * Tracks whether one vehicle, made up of a set of ECUs, is present and connected, works out its
 * identity and checks, and builds the text of a dealer report from data stored on it. The
 * constructor picks the primary ECU using the data layer's primary ECU id. It then subscribes to
 * every ECU's connection-state event and to the tool's packet event, and seeds the report data
 * with placeholder entries and dealer contact text. A matching packet moves the state to
 * Connecting and queues a thread-pool worker. The worker reads the unique id, VIN, brand flags,
 * group validation and calibration status, then settles on Connected or WrongVehicle; ECU
 * connection losses drive the state to Disconnected. Every transition goes through
 * OnVehicleStateChanged, which raises VehicleStateChanged under a lock, and Dispose detaches both
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DealerDiagnosticSystem.Models.ECU;
using DealerDiagnosticSystem.Properties;
using PRIVIVAN.DNL2.Core;
using DealerDiagnosticSystem;
using System.Windows.Input;

namespace DealerDiagnosticSystem.Models.Vehicle
{
    /// <summary>
    /// One vehicle's ECUs, connection state and report data; apart from ReportData, the report
    /// collections start null and must be filled through their setters before a report is built.
    /// </summary>
    [System.Serializable]
    public class Vehicle : IDisposable
    {
        /// <summary>
        /// Unknown is the starting state; Connecting is set when traffic is first seen, the worker
        /// then picks Connected or WrongVehicle, and ECU losses give Disconnected.
        /// </summary>
        public enum VehicleState
        {
            Unknown,
            Connecting,
            Connected,
            Disconnected,
            WrongVehicle,
        }
        /// <summary>
        /// Raised inside the lock in OnVehicleStateChanged, so handlers run on whichever thread
        /// changed the state: the packet thread, a thread-pool worker or an ECU event thread.
        /// </summary>
        public delegate void VehicleStateChangedDelegate(Object sender, VehicleStateChangedEventArgs e);
        public event VehicleStateChangedDelegate VehicleStateChanged;

        // Properties
        public VehicleState State { get { return _state; } private set { _state = value; } }
        /// <summary>
        /// Null until the connection worker copies the primary ECU's UniqueId; a null value at the
        /// end of that worker leads to WrongVehicle.
        /// </summary>
        public String UniqueVehicleId { get { return _uniqueId; } }
        /// <summary>
        /// False until the first connection worker has run VehicleIdValidated.
        /// </summary>
        public Boolean Validated { get { return _validated; } }
        /// <summary>
        /// This and the next three flags are set from the VIN by RalleriaVehicle during the
        /// connection worker; IsFentanex is set only by the constructor.
        /// </summary>
        public Boolean IsRalleria { get { return _ralleriaVehicle; } }
        public Boolean IsObleVia { get { return _acVehicle; } }
        public Boolean IsJLG { get { return _lanteviaVehicle; } }
        public Boolean IsYamaha { get { return _yamahaVehicle; } }
        public Boolean IsFentanex { get { return _fentanexVehicle; } }
        /// <summary>
        /// Starts true and keeps that value until the connection worker runs EPSCalCurrent.
        /// </summary>
        public Boolean IsEPSCalCurrent { get { return _EPSCalCurrent; } }
        /// <summary>
        /// Null until RalleriaVehicle reads it from an engine ECU whose identifier is not 41.
        /// </summary>
        public String VIN { get { return _vin; } }
        public String ModelNumber { get { return _modelnumber; } }
        public Int32 AppId { get { return _vehicleId; } }
        public String MfgNum { get { return _mfgnum; } }
        /// <summary>
        /// Each key is an ECU id that GetDealerVehicleReportInfo looks up with GetECUFromId;
        /// element 5 of that row selects the update category.
        /// </summary>
        public List<KeyValuePair<Int32, Dictionary<String, String>>> Updates { get { return _updates; } set { _updates = value; } }
        public Dictionary<String, String> ReportData { get { return _reportdata; } set { _reportdata = value; } }
        /// <summary>
        /// Keyed by ECU section name; the "VEHICLE" entry must hold ProductLine, ModelYear, VIN and
        /// Model, and every other entry must hold ECUDBIdentifier.
        /// </summary>
        public Dictionary<String, Dictionary<String, String>> ECUData { get { return _ecudata; } set { _ecudata = value; } }
        public Dictionary<String, List<DataItemDescriptor>> ECUDataItems { get { return _ecudataitems; } set { _ecudataitems = value; } }
        public Dictionary<String, List<DataItemDescriptor>> ECUHistoricalDataItems { get { return _ecuhistoricaldataitems; } set { _ecuhistoricaldataitems = value; } }
        /// <summary>
        /// Each trouble code dictionary must contain CodeNumber, StatusString and Description, or
        /// building the report throws KeyNotFoundException.
        /// </summary>
        public Dictionary<String, List<Dictionary<String, String>>> ECUTroubleCodes { get { return _ecutroublecodes; } set { _ecutroublecodes = value; } }
        public List<ReportTroubleCode> ReportTroubleCodes { get { return _reporttroublecodes; } set { _reporttroublecodes = value; } }
        public List<ReportDataItem> ReportDataItems { get { return _reportdataitems; } set { _reportdataitems = value; } }
        public List<ReportDataItem> ReportHistoricalDataItems { get { return _reporthistoricaldataitems; } set { _reporthistoricaldataitems = value; } }
        public List<ReportBulletinItem> ReportBulletinItems { get { return _reportbulletinitems; } set { _reportbulletinitems = value; } }
        /// <summary>
        /// ECU name, then trouble code, then the freeze-frame items captured for that code.
        /// </summary>
        public Dictionary<String, Dictionary<String, List<FreezeFrameItem>>> ECUTroubleCodeSnapshotData { get { return _ecutroublecodesnapshotdata; } set { _ecutroublecodesnapshotdata = value; } }

        private Boolean _EPSCalCurrent = true;

        // fields
        private Boolean _noVehicleEcuTraffic;
        private String _uniqueId;
        private Boolean _disposed;
        private Int32 _vehicleId;
        private String _mfgnum;
        private String _modelnumber;
        /// <summary>
        /// Tick count of the last packet that passed the heartbeat test in Instance_PacketReceived.
        /// </summary>
        private Int32 _timeLastHeard;
        /// <summary>
        /// Held by reference from the caller; the connection-state handler iterates it under lock
        /// (this).
        /// </summary>
        private IDictionary<String, IECU> _ecus;
        private VehicleState _state;
        /// <summary>
        /// Chosen in the constructor; its ECU state decides disconnection and its UniqueId becomes
        /// the vehicle's id.
        /// </summary>
        private IECU _primaryEcu;
        private String _vin;
        /// <summary>
        /// Used by Instance_PacketReceived to allow 2000 ms after construction before WrongVehicle
        /// can be raised.
        /// </summary>
        private Int32 _creationTime;
        /// <summary>
        /// Signalled on each state transition; as an AutoResetEvent it releases one waiter and then
        /// resets itself.
        /// </summary>
        private AutoResetEvent _stateChangedEvent;
        private Boolean _validated;
        private Boolean _ralleriaVehicle;
        private Boolean _acVehicle;
        private Boolean _lanteviaVehicle;
        private Boolean _yamahaVehicle;
        private Boolean _fentanexVehicle;

        private List<KeyValuePair<Int32, Dictionary<String, String>>> _updates;
        private Dictionary<String, Dictionary<String, String>> _ecudata;
        private Dictionary<String, List<DataItemDescriptor>> _ecudataitems;
        private Dictionary<String, List<DataItemDescriptor>> _ecuhistoricaldataitems;
        private Dictionary<String, List<Dictionary<String, String>>> _ecutroublecodes;
        private Dictionary<String, Dictionary<String, List<FreezeFrameItem>>> _ecutroublecodesnapshotdata;
        private Dictionary<String, String> _reportdata;
        private List<ReportTroubleCode> _reporttroublecodes;
        private List<ReportDataItem> _reportdataitems;
        private List<ReportDataItem> _reporthistoricaldataitems;
        private List<ReportBulletinItem> _reportbulletinitems;

        /// <summary>
        /// Throws when a non-null ECU collection yields no primary ECU; if ecuCollection is null,
        /// no events are subscribed and _primaryEcu stays null.
        /// </summary>
        public Vehicle(Int32 vehicleId, IDictionary<String, IECU> ecuCollection, String mfgnum = "", String modelnumber = null)
        {
            this.State = VehicleState.Unknown;
            this.FromArchive = false;
            _ecus = ecuCollection;
            _vehicleId = vehicleId;
            _noVehicleEcuTraffic = true;
            _creationTime = Environment.TickCount;
            _stateChangedEvent = new AutoResetEvent(false);
            _mfgnum = mfgnum;
            _modelnumber = modelnumber;
            _updates = null;
            _ecudata = null;
            _ecudataitems = null;
            _ecuhistoricaldataitems = null;
            _ecutroublecodes = null;
            _ecutroublecodesnapshotdata = null;
            _reportbulletinitems = null;
            _reportdata = null;

            // The keys seeded here let GetDealerVehicleReportInfo index Odometer, Notes and
            // DealerInfo directly without checking for them.
            _reportdata = new Dictionary<string, string>();
            _reportdata.Add("Odometer","");
            _reportdata.Add("TimeStamp","");
            _reportdata.Add("Notes","");

            // Gives four lines: name; address1 address2; city state; country zip; and phone email,
            // each pair joined by a space.
            String dealerInfo = SystemInfo.StoredSysInfo()["DealerName"] + "\n" +
                                SystemInfo.StoredSysInfo()["DealerAddress1"] + " " +
                                SystemInfo.StoredSysInfo()["DealerAddress2"] + "\n" +
                                SystemInfo.StoredSysInfo()["DealerCity"] + " " +
                                SystemInfo.StoredSysInfo()["DealerState"] + "\n" +
                                SystemInfo.StoredSysInfo()["DealerCountry"] + " " +
                                SystemInfo.StoredSysInfo()["DealerZip"] + "\n" +
                                SystemInfo.StoredSysInfo()["DealerPhone"] + " " +
                                SystemInfo.StoredSysInfo()["DealerEmail"];
            _reportdata.Add("DealerInfo", dealerInfo);

            _reportdata.Add("CustomerInfo", "");
            _reportdata.Add("FactoryWarrantyExpirationDate", "");
            _reportdata.Add("ExtendedServiceContractEndDate", "");

            var primaryEcuId = App.TheDataLayer.GetPrimaryEcuId(vehicleId);
            Logging.Log.Debug("New Vehicle object, id=" + vehicleId + ", mfgnum=" + _mfgnum);

            // find the ECU used to identify the 
            // this vehicle, keep track of it.
            if (_ecus != null)
            {
                foreach (var ecu in _ecus.Values)
                {
                    // A power-steering ECU becomes primary whenever primaryEcuId is 3, 4, 9 or 10,
                    // whatever its own identifier; other ECUs need an exact identifier match. If
                    // several match, the last one enumerated wins. Example: primaryEcuId 4 and a
                    // power-steering ECU with identifier 29 makes that ECU primary.
                    if (ecu.Application == ECUApplicationEnum.ecuPowerSteering)
                    {
                        if (primaryEcuId == 3 || primaryEcuId == 4 || primaryEcuId == 9 || primaryEcuId == 10 ) 
                        {
                            _primaryEcu = ecu;
                        }
                    }
                    else if (primaryEcuId == ecu.ECUDBIdentifier)
                    {
                        _primaryEcu = ecu;
                    }
                    // Every ECU is subscribed before the primary check, which is why the failure
                    // path below has to unsubscribe them again.
                    ecu.ECUConnectionStateChanged += new ECUConnectionStateChangedDelegate(ecu_ECUConnectionStateChanged);
                    Logging.Log.Debug("Using ecu " + ecu.ECUDBIdentifier);
                }
                if (_primaryEcu == null)
                {
                    foreach (var ecu in _ecus.Values)
                    {
                        // A new delegate with the same target and method compares equal, so this
                        // removes the handler added above.
                        ecu.ECUConnectionStateChanged -= new ECUConnectionStateChangedDelegate(ecu_ECUConnectionStateChanged);
                    }
                    throw new Exception("A primary ECU has not been defined for this vehicle.");
                }

                // An ID 41 primary ECU is what sets IsFentanex.
                if (_primaryEcu.ECUDBIdentifier == 41)
                {
                    _fentanexVehicle = true;
                }

                // The packet subscription is made only when an ECU collection was given, and only
                // after a primary ECU has been found.
                Tool.Instance.PacketReceived += new Tool.PacketReceivedDelegate(Instance_PacketReceived);
            }
        }

        /// <summary>
        /// Keeps items whose required level is at or below the tool's level; e.g. a level 2 item is
        /// shown at tool level 3 and hidden at level 1. A null ReportDataItems makes the foreach
        /// throw.
        /// </summary>
        public List<ReportDataItem> GetReportDataItems()
        {
            List<ReportDataItem> tmpreportdataitems = new List<ReportDataItem>();

            // go through all of the report data items and make sure the user's
            // accesslevel is at or above the one needed to see this item
            foreach (ReportDataItem item in this.ReportDataItems)
            {
                if (item.AccessLevel <= App.TheTool.AccessLevel)
                {
                    tmpreportdataitems.Add(item);
                }
            }
            return tmpreportdataitems;
        }

        /// <summary>
        /// Same access-level filter as GetReportDataItems, applied to the historical items.
        /// </summary>
        public List<ReportDataItem> GetReportHistoricalDataItems()
        {
            List<ReportDataItem> tmpreportdataitems = new List<ReportDataItem>();

            // go through all of the report data items and make sure the user's
            // accesslevel is at or above the one needed to see this item
            foreach (ReportDataItem item in this.ReportHistoricalDataItems)
            {
                if (item.AccessLevel <= App.TheTool.AccessLevel)
                {
                    tmpreportdataitems.Add(item);
                }
            }
            return tmpreportdataitems;
        }

        /// <summary>
        /// Returns a new list holding the same item objects, so callers can change the list without
        /// changing the vehicle's own list.
        /// </summary>
        public List<ReportBulletinItem> GetReportBulletinItems()
        {
            List<ReportBulletinItem> tmpreportbulletinitems = new List<ReportBulletinItem>();

            // go through all of the bulletin report items
            foreach (ReportBulletinItem item in this.ReportBulletinItems)
            {
                tmpreportbulletinitems.Add(item);
            }

            return tmpreportbulletinitems;
        }

        /// <summary>
        /// When true, the report keeps its stored customer, warranty and service-contract values
        /// instead of taking them from the identify page.
        /// </summary>
        public Boolean FromArchive { get; set; }

        /// <summary>
        /// Fills missing or empty report fields, formats each ECU data set into indented text,
        /// picks engine hours and decides the update status for each ECU category. All five ECU
        /// collections and ECUData["VEHICLE"] must be set, and ReportData is changed in place.
        /// </summary>
        public DealerVehicleReportInfo GetDealerVehicleReportInfo()
        {
            // The timestamp is written only when it is missing or empty, so repeated calls keep
            // the time of the first report.
            if (!this.ReportData.ContainsKey("TimeStamp"))
            {
                this.ReportData["TimeStamp"]= DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString();
            }
            else if (this.ReportData["TimeStamp"].Equals("")){
                this.ReportData["TimeStamp"] = DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString();
            }

            if (!this.ReportData.ContainsKey("CustomerInfo"))
            {
                this.ReportData["CustomerInfo"]= "";
            }

            // Customer info is taken from the identify page only when the stored value is empty, a
            // customer exists and the vehicle is not from an archive; the two date fields below
            // follow the same rule.
            if (this.ReportData["CustomerInfo"].Equals(string.Empty))
            {
                if (App.TheMainWindow.pageIdentify.Customer != null && !this.FromArchive)
                {
                    this.ReportData["CustomerInfo"] = App.TheMainWindow.pageIdentify.Customer.CustomerInfo;
                }
            }

            if (!this.ReportData.ContainsKey("FactoryWarrantyExpirationDate"))
            {
                this.ReportData["FactoryWarrantyExpirationDate"] = "";
            }

            if (this.ReportData["FactoryWarrantyExpirationDate"].Equals(string.Empty))
            {
                if (App.TheMainWindow.pageIdentify.FactoryWarrantyExpirationDate != null && !this.FromArchive)
                {
                    this.ReportData["FactoryWarrantyExpirationDate"] = App.TheMainWindow.pageIdentify.FactoryWarrantyExpirationDate;
                }
            }

            if (!this.ReportData.ContainsKey("ExtendedServiceContractEndDate"))
            {
                this.ReportData["ExtendedServiceContractEndDate"] = "";
            }

            if (this.ReportData["ExtendedServiceContractEndDate"].Equals(string.Empty))
            {
                if (App.TheMainWindow.pageIdentify.ExtendedServiceContractEndDate != null && !this.FromArchive)
                {
                    this.ReportData["ExtendedServiceContractEndDate"] = App.TheMainWindow.pageIdentify.ExtendedServiceContractEndDate;
                }
            }

            // engineHours is filled by the gauge loop further down.
            String vehicleInfo = "";
            String engineHours = "";
            foreach (var evdata in this.ECUData)
            {
                if (!evdata.Key.Equals("VEHICLE"))
                {
                    vehicleInfo += "\n";
                    vehicleInfo += evdata.Key + ":\n";
                    Int32 ecuid = Convert.ToInt32(evdata.Value["ECUDBIdentifier"]);
                    // Only keys that match column 4 of one of the ECU's id item rows are printed,
                    // with tag and value translated by GetDescriptionByTagName, falling back to
                    // the raw text. A tag that matches several rows is printed once for each
                    // match.
                    List<object[]> ecuiditems = App.TheDataLayer.GetAllECUIDItems(ecuid, 1);
                    foreach (var kvp in evdata.Value)
                    {
                        String nameKey = kvp.Key;
                        String valueKey = kvp.Value;
                        foreach (var x in ecuiditems)
                        {
                            if (x[4].ToString().Equals(kvp.Key))
                            {
                                vehicleInfo += "\t" + App.TheDataLayer.GetDescriptionByTagName(nameKey, nameKey) + ": " + App.TheDataLayer.GetDescriptionByTagName(valueKey, valueKey) + "\n";
                            }
                        }
                    }
                }
            }

            // Besides formatting the gauges, this loop picks the engine hours value.
            String virtualGaugeInfo = "";
            foreach (var vgdata in this.ECUDataItems)
            {
                virtualGaugeInfo += "\n";
                virtualGaugeInfo += vgdata.Key + ":\n";
                foreach (var x in vgdata.Value)
                {
                    virtualGaugeInfo += "\t" + x.Name + ": " + x.Value + " " + x.DefaultUnit + "\n";
                    // The lowercase "hour" test is a cheap pre-filter; only the exact tags below
                    // qualify, and if several are present the last one enumerated wins.
                    if (x.NameTag.ToLower().Contains("hour"))
                    {
                        if (x.NameTag.Equals("ENG_HOUR") ||
                            x.NameTag.Equals("CAN_ENG_HOUR") ||
                            x.NameTag.Equals("CAN_ENG_T_HOUR") ||
                            x.NameTag.Equals("SnowEngHour") ||
                            x.NameTag.Equals("SnowLegacyEngineHours1") ||
                            x.NameTag.Equals("SnowLegacyEngineHours2"))
                        {
                            Logging.Log.Debug("Using " + x.NameTag + " for Engine Hours");
                            engineHours = x.Value;
                        }
                    }
                }
            }

            // Each historical item becomes a tab-indented "Name: Value Unit" line under its ECU
            // name.
            String virtualHistoricalGaugeInfo = "";
            foreach (var vgdata in this.ECUHistoricalDataItems)
            {
                virtualHistoricalGaugeInfo += "\n";
                virtualHistoricalGaugeInfo += vgdata.Key + ":\n";
                foreach (var x in vgdata.Value)
                {
                    virtualHistoricalGaugeInfo += "\t" + x.Name + ": " + x.Value + " " + x.DefaultUnit + "\n";
                }
            }

            // Each code becomes a tab-indented "CodeNumber: StatusString Description" line under
            // its ECU name.
            String troubleCodes = "";
            foreach (var tcdata in this.ECUTroubleCodes)
            {
                troubleCodes += "\n";
                troubleCodes += tcdata.Key + ":\n";
                foreach (var code in tcdata.Value)
                {
                    troubleCodes += "\t" + code["CodeNumber"] + ": " + code["StatusString"] + " " + code["Description"] + "\n";
                }
            }

            // Layout is the ECU name, each code on a single tab, its freeze-frame items on two
            // tabs, and a blank line after each code.
            String troubleCodeSnapshotData = "";
            foreach (var tcdata in this.ECUTroubleCodeSnapshotData)
            {
                troubleCodeSnapshotData += "\n";
                troubleCodeSnapshotData += tcdata.Key + ":\n";
                foreach (var codedata in tcdata.Value)
                {
                    troubleCodeSnapshotData += "\t" + codedata.Key + "\n";
                    foreach (var fffi in codedata.Value)
                    {
                        troubleCodeSnapshotData += "\t\t" + fffi.Name + ": " + fffi.Value + " " + fffi.DefaultUnit + "\n";
                    }
                    troubleCodeSnapshotData += "\n";
                }
            }

            // Each category starts as up to date, is blanked below if its ECU is absent, and
            // becomes Yes if Updates lists it. Blanking runs first, so a listed update still shows
            // Yes even when that ECU was not found.
            String calibrationUpdates     = Resources.UpToDate;
            String powersteeringUpdates   = Resources.UpToDate;
            String instrumentclusterUpdates = Resources.UpToDate;
            Boolean ecmfound = false;
            Boolean epsfound = false;
            Boolean iicfound = false;

            // Figure out which ECUs are installed
            foreach (var evdata in this.ECUData)
            {
                if (!evdata.Key.Equals("VEHICLE"))
                {
                    if (evdata.Key.Equals("ENGINE CONTROL MODULE"))
                    {
                        Int32 ecuid = Convert.ToInt32(evdata.Value["ECUDBIdentifier"]);
                        // Clear customer gauges if we've found an IDM,EMBM,TMBM or iTC ECU. These ECUs do not have customer gauges
                        if (ecuid > 10 && ecuid < 23)
                        {
                            // Example: ecuid 15 is in 11..22, so all text gathered so far in
                            // vehicleInfo is dropped, including other ECUs' sections, and
                            // calibration updates stay blank unless Updates names one.
                            vehicleInfo = "";
                            ecmfound = false;
                        }
                        else
                        {
                            ecmfound = true;
                        }
                    }
                    if (evdata.Key.Equals("ELECTRONIC POWER STEERING"))
                    {
                        epsfound = true;
                    }
                    if (evdata.Key.Equals("INSTRUMENT CLUSTER"))
                    {
                        iicfound = true;
                    }
                }
            }

            // if we did not find an ECM then we don't want "Updates" d/l for it
            if (!ecmfound)
            {
                calibrationUpdates = "";
            }
            // if we did not find an EPS then we don't want "Updates" d/l for it
            if (!epsfound)
            {
                powersteeringUpdates = "";
            }
            // if we did not find an iIC then we don't want "Updates" d/l for it
            if (!iicfound)
            {
                instrumentclusterUpdates = "";
            }

            // Element 5 of the ECU row selects the category: 1 calibration, 2 power steering, 3
            // instrument cluster; other values change nothing.
            if (this.Updates != null)
            {
                foreach (var i in this.Updates)
                {
                    Int32 ecuid = i.Key;
                    object[] ecu = App.TheDataLayer.GetECUFromId(ecuid);
                    if (Convert.ToInt32(ecu[5]) == 1)
                    {
                        calibrationUpdates = Resources.Yes;
                    }
                    if (Convert.ToInt32(ecu[5]) == 2)
                    {
                        powersteeringUpdates = Resources.Yes;
                    }
                    if (Convert.ToInt32(ecu[5]) == 3)
                    {
                        instrumentclusterUpdates = Resources.Yes;
                    }
                }
            }
            // Falls back to "DEALER" when ReportData has no ReportType entry.
            var reptype = "DEALER";
            if (ReportData.ContainsKey("ReportType"))
            {
                reptype = ReportData["ReportType"];
            }
            if (engineHours == null)
            { engineHours = ""; }
            // Empty values print as "--", so the combined field reads e.g. "1200/--" when only the
            // odometer is known.
            var engHours = engineHours.Length < 1 ? "--" : engineHours;
            var odometer = ReportData["Odometer"] as String;
            odometer = odometer.Length < 1 ? "--" : odometer;
            // Throws KeyNotFoundException if ECUData has no "VEHICLE" entry or that entry lacks
            // ProductLine, ModelYear, VIN or Model.
            DealerVehicleReportInfo s = new DealerVehicleReportInfo(ReportData["TimeStamp"], ECUData["VEHICLE"]["ProductLine"], ECUData["VEHICLE"]["ModelYear"], ECUData["VEHICLE"]["VIN"], ECUData["VEHICLE"]["Model"],
                odometer + "/" + engHours, ReportData["DealerInfo"], ReportData["Notes"],
                vehicleInfo, null, virtualHistoricalGaugeInfo, null, troubleCodeSnapshotData,
                calibrationUpdates, instrumentclusterUpdates, powersteeringUpdates, reptype, engineHours, ReportData["FactoryWarrantyExpirationDate"], ReportData["ExtendedServiceContractEndDate"], ReportData["CustomerInfo"]);
            return s;
        }

        // Private methods
        private Boolean RalleriaVehicle()
        {
            // Returns the first brand flag and, as side effects, sets _vin and the other brand
            // flags from every engine ECU, so a later engine ECU overwrites an earlier one. An ECU
            // with identifier 41 does not replace _vin, and with no VIN the flags keep their old
            // values.
            Boolean isRalleria = false;

            foreach (var ecu in _ecus.Values)
            {
                if (ecu.Application == ECUApplicationEnum.ecuEngine)
                {
                    // A Fentanex PTO/Accessory ECU doesn't have a
                    // valid VIN
                    if (ecu.ECUDBIdentifier != 41)
                    {
                        _vin = ecu.EcuId.GetECUIDValueByDescription("VIN", 1);
                    }
                    if (!String.IsNullOrEmpty(_vin))
                    {
                        isRalleria = _vin.CheckForRalleriaSnowVIN();
                        _acVehicle = _vin.CheckForObleViaSnowVIN();
                        _lanteviaVehicle = _vin.CheckForJLGVIN();
                        _yamahaVehicle = _vin.CheckForYamahaSnowVIN();
                    }
                    
                }
            }
            Logging.Log.Debug("Vehicle.RalleriaVehicle " + isRalleria.ToString());
            return isRalleria;
        }

        /// <summary>
        /// Returns true at once on a power-steering ECU with identifier 29 or 42, even if an
        /// earlier ECU had already failed. It also returns true when there is no power-steering ECU
        /// or its part number is empty. Otherwise any ECU whose groups share nothing with the
        /// vehicle's groups makes the result false.
        /// </summary>
        private Boolean VehicleIdValidated()
        {
            Boolean validated = true;
            Logging.Log.Debug("Vehicle.VehicleIdValidated");
            foreach (var ecu in _ecus.Values)
            {
                if (ecu.Application == ECUApplicationEnum.ecuPowerSteering)
                {
                    Int32 ecuid = ecu.ECUDBIdentifier;
                    // If connected to a manual ID EPS (or iEPS) continue. There
                    // are no calibrations to validate in manual ID EPS systems.
                    if (ecuid == 29)
                    {
                        return true;
                    }
                    if (ecuid == 42)
                    {
                        return true;
                    }
                    Logging.Log.Debug("Vehicle.VehicleIdValidated checking power steering ECU " + ecuid);
                    String partnumber = ecu.EcuId.GetECUIDValueByDescription("MakeFromPartNumber", 1);
                    Logging.Log.Debug("Vehicle.VehicleIdValidated partnumber=" + partnumber);
                    if (!String.IsNullOrEmpty(partnumber))
                    {
                        // Intersect the groups this vehicle should be in with the groups the ECU is in (if
                        // any groups exist), if there are no common groups then this is the wrong
                        // vehicle.
                        var vsgs = App.TheDataLayer.VehicleShouldBeInGroups(_vehicleId);
                        var vig = App.TheDataLayer.VehicleIsInGroups(ecuid,"MakeFromPartNumber",partnumber);
                        // Example: the vehicle should be in groups {5, 7} and the part number is
                        // in {7}, giving one common group and keeping it valid; {9} gives none and
                        // marks it invalid.
                        var commonGroups = vsgs.Intersect(vig).ToList();
                        Logging.Log.Debug("Vehicle.VehicleIdValidated commonGroups.Count=" + commonGroups.Count);
                        if (commonGroups != null)
                        {
                            if (commonGroups.Count < 1)
                            {
                                validated = false;
                            }
                        }
                    }
                }
            }
            return validated;
        }

        private Boolean EPSCalCurrent()
        {
            // Starts true and returns true at once for a power-steering ECU with identifier 29.
            // Otherwise the last power-steering ECU with a non-empty checksum decides the result;
            // unlike VehicleIdValidated, identifier 42 is checked here.
            Boolean checkcurrent = true;
            Logging.Log.Debug("Vehicle.IsEPSCalCurrent");
            foreach (var ecu in _ecus.Values)
            {
                if (ecu.Application == ECUApplicationEnum.ecuPowerSteering)
                {
                    Int32 ecuid = ecu.ECUDBIdentifier;
                    // If connected to a manual ID EPS (or iEPS) continue. There
                    // are no calibrations to validate in manual ID EPS systems.
                    if (ecuid == 29)
                    {
                        return true;
                    }
                    Logging.Log.Debug("Vehicle.IsEPSCalCurrent checking power steering ECU " + ecuid);
                    String calchecksum = ecu.EcuId.GetECUIDValueByDescription("CalibrationChecksum", 1);
                    Logging.Log.Debug("Vehicle.IsEPSCalCurrent calchecksum=" + calchecksum);
                    if (!String.IsNullOrEmpty(calchecksum))
                    {
                        checkcurrent = App.TheDataLayer.IsACurrentEPSCalibration(calchecksum);
                        Logging.Log.Debug("Vehicle.IsEPSCalCurrent returning " + checkcurrent.ToString());
                    }
                }
            }

            return checkcurrent;
        }

        // IDisposable
        public void Dispose()
        {
            // Runs the shared cleanup and keeps the garbage collector from finalizing this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Event handlers
        private void ecu_ECUConnectionStateChanged(IECU ecu, String reasontag, Exception e)
        {
            // Any event clears _noVehicleEcuTraffic, which lets packets start a connection. The
            // vehicle counts as lost when no ECU other than identifier 41 is connected, or when
            // the primary ECU is not connected.
            bool allLost = true;
            _noVehicleEcuTraffic = false;
            lock (this)
            { 
                // This handler is fired off of a bunch of random threads potentially, so we need to synchronize before
                // iterating over the Dictionary
                foreach (var candidateEcu in _ecus.Values)
                {
                    if (candidateEcu.ECUDBIdentifier != 41)
                    {
                        if (candidateEcu.ECUState == ECUStateEnum.ecustateConnected)
                        {
                            allLost = false;
                            break;
                        }
                    }
                }


                // This overrides the loop: with the primary not connected and another ECU
                // connected, allLost still ends up true and the vehicle goes Disconnected.
                if (_primaryEcu.ECUState == ECUStateEnum.ecustateNotConnected)
                {
                    allLost = true;
                }
            }
            if (allLost)
            {
                // Setting the flag again means later packets cannot start a new connection until
                // another ECU state event clears it.
                _noVehicleEcuTraffic = true;
                if (this.State != VehicleState.Disconnected) 
                {
                    OnVehicleStateChanged(VehicleState.Disconnected);
                }
            }
        }

        /// <summary>
        /// A packet counts as vehicle traffic when byte 1 is 13 or byte 3 is 129.
        /// </summary>
        private void Instance_PacketReceived(Object sender, PacketReceivedEventArgs e)
        {
            var packet = e.Data.Packet;
            Boolean candidate = false;
            if ((packet[1] == 13) || (packet[3] == 129))
            {
                // ANY XTLK traffic from the vehicle is used as
                // a "vehicle is present" indicator, similar to a heartbeat
                _timeLastHeard = Environment.TickCount;
                candidate = true;
            }
            if (candidate)
            {
                // Connecting is set on this thread before the worker is queued, so packets that
                // arrive while the worker runs fail this test and queue no second worker.
                if (this.State != VehicleState.Connected && this.State != VehicleState.Connecting && !_noVehicleEcuTraffic)
                {
                    OnVehicleStateChanged(VehicleState.Connecting);
                    ThreadPool.QueueUserWorkItem(
                        (object s) =>
                        {
                            if (!App.Instance.SuspendCommChecks)
                            {
                                // With SuspendCommChecks set, none of these values are refreshed;
                                // a connection with no earlier unique id then ends in
                                // WrongVehicle.
                                _uniqueId = _primaryEcu.UniqueId;
                                // RalleriaVehicle also sets _vin, _acVehicle and _lanteviaVehicle
                                // as side effects, so VIN and the brand flags change here too.
                                _ralleriaVehicle = RalleriaVehicle();
                                _validated = VehicleIdValidated();
                                _EPSCalCurrent = EPSCalCurrent();
                            }
                            else
                            {
                                Logging.Log.Debug("Vehicle.Instance_PacketReceived, set to Connecting, but not getting UniqueId or validating as reflash is in progress.");
                            }
                            App.Log.Debug("Unique id for vehicle [" + _vehicleId.ToString() + "] set to [" + _uniqueId + "]");
                            App.Log.Debug("Vehicle.Validated = " + _validated.ToString());
                            // After the pause the state is checked again, because an ECU event may
                            // have moved the vehicle to Disconnected during the checks; only a
                            // vehicle still Connecting is promoted.
                            Thread.Sleep(500);
                            if (this.State == VehicleState.Connecting)
                            {
                                if (_uniqueId != null)
                                {
                                    OnVehicleStateChanged(VehicleState.Connected);
                                }
                                else
                                {
                                    Logging.Log.Debug("Vehicle.Instance_PacketReceived _uniqueId is null");
                                    OnVehicleStateChanged(VehicleState.WrongVehicle);
                                }
                            }
                        }
                    );
                }
                else if (_noVehicleEcuTraffic)
                {
                    // Traffic seen before any ECU state event, and more than 2000 ms after
                    // construction, is treated as a wrong vehicle; e.g. a packet 2500 ms after
                    // creation triggers it, and one at 1500 ms does not.
                    if (Math.Abs(Environment.TickCount - _creationTime) > 2000)
                    {
                        // If we've been idle for some time (and have not disconnected) assume we are using the
                        // wrong vehicle and alert the user appropriately.
                        OnVehicleStateChanged(VehicleState.WrongVehicle);
                    }
                }
            }
        }

        // Private methods
        private void OnVehicleStateChanged(VehicleState newState)
        {
            // The lock makes the compare and set one step across threads, and handlers are called
            // while it is held. A repeated state raises nothing, and Reason is passed as an empty
            // string.
            lock (this)
            {
                if (newState != this.State)
                {
                    String reason = "";
                    VehicleState oldState = this.State;
                    this.State = newState;
                    if (VehicleStateChanged != null)
                    {
                        VehicleStateChanged(this, new VehicleStateChangedEventArgs(oldState, newState, reason));
                    }
                    _stateChangedEvent.Set();
                }
            }
        }

        private void Dispose(Boolean disposing)
        {
            // The _disposed flag makes a second call do nothing.
            if (!_disposed)
            {
                if (_ecus != null)
                foreach (var ecu in _ecus.Values)
                {
                    // Removes the handler the constructor added to each ECU; an equal new delegate
                    // instance matches the original.
                    ecu.ECUConnectionStateChanged -= new ECUConnectionStateChangedDelegate(ecu_ECUConnectionStateChanged);
                }
                Tool.Instance.PacketReceived -= new Tool.PacketReceivedDelegate(Instance_PacketReceived);
                _disposed = true;
            }
        }

        // Classes
        public class VehicleStateChangedEventArgs : EventArgs
        {
            /// <summary>
            /// Describes one transition; the values are set only by the constructor.
            /// </summary>
            public VehicleState OldState { get; private set; }
            public VehicleState NewState { get; private set; }
            public String Reason { get; private set; }
            public VehicleStateChangedEventArgs(VehicleState oldState, VehicleState newState, String reason)
            {
                this.OldState = oldState;
                this.NewState = newState;
                this.Reason = reason;
            }
        }
    }
}
