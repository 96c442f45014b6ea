/*
 * Provides the shared base for ECU reflash operations. Subclasses supply the unit, ECU, thread,
 * flash type, state flags, progress and error events, and the DoFlash routine. BeginFlash runs
 * DoFlash on a new background thread, and AbortFlash stops that thread. The image-loading hooks do
 * nothing here and are meant to be overridden. AllFFs tests whether a block holds only 0xFF bytes,
 * and the private disposal path aborts the thread once.
 */
using System;
using System.Linq;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

using PRIVIVAN;
using DealerDiagnosticSystem.Models.ECU;

using NLog;

namespace DealerDiagnosticSystem
{
    public abstract class ReflashBase : IReflash
    {
        #region Abstract Members
        public abstract Unit_Type UnitType { get; set; }
        public abstract IECU ecu { get; set; }
        public abstract Thread refThread { get; set; } 
        public abstract FlashType Type { get; set; }
        public abstract bool FlashInProgress { get; }
        public abstract bool Disposed { get; set; }
        #endregion

        #region Events
        public abstract event ProgressHandler Progress;
        public abstract event ErrorHandler Error;
        #endregion
        #region Virtual Members

        public virtual string CalName       // name of calibration for concatenated SID 4 flashing.
        {
            get;
            set;
        }

        /// <summary>
        /// If an earlier flash thread is still alive, it is aborted and joined with no timeout, so
        /// this call blocks until that thread ends before the new one starts.
        /// </summary>
        public virtual void BeginFlash()
        {
            if (refThread != null)
            {
                if (refThread.IsAlive)
                {
                    refThread.Abort();
                    refThread.Join();
                }
            }

            // refThread is replaced before Start, so later calls to AbortFlash or Dispose act on
            // this new thread.
            refThread = new Thread(new ThreadStart(DoFlash));
            refThread.Name = "ReflashBase.DoFlash";
            refThread.Start();
        }

        public abstract void DoFlash();

        public virtual void AbortFlash()
        {
            if (refThread != null)
            {
                refThread.Abort();
                // The join waits at most 500 ms, so the thread may still be running when this
                // method returns.
                refThread.Join(500);
            }
        }

        /// <summary>
        ///  Most ECU's require one file to flash.  Some ECU's require both app/cal and SBOOT.  Set flashtype to do both files.
        /// </summary>
        public virtual void LoadImgFile(string fileName)
        {
        }

        public virtual void LoadImgFile(string fileName, FlashType filetype = FlashType.AppAndCal) { }

        /// <summary>
        /// Sets the app/cal and SBOOT RflsResults to be programmed to the ECU.
        /// </summary>
        /// <param name="fileName">fileName = "baseimagename-appandcal-SBOOT.img" </param>
        public virtual void SetFlashImage(string calName, string outFileName = "") { }

        #endregion

        #region Data Manipulation
        /// <summary>
        /// An empty array returns true.
        /// </summary>
        public bool AllFFs(byte[] data)     // used for empty address blocks
        {
            foreach (byte b in data)
                if (b != 0xff) return false;

            return true;
        }
        /// <summary>
        /// This checks indices start through start+length-1. For example, start 4 and length 4
        /// checks indices 4 to 7, and a length of zero returns true.
        /// </summary>
        public bool AllFFs(byte[] data, int start, int length)     // used for empty address blocks
        {
            for (int i = start; i < start + length; i++)
            {
                if (data[i] != 0xff) return false;
            }

            return true;
        }
        #endregion


        #region IDisposable Members

        private void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Because of this guard, a second dispose call does nothing.
            if (!Disposed)
            {
                if (disposing)
                {
                    if (this.refThread != null)
                        this.refThread.Abort();
                }

                Disposed = true;
            }
        }
        #endregion
    }
}
