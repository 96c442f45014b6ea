/*
 * Holds fixed-address memory images and writes them into an ECU over ISO 14229 diagnostic
 * services. MemoryPage is a byte buffer with a start address and a fill byte. WeldetorIsoReflash
 * builds two flash pages and has HexFile fill them from a file or stream. DoFlash then drives the
 * ECU through a fixed sequence: session change, seed and key unlock, routine-control erase, a
 * RequestDownload, TransferData and RequestTransferExit loop per page, a CRC verify routine, and a
 * return to session 1. The running CRC32, byte counters and overall progress figure are fields
 * shared by DoFlash, Program and verify, so those methods only fit together in that order within
 * one DoFlash call.
 */
using System;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// A contiguous block of target memory that starts at StartAddress; the buffer length is the
    /// page length, and FillByte marks the bytes that RTrim treats as empty.
    /// </summary>
    public class MemoryPage
    {
        private uint start_addr;
        private byte[] data;
        private byte fill;
        private MemoryType memType;

        /// <summary>
        /// Allocates len bytes and fills them with fillByte; the loop is skipped for 0 because a
        /// new byte array already holds zeros.
        /// </summary>
        public MemoryPage(uint start, uint len, byte fillByte, MemoryType type)
        {
            start_addr = start;
            data = new byte[len];
            fill = fillByte;
            memType = type;

            if (fill != 0)
                for (uint i =0;i<len;i++)
                {
                    data[i] = fill;
                }
        }

        /// <summary>
        /// Same as the four-argument constructor, with the type set to MemUnknown.
        /// </summary>
        public MemoryPage(uint start, uint len, byte fillByte)
            : this(start, len, fillByte, MemoryType.MemUnknown)
        {

        }

        /// <summary>
        /// Setting Data replaces the buffer, so Length follows the new array and no longer matches
        /// the len given to the constructor.
        /// </summary>
        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }

        public UInt32 StartAddress
        {
            get { return start_addr; }
            set { start_addr = value; }
        }

        public UInt32 Length
        {
            get { return (uint)data.Length; }
        }

        public byte FillByte
        {
            get { return fill; }
        }

        /// <summary>
        /// Every name after MemEEPROM is an alias with the same byte value as MemFlash or
        /// MemEEPROM, so comparisons cannot tell an alias from its base name, and ToString on such
        /// a value may return any of the names that share it.
        /// </summary>
        public enum MemoryType : byte
        {
            MemUnknown  = 0x00,
            MemFlash    = 0x01,
            MemEEPROM   = 0x02,
            // names the reflash classes give their pages
            Flash = MemFlash,
            App = MemFlash,
            APP = MemFlash,
            APPLICATION = MemFlash,
            Code = MemFlash,
            Instructions = MemFlash,
            Mcal = MemFlash,
            BootLoader = MemFlash,
            BOOTSTRAP = MemFlash,
            Write = MemFlash,
            EEProm = MemEEPROM,
            Data = MemEEPROM,
            DATA = MemEEPROM,
        }
        
        public MemoryType Type
        {
            get { return memType; }
            set { memType = value; }
        }

        /// <summary>
        /// Writes only the raw buffer, with no address or format header, creating the file or
        /// overwriting an existing one.
        /// </summary>
        public void Save(string filename)
        {
            System.IO.BinaryWriter bin = new System.IO.BinaryWriter(new System.IO.FileStream(filename, System.IO.FileMode.Create));
            bin.Write(data);
            bin.Close();
        }

        /// <summary>
        /// Drops trailing fill bytes by scanning backward from the last index until a byte differs
        /// from FillByte. The counter is unsigned, so stepping past index 0 wraps it to
        /// uint.MaxValue and ends the loop; end + 1 then wraps to 0, and an all-fill or empty page
        /// is resized to zero length. Example: length 8 with 0x12 at index 5 and 0xFF at 6 and 7,
        /// fill 0xFF, stops at 5 and keeps 6 bytes.
        /// </summary>
        public void RTrim()
        {
            uint end = Length - 1;
            for (;end != uint.MaxValue;end--)
            {
                if (this.Data[end] != this.FillByte)
                    break;
            }
            Array.Resize<byte>(ref data, (int)(end + 1));
        }
    }

    public class WeldetorIsoReflash : ReflashBase
    {
        public override event ProgressHandler Progress;
        public override event ErrorHandler Error;

        /// <summary>
        /// Response timeout in milliseconds passed to Iso14229SendAndWait for every request except
        /// TransferData, which uses 3000.
        /// </summary>
        const int stdCmdTimeout = 1000;

        public WeldetorIsoReflash(DealerDiagnosticSystem.Models.ECU.IECU theecu)
        {
            ecu = theecu;
        }

        /// <summary>
        /// Loads the image right away, so a bad file makes construction fail with the wrapped load
        /// exception.
        /// </summary>
        public WeldetorIsoReflash(DealerDiagnosticSystem.Models.ECU.IECU ecu, string fileName) : this(ecu)
        {
            LoadImgFile(fileName);
        }

        private FlashType flashType;

        public override FlashType Type
        {
            get { return flashType; }
            set { flashType = value; }
        }

        private DealerDiagnosticSystem.Models.ECU.IECU _ecu;

        public override DealerDiagnosticSystem.Models.ECU.IECU ecu
        {
            get { return _ecu; }
            set { _ecu = value; }
        }

        private System.Threading.Thread _refThread;

        public override System.Threading.Thread refThread
        {
            get { return this._refThread; }
            set { this._refThread = value; }
        }

        private bool _disposed;

        public override bool Disposed
        {
            get { return _disposed; }
            set { _disposed = value; }
        }

        /// <summary>
        /// Always reports UNIT_CDC; assignments are ignored.
        /// </summary>
        public override Unit_Type UnitType
        {
            get { return Unit_Type.UNIT_CDC; }
            set { }
        }

        private bool flashInProgress;

        public override bool FlashInProgress
        {
            get { return flashInProgress; }
        }

        /// <summary>
        /// When true, Program skips 256-byte blocks for which AllFFs returns true and downloads
        /// only the runs between them; when false, each page is sent whole.
        /// </summary>
        public bool SkipFFs
        {
            get;
            set;
        }

        /// <summary>
        /// Built fresh by InitHexFile before each load, so a second load discards the first image.
        /// </summary>
        private HexFile hexFile;
        /// <summary>
        /// Overall progress from 0 to 100 reached so far; Program sets it to its end value, and the
        /// next page can start from there.
        /// </summary>
        private int ovrProgress;
        /// <summary>
        /// Total length of the pages written in this run, used as the divisor for the write
        /// percentage.
        /// </summary>
        private int totalBytes;
        /// <summary>
        /// Set by Program once a page is finished, so the write percentage of the next page starts
        /// above zero.
        /// </summary>
        private int bytesWritten;
        /// <summary>
        /// Running CRC32 over each programmed page's whole buffer; it is created per DoFlash run
        /// and its final value is checked by verify.
        /// </summary>
        private CRC32 _crc;

        /// <summary>
        /// The file type argument is ignored, and the same two-page layout is always used.
        /// </summary>
        public override void LoadImgFile(string fileName, FlashType filetype)
        {
            LoadImgFile(fileName);  
        }

        /// <summary>
        /// Loads HEX files that have all of their pages below 4000000
        /// </summary>
        public override void  LoadImgFile(string fileName)
        {
            InitHexFile();
            try
            {
                hexFile.LoadFile(fileName);
            }
            catch (Exception ex)
            {
                throw new Exception("Could not load HEX file: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Same as the file overload but reads from an open stream; any load error is rewrapped
        /// with the same message prefix and keeps the original as its inner exception.
        /// </summary>
        public void LoadImgFile(System.IO.Stream stream)
        {
            InitHexFile();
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
        /// Creates the two target pages before loading: the first spans 0x020000 to 0x05FFFF and
        /// the second 0x060000 to 0x07FFFF, both pre-filled with 0xFF. DoFlash treats Pages[0] as
        /// the application area and Pages[1] as the calibration area.
        /// </summary>
        private void InitHexFile()
        {
            hexFile = new HexFile();
            hexFile.AddPage(new MemoryPage(0x020000, 0x40000, 255, MemoryPage.MemoryType.MemFlash));
            hexFile.AddPage(new MemoryPage(0x060000, 0x20000, 255, MemoryPage.MemoryType.MemFlash));
        }

        /// <summary>
        /// Runs the whole reflash and does not throw. Any exception ends the run and is passed to
        /// the Error event, except ThreadAbortException; when no handler is attached, the exception
        /// is dropped.
        /// </summary>
        public override void DoFlash()
        {
            ushort eraseType = 0xFF00;
            ovrProgress = 0;
            totalBytes = bytesWritten = 0;
            try
            {
                flashInProgress = true;
                progress(flashState.Entry, 0, ovrProgress = 0);
                // Session 2 is requested with errors suppressed, so a missing response still goes
                // on to the unlock, while a negative response still throws.
                ChangeMode(2,true);
                progress(flashState.Entry,10,ovrProgress = 5);
                SecurityUnlock();
                progress(flashState.Entry,100,ovrProgress = 10);

                // The CRC is reset per run before any page is programmed, because Program only
                // adds to it.
                _crc = new CRC32();
                _crc.Initialize();

                switch(flashType)
                {
                    case FlashType.AppAndCal:
                        // For AppAndCal the total is both page lengths, 0x40000 + 0x20000 = 393216
                        // bytes. The first page moves overall progress from 20 to 85, and the
                        // second from 85 to 98, since Program leaves ovrProgress at 85.
                        foreach (MemoryPage p in hexFile.Pages)
                            totalBytes += (int) p.Length;
                        eraseType = 0xFF00;
                        Erase(eraseType);
                        progress(flashState.Write, 0f, 20);
                        Program(hexFile.Pages[0], 20, 85);
                        Program(hexFile.Pages[1], ovrProgress, 98);
                        break;
                    case FlashType.AppOnly:
                        totalBytes = (int) hexFile.Pages[0].Length ;
                        eraseType = 0xDF01;
                        Erase(eraseType);
                        progress(flashState.Write, 0f, 20);
                        Program(hexFile.Pages[0], 20, 98);
                        break;
                    case FlashType.CalOnly:
                        // For CalOnly, ovrProgress is still 10 from the unlock step, so this
                        // page's overall progress is scaled from 10 to 98 even though 20 was just
                        // reported.
                        totalBytes = (int)hexFile.Pages[1].Length ;
                        eraseType = 0xDF02;
                        Erase(eraseType);
                        progress(flashState.Write, 0f, 20);
                        Program(hexFile.Pages[1], ovrProgress, 98);
                        break;
                    default:
                        throw new Exception("Unsuported FlashType");
                } // switch (flashType)

                try
                {
                    // The file CRC is sent with a final XOR of 0xFFFFFFFF applied to the running
                    // value. If verify throws, the region named by eraseType is erased again
                    // before the exception is rethrown to the outer catch.
                    verify(_crc.CRCValue ^ 0xFFFFFFFF);
                }
                catch (Exception)
                {
                    Erase(eraseType);
                    throw;
                }
                
                // Returns to session 1; unlike the entry change, a missing response here is an
                // error.
                this.ChangeMode(0x01,false);
                progress(flashState.Exit, 100, ovrProgress = 100);
            } // try
            catch (Exception x)
            {
                flashInProgress = false;
                if (x.GetType() != typeof(System.Threading.ThreadAbortException) && Error != null)
                    this.Error(x, "");
            } // catch
            flashInProgress = false;
        }

        #region Flash Cmds
        /// <summary>
        /// Sends DiagnosticSessionControl with the given session byte. A negative response throws
        /// with the code byte from the NACK payload. Any other exception is only logged and leaves
        /// respPkt null, which then throws only when supressError is false. Every call that does
        /// not throw waits 500 ms before returning.
        /// </summary>
        private void ChangeMode(byte mode, bool supressError)
        {
            PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Packet respPkt = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0,
                    ()=> respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Service.DiagnosticSessionControl,
                        new byte[] { mode }));
            }
            catch (PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException ex)
            {
                string msg = "ChangeMode was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in ChangeMode." + msg);
                throw new Exception(msg);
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
        /// Performs the seed and key exchange: SecurityAccess subfunction 1 returns a seed, makeVal
        /// turns it into a key, and subfunction 2 sends the key back. DoFlash calls it after
        /// ChangeMode. Both steps throw on a NACK or when no response arrives, and the second
        /// includes the last transport error message.
        /// </summary>
        private void SecurityUnlock()
        {
            PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Packet respPkt = null;

            // Get a seed
            try
            {
                App.TheTool.SendAndWaitWithRetry(0,
                    ()=> respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Service.SecurityAccess,
                        new byte[] { 1 }));
            }
            catch (PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException ex)
            {
                string msg = "SecurityAccess was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in SecurityAccess." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in SecurityUnlock() SecurityAccess request. ", ex);
            }
            if (respPkt == null)
                throw new Exception("No response to SecurityAccess request!");
            // The seed is read big-endian from payload bytes 1 to 4 and does not use byte 0; for
            // example, bytes 12 34 56 78 give 0x12345678.
            int seed = respPkt.Payload[1] << 24 | respPkt.Payload[2] << 16 | respPkt.Payload[3] << 8 | respPkt.Payload[4];
            seed = makeVal(seed);

            // send back the seed
            respPkt = null;
            string errString = "";

            try
            {
                // The key goes out after subfunction 2 as four bytes, most significant first, in
                // the same order the seed was read.
                App.TheTool.SendAndWaitWithRetry(0,
                    ()=> respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Service.SecurityAccess,
                        new byte[] { 2, (byte)((seed & 0xFF000000) >> 24), (byte)((seed & 0x00FF0000) >> 16), (byte)((seed & 0x0000FF00) >> 8), (byte)((seed & 0x000000FF)) }));
            }
            catch (PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException ex)
            {
                string msg = "Unlock was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in SecurityAccess." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in SecurityUnlock() Unlock request. ", ex);
                errString = ex.Message;
            }

            if (respPkt == null)
                throw new Exception("No response to Unlock request. " + errString);
        }//send back seed

        /// <summary>
        /// Starts the erase routine with RoutineControl subfunction 0x01 and the 16-bit type sent
        /// high byte first, then polls with subfunction 0x03 every 250 ms. A payload byte 3 of 0x01
        /// keeps the loop going, and any other value or 20 seconds of elapsed time ends it. Overall
        /// progress moves from 10 to 20 with elapsed time, not with the ECU's reported state.
        /// </summary>
        private void Erase(UInt16 type)
        {
            // 0xFF00 = EraseAll
            // 0xDF01 = EraseProgram
            // 0xDF02 = EraseData
            progress(flashState.Erase, 0, 10);
            PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Packet respPkt = null;
            int progressPercent, eraseTimeout;
            string errString = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0,
                    ()=> respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Service.RoutineControl,
                        new byte[] { 0x01, (byte)((type >> 8) & 0xFF), (byte)((type) & 0xFF) }));
            }
            catch (PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException ex)
            {
                string msg = "Start Erase was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Erase." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in Erase()  Start Erase request. ", ex);
                errString = ex.Message;
            }

            if (respPkt == null)
                throw new Exception("No response to Start Erase request. " + errString);
            eraseTimeout = System.Environment.TickCount;
            bool eraseInProgress = true;
            while (eraseInProgress && System.Math.Abs(System.Environment.TickCount - eraseTimeout) < 20000)
            {
                System.Threading.Thread.Sleep(250); // we dont need to spam the erase status function
                respPkt = null;
                errString = "";
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, ()=> respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Service.RoutineControl,
                                new byte[] { 0x03, (byte)((type >> 8) & 0xFF), (byte)((type) & 0xFF) }));
                }
                catch (PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException ex)
                {
                    string msg = "Erase Status was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");
                    Logging.Log.Error("Error in Erase." + msg);
                    throw new Exception(msg);
                }
                catch (Exception ex)
                {
                    errString = ex.Message;
                }

                if (respPkt == null)
                    throw new Exception("No response to Erase Status request. " + errString);
                eraseInProgress = respPkt.Payload[3] == 0x01;

                // Example: 5000 ms elapsed gives 25 percent for the erase step and, by integer
                // division, 25 / 10 + 10 = 12 overall.
                progressPercent = System.Math.Abs(System.Environment.TickCount - eraseTimeout) * 100 / 20000;
                progress(flashState.Erase, progressPercent, (progressPercent / 10) + 10);
            }
            progress(flashState.Erase, 100, 20);
        }

        /// <summary>
        /// Downloads one page as one or more RequestDownload runs, each made of TransferData blocks
        /// followed by a RequestTransferExit. Overall progress is scaled linearly between
        /// startProgress and endProgress by the offset into the page. After the loop, the whole
        /// buffer, skipped blocks included, is added to the shared CRC, and ovrProgress is set to
        /// endProgress.
        /// </summary>
        private void Program(MemoryPage page, int startProgress, int endProgress)
        {
            int txpayload = 0;
            int tlength;
            int progressPercent;

            int pageStart = (int)page.StartAddress;
            int pageLength = (int)page.Length;
            for (int position = 0; position < pageLength; )
            {
                int dlength;

                if (SkipFFs)
                {
                    position = getNextWritableBlockPosition(page.Data, position, pageLength, 256); // 256 is the smallest useful download length
                    if (position >= pageLength) // did not find any more writeable blocks on the page, move to next page.
                        break;
                    // Example with SkipFFs: if only bytes 0 to 0x2FF hold data and the rest is
                    // 0xFF, the first pass gets position 0 and length 0x300, and the next scan
                    // runs to the page end and breaks the loop.
                    dlength = getNextDownloadLength(page.Data, position, pageLength, 256);
                }
                else
                {
                    // Without SkipFFs, one download covers the rest of the page, which from
                    // position 0 is the whole page.
                    dlength = pageLength - position;
                }

                int downloadStart = pageStart + position;

                // get the request download response. this can be different on each block.
                PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Packet requestResponse = requestDownload(downloadStart, dlength);
                // The high nibble of response byte 0 gives how many of the following bytes hold
                // the maximum block length.
                int sizeBytes = requestResponse.Payload[0] >> 4;

                // Usable data per TransferData is 2 less than that value, capped at 1024 below.
                // Example: a response of 0x20 0x04 0x02 gives 2 length bytes, 0x0402 = 1026, and
                // 1024 data bytes per block.
                int maxDataSize = byteArrayToIntBE(requestResponse.Payload, 1, sizeBytes) - 2;

                if (maxDataSize > 1024) // KWP messages can be 1024 uframes
                    maxDataSize = 1024;

                // The block counter restarts for each RequestDownload and is incremented before
                // use, so the first TransferData carries 1.
                byte blockSeq = 0;
                txpayload = position;

                int dataEnd = position + dlength;
                while (txpayload < dataEnd)
                {
                    // The percentage covers the whole run: bytesWritten plus this block's offset,
                    // divided by totalBytes.
                    progressPercent = (bytesWritten + txpayload) * 100 / totalBytes;
                    progress(flashState.Write, progressPercent, ((float)txpayload / page.Length) * (endProgress - startProgress) + startProgress);

                    // get the length of this packet
                    if ((txpayload + maxDataSize) > dataEnd)
                        tlength = (dataEnd - txpayload);
                    else
                        tlength = maxDataSize;

                    // create the output payload
                    byte[] transferPayload = new byte[tlength + 1];
                    // Byte 0 is the sequence counter and the data follows it, so each array is one
                    // byte longer than its block.
                    transferPayload[0] = blockSeq = (byte)(blockSeq + 1);              
                    Array.Copy(page.Data, txpayload, transferPayload, 1, tlength);

                    // starts at 0x01, and cant return to 0x00. oh joy!
                    transferData(transferPayload);
                    // The last block of a run is shortened to what remains, but txpayload still
                    // advances by a full maxDataSize, which ends the loop at or past dataEnd.
                    txpayload += maxDataSize;                    
                }
                transferExit();
                position += dlength;
            }
            _crc.AddCRC(page.Data, 0, page.Data.Length);
            bytesWritten = (int)page.Length;
            ovrProgress = endProgress;
        } 

        /// <summary>
        /// Starts routine 0xDF80 with the four CRC bytes, most significant first, then polls its
        /// status every 250 ms for up to 30 seconds while payload byte 3 is 0x01. A final status
        /// byte of 0x02 counts as a match. Any other value throws with the file CRC and the ECU
        /// CRC, read big-endian from payload bytes 4 to 7.
        /// </summary>
        private void verify(UInt32 crc32)
        {
            PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Packet respPkt = null;
            int verifyTimeout;
            string errString = "";

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, ()=> respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Service.RoutineControl,
                                new byte[] { 0x01, 0xDF, 0x80, (byte)((crc32 & 0xFF000000) >> 24), (byte)((crc32 & 0x00FF0000) >> 16), (byte)((crc32 & 0x0000FF00) >> 8), (byte)((crc32 & 0x000000FF)) }));
            }
            catch (PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException ex)
            {
                string msg = "Verify was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");               
                Logging.Log.Error("Error in Program." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                errString = ex.Message;
            }

            if (respPkt == null)
                throw new Exception("No response to Verify request. " + errString);
            verifyTimeout = System.Environment.TickCount;
            bool verifyInProgress = true;
            while (verifyInProgress && System.Math.Abs(System.Environment.TickCount - verifyTimeout) < 30000)
            {
                System.Threading.Thread.Sleep(250); // we dont need to spam the verify status function
                respPkt = null;
                errString = "";

                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, ()=> respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Service.RoutineControl,
                                    new byte[] { 0x03, 0xDF, 0x80 }));
                }
                catch (PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException ex)
                {
                    string msg = "Verify Status was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");                    
                    Logging.Log.Error("Error in Program." + msg);
                    throw new Exception(msg);
                }
                catch (Exception ex)
                {
                    errString = ex.Message;
                }

                if (respPkt == null)
                    throw new Exception("No response to Verify Status request. " + errString);
                verifyInProgress = respPkt.Payload[3] == 0x01;
            }

            if (respPkt.Payload[3] != 0x02)
            {
                UInt32 ecuCrc = (UInt32)(respPkt.Payload[4] << 24) + (UInt32)(respPkt.Payload[5] << 16) + (UInt32)(respPkt.Payload[6] << 8) + respPkt.Payload[7];
                throw new Exception("Verify failed. \nFile CRC: " + crc32.ToString("X") + "\nECU CRC: " + ecuCrc.ToString("X8"));
            }
            progress(flashState.Verify, 100, ovrProgress);
        }//Last CRC

        /// <summary>
        /// Sends RequestDownload with a 32-bit start address and a 32-bit length, both big-endian,
        /// and returns the response so Program can read the block size. Example: start 0x020000 and
        /// length 0x300 send 00 44 00 02 00 00 00 00 03 00.
        /// </summary>
        private PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Packet requestDownload(int downloadStart, int downloadLength)
        {
            PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Packet respPkt = null;
            string errString = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0,
                    ()=> respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Service.RequestDownload,
                    new byte[] {0x00, 0x44, // dataFormatIdentifier 0x00, addressAndLengthFormatIdentifier 0x44 = 32bit addr/32bit len
                        (byte)((downloadStart & 0xFF000000) >> 24),(byte)((downloadStart & 0x00FF0000) >> 16),(byte)((downloadStart & 0x0000FF00) >> 8),(byte)((downloadStart & 0x000000FF)),
                        (byte)((downloadLength & 0xFF000000) >> 24), (byte)((downloadLength & 0x00FF0000) >> 16), (byte)((downloadLength & 0x0000FF00) >> 8), (byte)((downloadLength & 0x000000FF))}));
            }
            catch (PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException ex)
            {
                string msg = "RequestDownload was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Program." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                errString = ex.Message;
            }

            if (respPkt == null)
                throw new Exception("No response to Download request. " + errString);

            return respPkt;
        }

        /// <summary>
        /// Sends one sequence-numbered block with a 3000 ms timeout instead of stdCmdTimeout, and
        /// throws on a NACK or when no response arrives.
        /// </summary>
        private PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Packet transferData(byte[] data)
        {
            PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Packet respPkt = null;
            string errString = "";

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>respPkt = ecu.Iso14229SendAndWait(3000, 0, PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Service.TransferData, data));
            }
            catch (PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException ex)
            {
                string msg = "TransferData was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Program." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                errString = ex.Message;
            }

            if (respPkt == null)
                throw new Exception("No response to TransferData request. " + errString);

            return respPkt;
        }

        /// <summary>
        /// Closes the current download with an empty RequestTransferExit; Program calls it once per
        /// download run, before the next RequestDownload.
        /// </summary>
        private PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Packet transferExit()
        {
            PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Packet respPkt = null;
            string errString = "";

            try
            {
                App.TheTool.SendAndWaitWithRetry(0,
                    ()=> respPkt = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Service.RequestTransferExit, new byte[] { }));
            }
            catch (PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException ex)
            {
                string msg = "RequestTransferExit was NAKed with code " + ex.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Program." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                errString = ex.Message;
            }

            if (respPkt == null)
                throw new Exception("No response to RequestTransferExit. " + errString);

            return respPkt;
        }
        #endregion

        #region helper funcs
        /// <summary>
        /// Steps forward by blockSz from currentPosition while AllFFs returns true for each block,
        /// where the last block may be shorter. Returns the first position whose block fails that
        /// test, or a value at or past dataLength when none is left.
        /// </summary>
        private int getNextWritableBlockPosition(byte[] data, int currentPosition, int dataLength, int blockSz)
        {
            while (currentPosition < dataLength)
            {
                if (!AllFFs(data, currentPosition, System.Math.Min(dataLength - currentPosition, blockSz)))
                    break;
                currentPosition += blockSz;
            }
            return currentPosition;
        }

        /// <summary>
        /// Returns the length of the run that starts at dataStart: the first block always counts,
        /// and the run grows block by block until a block for which AllFFs returns true or the end
        /// of data. Example: data in the blocks at 0, 256 and 512 and none in the block at 768
        /// gives 768.
        /// </summary>
        private int getNextDownloadLength(byte[] data, int dataStart, int dataLength, int blockSz)
        {
            int length = System.Math.Min(dataLength - dataStart, blockSz);
            for (int pos = dataStart + length; pos < dataLength; pos += blockSz)
            {
                if (AllFFs(data, pos, System.Math.Min(dataLength - pos, blockSz)))
                {
                    length = pos - dataStart;
                    break;
                }
            }
            return length;
        }

        /// <summary>
        /// Raises Progress, and logs and discards any exception, including the one thrown when no
        /// handler is attached, so progress reporting cannot stop a flash.
        /// </summary>
        private void progress(flashState state, float cur, float overall)
        {
            try
            {
                Progress(state, cur, overall);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in Progress().", ex);
            }
        }
        /// <summary>
        /// Reads length bytes big-endian, taken from index 1 of b, by right-aligning them in a
        /// 4-byte buffer and reversing it for BitConverter. Example: 04 02 becomes 00 00 04 02,
        /// reversed to 02 04 00 00, which BitConverter reads as 0x0402 on a little-endian machine.
        /// </summary>
        private int byteArrayToIntBE(byte[] b, int start, int length)
        {
            byte[] rb = new byte[4];
            Array.Copy(b, 1, rb, 4 - length, length);
            Array.Reverse(rb);
            return BitConverter.ToInt32(rb, 0);
        }

        /// <summary>
        /// Turns the seed into the key that SecurityUnlock sends back. It splits the seed by 30844
        /// into a quotient and a remainder, forms 16803 times the remainder minus 2837 times the
        /// quotient, and adds Int32.MaxValue when that result is not positive. It then runs 18
        /// rounds, loop 0 to 17, each shifting the value left by one and XORing it with one of two
        /// constants chosen by the sign before the shift.
        /// </summary>
        internal static int makeVal(int seed)
        {
            byte loop = 0;
            int quotient = seed / 30844;
            int remainder = seed % 30844;
            int calcTest = 16803 * remainder - 2837 * quotient;
            if (calcTest > 0)
                seed = calcTest;
            else
                seed = calcTest + Int32.MaxValue;
            for (loop = 0; loop <= 17; loop++)
            {
                if (seed < 0)
                {
                    seed = seed << 1 ^ 0x7101bd88;
                }
                else
                {
                    seed = seed << 1 ^ unchecked((int)0x9690e8cf);
                }
            }
            return seed;
        }

        #endregion
    } // WeldetorIsoReflash
} // namespace
