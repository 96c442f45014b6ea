/*
 * Runs an ISO 14229 reprogramming session that writes an image to an ECU through the tool's
 * send-and-wait calls. LoadImgFile fills a HexFile with two fixed pages: index 0 holds the
 * application region and index 1 holds calibration. DoFlash then enters session 0x02 and does a
 * seed-key unlock. For each selected region it runs an erase routine, RequestDownload, numbered
 * TransferData blocks, RequestTransferExit and a CRC check routine, then returns to session 0x01.
 * Requests share one pattern: a NACK is rethrown with its code, and other send errors are
 * swallowed and surface as a "No response" exception when no packet came back. Progress goes
 * through one deduplicating helper, and DoFlash hands failures to the Error event instead of
 * throwing them.
 */
using System;

using System.Threading;

using PRIVIVAN.DNL2.Core.Protocols.Iso14229;

using static DealerDiagnosticSystem.Logging;

using DealerDiagnosticSystem.Models.ECU;

namespace DealerDiagnosticSystem
{
    public class GaugeIsoReflash : ReflashBase
    {
        #region data
        /// <summary>
        /// Passed as the first argument of Iso14229SendAndWait for most requests here. The session
        /// change uses 500 instead, erase status polling uses 1500 and TransferData uses 3000.
        /// </summary>
        protected const int stdCmdTimeout = 1000;
        protected IECU _ecu;
        protected Thread _refThread;
        protected bool _disposed;
        protected HexFile hexFile;
        /// <summary>
        /// Overall percentage reached by the last finished stage. DoFlash sets it at milestones and
        /// Program sets it to its end value, so the calibration write starts at 85 after an
        /// application write, or at 20 when the application is skipped.
        /// </summary>
        protected int ovrProgress;
        /// <summary>
        /// Byte total of the regions in this run, used as the denominator of the per-operation
        /// percentage in Program. For a full flash it is 0xC8C0 + 0x400 = 52416.
        /// </summary>
        protected int totalBytes;
        /// <summary>
        /// Length of pages already finished. It is added after each page's transfer so the next
        /// page's percentage carries on from there.
        /// </summary>
        protected int bytesWritten;
        /// <summary>
        /// The last triple passed to Progress; progress() drops a report identical to it.
        /// </summary>
        protected int lastReportedCurrentProgress, lastReportedOverallProgress;
        protected flashState lastReportedStateProgress;
        private FlashType flashType;
        /// <summary>
        /// True while DoFlash runs and cleared on both the normal and the failed exit.
        /// </summary>
        protected bool flashInProgress;

        #endregion

        #region public methods.

        /// <summary>
        /// Assigns through the ecu property, which stores into _ecu.
        /// </summary>
        public GaugeIsoReflash(IECU theecu)
        {
            ecu = theecu;
        }

        /// <summary>
        /// Loads the image immediately, so an unreadable file makes construction throw.
        /// </summary>
        public GaugeIsoReflash(IECU ecu, string fileName)
            : this(ecu)
        {
            LoadImgFile(fileName);
        }

        #endregion

        #region Abstract implementations

        public override event ProgressHandler Progress;
        public override event ErrorHandler Error;

        public override FlashType Type
        {
            get { return flashType; }
            // Throws for AppOnly and stores every other value.
            set
            {
                if (value == FlashType.AppOnly)
                    throw new Exception("App Only flashes not supported.");
                else
                    flashType = value;
            }
        }
        public override IECU ecu { get { return _ecu; } set { _ecu = value; } }
        public override Thread refThread { get { return _refThread; } set { _refThread = value; } }
        public override bool Disposed { get { return _disposed; } set { _disposed = value; } }
        /// <summary>
        /// Always reports the enum's default value and discards assignments.
        /// </summary>
        public override Unit_Type UnitType { get { return default(Unit_Type); } set { } }

        public override bool FlashInProgress
        {
            get { return flashInProgress; }
        }

        /// <summary>
        /// The filetype argument is ignored; the same two-page layout is always used.
        /// </summary>
        public override void LoadImgFile(string fileName, FlashType filetype)
        {
            LoadImgFile(fileName);
        }

