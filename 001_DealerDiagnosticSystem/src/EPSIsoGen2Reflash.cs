/*
 * Writes a hex image into an ECU over ISO 14229 diagnostic services. LoadImgFile builds a boot/app
 * page and a data page, sized by the unit type, and fills them from a file or stream. DoFlash then
 * sends raw CAN wake frames and opens a diagnostic session. For a full flash it trims and erases,
 * then programs the app page; in every case it programs the data page, checks it by CRC and
 * returns the ECU to mode 0x01. Program and DoFlash share hexFile, totalBytes, bytesWritten and
 * ovrProgress, so progress carries on across pages. UnitType must be set before loading, and Type
 * must be set before DoFlash.
 */
using System;
using System.IO;
using System.Windows;
using System.Threading;
using System.Security.Permissions;

using DealerDiagnosticSystem.Models.ECU;

using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;

using static DealerDiagnosticSystem.Logging;

namespace DealerDiagnosticSystem
{
    public class EPSIsoGen2Reflash : ReflashBase
    {
        /// <summary>
        /// Millisecond timeout for most requests; TransferData uses 3000 instead.
        /// </summary>
        const int stdCmdTimeout = 1000;

        public override event ProgressHandler Progress;
        public override event ErrorHandler Error;

        private IECU _ecu;
        private Thread _refThread;
        private bool _disposed;

        /// <summary>
        /// Page 0 is boot/app and page 1 is data; DoFlash and TrimAppPage pick pages by index, so
        /// the order of AddPage calls matters.
        /// </summary>
        private HexFile hexFile;
        /// <summary>
        /// Overall percent carried between stages; Program sets it to its endProgress, and DoFlash
        /// uses it as the data page's starting percent.
        /// </summary>
        private int ovrProgress;
        /// <summary>
        /// Denominator for the per-byte progress in Program; DoFlash must set it before any Program
        /// call.
        /// </summary>
        private int totalBytes;
        /// <summary>
        /// Bytes of pages already finished, set by Program so the next page's byte progress starts
        /// where the last one ended.
        /// </summary>
        private int bytesWritten;
        private FlashType flashType;
        /// <summary>
        /// Starts as Gen2. It selects the page layout at load time and the constant pair used in
        /// SecurityUnlock.
        /// </summary>
        private Unit_Type unitType = Unit_Type.Gen2;
        private bool flashInProgress;

        #region Constructors

        /// <summary>
        /// Only stores the ECU; an image must still be loaded before DoFlash.
        /// </summary>
        public EPSIsoGen2Reflash(IECU theecu)
        {
            this.ecu = theecu;
        }

