/*
 * Reflashes an ECU over ISO 14229 (UDS) services from a HEX image laid out as two fixed memory
 * pages. LoadImgFile must run first: it defines the pages and fills them from a file or stream.
 * DoFlash then enters session 0x02, unlocks security with a seed and computed key, erases and
 * programs page 0 and/or page 1 depending on the flash type, and returns to session 0x01.
 * Programming a page means RequestDownload, numbered TransferData blocks and RequestTransferExit,
 * then an ECU-side CRC-32 check. The fields totalBytes, bytesWritten and ovrProgress carry state
 * between the erase, program and verify calls of one DoFlash run, and all progress goes through
 * one deduplicating method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;

using System.Threading;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;

namespace DealerDiagnosticSystem
{
    public class SCMReflash:ReflashBase
    {
        #region Local Variables

        /// <summary>
        /// Used as the first argument of Iso14229SendAndWait for most requests; session change,
        /// erase polling and TransferData pass their own values (500, 1500, 3000).
        /// </summary>
        protected const int stdCmdTimeout = 1000;

        #endregion Local Variables

        #region Protected Members

        protected Models.ECU.IECU _ecu;
        protected Thread _refThread;
        protected bool _disposed;
        protected HexFile hexFile;
        /// <summary>
        /// ovrProgress is the overall percentage reached so far, which the next stage starts from.
        /// totalBytes is the byte count of the pages this run will write. bytesWritten is the sum
        /// of pages already finished, so per-page progress can be shown against the whole run.
        /// </summary>
        protected int ovrProgress, totalBytes, bytesWritten;

        /// <summary>
        /// Last values passed to Progress; progress() compares against them to skip repeat reports.
        /// </summary>
        protected int lastReportedCurrentProgress;
        protected int lastReportedOverallProgress;
        protected flashState lastReportedStateProgress;
        FlashType flashType;
        protected bool flashInProgress;

        #endregion Protected Members

        #region ReflashBase Overriden Methods/Events

        public override event ProgressHandler Progress;
        public override event ErrorHandler Error;

        public SCMReflash(Models.ECU.IECU theecu)
            : base()
        {
            ecu = theecu;
        }

        public SCMReflash(Models.ECU.IECU ecu, string fileName)
            : this(ecu)
        {
            LoadImgFile(fileName);
        }

        public override FlashType Type
        {
            get { return flashType; }
            // Rejects AppOnly, so a flash type set through this property is FullFlash or CalOnly,
            // as far as the enum allows.
            set
            {
                if (value == FlashType.AppOnly)
                    throw new Exception("App Only flashes not supported.");
                flashType = value;
            }
        }

        public override Models.ECU.IECU ecu
        {
            get { return _ecu; }
            set { _ecu = value; }
        }

        public override Thread refThread
        {
            get { return _refThread; }
            set { _refThread = value; }
        }

        public override bool Disposed
        {
            get { return _disposed; }
            set { _disposed = value; }
        }

        /// <summary>
        /// Units type.
        /// </summary>
        public override Unit_Type UnitType
        {
            // Always reports NULL_UNIT; the setter discards any value.
            get
            {
                return Unit_Type.NULL_UNIT;
            }
            set
            {
            }
        }

        public override bool FlashInProgress
        {
            get { return flashInProgress; }
        }

        /// <summary>
        /// Load a HEX file for reflash.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="filetype"></param>
        public override void LoadImgFile(string fileName, FlashType filetype)
        {
            LoadImgFile(fileName);
        }

        /// <summary>
        /// Load a HEX file for reflash.
        /// </summary>
        /// <param name="fileName"></param>
        public override void LoadImgFile(string fileName)
        {
            // The pages are added before loading so the HEX data lands in them: page 0 spans
            // 0xC000 bytes from 0x10030000 and page 1 spans 0x400 bytes from 0x10036400, both with
            // fill byte 0xff. DoFlash reaches them by index, so their order matters.
            hexFile = new HexFile();
            hexFile.AddPage(new MemoryPage(
                0x10030000,
                0x0000C000,
                0xff,
                MemoryPage.MemoryType.Instructions));
            hexFile.AddPage(new MemoryPage(
                0x10036400,
                0x00000400,
                0xff,
                MemoryPage.MemoryType.Instructions));
            try
            {
                hexFile.LoadFile(fileName);
            }
            catch (Exception ex)
            {
                // Any load failure is rethrown as one exception whose message carries the cause
                // and which keeps it as the inner exception.
                throw (new Exception("Could not load HEX file: " + ex.Message, ex));
            }
        }

        /// <summary>
        /// Stream version of the loader; it must build the same two pages in the same order as the
        /// file version, because DoFlash relies on that layout.
        /// </summary>
        public virtual void LoadImgFile(System.IO.Stream stream)
        {
            hexFile = new HexFile();
            hexFile.AddPage(new MemoryPage(
                0x10030000,
                0x0000C000,
                0xff,
                MemoryPage.MemoryType.Instructions));
            hexFile.AddPage(new MemoryPage(
                0x10036400,
                0x00000400,
                0xff,
                MemoryPage.MemoryType.Instructions));
            try
            {
                hexFile.LoadFile(stream);
            }
            catch (Exception ex)
            {
                throw (new Exception("Could not load HEX file: " + ex.Message, ex));
            }
        }
        
        /// <summary>
        /// Runs the whole reflash synchronously and reports failure through the Error event instead
        /// of throwing. The overall percent for a full flash goes 0, 5, 10, erase, 20 to 85 for
        /// page 0, then 85 to 98 for page 1, then 100.
        /// </summary>
        public override void DoFlash()
        {
            ovrProgress = 0;
            totalBytes = 0;
            bytesWritten = 0;

            flashInProgress = true;
            try
            {
                progress(flashState.PreFlashStatus, 0, ovrProgress = 0);
                // supressError is true here, so a missing reply to the session request does not
                // stop the flash; a NACK still does.
                ChangeMode(0x02, true);
                progress(flashState.PreFlashStatus, 10, ovrProgress = 5);
                SecurityUnlock();
                if (flashType == FlashType.FullFlash || flashType == FlashType.AppOnly)
                {
                    // For a full flash the byte total is both page lengths, 0xC000 + 0x400 =
                    // 0xC400, so page 0 fills the current bar to about 97% and page 1 the rest.
                    foreach (MemoryPage p in hexFile.Pages)
                        totalBytes += (int)p.Length;

                    progress(flashState.PreFlashStatus, 100, ovrProgress = 10);

                    Erase(0xdf01);
                    progress(flashState.Write, 0, 20);
                    // Program sets ovrProgress to 85 when it finishes, which is where the page 1
                    // step below starts.
                    Program(hexFile.Pages[0], 20, 85);
                }
                else
                {
                    // CalOnly path: only page 1 is counted, and overall progress jumps to 20 so
                    // that programming page 1 spans 20 to 98.
                    totalBytes = (int)hexFile.Pages[1].Length;
                    progress(flashState.PreFlashStatus, 100, ovrProgress = 20);
                }

                if (flashType == FlashType.FullFlash || flashType == FlashType.CalOnly)
                {
                    Erase(0xdf02);
                    // Starts from ovrProgress: 85 after page 0, or 20 on the CalOnly path.
                    Program(hexFile.Pages[1], ovrProgress, 98);
                }

                Thread.Sleep(500);

                // supressError is false here, so if the ECU gives no reply to the return to
                // session 0x01, the run fails through Error.
                ChangeMode(0x01, false);

                progress(flashState.PostFlashStatus, 100, ovrProgress = 100);
            }
            catch (Exception ex)
            {
                flashInProgress = false;
                // A ThreadAbortException ends the run without raising Error; other failures go to
                // Error only if it has a subscriber.
                if (ex.GetType() != typeof(ThreadAbortException) && Error != null)
                    Error(ex, "");
            }
            flashInProgress = false;
        }

        #endregion ReflashBase Overriden Methods/Events
                
        #region ISet Tool Library Methods

        /// <summary>
        /// Sends DiagnosticSessionControl with the given session byte. A NACK always throws with
        /// the negative response code from the NACK payload. Other failures are only logged, and
        /// then throw only when supressError is false and no response arrived.
        /// </summary>
        protected void ChangeMode(byte mode, bool supressError)
        {

            Iso14229Packet respPkt = null;
            try
            {
                // Passes 4 as the first argument of SendAndWaitWithRetry, where every other
                // request in this class passes 0.
                App.TheTool.SendAndWaitWithRetry(4, new Action(() =>
                {
                    respPkt = ecu.Iso14229SendAndWait(500, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { mode });
                }));                
            }
            catch (NackException ne)
            {
                String msg = "ChangeMode was NAKed with code " + ne.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in ChangeMode." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in ChangeMode(). ", ex);
            }

            if (!supressError && respPkt == null)
                throw (new Exception("Could not enter mode " + mode.ToString("X2")));
        }

        /// <summary>
        /// Two-step SecurityAccess: subfunction 0x01 asks for a seed, and subfunction 0x02 sends
        /// back the key that makeVal computes from it. A NACK or a missing reply at either step
        /// throws.
        /// </summary>
        protected void SecurityUnlock()
        {
            Iso14229Packet respPkt = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, new Action(() =>
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.SecurityAccess, new byte[] { 0x01 });
                }));
            }
            catch (NackException ne)
            {
                String msg = "SecurityAccess was NAKed with code " + ne.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in SecurityAccess." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in SecurityUnlock() SecurityAccess request. ", ex);
            }

            if (respPkt == null)
                throw new Exception("No response to SecurityAccess request!");

            // The seed is read big-endian from payload bytes 1 to 4; with bytes 12 34 56 78 it is
            // 0x12345678.
            int seedVal = (respPkt.Payload[1] << 24) + (respPkt.Payload[2] << 16) + (respPkt.Payload[3] << 8) + respPkt.Payload[4];
            seedVal = makeVal(seedVal);

            respPkt = null;
            String respMessage = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, new Action(() =>
                {
                    // The key goes out big-endian after subfunction 0x02, the same byte order the
                    // seed came in.
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.SecurityAccess, new byte[] { 0x02, (byte)((seedVal & 0xFF000000) >> 24), (byte)((seedVal & 0xFF0000) >> 16), (byte)((seedVal & 0xFF00) >> 8), (byte)(seedVal & 0xFF) });
                }));             
            }
            catch (NackException ne)
            {
                String msg = "Unlock was NAKed with code " + ne.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in SecurityAccess." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in SecurityUnlock() Unlock request. ", ex);
                respMessage = ex.Message;
            }

            if (respPkt == null)
                throw (new Exception("No response to Unlock request. " + respMessage));
        }

        /// <summary>
        /// Starts the erase routine whose 16-bit identifier is sent high byte first, then polls its
        /// result. Each poll shows elapsed time against a 20-second budget, both as the current bar
        /// and as overall 10 to 20.
        /// </summary>
        protected void Erase(ushort type)
        {
            progress(flashState.Erase, 0, 10);

            Iso14229Packet respPkt = null;
            String respMessage = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, new Action(() =>
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, new byte[] { 0x01, (byte)((type >> 8) & 0xFF), (byte)(type & 0xFF) }); ;
                }));
            }
            catch (NackException ne)
            {
                String msg = "Start Erase was NAKed with code " + ne.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Erase." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in Erase()  Start Erase request. ", ex);
                respMessage = ex.Message;
            }
            if (respPkt == null)
                throw new Exception("No response to Erase request. " + respMessage);

            int startTime = Environment.TickCount;
            bool again = true;
            int progressVal;
            // Polls every 250 ms while the routine reports status 0x01, for up to 20000 ms of
            // elapsed ticks. A missing or NACKed status reply throws; running out of time just
            // leaves the loop.
            while (again && Math.Abs(Environment.TickCount - startTime) < 20000)
            {
                Thread.Sleep(250);

                respPkt = null;
                respMessage = "";
                
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, new Action(() =>
                    {
                        // RoutineControl subfunction 0x03 requests the routine's results; payload
                        // byte 3 carries the status.
                        respPkt = ecu.Iso14229SendAndWait(1500, 0, Iso14229Service.RoutineControl, new byte[] { 0x03, 0xff, 0x00 }); 
                    }));
                }
                catch (NackException ne)
                {
                    String msg = "Erase Status was NAKed with code " + ne.NackPacket.Payload[1].ToString("X2");
                    Logging.Log.Error("Error in Erase." + msg);
                    throw new Exception(msg);
                }
                catch (Exception ex)
                {
                    respMessage = ex.Message;
                }
                if (respPkt == null)
                    throw new Exception("No response to Erase Status request. " + respMessage);

                again = respPkt.Payload[3] == 0x01;
                // Percent from time, not from the ECU: after 5000 ms it is 5000*100/20000 = 25,
                // and overall is 25/10 + 10 = 12.
                progressVal = (int)(Math.Abs(Environment.TickCount - startTime) * 100 / 20000);
                progress(flashState.Erase, progressVal, progressVal / 10 + 10);
            }
            progress(flashState.Erase, 100, 20);
        }

        /// <summary>
        /// Downloads one page to the ECU, reporting progress that moves from startProgress to
        /// endProgress. It then adds the page to bytesWritten, sets ovrProgress to endProgress, and
        /// has the ECU check the page with verify.
        /// </summary>
        protected virtual void Program(MemoryPage page, int startProgress, int endProgress)
        {
            int packetSize = 0x100, curpktsize;
            uint crc32 = 0;
            int progPt = 0;
            int progressVal, overallProgress;
            byte sequence = 0;

            CRC32 crch = new CRC32();
            crch.Initialize();

            // define number of bytes in page
            int pageStart = (int)page.StartAddress;
            int pageLength = (int)page.Length;
            
            Iso14229Packet respPkt = null;
            String respMessage = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, new Action(() =>
                {
                    // RequestDownload with data format 0x00 and address-and-length format 0x44,
                    // which means a 4-byte address and 4-byte size follow, each big-endian.
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RequestDownload, new byte[] { 0x00, 0x44, (byte)((pageStart & 0xFF000000) >> 24), (byte)((pageStart & 0xFF0000) >> 16), (byte)((pageStart & 0xFF00) >> 8), (byte)(pageStart & 0xFF), (byte)((pageLength & 0xFF000000) >> 24), (byte)((pageLength & 0xFF0000) >> 16), (byte)((pageLength & 0xFF00) >> 8), (byte)(pageLength & 0xFF) });
                }));
            }
            catch (NackException ne)
            {
                String msg = "RequestDownload was NAKed with code " + ne.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Program." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                respMessage = ex.Message;
            }
            if (respPkt == null)
                throw new Exception("No response to Download request. " + respMessage);

            // Block size comes from payload bytes 3 and 4 as a big-endian length, minus 2 for the
            // service byte and sequence counter. Bytes 0x01 0x02 give 258 - 2 = 256. It is capped
            // at 0x400, and 0x400 is also used whenever payload byte 1 or 2 is nonzero.
            packetSize = ((respPkt.Payload[3] << 8) + respPkt.Payload[4]) - 2;
            if (packetSize > 0x400 || respPkt.Payload[2] != 0x00 || respPkt.Payload[1] != 0x00)
                packetSize = 0x400;

            while (progPt < (int)page.Length)
            {
                // Current-bar percent counts bytes against the whole run. The overall percent
                // scales this page's share into the given span: at 24576 of 49152 bytes with span
                // 20 to 85, overall is 50*65/100 + 20 = 52.
                progressVal = ((bytesWritten + progPt) * 100) / totalBytes;
                overallProgress = (progPt * 100) / (int)page.Length;
                progress(flashState.Write, progressVal, ((overallProgress * (endProgress - startProgress)) / 100) + startProgress);


                // The last block is cut to the bytes left in the page, so a page whose length is
                // not a multiple of the block size still ends exactly.
                if (progPt + packetSize > (int)page.Length)
                    curpktsize = (int)page.Length - progPt;
                else
                    curpktsize = packetSize;
                byte[] data = new byte[curpktsize + 1];
                // Block sequence counter, starting at 1 for the page; as a byte it wraps from 255
                // to 0.
                data[0] = ++sequence;
                Array.Copy(page.Data, progPt, data, 1, curpktsize);

                respPkt = null;
                respMessage = "";
                
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, new Action(() =>
                    {
                        respPkt = ecu.Iso14229SendAndWait(3000, 0, Iso14229Service.TransferData, data);
                    }));
                }
                catch (NackException ne)
                {
                    String msg = "TransferData was NAKed with code " + ne.NackPacket.Payload[1].ToString("X2");
                    Logging.Log.Error("Error in Program." + msg);
                    throw new Exception(msg);
                }
                catch (Exception ex)
                {
                    respMessage = ex.Message;
                }
                if (respPkt == null)                    
                    throw new Exception("No response to TransferData request. " + respMessage);

                // Steps by the full block size even after a short last block; that pushes progPt
                // past the length and ends the loop.
                progPt += packetSize;
            }

            // CRC-32 over the whole page buffer, fill bytes included, finished by XOR with
            // 0xffffffff. verify sends this value to the ECU to compare.
            crc32 = crch.AddCRC(page.Data, 0, page.Data.Length);
            crc32 = crc32 ^ 0xffffffff;

            respPkt = null;
            respMessage = "";
            
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, new Action(() =>
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RequestTransferExit, new byte[] { });
                }));   
            }
            catch (NackException ne)
            {
                String msg = "RequestTransferExit was NAKed with code " + ne.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Program." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                respMessage = ex.Message;
            }
            if (respPkt == null)
                throw new Exception("No response to RequestTransferExit request. " + respMessage);

            bytesWritten += pageLength;
            ovrProgress = endProgress;

            verify(page, crc32);
        }

        /// <summary>
        /// Starts the check routine with the file CRC appended big-endian, then polls its results
        /// every 250 ms while the status is 0x01, for up to 30000 ms. Status 0x02 means success;
        /// any other final status throws with both CRCs.
        /// </summary>
        protected void verify(MemoryPage p, uint crc32)
        {

            Iso14229Packet respPkt = null;
            String respMessage = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, new Action(() =>
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, new byte[] { 0x01, 0xff, 0x80, (byte)((crc32 & 0xFF000000) >> 24), (byte)((crc32 & 0xff0000) >> 16), (byte)((crc32 & 0xff00) >> 8), (byte)(crc32 & 0xff), });
                }));
            }
            catch (NackException ne)
            {
                String msg = "Verify was NAKed with code " + ne.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Program." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                respMessage = ex.Message;
            }
            if (respPkt == null)                
                throw new Exception("No response to Verify request. " + respMessage);

            int startTime = Environment.TickCount;
            bool going = true;
            while (going && Math.Abs(Environment.TickCount - startTime) < 30000)
            {
                Thread.Sleep(250);

                respPkt = null;
                respMessage = "";
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, new Action(() =>
                    {
                        respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, new byte[] { 0x03, 0xff, 0x80 });
                    }));
                }
                catch (NackException ne)
                {
                    String msg = "Verify Status was NAKed with code " + ne.NackPacket.Payload[1].ToString("X2");
                    Logging.Log.Error("Error in Program." + msg);
                    throw new Exception(msg);
                }
                catch (Exception ex)
                {
                    respMessage = ex.Message;
                }
                if (respPkt == null)                    
                    throw new Exception("No response to Verify Status request. " + respMessage);

                going = respPkt.Payload[3] == 0x01;
            }

            if (respPkt.Payload[3] != 0x02)
            {
                // On failure the ECU's own CRC is read big-endian from payload bytes 4 to 7 for
                // the message.
                uint ecuCrc = (uint)((respPkt.Payload[4] << 24) + (respPkt.Payload[5] << 16) + (respPkt.Payload[6] << 8) + (respPkt.Payload[7]));
                throw (new Exception("Verify failed. \nFile CRC: " + crc32.ToString("X") + "\nECU CRC: " + ecuCrc.ToString("X8")));
            }
            progress(flashState.Verify, 100, ovrProgress);
        }

        /// <summary>
        /// Raises Progress only when state, current or overall differs from the last report, so
        /// tight loops do not flood listeners. With no subscriber, or a throwing one, the exception
        /// is only logged and flashing goes on.
        /// </summary>
        protected void progress(flashState state, int cur, int overall)
        {
            if (state != lastReportedStateProgress ||
                cur != lastReportedCurrentProgress ||
                overall != lastReportedOverallProgress)
            {

                lastReportedStateProgress = state;
                lastReportedCurrentProgress = cur;
                lastReportedOverallProgress = overall;

                try
                {
                    Progress(state, cur, overall);
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("Error in Progress().", ex);
                }
            }
        }

        /// <summary>
        /// Turns the seed into the SecurityAccess key. The split into quotient and remainder by
        /// 30844 feeds a multiply-and-subtract step, and any result of zero or less is raised by
        /// Int32.MaxValue. Then 18 rounds double the value and XOR it with one of two constants,
        /// chosen by the sign bit. Integer overflow wraps, since this arithmetic is unchecked.
        /// </summary>
        protected int makeVal(int inVal)
        {
            int i;
            int val1 = inVal / 30844;
            int val2 = inVal % 30844;

            // For inVal 100000: val1 = 3 and val2 = 7468, so the result is 16803*7468 - 2837*3 =
            // 125476293. That is positive, so it is kept as is.
            int result = (16803 * val2) - 2837 * val1;

            if (result > 0)
                inVal = result;
            else
                inVal = result + Int32.MaxValue;

            // Runs for i = 0 through 17, which is 18 rounds; the sign tested in each round is that
            // of the previous round's value.
            for (i = 0; i <= 17; i++)
            {
                if (inVal < 0)
                    inVal = (0x02 * inVal) ^ unchecked((int)0x8C57CBEA);
                else
                    inVal = (0x02 * inVal) ^ 0x11295DDD;
            }
            return inVal;
        }

        #endregion ISet Tool Library Methods
    }
}
