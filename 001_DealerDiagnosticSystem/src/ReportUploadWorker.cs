/*
 * Uploads one file in the background to the URL in the ReportUploadUrl setting, sending vehicle,
 * registration, dealer and brand values as query-string parameters. The constructor starts the
 * work immediately. The worker thread records its outcome in _success, _web_errmsg and _ex, and
 * the completion handler reads those fields to decide which callback to raise. After reporting,
 * the object unhooks its handlers and disposes itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace DealerDiagnosticSystem
{
    public class ReportUploadWorker : IDisposable
    {
        // this is the error event used to notify clients
        public delegate void OnErrorDel(string errmsg, Exception e);
        public delegate void OnResultDel(bool complete, string errorstring);
        protected OnErrorDel _onError;
        protected OnResultDel _onResult;

        // most of the work done by worker thread - the correct way to talk to UI thread.
        protected BackgroundWorker _backgroundWorker;
        /// <summary>
        /// Exception caught on the worker thread and handed to the completion handler; null means
        /// the upload and response parsing finished without throwing.
        /// </summary>
        protected Exception _ex;
        protected bool disposed = false;
        /// <summary>
        /// Becomes true only when the server's JSON reply has result equal to "OK".
        /// </summary>
        protected bool _success;
        protected string _filespec;
        private string _vin;
        private string _vehicle_id;
        private string _registration_guid;
        private string _dealer_number;

        /// <summary>
        /// Holds the server's "message" text when result is not "OK"; stays empty when an exception
        /// occurred.
        /// </summary>
        protected string _web_errmsg = "";

        public ReportUploadWorker(OnErrorDel onerror, OnResultDel onresult, string filespec, string vin, string vehicle_id, string registration_guid, string dealer_number)
        {
            _filespec = filespec;
            _vin = vin;
            _vehicle_id = vehicle_id;
            _registration_guid = registration_guid;
            _dealer_number = dealer_number;

            if (onerror != null)
            {
                _onError += onerror.Invoke;
            }

            if (onresult != null)
            {
                _onResult += onresult.Invoke;
            }

            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.WorkerSupportsCancellation = true;

            _backgroundWorker.DoWork += new DoWorkEventHandler(_backgroundWorker_DoWork);
            _backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_backgroundWorker_RunWorkerCompleted);
            // The upload begins here, so every field above must already be assigned before this
            // call.
            _backgroundWorker.RunWorkerAsync();
        }

        public void Cancel()
        {
            if (_backgroundWorker != null)
            {
                _backgroundWorker.CancelAsync();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region Private Methods and Subroutines

        /// <summary>
        /// Called by .Net thread runtime, runs in its own thread. Do not let exceptions fly 
        /// thru here, catch them and set the exception to our member so it can be picked up when
        /// we call _backgroundWorker_RunWorkerCompleted.
        /// </summary>
         private void _backgroundWorker_DoWork(object sender, DoWorkEventArgs ev)
        {
             // A thread's name can be set only once and pool threads are reused, so a thread that
             // already has a name is left alone.
             if (System.Threading.Thread.CurrentThread.Name == null)
            {
                System.Threading.Thread.CurrentThread.Name = "ReportUploadWorker";
            }

            try
            {
                WebClient webclient = new WebClient();
                webclient.Encoding = Encoding.UTF8;

                NameValueCollection nameValueCollection = new NameValueCollection();
                nameValueCollection.Add("vin",_vin);
                nameValueCollection.Add("vehicle_id",_vehicle_id);
                nameValueCollection.Add("registration_guid",_registration_guid);
                nameValueCollection.Add("dealer_number",_dealer_number);
                nameValueCollection.Add("brand",App.Brand);
                // The values travel in the query string, while UploadFile sends the file itself as
                // a multipart POST body.
                webclient.QueryString = nameValueCollection;
                string url = Properties.Settings.Default.ReportUploadUrl;
                byte[] response_body = webclient.UploadFile(url, _filespec);
                // The response is only parsed when a result callback is registered; without one,
                // _success stays false even if the upload succeeded.
                if (_onResult != null)
                {
                    // The body is decoded as ASCII into a string dictionary; a non-JSON body or a
                    // missing "result" key throws here and ends up in _ex.
                    Dictionary<string, string> response_dict = (Dictionary<string, string>)JsonConvert.DeserializeObject(Encoding.ASCII.GetString(response_body, 0, response_body.Length), typeof(Dictionary<string, string>));
                    if (response_dict["result"].Equals("OK"))
                    {
                        _success = true;
                    }
                    else
                    {
                        // A reply that is not OK and lacks a "message" key also throws and is
                        // caught below.
                        _web_errmsg = response_dict["message"];
                    }
                }
            }
            catch (Exception e)
            {
                App.Log.DebugException("Error Uploading Report.", e);
                _ex = e;
            }
        }

        /// <summary>
        /// Called when worker DoWork event is complete. This runs in the UI thread owned by whomever instantiated the ReportUploadWorker.
        /// </summary>
        protected void _backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // After an exception, the error callback receives the server message (normally still
            // empty) together with the exception, and the result callback is skipped.
            if (!_success && _ex != null && _onError != null)  // App error occurred filling in our Event args
            {
                _onError(_web_errmsg, _ex);  // App event call
            }

            // The result callback fires only when nothing threw. For example, a reply of result
            // "FAIL" with message "bad vin" leads to _onResult(false, "bad vin").
            if (_ex == null && _onResult != null)
            {
                _onResult(_success, _web_errmsg);
            }

            _backgroundWorker.DoWork -= new DoWorkEventHandler(_backgroundWorker_DoWork);
            _backgroundWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_backgroundWorker_RunWorkerCompleted);
            // Because the object disposes itself here, callers need not dispose it, and a later
            // Dispose call does nothing thanks to the disposed flag.
            Dispose();
        }


        #endregion

        #region Dispose

        protected void Dispose(bool disposing)
        {
            // This flag makes repeated Dispose calls harmless, including the self-disposal after
            // completion followed by a caller's own Dispose.
            if (!disposed)
            {
                if (disposing)
                {
                    if (_backgroundWorker != null)
                    {
                        _backgroundWorker.Dispose();
                    }
                }

                disposed = true;
            }
        }

        #endregion
    }
}