        /// <summary>
        /// The image is loaded here with the Gen2 layout, because unitType still holds its initial
        /// value at this point.
        /// </summary>
        public EPSIsoGen2Reflash(IECU ecu, string fileName)
            : this(ecu)
        {
            LoadImgFile(fileName);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Load an IMG File
        /// </summary>
        /// <param name="fileName">File To Load</param>
        /// <param name="filetype">App Only or Full</param>
        public override void LoadImgFile(string fileName, FlashType filetype)
        {
            // filetype is ignored; what gets flashed is decided by the Type property.
            LoadImgFile(fileName);
        }

        public override void LoadImgFile(string fileName)
        {
            // A fresh HexFile replaces any earlier image, so repeat loads never mix data.
            hexFile = new HexFile();

            // Gen1 uses a 0x10000-byte app page at 0 and a 0x700-byte data page at 0x100C00. Any
            // other unit uses 0xC000 bytes at 0 and 0x800 bytes at 0x100000. 0xFF is the same byte
            // TrimAppPage treats as padding.
            if (this.unitType == Unit_Type.Gen1)
            {
                hexFile.AddPage(new MemoryPage(0x000000, 0x10000, 0xFF, MemoryPage.MemoryType.BOOTSTRAP | MemoryPage.MemoryType.APP));
                hexFile.AddPage(new MemoryPage(0x100C00, 0x0700, 0xFF, MemoryPage.MemoryType.DATA));
            }
            else
            {
                hexFile.AddPage(new MemoryPage(0x000000, 0xC000, 0xFF, MemoryPage.MemoryType.BOOTSTRAP | MemoryPage.MemoryType.APP));
                hexFile.AddPage(new MemoryPage(0x100000, 0x0800, 0xFF, MemoryPage.MemoryType.DATA));
            }

            try
            {
                hexFile.LoadFile(fileName);
            }
            catch (Exception e)
            {
                // The inner exception is kept so the loader's detail stays available to the
                // caller.
                throw new Exception("Could not load HEX file: " + e.Message, e);
            }
        }

        /// <summary>
        /// Same layout as the file overload; a change to either page table must be made in both.
        /// </summary>
        public void LoadImgFile(Stream stream)
        {
            hexFile = new HexFile();

            if (this.unitType == Unit_Type.Gen1)
            {
                hexFile.AddPage(new MemoryPage(0x000000, 0x10000, 0xFF, MemoryPage.MemoryType.BOOTSTRAP | MemoryPage.MemoryType.APP));
                hexFile.AddPage(new MemoryPage(0x100C00, 0x0700, 0xFF, MemoryPage.MemoryType.DATA));
            }
            else
            {
                hexFile.AddPage(new MemoryPage(0x000000, 0xC000, 0xFF, MemoryPage.MemoryType.BOOTSTRAP | MemoryPage.MemoryType.APP));
                hexFile.AddPage(new MemoryPage(0x100000, 0x0800, 0xFF, MemoryPage.MemoryType.DATA));
            }

            try
            {
                hexFile.LoadFile(stream);
            }
            catch (Exception e)
            {
                throw new Exception("Could not load HEX file: " + e.Message, e);
            }
        }

        public override void DoFlash()
        {
            // Reset so a second DoFlash on the same object does not add to the previous run's
            // totals.
            ovrProgress = 0;
            totalBytes = 0;
            bytesWritten = 0;

            flashInProgress = true;

            try
            {
                progress(flashState.StartSession, 0, ovrProgress = 0);

                // Go To FFR
                for (int i = 0; i < 4; i++)
                {
                    // Each of the four passes builds a new CANEngine on the ECU's link. It sends
                    // an all-zero 8-byte frame on ID 0x0081 and then on ID 0x0211, 25 ms apart,
                    // before the diagnostic session request.
                    CANEngine canEngine = new CANEngine();
                    canEngine.Initialize(ecu.Protocol.COMLink, null);
                    canEngine.Send(0x0081, new byte[8]);

                    Thread.Sleep(25);
                    canEngine.Send(0x0211, new byte[8]);
                    Thread.Sleep(25);
                }
                // With supressError true, no reply to session 0x02 is tolerated, but a NACK still
                // throws.
                ChangeMode(0x02, true);

                progress(flashState.StartSession, 10, ovrProgress = 5);

                if (this.flashType == FlashType.FullFlash)
                {
                    // Trimming must happen before totalBytes is summed, so that progress counts
                    // only the bytes actually sent.
                    TrimAppPage();

                    // Calculate Total Bytes
                    foreach (var p in hexFile.Pages)
                        totalBytes += (int)p.Length;

                    // Unlock is needed before Erase and again after it, as the sequence below
                    // repeats it before each Program.
                    SecurityUnlock();

                    progress(flashState.StartSession, 100, ovrProgress = 10);
                    Erase();

                    // Unlock Twice
                    SecurityUnlock();

                    progress(flashState.Write, 0, 20);
                    // The app page maps onto 20–85 % overall; Program leaves ovrProgress at 85.
                    Program(hexFile.Pages[0], 20, 85);
                }
                else
                {
                    // Only the data page is written in this branch, so it alone sets the byte
                    // total.
                    totalBytes = (int)hexFile.Pages[1].Length;
                    progress(flashState.StartSession, 100, ovrProgress = 20);
                }

                // A fresh unlock precedes the data page in both branches.
                SecurityUnlock();

                // Starts at 85 after a full flash or at 20 otherwise, and ends at 98.
                Program(hexFile.Pages[1], ovrProgress, 98);

                // Rest
                ChangeMode(0x01, false);

                progress(flashState.Finished, 100, ovrProgress = 100);
            }
            catch (Exception ex)
            {
                // Cleared here as well as below, because a ThreadAbortException is rethrown when
                // the catch ends and the last line would not run. Abort is also not reported
                // through Error.
                flashInProgress = false;
                if (ex.GetType() != typeof(ThreadAbortException))
                {
                    this.Error(ex, "Flash failed.");
                    Log.DebugException("Error in DoFlash().", ex);
                }
            }
            flashInProgress = false;
        }

        /// <summary>
        /// A NACK throws with the negative code from payload byte 1. Any other exception is only
        /// logged, leaving response null; whether that fails depends on supressError. Each call
        /// ends with a 500 ms pause.
        /// </summary>
        private void ChangeMode(byte mode, bool supressError)
        {
            Iso14229Packet response = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                    response = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { mode }));
            }
            catch (NackException ex)
            {
                string text = "ChangeMode was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");