        public override void LoadImgFile(string fileName)
        {
            // Pages must exist before LoadFile because HexFile only writes record data into
            // existing pages. Their insertion order fixes Pages[0] as the application page (0x3700
            // up to 0xFFC0) and Pages[1] as calibration (0x1400 up to 0x1800), which DoFlash and
            // Program rely on. 0xFF is given as the fill value.
            hexFile = new HexFile();
            hexFile.AddPage(new MemoryPage(0x3700, 0xC8C0, 0xFF, MemoryPage.MemoryType.Code));  // app
            hexFile.AddPage(new MemoryPage(0x1400, 0x400, 0xFF, MemoryPage.MemoryType.Code));   // cal

            // Rewraps any load error so its message starts with "Could not load HEX file:",
            // keeping the original as the inner exception.
            try { hexFile.LoadFile(fileName); }
            catch (Exception ex) { throw new Exception("Could not load HEX file: " + ex.Message, ex); }
        }

        /// <summary>
        /// Same layout as the file overload. The stream goes to HexFile.LoadFile(Stream), which
        /// does not close it.
        /// </summary>
        public virtual void LoadImgFile(System.IO.Stream stream)
        {
            hexFile = new HexFile();
            hexFile.AddPage(new MemoryPage(0x3700, 0xC8C0, 0xFF, MemoryPage.MemoryType.Code));  // app
            hexFile.AddPage(new MemoryPage(0x1400, 0x400, 0xFF, MemoryPage.MemoryType.Code));   // cal

            try { hexFile.LoadFile(stream); }
            catch (Exception ex) { throw new Exception("Could not load HEX file: " + ex.Message, ex); }
        }

        public override void DoFlash()
        {
            // Counters are reset so a repeated DoFlash on the same instance starts from zero.
            ovrProgress = 0;
            totalBytes = 0;
            bytesWritten = 0;

            flashInProgress = true;

            try
            {
                // The assignment inside the call both resets ovrProgress and passes the value.
                progress(flashState.Start, 0, ovrProgress = 0);

                // go into reprogram mode
                ChangeMode(0x02, true);

                progress(flashState.Start, 10, ovrProgress = 5);

                // unlock
                SecurityUnlock();

                // The application branch sums the length of every page into totalBytes, because
                // calibration follows in the same run when the type is All.
                if ((flashType == FlashType.All) || (flashType == FlashType.AppOnly))
                {
                    foreach (MemoryPage pg in hexFile.Pages)
                        totalBytes += (int)pg.Length;

                    progress(flashState.Start, 100, ovrProgress = 10);
                    // 0xDF01 becomes the routine identifier of the erase request; the calibration
                    // erase below passes 0xDF02.
                    Erase(0xDF01);

                    progress(flashState.Write, 0, 20);
                    // Maps the application write onto 20 to 85 percent of the overall bar.
                    Program(hexFile.Pages[0], 20, 85);
                }
                else
                {
                    // Calibration only: the per-operation percentage is measured against the
                    // calibration page alone.
                    totalBytes = (int)hexFile.Pages[1].Length;
                    
                    //since not flashing app skip ahead to cal.
                    progress(flashState.Start, 100, ovrProgress = 20);
                }

                // FlashType.All passes both checks, so calibration is erased and written after the
                // application.
                if ((flashType == FlashType.All) || (flashType == FlashType.CalOnly))
                {
                    Erase(0xDF02);
                    // Starts at ovrProgress, which is 85 after an application write or 20 if that
                    // was skipped, and ends at 98.
                    Program(hexFile.Pages[1], ovrProgress, 98);
                }

                // wait a bit
                Thread.Sleep(500);

                // go back to app
                ChangeMode(0x01, false);

                // Reached only after ChangeMode(0x01, false) returned. Unlike the first session
                // change, that call throws on a missing response, which ends in the Error event.
                progress(flashState.Stop, 100, ovrProgress = 100);
            }
            catch (Exception ex)
            {
                flashInProgress = false;

                // ThreadAbortException is excluded, so aborting the flash thread does not raise
                // Error. Other exceptions go to Error with an empty string, and only when a
                // handler is attached.
                if (ex.GetType() != typeof(ThreadAbortException))
                if (Error != null)
                    Error(ex, "");
            }

            // Clears the flag on the normal path as well. After the catch the method returns
            // normally rather than rethrowing.
            flashInProgress = false;
        }
        #endregion

