/*
 * Sends reflash-start details (VIN, ECU and calibration ids, registration and session GUIDs) to a
 * web service on a background thread and reports the reply through callbacks. The constructor
 * hooks the caller's error and result handlers onto the base class's delegates and starts the
 * worker at once, so the request is already running when the constructor returns. DoWork sends the
 * post info as a GET query string and reads back a JSON string array made of a status and a
 * payload. It reports through the result or error handler and then unhooks both.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using Newtonsoft.Json;


namespace DealerDiagnosticSystem
{
    class BeginReflashDealerWebServiceWorker : DealerWebServiceWorkerBase
    {

        /// <summary>
        /// postinfo must hold every key read in DoWork (vin, mfgnum, vehicleid, ecuid,
        /// oldcalibrationid, reflashfilesid, registration_guid, session_guid). A missing key throws
        /// inside DoWork and is reported through the error handler, not here.
        /// </summary>
        public BeginReflashDealerWebServiceWorker(Dictionary<string, string> postinfo, OnErrorDel onbeginerror, OnResultDel onbeginresult)
        {
            _onBeginError = onbeginerror;
            _onBeginResult = onbeginresult;
            _postinfo = postinfo;
            // The handlers are also kept in fields so the same delegate instances can be removed
            // from the shared delegates when the work ends.
            _onError += _onBeginError;
            _onResult += _onBeginResult;
            _backgroundWorker = new System.ComponentModel.BackgroundWorker();
            _backgroundWorker.WorkerSupportsCancellation = true;

            _backgroundWorker.DoWork +=
                new System.ComponentModel.DoWorkEventHandler(
                _backgroundWorker_DoWork);
            _backgroundWorker.RunWorkerCompleted +=
                new System.ComponentModel.RunWorkerCompletedEventHandler(
                _backgroundWorker_RunWorkerCompleted);

            // Work starts during construction, so the handlers run on the worker's thread-pool
            // thread, not the caller's.
            _backgroundWorker.RunWorkerAsync();

        }

        private OnErrorDel _onBeginError;
        private OnResultDel _onBeginResult;

        protected override void _backgroundWorker_DoWork(
            object sender,
            System.ComponentModel.DoWorkEventArgs ev)
        {

            // Pool threads can be reused, and a thread's Name can be set only once, so it is set
            // only while the thread is still unnamed.
            if (System.Threading.Thread.CurrentThread.Name == null)
                System.Threading.Thread.CurrentThread.Name = "BeginReflashDealerWebServiceWorker";

            try
            {
                string url = Properties.Settings.Default.BeginReflashUrl;
                url = url + "?vin=" + _postinfo["vin"] + "&mfgnum=" + _postinfo["mfgnum"] + "&vehicleid=" + _postinfo["vehicleid"] +
                                "&ecuid=" + _postinfo["ecuid"] + "&oldcalibrationid=" + _postinfo["oldcalibrationid"] +
                                "&reflashfilesid=" + _postinfo["reflashfilesid"] + "&registration_guid=" + _postinfo["registration_guid"] +
                                "&session_guid=" + _postinfo["session_guid"];
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                // Timeout is in milliseconds, so 100000 allows the request 100 seconds.
                req.Timeout = 100000;
                req.ContentType = "application/json";

                System.Net.WebResponse resp = req.GetResponse();

                string[] sr_result = null;
                string jsonlistoffloats;
                using (StreamReader SR = new StreamReader(resp.GetResponseStream()))
                {
                    jsonlistoffloats = SR.ReadToEnd();
                }
                // The body is expected to be a JSON array of strings. Item 0 is the status and
                // item 1 is what the result handler receives on success.
                sr_result = Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(jsonlistoffloats);

                Logging.Log.Debug("ACBeginReflashService.BeginReflash(" + _postinfo["vin"] + ", " + _postinfo["mfgnum"] + ", " + _postinfo["vehicleid"] +
                                                                          ", " + _postinfo["ecuid"] + ", " + _postinfo["oldcalibrationid"] +
                                                                         ", " + _postinfo["reflashfilesid"] + _postinfo["registration_guid"] +
                                                                          _postinfo["session_guid"] + ") responded with " + sr_result[0] + ", " + sr_result[1]);
                if (sr_result == null)
                {
                    _ex = new Exception("Service is down.");
                }
                else
                {
                    string response = sr_result[0];
                    // Any status other than exactly "OK" (case-sensitive) reports failure and
                    // passes the status text inside the message instead of item 1.
                    if (!response.Equals("OK"))
                    {
                        _success = false;
                        _web_errmsg = "Error response from message service in _registerBackgroundWorker_DoWork:" + response;
                        _onResult(_success, _web_errmsg);
                    }
                    else
                    {
                        _success = true;
                        _onResult(_success, sr_result[1]);
                    }
                }
            }
            catch (Exception ex)
            {
                // Network, HTTP, JSON and missing-key failures all land here. The exception is
                // kept in _ex and handed to the error handler.
                Logging.Log.DebugException("Error registering.", ex);
                _ex = ex;
                _onError(ex.Message, ex);
            }

            // Unhooking runs on every path out of the try, so these handlers do not fire on any
            // later use of the shared delegates.
            _onError -= _onBeginError;
            _onResult -= _onBeginResult;
        }

      
    }
}
