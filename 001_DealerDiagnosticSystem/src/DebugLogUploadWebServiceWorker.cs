/*
 * Uploads a caller-supplied byte array through App.TheLogUploadService on a BackgroundWorker that
 * the constructor starts at once. The work method invokes neither callback itself. It only records
 * a failure in _ex, either when Upload returns null or when Upload throws, and the returned guid
 * is only checked for null.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DealerDiagnosticSystem
{
    class DebugLogUploadWebServiceWorker : DealerWebServiceWorkerBase
    {
        private byte[] _data;

        public DebugLogUploadWebServiceWorker(OnErrorDel onerror, OnResultDel onresult, byte[] data)
        {
            _data = data;
            // Either callback may be null, and only the non-null ones are added to the inherited
            // delegate fields.
            if (onerror != null)
                _onError += new OnErrorDel(onerror.Invoke);
            if (onresult != null)
                _onResult += new OnResultDel(onresult.Invoke);

            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += new DoWorkEventHandler(_backgroundWorker_DoWork);
            _backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_backgroundWorker_RunWorkerCompleted);
            _backgroundWorker.RunWorkerAsync();
        }

        protected override void _backgroundWorker_DoWork(object sender, DoWorkEventArgs ev)
        {
            // Thread pool threads are reused and a thread's name can be set only once, so the name
            // is assigned only while it is still unset.
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "DebugLogUploadWebServiceWorker";

            try
            {
                String guid = App.TheLogUploadService.Upload("CATT II",_data);

                // Get the response.
                if (guid == null)
                {
                    _ex = new Exception("Service is down.");
                    return;
                }
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error Uploading Log.", ex);
                _ex = ex;
                return;
            }
        }
    }
}
