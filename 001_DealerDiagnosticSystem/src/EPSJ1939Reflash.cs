/*
 * Writes a two-page hex image, one flash page and one EEPROM page, into an ECU over J1939
 * memory-access messages and reports progress and errors through events. A load method must run
 * first: it builds `hexFile` with both pages and shifts their start addresses into the ECU's
 * address space. `DoFlash` then puts the ECU in mode 0x10, checks its status bits, unlocks
 * security, optionally erases and writes flash, writes EEPROM, and returns the ECU to mode 0x00.
 * Each 128-byte block goes out as a DM14 write request, then DM16 data, each confirmed by a DM15
 * reply; a CRC check of the page follows. The progress fields and `flashStatus` are shared across
 * these steps, and any failure is reported through `Error` rather than thrown out of `DoFlash`.
 */
using System;
using PRIVIVAN.DNL2.Core.Protocols.J1939;
using System.IO;
using System.Threading;


namespace DealerDiagnosticSystem
{
    public sealed class EPSJ1939Reflash : ReflashBase
    {
        /// <summary>
        /// Two-bit J1939 state values; `GetReflashStatus` fills each field of `ReflashStatus` by
        /// masking two bits of the status reply.
        /// </summary>
        public enum J1939Boolean
        {
            NotActive = 0,
            Active = 1,
            Error = 2,
            NotAvailable = 3
        };

        /// <summary>
        /// Decoded status reply. Only `bEnable`, `bBatt`, `bNotRun` and `b10Sec` are read by the
        /// shown code.
        /// </summary>
        struct ReflashStatus
        {
            public J1939Boolean bEnable;
            public J1939Boolean bBatt;
            public J1939Boolean bNotRun;
            public J1939Boolean bOper;
            public J1939Boolean b10Sec;
            public J1939Boolean bManCyc;
            public J1939Boolean bLazyCRC;
        }


        private DealerDiagnosticSystem.Models.ECU.IECU _ecu;
        private bool _disposed;
        private Thread _refThread;
        private HexFile hexFile;
        /// <summary>
        /// Last status read; both `CheckPreconditions` and `SecurityUnlock` overwrite it.
        /// </summary>
        private ReflashStatus flashStatus;
        /// <summary>
        /// Overall percentage at the end of the last finished step; `Program` sets it to its end
        /// value, and `DoFlash` passes it as the EEPROM start.
        /// </summary>
        private int ovrProgress;
        /// <summary>
        /// Bytes of every page to be written in this run, used as the divisor for per-step write
        /// progress.
        /// </summary>
        private int totalBytes;
        /// <summary>
        /// Length of the page last finished by `Program`, added to the block offset when computing
        /// write progress for the next page.
        /// </summary>
        private int bytesWritten;
        private FlashType flashType;
        private bool flashInProgress;


        public override event ProgressHandler Progress;
        public override event ErrorHandler Error;




        public EPSJ1939Reflash(DealerDiagnosticSystem.Models.ECU.IECU theecu)
        {
            // Goes through the overridable `ecu` property, which stores into `_ecu`.
            this.ecu = theecu;
        }

        public EPSJ1939Reflash(DealerDiagnosticSystem.Models.ECU.IECU theecu, string fileName)
            : this(theecu)
        {
            // Loads the image right away, so a bad file makes construction throw.
            LoadImgFile(fileName);
        }

        #region Properties

        public override FlashType Type
        {
            get { return flashType; }
            set
            {
                // Only full and EEPROM-only runs are handled by `DoFlash`; setting `AppOnly`
                // throws and leaves the previous type in place.
                if (value == FlashType.AppOnly)
                    throw new Exception("App Only flashes not supported.");
                flashType = value;
            }
        }

