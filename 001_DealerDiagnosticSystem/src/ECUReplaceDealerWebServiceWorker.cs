/*
 * Asks a web service which ECUs on the current vehicle need replacement or reflash. The
 * constructor stores the vehicle identity and callbacks and starts a BackgroundWorker immediately.
 * Its work method first builds a nested dictionary of vehicle data, plus one entry per ECU when a
 * vehicle is connected, serializes it and posts it as a form field. The reply is a JSON string
 * array whose first element is a status; on OK the rest is cut into seven-string records that
 * become the list handed to the result callback. Both callbacks run on the worker thread, not on
 * the caller's thread.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DealerDiagnosticSystem.Diagnostics;

namespace DealerDiagnosticSystem
{
    class ECUReplaceDealerWebServiceWorker : DealerWebServiceWorkerBase
    {
        /// <summary>
        /// Holds the list-taking result callback. Its type is the nested OnResultDel below, which
        /// hides the inherited delegate type of the same name inside this class.
        /// </summary>
        private OnResultDel _onECUUpdateResult;
        
        private int _selectedVehicleId;
        private string _vehicledatadictionary;

        /// <summary>
        /// Filled only from an OK reply and passed as is to the result callback. It stays empty for
        /// a non-OK status or a short reply.
        /// </summary>
        private List<KeyValuePair<int, Dictionary<string, string>>> _response;

        private string _vin;
        private string _modelnumber;
        private string _mfgnum;

        public ECUReplaceDealerWebServiceWorker(string mfgnum, int vehicleid, string vin, string modelnumber, OnErrorDel oncheckupdateerror, OnResultDel oncheckupdateresult)
        {
            _response = new List<KeyValuePair<int, Dictionary<string, string>>>();
            _selectedVehicleId = vehicleid;
            _vin = vin;
            _mfgnum = mfgnum;
            _modelnumber = modelnumber;
            // Both callbacks are bound through Invoke without a null check, so passing null for
            // either one throws here before the worker starts.
            _onError += new OnErrorDel(oncheckupdateerror.Invoke);
            _onECUUpdateResult += new OnResultDel(oncheckupdateresult.Invoke);

            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += new DoWorkEventHandler(_backgroundWorker_DoWork);
            _backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_backgroundWorker_RunWorkerCompleted);
            _backgroundWorker.RunWorkerAsync();
        }

        protected override void _backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "ECUReplaceDealerWebServiceWorker";

            try
            {
                //update vehicledatadictionary with the new selectedvehicleid and ecus
                int i = 0;
                Dictionary<string, Dictionary<string, string>> vehicledatadictionary = new Dictionary<string, Dictionary<string, string>>();

                Dictionary<string, string> vehicleinfo = new Dictionary<string, string>();
                vehicleinfo.Add("VehicleId", _selectedVehicleId.ToString());
                vehicleinfo.Add("ProductLine", App.TheDataLayer.GetProductLineFromVehicleId(_selectedVehicleId, Convert.ToInt32(SystemInfo.VehicleReleaseLevel())));
                vehicleinfo.Add("ModelYear", App.TheDataLayer.GetModelYearFromVehicleId(_selectedVehicleId, Convert.ToInt32(SystemInfo.VehicleReleaseLevel())));
                vehicleinfo.Add("Model", App.TheDataLayer.GetModelFromVehicleId(_selectedVehicleId, Convert.ToInt32(SystemInfo.VehicleReleaseLevel())));
                vehicleinfo.Add("MfgNum", _mfgnum);
                vehicleinfo.Add("UseVIN", _vin);
                vehicleinfo.Add("UseModelNumber", _modelnumber);

                vehicledatadictionary.Add("VEHICLE", vehicleinfo);

                // ECU entries are added only while connected; otherwise the payload carries just
                // the VEHICLE entry.
                if (App.TheTool.VehicleConnectionState == Tool.VehicleConnectionStateChange.Connected)
                {
                    for (; i < App.TheTool.ECUs.Count; ++i)
                    {
                        Models.ECU.IECU ecu = (Models.ECU.IECU)App.TheTool.ECUs[i];
                        Dictionary<string, string> ecuinfo = new Dictionary<string, string>();
                        ecuinfo.Add("PROTOCOL", ecu.Protocol.ToString());
                        ecuinfo.Add("ECUDBIdentifier", ecu.ECUDBIdentifier.ToString());
                        // Dictionary.Add throws on a duplicate key. An ECUIDs key equal to
                        // PROTOCOL or ECUDBIdentifier, or two ECUs with the same ToString text,
                        // therefore ends in the catch below and the error callback.
                        foreach (KeyValuePair<string, string> kv in ecu.ECUIDs)
                            ecuinfo.Add(kv.Key, SanitizeStringValue(kv.Value));
                        vehicledatadictionary.Add(ecu.ToString(), ecuinfo);
                    }
                }

                string serializedstring = SerializationExtensions.Serialize(vehicledatadictionary);
                _vehicledatadictionary = serializedstring;
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error collecting vehicledatadictionary for ECUReplaceDealerWebServiceWorker.", ex);
                // A failure while collecting data stops the method before any request is sent.
                _onError(ex.Message, ex);
                return;
            }

            try
            {
                // Create a request using a URL that can receive a post. 
                HttpWebRequest request = (HttpWebRequest)(WebRequest.Create(DealerDiagnosticSystem.Properties.Settings.Default.ECUReplaceUrl));
                // Timeout is in milliseconds, so the request waits up to 100 seconds.
                request.Timeout = 100000;
                // Set the Method property of the request to POST.
                request.Method = "POST";
                // Create POST data and convert it to a byte array.
                request.ContentType = "application/x-www-form-urlencoded";
                // We need to count how many bytes we're sending.
                // Post'ed Faked Forms should be name=value&anothername=value
                ASCIIEncoding encoding = new ASCIIEncoding();
                // The serialized text is appended without URL encoding, and ASCIIEncoding turns
                // any non-ASCII character into a question mark.
                string buffer = @"ECUData=" + _vehicledatadictionary;
                byte[] data = encoding.GetBytes(buffer);
                // ContentLength must be set before GetRequestStream, and it counts the encoded
                // bytes.
                request.ContentLength = data.Length;

                // Get the request stream.
                Stream requeststream = request.GetRequestStream();
                // Write the data to the request stream.
                requeststream.Write(data, 0, data.Length);
                // Close the Stream object.
                requeststream.Close();

                // Get the response.
                WebResponse response = request.GetResponse();

                // Get the stream containing content returned by the server.
                string responseFromServer;
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    responseFromServer = sr.ReadToEnd();
                }

                string[] response_array = null;
                response_array = JsonConvert.DeserializeObject<string[]>(responseFromServer);

                // A "null" body returns with neither callback invoked; the completion handler
                // reports _ex.
                if (response_array == null)
                {
                    _ex = new Exception("Service is down.");
                    return;
                }

                // Is it OK?
                string status = response_array[0];
                // An empty array would throw at the index above and be reported through the error
                // callback. A non-OK status only sets _web_errmsg, and the result callback still
                // runs with the empty list.
                if (!status.Equals("OK"))
                {
                    _web_errmsg = "Error response from message service in ECUReplaceDealerWebServiceWorker:" + status;
                }
                else
                {
                    if (response_array.Length > 6)
                    {
                        // Each record spans i to i+6: ECU id, recommendation, reflashfilesid,
                        // versionname, message, reflashfilename and checksum. The bound i < Length
                        // - 6 admits only whole records. With 15 elements, records start at 1 and
                        // 8, and i=15 stops the loop. With 7 elements the outer check passes but
                        // no record is read. Trailing extra strings are ignored.
                        for (int i = 1; i < response_array.Length - 6; i += 7)
                        {
                            Dictionary<string, string> dictionary = new Dictionary<string, string>();
                            int ecuid;
                            // A non-numeric id is not an error; TryParse leaves ecuid at 0.
                            int.TryParse(response_array[i], out ecuid);
                            dictionary.Add("recommendation", response_array[i + 1]);
                            dictionary.Add("reflashfilesid", response_array[i + 2]);
                            dictionary.Add("versionname", response_array[i + 3]);
                            dictionary.Add("message", response_array[i + 4]);
                            dictionary.Add("reflashfilename", response_array[i + 5]);
                            dictionary.Add("reflashfilechecksum", response_array[i + 6]);

                            KeyValuePair<int, Dictionary<string, string>> kvp = new KeyValuePair<int, Dictionary<string, string>>(ecuid, dictionary);
                            _response.Add(kvp);
                        }
                    }
                    else
                    {
                        string error_msg = "";
                        // Joins every element with a trailing comma and space for the log line.
                        for (int i = 0; i < response_array.Length; ++i)
                        {
                            error_msg += response_array[i];
                            error_msg += ", ";
                        }
                        Logging.Log.Debug("Error in ECUReplaceDealerWebServiceWorker, response too short:" + error_msg);
                    }
                }
                // This call sits inside the try, so an exception thrown by the result callback is
                // caught and also passed to the error callback.
                _onECUUpdateResult.Invoke(_response);
                return;
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error ECUReplaceDealerWebServiceWorker.", ex);
                _onError(ex.Message, ex);
                return;
            }
        }

        public delegate void OnResultDel(List<KeyValuePair<int, Dictionary<string, string>>> responses);
    }
}
