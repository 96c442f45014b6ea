using System;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using System.Net;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Logs in with a registration guid and feature-lock credentials and reports the outcome
    /// through the result callback, never through the error callback.
    /// </summary>
    class FeatureLockAuthorizationDealerWebServiceWorker : DealerWebServiceWorkerBase
    {
        private string _reg_guid;
        private string _username;
        private string _password;
        private Boolean _authorized;
        private OnResultDel _onAuthResult;
        public delegate void OnResultDel(string authorized, string featurelock, DateTime expiration);

        /// <summary>
        /// The worker starts as soon as it is constructed, so both callbacks must be non-null; a
        /// null onerror or onresult throws here before any request is sent.
        /// </summary>
        public FeatureLockAuthorizationDealerWebServiceWorker(string regguid, string username, string password, OnErrorDel onerror, OnResultDel onresult)
        {
            _reg_guid = regguid;
            _username = username;
            _password = password;
            _onError += new OnErrorDel(onerror.Invoke);
            _onAuthResult += new OnResultDel(onresult.Invoke);

            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += new DoWorkEventHandler(_backgroundWorker_DoWork);
            _backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_backgroundWorker_RunWorkerCompleted);
            _backgroundWorker.RunWorkerAsync();
        }

        protected override void _backgroundWorker_DoWork(object sender, DoWorkEventArgs ev)
        {
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "FeatureLockAuthorizationDealerWebServiceWorker";

            try
            {
                // Create a request using a URL that can receive a post. 
                HttpWebRequest request = (HttpWebRequest)(WebRequest.Create(DealerDiagnosticSystem.Properties.Settings.Default.FeatureLockAuthenticateUrl));
                request.Timeout = 100000;
                // Set the Method property of the request to POST.
                request.Method = "POST";
                // Create POST data and convert it to a byte array.
                request.ContentType = "application/x-www-form-urlencoded";
                // We need to count how many bytes we're sending.
                // Post'ed Faked Forms should be name=value&anothername=value
                ASCIIEncoding encoding = new ASCIIEncoding();
                // Only the password is escaped; the guid and username go into the form body as
                // they are, so an '&' or '=' in either would split or shift the fields the server
                // reads.
                string buffer = @"registration_guid=" + _reg_guid + @"&featurelock_username=" + _username + @"&featurelock_password=" + Uri.EscapeDataString(_password);
                // ASCIIEncoding turns every non-ASCII character into '?', which the escaped
                // password cannot contain but the guid and username can.
                byte[] data = encoding.GetBytes(buffer);
                request.ContentLength = data.Length;

                // Get the request stream.
                Stream stream = request.GetRequestStream();

                // Write the data to the request stream.
                stream.Write(data, 0, data.Length);
                // Close the Stream object.
                stream.Close();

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

                // A body of "null" gives a null array; in that case neither callback runs and the
                // completion handler reports _ex.
                if (response_array == null)
                {
                    _ex = new Exception("Service is down.");
                    return;
                }

                // Assumes at least two elements; a one-element reply throws here and is reported
                // as an ERROR result with the exception message.
                Logging.Log.Trace("ACFeatureLockAuthorizationService.FeatureLockAuthorize(" + _username + ", ****) responded with " + response_array[0] + ", " + response_array[1]);
                // Is it OK?
                string status = response_array[0];
                if (!status.Equals("OK"))
                {
                    _web_errmsg = "Error response from message service in _backgroundWorker_DoWork:" + status;
                    _authorized = false;
                }
                else
                {
                    _authorized = true;
                }

                if (_authorized)
                {
                    string fl = response_array[1];
                    // An OK reply must carry a third element with a parsable date, otherwise the
                    // parse fails and the catch reports ERROR instead.
                    DateTime dnull = DateTime.Parse(response_array[2].ToString());


                    _onAuthResult.Invoke("OK", fl, dnull);
                }
                else
                {
                    // On a non-OK status the message goes in the featurelock slot and the
                    // expiration is the current time, so callers must check the first argument
                    // before using the other two.
                    _onAuthResult.Invoke("ERROR", _web_errmsg, DateTime.Now);
                }
                return;
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error authorizing.", ex);
                _authorized = false;
                _onAuthResult.Invoke("ERROR", ex.Message, DateTime.Now);
                return;
            }
        }

    }
}
