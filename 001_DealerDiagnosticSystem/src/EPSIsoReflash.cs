/*
 * Reflashes an EPS ECU over CAN using ISO 14229 requests. A HEX image is loaded into two fixed
 * memory pages whose layout depends on the unit type. DoFlash then sends wake-up frames, enters
 * the programming session and unlocks security, optionally erases and writes the application page,
 * writes the data page, and returns to the default session. Each ISO 14229 request goes through
 * App.TheTool.SendAndWaitWithRetry and ecu.Iso14229SendAndWait, and a NackException becomes an
 * exception that names the service and the code byte. UnitType must be set before the image is
 * loaded, because it selects both the page layout and the security constants.
 */
using System;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using System.Threading;
using System.IO;
using DealerDiagnosticSystem.Models.ECU;
using static DealerDiagnosticSystem.Logging;
using PRIVIVAN.DNL2.Core.Protocols;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// This class reflashes an EPS ECU using the ISO-14229 application layer over CAN.
    /// </summary>
    public class EPSIsoReflash : ReflashBase
    {
        /// <summary>
        /// Used as the timeout argument for every ISO 14229 request here except TransferData, which
        /// passes 3000.
        /// </summary>
        private const int stdCmdTimeout = 1000;

        private DealerDiagnosticSystem.Models.ECU.IECU _ecu;
        private Thread _refThread;
        private bool _disposed;
        /// <summary>
        /// Built by LoadImgFile. Pages[0] is the App page and Pages[1] the Data page, following the
        /// AddPage order. DoFlash needs an image loaded first.
        /// </summary>
        private HexFile hexFile;
        /// <summary>
        /// Overall percentage carried from one stage to the next; Program uses it as the start
        /// point for the data page.
        /// </summary>
        private int ovrProgress;
        /// <summary>
        /// Denominator for the per-write percentage in Program, set in DoFlash before any page is
        /// written.
        /// </summary>
        private int totalBytes;
        /// <summary>
        /// Length of the page most recently programmed. It is added to the current offset so the
        /// second page's percentage continues from the first page's.
        /// </summary>
        private int bytesWritten;
        private FlashType flashType;
        private bool flashInProgress;

        /// <summary>
        /// Defaults to Gen1, so any image loaded before UnitType is changed uses the Gen1 layout.
        /// </summary>
        private Unit_Type unitType = Unit_Type.Gen1;

        /// <summary>
        /// Instantiates a new EPSIsoReflash.
        /// </summary>
        /// <param name="theecu">ECU to reflash.</param>
        public EPSIsoReflash(IECU theecu)
        {
            ecu = theecu;
        }

        /// <summary>
        /// Instantiates a new EPSIsoReflash and loads the given file.
        /// </summary>
        /// <param name="ecu">ECU to reflash.</param>
        /// <param name="fileName">File to load.</param>
        public EPSIsoReflash(IECU ecu, string fileName) : this(ecu)
        {
            // At construction unitType is still Gen1. A non-Gen1 unit therefore needs UnitType set
            // and the image loaded again.
            LoadImgFile(fileName);
        }

        /// <summary>
        /// Determines whether or not entire flash part will be updated or just the application.
        /// </summary>
        public override FlashType Type { get { return flashType; } set { if (value == FlashType.AppOnly) throw new Exception("App Only flashes not supported."); flashType = value; } }

        public override IECU ecu { get { return _ecu; } set { _ecu = value; } }

        public override Thread refThread { set { _refThread = value; } get { return _refThread; } }

        public override bool Disposed { get { return _disposed; } set { _disposed = value; } }

        /// <summary>
        /// Raised only through the progress wrapper, which catches handler exceptions.
        /// </summary>
        public override event ProgressHandler Progress;

        public override event ErrorHandler Error;

        /// <summary>
        /// Specifies what unit type the ECU is. Some reflashes differ based on the unit type.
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
        /// Whether or not the flash is in progress currently.
        /// </summary>
        public override bool FlashInProgress
        {
            get { return flashInProgress; }
        }

        /// <summary>
        /// Loads the specified file.
        /// </summary>
        /// <param name="fileName">Path of file to load.</param>
        /// <param name="filetype">Type of flash (not used in this reflash tool).</param>
        public override void LoadImgFile(string fileName, FlashType filetype)
        {
            // filetype is ignored; the page layout comes only from unitType.
            LoadImgFile(fileName);
        }

        /// <summary>
        /// Loads the specified file.
        /// </summary>
        /// <param name="fileName">Path of file to load.</param>
        public override void LoadImgFile(string fileName)
        {
            // A fresh HexFile replaces any earlier image, so pages trimmed by a previous flash are
            // not reused.
            hexFile = new HexFile();
            // Gen1 uses a 0x10000-byte App page at 0 and a 0x700-byte Data page at 0x100300. Other
            // units use a 0xC000-byte App page and a 0x800-byte Data page at 0x100000. Pages are
            // filled with 0xFF, the byte TrimAppPage treats as empty.
            if (unitType == Unit_Type.Gen1)
            {
                hexFile.AddPage(new MemoryPage(0x00000000, 0x00010000, 0xFF, MemoryPage.MemoryType.App));
                hexFile.AddPage(new MemoryPage(0x00100300, 0x00000700, 0xFF, MemoryPage.MemoryType.Data));
            }
            else
            {
                hexFile.AddPage(new MemoryPage(0x00000000, 0xC000, 0xFF, MemoryPage.MemoryType.App));
                hexFile.AddPage(new MemoryPage(0x00100000, 0x00000800, 0xFF, MemoryPage.MemoryType.Data));
            }

            try
            {
                hexFile.LoadFile(fileName);
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception.
                throw new Exception("Could not load HEX file: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Loads image from the given stream.
        /// </summary>
        /// <param name="stream">Stream connected to the HEX input.</param>
        public void LoadImgFile(Stream stream)
        {
            // This page layout must match the path overload, or the two loading routes would flash
            // different address ranges.
            hexFile = new HexFile();
            if (unitType == Unit_Type.Gen1)
            {
                hexFile.AddPage(new MemoryPage(0x00000000, 0x00010000, 0xFF, MemoryPage.MemoryType.App));
                hexFile.AddPage(new MemoryPage(0x00100300, 0x00000700, 0xFF, MemoryPage.MemoryType.Data));
            }
            else
            {
                hexFile.AddPage(new MemoryPage(0x00000000, 0x0000C000, 0xFF, MemoryPage.MemoryType.App));
                hexFile.AddPage(new MemoryPage(0x00100000, 0x00000800, 0xFF, MemoryPage.MemoryType.Data));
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
        /// Starts the reflash with the currently loaded image.
        /// </summary>
        public override void DoFlash()
        {
            // Counters are reset so a repeated DoFlash on the same object starts its percentages
            // from zero.
            ovrProgress = 0;
            totalBytes = 0;
            bytesWritten = 0;
            flashInProgress = true;

            try
            {
                progress(flashState.Init, 0, (ovrProgress = 0));

                // Four rounds, each creating a new CANEngine on the ECU's COM link and sending
                // eight zero bytes to IDs 0x81 and 0x211. The 25 ms pauses make about 200 ms in
                // total.
                for (int i = 0; i < 4; i++)
                {
                    CANEngine prot = new CANEngine();
                    prot.Initialize(ecu.Protocol.COMLink, null);
                    prot.Send(0x81, new byte[8]);
                    Thread.Sleep(25);
                    prot.Send(0x211, new byte[8]);
                    Thread.Sleep(25);
                }

                // With the error suppressed, a missing response does not stop the flash, but a NAK
                // still throws.
                ChangeMode(0x02, true); //Change to programming session (flashing mode)

                progress(flashState.Init, 10, (ovrProgress = 5));

                if (Type == FlashType.AppAndCal)
                {
                    // Trimming happens before totalling, so totalBytes counts the App page only up
                    // to its last non-0xFF byte.
                    TrimAppPage();
                    foreach (MemoryPage page in hexFile.Pages)
                        totalBytes += (int)page.Length;

                    // Security is unlocked again before erase, before the App write and before the
                    // Data write.
                    SecurityUnlock();

                    //Now erase
                    progress(flashState.Init, 100, (ovrProgress = 10));
                    Erase();

                    SecurityUnlock();

                    //Now write
                    progress(flashState.Write, 0, 20);
                    // The App page fills the overall range 20 to 85. Program leaves ovrProgress at
                    // 85 for the Data page.
                    Program(hexFile.Pages[0], 20, 85);
                }
                else
                {
                    // Without the App page, only the Data page is counted, and overall progress
                    // jumps straight to 20.
                    totalBytes = (int)hexFile.Pages[1].Length;
                    progress(flashState.Init, 100, (ovrProgress = 20));
                }

                SecurityUnlock();

                //Now write cal
                Program(hexFile.Pages[1], ovrProgress, 98);

                // Returning to session 0x01 does not suppress errors, so a missing response fails
                // the flash here.
                ChangeMode(0x01, false);

                progress(flashState.Finish, 100, (ovrProgress = 100));

            }
            catch (Exception ex)
            {
                // A ThreadAbortException, for example from aborting refThread, ends the flash
                // without raising Error or logging.
                flashInProgress = false;

                if (ex.GetType() != typeof(ThreadAbortException))
                {
                    Error(ex, "Flash failed.");
                    Log.DebugException("Error in DoFlash().", ex);
                }
            }
            // Reached both after success and after a handled failure, so the flag is always
            // cleared on exit.
            flashInProgress = false;
        }

        /// <summary>
        /// Sends DiagnosticSessionControl with the mode byte. A NAK throws with the code from
        /// Payload[1]. Other exceptions are only logged, so with supressError the method returns
        /// normally even with no response.
        /// </summary>
        private void ChangeMode(byte mode, bool supressError)
        {
            Iso14229Packet respPkt = null;
            try
            {

                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { mode });
                });
            }
            catch (NackException nackEx)
            {
                string errString = "ChangeMode was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in ChangeMode." + errString);
                throw new Exception(errString);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in ChangeMode(). ", ex);
            }

            if (!supressError && respPkt == null)
            {
                throw new Exception("Could not enter mode " + mode.ToString("X2"));
            }

            // The 500 ms pause follows every mode change that did not throw.
            Thread.Sleep(500);
        }

        /// <summary>
        /// Runs a two-step SecurityAccess exchange: subfunction 0x01 returns a seed, and
        /// subfunction 0x02 sends back a key computed from that seed by makeVal.
        /// </summary>
        private void SecurityUnlock()
        {
            Iso14229Packet respPkt = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.SecurityAccess, new byte[] { 0x01 });
                });
            }
            catch (NackException nackEx)
            {
                string errString = "SecurityAccess was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in SecurityAccess." + errString);
                throw new Exception(errString);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in SecurityUnlock() SecurityAccess request. ", ex);
            }

            if (respPkt == null)
                throw new Exception("No response to SecurityAccess request!");

            // Seed bytes 1 to 4 are read big-endian; for example 12 34 56 78 gives 0x12345678.
            int value = (respPkt.Payload[1] << 24) | (respPkt.Payload[2] << 16) | (respPkt.Payload[3] << 8) | (respPkt.Payload[4]);

            // The two makeVal constants differ by unit type, so a wrong UnitType produces a key
            // the ECU will reject.
            if (unitType == Unit_Type.Gen1)
                value = makeVal(value, 0xB62237FB, 0xB399DC53);
            else
                value = makeVal(value, 0xA8F86055, 0x7414772E);

            // respPkt is cleared so the next null check reflects only the response to the key.
            respPkt = null;
            string exMessage = "";

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.SecurityAccess, new byte[] { 0x02, (byte)((value & 0xFF000000) >> 24), (byte)((value & 0x00FF0000) >> 16), (byte)((value & 0x0000FF00) >> 8), (byte)(value & 0x000000FF) });
                });
            }
            catch (NackException nackEx)
            {
                string errString = "Unlock was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in SecurityAccess." + errString);
                throw new Exception(errString);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in SecurityUnlock() Unlock request. ", ex);
                exMessage = ex.Message;
            }

            if (respPkt == null)
                throw new Exception("No response to Unlock request. " + exMessage);
        }

        /// <summary>
        /// Starts routine 0xFF00 with RoutineControl subfunction 0x01, then polls it with
        /// subfunction 0x03 until the status changes or time runs out. It reports erase progress
        /// from elapsed time.
        /// </summary>
        private void Erase()
        {
            progress(flashState.Erase, 0, 10);
            Iso14229Packet respPkt = null;
            string exMessage = "";

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, new byte[] { 0x01, 0xFF, 0x00 });
                });
            }
            catch (NackException nackEx)
            {
                string errString = "Start Erase was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in Erase." + errString);
                throw new Exception(errString);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in Erase()  Start Erase request. ", ex);
                exMessage = ex.Message;
            }

            if (respPkt == null)
                throw new Exception("No response to SecurityAccess request. " + exMessage);

            int check; bool erasing;
            int erasePercent;

            check = Environment.TickCount;
            erasing = true;

            // Polling stops when Payload[3] is no longer 0x01, or once 90,000 ms (60*1000*1.5)
            // have passed since the start request.
            while (erasing && Math.Abs(Environment.TickCount - check) < (60 * 1000 * 1.5))
            {
                Thread.Sleep(250);

                respPkt = null;
                exMessage = "";

                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, () =>
                    {
                        respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, new byte[] { 0x03, 0xFF, 0x00 });
                    });
                }
                catch (NackException nackEx)
                {
                    string errString = "Erase Status was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                    Log.Error("Error in Erase." + errString);
                    throw new Exception(errString);
                }
                catch (Exception ex)
                {
                    exMessage = ex.Message;
                }

                if (respPkt == null)
                    throw new Exception("No response to Erase Status request. " + exMessage);

                erasing = respPkt.Payload[3] == 0x01;

                // The percentage is elapsed time out of 90 s, not reported by the ECU. For
                // example, 45,000 ms gives 50, and overall (50/10)+10 = 15.
                erasePercent = (Math.Abs(Environment.TickCount - check) * 100) / (90 * 1000);

                progress(flashState.Erase, erasePercent, (erasePercent / 10) + 10);
            } //End of while

            // Always reports a finished erase at overall 20 once the loop ends.
            progress(flashState.Erase, 100, 20);
        }

        /// <summary>
        /// Writes one page with a single RequestDownload, 32-byte TransferData blocks and
        /// RequestTransferExit. It then computes a CRC of the whole page and has the ECU verify it.
        /// </summary>
        private void Program(MemoryPage page, int startProgress, int endProgress)
        {
            int downloadStartAbs;
            int downloadLength;

            int tbd = (int)page.Length;
            uint crc32 = 0;

            int packetsize;

            int lastIndex = 0, end;

            float percent;
            byte tdSeqNo = 0;

            CRC32 crcObj = new CRC32();
            crcObj.Initialize();

            // Runs once, and tbd equals the page length with lastIndex at 0, so downloadLength is
            // always the whole page.
            for (int i = 0; i < 1; i++)
            {
                downloadStartAbs = (int)page.StartAddress + lastIndex; //Start address

                int downloadStartRel = lastIndex;
                downloadLength = Math.Min(tbd, (int)((ulong)page.Length - (ulong)lastIndex)); //Length to download
                end = downloadStartRel + downloadLength;

                Iso14229Packet respPkt = null;
                string exMessage = "";

                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, () =>
                    {
                        // 0x00 is the data format and 0x44 says the address and the length each
                        // take four bytes, sent big-endian after it.
                        respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RequestDownload,
                            new byte[] { 
                                    0x00, (byte)0x44,
                                    (byte)((downloadStartAbs & 0xFF000000) >> 24),
                                    (byte)((downloadStartAbs & 0x00FF0000) >> 16),
                                    (byte)((downloadStartAbs & 0x0000FF00) >> 8),
                                    (byte)((downloadStartAbs & 0x000000FF)),
                                    (byte)((downloadLength & 0xFF000000) >> 24),
                                    (byte)((downloadLength & 0x00FF0000) >> 16),
                                    (byte)((downloadLength & 0x0000FF00) >> 8),
                                    (byte)((downloadLength & 0x000000FF))
                            });
                    });
                    
                }
                catch (NackException nackEx)
                {
                    string errString = "RequestDownload was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                    Log.Error("Error in Program." + errString);
                    throw new Exception(errString);
                }
                catch (Exception ex)
                {
                    exMessage = ex.Message;
                }

                if (respPkt == null)
                    throw new Exception("No response to Download request. " + exMessage);

                tdSeqNo = 0;

                // Data is sent 32 bytes at a time with a shorter final block; for example, a
                // trimmed 100-byte page goes as 32, 32, 32 and 4.
                while (lastIndex < end)
                {
                    if (lastIndex + 32 > end)
                        packetsize = end - lastIndex; //Adjust for partial packet
                    else
                        packetsize = 32; //Standard full size packet

                    byte[] data = new byte[packetsize + 1];

                    // The block counter starts at 1 and the byte cast wraps 255 back to 0.
                    data[0] = tdSeqNo = (byte)(tdSeqNo + 1);

                    Array.Copy(page.Data, lastIndex, data, 1, packetsize);

                    respPkt = null;
                    exMessage = "";

                    try
                    {
                        App.TheTool.SendAndWaitWithRetry(0, () =>
                        {
                            // TransferData uses a 3000 timeout and 2 as the second argument,
                            // unlike the 1000 and 0 used for the other requests.
                            respPkt = ecu.Iso14229SendAndWait(3000, 2, Iso14229Service.TransferData, data);
                        });
                    }
                    catch (NackException nackEx)
                    {
                        string errString = "TransferData was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                        Log.Error("Error in Program." + errString);
                        throw new Exception(errString);
                    }
                    catch (Exception ex)
                    {
                        exMessage = ex.Message;
                    }

                    if (respPkt == null)
                        throw new Exception("No response to TransferData request. " + exMessage);

                    lastIndex += packetsize;
                    // percent is this page's fraction. abPercent spans both pages. For example,
                    // with a 40,000-byte App page and a 1,792-byte Data page (totalBytes 41,792),
                    // Data offset 896 gives (40,000+896)*100/41,792 = 97. Overall is
                    // 0.5*(98-85)+85 = 91.5.
                    percent = (float)lastIndex / page.Length;
                    int abPercent = (int)(((bytesWritten + lastIndex) * 100) / totalBytes);

                    progress(flashState.Write, abPercent, (percent * (endProgress - startProgress)) + startProgress);
                }

                respPkt = null;
                exMessage = "";

                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, () =>
                    {
                        respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RequestTransferExit, new byte[] { });
                    });
                }
                catch (NackException nackEx)
                {
                    string errString = "RequestTransferExit was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                    Log.Error("Error in Program." + errString);
                    throw new Exception(errString);
                }
                catch (Exception ex)
                {
                    exMessage = ex.Message;
                }

                if (respPkt == null)
                    throw new Exception("No response to RequestTransferExit request. " + exMessage);

            } //End of block writing

            // The CRC covers page.Data from start to end and is then inverted with 0xFFFFFFFF
            // before being sent for verification.
            crc32 = crcObj.AddCRC(page.Data, 0, page.Data.Length);
            crc32 ^= 0xFFFFFFFF;

            // bytesWritten is set rather than added to, which covers the two-page sequence DoFlash
            // runs.
            bytesWritten = (int)page.Length;
            ovrProgress = endProgress;

            verify(page, crc32);
        }

        /// <summary>
        /// Starts routine 0xFF80 with the CRC big-endian, then polls it every 250 ms for up to 5000
        /// ms while Payload[3] is 1.
        /// </summary>
        private void verify(MemoryPage p, uint crc32)
        {
            Iso14229Packet respPkt = null;
            string exMessage = "";

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl,
                        new byte[] {
                            0x01,
                            0xFF, 0x80,
                            (byte)((crc32 & 0xFF000000) >> 24),
                            (byte)((crc32 & 0x00FF0000) >> 16),
                            (byte)((crc32 & 0x0000FF00) >> 8),
                            (byte)((crc32 & 0x000000FF))
                        });
                });
            }
            catch (NackException nackEx)
            {
                string errString = "Verify was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in Program." + errString);
                throw new Exception(errString);
            }
            catch (Exception ex)
            {
                exMessage = ex.Message;
            }

            if (respPkt == null)
                throw new Exception("No response to Verify request. " + exMessage);

            int check = Environment.TickCount;

            bool verifying = true;
            while (verifying && Math.Abs(Environment.TickCount - check) < 5000)
            {
                Thread.Sleep(250);

                respPkt = null;
                exMessage = "";

                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, () =>
                    {
                        respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, new byte[] { 0x03, 0xFF, 0x80 });
                    });
                }
                catch (NackException nackEx)
                {
                    string errString = "Verify Status was NAKed with code " + nackEx.NackPacket.Payload[1].ToString("X2");
                    Log.Error("Error in Program." + errString);
                    throw new Exception(errString);
                }
                catch (Exception ex)
                {
                    exMessage = ex.Message;
                }

                if (respPkt == null)
                    throw new Exception("No response to Verify Status request. " + exMessage);

                verifying = (respPkt.Payload[3] == 1);
            }

            // Any final status other than 2 throws, including a poll that timed out while still 1.
            // Bytes 4 to 7 are read as the ECU's CRC for the message.
            if (respPkt.Payload[3] != 2) //2=Ok
            {
                int ecuCrc = (respPkt.Payload[4] << 24) + (respPkt.Payload[5] << 16) + (respPkt.Payload[6] << 8) + respPkt.Payload[7];
                throw new Exception("Verify failed. \nFile CRC: " + crc32.ToString("X") + "\nECU CRC: " + ecuCrc.ToString("X8"));
            }
        }

        /// <summary>
        /// Handler exceptions, and the NullReferenceException from an unsubscribed event, are
        /// logged and swallowed so reporting cannot abort the flash.
        /// </summary>
        private void progress(flashState state, float cur, float overall)
        {
            try
            {
                Progress(state, cur, overall);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in Progress().", ex);
            }
        }

        /// <summary>
        /// Shortens the App page to end at its last non-0xFF byte; for example, a last data byte at
        /// 0x3FFF gives length 0x4000.
        /// </summary>
        private void TrimAppPage()
        {
            int i;
            MemoryPage appPage = hexFile.Pages[0];
            // The scan stops at index 0, so an App page of all 0xFF still keeps one byte.
            for (i = (int)appPage.Length - 1; i > 0; i--)
            {
                if (appPage.Data[i] != 0xFF)
                    break;
            }

            // The new page starts at address 0, the same start address that both layouts give the
            // App page.
            MemoryPage newApp = new MemoryPage(0x00000000, (uint)(i + 1), 0xFF, MemoryPage.MemoryType.App);

            for (i = 0; i < (long)newApp.Length; i++)
                newApp.Data[i] = appPage.Data[i];

            hexFile.Pages[0] = newApp;
        }

        /// <summary>
        /// Turns the seed into the key in two stages: a multiply step on the seed, then 18 rounds
        /// of shift-and-XOR using v1 and v2.
        /// </summary>
        int makeVal(int inVal, uint v1, uint v2)
        {
            // Integer division truncates toward zero, so a negative seed gives a negative hi and
            // lo.
            int hi = inVal / 30844;
            int lo = inVal % 30844;
            int test = (16803 * lo) - (2837 * hi);
            int tmp;

            // A result of zero or less gets int.MaxValue added.
            if (test > 0)
                inVal = test;
            else
                inVal = test + int.MaxValue;

            // The loop runs for i from 0 to 17, which is 18 rounds.
            for (int i = 0; i <= 17; i++)
            {
                tmp = inVal;

                // The sign of the value before shifting decides the XOR constant: a set top bit
                // selects v1, and the shift drops that bit.
                if (tmp < 0)
                    inVal = (inVal << 1) ^ (int)v1;
                else
                    inVal = (inVal << 1) ^ (int)v2;
            }

            return inVal;
        }
    }
}
