/*
 * Downloads one URL to a local file in the background and reports progress, success and failure
 * through delegates the caller supplies. The constructor picks a random temporary path and wires
 * up a BackgroundWorker. Start runs DoWork, which starts an asynchronous WebClient download into
 * the temporary file and returns without waiting for it. When the WebClient reports completion on
 * failure, the callback deletes the partial temporary file and raises the error delegate. On
 * success it copies the temporary file over DestPath, raises the success delegate and then deletes
 * the temporary file. Dispose cancels both the WebClient and the worker.
 */
using System;
using System.Net;
using System.ComponentModel;
using System.IO;


namespace DealerDiagnosticSystem
{
    class Downloader : IDisposable
    {
        /// <summary>
        /// Set by Dispose(bool), so every later Dispose call returns at once.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Only InProgress and Done are ever passed to the progress delegate by this class.
        /// </summary>
        public enum DownloadState
        {
            None,
            InProgress,
            Done,
            Error
        };

        /// <summary>
        /// Success downloading
        /// </summary>
        private bool _success;

        /// <summary>
        /// File path to download (url)
        /// </summary>
        private string _url;

        /// <summary>
        /// Destination path to save
        /// </summary>
        private string _destpath;

        /// <summary>
        /// Temporary path for the downloading file
        /// </summary>
        private string _tmpdestpath;

        /// <summary>
        /// A new instance is created on each DownloadFile call, and Dispose cancels and disposes
        /// whichever instance is current.
        /// </summary>
        private WebClient _webclient;

        /// <summary>
        /// Holds the latest failure, whether from starting the download, from the transfer or from
        /// the copy to DestPath, and is handed to the error delegate.
        /// </summary>
        private Exception _ex;

        /// <summary>
        /// Used only to start the download off the caller's thread. Its DoWork finishes as soon as
        /// the WebClient transfer has begun.
        /// </summary>
        private BackgroundWorker _downloadBackgroundWorker;
        /// <summary>
        /// stateProgress is a percentage from 0 to 100, converted from the WebClient's integer
        /// ProgressPercentage.
        /// </summary>
        public delegate void SetProgressDel(DownloadState state, float stateProgress);
        private SetProgressDel _setProgress;
        public delegate void OnDownloadErrorDel(Downloader sender, Exception e);
        private OnDownloadErrorDel _onDownloadError;
        public delegate void OnDownloadSuccessDel();
        private OnDownloadSuccessDel _onDownloadSuccess;

        /// <summary>
        /// File url to be download
        /// </summary>
        public string URL { get { return _url; } set { _url = value; } }

        /// <summary>
        /// Destination path of the downloaded file.
        /// This downloader use temporary file to download.
        /// </summary>
        public string DestPath { get { return _destpath; } set { _destpath = value; } }

        /// <summary>
        /// Null callbacks are skipped and leave their fields null, which every call site checks
        /// before invoking. DoWork reads URL and DestPath through the properties, so they can still
        /// be changed before Start.
        /// </summary>
        public Downloader(string url, string destpath,  SetProgressDel progress, OnDownloadErrorDel ondownloaderror, OnDownloadSuccessDel ondownloadsuccess)
        {
            _url = url;
            _destpath = destpath;
            if(progress!=null) _setProgress += progress.Invoke;
            if (ondownloaderror != null) _onDownloadError += ondownloaderror.Invoke;
            if (ondownloadsuccess != null) _onDownloadSuccess += ondownloadsuccess.Invoke;

            // GetTempPath ends with a directory separator, so plain concatenation yields a file
            // inside the temp folder. Nothing is created here; the download creates the file.
            _tmpdestpath = System.IO.Path.GetTempPath() + System.IO.Path.GetRandomFileName();
            _downloadBackgroundWorker = new BackgroundWorker();
            // Without this, the CancelAsync call in Dispose would throw InvalidOperationException.
            _downloadBackgroundWorker.WorkerSupportsCancellation = true;
            _downloadBackgroundWorker.DoWork += new DoWorkEventHandler(_downloadBackgroundWorker_DoWork);
            _downloadBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_downloadBackgroundWorker_RunWorkerCompleted);
        }

