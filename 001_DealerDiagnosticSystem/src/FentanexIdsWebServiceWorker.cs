/*
 * Fetches software ids for the stored dealer number from a web service and writes each one to the
 * local database. The constructor binds the callbacks and starts a BackgroundWorker. Its work
 * method issues the request and expects a JSON string array with a status first and
 * comma-separated entries after it. It calls UpdateFentanexSoftwareId once for each well-formed
 * entry. The result callback receives _web_errmsg, which is empty on success and holds the status
 * text otherwise, while exceptions go to the error callback.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using System.Net;
using System.IO;
using Newtonsoft.Json;

namespace DealerDiagnosticSystem
{
    class FentanexIdsWebServiceWorker : DealerWebServiceWorkerBase
    {
        /// <summary>
        /// Hides the inherited OnResultDel within this class. The result callback receives only an
        /// error text.
        /// </summary>
        public delegate void OnResultDel(String result);
        private FentanexIdsWebServiceWorker.OnResultDel _onFentanexIdsResult;

        public FentanexIdsWebServiceWorker(OnErrorDel onerror, OnResultDel onresult)
        {
            _onError += new OnErrorDel(onerror.Invoke);
            _onFentanexIdsResult += new FentanexIdsWebServiceWorker.OnResultDel(onresult.Invoke);

            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += new DoWorkEventHandler(_backgroundWorker_DoWork);
            _backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_backgroundWorker_RunWorkerCompleted);
            _backgroundWorker.RunWorkerAsync();
        }

        protected override void _backgroundWorker_DoWork(object sender, DoWorkEventArgs ev)
        {
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "FentanexIdsWebServiceWorker";

            // Reset first so that a successful run reports an empty string to the result callback.
            _web_errmsg = "";
            Logging.Log.Debug("FentanexIdsWebServiceWorker doWork");
            try
            {
                // Create a request using a URL that can receive a post. 
                string theDealerNumber = SystemInfo.StoredSysInfo()["DealerNumber"];
                Logging.Log.Debug("FentanexIdsWebServiceWorker doWork calling FentanexIdsUrl with dealer number "+theDealerNumber);
                // The dealer number is appended to the query string without escaping.
                HttpWebRequest request = (HttpWebRequest)(WebRequest.Create(DealerDiagnosticSystem.Properties.Settings.Default.FentanexIdsUrl+"?dealernumber="+theDealerNumber));
                request.Timeout = 100000;
                // Set the Method property of the request to GET.
                request.ContentType = "application/json";
                // Get the response.
                WebResponse response = request.GetResponse();
                string[] response_array = null;

                // Get the stream containing content returned by the server.
                string responseFromServer;
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    responseFromServer = sr.ReadToEnd();
                }
                response_array = JsonConvert.DeserializeObject<string[]>(responseFromServer);
                Logging.Log.Debug("FentanexIdsWebServiceWorker doWork returned");
                // A JSON null body gives a null array, and string.Join then throws
                // ArgumentNullException. That case is therefore reported through the error
                // callback rather than the result callback.
                Logging.Log.Trace("FentanexIdsWebServiceWorker(" + theDealerNumber + ") responded with " + string.Join(", ", response_array));
                // Is it OK?
                string status = response_array[0];
                if (!status.Equals("OK"))
                {
                    _web_errmsg = "Error response from message service in FentanexIds:" + status;
                }
                else
                {
                    // Otherwise we have m_number, corporation#, username
                    int count;
                    // Index 0 is the status, so entries start at 1.
                    for (count = 1; count < response_array.Length; ++count)
                    {
                        // Each entry must be "name,corporation,id"; entries without exactly two
                        // commas are skipped. For "abc, 12, 345" the call is
                        // UpdateFentanexSoftwareId(345, "abc", "12").
                        string[] strings = response_array[count].Split(new char[]{','});
                        if (strings.Length == 3)
                        {
                            //Store in local database
                            Logging.Log.Debug("UpdateFentanexSoftwareId("+strings[2].Trim()+","+strings[0].Trim()+","+strings[1].Trim()+")");
                            // int.Parse throws on a non-numeric third part, which ends the loop.
                            // Entries already stored stay in the database, later ones are skipped,
                            // and the error callback runs instead of the result callback.
                            App.TheDataLayer.UpdateFentanexSoftwareId(int.Parse(strings[2].Trim()), strings[0].Trim(), strings[1].Trim());
                        }
                    }
                }
                _onFentanexIdsResult.Invoke(_web_errmsg);
                return;
            }
            catch (Exception ex)
            {
                _web_errmsg = ex.Message;
                Logging.Log.DebugException("Error in FentanexIds.", ex);
                // Here only the error callback runs. If the result callback itself throws, that
                // exception also lands here, so both callbacks run.
                _onError.Invoke(_web_errmsg, ex);
            }
        }
    }
}
