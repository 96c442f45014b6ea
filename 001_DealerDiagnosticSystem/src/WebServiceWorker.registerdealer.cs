/*
 * Registers this installation and its dealer with a web service by sending one GET request on a
 * BackgroundWorker thread. The constructor stores the system-information dictionary and both
 * callbacks, then starts the worker at once. DoWork builds the query from fixed keys of that
 * dictionary and reads back a JSON string array. It reports an OK or non-OK status through the
 * result callback and any exception through the error callback. Both callbacks run on the worker
 * thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// The webservice worker designed to call the diagnostic web service to register the dealer
    /// and this installation of the software
    /// </summary>
    internal class RegisterDealerWebServiceWorker : DealerWebServiceWorkerBase
    {
        #region Private Fields
        /// <summary>
        /// Receives true with the service's second array element on success, or false with an error
        /// message built from the status.
        /// </summary>
        OnResultDel _onRegisterResult;
        /// <summary>
        /// Must hold every key read in DoWork; a missing key throws KeyNotFoundException, which the
        /// catch passes to the error callback.
        /// </summary>
        private Dictionary<string, string> _sysinfo;

        #endregion

        #region Public/Internal Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        ///<param name="onregistererror">Error handler</param>
        /// <param name="onregisteresult">Callback</param>
        /// <param name="sysinfo">System and dealer information to register</param>
        /// 
        public RegisterDealerWebServiceWorker(OnErrorDel onregistererror, OnResultDel onregisteresult, Dictionary<string, string> sysinfo)
        {
            // Callbacks and event handlers are attached before RunWorkerAsync because DoWork can
            // begin as soon as that call is made.
            _sysinfo = sysinfo;
            _onError += onregistererror;
            _onRegisterResult += onregisteresult;

            _backgroundWorker = new System.ComponentModel.BackgroundWorker();
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += _backgroundWorker_DoWork;
            _backgroundWorker.RunWorkerCompleted += _backgroundWorker_RunWorkerCompleted;
            // The request starts from the constructor, so each instance makes exactly one
            // registration attempt.
            _backgroundWorker.RunWorkerAsync();

        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Separate thread to wait for a response from the service and then update the UI
        /// </summary>
        protected override void _backgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs ev)
        {
            // A thread's Name can be set only once, and a reused pool thread may already carry
            // one, so the name is assigned only when it is still null.
            if (System.Threading.Thread.CurrentThread.Name == null)
                System.Threading.Thread.CurrentThread.Name = "RegisterDealerWebServiceWorker";

            try
            {

                string softwareversion = _sysinfo["SoftwareVersion"];
                // A fixed suffix is appended to the version before sending; for example, version
                // 2.1 is sent as 2.1-OBLEVIA.
                string swreg_software = "-OBLEVIA";

                softwareversion += swreg_software;

                string req = DealerDiagnosticSystem.Properties.Settings.Default.RegistrationUrl;
                req += "?CpuId=" + _sysinfo["CpuId"];
                req += "&VolumeSerial=" + _sysinfo["VolumeSerial"];
                req += "&SoftwareRegistrationGUID=" + _sysinfo["SoftwareRegistrationGUID"];
                req += "&SoftwareVersion=" + softwareversion;
                // The dealer values are percent-encoded so spaces, ampersands or equals signs
                // cannot split the query; for example, A & B becomes A%20%26%20B.
                req += "&DealerNumber=" + Uri.EscapeDataString(_sysinfo["DealerNumber"]);
                req += "&DealerName=" + Uri.EscapeDataString(_sysinfo["DealerName"]);
                req += "&DealerAddress1=" + Uri.EscapeDataString(_sysinfo["DealerAddress1"]);
                req += "&DealerAddress2=" + Uri.EscapeDataString(_sysinfo["DealerAddress2"]);
                req += "&DealerCity=" + Uri.EscapeDataString(_sysinfo["DealerCity"]);
                req += "&DealerState=" + Uri.EscapeDataString(_sysinfo["DealerState"]);
                req += "&DealerCountry=" + Uri.EscapeDataString(_sysinfo["DealerCountry"]);
                req += "&DealerZip=" + Uri.EscapeDataString(_sysinfo["DealerZip"]);
                req += "&DealerPhone=" + Uri.EscapeDataString(_sysinfo["DealerPhone"]);
                req += "&DealerEmail=" + Uri.EscapeDataString(_sysinfo["DealerEmail"]);
                req += "&CatTrackerName=" + Uri.EscapeDataString(_sysinfo["CatTrackerName"]);
                req += "&CatTrackerPassword=" + Uri.EscapeDataString(_sysinfo["CatTrackerPassword"]);
                
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(req);
                // The timeout is in milliseconds, so this is 100 seconds; when it expires
                // GetResponse throws a WebException, which the catch handles.
                httpWebRequest.Timeout = 100000;
                
                httpWebRequest.ContentType = "application/json";

                var httpResponse = httpWebRequest.GetResponse();
                string[] registration = null;
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd();
                    registration = Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(result);
                }

                // A body of JSON null deserializes to null; in that case only _ex is set, and this
                // method calls neither callback.
                if (registration == null)
                {
                    _ex = new Exception("Service is down.");
                    return;
                }
                // Element 0 is the status; an OK reply must also carry element 1, otherwise the
                // index throws into the catch.
                string status = registration[0];

                if (!status.Equals("OK"))
                {
                    _success = false;
                    _web_errmsg = "Error response from message service in _registerBackgroundWorker_DoWork:" + status;
                    _onRegisterResult(_success, _web_errmsg);
                }
                else
                {
                    _success = true;
                    _onRegisterResult(_success, registration[1]);
                }
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error registering.", ex);
                // Network, HTTP, JSON and index errors all arrive here and reach the caller only
                // as the exception message plus the exception.
                _onError(ex.Message, ex);
            }
        }
        #endregion
    }
}
