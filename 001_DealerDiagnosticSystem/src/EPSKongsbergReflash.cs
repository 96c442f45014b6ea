/*
 * Runs an ECU reflash from a loaded HEX image over ISO 14229 diagnostic services. DoFlash first
 * performs a seed/key security unlock and a session change. For AppPlusBoot flashes it then runs
 * an erase routine and one RequestDownload, TransferData and RequestTransferExit cycle per memory
 * page. It finishes with a verify routine and an ECU reset. Every request goes through
 * App.TheTool.SendAndWaitWithRetry: a NACK becomes an exception carrying the NACK code, while
 * other failures leave the response null and raise a "No response" exception. DoFlash and Program
 * share the byte counters that drive the Progress event, and an image must be loaded before
 * DoFlash is called.
 */
#region namespaces

using System;
using System.Threading;
using DealerDiagnosticSystem.Models.ECU;
using System.IO;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using DealerDiagnosticSystem;

#endregion

namespace DealerDiagnosticSystem
{
    using static DealerDiagnosticSystem.Logging;
	public class EPSKongsbergReflash : ReflashBase
    {
		#region private fields
        /// <summary>
        /// Timeout in milliseconds for short commands; RequestDownload uses 20000 and TransferData
        /// and verify use 3000 instead.
        /// </summary>
        private const int stdCmdTimeout = 1000;
        private IECU _ecu;
        private Thread _refThread;
        private bool _disposed;
        private HexFile hexFile;
        /// <summary>
        /// ovrProgress holds the last overall percentage reported, totalBytes is the sum used as
        /// the divisor for progress bands, and bytesWritten counts the bytes of pages already
        /// finished by Program.
        /// </summary>
        private int ovrProgress, totalBytes, bytesWritten;
        private FlashType flashType;
        /// <summary>
        /// True only while DoFlash is running; cleared on both the failure path and the normal
        /// exit.
        /// </summary>
        private bool flashInProgress;
        #endregion

        #region public events
        public override event ProgressHandler Progress;
        public override event ErrorHandler Error;
        #endregion

        #region constructors
        /// <summary>
        /// Stores the ECU only; a HEX image still has to be loaded through LoadImgFile before
        /// DoFlash.
        /// </summary>
        public EPSKongsbergReflash(IECU theecu)
        {
            ecu = theecu;
        }
        /// <summary>
        /// Loads the image immediately, so a bad file makes construction throw the wrapped "Could
        /// not load HEX file" exception.
        /// </summary>
        public EPSKongsbergReflash(IECU ecu, String fileName)
            : this(ecu)
        {
            LoadImgFile(fileName);
        }
		#endregion
        #region public properties
        public override FlashType Type
        {
            set
            {
                // Rejecting AppOnly here means flashType only ever holds the other values; DoFlash
                // erases and programs only for AppPlusBoot.
                if (value == FlashType.AppOnly)
                {
                    throw new Exception("App Only flashes not supported.");
                }
                flashType = value;
            }
            get
            {
                return flashType;
            }
        }
        public override IECU ecu
        {
            set
            {
                _ecu = value;
            }
            get
            {
                return _ecu;
            }
        }
        public override Thread refThread
        {
            set
            {
                _refThread = value;
            }
            get
            {
                return _refThread;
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
                // Always reports GS400; the setter discards any assigned value.
                return Unit_Type.GS400;
            }
            set
            {
            }
        }

        public override bool FlashInProgress
        {
            get { return flashInProgress; }
        }
        #endregion
        #region public methods
        /// <summary>
        /// Load a HEX image file.
        /// </summary>
        public override void LoadImgFile(String fileName, FlashType filetype)
        {
            // The flash type argument is ignored, and the file is parsed the same way for every
            // type.
            LoadImgFile(fileName);
        }
        public override void LoadImgFile(String fileName)
        {
            try
            {
                hexFile = new HexFile(fileName);
            }
            catch (Exception ex)
            {
                // Keeps the original exception as the inner exception and prefixes its message for
                // the caller.
                throw new Exception("Could not load HEX file: " + ex.Message, ex);
            }
        }

