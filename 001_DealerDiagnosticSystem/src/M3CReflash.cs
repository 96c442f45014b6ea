/*
 * Reprograms an ECU over ISO 15765 diagnostic services using hex image files. LoadImgFile fills
 * the application or calibration image, and SetFlashImage builds the image to send, patching the
 * calibration checksum first. DoFlash then runs the stages in order: setup (diagnostic session,
 * engine-hour read, security access, bootloader entry, fingerprint writes), erase, page-by-page
 * download, verification and reset. Every ECU request goes through
 * App.TheTool.SendAndWaitWithRetry in the same way: a negative response becomes an exception
 * carrying the code from payload byte 1, and other failures are logged and end as a null response
 * that is then thrown. Progress and errors leave through events, and ovrProgress accumulates the
 * overall percentage across stages.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols.Iso15765;
using DealerDiagnosticSystem.Models.ECU;

namespace DealerDiagnosticSystem
{
    public sealed class M3CReflash : ReflashBase
    {
        IECU _ecu;
        Thread _refThread;
        /// <summary>
        /// Application image. It is also the backing field of imgFile, so SetFlashImage replaces it
        /// with the image that is actually downloaded.
        /// </summary>
        HexFile motFile = null;
        /// <summary>
        /// Calibration image. Only LoadImgFile with FlashType.CalOnly sets it, and while it is null
        /// SetFlashImage forces Type to AppOnly.
        /// </summary>
        HexFile calFile = null;
        /// <summary>
        /// Calibration name. The CalName setter pads it to 8 characters, and writeFingerPrint sends
        /// it to the ECU as ASCII.
        /// </summary>
        string calName;
        FlashType flash_type;
        bool _disposed = false;
        /// <summary>
        /// Overall percentage for an application flash: setup adds 2+3+5=10, erase 5+5=10, download
        /// up to 70 and verify 5+5=10, for 100 in total. A calibration-only flash skips one erase
        /// step and tops out at 95.
        /// </summary>
        private int ovrProgress = 0;

        // M3CReflash specific
        private bool develMode = false;
        /// <summary>
        /// Set when DoFlash starts and cleared on its normal, error and abort paths. It is read
        /// through FlashInProgress.
        /// </summary>
        private bool flashInProgress = false;
        /// <summary>
        /// Filled by readEngineHour, or zeroed when the ECU rejects the read, and sent back
        /// unchanged in the last fingerprint record.
        /// </summary>
        private byte[] engineHourData = new byte[2];
        /// <summary>
        /// Largest payload per TransferData request. For example, a 600-byte page goes out as 255,
        /// 255 and 90 bytes.
        /// </summary>
        private const int xferSize = 255;

        public override event ProgressHandler Progress;
        public override event ErrorHandler Error;

        /// <summary>
        /// The name starts empty so SetFlashImage can substitute a default. SkipFFs defaults to
        /// true, so downloadCode calls RTrim on each page before sending it.
        /// </summary>
        public M3CReflash(IECU theecu)
        {
            ecu = theecu;
            calName = "";
            SkipFFs = true;
        }

        /// <summary>
        /// The default file type AppAndCal sends the file into motFile, the application image.
        /// </summary>
        public M3CReflash(IECU theecu, string fileName) :
            this(theecu)
        {
            LoadImgFile(fileName);
        }

        /// <summary>
        /// Chooses the image to send from Type. Checksum patching happens before the images are
        /// combined with HexFile's + operator, so the checksum is already in place when the
        /// outgoing image is built.
        /// </summary>
        override public void SetFlashImage(string calName, string outFileName = "")
        {
            HexFile outFile = null;
            // Without a calibration image only the application can be sent. Forcing AppOnly here
            // also changes what writeFingerPrint and programECU do, because both read flash_type.
            if (calFile == null)
            {
                Type = FlashType.AppOnly;
            }

            switch (Type)
            {
                case FlashType.AppAndCal:
                    patch_calibration(calFile);
                    outFile = motFile + calFile;
                    break;

                case FlashType.AppOnly:
                    outFile = motFile;
                    break;

                case FlashType.CalOnly:
                    patch_calibration(calFile);
                    outFile = calFile;
                    break;
                // Any other FlashType value is handled the same way as AppAndCal.
                default:
                    patch_calibration(calFile);
                    outFile = motFile + calFile;
                    break;
            }

            // This happens, for example, with AppOnly when no application image has been loaded.
            if (outFile == null)
            {
                throw new Exception("Nothing to flash");
            }

            // The default empty outFileName means the image is not written to disk.
            if (!outFileName.Equals(""))
            {
                outFile.Save(outFileName, DataWidth.Width32, RecordLength.Length20);
            }

            // The name comes from the calName parameter, which hides the field inside this method.
            // It is cut to 8 characters and then padded by the CalName setter, so "ABC" becomes
            // "ABC" plus five spaces and "CALIBRATION1" becomes "CALIBRAT".
            if (CalName != null)
            {
                CalName = (calName.Length > 8) ? calName.Substring(0, 8) : calName;
                if (CalName.Equals(""))
                {
                    CalName = "default";
                }
            }
            else
            {
                CalName = "default";
            }
            // Because imgFile writes motFile, this is the image that downloadCode walks page by
            // page.
            imgFile = outFile;
        }


        /// <summary>
        /// AppAndCal and AppOnly both load into motFile, CalOnly loads into calFile, and any other
        /// value loads nothing. A load failure is rethrown with the original exception as
        /// InnerException.
        /// </summary>
        override public void LoadImgFile(string fileName, FlashType filetype = FlashType.AppAndCal)
        {
            try
            {
                switch (filetype)
                {
                    case FlashType.AppAndCal:
                        motFile = new HexFile(fileName);
                        break;

                    case FlashType.AppOnly:
                        motFile = new HexFile(fileName);
                        break;

                    case FlashType.CalOnly:
                        calFile = new HexFile(fileName);
                        break;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Could not load file.", e);
            }
        }

        /// <summary>
        /// Waits at most 500 ms for the thread to end. DoFlash catches the ThreadAbortException,
        /// logs it and clears flashInProgress.
        /// </summary>
        override public void AbortFlash()
        {
            if (refThread != null)
            {
                refThread.Abort();
                refThread.Join(500);
            }
        }

        public override FlashType Type
        {
            get { return flash_type; }
            set { flash_type = value; }
        }

        /// <summary>
        /// Alias of motFile, not a separate image.
        /// </summary>
        public HexFile imgFile
        {
            get { return motFile; }
            set { motFile = value; }
        }

        /// <summary>
        /// The setter pads to at least 8 characters and keeps longer strings whole. A null value
        /// throws NullReferenceException from PadRight.
        /// </summary>
        override public string CalName
        {
            get { return calName; }
            set { calName = value.PadRight(8); }
        }

        /// <summary>
        /// Shares flash_type with Type, so setting either one changes both.
        /// </summary>
        public FlashType FlashType
        {
            get { return flash_type; }
            set { flash_type = value; }
        }

        public bool DevelMode
        {
            get { return develMode; }
            set { develMode = value; }
        }

        override public IECU ecu
        {
            get { return _ecu; }
            set { _ecu = value; }
        }

        override public Thread refThread
        {
            get { return _refThread; }
            set { _refThread = value; }
        }

        override public bool Disposed
        {
            get { return _disposed; }
            set { _disposed = value; }
        }

        /// <summary>
        /// Has no unit-type support: reads give the default value and writes are discarded.
        /// </summary>
        public override Unit_Type UnitType
        {
            get { return default(Unit_Type); }
            set { }
        }

        public override bool FlashInProgress
        {
            get { return flashInProgress; }
        }

        public bool SkipFFs
        {
            get;
            set;
        }

        /// <summary>
        /// Reads a big-endian 16-bit value. For example, bytes 0x12, 0x34 at start give 0x1234.
        /// </summary>
        ushort bytes_to_ushort(byte[] b, uint start)
        {
            ushort i = b[start++];
            i <<= 8;
            i += b[start];
            return i;
        }

        /// <summary>
        /// Reads a big-endian 32-bit value from four bytes starting at start. For example, 0x00,
        /// 0x01, 0x80, 0x00 gives 0x00018000.
        /// </summary>
        uint bytes_to_uint(byte[] b, uint start)
        {
            uint i = b[start++];
            i <<= 8;
            i += b[start++];
            i <<= 8;
            i += b[start++];
            i <<= 8;
            i += b[start];
            return i;
        }

        /// <summary>
        /// Uses a header in the first page of the calibration image. The 16-bit value at offsets
        /// 2-3 goes into the first ComputeChecksum call, the range count is at 6-7, and ranges
        /// follow from offset 8 as 8-byte pairs of inclusive start and end addresses. With two
        /// ranges, they sit at bytes 8-15 and 16-23. Each result feeds the next call, and the final
        /// value is stored at offsets 4-5.
        /// </summary>
        void patch_calibration(HexFile calFile)
        {
            ushort checksum, nranges;
            uint start_addr, end_addr;

            Crc16 cksum = new Crc16();

            checksum = bytes_to_ushort(calFile.Pages[0].Data, 2);
            nranges = bytes_to_ushort(calFile.Pages[0].Data, 6);

            for (uint i = 0; i < nranges; i++)
            {
                start_addr = bytes_to_uint(calFile.Pages[0].Data, 8 + 8 * i);
                end_addr   = bytes_to_uint(calFile.Pages[0].Data, 12 + 8 * i);

                // Each range must lie inside the single page that GetPage returns for its start
                // address, because the checksum reads only that page's Data.
                MemoryPage page = calFile.GetPage(start_addr);

                // For example, a page starting at 0x8000 and a range from 0x8010 to 0x801F give
                // offset 0x10 and length 16, because the end address is inclusive.
                checksum = cksum.ComputeChecksum(page.Data, checksum, (int)(start_addr - page.StartAddress), (int)(end_addr - start_addr) + 1);
            }

            // Stored high byte first, matching how bytes_to_ushort reads header values.
            calFile.Pages[0].Data[4] = (byte)(checksum >> 8);
            calFile.Pages[0].Data[5] = (byte)(checksum & 255);
        }

        /// <summary>
        /// Runs setup, programming and verification in order, and resets the ECU and reopens a
        /// session only when verification passes. Other exceptions are caught here and reported
        /// through the Error event rather than thrown to the caller.
        /// </summary>
        override public void DoFlash()
        {
            ovrProgress = 0;
            flashInProgress = true;
            try
            {
                setupFlash();
                programECU();
                if (verifyCode())
                {
                    ecuReset();
                    try
                    {
                        // Waits 500 ms after the reset before addressing the ECU again.
                        Thread.Sleep(500);
                        startDiagnosticSession(129);
                        progress(flashState.Done, 100, 100);
                        flashInProgress = false;
                    }
                    catch (ThreadAbortException)
                    {
                        //This is expected
                    }
                    catch (Exception e)
                    {
                        progress(flashState.Error, 100, 100);
                        flashInProgress = false;
                        // This exception is caught by the outer handler below, so it reaches
                        // callers only through error().
                        throw new Exception("Failed to communicate to the ECU after reflash: " + e.Message);
                    }
                }
                else
                {
                    // A failed verification reports the Error progress state without raising the
                    // Error event.
                    progress(flashState.Error, 100, 100);
                    flashInProgress = false;
                }
            }
            catch (ThreadAbortException)
            {
                Logging.Log.Debug("Reflash thread was aborted.");
                flashInProgress = false;
            }
            catch (Exception e)
            {
                error(e, "");
                flashInProgress = false;
            }
        }

        /// <summary>
        /// The order matters: a session must be open before the engine hours are read and before
        /// security access, and security access comes before bootloader entry and the fingerprint
        /// writes. Overall progress ends at 10.
        /// </summary>
        private void setupFlash()
        {
            progress(flashState.Setup, 0, ovrProgress);

            startDiagnosticSession(0x85);

            readEngineHour();

            progress(flashState.Setup, 20, ovrProgress += 2);

            M3CSecurity m3cSec = new M3CSecurity(ecu, develMode);
            m3cSec.securityAccess();

            progress(flashState.Setup, 50, ovrProgress += 3);

            accessBootloader();
            writeFingerPrint();

            progress(flashState.Setup, 100, ovrProgress += 5);

        }

        /// <summary>
        /// Any exception other than a negative response is only logged here. It surfaces as a null
        /// response, and the saved message is appended to the thrown exception.
        /// </summary>
        private void startDiagnosticSession(byte type)
        {
            Iso15765Packet resp = null;
            string exMsg = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    resp = ecu.Iso15765SendAndWait(1000, 0, Iso15765Service.StartDiagnosticSession, new byte[] { type });
                });
            }
            catch (NackException ne)
            {
                throw new Exception("StartDiagnosticSession was NAKed with code: " + ne.NackPacket.Payload[1].ToString("X2"));
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in startDiagnosticSession(). ", e);
                exMsg = e.Message;
            }

            if (resp == null)
            {
                throw new Exception("StartDiagnosticSession failed. " + exMsg);
            }
        }

        /// <summary>
        /// A negative response is not fatal. The engine hours become zero and the flash continues.
        /// </summary>
        private void readEngineHour()
        {
            Iso15765Packet resp = null;
            string exMsg = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    resp = ecu.Iso15765SendAndWait(1000, 0, Iso15765Service.ReadDataByLocalId, new byte[] { 0x60 });
                });
            }
            catch (NackException)
            {
                //Some ECUs don't report engine hours. It's a NonUsed function.
                engineHourData[0] = engineHourData[1] = 0;
                return;
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in readEngineHour(). ", e);
                exMsg = e.Message;
            }

            if (resp == null)
            {
                throw new Exception("ReadEngineHour failed. " + exMsg);
            }

            // Keeps payload bytes 1 and 2, skipping byte 0.
            Array.Copy(resp.Payload, 1, engineHourData, 0, 2);
        }

        /// <summary>
        /// Uses a 5000 ms timeout.
        /// </summary>
        private void accessBootloader()
        {
            Iso15765Packet resp = null;
            string exMsg = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    resp = ecu.Iso15765SendAndWait(5000, 0, Iso15765Service.StartRoutineByLocalId, new byte[] { 0x01 });
                });
            }
            catch (NackException ne)
            {
                // A negative response with code 0x22 is treated as success. Any other code aborts
                // the flash.
                if (ne.NackPacket.Payload[1] != 0x22) //Ignore edge condition and assume entered bootmode
                {
                    throw new Exception("AccessBootloader was NAKed with code: " + ne.NackPacket.Payload[1].ToString("X2"));
                }
                else
                {
                    return;
                }
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in accessBootloader(). ", e);
                exMsg = e.Message;
            }

            if (resp == null)
            {
                throw new Exception("AccessBootloader failed. " + exMsg);
            }
        }

        /// <summary>
        /// Sends up to four WriteDataByLocalId records: 0xBB (only for AppAndCal or AppOnly), 0xBC,
        /// 0xBD with the calibration name, and 0xBE with the engine hours. The first two carry the
        /// current day, month and two-digit year in BCD, so day 25 goes out as 0x25 and month 12 as
        /// 0x12. A negative response with code 0x40 is accepted. Once ignoreEx is set it stays set
        /// for the later records, so their null responses no longer throw.
        /// </summary>
        private void writeFingerPrint()
        {
            Iso15765Packet resp = null;
            string exMsg = "";
            bool ignoreEx = false;
            if ((flash_type == FlashType.AppAndCal) || (flash_type == FlashType.AppOnly))
            {
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, () =>
                    {
                        resp = ecu.Iso15765SendAndWait(1000, 0, Iso15765Service.WriteDataByLocalId, new byte[] { 0xBB, 0x51, 0x00, 0x00, toBCD(DateTime.Now.Day), toBCD(DateTime.Now.Month), toBCD(DateTime.Now.Year % 100) });
                    });
                }
                catch (NackException ne)
                {
                    if (ne.NackPacket.Payload[1] != 0x40)
                    {
                        throw new Exception("WriteID was NAKed with code: " + ne.NackPacket.Payload[1].ToString("X2"));
                    }
                    else
                    {
                        ignoreEx = true;
                    }
                }
                catch (Exception e)
                {
                    Logging.Log.DebugException("Error in writeFingerPrint(1). ", e);
                    exMsg = e.Message;
                }

                if ((resp == null) && (!ignoreEx))
                {
                    throw new Exception("WriteID failed. " + exMsg);
                }
            }

            resp = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    resp = ecu.Iso15765SendAndWait(1000, 0, Iso15765Service.WriteDataByLocalId, new byte[] { 0xBC, 0x51, 0x00, 0x00, toBCD(DateTime.Now.Day), toBCD(DateTime.Now.Month), toBCD(DateTime.Now.Year % 100) });
                });
            }
            catch (NackException ne)
            {
                if (ne.NackPacket.Payload[1] != 0x40)
                {
                    throw new Exception("WriteID was NAKed with code: " + ne.NackPacket.Payload[1].ToString("X2"));
                }
                else
                {
                    ignoreEx = true;
                }
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in writeFingerPrint(2). ", e);
                exMsg = e.Message;
            }

            if ((resp == null) && (!ignoreEx))
            {
                throw new Exception("WriteID failed. " + exMsg);
            }

            // Record id followed by 8 name bytes. calName must be at most 8 ASCII characters, or
            // CopyTo throws because ba is too small; SetFlashImage keeps it at exactly 8.
            byte[] ba = new byte[9];
            ba[0] = 0xBD;
            System.Text.Encoding encoding = new System.Text.ASCIIEncoding();
            encoding.GetBytes(calName).CopyTo(ba, 1);

            resp = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    resp = ecu.Iso15765SendAndWait(500, 0, Iso15765Service.WriteDataByLocalId, ba);
                });
            }
            catch (NackException ne)
            {
                if (ne.NackPacket.Payload[1] != 0x40)
                {
                    throw new Exception("WriteID was NAKed with code: " + ne.NackPacket.Payload[1].ToString("X2"));
                }
                else
                {
                    ignoreEx = true;
                }
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in writeFingerPrint(3). ", e);
                exMsg = e.Message;
            }

            if ((resp == null) && (!ignoreEx))
            {
                throw new Exception("WriteCalName failed. " + exMsg);
            }

            resp = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    // Two zero bytes followed by the engine-hour bytes captured in readEngineHour.
                    resp = ecu.Iso15765SendAndWait(500, 0, Iso15765Service.WriteDataByLocalId, new byte[] { 0xBE, 0x00, 0x00, engineHourData[0], engineHourData[1] });
                });
            }
            catch (NackException ne)
            {
                if (ne.NackPacket.Payload[1] != 0x40)
                {
                    throw new Exception("WriteID was NAKed with code: " + ne.NackPacket.Payload[1].ToString("X2"));
                }
                else
                {
                    ignoreEx = true;
                }
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in writeFingerPrint(4). ", e);
                exMsg = e.Message;
            }

            if ((resp == null) && (!ignoreEx))
            {
                throw new Exception("WriteEngineHour failed. " + exMsg);
            }
        }

        /// <summary>
        /// The data area is always erased, but the code area only for application flashes. Progress
        /// overall grows by 10, or by 5 for a calibration-only flash.
        /// </summary>
        private void programECU()
        {
            progress(flashState.Erase, 0, ovrProgress);
            eraseData();

            if ((flash_type == FlashType.AppAndCal) || (flash_type == FlashType.AppOnly))
            {
                progress(flashState.Erase, 50, ovrProgress += 5);
                eraseCode();
            }

            progress(flashState.Erase, 100, ovrProgress += 5);
            downloadCode();
        }

        /// <summary>
        /// Sends routine 0x01 with a 4000 ms timeout, the same routine id that accessBootloader
        /// sends.
        /// </summary>
        private void eraseCode()
        {
            Iso15765Packet resp = null;
            string exMsg = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    resp = ecu.Iso15765SendAndWait(4000, 0, Iso15765Service.StartRoutineByLocalId, new byte[] { 0x01 });
                });
            }
            catch (NackException ne)
            {
                throw new Exception("EraseCode was NAKed with code: " + ne.NackPacket.Payload[1].ToString("X2"));
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in eraseCode(). ", e);
                exMsg = e.Message;
            }

            if (resp == null)
            {
                throw new Exception("eraseCode failed. " + exMsg);
            }
        }

        private void eraseData()
        {
            Iso15765Packet resp = null;
            string exMsg = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    resp = ecu.Iso15765SendAndWait(4000, 0, Iso15765Service.StartRoutineByLocalId, new byte[] { 0x02 });
                });
            }
            catch (NackException ne)
            {
                throw new Exception("eraseData was NAKed with code: " + ne.NackPacket.Payload[1].ToString("X2"));
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in eraseData(). ", e);
                exMsg = e.Message;
            }

            if (resp == null)
            {
                throw new Exception("eraseData failed. " + exMsg);
            }
        }

        /// <summary>
        /// For each page of imgFile, sends RequestDownload with a 24-bit start address and length,
        /// then the page data in TransferData chunks, then RequestTransferExit. Any failure throws
        /// and stops the remaining pages.
        /// </summary>
        private void downloadCode()
        {
            byte addrH, addrM, addrL, lenH, lenM, lenL;
            float progressSlice, xferProgresss;
            // The share of the download that each page represents. For example, 4 pages give 0.25
            // each.
            progressSlice = 1.0f / ((float)imgFile.Pages.Count);
            int savedOvrProgress = ovrProgress;
            progress(flashState.Write, 0, ovrProgress);
            for (int p = 0; p < imgFile.Pages.Count; p++)
            {
                MemoryPage page = imgFile.Pages[p];
                if (SkipFFs)
                {
                    // Trimming happens before the length bytes are computed, so the ECU is asked
                    // for exactly the bytes that are sent.
                    page.RTrim();
                }

                // Only the low 24 bits are sent. For example, 0x012345 becomes 0x01, 0x23, 0x45,
                // and higher address bits are dropped.
                addrH = (byte)((page.StartAddress & 0xFF0000) >> 16);
                addrM = (byte)((page.StartAddress & 0xFF00) >> 8);
                addrL = (byte)((page.StartAddress & 0xFF) >> 0);
                lenH = (byte)((page.Length & 0xFF0000) >> 16);
                lenM = (byte)((page.Length & 0xFF00) >> 8);
                lenL = (byte)((page.Length & 0xFF) >> 0);

                Iso15765Packet resp = null;
                string exMsg = "";
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, () =>
                    {
                        resp = ecu.Iso15765SendAndWait(500, 0, Iso15765Service.RequestDownloadService, new byte[] { addrH, addrM, addrL, 0x00, lenH, lenM, lenL });
                    });
                }
                catch (NackException ne)
                {
                    throw new Exception("RequestDownload was NAKed with code: " + ne.NackPacket.Payload[1].ToString("X2"));
                }
                catch (Exception e)
                {
                    Logging.Log.DebugException("Error in downloadCode(1). ", e);
                    exMsg = e.Message;
                }

                if (resp == null)
                {
                    throw new Exception("RequestDownload failed. " + exMsg);
                }

                for (int xferPos = 0; xferPos < page.Length; )
                {
                    int len = xferSize;
                    // Shortens the last chunk. For example, with a 600-byte page and xferPos 510,
                    // 510+255 is at least 600, so len becomes 90.
                    if (xferPos + xferSize >= page.Length)
                    {
                        len = (int)(page.Length - xferPos);
                    }

                    byte[] ba = new byte[len];
                    Array.Copy(page.Data, xferPos, ba, 0, len);

                    resp = null;
                    try
                    {
                        App.TheTool.SendAndWaitWithRetry(0, () =>
                        {
                            resp = ecu.Iso15765SendAndWait(5000, 0, Iso15765Service.TransferDataRequest, ba);
                        });
                    }
                    catch (NackException ne)
                    {
                        throw new Exception("TransferData was NAKed with code: " + ne.NackPacket.Payload[1].ToString("X2"));
                    }
                    catch (Exception e)
                    {
                        Logging.Log.DebugException("Error in downloadCode(2). ", e);
                        exMsg = e.Message;
                    }

                    if (resp == null)
                    {
                        throw new Exception("TransferData failed. " + exMsg);
                    }

                    xferPos += len;
                    // Example: with 4 pages, p=1 and 300 of 600 bytes sent, this gives 0.25 +
                    // 0.5×0.25 = 0.375. Multiplied by 70 that is 26.25, so 26 is added to
                    // savedOvrProgress.
                    xferProgresss = ((float)p / (float)imgFile.Pages.Count) + ((float)xferPos / (float)page.Length * progressSlice);
                    // Computed from the saved starting value, so repeated updates do not
                    // accumulate and the download adds at most 70.
                    ovrProgress = savedOvrProgress + (int)(xferProgresss * 70.0f);
                    progress(flashState.Write, xferProgresss * 100.0f, ovrProgress);
                }

                resp = null;
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, () =>
                    {
                        resp = ecu.Iso15765SendAndWait(2000, 0, Iso15765Service.RequestTransferExit, new byte[0]);
                    });
                }
                catch (NackException ne)
                {
                    throw new Exception("TransferExit was NAKed with code: " + ne.NackPacket.Payload[1].ToString("X2"));
                }
                catch (Exception e)
                {
                    Logging.Log.DebugException("Error in downloadCode(3). ", e);
                    exMsg = e.Message;
                }

                if (resp == null)
                {
                    throw new Exception("TransferExit failed. " + exMsg);
                }
            }
        }

        /// <summary>
        /// Runs routine 0x04 and then routine 0x05, which has a 200 ms timeout. It returns true
        /// only when bytes 1-4 of the second response match one of the two accepted patterns. The
        /// response payload must hold at least 5 bytes, or the index checks throw.
        /// </summary>
        private bool verifyCode()
        {
            progress(flashState.Verify, 0, ovrProgress);

            Iso15765Packet resp = null;
            string exMsg = "";
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    resp = ecu.Iso15765SendAndWait(3000, 0, Iso15765Service.StartRoutineByLocalId, new byte[] { 0x04 });
                });
            }
            catch (NackException ne)
            {
                throw new Exception("CheckReprogDependencies was NAKed with code: " + ne.NackPacket.Payload[1].ToString("X2"));
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in verifyCode(1). ", e);
                exMsg = e.Message;
            }

            if (resp == null)
            {
                throw new Exception("CheckReprogrammingDependencies failed. " + exMsg);
            }

            progress(flashState.Verify, 50, ovrProgress += 5);

            resp = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    resp = ecu.Iso15765SendAndWait(200, 0, Iso15765Service.StartRoutineByLocalId, new byte[] { 0x05 });
                });
            }
            catch (NackException ne)
            {
                throw new Exception("GetReprogStatus was NAKed with code: " + ne.NackPacket.Payload[1].ToString("X2"));
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in verifyCode(2). ", e);
                exMsg = e.Message;
            }

            if (resp == null)
            {
                throw new Exception("ReportReprogStatus failed. " + exMsg);
            }

            progress(flashState.Verify, 100, ovrProgress += 5);

            if ((resp.Payload[1] == 0xB9) && (resp.Payload[2] == 0x80) && (resp.Payload[3] == 0xBB) && (resp.Payload[4] == 0xA0))
            {
                return true;
            }

            if ((resp.Payload[1] == 0x08) && (resp.Payload[2] == 0x00) && (resp.Payload[3] == 0x0B) && (resp.Payload[4] == 0x20))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Every failure, including a negative response, is only logged, so the reset never stops
        /// DoFlash.
        /// </summary>
        private void ecuReset()
        {
            Iso15765Packet resp = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    resp = ecu.Iso15765SendAndWait(500, 0, Iso15765Service.ECUReset, new byte[] { 0x01 });
                });
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in ecuReset(). ", e);
                //This is ignored.
            }
        }

        /// <summary>
        /// Raises Error. With no subscriber, invoking the null delegate throws, and that is caught
        /// and the original exception logged.
        /// </summary>
        private void error(Exception ex, string addMessage)
        {
            try
            {
                Error(ex, addMessage);
            }
            catch (Exception)
            {
                Logging.Log.DebugException("Error in error().", ex); //Cannot throw an exception, log instead
            }
        }

        /// <summary>
        /// Raises Progress and logs anything thrown, including the exception from invoking a null
        /// delegate when nobody subscribes, so a failing handler cannot end the flash.
        /// </summary>
        private void progress(flashState state, float cur, float overall)
        {
            try
            {
                Progress(state, cur, overall);
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in Progress().", e); //Cannot throw an exception, log instead
            }
        }

        /// <summary>
        /// Packs two decimal digits into one byte. For example, 59 becomes 0x59. Values over 99
        /// throw.
        /// </summary>
        private byte toBCD(int value)
        {
            if (value > 99)
            {
                throw new Exception("Value is too large.");
            }
            return (byte)(((value / 10) << 4) + (value % 10));
        }
    }
}
