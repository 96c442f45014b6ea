/*
 * Reprograms an ECU from a loaded HEX image using ISO 14229 diagnostic services, one memory page
 * at a time. DoFlash runs the whole sequence in order: enter session 2, security seed/key unlock,
 * erase routine with status polling, then for each page RequestDownload, TransferData blocks and
 * RequestTransferExit followed by a CRC verify routine, and finally return to session 1. Every
 * request goes through App.TheTool.SendAndWaitWithRetry; a NAK becomes an exception carrying the
 * reply code, while other send errors are logged or kept as text and surface as a "No response"
 * exception when no reply packet was captured. The fields totalBytes and bytesWritten are shared
 * between DoFlash and Program to map progress onto overall bands: 0–10 entering programming, 10–20
 * erase, 20–85 writing, 100 complete.
 */
using System;
using System.Linq;
using System.Threading;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using PRIVIVAN.DNL2.Core.Protocols;
using DealerDiagnosticSystem.Models.ECU;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// One instance holds its flash counters in fields that DoFlash resets, so only one DoFlash
    /// should run on an instance at a time.
    /// </summary>
    public class HoneywellHandlebarReflash : ReflashBase
    {
        /// <summary>
        /// Timeout argument used for most requests; TransferData passes 3000 instead.
        /// </summary>
        const int stdCmdTimeout = 1000;
        
        private IECU _ecu;
        private Thread _refThread;
        private bool _disposed = false;
        /// <summary>
        /// Set by LoadImgFile and dereferenced by DoFlash and TrimAppPage, so an image must be
        /// loaded before flashing.
        /// </summary>
        private HexFile hexFile;
        private int ovrProgress = 0;
        /// <summary>
        /// Sum of all page lengths, computed in DoFlash before any writing; used as the divisor for
        /// write progress.
        /// </summary>
        private int totalBytes = 0;
        /// <summary>
        /// Bytes of pages already completed; Program adds each page's length after its transfer so
        /// the next page's band starts after it.
        /// </summary>
        private int bytesWritten = 0;
        private FlashType flashType;
        /// <summary>
        /// Set at the start of DoFlash and cleared on both the failure and success paths.
        /// </summary>
        private bool flashInProgress;

        public override event ProgressHandler Progress;
        public override event ErrorHandler Error;

        private Unit_Type unitType = Unit_Type.Gen5;

        /// <summary>
        /// No image is loaded here; LoadImgFile must be called before DoFlash.
        /// </summary>
        public HoneywellHandlebarReflash(IECU theecu)
        {
            ecu = theecu;
        }
        /// <summary>
        /// Loads the image at once, so an unreadable file makes the constructor throw.
        /// </summary>
        public HoneywellHandlebarReflash(IECU ecu, String fileName)
            : this(ecu)
        {
            LoadImgFile(fileName);
        }

        public override FlashType Type
        {
            get
            {
                return flashType;
            }
            set
            {
                // AppOnly is rejected; every other value is stored as given.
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
            get { return flashInProgress; }
        }

        /// <summary>
        /// The filetype argument is not used; this behaves exactly like the single-argument
        /// overload.
        /// </summary>
        public override void LoadImgFile(string fileName, FlashType filetype)
        {
            LoadImgFile(fileName);
        }

        public override void LoadImgFile(string fileName)
        {
            try
            {
                hexFile = new HexFile(fileName);
            }
            catch (Exception ex)
            {
                // Keeps the original exception as the inner exception while prefixing a readable
                // message.
                throw new Exception("Could not load HEX file: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// Failures are not rethrown: they are reported through the Error event and logged, except
        /// for ThreadAbortException, which is neither reported nor logged here.
        /// </summary>
        public override void DoFlash()
        {
            ovrProgress = 0;
            totalBytes = 0;
            bytesWritten = 0;

            flashInProgress = true;

            try
            {
                progress(flashState.EnteringProgram, 0, (ovrProgress = 0));

                // Errors are suppressed, so a missing reply does not stop the flash; a NAK still
                // throws.
                ChangeMode(2, true);

                progress(flashState.EnteringProgram, 10, (ovrProgress = 5));

                //Get the total number of bytes for progress.
                foreach (MemoryPage p in hexFile.Pages)
                {
                    // If pages exist but all have zero length, totalBytes stays 0 and the band
                    // arithmetic below throws DivideByZeroException, which the catch reports as a
                    // failed flash.
                    totalBytes = totalBytes + (int)p.Length;
                }

                // The unlock must come after the session change and before the erase, matching the
                // order the ECU is sent requests here.
                SecurityUnlock();

                progress(flashState.EnteringProgram, 100, (ovrProgress = 10));

                // Erase reports overall progress from 10 to 20 on its own.
                Erase();

                //Tell the progress meter that we are writing.
                progress(flashState.Write, (bytesWritten = 0), 20);

                foreach (MemoryPage p in hexFile.Pages)
                {
                    // Each page gets a share of the 20–85 band by size: with totalBytes 1000 and
                    // pages of 400 and 600, the first runs 20..46 and the second 46..85.
                    int start = 20 + (bytesWritten * 65) / totalBytes;
                    int end = 20 + (bytesWritten + (int)p.Length) * 65 / totalBytes;
                    Program(p, start, end);
                }

                // Unlike the first mode change, a missing reply here fails the flash even though
                // all pages were written and verified.
                ChangeMode(0x01, false);

                progress(flashState.Complete, 100, (ovrProgress = 100));
            }
            catch (Exception ex)
            {
                flashInProgress = false;

                // A thread abort is treated as a deliberate stop, so the user is not shown a
                // failure for it.
                if (ex.GetType() != typeof(System.Threading.ThreadAbortException))
                {
                    //State error.
                    Error(ex, "Flash failed.");
                    Logging.Log.DebugException("Error in DoFlash().", ex);
                }
            }

            flashInProgress = false;
        }

        /// <summary>
        /// Sends DiagnosticSessionControl with the given mode byte. A NAK always throws; any other
        /// send error is only logged and leaves respPkt null, which throws only when supressError
        /// is false. Every path that returns waits 500 before the next request.
        /// </summary>
        private void ChangeMode(byte mode, bool supressError)
        {
            Iso14229Packet respPkt = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, (delegate()
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.DiagnosticSessionControl, mode);
                }));
            }
            catch (NackException nex)
            {
                // Byte 1 of the NAK packet payload is reported as the reply code.
                string error = "ChangeMode was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in ChangeMode." + error);
                throw new Exception(error);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in ChangeMode(). ", ex);
            }


            if (!supressError && respPkt == null)
                throw new Exception("Could not enter mode " + mode.ToString("X2"));

            System.Threading.Thread.Sleep(500);
        }

        /// <summary>
        /// Requests a seed with SecurityAccess sub-function 0x01, transforms it with makeVal and
        /// sends the result with sub-function 0x02; a NAK or missing reply at either step throws.
        /// </summary>
        private void SecurityUnlock()
        {
            Iso14229Packet respPkt = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, (delegate()
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.SecurityAccess, new byte[] { 0x01 });
                }));
            }
            catch (NackException nex)
            {
                string error = "SecurityAccess was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in SecurityAccess." + error);
                throw new Exception(error);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in SecurityUnlock() SecurityAccess request. ", ex);
            }

            if (respPkt == null)
                throw new Exception("No response to SecurityAccess request!");

            // Seed bytes 1..4 of the reply are read big-endian, e.g. 12 34 56 78 gives 0x12345678;
            // a first byte of 0x80 or more makes the int negative.
            int key = ((respPkt.Payload[1] << 24) + (respPkt.Payload[2] << 16) + (respPkt.Payload[3] << 8) + respPkt.Payload[4]);

            key = makeVal(key, 0xF0BB2475, 0xBA5EBA11);

            // Cleared so the seed reply cannot be mistaken for a reply to the unlock request.
            respPkt = null;
            String unlockRespErrorText = "";

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, (delegate()
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.SecurityAccess,
                        (byte)0x02, (byte)((key & 0xFF000000) >> 24), (byte)((key & 0x00FF0000) >> 16),
                            (byte)((key & 0x0000FF00) >> 8), (byte)((key & 0x000000FF)));
                }));
            }
            catch (NackException nex)
            {
                string error = "Unlock was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in SecurityAccess." + error);
                throw new Exception(error);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in SecurityUnlock() Unlock request. ", ex);
                // Kept so the following "No response" exception can carry the cause.
                unlockRespErrorText = ex.Message;
            }

            if (respPkt == null)
                throw new Exception("No response to Unlock request. " + unlockRespErrorText);
        }

        /// <summary>
        /// Starts the erase routine with RoutineControl sub-function 0x01 and routine bytes 0xFF
        /// 0x00, then polls its results with sub-function 0x03 every 250 ms until status byte 3 is
        /// no longer 0x01 or 90000 ms of Environment.TickCount have passed.
        /// </summary>
        private void Erase()
        {
            //Start erase (first 10% section of progress).
            progress(flashState.Erase, 0, 10);

            Iso14229Packet respPkt = null;

            String eraseRespErrorText = "";
            {
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, (delegate()
                    {
                        respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, 0x01, 0xFF, 0x00);
                    }));
                }
                catch (NackException nex)
                {
                    string error = "Start Erase was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                    Logging.Log.Error("Error in Erase." + error);
                    throw new Exception(error);
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("Error in Erase()  Start Erase request. ", ex);
                    eraseRespErrorText = ex.Message;
                }

                if (respPkt == null)
                    throw new Exception("No response to SecurityAccess request. " + eraseRespErrorText);
            }

            //could give percentages
            int start = Environment.TickCount;
            bool wait = true;
            // Reaching the 90000 ms limit ends the loop without an exception.
            while (wait && (Math.Abs(Environment.TickCount - start) < 90000))
            {
                System.Threading.Thread.Sleep(250);

                respPkt = null;
                eraseRespErrorText = "";
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, (delegate()
                    {
                        respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, 0x03, 0xFF, 0x00);
                    }));
                }
                catch (NackException nex)
                {
                    string error = "Erase Status was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                    Logging.Log.Error("Error in Erase." + error);
                    throw new Exception(error);
                }
                catch (Exception ex)
                {
                    eraseRespErrorText = ex.Message;
                }

                if (respPkt == null)
                    throw new Exception("No response to Erase Status request. " + eraseRespErrorText);

                // Any status other than 0x01 ends polling; the status value is not checked further
                // here.
                wait = (respPkt.Payload[3] == 0x01);

                //timeout to check if we are taking too long.
                //time out should never come but is here just to be safe
                int cur = (Math.Abs(Environment.TickCount - start) * 100) / 90000;
                // Progress is time based: after 45000 ms cur is 50 and overall is 50/10 + 10 = 15.
                progress(flashState.Erase, cur, cur / 10 + 10);
            }

            //Done erase (last 10% section of progress).
            progress(flashState.Erase, 100, 20);
        }
        /// <summary>
        /// Programs one page as a single download. writtenBytes starts at 0, so the download covers
        /// the whole page; TransferData blocks are sized from the ECU's reply. The CRC is then
        /// computed over page.Data and checked by verify, and the page's length is added to
        /// bytesWritten.
        /// </summary>
        private void Program(MemoryPage page, int startProgress, int endProgress)
        {
            const int PACKET_SIZE = 32;

            int downloadStartAbs;
            int downloadLength;
            int maxPktSize = PACKET_SIZE; //This will get overridden.
            int pageLength = (int)page.Length;
            uint crc = 0;
            int realPktSize;
            int writtenBytes = 0;
            int downloadEnd;
            byte sequence = 0;
            CRC32 crcCalc = new CRC32();
            crcCalc.Initialize();

            {
                downloadStartAbs = (int)page.StartAddress + writtenBytes;
                int downloadStart = writtenBytes;
                // With writtenBytes at 0 this equals the page length.
                downloadLength = Math.Min(pageLength, (int)(page.Length - writtenBytes));
                downloadEnd = downloadStart + downloadLength;

                Iso14229Packet respPkt = null;
                String respErrorText = "";
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, (delegate()
                    {
                        // Format byte 0x44 announces 4-byte address and 4-byte size fields, both
                        // sent big-endian.
                        respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RequestDownload,
                            0x00, 0x44,
                            (byte)((downloadStartAbs & 0xFF000000) >> 24), (byte)((downloadStartAbs & 0x00FF0000) >> 16),
                            (byte)((downloadStartAbs & 0x0000FF00) >> 8), (byte)(downloadStartAbs & 0x000000FF),
                            (byte)((downloadLength & 0xFF000000) >> 24), (byte)((downloadLength & 0x00FF0000) >> 16),
                            (byte)((downloadLength & 0x0000FF00) >> 8), (byte)(downloadLength & 0x000000FF));
                    }));
                }
                catch (NackException nex)
                {
                    string error = "RequestDownload was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                    Logging.Log.Error("Error in Program." + error);
                    throw new Exception(error);
                }
                catch (Exception ex)
                {
                    respErrorText = ex.Message;
                }

                if (respPkt == null)
                    throw new Exception("No response to Download request. " + respErrorText);

                //The high nibble gives the size of the max block length field.
                int lengthFieldSize = respPkt.Payload[0] >> 4;
                // The reported maximum block length includes the service byte and the sequence
                // byte, hence minus 2. For example, Payload[0] = 0x20 with bytes 04 02 gives 1026,
                // less 2 gives 1024.
                maxPktSize = byteArrayToIntBE(respPkt.Payload, 1, lengthFieldSize) - 2;
                // Blocks are capped at 1024 data bytes whatever the ECU reports.
                if (maxPktSize > 1024)
                    maxPktSize = 1024;

                sequence = 0;
                while (writtenBytes < downloadEnd)
                {
                    //We've got room for maxPktSize bytes if the remaining size is greater than maxPktSize
                    //else we only have room for the remaining bytes.
                    if (writtenBytes + maxPktSize > downloadEnd)
                        realPktSize = downloadEnd - writtenBytes;
                    else
                        realPktSize = maxPktSize;

                    byte[] data = new byte[realPktSize + 1];
                    // The block sequence counter starts at 1 for each download and, being a byte,
                    // wraps from 255 to 0.
                    data[0] = ++sequence;
                    Array.Copy(page.Data, writtenBytes, data, 1, realPktSize);

                    respPkt = null;
                    respErrorText = "";
                    try
                    {
                        App.TheTool.SendAndWaitWithRetry(0, (delegate()
                        {
                            respPkt = ecu.Iso14229SendAndWait(3000, 2, Iso14229Service.TransferData, data);
                        }));
                    }
                    catch (NackException nex)
                    {
                        string error = "TransferData was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                        Logging.Log.Error("Error in Program." + error);
                        throw new Exception(error);
                    }
                    catch (Exception ex)
                    {
                        respErrorText = ex.Message;
                    }

                    if (respPkt == null)
                        throw new Exception("No response to TransferData request. " + respErrorText);

                    // Only advanced after a reply, so a failed block throws before the count
                    // moves.
                    writtenBytes += realPktSize;

                    //Calulcated total bytes written and convert to percent complete
                    int totalWrittenBytes = (bytesWritten + writtenBytes) * 100 / totalBytes;

                    //Percent processes thus far
                    float pagePercent = writtenBytes / (float)page.Length;

                    //Convert from percent to progress.
                    progress(flashState.Write, totalWrittenBytes, (pagePercent * (endProgress - startProgress)) + startProgress);
                }

                respPkt = null;
                respErrorText = "";
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, (delegate()
                    {
                        respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RequestTransferExit, new byte[0]);
                    }));
                }
                catch (NackException nex)
                {
                    string error = "RequestTransferExit was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                    Logging.Log.Error("Error in Program." + error);
                    throw new Exception(error);
                }
                catch (Exception ex)
                {
                    respErrorText = ex.Message;
                }

                if (respPkt == null)
                    throw new Exception("No response to RequestTransferExit request. " + respErrorText);
            }

            // The CRC covers all of page.Data and is finished by complementing every bit.
            crc = crcCalc.AddCRC(page.Data, 0, page.Data.Length);
            crc ^= uint.MaxValue;

            bytesWritten += (int)(page.Length);
            // Overall progress is left at the end of this page's band before the verify starts.
            ovrProgress = endProgress;

            //Verify Page
            verify(page, crc);
        }
        /// <summary>
        /// Starts the verify routine (RoutineControl 0x01 with routine bytes 0xFF 0x80) carrying
        /// the file CRC big-endian, then polls results every 250 ms for up to 5000 ms while status
        /// byte 3 is 0x01. Only a final status of 0x02 counts as success; any other status,
        /// including a still-running 0x01 at timeout, throws with both CRCs.
        /// </summary>
        private void verify(MemoryPage p, uint crc32)
        {
            Iso14229Packet respPkt = null;
            String statusRespErrorText = "";

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, (delegate()
                {
                    respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, 0x01, 0xFF, 0x80,
                        (byte)((crc32 & 0xFF000000) >> 24), (byte)((crc32 & 0x00FF0000) >> 16),
                        (byte)((crc32 & 0x0000FF00) >> 8), (byte)(crc32 & 0x000000FF));
                }));
            }
            catch (NackException nex)
            {
                string error = "Verify was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Program." + error);
                throw new Exception(error);
            }
            catch (Exception ex)
            {
                statusRespErrorText = ex.Message;
            }

            if (respPkt == null)
                throw new Exception("No response to Verify request. " + statusRespErrorText);

            //While waiting, wait.
            int start = Environment.TickCount;
            bool wait = true;
            while (wait && Math.Abs(Environment.TickCount - start) < 5000)
            {
                System.Threading.Thread.Sleep(250);

                respPkt = null;
                statusRespErrorText = "";
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, (delegate()
                    {
                        respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, 0x03, 0xFF, 0x80);
                    }));
                }
                catch (NackException nex)
                {
                    string error = "Verify Status was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                    Logging.Log.Error("Error in Program." + error);
                    throw new Exception(error);
                }
                catch (Exception ex)
                {
                    statusRespErrorText = ex.Message;
                }

                if (respPkt == null)
                    throw new Exception("No response to Verify Status request. " + statusRespErrorText);

                wait = (respPkt.Payload[3] == 0x01);
            }

            if (respPkt.Payload[3] != 0x02)
            {
                // The ECU's CRC is read big-endian from bytes 4..7 of the last status reply for
                // the error message.
                int ecuCrc = (respPkt.Payload[4] << 24) + (respPkt.Payload[5] << 16) + (respPkt.Payload[6] << 8) + respPkt.Payload[7];
                throw new Exception("Verify failed. \nFile CRC: " + crc32.ToString("X") + "\nECU CRC: " + ecuCrc.ToString("X8"));
            }
        }

        /// <summary>
        /// Invokes Progress with exceptions caught and logged, so a faulty handler, or no
        /// subscriber at all (invoking a null event throws NullReferenceException), never stops a
        /// flash.
        /// </summary>
        private void progress(flashState state, float cur, float overall)
        {
            try
            {
                Progress(state, cur, overall);
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in Progress().", e);
            }
        }

        /// <summary>
        /// Replaces the first page with a copy starting at address 0 that drops trailing 0xFF
        /// bytes. For data AA BB FF FF the scan stops at index 1, giving a 2-byte page. If every
        /// byte is 0xFF the scan stops at index 0 and one byte is kept.
        /// </summary>
        private void TrimAppPage()
        {
            MemoryPage p = hexFile.Pages[0];

            int i;
            for (i = (int)p.Length - 1; i > 0; i--)
            {
                if (p.Data[i] != 0xFF)
                    break;
            }

            MemoryPage nP = new MemoryPage(0, (uint)(i + 1), 0xFF, MemoryPage.MemoryType.App);

            for (i = 0; i < nP.Length; i++)
            {
                nP.Data[i] = p.Data[i];
            }

            hexFile.Pages[0] = nP;
        }

        /// <summary>
        /// Copies length bytes beginning at index 1 into the right end of a 4-byte buffer, then
        /// reverses it for BitConverter, which this code treats as little-endian. For length 2 and
        /// bytes 04 02 the buffer is 00 00 04 02, reversed to 02 04 00 00, read as 1026. A length
        /// above 4 makes Array.Copy throw.
        /// </summary>
        private int byteArrayToIntBE(byte[] b, int start, int length)
        {
            byte[] b2 = new byte[4];
            Array.Copy(b, 1, b2, (4 - length), length);

            Array.Reverse(b2);
            return BitConverter.ToInt32(b2, 0);
        }

        /// <summary>
        /// Splits inVal into quotient and remainder by 0x7876, combines them as 0x41A3 * remainder
        /// - 0xB15 * quotient and adds 0x7FFFFFFF when the result is not positive. It then runs 18
        /// rounds (i from 0 to 0x11) that shift left by one and XOR with v1 when the value is
        /// negative before the shift, or with v2 otherwise.
        /// </summary>
        private int makeVal(int inVal, uint v1, uint v2)
        {
            int val2 = inVal / (0x7876);
            int val1 = inVal % (0x7876);

            Int64 hi = (0x41A3 * val1) - (0xB15 * val2);
            if (hi > 0)
            {
                inVal = (int)hi;
            }
            else
            {
                inVal = (int)(hi + 0x7FFFFFFF);
            }

            for (int i = 0; i <= 0x11; i++)
            {
                if ((inVal) < 0)
                    inVal = (inVal << 1) ^ (int)(v1);
                else
                    inVal = (inVal << 1) ^ (int)(v2);
            }

            return inVal;
        }
    }
}
