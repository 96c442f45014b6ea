/*
 * Checks a dealer number with a web service on a BackgroundWorker thread and returns the dealer's
 * details as a dictionary. The constructor stores the system information and the callbacks, then
 * starts the worker. DoWork sends DealerNumber as a query parameter, reads a JSON string array,
 * and fills fixed keys from its positions. An OK status calls the result callback with true even
 * when the dealer is not found, which is signalled through the Error entry. A non-OK status calls
 * it with false, and exceptions, including a reply shorter than expected, go to the error
 * callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// The webservice worker designed to call the diagnostic web service to verify a dealer number
    /// and request the dealer's information
    /// </summary>
    /// 
    internal class VerifyDealerNumberDealerWebServiceWorker : DealerWebServiceWorkerBase
    {
        #region Delegates

        /// <summary>
        /// checkcomplete receives _success. dealerinfo always holds an Error key, and it holds the
        /// dealer fields only when the status was OK.
        /// </summary>
        public delegate void OnResultDel(bool checkcomplete,Dictionary<string,string> dealerinfo);
        #endregion
        #region Private Fields
        private OnResultDel _onDealerNumberCheckResult;
        /// <summary>
        /// DealerNumber is the only key read from this dictionary.
        /// </summary>
        private Dictionary<string, string> _sysinfo;

        #endregion

        #region Public/Internal Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        ///<param name="onerror">Error handler</param>
        /// <param name="onresult">Callback</param>
        /// <param name="sysinfo">System information holding the dealer number</param>
        /// 
        public VerifyDealerNumberDealerWebServiceWorker(OnErrorDel onerror, OnResultDel onresult,Dictionary<string,string> sysinfo)
        {
            // Handlers are attached before RunWorkerAsync because DoWork may start as soon as it
            // is called.
            _sysinfo = sysinfo;
            _onError += onerror;
            _onDealerNumberCheckResult += onresult;


            _backgroundWorker = new System.ComponentModel.BackgroundWorker();
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += _backgroundWorker_DoWork;
            _backgroundWorker.RunWorkerCompleted += _backgroundWorker_RunWorkerCompleted;
            // Starting here means each instance verifies one dealer number, once.
            _backgroundWorker.RunWorkerAsync();

        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Separate thread to wait for a response from the service and then update the UI
        /// </summary>
        protected override void _backgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs ev)
        {
            // A thread's Name can be set only once, and pool threads are reused, so it is set only
            // while still null.
            if (System.Threading.Thread.CurrentThread.Name == null)
                System.Threading.Thread.CurrentThread.Name = "VerifyDealerNumberDealerWebServiceWorker";
            // A new dictionary is made for each run, so no values carry over between calls to the
            // callback.
            Dictionary<string, string> dealerinfo = new Dictionary<string, string>();

            try
            {
                string req = DealerDiagnosticSystem.Properties.Settings.Default.VerifyDealerNumberUrl;
                // A missing DealerNumber key throws KeyNotFoundException, which goes to the catch.
                req += "?DealerNumber=" + _sysinfo["DealerNumber"];
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(req);

                // The timeout is 100,000 milliseconds, or 100 seconds, before GetResponse throws.
                httpWebRequest.Timeout = 100000;

                httpWebRequest.ContentType = "application/json";

                var httpResponse = httpWebRequest.GetResponse();
                string[] dealer = null;
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd();
                    dealer = Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(result);
                }

                
                // A body of JSON null deserializes to null; then only _ex is set, and neither
                // callback runs from this method.
                if (dealer == null)
                {
                    _ex = new Exception("Service is down.");
                }
                else
                {
                    // This reads dealer[1] before the status is checked, so even an error reply
                    // must have two elements, or the index throws into the catch.
                    Logging.Log.Trace("ACVerifyDealerNumberService.VerifyDealerNumber(" + _sysinfo["DealerNumber"] + ") responded with " + dealer[0] + ", " + dealer[1]);
                    string status = dealer[0];
                    if (!status.Equals("OK"))
                    {
                        _success = false;
                        _web_errmsg = "Error response from message service in LookupCalibration:" + status;

                        // A failed status yields a dictionary whose only key is Error.
                        dealerinfo["Error"] = _web_errmsg;
                        _onDealerNumberCheckResult(_success,dealerinfo);
                    }
                    else
                    {
                        _success = true;
                        // An empty name means the number was not found. _success stays true and
                        // every field is blank, so callers must check Error, not checkcomplete, to
                        // tell a miss from a match.
                        if (dealer[1].Equals(""))
                        {
                            dealerinfo["Error"] = "Not Found";
                            dealerinfo["DealerName"] = "";
                            dealerinfo["DealerAddress1"] = "";
                            dealerinfo["DealerAddress2"] = "";
                            dealerinfo["DealerCity"] = "";
                            dealerinfo["DealerState"] = "";
                            dealerinfo["DealerCountry"] = "";
                            dealerinfo["DealerZip"] = "";
                            dealerinfo["DealerPhone"] = "";
                            dealerinfo["DealerEmail"] = "";
                            dealerinfo["Distributor"] = "";
                        }
                        else
                        {
                            // A found dealer needs at least 11 elements; a shorter array throws
                            // here, before the callback, and ends in the error callback.
                            dealerinfo["Error"] = "";
                            dealerinfo["DealerName"] = dealer[1];
                            dealerinfo["DealerAddress1"] = dealer[2];
                            dealerinfo["DealerAddress2"] = dealer[3];
                            dealerinfo["DealerCity"] = dealer[4];
                            dealerinfo["DealerState"] = dealer[5];
                            dealerinfo["DealerCountry"] = dealer[6];
                            dealerinfo["DealerZip"] = dealer[7];
                            dealerinfo["DealerPhone"] = dealer[8];
                            dealerinfo["DealerEmail"] = dealer[9];
                            dealerinfo["Distributor"] = dealer[10];
                        }
                        // Both the found and the not-found results reach the callback on the
                        // worker thread.
                        _onDealerNumberCheckResult(_success, dealerinfo);

                    }
                }

                
            }
            catch (Exception ex)
            {
                // Network, HTTP, JSON and index errors all end here and are passed on as the
                // message plus the exception.
                Logging.Log.DebugException("Error registering.", ex);
                _onError(ex.Message, ex);

            }


        }



        #endregion
    }
}