        public override DealerDiagnosticSystem.Models.ECU.IECU ecu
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
                return Unit_Type.Selrozo;
            }
            // Ignores the value, so the type stays fixed.
            set { }
        }

        public override bool FlashInProgress
        {
            get
            {
                return flashInProgress;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// `filetype` is ignored; the page layout is always the same.
        /// </summary>
        public override void LoadImgFile(string fileName, FlashType filetype)
        {
            LoadImgFile(fileName);
        }
        public override void LoadImgFile(string fileName)
        {
            // The pages are added before loading, so `LoadFile` presumably places the file data
            // into these ranges. Bytes the file does not cover keep the 0xFF fill given here.
            hexFile = new HexFile();
            // Flash page: 0x18000 (98304) bytes starting at 0. After the shift below it starts at
            // 0x01000000.
            hexFile.AddPage(new MemoryPage(0x00000000, 0x00018000, 0xFF, MemoryPage.MemoryType.MemFlash));
            // EEPROM page: 0x700 (1792) bytes at 0x00100300. After the shift below it starts at
            // 0x04100300.
            hexFile.AddPage(new MemoryPage(0x00100300, 0x00000700, 0xFF, MemoryPage.MemoryType.MemEEPROM));

            try
            {
                hexFile.LoadFile(fileName);
            }
            catch (Exception ex)
            {
                // The original error is kept as the inner exception; `hexFile` still holds the
                // new, partly filled pages.
                throw new Exception("Could not load HEX file: " + ex.Message, ex);
            }

            // offset page 0 start address (app is sent at 0x01000000 by ECU)
            hexFile.Pages[0].StartAddress += 0x01000000;

            // Offset page 1 (The eeprom base address is 0x04000000)
            hexFile.Pages[1].StartAddress += 0x04000000;
        }
        /// <summary>
        /// Same as the file-name overload, but reads the image from an already open stream.
        /// </summary>
        public void LoadImgFile(Stream stream)
        {
            hexFile = new HexFile();
            hexFile.AddPage(new MemoryPage(0x00000000, 0x00018000, 0xFF, MemoryPage.MemoryType.MemFlash));
            hexFile.AddPage(new MemoryPage(0x00100300, 0x00000700, 0xFF, MemoryPage.MemoryType.MemEEPROM));

            try
            {
                hexFile.LoadFile(stream);
            }
            catch (Exception ex)
            {
                throw new Exception("Could not load HEX file: " + ex.Message, ex);
            }

            // offset page 0 start address (app is sent at 0x01000000 by ECU)
            hexFile.Pages[0].StartAddress += 0x01000000;

            // Offset page 1 (The eeprom base address is 0x04000000)
            hexFile.Pages[1].StartAddress += 0x04000000;
        }

        public override void DoFlash()
        {
            // All counters are reset so a second `DoFlash` on the same object starts its progress
            // from zero.
            ovrProgress = 0;
            totalBytes = 0;
            bytesWritten = 0;
            flashInProgress = true;

            try
            {
                // `ovrProgress` is assigned inside the calls so later steps can start from the
                // last overall value.
                progress(flashState.Preflash, 0, ovrProgress = 0);

                // Enter reflash mode
                ChangeMode(0x10);
                progress(flashState.Preflash, 10, ovrProgress = 5);

                // Determine how many bytes to write
                if (Type == FlashType.FullFlash)
                {
                    foreach (MemoryPage page in hexFile.Pages)
                        totalBytes += (int)page.Length;
                    // Unlock comes before the precondition check. `SecurityUnlock` itself waits
                    // until the enable and 10-second bits read Active.
                    SecurityUnlock();
                    CheckPreconditions();
                    progress(flashState.Preflash, 100, ovrProgress = 10);

                    // Erase and program flash memory
                    Erase();
                    // Security is unlocked again after the erase and again before the EEPROM
                    // write. Each unlock polls status and answers the ECU's DM18 afresh.
                    SecurityUnlock();
                    progress(flashState.Write, 0, 20);
                    Program(hexFile.Pages[0], 20, 85);
                }
                else
                {
                    totalBytes = (int)hexFile.Pages[1].Length;
                    CheckPreconditions();
                    progress(flashState.Preflash, 100, ovrProgress = 20);
                }

                // Program EEPROM
                SecurityUnlock();
                // Starts at the current `ovrProgress`: 85 after a full flash's `Program`, or 20 in
                // an EEPROM-only run.
                Program(hexFile.Pages[1], ovrProgress, 98);

                // Set ECU back into normal operation mode
                ChangeMode(0x00);
                progress(flashState.Done, 100, ovrProgress = 100);
            }
            catch (Exception ex)
            {
                // Any step that throws stops the run. No ChangeMode(0x00) is sent on this path, so
                // the ECU is left in whatever mode it had reached.
                flashInProgress = false;
                Logging.Log.DebugException("Error in DoFlash(). ", ex);
                // A thread abort is only logged, not raised through `Error`. `Error` is checked
                // for null because raising an event with no subscriber throws.
                if (ex.GetType() != typeof(ThreadAbortException))
                {
                    if (Error != null)
                        Error(ex, "");
                }
            }
            flashInProgress = false;
        }
        #endregion

        /// <summary>
        /// Only `NotActive` fails a check. A bit reading `Error` or `NotAvailable` passes.
        /// </summary>
        private void CheckPreconditions()
        {
            flashStatus = GetReflashStatus();

            if (flashStatus.bEnable == J1939Boolean.NotActive)
                throw new Exception("Program Enable not active!");
            if (flashStatus.bBatt == J1939Boolean.NotActive)
                throw new Exception("Battery Voltage is too low!");
            if (flashStatus.bNotRun == J1939Boolean.NotActive)
                throw new Exception("Vehicle is running!");
        }

        private void ChangeMode(byte mode)
        {
            // DM14 boot-load command carrying `mode` as its pointer value: 0x10 enters reflash
            // mode in `DoFlash`, and 0x00 returns to normal.
            J1939Packet sendPkt = J1939Engine.DM14((byte)ecu.SourceAddress, (byte)ecu.DestinationAddress,
                J1939Engine.MemAccessCommand.BootLoad, 1, J1939Engine.MemAccessPtrType.Spatial, mode, 0xFE, 0xFFFF);
            J1939Packet respPkt = null;
            try
            {
                // Send errors are logged and swallowed. Success is judged only by whether a reply
                // packet arrived.
                App.TheTool.SendAndWaitWithRetry(0, delegate()
                {
                    respPkt = ecu.J1939SendAndWait(1000, 0, sendPkt, 0xD8F9);
                    return;
                }
                );
            }
            catch (Exception ex) { Logging.Log.DebugException("Error in ChangeMode(). ", ex); }

            if (respPkt == null)
                throw new Exception("Could not enter mode " + mode.ToString("X2"));
            // Gives the ECU half a second to settle in the new mode before the next request.
            Thread.Sleep(500);
        }

        /// <summary>
        /// Like ChangeMode(0x10), but it retries with a short 50 ms wait until a reply comes or
        /// about 2000 ms have passed, then pauses 2 s.
        /// </summary>
        private void ForceBootEntry()
        {
            J1939Packet respPkt = null;
            J1939Packet sendPkt = J1939Engine.DM14((byte)ecu.SourceAddress, (byte)ecu.DestinationAddress,
                J1939Engine.MemAccessCommand.BootLoad, 1, J1939Engine.MemAccessPtrType.Spatial, 0x10, 0xFE, 0xFFFF);
            int start = Environment.TickCount;

            do
            {
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, delegate()
                    {
                        respPkt = ecu.J1939SendAndWait(50, 0, sendPkt, 0xD8F9);
                        return;
                    }
                    );
                }
                catch (Exception ex) { Logging.Log.DebugException("Error in ChangeMode(). ", ex); }

            } while (respPkt == null && Math.Abs(Environment.TickCount - start) < 2000);
            if (respPkt == null)
                throw new Exception("Could not enter bootloader.");
            Thread.Sleep(2000);
        }

        private void SecurityUnlock()
        {
            int start = Environment.TickCount;
            // Polls status every 500 ms for up to 20 s until both the 10-second bit and the enable
            // bit read Active. The elapsed check after the loop tells a timeout apart from a
            // break.
            do
            {
                flashStatus = GetReflashStatus();
                Thread.Sleep(500);
                if (flashStatus.b10Sec == J1939Boolean.Active && flashStatus.bEnable == J1939Boolean.Active)
                    break;
            } while (Math.Abs(Environment.TickCount - start) < 20000);
            // Here `flashStatus` is whatever the last poll returned.
            if (Math.Abs(Environment.TickCount - start) >= 20000)
                throw new Exception("ECU not ready for unlock.");

            ((J1939Engine)ecu.Protocol).PgnListen((Int32)(0xD400 | (byte)ecu.SourceAddress), val_Handler);

            J1939Packet sendPkt = J1939Engine.DM14((byte)ecu.SourceAddress, (byte)ecu.DestinationAddress,
                J1939Engine.MemAccessCommand.StatusReq, 1, J1939Engine.MemAccessPtrType.Spatial, 0x10, 0xFE, 0);
            J1939Packet respPkt = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, delegate()
                {
                    respPkt = ecu.J1939SendAndWait(1000, 0, sendPkt, 0xD800 | (byte)ecu.SourceAddress);
                    return;
                }
                );
            }
            catch (Exception ex) { Logging.Log.DebugException("Error in SecurityUnlock(). ", ex); }

            ((J1939Engine)ecu.Protocol).PgnUnListen((Int32)(0xD400 | (byte)ecu.SourceAddress), val_Handler);

            J1939Engine.DM15Message dm15;
            dm15 = J1939Engine.DM15(respPkt);
            // Both `OpCompleted` and `Proceed` count as unlocked. Any other status throws with the
            // EDCP field in hex.
            if (dm15.status != J1939Engine.MemAccessResponse.OpCompleted
                && dm15.status != J1939Engine.MemAccessResponse.Proceed)
                throw new Exception("Unlock failed with code " + dm15.EDCP.ToString("X2"));

        }

        /// <summary>
        /// Answers a DM18 from the ECU. The received parameter goes through makeVal and is sent
        /// back as a DM18 with entity LongKey and length 4.
        /// </summary>
        private void val_Handler(J1939Packet pkt)
        {
            J1939Engine.DM18 dm18 = new J1939Engine.DM18(pkt);
            // Keeps the low 32 bits of the parameter. The cast to int makes values above
            // 0x7FFFFFFF negative, which changes the branch `makeVal` takes.
            int i = (int)(dm18.parameter & 0xFFFFFFFF);

            i = makeVal(i);

            // The cast sign-extends a negative result, so its upper 32 bits become all ones.
            dm18 = new J1939Engine.DM18((byte)ecu.SourceAddress, (byte)ecu.DestinationAddress,
                J1939Engine.SecurityEntityType.LongKey, 0x04, (UInt64)i);
            J1939Packet temp = dm18.ToPacket();
            ((J1939Engine)ecu.Protocol).Send(temp);
        }

        private void Erase()
        {
            // Overall progress for the erase phase runs from 10 to 20.
            progress(flashState.Erase, 0, 10);
            //Do erase
            J1939Packet erasePkt = J1939Engine.DM14((byte)ecu.SourceAddress, (byte)ecu.DestinationAddress,
                J1939Engine.MemAccessCommand.Erase, 3, J1939Engine.MemAccessPtrType.Spatial, 0x00, 0x01, 0x0000);
            J1939Packet respPkt = null;
            string msg = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, delegate()
                {
                    respPkt = ecu.J1939SendAndWait(1000, 0, erasePkt, 0xD800 | (byte)ecu.SourceAddress);
                    return;
                }
                );
            }
            catch (Exception ex) { Logging.Log.DebugException("Error in Erase(1). ", ex); msg = ex.Message; }

            // The exception text from the failed send is appended, if there was one.
            if (respPkt == null)
                throw new Exception("No response to Erase command." + msg);

            J1939Engine.DM15Message dm15;
            dm15 = J1939Engine.DM15(respPkt);

            int start = Environment.TickCount;
            bool failure = false;

            // Polls with DM14 status requests every 250 ms while the ECU reports `Busy`, for up to
            // 90 s.
            while (!failure && dm15.status == J1939Engine.MemAccessResponse.Busy && Math.Abs(Environment.TickCount - start) < 90000)
            {
                Thread.Sleep(250);
                erasePkt = J1939Engine.DM14((byte)ecu.SourceAddress, (byte)ecu.DestinationAddress,
                    J1939Engine.MemAccessCommand.StatusReq, 0, J1939Engine.MemAccessPtrType.Memory, 0x00, 0x00, 0x0000);
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, delegate()
                    {
                        respPkt = ecu.J1939SendAndWait(1000, 0, erasePkt, 0xD800 | (byte)ecu.SourceAddress);
                        return;
                    }
                    );
                }
                catch (Exception ex) { Logging.Log.DebugException("Error in Erase(2). ", ex); }

                // A missing reply ends polling at once. The failure check below reports it ahead
                // of the status check.
                if (respPkt == null)
                    failure = true;
                else dm15 = J1939Engine.DM15(respPkt);
                // Percent of the 90 s limit used, mapped into overall 10–20. For example, 45000 ms
                // gives 50 percent and overall 50 / 10 + 10 = 15.
                int percent = (Math.Abs(Environment.TickCount - start) * 100) / 90000;
                progress(flashState.Erase, percent, percent / 10 + 10);
            }
            if (failure)
                throw new Exception("No response to Busy Check during Erase.");
            // If 90 s pass with the ECU still `Busy`, this check throws with status `Busy`.
            if (dm15.status != J1939Engine.MemAccessResponse.OpCompleted)
                throw new Exception("Erase failed (" + dm15.status.ToString() + ") code :" + dm15.EDCP.ToString());

            progress(flashState.Erase, 100, 20);
        }

        private ReflashStatus GetReflashStatus()
        {
            ReflashStatus retVal = new ReflashStatus();
            // Requests PGN 0xFFF1 and waits for that same PGN in reply.
            J1939Packet sendPkt = J1939Engine.RequestPGN((byte)ecu.SourceAddress, (byte)ecu.DestinationAddress, 0xFFF1);
            J1939Packet respPkt = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, delegate()
                {
                    respPkt = ecu.J1939SendAndWait(1000, 0, sendPkt, 0xFFF1);
                    int i = 0;
                    // Up to five more tries with 250 ms pauses, so one pass makes at most six
                    // requests.
                    while (respPkt == null && i++ < 5)
                    {
                        Thread.Sleep(250);
                        respPkt = ecu.J1939SendAndWait(1000, 0, sendPkt, 0xFFF1);
                    }
                    return;
                }
                );
            }
            catch (Exception ex) { Logging.Log.DebugException("Error in GetReflashStatus(). ", ex); }

            if (respPkt == null)
                throw new TimeoutException("Could not get Reflash Status.");

            // Each flag is two bits. For example, Payload[0] = 0x15 (binary 00010101) gives
            // bEnable, bBatt and bNotRun = Active and bOper = NotActive.
            retVal.bEnable = (J1939Boolean)(respPkt.Payload[0] & 0x03);
            retVal.bBatt = (J1939Boolean)((respPkt.Payload[0] & 0x0C) >> 2);
            retVal.bNotRun = (J1939Boolean)((respPkt.Payload[0] & 0x30) >> 4);
            retVal.bOper = (J1939Boolean)((respPkt.Payload[0] & 0xC0) >> 6);
            retVal.b10Sec = (J1939Boolean)(respPkt.Payload[1] & 0x03);
            retVal.bManCyc = (J1939Boolean)((respPkt.Payload[1] & 0x0C) >> 2);
            retVal.bLazyCRC = (J1939Boolean)((respPkt.Payload[1] & 0x30) >> 4);

            return retVal;
        }

        private void Program(MemoryPage page, int startProgress, int endProgress)
        {
            // `crc` covers every block of the page and is the value checked in `verify`. `ackCrc`
            // covers only the blocks actually sent and goes to the ECU in the final DM14.
            uint crc = 0;
            uint ackCrc = 0;
            int len;

            CRC32 crc_check = new CRC32();
            crc_check.Initialize();
            CRC32 ack_crc_check = new CRC32();
            ack_crc_check.Initialize();

            for (int i = 0; i < page.Length;)
            {
                // Write progress across the whole run. For example, at i = 49152 in the flash page
                // with totalBytes 100096: 4915200 / 100096 = 49. Overall is 0.5 × (85 − 20) + 20 =
                // 52.5.
                int curProgress = ((bytesWritten + i) * 100) / totalBytes;
                float pageProgress = ((float)i / (float)page.Length);
                progress(flashState.Write, curProgress, (pageProgress * (endProgress - startProgress)) + startProgress);
                // Blocks are 128 bytes; only the last may be shorter. The 1792-byte EEPROM page is
                // exactly 14 blocks, and the flash page is 768 blocks.
                if (i + 128 > page.Length)
                    len = (int)page.Length - i;
                else
                    len = 128;

                byte[] payload = new byte[len];
                Array.Copy(page.Data, i, payload, 0, len);
                // Added to the page CRC before the skip test, so erased-looking blocks still count
                // toward the value checked in `verify`.
                crc = crc_check.AddCRC(payload);

                // All-0xFF flash blocks are not sent, since they match the fill value. EEPROM
                // blocks are always written.
                if (AllFFs(payload) && page.Type != MemoryPage.MemoryType.MemEEPROM)
                { i += 128; continue; }


                ackCrc = ack_crc_check.AddCRC(payload);

                // Write request for `len` bytes at the block's shifted address. For example, the
                // second EEPROM block goes to 0x04100300 + 128 = 0x04100380.
                J1939Packet writeReq = J1939Engine.DM14((byte)ecu.SourceAddress, (byte)ecu.DestinationAddress,
                    J1939Engine.MemAccessCommand.Write, len, J1939Engine.MemAccessPtrType.Memory,
                    (int)page.StartAddress + i, 0x00, 0x0000);
                J1939Packet resp = null;
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, delegate()
                    {
                        resp = ecu.J1939SendAndWait(2000, 0, writeReq, 0xD800 | (byte)ecu.SourceAddress);
                        return;
                    }
                    );
                }
                catch (Exception ex) { Logging.Log.DebugException("Error in Program(1) writeReq. ", ex); }

                if (resp == null)
                    throw new Exception("Timeout during write! ");
                // The ECU must answer `Proceed` before data is sent. `OpCompleted` must follow the
                // DM16.
                if (J1939Engine.DM15(resp).status != J1939Engine.MemAccessResponse.Proceed)
                    throw new Exception("Didn't get Proceed during write!");

                J1939Packet dataPkt = J1939Engine.DM16((byte)ecu.SourceAddress, (byte)ecu.DestinationAddress, payload);
                resp = null;
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, delegate()
                    {
                        resp = ecu.J1939SendAndWait(3000, 0, dataPkt, 0xD800 | (byte)ecu.SourceAddress);
                        return;
                    }
                    );
                }
                catch (Exception ex) { Logging.Log.DebugException("Error in Program(2) data. ", ex); }

                if (resp == null)
                    throw new Exception("Timeout during data transfer.");
                if (J1939Engine.DM15(resp).status != J1939Engine.MemAccessResponse.OpCompleted)
                    throw new Exception("Didn't get OpComplete after data transfer!");

                // Advances by a full block even after a short last block; that simply ends the
                // loop.
                i += 128;
            }

            // Both CRCs are finished by inverting all bits and keeping the low 24 bits. For
            // example, a running 0x12345678 becomes 0xEDCBA987 and then 0x00CBA987.
            ackCrc = (ackCrc ^ 0xFFFFFFFF) & 0x00FFFFFF;
            crc = (crc ^ 0xFFFFFFFF) & 0x00FFFFFF;
            // The CRC of the sent blocks only goes to the ECU in an OpCompleted DM14. It is sent
            // without waiting for a reply, and the sleep below gives the ECU time to take it.
            J1939Packet ackPkt = J1939Engine.DM14((byte)ecu.SourceAddress, (byte)ecu.DestinationAddress,
                J1939Engine.MemAccessCommand.OpCompleted, 0, J1939Engine.MemAccessPtrType.Memory,
                (Int32)ackCrc, 0x00, 0xFFFF);
            ((J1939Engine)ecu.Protocol).Send(ackPkt);
            Thread.Sleep(250);

            // Set, not added. During a later page, progress counts from this page's length alone.
            bytesWritten = (int)page.Length;
            ovrProgress = endProgress;
            // Verification starts at the page's shifted start address and compares against the CRC
            // of all blocks.
            verify((Int32)page.StartAddress, crc);
        }

        private void verify(Int32 address, uint crc32)
        {
            // Overall stays at the value `Program` just set; only step progress moves from 0 to
            // 100.
            progress(flashState.Verify, 0, ovrProgress);
            //Request check
            J1939Packet crcReq = J1939Engine.DM14((byte)ecu.SourceAddress, (byte)ecu.DestinationAddress,
                J1939Engine.MemAccessCommand.EDCPGen, 1, J1939Engine.MemAccessPtrType.Memory, address,
                0x01, 0xFFFF);
            J1939Packet resp = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, delegate()
                {
                    resp = ecu.J1939SendAndWait(1000, 0, crcReq, 0xD800 | (byte)ecu.SourceAddress);
                    return;
                }
                );
            }
            catch (Exception ex) { Logging.Log.DebugException("Error in verify(1) crcReq. ", ex); }

            if (resp == null)
                throw new Exception("No response to verify request!");

            J1939Engine.DM15Message dm15;
            dm15 = J1939Engine.DM15(resp);

            int start = Environment.TickCount;
            bool failure = false;

            // Polls `Busy` every 250 ms like `Erase`, but gives up after 5 s. A status still
            // `Busy` then fails the check below.
            while (!failure && dm15.status == J1939Engine.MemAccessResponse.Busy && Math.Abs(Environment.TickCount - start) < 5000)
            {
                Thread.Sleep(250);
                crcReq = J1939Engine.DM14((byte)ecu.SourceAddress, (byte)ecu.DestinationAddress,
                    J1939Engine.MemAccessCommand.StatusReq, 0, J1939Engine.MemAccessPtrType.Memory, 0x00, 0x00, 0x0000);
                resp = null;
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, delegate()
                    {
                        resp = ecu.J1939SendAndWait(1000, 0, crcReq, 0xD800 | (byte)ecu.SourceAddress);
                        return;
                    }
                    );
                }
                catch (Exception ex) { Logging.Log.DebugException("Error in verify(2). ", ex); }

                if (resp == null)
                    failure = true;
                else dm15 = J1939Engine.DM15(resp);
            }
            if (failure)
                throw new Exception("No response to Busy Check during Verify.");
            if (dm15.status != J1939Engine.MemAccessResponse.OpCompleted)
                throw new Exception("Verify failed (" + dm15.status.ToString() + ") code :" + dm15.EDCP.ToString());

            //Check that response CRC is same as our local version
            if ((Int32)crc32 != dm15.EDCP)
                throw new Exception("Verify failed. \nFile CRC: " + crc32.ToString("X") + "\nECU CRC: " + dm15.EDCP.ToString("X"));

            progress(flashState.Verify, 100, ovrProgress);
        }

        /// <summary>
        /// Raises `Progress` behind a catch. With no subscriber the invocation throws and is only
        /// logged, so the flash continues either way.
        /// </summary>
        private void progress(flashState state, float cur, float overall)
        {
            try
            {
                Progress(state, cur, overall);
            }
            catch (Exception ex) { Logging.Log.DebugException("Error in Progress().", ex); }
        }

        /// <summary>
        /// Computes the reply value for `val_Handler`: a quotient-and-remainder step, then 18
        /// shift-and-XOR rounds.
        /// </summary>
        private int makeVal(int inVal)
        {
            // C# division truncates toward zero, so a negative input gives a negative remainder.
            int hi = inVal / 0x787C;
            int lo = inVal % 0x787C;

            // For inVal = 1, hi is 0 and lo is 1, so val is 0x41A3 = 16803, which is kept. With lo
            // below 0x787C and hi at most about 69624, both products stay within int range.
            int val = (0x41A3 * lo) - (0x0B15 * hi);
            // A zero or negative result has 0x7FFFFFFF added, which keeps it within int range.
            if (val > 0)
                inVal = val;
            else
                inVal = val + 0x7FFFFFFF;

            // Runs 18 rounds. Each round shifts left by one, discarding the top bit, and XORs with
            // one of two constants chosen by the sign before the shift.
            for (int i = 0; i <= 17; i++)
            {
                if (inVal < 0)
                    inVal = ((inVal << 1) ^ -1239271429);
                else
                    inVal = ((inVal << 1) ^ -1281762221);
            }
            return inVal;
        }
    }
}