        public void LoadImgFile(Stream stream)
        {
            // hexFile is replaced before parsing, so after a failed load it no longer refers to
            // the previously loaded image.
            hexFile = new HexFile();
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
        /// Normal operation, reflash procedure def start.
        /// </summary>
        public override void DoFlash()
        {
            // initialize progress
            ovrProgress = 0;
            totalBytes = 0;
            bytesWritten = 0;
            // Set before the try so FlashInProgress reads true during every step below, including
            // the unlock.
            flashInProgress = true;
                
            // start flashing
            try
            {
                progress(flashState.Entry, 0, ovrProgress = 0);

                // The unlock runs before switching to session 0x02. ChangeMode is called with
                // supressError true, so a silent failure there does not stop the flash, although a
                // NACK still does.
                SecurityUnlock();
                ChangeMode(0x02, true);
                progress(flashState.Entry, 10, ovrProgress = 5);
                if (flashType == FlashType.AppPlusBoot)
                {
                    // totalBytes must be summed before any Program call, because the band
                    // computation below and Program's percentage both divide by it.
                    foreach (MemoryPage p in hexFile.Pages)
                        totalBytes += (int)p.Length;
                    progress(flashState.Entry, 100, ovrProgress = 10);
                    Erase();

                    // UPDATE PROGRESS BAR

                    progress(flashState.Write, 0, 20);
                    foreach (MemoryPage p in hexFile.Pages)
                    {
                        // Each page gets a slice of the 20–85 overall band proportional to its
                        // size. For example, with pages of 400 and 600 bytes (totalBytes 1000),
                        // the first page gets 20 to 20+400*65/1000=46 and the second gets 46 to
                        // 85.
                        int start = 20 + (bytesWritten * 65) / totalBytes;
                        int end = 20 + ((bytesWritten + (int)p.Length) * 65) / totalBytes;
                        Program(p, start, end);
                    }
                }
                else
                {
                    // Other flash types skip erase and programming and only record the length of
                    // page 1, which requires the image to contain at least two pages.
                    totalBytes = (int)hexFile.Pages[1].Length;
                    progress(flashState.Entry, 100, ovrProgress = 20);
                }
                verify();
                // Sends ECUReset subfunction 0x01 after verify has answered; a failure here is
                // handled by the catch below like any other step.
                ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.ECUReset, new byte[] { 0x01 });
                progress(flashState.Exit, 100, ovrProgress = 100);
            }
            catch (Exception e)
            {
                flashInProgress = false;
                // Aborting the flash thread ends the flash without raising the Error event or
                // logging.
                if (e.GetType() != typeof(ThreadAbortException))
                {
                    Error(e, "Flash failed.");
                    Log.DebugException("Error in DoFlash().", e);
                }
            }
            flashInProgress = false;
        }
        #endregion public methods

