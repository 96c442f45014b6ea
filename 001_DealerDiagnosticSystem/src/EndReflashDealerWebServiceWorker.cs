/*
 * Reports the end of a reflash to a web service by sending vin, state, reflashfilesid and the
 * registration and session guids as query parameters. The constructor keeps the caller's callbacks
 * in fields, adds them to the inherited delegates and starts the worker. The work method calls the
 * result callback with a success flag and a message, or the error callback on an exception, and
 * then removes both callbacks again.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using System.Collections.Generic;
using System.Net;
using System.IO;
using Newtonsoft.Json;

namespace DealerDiagnosticSystem
{
    class EndReflashDealerWebServiceWorker : DealerWebServiceWorkerBase
    {
        /// <summary>
        /// Kept so the same target and method can be removed from the inherited delegates at the
        /// end of the work method.
        /// </summary>
        private OnErrorDel _onEndError;
        private OnResultDel _onEndResult;

        public EndReflashDealerWebServiceWorker(Dictionary<string, string> postinfo, OnErrorDel onerror, OnResultDel onresult)
        {
            _onEndError = onerror;
            _onEndResult = onresult;
            _postinfo = postinfo;
            _onError += new OnErrorDel(_onEndError.Invoke);
            _onResult += new OnResultDel(_onEndResult.Invoke);

            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += new DoWorkEventHandler(_backgroundWorker_DoWork);
            _backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_backgroundWorker_RunWorkerCompleted);
            _backgroundWorker.RunWorkerAsync();
        }

        protected override void _backgroundWorker_DoWork(object sender, DoWorkEventArgs ev)
        {
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "EndReflashDealerWebServiceWorker";

            try
            {
                // Create a request using a URL that can receive a post. 
                string the_url = DealerDiagnosticSystem.Properties.Settings.Default.EndReflashUrl;
                // All five keys must be present in postinfo, or the indexer throws and the error
                // callback runs. The values are inserted without escaping.
                the_url = the_url + @"?vin=" + _postinfo["vin"] + @"&state=" + _postinfo["state"] + @"&reflashfilesid=" + _postinfo["reflashfilesid"] + @"&registration_guid=" + _postinfo["registration_guid"] + @"&session_guid=" + _postinfo["session_guid"];
                // No Method is set, so HttpWebRequest sends its default GET.
                HttpWebRequest request = (HttpWebRequest)(WebRequest.Create(the_url));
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

                if (response_array == null)
                {
                    _ex = new Exception("Service is down.");
                    return;
                }
                else
                {
                    // Reading element 1 here means a one-element reply throws before the status
                    // check and is reported through the error callback.
                    Logging.Log.Trace("ACEndReflashService.EndReflash(" + _postinfo["vin"] + @", " + _postinfo["state"] + @", " + _postinfo["reflashfilesid"] + @"" + _postinfo["registration_guid"] + @"" + _postinfo["session_guid"] + ") responded with " + response_array[0] + ", " + response_array[1]);
                    // Is it OK?
                    string status = response_array[0];
                    if (!status.Equals("OK"))
                    {
                        _success = false;
                        _web_errmsg = "Error response from message service in EndReflashDealerWebServiceWorker_backgroundWorker_DoWork:" + status;
                        _onResult.Invoke(_success, _web_errmsg);
                    }
                    else
                    {
                        _success = true;
                        // On OK the second element is passed as the message.
                        _onResult.Invoke(_success, response_array[1]);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error EndReflashDealerWebServiceWorker.", ex);
                _ex = ex;
                _onError(ex.Message, ex);
            }

            // Removal works because delegates with the same target and method compare equal. It
            // runs after both the success path and the exception path, but the null-reply return
            // above skips it.
            _onError -= new OnErrorDel(_onEndError.Invoke);
            _onResult -= new OnResultDel(_onEndResult.Invoke);
        }
    }
}
