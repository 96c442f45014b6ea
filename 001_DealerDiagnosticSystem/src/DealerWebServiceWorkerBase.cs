using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Base of the dealer web-service workers: each one builds its BackgroundWorker, hooks
    /// _backgroundWorker_DoWork and _backgroundWorker_RunWorkerCompleted and starts it in its
    /// constructor; DoWork reports through _onError/_onResult or the worker's own delegates.
    /// </summary>
    public abstract class DealerWebServiceWorkerBase : IDisposable
    {
        protected OnErrorDel _onError;
        protected OnResultDel _onResult;

        protected BackgroundWorker _backgroundWorker;
        protected Exception _ex;
        protected bool _success;
        protected string _web_errmsg = "";
        protected Dictionary<string, string> _postinfo;
        protected bool disposed = false;

        protected abstract void _backgroundWorker_DoWork(object sender, DoWorkEventArgs ev);

        /// <summary>
        /// Runs on the thread that built the worker. An exception that escaped DoWork, or else a
        /// failure DoWork stored in _ex, goes to _onError; then the worker unhooks its handlers
        /// and disposes itself.
        /// </summary>
        protected void _backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                _ex = e.Error;
                if (_onError != null)
                    _onError(e.Error.Message, e.Error);
            }
            else if (!_success && _ex != null && _onError != null)
            {
                _onError(_web_errmsg, _ex);
            }
            _backgroundWorker.DoWork -= _backgroundWorker_DoWork;
            _backgroundWorker.RunWorkerCompleted -= _backgroundWorker_RunWorkerCompleted;
            Dispose();
        }

        /// <summary>
        /// Keeps the printable ASCII characters of a value read from an ECU (dropping padding
        /// and control bytes) and trims it.
        /// </summary>
        protected string SanitizeStringValue(string value)
        {
            if (value == null)
                return "";
            return new string(value.Where(c => c >= ' ' && c <= '~').ToArray()).Trim();
        }

        public void Cancel()
        {
            if (_backgroundWorker != null)
                _backgroundWorker.CancelAsync();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing && _backgroundWorker != null)
                    _backgroundWorker.Dispose();
                disposed = true;
            }
        }
    }
}
