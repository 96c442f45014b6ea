/*
 * Reports a part replacement for one VIN to the service at PartReplaceUrl on a background thread.
 * It sends the registration GUID and three values for each of three part groups as query
 * parameters. The constructor stores the values and starts the worker at once. DoWork reads the
 * JSON string array reply and passes its status and message to the result callback, or sends any
 * exception to the error callback.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using PRIVIVAN;
using Newtonsoft.Json;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// A worker used to call the "ReportPartReplacement" web service.
    /// 
    /// Don't use App.TheMainWindow from this worker.  Use Dispatcher.BeginInvoke to do so.
    /// </summary>
    internal class PartReplacementWebServiceWorker : DealerWebServiceWorkerBase
    {
        /// <summary>
        /// res is the first response element. errmsg is either the service message or the built
        /// error text.
        /// </summary>
        public delegate void OnResultDel(string res, string errmsg);

        /// <summary>
        /// Instantiate a new instance of the PartReplacementWebServiceWorker class and submit it for asynchronous 
        /// execution.
        /// </summary>
        /// <param name="onerror">
        /// The method to call if an error occurs whileexecuting the worker.
        /// </param>
        /// <param name="onresult">
        /// The method to call if a result is obtains while executing the worker.
        /// callers can then retrieve the result from the Result property.
        /// </param>
        public PartReplacementWebServiceWorker(OnErrorDel onerror,
                                           OnResultDel onresult, 
                                            string vin, 
                                            string pto_inj_a,
                                            string pto_inj_b,
                                            string pto_inj_c,
                                            string mag_inj_a,
                                            string mag_inj_b,
                                            string mag_inj_c,
                                            string oil_pump_a,
                                            string oil_pump_b,
                                            string oil_pump_c)
            : base()
        {
            // Every field is assigned before RunWorkerAsync, because DoWork may start reading them
            // at once.
            _vin = vin;
            _pto_inj_a = pto_inj_a;
            _pto_inj_b = pto_inj_b;
            _pto_inj_c = pto_inj_c;
            _mag_inj_a = mag_inj_a;
            _mag_inj_b = mag_inj_b;
            _mag_inj_c = mag_inj_c;
            _oil_pump_a = oil_pump_a;
            _oil_pump_b = oil_pump_b;
            _oil_pump_c = oil_pump_c;
            _result = "";

            _onError += new OnErrorDel(onerror);
            _onPartReplacementResult += new OnResultDel(onresult);

            // Set up the BackgroundWorker object 
            _backgroundWorker = new System.ComponentModel.BackgroundWorker();
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(_backgroundWorker_DoWork);
            _backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(_backgroundWorker_RunWorkerCompleted);

            _backgroundWorker.RunWorkerAsync();
        }

        #region Public Properties

        #endregion Public Properties

        #region Implementation

        protected override void _backgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs ev)
        {
            // this membmer is never accessed, but can only be set once per thread, so ok place it
            // here
            if (System.Threading.Thread.CurrentThread.Name == null) // can set name only once per thread
            {
                System.Threading.Thread.CurrentThread.Name = "PartReplacementWebServiceWorker";
            }

            // Both values are reset at the start of each run, so an empty errmsg means nothing
            // replaced it.
            _web_errmsg = "";
            _result = "";

            Logging.Log.Debug("PartReplacementWebServiceWorker doWork");

            try
            {
                // The registration GUID is read on the worker thread at send time, not when the
                // worker is constructed.
                string regguid = SystemInfo.SoftwareRegistrationGUID();

                Logging.Log.Debug("PartReplacementWebServiceWorker doWork calling ReportPartReplacement " + regguid + " " + _vin);

                string url = DealerDiagnosticSystem.Properties.Settings.Default.PartReplaceUrl;

                // Every value is appended exactly as given, with no escaping.
                url = url + "?vin=" + _vin +
                      "&RegGUID=" + regguid +
                      "&pto_inj_a=" + _pto_inj_a +
                      "&pto_inj_b=" + _pto_inj_b +
                      "&pto_inj_c=" + _pto_inj_c +
                      "&mag_inj_a=" + _mag_inj_a +
                      "&mag_inj_b=" + _mag_inj_b +
                      "&mag_inj_c=" + _mag_inj_c +
                      "&oil_pump_a=" + _oil_pump_a +
                      "&oil_pump_b=" + _oil_pump_b +
                      "&oil_pump_c=" + _oil_pump_c;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 100000;
                request.ContentType = "application/json";

                // No Method is set, so the request is a GET.
                WebResponse response = request.GetResponse();
                string[] resArr = null;

                string jsonResult;
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    jsonResult = sr.ReadToEnd();
                }
                resArr = JsonConvert.DeserializeObject<string[]>(jsonResult);
                Logging.Log.Debug("PartReplacementWebServiceWorker doWork ReportPartReplacement returned");

                // A null array makes resArr[0] throw here, before any result handling, so the
                // failure reaches _onError instead of the result callback.
                Logging.Log.Trace("ACPartReplacementService.ReportPartReplacement(" + regguid + ", " + _vin + ", " + _pto_inj_a + ", " + _pto_inj_b + ", " + _pto_inj_c + ", " + _mag_inj_a + ", " + _mag_inj_b + ", " + _mag_inj_c + ", " + _oil_pump_a + ", " + _oil_pump_b + ", " + _oil_pump_c + ") responded with " + resArr[0] + ", " + (resArr.Length > 1 ? resArr[1] : ""));
                _result = resArr[0];
                // For example, ["FAIL"] gives callback("FAIL", "Error response ...:FAIL"), and
                // ["OK","Recorded"] gives callback("OK","Recorded").
                if (!_result.Equals("OK"))
                {
                    _web_errmsg = "Error response from message service in ReportPartReplacement:" + _result;
                }

                else
                {
                    // On OK, a non-null second element becomes the message; otherwise it stays "".
                    if (resArr.Length > 1)
                    {
                        string newErrMsg = resArr[1];
                        if (newErrMsg != null)
                            _web_errmsg = newErrMsg;
                    }
                }

                // The callback runs on the background thread for both OK and non-OK statuses.
                _onPartReplacementResult(_result, _web_errmsg);

            }
            catch (Exception webex)
            {
                // A transport or parsing failure goes only to _onError; the result callback is not
                // called.
                _web_errmsg = webex.Message;

                Logging.Log.DebugException("Error in ReportPartReplacement.", webex);
                _onError(webex.Message, webex);
            }
        }
        #endregion Implementation

        #region Member Variables

        // To signal to MainWindow the result.
        private OnResultDel _onPartReplacementResult;

        /// <summary>
        /// These are set once in the constructor and only read by DoWork.
        /// </summary>
        private string _vin, _pto_inj_a, _pto_inj_b, _pto_inj_c, _mag_inj_a, _mag_inj_b, _mag_inj_c, _oil_pump_a, _oil_pump_b, _oil_pump_c;

        private string _result;

        #endregion
    }
}