        #region Individual functions

        /// <summary>
        /// Sends DiagnosticSessionControl with the session byte as its only payload.
        /// SendAndWaitWithRetry gets 4 as its first argument here, where every other request passes
        /// 0.
        /// </summary>
        protected void ChangeMode(byte mode, bool supressError)
        {
            Iso14229Packet respPkt = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(4, delegate()
                {
                    respPkt = ecu.Iso14229SendAndWait(500, 0x00, Iso14229Service.DiagnosticSessionControl, new byte[1] { mode });
                });
            }
            catch (NackException ackEx)
            {
                // The NACK code is the second payload byte of the negative response. This
                // exception escapes even when supressError is true.
                string msg = "ChangeMode was NAKed with code " + ackEx.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in ChangeMode." + msg);

                throw new Exception(msg);
            }
            catch (Exception ex)
            { Log.DebugException("Error in ChangeMode(). ", ex); }

            // Other send failures were only logged, leaving respPkt null. With supressError true
            // that null is ignored and the caller carries on, as DoFlash does when entering
            // session 0x02.
            if(!supressError)
                if (respPkt == null)
                    throw new Exception("Could not enter mode " + mode.ToString("X2"));
        }

        /// <summary>
        /// Two-step SecurityAccess. Subfunction 0x01 requests a seed, and payload bytes 1 to 4 of
        /// the reply form it big-endian. makeVal turns the seed into the key, and subfunction 0x02
        /// sends the key back in the same byte order. Either step throws on a NACK or when no reply
        /// arrives.
        /// </summary>
        protected void SecurityUnlock()
        {
            int startTick = System.Environment.TickCount;

            Iso14229Packet respPkt = null;

            string loglitem;

            #region Request seed

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, delegate()
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0x00, Iso14229Service.SecurityAccess, new byte[] { 0x01 });
                });
            }
            catch (NackException ackEx)
            {
                string msg = "SecurityAccess was NAKed with code " + ackEx.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in SecurityAccess." + msg);

                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in SecurityUnlock() SecurityAccess request. ", ex);
            }

            if (respPkt == null)
                throw new Exception("No response to SecurityAccess request!");

            // A first byte of 0x80 or more makes this int negative, and makeVal receives it as is.
            int seed = respPkt.Payload[1] << 24 | respPkt.Payload[2] << 16 | respPkt.Payload[3] << 8 | respPkt.Payload[4];

            seed = makeVal(seed);
            #endregion

            #region Send key

            respPkt = null;

            loglitem = "";

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, delegate()
                {

                    // After the 0x02 subfunction, masks and shifts split the key into four bytes,
                    // most significant first.
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0x00, Iso14229Service.SecurityAccess,
                    new byte[] { 0x02, (byte)((seed & 0xFF000000) >> 24), (byte)((seed & 0x00FF0000) >> 16),
                    (byte)((seed & 0x0000FF00) >> 8), (byte)(seed & 0x000000FF) });
                });
            }
            catch (NackException ackEx)
            {
                string msg = "Unlock was NAKed with code " + ackEx.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in SecurityAccess." + msg);

                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in SecurityUnlock() Unlock request. ", ex);
                // Keeps the exception text so the "No response" message below can include it.
                loglitem = ex.Message;
            }

            if (respPkt == null)
                throw new Exception("No response to Unlock request. " + loglitem);
            #endregion
        }

        /// <summary>
        /// Starts a RoutineControl routine and polls it. Subfunction 0x01 carries type as a 16-bit
        /// identifier, high byte first, so 0xDF01 is sent as DF 01. Results are then requested
        /// every 250 ms while the status byte reads 0x01, for at most 20 s.
        /// </summary>
        protected void Erase(ushort type)
        {
            // Overall 10 here and the loop's prog/10 + 10 keep the erase between 10 and 20 on the
            // overall bar.
            progress(flashState.Erase, 0, 10);

            Iso14229Packet respPkt = null;

            string loglitem = "";

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, delegate()
                {

                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0x00, Iso14229Service.RoutineControl,
                    new byte[] { 0x01, (byte)((type & 0xFF00) >> 8), (byte)(type & 0x00FF) });
                });
            }
            catch (NackException ackEx)
            {
                string msg = "Start Erase was NAKed with code " + ackEx.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in Erase." + msg);

                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in Erase()  Start Erase request. ", ex);
                loglitem = ex.Message;
            }

            if (respPkt == null)
                throw new Exception("No response to Erase request. " + loglitem);

            int t = Environment.TickCount;
            bool busy = true;
            int prog;
            // Stops when payload byte 3 is no longer 0x01 or when 20000 ms have elapsed.
            while (busy && Math.Abs(Environment.TickCount - t) < 20000)
            {
                Thread.Sleep(250);
                respPkt = null;
                loglitem = "";

                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, delegate()
                    {

                        // The status request always sends subfunction 0x03 with identifier bytes
                        // 0xFF 0x00, whichever type was started, and waits up to 1500 ms.
                        respPkt = ecu.Iso14229SendAndWait(1500, 0x00, Iso14229Service.RoutineControl,
                        new byte[] { 0x03 /*request results*/, 0xFF, 0x00 });
                    });
                }
                catch (NackException ackEx)
                {
                    string msg = "Erase Status was NAKed with code " + ackEx.NackPacket.Payload[1].ToString("X2");
                    Log.Error("Error in Erase." + msg);

                    throw new Exception(msg);
                }
                catch (Exception ex) { loglitem = ex.Message; }

                if (respPkt == null)
                    throw new Exception("No response to Erase Status request. " + loglitem);

                // Byte 3 of the result reply is the busy flag; 0x01 means still running.
                busy = respPkt.Payload[3] == 0x01;

                // Progress here comes from elapsed time, not from the ECU. For example, 5000 ms
                // gives 5000*100/20000 = 25 current and 25/10 + 10 = 12 overall.
                prog = (Math.Abs(Environment.TickCount - t)) * 100 / 20000;
                progress(flashState.Erase, prog, prog / 10 + 10);
            }

            // Overall 20 is reported at the end of both the application and the calibration erase.
            progress(flashState.Erase, 100, 20);
        }

        /// <summary>
        /// Writes one page. RequestDownload announces its start address and length, and the data
        /// follows in numbered TransferData blocks no larger than the ECU's advertised size.
        /// RequestTransferExit closes the transfer, and verify then compares a CRC of the page
        /// buffer with the ECU's. startProgress and endProgress bound this page's share of the
        /// overall bar.
        /// </summary>
        protected virtual void Program(MemoryPage page, int startProgress, int endProgress)
        {
            const int maxStepSize = 1024;

            uint crc = 0;
            int len;
            int last;
            int prog1;
            int prog2;
            // Block sequence counter. It is pre-incremented so the first block carries 1, and as a
            // byte it wraps from 255 to 0.
            byte pktcounter = 0;
            byte[] ret = new byte[4];
            CRC32 c32 = new CRC32();

            c32.Initialize();

            int pageStart = (int)page.StartAddress;
            int pageLength = (int)page.Length;

            Iso14229Packet respPkt = null;
            string loglitem = "";

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, delegate()
                {

                    // Data format 0x00 and address-and-length format 0x44, meaning four address
                    // bytes then four length bytes, each most significant first.
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0x00, Iso14229Service.RequestDownload,
                    new byte[] { 0x00, 0x44,
                        (byte)((pageStart & 0xFF000000) >> 24),
                        (byte)((pageStart & 0x00FF0000) >> 16),
                        (byte)((pageStart & 0x0000FF00) >> 8),
                        (byte)(pageStart & 0x000000FF),
                        (byte)((pageLength & 0xFF000000) >> 24),
                        (byte)((pageLength & 0x00FF0000) >> 16),
                        (byte)((pageLength & 0x0000FF00) >> 8),
                        (byte)(pageLength & 0x000000FF)});
                });
            }
            catch (NackException ackEx)
            {
                string msg = "RequestDownload was NAKed with code " + ackEx.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in Program." + msg);

                throw new Exception(msg);
            }
            catch (Exception ex) { loglitem = ex.Message; }

            if (respPkt == null)
                throw new Exception("No response to Download request. " + loglitem);

            // determine step size.
            int steps = respPkt.Payload[3] << 8 | respPkt.Payload[4];
            steps -= 2; // make sure we don't go over the max number of steps, 0x401 is what is returned, so 0x3FF actual max number of steps

            // Uses 1024 when the reduced size is larger or when either upper byte of the reply is
            // non-zero. A reply length of 0x0202 gives 514 - 2 = 512 bytes per block, while 0x0802
            // gives 2048, which is capped to 1024.
            if (steps > maxStepSize || respPkt.Payload[2] != 0 || respPkt.Payload[1] != 0)
                steps = maxStepSize;

            // With 1024-byte blocks, the application page takes 50 full blocks and a final block
            // of 51392 - 51200 = 192 bytes.
            for (last = 0; last < page.Length; last += steps)
            {
                // update progress
                prog1 = ((bytesWritten + last) * 100) / totalBytes;
                // prog1 spans every byte of the run, while prog2 covers only this page and is
                // scaled into startProgress..endProgress. At last = 25600 in a full flash, prog1 =
                // 48, prog2 = 49 and overall = 49*65/100 + 20 = 51.
                prog2 = (last * 100) / (int)page.Length;
                progress(flashState.Write, prog1, (prog2 * (endProgress - startProgress) / 100) + startProgress);

                if (last + steps > (int)page.Length)
                    len = (int)page.Length - last;
                else
                    len = steps;

                // Leaves one byte in front for the sequence counter, then copies len bytes of
                // page.Data starting at offset last.
                byte[] data = new byte[len + 1];
                data[0] = ++pktcounter;
                Array.Copy(page.Data, last, data, 1, len);

                respPkt = null;
                loglitem = "";

                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, delegate()
                    {
                        respPkt = ecu.Iso14229SendAndWait(3000, 0x00, Iso14229Service.TransferData, data);
                    });
                }
                catch (NackException ackEx)
                {
                    string msg = "TransferData was NAKed with code " + ackEx.NackPacket.Payload[1].ToString("X2");
                    Log.Error("Error in Program." + msg);

                    throw new Exception(msg);
                }
                catch (Exception ex) { loglitem = ex.Message; }

                if (respPkt == null)
                    throw new Exception("No response to TransferData request. " + loglitem);
            }

            // generate page CRC
            crc = c32.AddCRC(page.Data, 0, page.Data.Length);
            // The CRC covers the whole page buffer after all blocks are sent. All 32 bits are then
            // inverted before the value goes to verify.
            crc ^= 0xFFFFFFFF;

            #region Exit
            respPkt = null;

            loglitem = "";

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, delegate()
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0x00, Iso14229Service.RequestTransferExit, new byte[0]);
                });
            }
            catch (NackException ackEx)
            {
                string msg = "RequestTransferExit was NAKed with code " + ackEx.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in Program." + msg);

                throw new Exception(msg);
            }
            catch (Exception ex) { loglitem = ex.Message; }

            if (respPkt == null)
                throw new Exception("No response to RequestTransferExit request. " + loglitem);
            #endregion

            // Both updates must come before verify, whose final report uses ovrProgress, and
            // before the next Program call, whose percentages build on bytesWritten.
            bytesWritten += (int)page.Length;
            ovrProgress = endProgress;
            verify(page, crc);
        }

        /// <summary>
        /// Starts the routine with identifier bytes 0xFF 0x80 and the file CRC as four big-endian
        /// bytes. It then polls every 250 ms for up to 30 s while status byte 3 reads 0x01, and
        /// finally requires status 0x02. Any other final status, including 0x01 still showing at
        /// the time limit, throws with both CRCs; the ECU's is read big-endian from bytes 4 to 7.
        /// </summary>
        protected void verify(MemoryPage p, uint crc32)
        {
            Iso14229Packet respPkt = null;

            string loglitem = "";

            #region Start
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, delegate()
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0x00, Iso14229Service.RoutineControl,
                    new byte[] { 0x01, 0xFF, 0x80,
                    (byte)((crc32 & 0xFF000000)>>24),
                    (byte)((crc32 & 0x00FF0000)>>16),
                    (byte)((crc32 & 0x0000FF00)>>8),
                    (byte)(crc32 & 0x000000FF)});
                });
            }
            catch (NackException ackEx)
            {
                string msg = "Verify was NAKed with code " + ackEx.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in Program." + msg);

                throw new Exception(msg);
            }
            catch (Exception ex) { loglitem = ex.Message; }

            if (respPkt == null)
                throw new Exception("No response to Verify request. " + loglitem);
            #endregion

            #region Poll for completion

            int t = Environment.TickCount;
            bool busy = true;
            while (busy && Math.Abs(Environment.TickCount - t) < 30000)
            {
                Thread.Sleep(250);
                respPkt = null;
                loglitem = "";

                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, delegate()
                    {
                        respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0x00, Iso14229Service.RoutineControl,
                        new byte[] { 0x03, 0xFF, 0x80 });
                    });
                }
                catch (NackException ackEx)
                {
                    string msg = "Verify Status was NAKed with code " + ackEx.NackPacket.Payload[1].ToString("X2");
                    Log.Error("Error in Program." + msg);

                    throw new Exception(msg);
                }
                catch (Exception ex) { loglitem = ex.Message; }

                if (respPkt == null)
                    throw new Exception("No response to Verify Status request. " + loglitem);

                busy = respPkt.Payload[3] == 0x01;
            }

            if (respPkt.Payload[3] != 0x02)
            {
                uint ecucrc = ((uint)(respPkt.Payload[4] << 24)) + ((uint)(respPkt.Payload[5] << 16)) + ((uint)(respPkt.Payload[6] << 8)) + respPkt.Payload[7];

                throw new Exception("Verify failed. \nFile CRC: " + crc32.ToString("X") + "\nECU CRC: " + ecucrc.ToString("X8"));
            }

            #endregion

            // Reports the verify as complete, using the overall value Program left in ovrProgress.
            progress(flashState.Verify, 100, ovrProgress);
        }

        /// <summary>
        /// Drops a report identical to the previous one, so polling loops do not repeat it. With no
        /// Progress subscriber the invocation throws NullReferenceException, which is caught and
        /// logged like any handler error.
        /// </summary>
        protected void progress(flashState state, int cur, int overall)
        {
            if (state == lastReportedStateProgress && cur == lastReportedCurrentProgress && overall == lastReportedOverallProgress) return;
            lastReportedStateProgress = state;
            lastReportedCurrentProgress = cur;
            lastReportedOverallProgress = overall;
            try { Progress(state, cur, overall); }
            catch (Exception ex) { Log.DebugException("Error in Progress().", ex); }
        }

        /// <summary>
        /// Derives the SecurityAccess key from the seed. The seed is split into quotient and
        /// remainder by 30844, and these are recombined as 16803*lo - 2837*hi. A non-positive
        /// result is raised by int.MaxValue. Then 18 rounds (i from 0 to 17) shift left by one and
        /// XOR with one of two constants, chosen by the sign bit before the shift.
        /// </summary>
        protected int makeVal(int inVal)
        {
            int hi = inVal / 30844;
            int lo = inVal % 30844;

            int val = 16803 * lo - 2837 * hi;

            if (val > 0)
                inVal = val;
            else
                inVal = val + int.MaxValue;

            for (int i = 0; i <= 17; i++)
            {
                if (inVal < 0)
                    inVal = (inVal << 1) ^ unchecked((int)0x8C47210A);
                else
                    inVal = (inVal << 1) ^ 0x112EF99D;
            }

            return inVal;
        }
        #endregion
    }
}
