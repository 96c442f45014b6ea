/*
 * Asks a version web service whether a newer release of the installed software exists and reports
 * the answer from a background thread. The constructor hooks an error handler and a six-argument
 * update handler and starts the worker immediately. DoWork sends the registration GUID and
 * installed version as a query string and reads back a JSON string array. It reports the plain
 * status through the base result delegate if anything is hooked to it. It then turns both version
 * strings into numbers with VersionValueFromString and passes the comparison and the reply's
 * fields to the update handler.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using System.Threading;

namespace DealerDiagnosticSystem
{
    class CheckForUpdateDealerWebServiceWorker : DealerWebServiceWorkerBase
    {

        /// <summary>
        /// Declared inside this class, this OnResultDel hides any outer type of the same name. The
        /// constructor's result parameter therefore takes this six-argument form.
        /// </summary>
        public delegate void OnResultDel(bool updateavailable, string latestversion, string latestversionurl, string err, string eng_mode_off, string force_update);

        public CheckForUpdateDealerWebServiceWorker(OnErrorDel oncheckupdateerror, OnResultDel oncheckupdateresult)
        {
            _onError += oncheckupdateerror;
            _onUpdateAvailableResult += oncheckupdateresult;
            _backgroundWorker = new System.ComponentModel.BackgroundWorker();
            _backgroundWorker.WorkerSupportsCancellation = true;

            _backgroundWorker.DoWork +=
                new System.ComponentModel.DoWorkEventHandler(
                _backgroundWorker_DoWork);
            _backgroundWorker.RunWorkerCompleted +=
                new System.ComponentModel.RunWorkerCompletedEventHandler(
                _backgroundWorker_RunWorkerCompleted);

            _backgroundWorker.RunWorkerAsync();

        }

        private bool _updateavailable;
        private OnResultDel _onUpdateAvailableResult;

        protected override void _backgroundWorker_DoWork(
            object sender,
            System.ComponentModel.DoWorkEventArgs ev)
        {

            if (System.Threading.Thread.CurrentThread.Name == null)
                System.Threading.Thread.CurrentThread.Name = "CheckForUpdateDealerWebServiceWorker";

            try
            {
                // Called outside the inner try, so a failure here is caught by the outer catch
                // with its own log text.
                string myversion = SystemInfo.SoftwareVersionInstalled();
                string latestversion = ""; string latestversionurl = "";
                string latestversionmsg = ""; string response = "";
                string eng_mode_off = "";

                try
                {

                    string reginiurl = SystemInfo.SoftwareRegistrationGUID();
                    string url = Properties.Settings.Default.VersionUrl;
                    url = url + "?RegGUID=" + reginiurl + "&myversion=" + myversion;
                    HttpWebRequest hwreq = (HttpWebRequest)WebRequest.Create(url);
                    hwreq.Timeout = 100000;
                    hwreq.ContentType = "application/json";

                    System.Net.WebResponse resp = hwreq.GetResponse();

                    string[] sr_result = null;
                    string jsonlistoffloats;
                    using (StreamReader SR = new StreamReader(resp.GetResponseStream()))
                    {
                        jsonlistoffloats = SR.ReadToEnd();
                    }
                    sr_result = Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(jsonlistoffloats);

                    // Only handlers hooked onto the base result delegate see this. They get true
                    // for "OK", otherwise false with item 1 as the message.
                    if (_onResult != null && sr_result != null)
                    {
                        if (sr_result[0].Equals("OK"))
                        {
                            _onResult(true, "");
                        }
                        else
                        {
                            _onResult(false, sr_result[1]);
                        }
                    }

                    // A null array, as from a body of "null", sets _ex and returns without calling
                    // either handler.
                    if (sr_result == null) 
                    {
                        _ex = new Exception("Service is down.");
                        return; 
                    }
                    Logging.Log.Trace("ACVersionService.GetLatestVersion(" + reginiurl + ", " + myversion + ") responded with " + string.Join(", ", sr_result));
                    response = sr_result[0];
                    // On a non-OK status latestversion stays "", which scores 0 below. No update
                    // is then reported for any installed version with non-negative parts.
                    if (!response.Equals("OK"))
                    {
                        if (sr_result.Length>1)
                            latestversionmsg = sr_result[1];
                        _web_errmsg = "Error response from message service in _checkForUpdateBackgroundWorker_DoWork:" + response;
                    }
                    else
                    {
                        // An OK reply must carry at least five items. A shorter one throws
                        // IndexOutOfRangeException, which goes to the error handler.
                        latestversion = sr_result[1];
                        latestversionurl = sr_result[2];
                        latestversionmsg = sr_result[3];
                        eng_mode_off = sr_result[4];
                    }

                    long latestLongVersionValue = VersionValueFromString(latestversion);
                    long myLongVersionValue = VersionValueFromString(myversion);

                    // Only a strictly greater number counts as an update. Equal and lower versions
                    // both report none.
                    if (latestLongVersionValue > myLongVersionValue)
                    {
                        Logging.Log.Trace("New version " + latestversion + " > current version " + myversion);
                        _updateavailable = true;
                    }
                    else if (latestLongVersionValue == myLongVersionValue)
                    {
                        Logging.Log.Trace("New version " + latestversion + " == current version " + myversion);
                        _updateavailable = false;
                    }
                    else
                    {
                        Logging.Log.Trace("New version " + latestversion + " < current version " + myversion + ".  That's weird.");
                        _updateavailable = false;
                    }


                    // The engineering-mode flag goes to eng_mode_off and the third item of the
                    // reply to force_update ("1" forces the update).
                    _onUpdateAvailableResult(_updateavailable, latestversion, latestversionurl, response, eng_mode_off, latestversionmsg);
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("Error checking version.", ex);
                    _updateavailable = false;
                    // On request, read or parse failures the update handler is not called, so
                    // callers learn of the failure only through the error handler.
                    _onError(ex.Message, ex);
                }
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error getting version information.", ex);
                _updateavailable = false;
                _onError(ex.Message, ex);
            }
        }

        /// <summary>
        /// Scores a dotted version by weighting each part by 1000 per place from the right. For
        /// example, "2.10.3" gives 3·1 + 10·1000 + 2·1000000 = 2010003, so versions compare
        /// correctly while every part stays below 1000. A part that does not parse counts as 0
        /// because TryParse leaves v at 0, and "" scores 0.
        /// </summary>
        private long VersionValueFromString(string versionstring)
        {
            long longversionvalue = 0;
            string[] s1 = versionstring.Split(new char[] { '.' });
            Array.Reverse(s1);
            long n = 1;
            foreach (string s in s1)
            {
                long v;
                Int64.TryParse(s, out v);
                longversionvalue += v* n;
                n *= 1000;
            }
            return longversionvalue;
        }
    }
}
