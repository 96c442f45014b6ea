/*
 * Authenticates a user against the service at AuthenticateUrl on a background thread and reports
 * the outcome through a callback. The constructor starts the worker right away. DoWork sends the
 * credentials as query parameters, expects a JSON string array whose first element is "OK" on
 * success, and fills the user type and dealer ID from the optional third and fourth elements.
 */
using System;
using System.IO;
using System.Net;
using PRIVIVAN;
using System.Windows;
using System.Management;
using Newtonsoft.Json;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// A worker used to call the "canreflash" web service.
    /// </summary>
    internal class CheckReflashAuthorizationDealerWebServiceWorker : DealerWebServiceWorkerBase
    {

        /// <summary>
        /// Starts the request before returning, so the callbacks may fire before the caller stores
        /// the instance.
        /// </summary>
        public CheckReflashAuthorizationDealerWebServiceWorker(string username, string password, OnErrorDel oncheckupdateerror, OnResultDel oncheckupdateresult)
        {
            _username = username;
            _password = password;
            _fentanexDealerID = "";
            _fentanexUserType = "";

            _onError += new OnErrorDel(oncheckupdateerror);
            _onAuthResult += new OnResultDel(oncheckupdateresult);

            // Set up the BackgroundWorker object 
            _backgroundWorker = new System.ComponentModel.BackgroundWorker();
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(_backgroundWorker_DoWork);
            _backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(_backgroundWorker_RunWorkerCompleted);

            _backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// On success the first argument is "OK" and the second is a new GUID. On failure they are
        /// "ERROR" and a resource message.
        /// </summary>
        public delegate void OnResultDel(string authorized, string sessionguid);

        #region Public properties

        /// <summary>
        /// Empty until DoWork reads element 3, so it is meaningful only after the result callback.
        /// </summary>
        public string FentanexDealerID
        {
            get { return _fentanexDealerID; }
        }

        public string FentanexUserType
        {
            get { return _fentanexUserType; }
        }
        #endregion Public properties

        #region Implementation

        protected override void _backgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs ev)
        {

            if (System.Threading.Thread.CurrentThread.Name == null) // can set name only once per thread
            {
                System.Threading.Thread.CurrentThread.Name = "CheckReflashAuthorizationDealerWebServiceWorker";
            }
            try
            {
                string url = DealerDiagnosticSystem.Properties.Settings.Default.AuthenticateUrl;

                // A null username is sent as an empty string. A null password makes
                // EscapeDataString throw ArgumentNullException, which reaches _onError.
                url = url + "?username=" + Uri.EscapeDataString(_username ?? "") + "&password=" + Uri.EscapeDataString(_password);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 100000;
                request.ContentType = "application/json";

                // No Method is set, so this is a GET and the ContentType set above describes no
                // body.
                WebResponse response = request.GetResponse();
                string[] resArr = null;

                string jsonResult;

                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    jsonResult = sr.ReadToEnd();
                }

                resArr = JsonConvert.DeserializeObject<string[]>(jsonResult);

                // A null body sets _ex and returns without calling either callback. The trace
                // below reads resArr[1], so a one-element array throws and goes to _onError.
                if (resArr == null)
                {
                    _ex = new Exception("Service is down.");
                    return;
                }
                //all good to go
                Logging.Log.Trace("ACAuthorizationService.Authorize(" + _username + ", ********" +
                            ") responded with " + resArr[0] + ", " + resArr[1]);

                string result = resArr[0];
                if (!result.Equals("OK"))
                {
                    _web_errmsg = "Error response from message service in _backgroundWorker_DoWork:" + result;
                    _authorized = false;
                }
                else
                {
                    _authorized = true;
                }

                // Elements 2 and 3 are optional, and each is read only if the array is long
                // enough.
                if (resArr.Length > 2)
                {
                    _fentanexUserType = resArr[2];
                }
                if (resArr.Length > 3)
                {
                    _fentanexDealerID = resArr[3];
                }

                if (_authorized)
                {
                    // The session GUID is created locally for each successful call and is not
                    // taken from the response.
                    String newguid = Guid.NewGuid().ToString();
                    _onAuthResult("OK", newguid);
                }
                else
                {
                    Logging.Log.Debug("Error authorizing." + _web_errmsg);

                    _onAuthResult("ERROR", DealerDiagnosticSystem.Properties.Resources.AuthorizationFailed);
                }
            }

            catch (Exception ex)
            {
                Logging.Log.DebugException("Error authorizing.", ex);
                _authorized = false;
                _onError(ex.Message, ex);
            }
        }

        #endregion

        #region Member Variables

        private string _username;
        private string _password;
        private bool _authorized;

        private string _fentanexDealerID;
        private string _fentanexUserType;

        // to signal to the MainWindow the result.
        private OnResultDel _onAuthResult;


        #endregion
    }
}