                Log.Error("Error in ChangeMode." + text);
                throw new Exception(text);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in ChangeMode(). ", ex);
            }

            if (!supressError && (response == null))
                throw new Exception("Could not enter mode " + mode.ToString("X2"));

            Thread.Sleep(500);
        }

        /// <summary>
        /// Two-step SecurityAccess. Subfunction 0x01 returns a 4-byte value, makeVal turns it into
        /// a reply, and subfunction 0x02 sends that reply. A NACK or a missing response at either
        /// step throws.
        /// </summary>
        private void SecurityUnlock()
        {
            int wTimeT = Environment.TickCount;
            Iso14229Packet response = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                    response = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.SecurityAccess, new byte[] { 0x01 }));
            }
            catch (NackException ex)
            {
                string text = "SecurityAccess was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");

                Log.Error("Error in SecurityAccess." + text);
                throw new Exception(text);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in SecurityUnlock() SecurityAccess request. ", ex);
            }

            if (response == null)
                throw new Exception("No response to SecurityAccess request!");

            // Payload bytes 1–4 are read big-endian; for example 12 34 56 78 gives 0x12345678.
            int val = (response.Payload[1] << 24) | (response.Payload[2] << 16) | (response.Payload[3] << 8) | response.Payload[4];

            // The same makeVal routine is used for both unit types; only the constant pair
            // differs.
            if (this.unitType == Unit_Type.Gen1)
                val = makeVal(val, 0xB62237FB, 0xB399DC53);
            else
                val = makeVal(val, 0xA8F86055, 0x7414772E);

            response = null;

            string err = "";

            try
            {
                // The computed value goes back as four bytes, most significant first.
                App.TheTool.SendAndWaitWithRetry(0, () =>
                    response = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.SecurityAccess, new byte[] { 0x02, (byte)((val & 0xFF000000) >> 24), (byte)((val & 0x00FF0000) >> 16), 
                                                                                                            (byte)((val & 0x0000FF00) >> 8), (byte)((val & 0x000000FF))}));
            }
            catch (NackException ex)
            {
                string text = "Unlock was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");

                Log.Error("Error in SecurityAccess." + text);
                throw new Exception(text);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in SecurityUnlock() Unlock request. ", ex);
                err = ex.Message;
            }

            if (response == null)
                throw new Exception("No response to Unlock request. " + err);
        }

        /// <summary>
        /// Starts the routine with RoutineControl 01 FF 00. It then polls 03 FF 00 every 250 ms
        /// while payload byte 3 is 0x01, for at most 90 s. If the time runs out, the loop just ends
        /// and Erase returns after reporting 100 %.
        /// </summary>
        private void Erase()
        {
            Iso14229Packet response = null;
            int waitTo, pct;
            string error = "";
            bool erasing;

            progress(flashState.Erase, 0, 10);

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                    response = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, new byte[] { 0x01, 0xFF, 0x00 }));           
            }
            catch (NackException ex)
            {
                string text = "Start Erase was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");
                
                Log.Error("Error in Erase." + text);
                throw new Exception(text);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in Erase()  Start Erase request. ", ex);
                error = ex.Message;
            }

            if (response == null)
                throw new Exception("No response to SecurityAccess request. " + error);

            waitTo = Environment.TickCount;
            erasing = true;

            // Elapsed time comes from the difference of TickCount readings; the absolute value
            // keeps the comparison positive.
            while (erasing && (Math.Abs(Environment.TickCount - waitTo)) < 90000)
            {
                Thread.Sleep(250);
                response = null;
                error = "";

                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, () =>
                        response = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, new byte[] { 0x03, 0xFF, 0x00 }));
                }
                catch (NackException ex)
                {
                    string text = "Erase Status was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");

                    Log.Error("Error in Erase." + text);
                    throw new Exception(text);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                if (response == null)
                    throw new Exception("No response to Erase Status request. " + error);

                erasing = (response.Payload[3] == 0x01);

                // Set percent progress
                pct = (Math.Abs(Environment.TickCount - waitTo) * 100) / 90000;

                progress(flashState.Erase, pct, (pct / 10) + 10);
            }

            progress(flashState.Erase, 100, 20);
        }

        /// <summary>
        /// Downloads one page with RequestDownload, 32-byte TransferData blocks and
        /// RequestTransferExit, then hands a CRC of the page to verify. A NACK or missing response
        /// at any step throws.
        /// </summary>
        private void Program(MemoryPage page, int startProgress, int endProgress)
        {
            byte seq = 0;
            int length = (int)page.Length;
            uint crc32 = 0xFFFFFFFF;

            int downloadLength = 0;
            int downloadStartAbs = 0;
            int position = 0;
            int blockCount = 0;
            int toSend;
            int tmpProgress;
            float pageWritten;

            CRC32 crc = new CRC32();
            crc.Initialize();

            // Calculate download start and download length for the Request For Download block
            downloadStartAbs = (int)page.StartAddress + position;
            // position is always 0 here, so the download covers the whole page from its start
            // address and blockCount equals the page length.
            downloadLength = Math.Min(length, (int)(page.Length - position));
            blockCount = position + downloadLength;

            // Send Request To Download
            Iso14229Packet response = null;
            string error = "";

            try
            {
                // 0x00 is the data format byte. 0x44 declares a 4-byte address and a 4-byte length
                // in the ISO 14229 request, and both follow big-endian.
                App.TheTool.SendAndWaitWithRetry(0, () =>
                    response = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RequestDownload, new byte[] { 0x00, 0x44, 
                                                                                                                     (byte)((downloadStartAbs & 0xFF000000) >> 24),
                                                                                                                     (byte)((downloadStartAbs & 0x00FF0000) >> 16),
                                                                                                                     (byte)((downloadStartAbs & 0x0000FF00) >> 8),
                                                                                                                     (byte)(downloadStartAbs & 0x000000FF),
                                                                                                                     (byte)((downloadLength & 0xFF000000) >> 24),
                                                                                                                     (byte)((downloadLength & 0x00FF0000) >> 16),
                                                                                                                     (byte)((downloadLength & 0x0000FF00) >> 8),
                                                                                                                     (byte)(downloadLength & 0x000000FF)}));
            }
            catch (NackException ex)
            {
                string text = "RequestDownload was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");

                Log.Error("Error in Program." + text);
                throw new Exception(text);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            if (response == null)
                throw new Exception("No response to Download request. " + error);

            seq = 0;
            // Blocks are 32 bytes with a shorter last one; a 100-byte page would send 32, 32, 32
            // and 4 bytes.
            while (position < blockCount)
            {
                if ((position + 32) > blockCount)
                    toSend = blockCount - position;
                else
                    toSend = 32;

                // Build Transfer Data Packet
                byte[] data = new byte[toSend + 1];
                // The sequence counter is pre-incremented, so the first block is 1. Being a byte,
                // it wraps from 255 to 0.
                data[0] = ++seq;
                Array.Copy(page.Data, position, data, 1, toSend);

                // Send Transfer Data Packet
                response = null;
                error = "";

                try
                {
                    // This request uses a 3000 ms timeout and 2 as the second argument, unlike the
                    // other requests.
                    App.TheTool.SendAndWaitWithRetry(0, () =>
                        response = ecu.Iso14229SendAndWait(3000, 2, Iso14229Service.TransferData, data));
                }
                catch (NackException ex)
                {
                    string text = "TransferData was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");

                    Log.Error("Error in Program." + text);
                    throw new Exception(text);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                if (response == null)
                    throw new Exception("No response to TransferData request. " + error);

                position += toSend;

                // Transfer feedback to GUI plotting engine
                tmpProgress = ((bytesWritten + position) * 100) / totalBytes;
                pageWritten = position / (float)page.Length;
                // Overall percent is interpolated within this page's range; halfway through 85–98
                // gives 91.5.
                progress(flashState.Write, tmpProgress, ((pageWritten) * (endProgress - startProgress)) + startProgress);
            }

            response = null;
            error = "";

            try
            {
                // RequestTransferExit carries an empty payload.
                App.TheTool.SendAndWaitWithRetry(0, () =>
                    response = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RequestTransferExit, new byte[] { }));
            }
            catch (NackException ex)
            {
                string text = "RequestTransferExit was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");

                Log.Error("Error in Program." + text);
                throw new Exception(text);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            if (response == null)
                throw new Exception("No response to RequestTransferExit request. " + error);

            // The CRC covers the whole page buffer, computed after the transfer, then a final XOR
            // with 0xFFFFFFFF is applied.
            crc32 = crc.AddCRC(page.Data, 0, page.Data.Length);
            crc32 ^= 0xFFFFFFFF;

            // Set to this page's length rather than added to the old value; with two pages, the
            // second page's progress starts after the first.
            bytesWritten = (int)page.Length;
            ovrProgress = endProgress;

            verify(page, crc32);
        }

        /// <summary>
        /// Sends the expected CRC with RoutineControl 01 FF 80, then polls 03 FF 80 every 250 ms
        /// for up to 5 s while payload byte 3 is 0x01. Only a final status of 0x02 passes. Any
        /// other status, including 0x01 still pending at timeout, throws with both CRCs.
        /// </summary>
        private void verify(MemoryPage p, uint crc32)
        {
            Iso14229Packet response = null;
            string error = "";

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                    response = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, new byte[] { 0x01, 0xFF, 0x80, (byte)((crc32 & 0xFF000000) >> 24), 
                                                                                                            (byte)((crc32 & 0x00FF0000) >> 16), (byte)((crc32 & 0x0000FF00) >> 8), (byte)((crc32 & 0x000000FF)) }));
            }
            catch (NackException ex)
            {
                string text = "Verify was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");

                Log.Error("Error in Program." + text);
                throw new Exception(text);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            if (response == null)
                throw new Exception("No response to Verify request. " + error);

            int tmo = Environment.TickCount;                        // Do this for a max of 5 seconds
            bool processing = true;

            while (processing && (Math.Abs(Environment.TickCount - tmo)) < 5000)
            {
                Thread.Sleep(250);
                response = null;
                error = "";

                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, () =>
                        response = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, new byte[] { 0x03, 0xFF, 0x80 }));
                }
                catch (NackException ex)
                {
                    string text = "Verify Status was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");

                    Log.Error("Error in Program." + text);
                    throw new Exception(text);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                if (response == null)
                    throw new Exception("No response to Verify Status request. " + error);

                processing = (response.Payload[3] == 0x01);
            }

            if (response.Payload[3] != 0x02)
            {
                // The ECU's CRC is read big-endian from payload bytes 4–7 for the error text.
                int received = (response.Payload[4] << 24) + (response.Payload[5] << 16) + (response.Payload[6] << 8) + response.Payload[7];

                throw new Exception("Verify failed. \nFile CRC: " + crc32.ToString("X") + "\nECU CRC: " + received.ToString("X8"));
            }
        }

        /// <summary>
        /// Exceptions from handlers are logged and not passed on, so a UI fault cannot stop a
        /// flash. This includes the case with no subscriber, where the invoke throws.
        /// </summary>
        private void progress(flashState state, float cur, float overall)
        {
            try
            {
                this.Progress.Invoke(state, cur, overall);
            }
            catch (Exception e)
            {
                Log.DebugException("Error in Progress().", e);
            }
        }

        /// <summary>
        /// Trim the Trailing FF's from the App Page
        /// </summary>
        private void TrimAppPage()
        {
            int position;
            MemoryPage src = hexFile.Pages[0];

            // Find the Last Non FF byte
            for (position = (int)src.Length - 1; position > 0; position--)
            {
                if (src.Data[position] != 0xFF)
                    break;
            }

            // The trimmed page keeps the boot/app type; address 0 matches where both layouts place
            // page 0.
            MemoryPage dest = new MemoryPage(0x000, (uint)position+1, 0xFF, MemoryPage.MemoryType.BOOTSTRAP | MemoryPage.MemoryType.APP);

            // Copy New Part
            for (position = 0; position < dest.Length; position++)
            {
                dest.Data[position] = src.Data[position];
            }

            // Replace Application Page with Trimmed Data
            hexFile.Pages[0] = dest;
        }

        /// <summary>
        /// First splits inVal by 30844 into quotient and remainder and combines them as 16803*lo −
        /// 2837*hi. A result that is not positive has 0x7FFFFFFF added. Then come 18 rounds (i from
        /// 0 to 17) of shifting left one bit and XORing with v1 when the sign bit was set, or with
        /// v2 otherwise. Integer overflow wraps, since C# arithmetic is unchecked by default.
        /// </summary>
        int makeVal(int inVal, uint v1, uint v2)
        {
            int hi = inVal / 30844;
            int lo = inVal % 30844;
            int test = 16803 * lo - 2837 * hi;

            if (test > 0)
                inVal = test;
            else
                inVal = test + 0x7FFFFFFF;

            for (int i = 0; i <= 17; i++)
            {
                if (inVal < 0)
                {
                    inVal = (inVal << 1) ^ (int)v1;
                }
                else
                {
                    inVal = (inVal << 1) ^ (int)v2;
                }
            }

            return inVal;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Setting AppOnly throws, so DoFlash never sees that value.
        /// </summary>
        public override FlashType Type
        {
            get
            {
                return flashType;
            }
            set
            {
                if (value == FlashType.AppOnly)
                    throw new Exception ("App Only flashes not supported.");
                
                flashType = value;
            }
        }

        public override IECU ecu
        {
            get
            {
                return _ecu;
            }
            set
            {
                _ecu = value;
            }
        }

        public override Thread refThread
        {
            get
            {
                return _refThread;
            }
            set
            {
                _refThread = value;
            }
        }

        public override bool Disposed
        {
            get
            {
                return _disposed;
            }
            set
            {
                _disposed = value;
            }
        }

        /// <summary>
        /// Changing this after a load does not rebuild the pages, but it does change the constants
        /// in SecurityUnlock.
        /// </summary>
        public override Unit_Type UnitType
        {
            get
            {
                return unitType;
            }
            set
            {
                unitType = value;
            }
        }

        /// <summary>
        /// True from the start of DoFlash until it returns or fails.
        /// </summary>
        public override bool FlashInProgress
        {
            get
            {
                return flashInProgress;
            }
        }

        #endregion

    }
}
