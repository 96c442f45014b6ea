/*
 * Reflashes an isolated EPS controller over ISO 14229 diagnostic services, using memory pages
 * loaded from a HEX image. LoadImgFile prepares an app flash page and a table EEPROM page filled
 * with 0xFF and then lays the file over them. DoFlash drives the sequence: quiet the bus, enter
 * session 2, unlock, erase, program the pages, and return to session 1. Each program step
 * downloads one page in 32-byte blocks, then asks the ECU to confirm a CRC32 of that page. The
 * progress fields are shared across Program calls, so DoFlash resets them before each run.
 */
using System;
using System.Linq;
using System.Threading;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using System.IO;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using NLog;
using DealerDiagnosticSystem.Models.ECU;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Implements a device flash for Gen5 Isolated EPS devices.
    /// </summary>

    public class EPSIsoGen5Reflash : ReflashBase
    {
        // Fields

        private Unit_Type unitType = Unit_Type.Gen5;
        private const int stdCmdTimeout = 1000;
        private IECU _ecu;
        private Thread _refThread;
        private bool _disposed;
        private HexFile hexFile = null;
        private int ovrProgress;
        private int totalBytes;
        private int bytesWritten;
        private FlashType flashType;
        private bool flashInProgress;
        /// <summary>
        /// Raised as (state, step percent, overall percent); every call goes through progress(),
        /// which swallows any exception a handler throws.
        /// </summary>
        public override event ProgressHandler Progress;

        public override event ErrorHandler Error;

        // Constructors

        public EPSIsoGen5Reflash(IECU theecu) : base()
        {
            // Only stores the ECU; no image is loaded until a LoadImgFile overload runs.
            ecu = theecu;
        }

        public EPSIsoGen5Reflash(IECU ecu, string fileName) : this(ecu)
        {
            // Loads right away with the default Gen5 unit type, so this constructor always uses
            // the non-Gen1 page layout.
            LoadImgFile(fileName);
        }

        // Properties

        public override FlashType Type
        {
            get
            {
                return flashType;
            }
            set
            {
                // Rejected here, so DoFlash only has to handle APPandTbls and the tables-only
                // path.
                if (value == FlashType.AppOnly)
                    throw new Exception("App Only flashes not supported.");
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

        public override bool FlashInProgress
        {
            get
            {
                return flashInProgress;
            }
        }

        // Methods

        /// <summary>
        /// Loads Hex file.
        /// </summary>

        public override void LoadImgFile(string fileName, FlashType filetype)
        {
            // The filetype argument is ignored; the page layout depends only on unitType.
            LoadImgFile(fileName);
        }

        /// <summary>
        /// Loads Hex file.
        /// </summary>

        public override void LoadImgFile(string fileName)
        {
            // Pages are added before loading, and DoFlash relies on their order: Pages[0] is the
            // app flash page and Pages[1] is the table page. Each page starts as 0xFF, so
            // addresses the file leaves out stay 0xFF. The Gen1 layout applies only if UnitType is
            // set to Gen1 before this runs, because the field defaults to Gen5.
            hexFile = new HexFile();

            // Setup the blank spaces for app and tables
            if (unitType == Unit_Type.Gen1)
            {
                // Gen1 app:  0x00000 - 0x0FFFF
                hexFile.AddPage(new MemoryPage(0x00000, 0x10000, 0xFF, MemoryPage.MemoryType.Flash));
                // Gen1 tbls: 0x100300 - 0x1009FF
                hexFile.AddPage(new MemoryPage(0x100300, 0x700, 0xFF, MemoryPage.MemoryType.EEProm));
            }
            else
            {
                // Gen2/Gen2P app: 0x00000 - 0x0BFFF
                hexFile.AddPage(new MemoryPage(0x00000, 0x0C000, 0xFF, MemoryPage.MemoryType.Flash));
                // Gen2/Gen2P tbls: 0x100000 - 0x1007FF
                hexFile.AddPage(new MemoryPage(0x100000, 0x800, 0xFF, MemoryPage.MemoryType.EEProm));
            }

            try
            {
                hexFile.LoadFile(fileName);
            }
            catch (Exception ex)
            {
                // Wraps any loader failure so the caller sees one message type, with the original
                // kept as the inner exception.
                throw new Exception("Could not load HEX file: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Loads Hex file.
        /// </summary>

        public void LoadImgFile(Stream stream)
        {
            // Same page layout and order as the file-name overload, so DoFlash can index Pages[0]
            // and Pages[1] the same way.
            hexFile = new HexFile();

            // Setup the blank spaces for app and tables
            if (unitType == Unit_Type.Gen1)
            {
                // Gen1 app:  0x00000 - 0x0FFFF
                hexFile.AddPage(new MemoryPage(0x00000, 0x10000, 0xFF, MemoryPage.MemoryType.Flash));
                // Gen1 tbls: 0x100300 - 0x1009FF
                hexFile.AddPage(new MemoryPage(0x100300, 0x700, 0xFF, MemoryPage.MemoryType.EEProm));
            }
            else
            {
                // Gen2/Gen2P app: 0x00000 - 0x0BFFF
                hexFile.AddPage(new MemoryPage(0x00000, 0x0C000, 0xFF, MemoryPage.MemoryType.Flash));
                // Gen2/Gen2P tbls: 0x100000 - 0x1007FF
                hexFile.AddPage(new MemoryPage(0x100000, 0x800, 0xFF, MemoryPage.MemoryType.EEProm));
            }

            try
            {
                hexFile.LoadFile(stream);
            }
            catch (Exception ex)
            {
                throw new Exception("Could not load HEX file: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Starts the flash process.
        /// </summary>

        public override void DoFlash()
        {
            // These counters persist between runs. Program reads totalBytes as a divisor and
            // overwrites bytesWritten, so they must be reset here.
            ovrProgress = 0;
            totalBytes = 0;
            bytesWritten = 0;

            flashInProgress = true;

            try
            {
                // Change to session 2 and silence J1939
                progress(flashState.Init, 0f, ovrProgress = 0);

                // Silence J1939 by sending DM11 multiple times
                for (int i = 0; i < 4; i++)
                {

                    // A new CANEngine is built on the ECU's link for each of the four rounds. Each
                    // round sends two 8-byte all-zero frames 25 ms apart, so the whole loop takes
                    // about 200 ms.
                    var J1939CanEngine = new CANEngine();
                    J1939CanEngine.Initialize(ecu.Protocol.COMLink, null);
                    J1939CanEngine.Send(0x81, new byte[8]);
                    Thread.Sleep(25);
                    J1939CanEngine.Send(0x211, new byte[8]);
                    Thread.Sleep(25);
                }

                // Passing true means a missing reply to the session change does not stop the
                // flash, but a negative response still throws.
                ChangeMode(2, true);

                progress(flashState.Init, 10f, ovrProgress = 5);

                // The full path trims trailing 0xFF bytes from the app page before summing
                // lengths, so totalBytes counts only the used app data plus the table page. It
                // then unlocks, erases and unlocks again before writing the app over the 20 to 85
                // percent range, which leaves ovrProgress at 85.
                if (flashType == FlashType.APPandTbls)
                {
                    // App
                    TrimAppPage();
                    foreach (MemoryPage p in hexFile.Pages)
                        totalBytes += (int)p.Length;
                    SecurityUnlock();

                    progress(flashState.Init, 100f, ovrProgress = 10);

                    Erase();
                    // Lates ECUs loose unlock after the Erase command, need to re-unlock
                    SecurityUnlock();

                    progress(flashState.Write, 0f, 20f);
                    // Program just the used APP data
                    Program(hexFile.Pages[0], 20, 85);
                }
                else
                {
                    // Truncation app data for timing only
                    totalBytes = (int)hexFile.Pages[1].Length;
                    // The tables-only path does not erase. It sets ovrProgress to 20, so the table
                    // write below runs from 20 to 98 percent instead of 85 to 98.
                    progress(flashState.Init, 100f, ovrProgress = 20);
                }

                // Unlocks again right before the table download, whichever path ran above.
                SecurityUnlock();
                // Program all the TBLs data, this is the setup
                Program(hexFile.Pages[1], ovrProgress, 98);

                // Go back to session 1 and enable J1939
                ChangeMode(1, false);

                // Returning to session 1 comes only after both pages have passed verify, because
                // any failure throws past it.
                progress(flashState.Complete, 100f, ovrProgress = 100);
            }
            catch (Exception ex)
            {
                flashInProgress = false;
                // A thread abort ends the flash without raising Error, so cancelling through the
                // thread is not reported as a failure.
                if (ex.GetType() != typeof(ThreadAbortException))
                {
                    Error(ex, "Flash failed.");
                    Logging.Log.DebugException("Error in DoFlash().", ex);
                }
            }
            // Cleared on both the success and failure paths; the catch never rethrows, so failures
            // surface only through the Error event.
            flashInProgress = false;
        }

        /// <summary>
        /// Changes sessions for flash.
        /// </summary>

        private void ChangeMode(byte mode, bool supressError)
        {
            Iso14229Packet respPkt = null;
            try
            {
                // A negative response is turned into a plain Exception carrying its code from
                // Payload[1]. Any other failure is only logged, leaving respPkt null for the check
                // below.
                App.TheTool.SendAndWaitWithRetry(0, () => { respPkt = ecu.Iso14229SendAndWait(1000, 0x00, Iso14229Service.DiagnosticSessionControl, new byte[] { mode }); });
            }
            catch (NackException nackEx)
            {
                string msg = "ChangeMode was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in ChangeMode." + msg);

                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in ChangeMode(). ", ex);
            }

            // With supressError set, a session change that gets no reply returns normally after
            // the 500 ms wait.
            if (!supressError && respPkt == null)
                throw new Exception("Could not enter mode " + mode.ToString("X2"));

            Thread.Sleep(500);
        }

        /// <summary>
        /// Unlocks via SecurityAccess, 27.
        /// </summary>

        private void SecurityUnlock()
        {
            int tStart = Environment.TickCount;
            Iso14229Packet respPkt = null;

            // 27, 01 - seed request
            try
            {
                // Requests a seed with subfunction 01; the reply's bytes 1 to 4 hold the seed.
                App.TheTool.SendAndWaitWithRetry(0, () => { respPkt = ecu.Iso14229SendAndWait(1000, 0x00, Iso14229Service.SecurityAccess, new byte[] { 01 }); });
            }
            catch (NackException nackEx)
            {
                string msg = "SecurityAccess was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in SecurityAccess." + msg);


                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in SecurityUnlock() SecurityAccess request. ", ex);
            }

            if (respPkt == null)
                throw new Exception("No response to SecurityAccess request!");

            // Builds the seed big-endian from Payload[1..4]; for example, bytes 12 34 56 78 give
            // 0x12345678. The sign bit may be set, and makeVal handles negative input.
            int val = (respPkt.Payload[1] << 24) | (respPkt.Payload[2] << 16) | (respPkt.Payload[3] << 8) | (respPkt.Payload[4]);
            // Gen1 and Gen2 each get their own constant pair. Every other unit type, including the
            // default Gen5, uses the last pair.
            if (unitType == Unit_Type.Gen1)
                val = makeVal(val, 0xB62237FB, 0xB399DC53);
            else if (unitType == Unit_Type.Gen2)
                val = makeVal(val, 0xA8F86055, 0x7414772E);
            else
                val = makeVal(val, 0xA8F86055, 0x7414772F);

            respPkt = null;
            string exMsg = "";

            // 27, 02, val[] - key send
            try
            {
                // Sends the key with subfunction 02, big-endian in four bytes, so a key of
                // 0x0A0B0C0D goes out as 02 0A 0B 0C 0D.
                App.TheTool.SendAndWaitWithRetry(0, () => { respPkt = ecu.Iso14229SendAndWait(1000, 0x00, Iso14229Service.SecurityAccess, new byte[] { 02, (byte)((val & 0xFF000000) >> 24), (byte)((val & 0x00FF0000) >> 16), (byte)((val & 0x0000FF00) >> 8), (byte)(val & 0x000000FF) }); });
            }
            catch (NackException nackEx)
            {
                string msg = "Unlock was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in SecurityAccess." + msg);

                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in SecurityUnlock() Unlock request. ", ex);
                exMsg = ex.Message;
            }

            // A missing reply fails the unlock. Any reply that is not a negative response counts
            // as success here.
            if (respPkt == null)
                throw new Exception("No response to Unlock request. " + exMsg);
        }

        /// <summary>
        /// Sends erase command for both app and tables and does verify at end.
        /// </summary>

        private void Erase()
        {
            progress(flashState.Erase, 0f, 10f);

            Iso14229Packet respPkt = null;
            double val;
            string exMsg = "";

            // Start Erase MC 1
            // 31 01FF 00, CRC? 
            try
            {
                // Starts the erase routine (start 01, identifier FF 00), which covers both areas
                // in one request.
                App.TheTool.SendAndWaitWithRetry(0, () => { respPkt = ecu.Iso14229SendAndWait(1000, 0x00, Iso14229Service.RoutineControl, new byte[] { 0x01, 0xFF, 0x00 }); });
            }
            catch (NackException nackEx)
            {
                string msg = "Start Erase was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Erase." + msg);

                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in Erase()  Start Erase request. ", ex);
                exMsg = ex.Message;
            }

            if (respPkt == null)
                throw new Exception("No response to SecurityAccess request. " + exMsg);

            int tStart = Environment.TickCount;
            bool inProg = true;
            // Polls every 250 ms until the status byte Payload[3] stops reading 0x01, or until 90
            // s pass. If time runs out, the loop just ends and the final progress report still
            // follows.
            while (inProg && Math.Abs(Environment.TickCount - tStart) < 90000)
            {
                // Erase status MC 03
                Thread.Sleep(250);
                respPkt = null;
                exMsg = "";
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, () => { respPkt = ecu.Iso14229SendAndWait(1000, 0x00, Iso14229Service.RoutineControl, new byte[] { 0x03, 0xFF, 0x00 }); });
                }
                catch (NackException nackEx)
                {
                    string msg = "Erase Status was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                    Logging.Log.Error("Error in Erase." + msg);

                    throw new Exception(msg);
                }
                catch (Exception ex)
                {
                    exMsg = ex.Message;
                }
                if (respPkt == null)
                    throw new Exception("No response to Erase Status request. " + exMsg);

                inProg = (respPkt.Payload[3] == 0x01);
                // Maps elapsed time onto the 90 s window, and the overall figure onto 10 to 20.
                // For example, 45000 ms gives val 50 and an overall value of 50 / 10 + 10 = 15.
                val = Math.Abs(Environment.TickCount - tStart) * 100 / 90000;
                progress(flashState.Erase, (int)val, (int)(val / 10 + 0xA));
            }

            progress(flashState.Erase, 100f, 20f);
        }

        /// <summary>
        /// Programs and verifies data for app and tables.
        /// </summary>

        private void Program(MemoryPage page, int startProgress, int endProgress)
        {
            // The whole page goes in one RequestDownload: pos starts at 0, so downloadLength
            // equals the full page length and downloadEnd is the page end.
            int len = (int)page.Length;
            uint _crc32 = 0;
            int downloadStartAbs;
            int downloadLength;

            int i, pos, curLen, val;
            float f;

            byte seqNumber = 0x00;

            CRC32 _crc = new CRC32();
            _crc.Initialize();

            {
                pos = 0;

                // Verified Request Download, 34
                {
                    downloadStartAbs = (int)page.StartAddress + pos;
                    int tPos = pos;
                    int downloadEnd;
                    downloadLength = Math.Min(len, (int)(page.Length - pos));
                    downloadEnd = tPos + downloadLength;
                    i = downloadEnd;
                    Iso14229Packet respPkt = null;
                    string exMsg = "";
                    try
                    {
                        // The payload is format 00, then 0x44, then a 4-byte big-endian start
                        // address and a 4-byte big-endian length. A 0x800-byte page at 0x100000
                        // sends 00 44 00 10 00 00 00 00 08 00.
                        App.TheTool.SendAndWaitWithRetry(0, () => { respPkt = ecu.Iso14229SendAndWait(1000, 0x00, Iso14229Service.RequestDownload, new byte[] { 0x00, 0x44, (byte)((downloadStartAbs & 0xFF000000) >> 24), (byte)((downloadStartAbs & 0x00FF0000) >> 16), (byte)((downloadStartAbs & 0x0000FF00) >> 8), (byte)(downloadStartAbs & 0x000000FF), (byte)((downloadLength & 0xFF000000) >> 24), (byte)((downloadLength & 0x00FF0000) >> 16), (byte)((downloadLength & 0x0000FF00) >> 8), (byte)(downloadLength & 0x000000FF) }); });
                    }
                    catch (NackException nackEx)
                    {
                        string msg = "RequestDownload was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                        Logging.Log.Error("Error in Program." + msg);

                        throw new Exception(msg);
                    }
                    catch (Exception ex)
                    {
                        exMsg = ex.Message;
                    }

                    if (respPkt == null)
                        throw new Exception("No response to Download request. " + exMsg);

                    // Transfer Data, 36
                    seqNumber = 0x00;

                    while (pos < downloadEnd)
                    {
                        // Blocks are at most 32 data bytes, so the last block carries the
                        // remainder; a 0x1234-byte page ends with a 20-byte block.
                        curLen = Math.Min(i - pos, 32);

                        //' The .NET serial port class only seems to send up to 32 bytes
                        byte[] data = new byte[curLen + 1];

                        //' Set Seq #
                        data[0] = seqNumber = (byte)(seqNumber + 1);
                        Array.Copy(page.Data, pos, data, 1, curLen);

                        respPkt = null;
                        exMsg = "";
                        try
                        {
                            // Data blocks use a 3000 ms timeout and address 0x02, unlike the 1000
                            // ms and 0x00 used by the other requests.
                            App.TheTool.SendAndWaitWithRetry(0, () => { respPkt = ecu.Iso14229SendAndWait(3000, 0x02, Iso14229Service.TransferData, data); });
                        }
                        catch (NackException nackEx)
                        {
                            string msg = "TransferData was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                            Logging.Log.Error("Error in Program." + msg);

                            throw new Exception(msg);
                        }
                        catch (Exception ex)
                        {
                            exMsg = ex.Message;
                        }
                        if (respPkt == null)
                            throw new Exception("No response to TransferData request. " + exMsg);

                        pos += curLen;

                        // The step figure is a percentage of the whole job. The overall figure
                        // interpolates within this call's range; for example, with range 20 to 98
                        // after 32 of 2048 bytes it is 0.015625 * 78 + 20, about 21.2. A
                        // totalBytes of 0 would make this division throw.
                        val = ((bytesWritten + pos) * 100) / totalBytes;
                        f = (float)pos / (float)page.Length;
                        progress(flashState.Write, val, ((float)f * (endProgress - startProgress)) + startProgress);
                    }

                    // Request Transfer Exit, 37
                    respPkt = null;
                    exMsg = "";
                    try
                    {
                        App.TheTool.SendAndWaitWithRetry(0, () => { respPkt = ecu.Iso14229SendAndWait(1000, 0x00, Iso14229Service.RequestTransferExit, new byte[0]); });
                    }
                    catch (NackException nackEx)
                    {
                        string msg = "RequestTransferExit was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                        Logging.Log.Error("Error in Program." + msg);

                        throw new Exception(msg);
                    }
                    catch (Exception ex)
                    {
                        exMsg = ex.Message;
                    }

                    if (respPkt == null)
                        throw new Exception("No response to RequestTransferExit request. " + exMsg);
                }
            }

            // Get CRC32 as the ECU is going to calc it for comparison.
            _crc32 = _crc.AddCRC(page.Data, 0, page.Data.Length);
            // CRC it inverted by the ECU
            _crc32 ^= 0xFFFFFFFF;

            // Set to this page's length, not added to the old value. On the full path, the table
            // write's step percentage therefore counts from the app page length.
            bytesWritten = (int)page.Length;
            // Carries the end of this range forward, so DoFlash can start the next Program call
            // where this one stopped.
            ovrProgress = endProgress;

            verify(page, _crc32);
        }

        /// <summary>
        /// Verifies that all bytes were properly written.
        /// </summary>

        private void verify(MemoryPage p, uint crc32)
        {
            Iso14229Packet respPkt = null;
            string exMsg = "";
            // Start verify
            // 31 01 FF 80 CRC? 

            try
            {
                // Starts the check routine (start 01, identifier FF 80) with the expected CRC
                // appended big-endian.
                App.TheTool.SendAndWaitWithRetry(0, () => { respPkt = ecu.Iso14229SendAndWait(1000, 0x00, Iso14229Service.RoutineControl, new byte[] { 0x01, 0xFF, 0x80, (byte)((crc32 & 0xFF000000) >> 24), (byte)((crc32 & 0x00FF0000) >> 16), (byte)((crc32 & 0x0000FF00) >> 8), (byte)(crc32 & 0x000000FF) }); });
            }
            catch (NackException nackEx)
            {
                string msg = "Verify was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Program." + msg);

                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
            }

            if (respPkt == null)
                throw new Exception("No response to Verify request. " + exMsg);

            int tStart = Environment.TickCount;

            bool inProg = true;
            // This can take some time and the ECU will be pounding out CAN messages at us.
            while (inProg && Math.Abs(Environment.TickCount - tStart) < 5000)
            {
                // Verify status MC 03
                Thread.Sleep(250);
                respPkt = null;
                exMsg = "";
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, () => { respPkt = ecu.Iso14229SendAndWait(1000, 0x00, Iso14229Service.RoutineControl, new byte[] { 0x03, 0xFF, 0x80 }); });
                }
                catch (NackException nackEx)
                {
                    string msg = "Verify Status was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                    Logging.Log.Error("Error in Program." + msg);

                    throw new Exception(msg);
                }
                catch (Exception ex)
                {
                    exMsg = ex.Message;
                }
                if (respPkt == null)
                    throw new Exception("No response to Verify Status request. " + exMsg);

                inProg = respPkt.Payload[3] == 0x01;
            }
            // Only a final status of 0x02 passes. Any other value fails, including 0x01 left over
            // when the 5 s window expires, and the ECU's CRC is then taken big-endian from
            // Payload[4..7].
            if (respPkt.Payload[3] != 0x02)
            {
                int eCrc = (respPkt.Payload[4] << 24) + (respPkt.Payload[5] << 16) + (respPkt.Payload[6] << 8) + respPkt.Payload[7];
                throw new Exception("Verify failed. \nFile CRC: " + crc32.ToString("X") + "\nECU CRC: " + eCrc.ToString("X8"));
            }
        }

        /// <summary>
        /// Sends the progress callback, if provided.
        /// </summary>

        private void progress(flashState state, float cur, float overall)
        {
            try
            {
                // With no subscriber this invocation throws a NullReferenceException, which the
                // catch below also logs and swallows.
                Progress(state, cur, overall);
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in Progress().", e);
            }
        }

        // Special methods

        /// <summary>
        /// Trims trailing blank bytes from the app page.
        /// </summary>

        private void TrimAppPage()
        {
            // Scan app page backwards for 1st non-FF byte
            int i;
            // Scans down to index 1 only. If the page is all 0xFF, i stops at 0 and the trimmed
            // page keeps a single byte.
            MemoryPage p1 = hexFile.Pages[0];
            for (i = (int)p1.Length - 1; i > 0; i--)
            {
                if (p1.Data[i] != 0xFF)
                    break;
            }

            // Rechunk the app page
            MemoryPage p2 = new MemoryPage(0, (uint)(i + 1), 0xFF, MemoryPage.MemoryType.Flash);
            for (i = 0; i < p2.Length; i++)
            {
                p2.Data[i] = p1.Data[i];
            }
            // Replacing Pages[0] here is what makes DoFlash's totalBytes sum and the app download
            // use the trimmed length.
            hexFile.Pages[0] = p2;
        }

        /// <summary>
        /// Seed key algorithm for Isolated Gen5/Gen2 EPS CPUs.
        /// </summary>

        private int makeVal(int inVal, UInt32 v1, UInt32 v2)
        {
            // C# division truncates toward zero, so a negative seed gives a negative q and r. For
            // inVal = -1, q is 0 and r is -1, so ac is -16803, and adding Int32.MaxValue gives
            // 2147466844.
            int q = (inVal / 30844);
            int r = (inVal % 30844);
            // The intermediate values stay in int range: 16803 times the largest remainder, 30843,
            // is about 5.2e8.
            int ac = (16803 * r) - (2837 * q);
            if (ac > 0)
                inVal = (int)ac;
            else
                inVal = (int)(ac + Int32.MaxValue);

            // Runs 18 rounds (i from 0 to 17). Each round shifts left by one bit and XORs with v1
            // when the sign bit was set before the shift, otherwise with v2. The int-by-uint XOR
            // is done as long, and the cast back keeps only the low 32 bits.
            for (int i = 0; i <= 17; i++)
            {
                if (inVal < 0)
                    inVal = (int)((inVal << 1) ^ v1);
                else
                    inVal = (int)((inVal << 1) ^ v2);
            }
            return inVal;
        }
    }
}