        #region private methods
        /// <summary>
        /// Sends DiagnosticSessionControl with the given mode byte. A NACK is rethrown with its
        /// code, while any other failure is only logged and leaves respPkt null. In that case it
        /// throws only when supressError is false. The 500 ms pause runs whenever no exception
        /// escapes, including after a suppressed failure.
        /// </summary>
        private void ChangeMode(byte mode, bool supressError)
        {
            Iso14229Packet respPkt = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, delegate()
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { mode });
                });
            }
            catch (NackException nex)
            {
                String errmsg = "ChangeMode was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in ChangeMode." + errmsg);
                throw new Exception(errmsg);
            }
            catch (Exception e)
            {
                Log.DebugException("Error in ChangeMode(). ", e);
            }
            if (!supressError && respPkt == null)
                throw new Exception("Could not enter mode " + mode.ToString("X2"));
            Thread.Sleep(500);
        }

        /// <summary>
        /// Performs the seed/key exchange: subfunction 0x03 requests a seed and 0x04 returns the
        /// computed key, which matches the level 3 constants chosen in makeVal.
        /// </summary>
        private void SecurityUnlock()
        {
            int start = Environment.TickCount;
            Iso14229Packet respPkt = null;
            String errResp;

            // request seed
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, delegate()
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.SecurityAccess, new byte[] { 0x03 });
                });
            }
            catch (NackException nex)
            {
                String errmsg = "SecurityAccess was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in SecurityAccess." + errmsg);
                throw new Exception(errmsg);
            }
            catch (Exception e)
            {
                Log.DebugException("Error in SecurityUnlock() SecurityAccess request. ", e);
            }
            if (respPkt == null)
                throw new Exception("No response to SecurityAccess request!");

            // calculate value to response back
            Int32 appChksm = (respPkt.Payload[1] << 24) | (respPkt.Payload[2] << 16) | (respPkt.Payload[3] << 8) | respPkt.Payload[4];
            // Payload bytes 1 to 4 form the seed in big-endian order (for example 12 34 56 78
            // gives 0x12345678), which makeVal turns into the key at level 3.
            appChksm = (Int32)makeVal((UInt32)appChksm, 3);

            // send response (unlock)
            respPkt = null;
            // Cleared so the second "No response" check reflects only the unlock request, with its
            // error text if one was caught.
            errResp = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, delegate()
                {
                    // The key is sent after subfunction 0x04 as four bytes, most significant
                    // first, mirroring how the seed was read.
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.SecurityAccess,
                        new byte[] { 0x04, (byte)((appChksm & 0xFF000000) >> 24), (byte)((appChksm & 0x00FF0000) >> 16),
                                (byte)((appChksm & 0x0000FF00) >> 8), (byte)((appChksm & 0x000000FF))
                        });
                });
            }
            catch (NackException nex)
            {
                String errmsg = "Unlock was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in SecurityAccess." + errmsg);
                throw new Exception(errmsg);
            }
            catch (Exception e)
            {
                Log.DebugException("Error in SecurityUnlock() Unlock request. ", e);
                errResp = e.Message;
            }
            if (respPkt == null)
                throw new Exception("No response to Unlock request. " + errResp);

        }

        private void Erase()
        {
            // Erase reports its own state from 0 to 100 while moving the overall bar from 10 to
            // 20.
            progress(flashState.Erase, 0, 10);

            Iso14229Packet respPkt = null;
            String errResp = "";

            try
            {

                App.TheTool.SendAndWaitWithRetry(0, delegate()
                {

                // RoutineControl startRoutine (0x01) with routine identifier 0xFF00, the
                // identifier ISO 14229 reserves for erasing memory.
                respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, new byte[] { 0x01, 0xFF, 0x00 });

                });

            }

                catch (NackException nex)
            {
                String errmsg = "Start Erase was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in Erase." + errmsg);
                throw new Exception(errmsg);
            }
            catch (Exception e)
            {
                Log.DebugException("Error in Erase()  Start Erase request. ", e);
                errResp = e.Message;
            }
            if (respPkt == null)
                throw new Exception("No response to SecurityAccess request. " + errResp);

            progress(flashState.Erase, 100, 20);
        }

        /// <summary>
        /// Sends one download cycle for the page. RequestDownload gives the page's address and
        /// length, TransferData sends numbered blocks sized from the ECU's reply, and
        /// RequestTransferExit closes the transfer. At the end it adds the page length to
        /// bytesWritten so later pages compute progress from the right offset.
        /// </summary>
        private void  Program(MemoryPage page, int startProgress, int endProgress)
        {
            int downloadStartAbs, downloadLength;
            int maxBodyLen = 0x80;
            int length = (int)page.Length;
            int len;
            int index = 0;
            int cur;
            float pct;
            CRC32 crc = new CRC32();
            crc.Initialize();
            {
                downloadStartAbs = (int)page.StartAddress + index;
                downloadLength = Math.Min(length, (int)page.Length - index);

                // request download
                Iso14229Packet respPkt = null;
                String errResp = "";
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, delegate()
                    {
                        // Data format byte 0 and address/length format 0x44 tell the ECU that a
                        // 4-byte address and a 4-byte length follow, each big-endian.
                        respPkt = ecu.Iso14229SendAndWait(20000, 0,
                            Iso14229Service.RequestDownload,
                            new byte[] 
                                { 
                                    0, 0x44, (byte)((downloadStartAbs & 0xFF000000) >> 24), (byte)((downloadStartAbs & 0x00FF0000) >> 16), (byte)((downloadStartAbs & 0x0000FF00) >> 8), (byte)(downloadStartAbs & 0x000000FF), 
                                    (byte)((downloadLength & 0xFF000000) >> 24), (byte)((downloadLength & 0x00FF0000) >> 16), (byte)((downloadLength & 0x0000FF00) >> 8), (byte)(downloadLength & 0x000000FF)
                                }
                           );
                    });
                }
                catch (NackException nex)
                {
                    String errmsg = "RequestDownload was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                    Log.Error("Error in Program." + errmsg);
                    throw new Exception(errmsg);
                }
                catch (Exception e) { errResp = e.Message; }
                if(respPkt == null)
                    throw new Exception("No response to Download request. " + errResp);
                // get buffer length
                int lenBytes = (respPkt.Payload[0] >> 4);
                // The high nibble of reply byte 0 gives how many bytes encode the ECU's maximum
                // block length. For example, a reply of 20 01 02 gives 2 bytes, 0x0102 = 258, and
                // so 256 data bytes per block. Subtracting 2 leaves room for the service byte and
                // the sequence counter within that maximum.
                maxBodyLen = byteArrayToIntBE(respPkt.Payload, 1, lenBytes) - 2;
                // Block sequence counter; it is incremented before use, so the first block carries
                // 1, and as a byte it wraps from 255 to 0.
                byte bank = 0;
                while (index < downloadLength)
                {
                    // Only the final block can be shorter than maxBodyLen, carrying whatever
                    // remains of downloadLength.
                    if (index + maxBodyLen > downloadLength) len = downloadLength - index;
                    else len = maxBodyLen;
                    // send data to module

                    Byte[] data = new Byte[len + 1];
                    data[0] = bank = (byte)(bank+1);
                    Array.Copy(page.Data, index, data, 1, len);
                    respPkt = null;
                    errResp = "";
                    try
                    {
                        App.TheTool.SendAndWaitWithRetry(0, delegate()
                        {
                                respPkt = ecu.Iso14229SendAndWait(3000, 2, Iso14229Service.TransferData, data);
                        });
                    }
                    catch (NackException nex)
                    {
                        String errmsg = "TransferData was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                        Log.Error("Error in Program." + errmsg);
                        throw new Exception(errmsg);
                    }
                    catch (Exception e) { errResp = e.Message; }
                    if(respPkt == null)
                        throw new Exception("No response to TransferData request. " + errResp);

                    // update index/progress
                    index += len;
                    // cur is the share of all bytes written so far across pages. For example, with
                    // 400 of a previous page done, index 300 and totalBytes 1000, cur is 70.
                    cur = ((bytesWritten + index) * 100) / totalBytes;
                    pct = (float)index / (float)page.Length;
                    // Maps this page's fraction onto its band. For example, halfway through a page
                    // whose band is 20–46 reports 20 + 0.5*26 = 33.
                    progress(flashState.Write, cur, (pct * (endProgress - startProgress)) + startProgress);
                }
                // send end of download
                respPkt = null;
                errResp = "";
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, delegate()
                    {
                            // TransferExit carries no parameters; it must follow the last
                            // TransferData before the next page's RequestDownload.
                            respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RequestTransferExit, new byte[] { });
                    });
                }
                catch (NackException nex)
                {
                    String errmsg = "RequestTransferExit was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                    Log.Error("Error in Program." + errmsg);
                    throw new Exception(errmsg);
                }
                catch (Exception e) { errResp = e.Message; }
                if(respPkt == null)
                    throw new Exception("No response to RequestTransferExit request. " + errResp);
            }

            crc.AddCRC(page.Data, 0, page.Data.Length);

            // update total bytes written
            bytesWritten += (int)page.Length;
        }

        private void verify()
        {
            // Starts routine 0xDF80 with four zero bytes and treats any non-NACK reply as success.
            Iso14229Packet respPkt = null;
            String errResp = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, delegate()
                {
                    respPkt = ecu.Iso14229SendAndWait(3000, 0, Iso14229Service.RoutineControl, new byte[] { 0x01, 0xDF, 0x80,
                            0x00, 0x00, 0x00, 0x00 });
                });
            }
            catch (NackException nex)
            {
                String errmsg = "Verify was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in Program." + errmsg);
                throw new Exception(errmsg);
            }
            catch (Exception e) { errResp = e.Message; }
            if(respPkt == null)
                throw new Exception("No response to Verify request. " + errResp);
            // Verify leaves the overall value at whatever DoFlash last set, 5, 10 or 20 depending
            // on the path taken.
            progress(flashState.Verify, 100, ovrProgress);
        }

        /// <summary>
        /// Exceptions thrown by Progress subscribers, including the one thrown when no handler is
        /// attached, are logged and swallowed so that reporting never aborts a flash.
        /// </summary>
        private void progress(flashState state, float cur, float overall) 
        {
            try
            {
                Progress(state, cur, overall);
            }
            catch (Exception e)
            {
                Log.DebugException("Error in Progress().", e);
            }
        }

        /// <summary>
        /// Scans page 0 backward past trailing 0xFF bytes and replaces it with a page at address 0
        /// holding only the data up to the last non-0xFF byte. For example, a 100-byte page whose
        /// last non-0xFF byte is at index 97 becomes 98 bytes long. If every byte from index 1
        /// onward is 0xFF, the loop stops at 0 and one byte is kept.
        /// </summary>
        private void TrimAppPage()
        {
            // get end of Application Page
            int len;
            MemoryPage pg = hexFile.Pages[0];
            len = (int)pg.Length - 1;
            for (; len > 0; len--)
            {
                if (pg.Data[len] != 0xFF)
                    break;
            }

            // copy to new trimmed page & overwrite app page
            MemoryPage newPage = new MemoryPage(0, (uint)(len + 1), 0xFF, MemoryPage.MemoryType.APPLICATION);
            for (len = 0; len < newPage.Length; len++)
            {
                newPage.Data[len] = pg.Data[len];
            }
            hexFile.Pages[0] = newPage;
        }

        /// <summary>
        /// Right-aligns length bytes, read from index 1 of b, in a 4-byte buffer and reverses it so
        /// BitConverter reads the value big-endian on a little-endian host. For example, 01 02 with
        /// length 2 becomes 00 00 01 02, giving 258.
        /// </summary>
        private int byteArrayToIntBE(byte[] b, int start, int length)
        {
            byte[] b2 = new byte[0x04];
            Array.Copy(b, 1, b2, (4 - length), length);
            Array.Reverse(b2);
            return BitConverter.ToInt32(b2, 0);
        }

        #region security functions
        private const UInt32 KEY_GENA = 0xF60AC439;
        private const UInt32 KEY_GENB = 0x2091F8D3;
        private const UInt32 KEY_L1_A = 0x17749835;
        private const UInt32 KEY_L1_B = 0x141AC0D7;
        private const UInt32 KEY_L3_A = 0x0CD6E905;
        private const UInt32 KEY_L3_B = 0x4D3286FD;

        /// <summary>
        /// Levels 1 and 3 share the first two constants and differ in the last two; any other level
        /// yields 0.
        /// </summary>
        internal static UInt32 makeVal(UInt32 seed, byte level)
        {
            if (level == 1) 
                return GetKey(seed, KEY_GENA, KEY_GENB, KEY_L1_A, KEY_L1_B);
            if (level == 3) 
                return GetKey(seed, KEY_GENA, KEY_GENB, KEY_L3_A, KEY_L3_B);
            return 0;
        }

        /// <summary>
        /// XORs the seed with the key, multiplies the high and low 16-bit halves by separate
        /// constants, and rotates the low product by 16 bits. Because the multiply by 65536 wraps
        /// in unsigned 32-bit arithmetic, it keeps only the low half moved to the top. The two
        /// parts are then XORed together.
        /// </summary>
        private static UInt32 HashSeed(UInt32 Seed, UInt32 Key)
        {
            Seed = Seed ^ Key;
            UInt32 val1 = ((Seed >> 16) & 0xFFFF) * 0x2849;
            UInt32 val2 = (Seed & 0xFFFF) * 0x7807;
            val2 = (val2 >> 16) + (val2 & 0xFFFF) * 65536;
            return val1 ^ val2;
        }

        /// <summary>
        /// Applies four HashSeed rounds, each feeding the next, so changing the order of the
        /// constants changes the key.
        /// </summary>
        private static UInt32 GetKey(UInt32 Seed, uint K1, uint K2, uint K3, uint K4)
        {
            Seed = HashSeed(Seed, K1);
            Seed = HashSeed(Seed, K2);
            Seed = HashSeed(Seed, K3);
            Seed = HashSeed(Seed, K4);
            return Seed;
        }
        #endregion
        #endregion
    }
}
