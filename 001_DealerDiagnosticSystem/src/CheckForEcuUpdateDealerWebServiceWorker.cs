/*
 * Gathers identification data from every connected ECU plus vehicle details, posts it as one
 * serialized dictionary to the ECU update check service, and hands the returned update
 * recommendations to the caller. The constructor stores the callbacks and immediately starts a
 * BackgroundWorker, so all of the work runs in the DoWork override on a pool thread. The DoWork
 * override runs in four stages: build the per-ECU and VEHICLE dictionaries, patch modules found in
 * bootloader with an "oldcal" value from the previously stored vehicle information, clear
 * DataUpdateSuspended on every ECU, then call the web service and parse its flat string array into
 * records. Results are written both to the list passed to the result callback and to
 * App.TheTool.ConnectedVehicle.Updates, which DoWork resets first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using DealerDiagnosticSystem.Models.ECU;
using PRIVIVAN;
using Newtonsoft.Json;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// A worker used to call the "Check For ECU Update" web service.
    /// </summary>
    internal class CheckForECUUpdateDealerWebServiceWorker : DealerWebServiceWorkerBase
    {
        #region Constructors

        /// <summary>
        /// Instantiate a new instance of the CheckForECUUpdateDealerWebServiceWorker class and submit it for asynchronous 
        /// execution.
        /// </summary>
        /// <param name="vehicleid">vehicle id of the vehicle being worked on</param>
        /// <param name="oncheckupdateerror">
        /// The method to call if an error occurs whileexecuting the worker.
        /// </param>
        /// <param name="oncheckupdateresult">
        /// The method to call if a result is obtains while executing the worker.
        /// callers can then retrieve the result from the Result property.
        /// </param>
        public CheckForECUUpdateDealerWebServiceWorker(int vehicleid, OnErrorDel oncheckupdateerror, OnResultDel oncheckupdateresult)
            : base()
        {
            // The list is created here, not in DoWork, so the result callback always gets a
            // non-null list, even when the service reports no updates.
            _response = new List<KeyValuePair<int, Dictionary<string, string>>>();
            _selectedVehicleId = vehicleid;
            _onCheckUpdateError = oncheckupdateerror;
            _onCheckUpdateResult = oncheckupdateresult;

            // These add the caller's handlers to the base class delegate and the result delegate.
            // The separate copies stored above are used at the end of DoWork to remove these same
            // handlers again.
            _onError += new OnErrorDel(_onCheckUpdateError);
            _onECUUpdateResult += new OnResultDel(_onCheckUpdateResult);

            // Starts as an empty string so readers never see null, even if no ECU reports a VIN.
            DiscoveredVIN = "";

            // Set up the BackgroundWorker object 
            _backgroundWorker = new System.ComponentModel.BackgroundWorker();
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(_backgroundWorker_DoWork);
            _backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(_backgroundWorker_RunWorkerCompleted);

            // RunWorkerAsync must stay last: DoWork can start at once on another thread and reads
            // every field assigned above.
            _backgroundWorker.RunWorkerAsync();
        }

        #endregion Constructors
        #region Delegates

        /// <summary>
        /// Each pair's key is the recommendation id parsed from the response; the value holds six
        /// string fields: recommendation, reflashfilesid, versionname, message, reflashfilename and
        /// reflashfilechecksum.
        /// </summary>
        public delegate void OnResultDel(List<KeyValuePair<int, Dictionary<string, string>>> responses);

        #endregion
        #region Public Properties

        /// <summary>
        /// Written from the background thread. If more than one ECU reports a "VIN" key, the last
        /// ECU enumerated wins.
        /// </summary>
        public string DiscoveredVIN { get; private set; }

        #endregion Public Properties

        #region Implementation

        /// <summary>Method that is invoked by the BackgroundWorker object in response to the DoWork event.   In this method
        /// we call the "AsyncCheckForECUUpdate" web service.  Note that this method is executed by a background thread.  Exceptions
        /// that arise here should be caught and passed to the _onCheckUpdateError delegate. </summary>
        /// <param name="sender">event arg</param>
        /// <param name="e">event arg</param>
        protected override void _backgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Pool threads are reused. When the thread already has a name, appending "X" is
            // attempted, and the InvalidOperationException thrown by runtimes that allow only one
            // assignment is swallowed.
            if (System.Threading.Thread.CurrentThread.Name == null) // can set name only once per thread
            {
                System.Threading.Thread.CurrentThread.Name = "CheckForECUUpdateDealerWebServiceWorker";
            }
            else
            {
                try { System.Threading.Thread.CurrentThread.Name = System.Threading.Thread.CurrentThread.Name + "X"; }
                catch (InvalidOperationException) { }
            }

            Logging.Log.Debug("CheckForECUUpdateDealerWebServiceWorker doWork");

            try
            {
                bool fentanexinbootloader = false;

                // Keyed by each ECU's ToString() plus one "VEHICLE" entry. Two ECUs with the same
                // string form make Add throw, and the outer catch then ends the work before any
                // web call.
                Dictionary<string, Dictionary<string, string>> vehicledatadictionary = new Dictionary<string, Dictionary<string, string>>();

                // start a new dictionary for the VEHICLE information
                Dictionary<string, string> veh = new Dictionary<string, string>();
                veh.Add("VehicleId", _selectedVehicleId.ToString());
                // The release level is read and converted to int again for each of the three data
                // layer lookups.
                veh.Add("ProductLine", App.TheDataLayer.GetProductLineFromVehicleId(_selectedVehicleId, Convert.ToInt32(SystemInfo.VehicleReleaseLevel())));
                veh.Add("ModelYear", App.TheDataLayer.GetModelYearFromVehicleId(_selectedVehicleId, Convert.ToInt32(SystemInfo.VehicleReleaseLevel())));
                veh.Add("Model", App.TheDataLayer.GetModelFromVehicleId(_selectedVehicleId, Convert.ToInt32(SystemInfo.VehicleReleaseLevel())));
                veh.Add("Language", App.TheDataLayer.GetLanguageTableName().ToLower());
                veh.Add("RegGuid", SystemInfo.SoftwareRegistrationGUID());
                veh.Add("SoftwareVersion", SystemInfo.SoftwareVersionInstalled());

                // A null MfgNum is sent as "", so the MfgNum key is always present in the payload.
                if (App.TheTool.ConnectedVehicle.MfgNum != null)
                {
                    Logging.Log.Debug("App.TheTool.ConnectedVehicle.MfgNum=" + App.TheTool.ConnectedVehicle.MfgNum);
                    veh.Add("MfgNum", App.TheTool.ConnectedVehicle.MfgNum);
                }
                else
                {
                    Logging.Log.Debug("App.TheTool.ConnectedVehicle.MfgNum is null");
                    veh.Add("MfgNum", "");
                }

                // Cleared before the request so updates from an earlier check never mix with this
                // one; the parsing loop below fills it.
                App.TheTool.ConnectedVehicle.Updates = new List<KeyValuePair<int, Dictionary<string, string>>>();

                // Turned off when any bootloader branch fires, so a snapshot taken in that state
                // is not committed near the end of the data gathering.
                bool storevehicleinfo = true;

                // Groups get numbered keys in list order. For example, groups [5, 9] produce
                // VehicleGroup0="5" and VehicleGroup1="9".
                List<int> groups = App.TheDataLayer.VehicleShouldBeInGroups(_selectedVehicleId);
                int i = 0;
                foreach (int groupid in groups)
                {
                    veh.Add("VehicleGroup" + i++, groupid.ToString());
                }

                // The ECU collection is locked here and again when DataUpdateSuspended is cleared,
                // so enumeration never overlaps other users of the same lock.
                lock (App.TheTool.ECUs)
                {
                    // gather the ecu information
                    foreach (IECU theEcu in App.TheTool.ECUs)
                    {
                        if (theEcu != null)
                        {
                            // start a new dictionary for each module
                            Dictionary<string, string> ecu = new Dictionary<string, string>();
                            ecu.Add("PROTOCOL", theEcu.Protocol.ToString());
                            ecu.Add("ECUDBIdentifier", theEcu.ECUDBIdentifier.ToString());

							Dictionary<string, string> ecuids = null;
							try { ecuids = theEcu.DisplayECUIDs(3, true); } // skip CURRENT VEHICLE SPEED, TIME OF MOST RECENT BATTERY CONNECTION, TIME OF LAST VEHICLE OPERATION
							catch(Exception ex)
							{
							 Logging.Log.DebugException("Error collecting ecuiditems for CheckForECUUpdateDealerWebServiceWorker, continuing.", ex);
							    _ex = ex;
                            }

                            // An ECU whose ID read threw is left out of the payload entirely, with
                            // no PROTOCOL or ECUDBIdentifier entry, but _ex still keeps that
                            // exception.
                            if (ecuids == null)
                            {
                                continue;
                            }
                            foreach (KeyValuePair<string, string> kvp in ecuids)
                            {
                                // Values are sanitized before storage. An ID key equal to PROTOCOL
                                // or ECUDBIdentifier would make Add throw.
                                ecu.Add(kvp.Key, SanitizeStringValue(kvp.Value));
                                if (kvp.Key.Equals("VIN"))
                                {
                                    DiscoveredVIN = SanitizeStringValue(kvp.Value);
                                    // The case VIN is replaced only when the stored one is not a
                                    // valid VIN and the discovered one is. The change is committed
                                    // and the settings are saved at once.
                                    if (!App.TheLastCase["VIN"].IsAValidVIN() && DiscoveredVIN.IsAValidVIN())
                                    {
                                        App.TheLastCase["VIN"] = DiscoveredVIN;
                                        App.TheLastCase.Commit();
                                        DealerDiagnosticSystem.Properties.Settings.Default.Save();
                                    }
                                }
                            }

                            // add the ecu dictionary to the vehicle dictionary
                            vehicledatadictionary.Add(theEcu.ToString(), ecu);

                        }
                    }
                }

                // VIN
                veh.Add("VIN", App.TheLastCase["VIN"].ToString());

                // add the vehicle dictionary to the vehicle data dictionary
                vehicledatadictionary.Add("VEHICLE", veh);

                //special handling on resolving fentanex in bootloader issues
                //BOOTLOADER ECMs have no CalibrationIdentifier or VIN
                //BOOTLOADER Gauges do not provide their Styling Firmware ID and Styling Calibration ID in their ECU Identification
                //BOOTLOADER EPS' have no ApplicationChecksum or CalibrationChecksum 
                try
                {
                    // The indexer throws KeyNotFoundException when no ECU has this string form;
                    // the catch below logs it and the ECM check is skipped.
                    Dictionary<string, string> ecm = vehicledatadictionary["ENGINE CONTROL MODULE"];
                    if (ecm != null && ecm["ECUDBIdentifier"].Equals("41")) // only check when there's an ECM present.
                    {

                        //FENTANEX-specific hack!  check engine control module for "bootloader" value.
                        foreach (var item in ecm)
                        {
                            // Any value equal to "BOOTLOADER", or an empty VIN or
                            // CalibrationIdentifier, counts as bootloader state.
                            if
                            (
                                item.Value.Equals("BOOTLOADER")
                                ||
                                (item.Key.Equals("VIN") && string.IsNullOrEmpty(item.Value))
                                ||
                                (item.Key.Equals("CalibrationIdentifier") && string.IsNullOrEmpty(item.Value))
                            )
                            {
                                storevehicleinfo = false;
                                try
                                {
                                    // Previously stored data is looked up by the VIN already
                                    // placed in the VEHICLE entry. A missing store entry or key
                                    // throws, and the catch then sets fentanexinbootloader.
                                    VehicleInformationStore previousvehiclestorefentanex = new VehicleInformationStore(vehicledatadictionary["VEHICLE"]["VIN"]);
                                    string previousvehiclestorecalidfentanex = previousvehiclestorefentanex["ENGINE CONTROL MODULE"]["CalibrationIdentifier"];
                                    //send the async reflash ignoring the version of the ecm in the bootloader
                                    ecm["CalibrationIdentifier"] = "BOOTLOADER";
                                    // The dictionary being enumerated is changed here, so the
                                    // break right after is required: advancing the enumerator
                                    // after a modification would throw InvalidOperationException.
                                    ecm["oldcal"] = previousvehiclestorecalidfentanex;
                                    break;
                                }
                                catch (Exception storeex)
                                {
                                    // Any failure in this lookup sets the flag that aborts the
                                    // whole run before the request is built.
                                    Logging.Log.DebugException("Error assigning Fentanex ECM oldcal.", storeex);
                                    fentanexinbootloader = true;
                                    break;
                                }
                            }
                        }

                    }

                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("Error Checking for Fentanex ECM in bootloader", ex);
                }

                try
                {
                    // As with the ECM, a missing "INSTRUMENT CLUSTER" key throws and is logged by
                    // the catch below.
                    Dictionary<string, string> cluster = vehicledatadictionary["INSTRUMENT CLUSTER"];

                    if (cluster != null)
                    {
                        //FENTANEX-specific hack!  check cluster for "bootloader" value.
                        foreach (var item in cluster)
                        {
                            if (item.Value.Equals("BOOTLOADER"))
                            {
                                storevehicleinfo = false;
                                try
                                {
                                    VehicleInformationStore previousvehiclestorefentanex = new VehicleInformationStore(vehicledatadictionary["VEHICLE"]["VIN"]);
  
                                    //sometimes after a reflash one or both cluster fields are missing...in others they are replaced by BOOTLOADER when the dealer leaves diagnostics window
                                    string lastfwid = (cluster["Fentanex_Gauge_Firmware_ID"].Length > 0 && !cluster["Fentanex_Gauge_Firmware_ID"].Equals("BOOTLOADER")) ? cluster["Fentanex_Gauge_Firmware_ID"] : previousvehiclestorefentanex["INSTRUMENT CLUSTER"]["Fentanex_Gauge_Firmware_ID"];
                                    // Each ID uses the live cluster value when it is non-empty and
                                    // not "BOOTLOADER", and the stored value otherwise. For
                                    // example, live firmware "F1" with calibration "BOOTLOADER"
                                    // and stored calibration "C7" gives oldcal "F1_C7".
                                    string lastcalid = (cluster["Fentanex_Gauge_Calibration_ID"].Length > 0 && !cluster["Fentanex_Gauge_Calibration_ID"].Equals("BOOTLOADER")) ? cluster["Fentanex_Gauge_Calibration_ID"] : previousvehiclestorefentanex["INSTRUMENT CLUSTER"]["Fentanex_Gauge_Calibration_ID"];
                                    cluster["oldcal"] = lastfwid + "_" + lastcalid;
                                    break;
                                }
                                catch (Exception storeex)
                                {
                                    Logging.Log.DebugException("Error assigning Fentanex cluster oldcal.", storeex);
                                    fentanexinbootloader = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("Error Checking for Fentanex gauge in bootloader", ex);
                }

                try
                {
                    // The EPS branch runs only when the ECUDBIdentifier is "42". Unlike the ECM
                    // branch, it triggers on a "BOOTLOADER" value alone, not on empty fields.
                    Dictionary<string, string> eps = vehicledatadictionary["ELECTRONIC POWER STEERING"];
                    if (eps != null && eps["ECUDBIdentifier"].Equals("42")) // only check when there's an EPS present.
                    {
                        //FENTANEX-specific hack!  check EPS for "bootloader" value.
                        foreach (var item in eps)
                        {
                            if (item.Value.Equals("BOOTLOADER"))
                            {
                                storevehicleinfo = false;
                                try
                                {
                                    VehicleInformationStore previousvehiclestorefentanex = new VehicleInformationStore(vehicledatadictionary["VEHICLE"]["VIN"]);
                                    string appchecksum = previousvehiclestorefentanex["ELECTRONIC POWER STEERING"]["ApplicationChecksum"];
                                    string calchecksum = previousvehiclestorefentanex["ELECTRONIC POWER STEERING"]["CalibrationChecksum"];
                                    // The two stored checksums are joined with no separator.
                                    eps["oldcal"] = appchecksum + calchecksum;
                                    break;
                                }
                                catch (Exception storeex)
                                {
                                    Logging.Log.DebugException("Error assigning Fentanex EPS oldcal.", storeex);
                                    fentanexinbootloader = true;
                                    break;
                                }
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("Error Checking for Fentanex EPS in bootloader", ex);
                }

                // This is reached when a bootloader ECU was found but its stored values could not
                // be read. The throw goes to the outer catch, which skips the web call and both
                // callbacks.
                if (fentanexinbootloader)
                {
                     throw new Exception("Fentanex VIN Not Found");
                }

                // serialize the entire dictionary to the serializedVehicleDataDictionary object
                string serializedVehicleDataDictionary = vehicledatadictionary.Serialize();

                // The serialized text is kept in a field because the request below is built after
                // the try block ends.
                _vehicledatadictionary = serializedVehicleDataDictionary;

                if (storevehicleinfo)
                {
                    //save vehicle data
                    VehicleInformationStore vstore = new VehicleInformationStore(vehicledatadictionary);
                    vstore.Commit();
                }
            }
            catch (Exception ex)
            {
                // In this failure path the ECU flags are still cleared and the display restarted
                // before returning. The handlers added in the constructor are not removed in this
                // path.
                Logging.Log.DebugException("Error collecting vehicledatadictionary for CheckForECUUpdateDealerWebServiceWorker.", ex);
                _ex = ex;
                //unsuspend data updates
                lock (App.TheTool.ECUs)
                {
                    foreach (IECU theEcu in App.TheTool.ECUs)
                    {
                        theEcu.DataUpdateSuspended = false;
                    }
                }
                App.TheMainWindow.RestartDisplayUpdate();
                return;
            }
            //unsuspend data updates
            lock (App.TheTool.ECUs)
            {
                foreach (IECU theEcu in App.TheTool.ECUs)
                {
                    // This runs on the success path before the network call, so display updates
                    // resume while the request is outstanding.
                    theEcu.DataUpdateSuspended = false;
                }
            }

            App.TheMainWindow.RestartDisplayUpdate();

            try
            {
                try
                {
                    Logging.Log.Debug("CheckForECUUpdateDealerWebServiceWorker doWork calling GetLatestCalibration");

                    // request
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(DealerDiagnosticSystem.Properties.Settings.Default.ECUUpdateCheckUrl);
                    // HttpWebRequest.Timeout is in milliseconds, so this is 100 seconds.
                    request.Timeout = 100000;
                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                    ASCIIEncoding encoding = new ASCIIEncoding();
                    // The serialized dictionary is appended without URL encoding. ASCIIEncoding
                    // turns any non-ASCII character into '?'.
                    string postData = "ECUData=" + _vehicledatadictionary;
                    byte[] data = encoding.GetBytes(postData);
                    // ContentLength must be set before GetRequestStream is called.
                    request.ContentLength = data.Length;
                    Stream newStream = request.GetRequestStream();
                    newStream.Write(data, 0, data.Length);
                    newStream.Close();

                    // response
                    WebResponse response = request.GetResponse();
                    string[] resArr = null;

                    string jsonResult;
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        jsonResult = sr.ReadToEnd();
                    }

                    // The body is expected to be a JSON array of strings. A body of "null" yields
                    // null.
                    resArr = JsonConvert.DeserializeObject<string[]>(jsonResult);

                    Logging.Log.Debug("CheckForECUUpdateDealerWebServiceWorker doWork GetLatestCalibration returned");

                    // Returning here skips both callbacks and the handler removal at the end; only
                    // _ex records the failure.
                    if (resArr == null)
                    {
                        _ex = new Exception("Service is down.");
                        return;
                    }

                    // An empty array makes this index throw, which the catch below passes to
                    // _onError.
                    string result = resArr[0];

                    if (result == null)
                    {
                        _ex = new Exception("Service is down.");
                        return;
                    }

                    // A non-OK status only records _web_errmsg. The result callback still fires
                    // with the empty _response list.
                    if (!result.Equals("OK"))
                    {
                        _web_errmsg = "Error response from message service in _checkForECUUpdateBackgroundWorker_DoWork:" + result;
                    }
                    else
                    {
                        if (resArr.Length > 6)
                        {
                            // Records are groups of seven starting at index 1. For length 15, i
                            // takes 1 and 8 (both below 9), reading indices 1–7 and 8–14. For
                            // length 10, only i=1 runs and indices 8–9 are ignored.
                            for (int i = 1; i < resArr.Length - 6; i += 7)
                            {
                                Dictionary<string, string> kvps = new Dictionary<string, string>();
                                int newId;
                                // If the id does not parse, TryParse leaves newId at 0, so the
                                // record is still added, under key 0.
                                int.TryParse(resArr[i], out newId);
                                kvps.Add("recommendation", resArr[i + 1]);
                                kvps.Add("reflashfilesid", resArr[i + 2]);
                                kvps.Add("versionname", resArr[i + 3]);
                                kvps.Add("message", resArr[i + 4]);
                                kvps.Add("reflashfilename", resArr[i + 5]);
                                kvps.Add("reflashfilechecksum", resArr[i + 6]);
                                KeyValuePair<int, Dictionary<string, string>> newKvpair = new KeyValuePair<int, Dictionary<string, string>>(newId, kvps);
                                _response.Add(newKvpair);
                                App.TheTool.ConnectedVehicle.Updates.Add(newKvpair);
                            }
                        }
                        else
                        {
                            // With seven or fewer elements, no record can be complete, so the
                            // array is only logged.
                            string arrAsString = "";
                            for (int i = 0; i < resArr.Length; i++)
                            {
                                arrAsString += resArr[i];
                                arrAsString += ", ";
                            }

                            Logging.Log.Debug("No ECU updates needed. " + arrAsString);
                        }
                    }

                    Logging.Log.Debug("CheckForECUUpdateDealerWebServiceWorker doWork completed");
                    // The callback is invoked on the background thread, not the UI thread.
                    if (_onECUUpdateResult != null)
                    {
                        Logging.Log.Debug("CheckForECUUpdateDealerWebServiceWorker doWork sending response");
                        _onECUUpdateResult(_response);
                    }
                }
                catch (Exception ex)
                {
                    // handle error
                    Logging.Log.DebugException("Error checking for ECU update.", ex);
                    _ex = ex;
                    // An exception thrown by this error callback, or by a null _onError, goes to
                    // the outer catch, which calls _onError once more.
                    _onError(ex.Message, ex);
                }
            }
            catch (Exception ex)
            {
                // handle error
                Logging.Log.DebugException("Error getting ecu update information.", ex);
                _ex = ex;
                _onError(ex.Message, ex);
            }

            // Delegate removal matches by target and method, so these new instances remove the
            // handlers added in the constructor.
            _onError -= new OnErrorDel(_onCheckUpdateError);
            _onECUUpdateResult -= new OnResultDel(_onCheckUpdateResult);

            // delegates are assigned in the constructor.  We don't want multiple ineligible calls...
        }

        #endregion Implementation

        #region Member Variables

        // To signal to DealerMainWindow that an error has occurred.
        private OnErrorDel _onCheckUpdateError;
        // To signal to MainWindow the result.
        private OnResultDel _onCheckUpdateResult;

        private OnResultDel _onECUUpdateResult;
        private int _selectedVehicleId;

        //"RecommendationId,Response,ReflashFilesId,VersionName,Message,ReflashFileName,Checksum";
        private string _vehicledatadictionary;
        /// <summary>
        /// Filled in parallel with ConnectedVehicle.Updates and passed to the result callback.
        /// </summary>
        private List<KeyValuePair<int, Dictionary<string, string>>> _response;

        #endregion


    }
}
