/*
 * Reprograms two kinds of controller over ISO 14229 diagnostics. An image is loaded into a HexFile
 * with a fixed page map, and then DoFlash runs the whole sequence. It enters the programming
 * session, unlocks with a seed and key, erases through RoutineControl, and downloads pages with
 * RequestDownload, TransferData and RequestTransferExit. It then checks a CRC and returns to the
 * default session. LoadImgFile must run before DoFlash, because DoFlash reads hexFile pages. The
 * progress counters and the running CRC are fields shared by DoFlash, Program and the verify step,
 * and DoFlash resets them on each run. Progress goes out through the Progress event, and failures
 * are reported through the Error event instead of being thrown to the caller.
 */
using System;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using System.Threading;
using PRIVIVAN.DNL2.Core;
using NLog;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Flashes a single 0xFF-filled page as one combined application and calibration image, then
    /// checks it with one CRC over that page.
    /// </summary>
    public class MelvirixReflash : ReflashBase
    {
        /// <summary>
        /// Timeout given to most requests. Erase requests pass 5000 and TransferData passes 3000
        /// instead.
        /// </summary>
        private const int stdCmdTimeout = 1000;
        /// <summary>
        /// Stays null until a LoadImgFile overload runs. Each load replaces it with a fresh page
        /// map.
        /// </summary>
        private HexFile hexFile;
        /// <summary>
        /// Last overall percentage reached. verify reports it as the overall value, and Program
        /// sets it to its end value.
        /// </summary>
        private int ovrProgress;
        /// <summary>
        /// Sum of all page lengths, computed in DoFlash before writing. Program divides by it for
        /// the inner percentage.
        /// </summary>
        private int totalBytes;
        /// <summary>
        /// Bytes finished before the current page, used as the base of the inner percentage.
        /// Program sets it after its page completes.
        /// </summary>
        private int bytesWritten;
        private FlashType flashType;
        private bool flashInProgress;
        private Models.ECU.IECU _ecu;
        private bool _disposed;
        Thread _refThread;
        /// <summary>
        /// Running CRC, created and initialized in DoFlash, fed the page data at the end of
        /// Program, and read for the verify request.
        /// </summary>
        private CRC32 _crc;

        public override event ProgressHandler Progress;

        public override event ErrorHandler Error;

        public MelvirixReflash(Models.ECU.IECU theecu)
        {
            ecu = theecu;
        }
        public MelvirixReflash(Models.ECU.IECU ecu, string fileName)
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
                // Any other value throws, so this class only ever holds AppAndCal once set.
                if (value != FlashType.AppAndCal)
                {
                    throw (new ArgumentException("Only AppAndCal FlashType supported on this ECU"));
                }
                flashType = value;
            }
        }

        public override Models.ECU.IECU ecu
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
        /// The getter always returns NONE, and assignments are ignored.
        /// </summary>
        public override Unit_Type UnitType
        {
            get
            {
                return Unit_Type.NONE;
            }
            set
            {
                //do nothing
            }
        }

        public override bool FlashInProgress
        {
            get { return flashInProgress; }
        }

        /// <summary>
        /// When true, Program skips 0x100-byte chunks of pure 0xFF fill and opens a separate
        /// download for each run of real data. When false, it sends the whole page in one download.
        /// </summary>
        public bool SkipFFs { get; set; }

        #region Load Files methods

        /// <summary>
        /// The file type argument is ignored, since this class only flashes the combined image.
        /// </summary>
        public override void LoadImgFile(string fileName, FlashType filetype)
        {
            LoadImgFile(fileName);
        }

        /// <summary>
        /// The map is rebuilt before every load, so data from an earlier file never remains. Load
        /// failures are rethrown with the original as the inner exception.
        /// </summary>
        public override void LoadImgFile(string fileName)
        {
            InitHexFile();
            try
            {
                hexFile.LoadFile(fileName);
            }
            catch (Exception e)
            {
                throw new Exception("Could not load HEX file: " + e.Message, e);
            }
        }

        public void LoadImgFile(System.IO.Stream stream)
        {
            InitHexFile();
            try
            {
                hexFile.LoadFile(stream);
            }
            catch (Exception e)
            {
                throw new Exception("Could not load HEX file: " + e.Message, e);
            }
        }

        /// <summary>
        /// A single flash page starting at 196608 (0x30000) with length 1114112 (0x110000), whose
        /// unfilled bytes are 255 (0xFF).
        /// </summary>
        private void InitHexFile()
        {
            hexFile = new HexFile();
            hexFile.AddPage(new MemoryPage(196608, 1114112, 255, MemoryPage.MemoryType.Flash));
        }

        #endregion

        /// <summary>
        /// Steps must run in this order: session change, unlock, erase, program, verify, then
        /// session exit. The ECU rejects later steps unless the earlier ones succeeded.
        /// </summary>
        public override void DoFlash()
        {
            //outer progress
            UInt16 eraseBlock = 0xFF00;

            // Counters start from zero on every run, so a repeated DoFlash does not carry over
            // progress from an earlier attempt.
            ovrProgress = 0;
            totalBytes = 0;
            bytesWritten = 0;
            flashInProgress = true;
            try
            {
                progress(flashState.initial_setup, 0, ovrProgress = 0);

                //enter programming mode
                ChangeMode(0x02, true);
                progress(flashState.initial_setup, 10, ovrProgress = 5);

                //unlock ecu
                SecurityUnlock();
                progress(flashState.initial_setup, 100, ovrProgress = 10);

                //create crc
                _crc = new CRC32();
                // The CRC starts here and receives data only after Program sends the page, so the
                // value sent to verify covers exactly the written image.
                _crc.Initialize();

                //get total bytes to be written
                foreach (MemoryPage p in hexFile.Pages)
                {
                    // totalBytes counts every page, but only Pages[0] is programmed below. With
                    // the single page from InitHexFile that is 1114112 bytes.
                    totalBytes += (int)p.Length;
                }

                //erase flash
                eraseBlock = 0xFF00;
                // Routine identifier 0xFF00 goes out as the bytes 0xFF 0x00 in the RoutineControl
                // request.
                Erase(eraseBlock);
                progress(flashState.Write, 0, 20);

                //write flash
                Program(hexFile.Pages[0], 20, 98);
                //verify flash (ecu for file crc)
                try
                {
                    // The running CRC is complemented with XOR 0xFFFFFFFF before it is sent. The
                    // ECU compares this value with its own checksum of the flashed area.
                    verify(_crc.CRCValue ^ 0xFFFFFFFF);   //ALSATEC file CRCs are complimented (~), but it's exepected for these files
                }
                catch (Exception)
                {
                    // On a verify failure, the same block is erased again before the exception
                    // moves on to the outer handler.
                    Erase(eraseBlock);
                    throw;
                }
                //exit programming mode
                ChangeMode(0x01, false);
                progress(flashState.Complete, 100, ovrProgress = 100);

            }
            catch (Exception e)
            {
                // Cleared before raising Error, so an Error handler already sees that no flash is
                // in progress.
                flashInProgress = false;
                // A thread abort is not reported through Error, although it is still caught here.
                // An Error event with no subscribers is skipped.
                if (e.GetType() != typeof(ThreadAbortException))
                {
                    if (Error != null) Error(e, "");
                }
            }
            // Reached on success and after any caught failure, so the flag never stays set once
            // DoFlash returns.
            flashInProgress = false;
        }

        /// <summary>
        /// Sends DiagnosticSessionControl with the given session byte (0x02 to enter programming,
        /// 0x01 to return). A negative response always throws. Other failures are only logged, and
        /// then count as no response.
        /// </summary>
        private void ChangeMode(byte mode, bool supressError)
        {
            Iso14229Packet respPkt = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () => respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.DiagnosticSessionControl, mode)
                );
            }
            catch (NackException e)
            {
                // In a negative response, Payload[1] holds the reason code, formatted here as two
                // hex digits, for example 0x33 becomes "33".
                string msg = "ChangeMode was NAKed with code " + e.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in ChangeMode." + msg);
                throw (new Exception(msg));
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in ChangeMode(). ", e);
            }

            // With supressError true, a missing response is tolerated, but a NACK still throws
            // above.
            if (!supressError && respPkt == null)
            {
                throw (new Exception("Could not enter mode " + mode.ToString("X2")));
            }
            // A fixed 500 ms pause follows every session change, whether or not a response came
            // back.
            Thread.Sleep(500);

        }
        /// <summary>
        /// Two-step SecurityAccess. Sub-function 0x01 requests a seed, and sub-function 0x02
        /// returns the key computed by makeVal.
        /// </summary>
        private void SecurityUnlock()
        {
            Iso14229Packet respPkt = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () => respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.SecurityAccess, 0x01)
                );//key request
            }
            catch (NackException e)
            {
                string msg = "SecurityAccess was NAKed with code " + e.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in SecurityAccess." + msg);
                throw (new Exception(msg));
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in SecurityUnlock() SecurityAccess request. ", e);
            }
            if (respPkt == null)
            {
                throw (new Exception("No response to SecurityAccess request!"));
            }
            // Seed bytes Payload[1..4] are read big-endian. For example, 0x12 0x34 0x56 0x78 gives
            // 0x12345678.
            int key = (respPkt.Payload[1] << 24) | (respPkt.Payload[2] << 16) | (respPkt.Payload[3] << 8) | (respPkt.Payload[4]);
            key = makeVal(key);

            respPkt = null;
            string resp = "";
            try
            {
                // The key goes out big-endian after sub-function 0x02, the reverse of how the seed
                // was packed.
                App.TheTool.SendAndWaitWithRetry(0, () => respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.SecurityAccess, new byte[] { 0x02, (byte)((key & 0xFF000000) >> 24), (byte)((key & 0x00FF0000) >> 16), (byte)((key & 0x0000FF00) >> 8), (byte)((key & 0x000000FF)) })
                );  //key
            }
            catch (NackException e)
            {
                string msg = "Unlock was NAKed with code " + e.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in SecurityAccess." + msg);
                throw (new Exception(msg));
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in SecurityUnlock() Unlock request. ", e);
                resp = e.Message;
            }
            // Transport errors other than a NACK leave respPkt null. Their message is added to
            // this exception.
            if (respPkt == null)
            {
                throw (new Exception("No response to Unlock request. " + resp));
            }
        }

        /// <summary>
        /// Starts the erase routine identified by type, then polls it until it stops reporting
        /// "running" or 20 seconds pass.
        /// </summary>
        private void Erase(ushort type)
        {
            progress(flashState.Erase, 0, 10);
            Iso14229Packet respPkt = null;
            string resp = "";
            try
            {
                // RoutineControl sub-function 0x01 starts the routine, and the two identifier
                // bytes follow high byte first.
                App.TheTool.SendAndWaitWithRetry(0, () => respPkt = ecu.Iso14229SendAndWait(5000, 0, Iso14229Service.RoutineControl, new byte[] { 0x01, (byte)((type >> 8) & 0xFF), (byte)((type) & 0xFF) })
                );
            }
            catch (NackException e)
            {
                string msg = "Start Erase was NAKed with code " + e.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Erase." + msg);
                throw (new Exception(msg));
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in Erase()  Start Erase request. ", e);
                resp = e.Message;
            }
            if (respPkt == null)
            {
                throw (new Exception("No response to Start Erase request. " + resp));
            }

            int start = Environment.TickCount;
            bool erasing = true;
            // Math.Abs keeps the elapsed-time check usable when Environment.TickCount wraps past
            // int.MaxValue.
            while (erasing && (Math.Abs(Environment.TickCount - start) < 20000))
            {
                Thread.Sleep(250);  //don't poll too fast

                respPkt = null;
                resp = "";
                try
                {
                    // Sub-function 0x03 requests the routine results, which carry the status byte
                    // tested below.
                    App.TheTool.SendAndWaitWithRetry(0, () => respPkt = ecu.Iso14229SendAndWait(5000, 0, Iso14229Service.RoutineControl, new byte[] { 0x03, (byte)((type >> 8) & 0xFF), (byte)((type) & 0xFF) })
                    );
                }
                catch (NackException e)
                {
                    string msg = "Erase Status was NAKed with code " + e.NackPacket.Payload[1].ToString("X2");
                    Logging.Log.Error("Error in Erase." + msg);
                    throw (new Exception(msg));
                }
                catch (Exception e)
                {
                    resp = e.Message;
                }
                if (respPkt == null)
                {
                    throw (new Exception("No response to Erase Status request. " + resp));
                }

                // Status byte 0x01 keeps the loop polling. Any other value ends it. No status
                // value is treated as an error here.
                erasing = (respPkt.Payload[3] == 0x01);
                // Progress follows elapsed time, not ECU state. At 5000 ms, pct is 5000*100/20000
                // = 25, so overall is 25/10 + 10 = 12.
                int pct = Math.Abs(Environment.TickCount - start) * 100 / 20000;
                progress(flashState.Erase, pct, (pct / 10) + 10);
            }
            // The final report sets overall progress to 20 even if the loop ended on the timeout.
            progress(flashState.Erase, 100, 20);
        }

        /// <summary>
        /// Writes one page as one or more downloads. The ECU's reply to each download sets the
        /// block size, and progress is mapped onto the startProgress to endProgress range.
        /// </summary>
        private void Program(MemoryPage page, int startProgress, int endProgress)
        {
            int downloadLength = 0;
            int blockSz = 0;
            int blockLength;
            int position = 0;
            int pageStart = (int)page.StartAddress;
            int pageLength = (int)page.Length;
            float percent;
            int innerPercent;
            byte blockNum = 0;

            // position is an offset into page.Data. The address sent to the ECU is pageStart plus
            // this offset.
            while (position < pageLength)
            {
                if (SkipFFs)
                {
                    //skip writing fill blocks
                    position = getNextWritableBlockPosition(page.Data, position, pageLength, 0x100);
                    // Nothing but fill remains, so no further download is opened.
                    if (position >= pageLength)
                    {
                        break;
                    }

                    //find how much data for createDownloadRequest
                    downloadLength = getNextDownloadLength(page.Data, position, pageLength, 0x100);
                }
                else
                {
                    // Without skipping, a single download covers everything from position to the
                    // end of the page.
                    downloadLength = pageLength - position;
                }

                int address = pageStart + position;
                // Returns only with a response. A missing reply or a NACK throws, which aborts the
                // page.
                Iso14229Packet resp = requestDownload(address, downloadLength);

                //getting block size from response
                int bytesForBlockSize = resp.Payload[0] >> 4;
                // Payload[0] high nibble gives the count of length bytes. For example, 0x20 0x04
                // 0x02 yields 2 bytes, 0x0402 = 1026, and then 1024 after the subtraction below.
                blockSz = byteArrayToIntBE(resp.Payload, 1, bytesForBlockSize);
                // Two bytes are set aside for request overhead, so each TransferData payload stays
                // within the size the ECU announced.
                blockSz -= 2;   //need room for transfer from/to addrs

                // Caps each block at 0x400 bytes even when the ECU announces a larger size.
                if (blockSz > 0x0400) { blockSz = 0x0400; }  //Limit to 1024 blocks to conform to ecu version 2.0

                blockNum = 0;

                // From here on, downloadLength holds the end offset of this download, not its
                // length.
                downloadLength += position;

                while (position < downloadLength)
                {
                    // Whole-page inner percentage. For example, with bytesWritten 0, position
                    // 0x8000 and totalBytes 0x10000, it gives 50.
                    innerPercent = (int)(((bytesWritten + position) * 100 / totalBytes));
                    percent = position / (float)page.Length;
                    progress(flashState.Write, innerPercent, percent * (endProgress - startProgress) + startProgress);
                    // Only the last block of a download can be shorter than blockSz.
                    if (position + blockSz > downloadLength)
                    {
                        blockLength = downloadLength - position;
                    }
                    else
                    {
                        blockLength = blockSz;
                    }
                    byte[] data = new byte[blockLength + 1];   //include 1 byte for block count

                    // The sequence counter restarts at 1 for each download and wraps from 255 to 0
                    // as a byte.
                    data[0] = ++blockNum;
                    Array.Copy(page.Data, position, data, 1, blockLength);  //copy some data
                    transferData(data); //send it
                    position += blockSz;    //advance to next section
                }

                // Closes this download before the next RequestDownload is sent.
                transferExit();

                position = downloadLength;
            }
            // The CRC covers the whole page, including fill chunks that SkipFFs left unwritten.
            _crc.AddCRC(page.Data, 0, page.Data.Length);
            // Assigned rather than added, because DoFlash programs one page.
            bytesWritten = (int)page.Length;
            ovrProgress = endProgress;
        }

        /// <summary>
        /// Starts routine 0xDF80 with the expected CRC, then polls until the status leaves 0x01 or
        /// 30 seconds pass. Any final status other than 0x02 throws with both CRC values.
        /// </summary>
        private void verify(UInt32 crc32)
        {
            Iso14229Packet respPkt = null;
            string resp = "";
            try
            {
                // The request is routine identifier 0xDF80 followed by the four CRC bytes, high
                // byte first.
                App.TheTool.SendAndWaitWithRetry(0, () => respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, new byte[] { 0x01, 0xDF, 0x80, (byte)((crc32 & 0xFF000000) >> 24), (byte)((crc32 & 0x00FF0000) >> 16), (byte)((crc32 & 0x0000FF00) >> 8), (byte)((crc32 & 0x000000FF)) })
                );
            }
            catch (NackException e)
            {
                string msg = "Verify was NAKed with code " + e.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Program." + msg);
                throw (new Exception(msg));
            }
            catch (Exception e)
            {
                resp = e.Message;
            }
            if (respPkt == null)
            {
                throw (new Exception("No response to Verify request. " + resp));
            }

            int start = Environment.TickCount;
            bool verifying = true;
            while (verifying && (Math.Abs(Environment.TickCount - start) < 30000))
            {
                Thread.Sleep(250);  //don't poll too fast

                respPkt = null;
                resp = "";
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, () => respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, new byte[] { 0x03, 0xDF, 0x80 })
                    );
                }
                catch (NackException e)
                {
                    string msg = "Verify Status was NAKed with code " + e.NackPacket.Payload[1].ToString("X2");
                    Logging.Log.Error("Error in Program." + msg);
                    throw (new Exception(msg));
                }
                catch (Exception e)
                {
                    resp = e.Message;
                }
                if (respPkt == null)
                {
                    throw (new Exception("No response to Verify Status request. " + resp));
                }

                // A status of 0x01 is taken as still running, so polling continues.
                verifying = (respPkt.Payload[3] == 0x01);
            }
            // A timeout while the status still reads 0x01 also fails here, because only 0x02
            // counts as success.
            if (respPkt.Payload[3] != 0x02)
            {
                // The ECU's own checksum is read big-endian from Payload[4..7] and shown next to
                // the file CRC in the error text.
                UInt32 ecu_crc = ((uint)respPkt.Payload[4] << 24) + ((uint)respPkt.Payload[5] << 16) + ((uint)respPkt.Payload[6] << 8) + ((uint)respPkt.Payload[7]);
                throw (new Exception("Verify failed. \nFile CRC: " + crc32.ToString("X") + "\nECU CRC: " + ecu_crc.ToString("X8")));
            }

            progress(flashState.Verify, 100, ovrProgress);
        }

        /// <summary>
        /// Announces a download of downloadLength bytes at downloadStart and returns the ECU's
        /// reply, whose first bytes give the block size.
        /// </summary>
        private Iso14229Packet requestDownload(int downloadStart, int downloadLength)
        {
            Iso14229Packet respPkt = null;
            string resp = "";
            try
            {
                // Data format 0x00 and address-and-length format 0x44 mean a 4-byte address and a
                // 4-byte length. For example, address 0x30000 goes out as 00 03 00 00.
                App.TheTool.SendAndWaitWithRetry(0, () => respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RequestDownload, new byte[] { 0x00, 0x44,
                                (byte)((downloadStart & 0xFF000000) >> 24), (byte)((downloadStart & 0x00FF0000) >> 16), (byte)((downloadStart & 0x0000FF00) >> 8), (byte)((downloadStart & 0x000000FF)),
                                (byte)((downloadLength & 0xFF000000) >> 24), (byte)((downloadLength & 0x00FF0000) >> 16), (byte)((downloadLength & 0x0000FF00) >> 8), (byte)((downloadLength & 0x000000FF)) })
                );
            }
            catch (NackException e)
            {
                string msg = "RequestDownload was NAKed with code " + e.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Program." + msg);
                throw (new Exception(msg));
            }
            catch (Exception e)
            {
                resp = e.Message;
            }
            if (respPkt == null)
            {
                throw (new Exception("No response to Download request. " + resp));
            }

            return respPkt;
        }

        /// <summary>
        /// Sends one block, with the sequence counter as its first byte. It waits up to 3000 ms.
        /// </summary>
        private Iso14229Packet transferData(byte[] data)
        {
            Iso14229Packet respPkt = null;
            string resp = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () => respPkt = ecu.Iso14229SendAndWait(3000, 0, Iso14229Service.TransferData, data)
                );
            }
            catch (NackException e)
            {
                string msg = "TransferData was NAKed with code " + e.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Program." + msg);
                throw (new Exception(msg));
            }
            catch (Exception e)
            {
                resp = e.Message;
            }
            if (respPkt == null)
            {
                throw (new Exception("No response to TransferData request. " + resp));
            }

            return respPkt;
        }

        /// <summary>
        /// Ends the current download. This must run before a new RequestDownload.
        /// </summary>
        private Iso14229Packet transferExit()
        {
            Iso14229Packet respPkt = null;
            string resp = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () => respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RequestTransferExit, new byte[] { })
                );
            }
            catch (NackException e)
            {
                string msg = "RequestTransferExit was NAKed with code " + e.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Program." + msg);
                throw (new Exception(msg));
            }
            catch (Exception e)
            {
                resp = e.Message;
            }
            if (respPkt == null)
            {
                throw (new Exception("No response to RequestTransferExit. " + resp));
            }

            return respPkt;
        }

        /// <summary>
        /// Moves forward in blockSz steps while each chunk is entirely 0xFF. The result is either
        /// the start of the first chunk with data, or a value at or past dataLength.
        /// </summary>
        private int getNextWritableBlockPosition(byte[] data, int currentPosition, int dataLength, int blockSz)
        {
            // The last chunk may be shorter than blockSz, so it is checked only up to dataLength.
            while ((currentPosition < dataLength) && AllFFs(data, currentPosition, Math.Min(dataLength - currentPosition, blockSz)))
            {
                currentPosition += blockSz;
            }
            return currentPosition;
        }

        /// <summary>
        /// Length from dataStart up to the next all-0xFF chunk, or to the end. With blockSz 0x100,
        /// data at 0x100–0x2FF and fill at 0x300, starting at 0x100 gives 0x200.
        /// </summary>
        private int getNextDownloadLength(byte[] data, int dataStart, int dataLength, int blockSz)
        {
            int length = Math.Min(dataLength - dataStart, blockSz);

            // The first chunk is always included, because it is already known to contain data.
            for (int startPosition = dataStart + length; startPosition < dataLength; startPosition += blockSz)
            {
                if (AllFFs(data, startPosition, Math.Min(dataLength - startPosition, blockSz)))
                {
                    length = startPosition - dataStart;
                    break;
                }
            }
            return length;
        }

        #region Utilty
        /// <summary>
        /// Raises Progress and logs any exception from it instead of rethrowing. This includes the
        /// NullReferenceException when no handler is attached, so progress reporting never aborts a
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
        /// Reads up to four bytes big-endian into an int. The bytes fill the low end of a 4-byte
        /// buffer, which is reversed for BitConverter on a little-endian machine.
        /// </summary>
        int byteArrayToIntBE(byte[] b, int start, int length)
        {
            var a = new byte[4];
            // The copy starts at index 1 of b.
            Array.Copy(b, 1, a, 4 - length, length);
            Array.Reverse(a);

            return BitConverter.ToInt32(a, 0);
        }
        //algorithm to create the security key from the ecu challenge
        internal static int makeVal(int inVal)
        {
            // The input is split into a quotient and remainder by 30844 and recombined with fixed
            // multipliers. Non-positive results get int.MaxValue added before the shift rounds.
            int quo = inVal / 30844;
            int rem = inVal % 30844;
            int calc = 16803 * rem - 2837 * quo;
            if (calc > 0)
            {
                inVal = calc;
            }
            else inVal = calc + 2147483647;
            // 18 rounds, each shifting left one bit and XORing with one of two constants, chosen
            // by whether the value is negative before the shift.
            for (int nVal = 0; nVal <= 17; nVal++)
            {
                if (inVal < 0)
                {
                    inVal = (inVal << 1) ^ -11946381;
                }
                else
                {
                    inVal = (inVal << 1) ^ 46308425;
                }
            }
            return inVal;
        }


        #endregion
    }


    /// <summary>
    /// Gauge variant with two pages, application and calibration. Session change, unlock, erase,
    /// verify and progress reporting come from GaugeIsoReflash. This class supplies the memory map,
    /// the flash sequence, the download loop and the page CRC.
    /// </summary>
    public class PowersportsGaugeReflash : GaugeIsoReflash
    {
        public PowersportsGaugeReflash(Models.ECU.IECU theecu)
            : base(theecu)
        {
        }

        public PowersportsGaugeReflash(Models.ECU.IECU ecu, string fileName)
            : this(ecu)
        {
            LoadImgFile(fileName);
        }

        /// <summary>
        /// Declared here and raised by this DoFlash.
        /// </summary>
        public override event ErrorHandler Error;

        #region Load Files methods

        public override void LoadImgFile(string fileName, FlashType filetype)
        {
            LoadImgFile(fileName);
        }

        /// <summary>
        /// The map is rebuilt before loading, and fixupFile runs only after a successful load. A
        /// failure in either step is wrapped in the same exception.
        /// </summary>
        public override void LoadImgFile(string fileName)
        {
            createMemoryMap();
            try
            {
                hexFile.LoadFile(fileName);
                fixupFile();
            }
            catch (Exception e)
            {
                throw new Exception("Could not load HEX file: " + e.Message, e);
            }
        }

        public override void LoadImgFile(System.IO.Stream stream)
        {
            createMemoryMap();
            try
            {
                hexFile.LoadFile(stream);
                fixupFile();
            }
            catch (Exception e)
            {
                throw new Exception("Could not load HEX file: " + e.Message, e);
            }
        }

        private void createMemoryMap()
        {
            hexFile = new HexFile();
            // Page 0 starts at 212992 (0x34000) with length 49152 (0xC000). Page 1 starts at
            // 197632 (0x30400) with length 2048 (0x800). Both are filled with 0xFF.
            hexFile.AddPage(new MemoryPage(212992, 49152, 0xFF, MemoryPage.MemoryType.Flash));
            hexFile.AddPage(new MemoryPage(197632, 2048, 0xFF, MemoryPage.MemoryType.Flash));
        }

        private void fixupFile()
        {
            //ugly but necessary unless the file format changes.
            hexFile.Pages[0].StartAddress -= 196608;
            // Forces offset 48911 of page 0 (address 0xFF0F after the shift) to 0xFE, whatever the
            // file contained there.
            hexFile.Pages[0].Data[48911] = 0xFE;
            hexFile.Pages[1].StartAddress -= 196608;
        }
        #endregion

        /// <summary>
        /// Type chooses the pages. A numeric value of 0 flashes both pages, AppOnly flashes only
        /// page 0, and CalOnly flashes only page 1.
        /// </summary>
        public override void DoFlash()
        {
            ovrProgress = 0;
            totalBytes = 0;
            bytesWritten = 0;
            flashInProgress = true;

            try
            {
                progress(flashState.initial_setup, 0, ovrProgress = 0);

                //enter programming mode
                ChangeMode(0x02, true);
                progress(flashState.initial_setup, 10, ovrProgress = 5);

                //Request Seed and make reply
                SecurityUnlock();

                // For 0 or AppOnly, totalBytes covers every page. With the map above that is 49152
                // + 2048 = 51200.
                if (((byte)Type) == 0 || Type == FlashType.AppOnly)
                {
                    foreach (MemoryPage p in hexFile.Pages)
                    {
                        totalBytes += (int)p.Length;
                    }
                    progress(flashState.initial_setup, 100, ovrProgress = 10);

                    // Routine 57089 (0xDF01) is erased only when the application page is written.
                    Erase((UInt16)57089);
                    progress(flashState.Write, 0, ovrProgress = 20);
                   
                    // Program sets ovrProgress to 90 at the end, so a following calibration write
                    // runs from 90 to 98.
                    Program(hexFile.Pages[0], ovrProgress = 20, 90);
                }
                else
                {
                    // A calibration-only run counts only page 1, so the inner percentage reaches
                    // 100 on that page alone.
                    totalBytes = (int)hexFile.Pages[1].Length;
                    progress(flashState.initial_setup, 100, ovrProgress = 20);
                }

                if (((byte)Type) == 0 || Type == FlashType.CalOnly)
                {
                    // Routine 57090 (0xDF02) is erased just before page 1 is written, from
                    // whatever overall progress was reached.
                    Erase((UInt16)57090);
                    Program(hexFile.Pages[1], ovrProgress, 98);
                }

                // Fixed pause after the last page before the session change.
                Thread.Sleep(500);
                //exit programming mode
                ChangeMode(0x01, false);
                progress(flashState.Complete, 100, ovrProgress = 100);

            }
            catch (Exception e)
            {
                flashInProgress = false;
                if (e.GetType() != typeof(ThreadAbortException))
                {
                    if (Error != null) Error(e, "");
                }

            }
            flashInProgress = false;
        }

        /// <summary>
        /// Sends the whole page in one download. Each block's length is the amount actually sent,
        /// the page CRC is computed, the download is closed, and the base verify is called for this
        /// page.
        /// </summary>
        protected override void Program(MemoryPage page, int startProgress, int endProgress)
        {
            int blockSz = 0x0008;   //start at the minimum we always take
            uint calc_crc = 0;
            int position = 0;
            int blockLength;
            int pageStart = (int)page.StartAddress;
            int pageLength = (int)page.Length;
            int percent;
            int innerPercent;
            byte blockNum = 0;

            Iso14229Packet respPkt = null;
            string resp = "";
            try
            {
                // The download request uses the same 0x00 and 0x44 format, covering exactly the
                // page's start address and full length.
                App.TheTool.SendAndWaitWithRetry(0, () =>
                  respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RequestDownload, new byte[] { 0x00, 0x44,
                                (byte)((pageStart & (UInt32)0xFF000000) >> 24), (byte)((pageStart& 0x00FF0000) >> 16), (byte)((pageStart & 0x0000FF00) >> 8), (byte)((pageStart & 0x000000FF)),
                                (byte)((pageLength & 0xFF000000) >> 24), (byte)((pageLength & 0x00FF0000) >> 16), (byte)((pageLength & 0x0000FF00) >> 8), (byte)((pageLength & 0x000000FF)) })
                );
            }
            catch (NackException e)
            {
                string msg = "RequestDownload was NAKed with code " + e.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Program." + msg);
                throw (new Exception(msg));
            }
            catch (Exception e)
            {
                resp = e.Message;
            }
            if (respPkt == null)
            {
                throw (new Exception("No response to Download request. " + resp));
            }
            // Block size is read from Payload[3..4] minus 2. For example, 0x04 0x02 gives 1026 - 2
            // = 1024.
            blockSz = (respPkt.Payload[3] << 8 | respPkt.Payload[4]) - 2;   //Response length - 2bytes for message ID
            // Non-zero bytes in Payload[1] or Payload[2] mean the announced size does not fit in
            // 16 bits. In that case, as when it exceeds 0x400, the size becomes 0x400.
            if (blockSz > 0x0400 || respPkt.Payload[1] != 0x00 || respPkt.Payload[2] != 0x00)
            {
                blockSz = 0x0400;  //Limit to 1024 blocks to conform to ecu version 2.0
            }

            while (position < (int)page.Length)
            {
                // The inner percentage continues across pages. With both pages flashed, position
                // 1024 of page 1 gives (49152+1024)*100/51200 = 98.
                innerPercent = (bytesWritten + position) * 100 / totalBytes;
                // Integer page percentage. At position 24576 of 49152, percent is 50, so overall
                // is 50*(90-20)/100 + 20 = 55.
                percent = position * 100 / (int)page.Length;
                progress(flashState.Write, innerPercent, percent * (endProgress - startProgress) / 100 + startProgress);
                // Only the final block of the page is shorter.
                if (position + blockSz > page.Length) { blockLength = (int)page.Length - position; }
                else blockLength = blockSz;
                byte[] data = new byte[blockLength + 1];   //include 1 byte for block count
                data[0] = ++blockNum;
                Array.Copy(page.Data, position, data, 1, blockLength);  //copy some data
                respPkt = null;
                resp = "";
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, () => respPkt = ecu.Iso14229SendAndWait(3000, 0, Iso14229Service.TransferData, data)
                    );
                }
                catch (NackException e)
                {
                    string msg = "TransferData was NAKed with code " + e.NackPacket.Payload[1].ToString("X2");
                    Logging.Log.Error("Error in Program." + msg);
                    throw (new Exception(msg));
                }
                catch (Exception e)
                {
                    resp = e.Message;
                }
                if (respPkt == null)
                {
                    throw (new Exception("No response to TransferData request. " + resp));
                }

                // Advances by the bytes actually sent, so position ends exactly at the page
                // length.
                position += blockLength;    //advance to next section

            }

            // The CRC is computed from the local image before the transfer is closed, and is
            // passed to verify after it.
            calc_crc = this.calc_crc(page);

            respPkt = null;
            resp = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () => respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RequestTransferExit, new byte[] { })
                );
            }
            catch (NackException e)
            {
                string msg = "RequestTransferExit was NAKed with code " + e.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Program." + msg);
                throw (new Exception(msg));
            }
            catch (Exception e)
            {
                resp = e.Message;
            }
            if (respPkt == null)
            {
                throw (new Exception("No response to RequestTransferExit request. " + resp));
            }
            // Added rather than assigned, so a second page continues the inner percentage from
            // where the first ended.
            bytesWritten += (int)page.Length;
            ovrProgress = endProgress;
            verify(page, calc_crc);
        }


        /// <summary>
        /// CRC32 over one page, complemented with XOR 0xFFFFFFFF. For page 0, the bytes at
        /// addresses 0xFFAE–0xFFBF count as 0xFF.
        /// </summary>
        protected uint calc_crc(MemoryPage p)
        {
            uint crc = 0;
            //there is information at the time stamp address (which is being used as a serial number check) which will always change with the sernum 
            //therefore the sernum is excluded from the file crc and an erased value is used instead
            //this way the time stamp address is included in the verify

            CRC32 CRCcheck = new CRC32();

            CRCcheck.Initialize();

            // The substitution applies only when this page starts where page 0 starts. Any other
            // page is hashed exactly as stored.
            if (p.StartAddress == hexFile.Pages[0].StartAddress)
            {
                for (int i = 0; i < p.Length; i++)
                {
                    int timeStampBlank = (int)p.StartAddress + i;

                    // After the fixup, page 0 starts at 0x4000, so this range is offsets
                    // 0xBFAE–0xBFBF, 18 bytes inside the page.
                    if (timeStampBlank >= 0xFFAE && timeStampBlank <= 0xFFBF)
                    {
                        crc = CRCcheck.AddCRC(new byte[] { 0xFF }, 0, 1);
                    }
                    else
                    {
                        crc = CRCcheck.AddCRC(p.Data, i, 1);
                    }
                }
            }
            else
            {
                // Uses p.Data.Length rather than p.Length, unlike the per-byte loop above.
                crc = CRCcheck.AddCRC(p.Data, 0, p.Data.Length);
            }
            crc = crc ^ 0xFFFFFFFF;
            return crc;
        }
    }
}