        /// <summary>
        /// RunWorkerAsync throws InvalidOperationException while the worker is still busy. Because
        /// DoWork returns right after starting the transfer, the worker is normally idle again long
        /// before the download ends.
        /// </summary>
        public void Start()
        {
            _downloadBackgroundWorker.RunWorkerAsync();
        }

#region "BackgroundWorker"
        /// <summary>
        /// Runs on a worker thread and only starts the transfer. The two lambdas below run later,
        /// when the WebClient raises its progress and completion events.
        /// </summary>
        private void _downloadBackgroundWorker_DoWork(object sender, DoWorkEventArgs ev)
        {
            try
            {
                this.DownloadFile(
                    this.URL,

                    this._tmpdestpath,

                    progresschange =>
                    {
                        // Called for each WebClient progress event. For example, a progress of 42
                        // is reported as InProgress with 42f.
                        if(_setProgress!=null)_setProgress(DownloadState.InProgress, (float)(progresschange.ProgressPercentage)); 
                    },

                    transfercomplete =>
                    {
                        // A transfer error leaves a partial or empty temporary file. It is removed
                        // here so it does not linger in the temp folder.
                        if (transfercomplete.Error != null)
                        {
                            Logging.Log.DebugException("Error downloading " + URL, transfercomplete.Error);
                            _ex = transfercomplete.Error;
                            
                            //Delete temporary download file if error.
                            try
                            {
                                if (File.Exists(_tmpdestpath))
                                {
                                    File.Delete(_tmpdestpath);
                                }
                            }
                            catch(Exception e)
                            {
                                // A failed delete is only logged, so the error delegate still runs
                                // below.
                                Logging.Log.DebugException("File access error in _downloadBackgroundWorker_DoWork ", e);
                            }
                            if(_onDownloadError!=null)_onDownloadError(this, _ex);
                        }
                        else
                        {

                            Logging.Log.Trace(URL + " successfully downloaded.");

                            // Done is reported before the copy, so a failing copy can still
                            // produce an error callback after a Done report.
                            if (_setProgress != null) _setProgress(DownloadState.Done, 100);

                            //Move temporary file to destination path
                            try
                            {
                                // The overwrite flag replaces any existing file at DestPath. The
                                // success delegate runs before the temporary file is deleted, so
                                // an exception from that delegate or from the delete lands in the
                                // catch and also raises the error delegate.
                                File.Copy(_tmpdestpath, DestPath, true);
                                _success = true;
                                if (_onDownloadSuccess != null) _onDownloadSuccess();
                                File.Delete(_tmpdestpath);
                            }
                            catch(Exception e)
                            {
                                Logging.Log.DebugException("File access error in _downloadBackgroundWorker_DoWork on download complete ", e);
                                _ex = e;
                                if (_onDownloadError != null) _onDownloadError(this, _ex);
                            }
                        }
                    });

            }
            catch (Exception e)
            {
                // Catches failures while starting the download, such as a URL that new Uri
                // rejects. Failures during the transfer arrive through the completion lambda
                // instead.
                Logging.Log.DebugException("Error downloading " + URL, e);
                _ex = e;
                if (_onDownloadError != null) _onDownloadError(this, _ex);
            }
        }

        /// <summary>
        /// Runs once DoWork returns, which is when the download has started rather than finished,
        /// so the logged _success is usually still false.
        /// </summary>
        private void _downloadBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Logging.Log.Trace("_downloadBackgroundWorker_RunWorkerCompleted, _success=" + _success.ToString());
        }
#endregion

        /// <summary>
        /// Subscribes the two callbacks before calling DownloadFileAsync so no event is missed.
        /// DownloadFileAsync returns immediately, leaving the transfer running in the background.
        /// </summary>
        private void DownloadFile(string url, string localFilename, Action<DownloadProgressChangedEventArgs> progressChanged, Action<AsyncCompletedEventArgs> downloadFinished)
        {
            _webclient = new WebClient();
            _webclient.DownloadProgressChanged += (sener, e) => progressChanged(e);
            _webclient.DownloadFileCompleted += (sener, e) => downloadFinished(e);
            _webclient.DownloadFileAsync(new Uri(url), localFilename);
            Logging.Log.Debug("DownloadFile " + url);
         }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cancelling before disposing asks an in-flight WebClient transfer and the worker to stop.
        /// The cancelled transfer's completion is still delivered through the callback wired in
        /// DownloadFile.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (this.disposed) return;
            if (disposing)
            {
                if (_webclient != null)
                {
                    _webclient.CancelAsync();
                    _webclient.Dispose();
                }
                if (_downloadBackgroundWorker != null)
                {
                    _downloadBackgroundWorker.CancelAsync();
                    _downloadBackgroundWorker.Dispose();
                }
            }
            this.disposed = true;
        }
    };
}
