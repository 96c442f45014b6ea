/*
 * Drives ECU and gauge reprogramming through ISO 15765 request and response services. M3DReflash
 * loads an application file and, in a separate call, a calibration file. SetFlashImage can patch
 * the calibration's CRC and join the two into one image. DoFlash then runs setup, erase,
 * page-by-page download, verification and reset, and raises Progress with a running overall
 * percentage and Error when a step fails. Each M3D step sends one request through
 * App.TheTool.SendAndWaitWithRetry and turns a NAK, a missing reply or an exception into a thrown
 * exception that DoFlash catches. PixelGaugeIsoReflash loads a file into a fixed seven-page memory
 * map and programs it through its base class's mode, unlock, erase and program calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DealerDiagnosticSystem.Models.ECU;
using PRIVIVAN.DNL2.Core.Protocols.Iso15765;
using static DealerDiagnosticSystem.Logging;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// The <c>M3DReflash</c> class provides functions to reflash the M3D ECU.
    /// </summary>
    /// <remarks>
    /// The <c>LoadImgFile</c> function loads the application or calibration file.
    /// The <c>SetFlashImage</c> function combines the application file and the calibration file
    /// into a single image to be used in the reflashing process if the Type is set to AppAndCal.
    /// </remarks>
    public class M3DReflash : ReflashBase
    {
        /// <summary>
        /// Raised only through progress(), which catches and logs any exception from the invoke,
        /// including the NullReferenceException thrown when nothing is subscribed.
        /// </summary>
        public override event ProgressHandler Progress;
        /// <summary>
        /// Raised only through error(); with no subscriber the failed invoke is caught there and
        /// the original exception is logged instead.
        /// </summary>
        public override event ErrorHandler Error;

        /// <summary>
        /// Largest payload of one TransferData request in downloadCode; the last chunk of a page
        /// takes the remainder, so a 600-byte page goes out as 254, 254 and 92 bytes.
        /// </summary>
        const int xferSize = 254;
        /// <summary>
        /// Filled by readEngineHour from reply payload bytes 1 and 2, or zeros when that read is
        /// NAKed, and written back unchanged by writeFingerPrint, so the read must come first.
        /// </summary>
        byte[] engineHourData = new byte[2];
        IECU _ecu = null;
        Thread _refThread = null;
        /// <summary>
        /// Holds the loaded application image; imgFile reads and writes this same field, so after
        /// SetFlashImage it holds whatever image is to be downloaded, combined or not.
        /// </summary>
        HexFile motFile = null;
        /// <summary>
        /// Set only by LoadImgFile with FlashType.CalOnly; while it is null, SetFlashImage forces
        /// an application-only flash.
        /// </summary>
        HexFile calFile = null;
        /// <summary>
        /// Sent as the 8 ASCII bytes of the 0xBD fingerprint write; the CalName setter pads it to 8
        /// characters, but the constructor stores an empty string directly.
        /// </summary>
        String calName;
        FlashType flash_type;

        private bool _disposed = false;
        /// <summary>
        /// Overall percentage carried across DoFlash's steps; each step adds its share, so the full
        /// application sequence ends at 100 (see DoFlash).
        /// </summary>
        private int ovrProgress;
        /// <summary>
        /// Only passed to M3DSecurity when unlocking; nothing else in this class reads it.
        /// </summary>
        private bool develMode = false;
        /// <summary>
        /// True while DoFlash runs; every exit path of DoFlash clears it, and FlashInProgress
        /// exposes it read-only.
        /// </summary>
        private bool flashInProgress = false;
        /// <summary>
        /// When true, downloadCode calls RTrim on each page before taking its length, so the
        /// trimmed length is what RequestDownload announces and TransferData sends; the constructor
        /// turns it on.
        /// </summary>
        public bool SkipFFs { get; set; }

        public M3DReflash(IECU theecu)
        {
            ecu = theecu;
            calName = "";
            SkipFFs = true;
        }
        public M3DReflash(IECU theecu, string fileName)
            : this(theecu)
        {
            // Uses the default FlashType.AppAndCal, so the file goes to motFile; a load failure
            // leaves the constructor as the wrapped "Could not load file." exception.
            LoadImgFile(fileName);
        }


        #region [ Private Helper Functions ]

        /// <summary>
        /// Reads two bytes big-endian with b[start] as the high byte, so {0x12, 0x34} at start 0
        /// gives 0x1234; the increment changes only the local copy of start.
        /// </summary>
        private ushort bytes_to_ushort(byte[] b, uint start)
        {
            return (ushort)((b[start++] << 8) | b[start]);
        }

        /// <summary>
        /// Reads four bytes big-endian, first byte highest: 0x00, 0x02, 0x10, 0x00 gives
        /// 0x00021000. Shifting a byte with its top bit set gives a negative int, but the cast to
        /// uint keeps the same bits.
        /// </summary>
        private uint bytes_to_uint(byte[] b, uint start)
        {
            return (uint)((b[start++] << 24) | (b[start++] << 16)) |
                   (uint)((b[start++] << 8)) | b[start];
        }

        /// <summary>
        /// Rewrites calibration page 0 in place. It moves the page to address 0x020000, computes a
        /// CRC32 seeded from the word at 0x300 over a table of ranges, and stores the result at
        /// 0x304.
        /// </summary>
        private void patch_calibration(HexFile calFile)
        {
            Crc16 code_section_crc = new Crc16();
            calFile.Pages[0].StartAddress = 0x020000;
            /* Compute the CRC over the file ranges */
            UInt32 verify = bytes_to_uint(calFile.Pages[0].Data, 0x300);
            // Number of entries in the range table; each entry is 8 bytes, a start word then an
            // end word, beginning at 0x30C.
            UInt32 max = bytes_to_uint(calFile.Pages[0].Data, 0x308);
            for (UInt32 i = 0; i < max; i++)
            {
                // Entry i sits at 0x30C + 8i, so entry 1 reads its start at 0x314 and its end at
                // 0x318; both are masked to the low 16 bits, so the ranges index only the first 64
                // KiB of page data.
                UInt32 vstart = bytes_to_uint(calFile.Pages[0].Data, 0x30C + (8 * (i))) & 0xFFFF;
                UInt32 vend = bytes_to_uint(calFile.Pages[0].Data, 0x310 + (8 * (i))) & 0xFFFF;
                // Each call continues from the previous result, so the final value covers every
                // range in table order.
                verify = CRC32IEEE.GetCRC(verify, (int)vstart, (int)vend, calFile.Pages[0].Data);
            }
            // Stored high byte first, the same order bytes_to_uint reads: 0xA1B2C3D4 becomes A1,
            // B2, C3, D4 at 0x304 to 0x307.
            calFile.Pages[0].Data[0x304] = (byte)((verify & 0xFF000000) >> 24);
            calFile.Pages[0].Data[0x305] = (byte)((verify & 0x00FF0000) >> 16);
            calFile.Pages[0].Data[0x306] = (byte)((verify & 0x0000FF00) >> 8);
            calFile.Pages[0].Data[0x307] = (byte)((verify & 0x000000FF));
        }

        #endregion

        #region [ Public Functions ]

        /// <summary>
        /// The calName parameter hides the field, so the trimmed name is stored through the CalName
        /// property.
        /// </summary>
        public override void SetFlashImage(string calName, string outFileName="")
        {
            HexFile imgFile = null;
            
            // Without a calibration any requested type falls back to AppOnly, so patch_calibration
            // is never reached with a null calFile. Type stays AppOnly afterwards, which also
            // shapes programECU and writeFingerPrint.
            if (calFile == null)
            {
                Type = FlashType.AppOnly;
            }

            //Build the file from the right parts
            switch (Type)
            {
                // Patches before joining so the combined image carries the recomputed CRC.
                case FlashType.AppAndCal:
                    patch_calibration(calFile);
                    imgFile = motFile + calFile;
                    break;
                case FlashType.AppOnly:
                    imgFile = motFile;
                    break;
                case FlashType.CalOnly:
                    patch_calibration(calFile);
                    imgFile = calFile;
                    break;
                // Any other FlashType value is handled like AppAndCal.
                default:
                    patch_calibration(calFile);
                    imgFile = motFile + calFile;
                    break;
            }
            // Reached at least when AppOnly is chosen with no application loaded, since imgFile is
            // then the null motFile.
            if (imgFile == null)
            {
                throw new Exception("Nothing to flash");
            }
            //If we need to, save the file
            if (!outFileName.Equals(""))
            {
                // Saves the chosen image only when an output name is given; outFileName must not
                // be null, because Equals is called on it.
                imgFile.Save(outFileName, 4, 20);
            }
            //trim the cal name
            if (calName != null )
            {
                // Keeps at most 8 characters, and the setter pads to 8 with spaces: "CALIBRATION1"
                // becomes "CALIBRAT", and "ABC" becomes "ABC" followed by five spaces.
                CalName = (calName.Length > 8) ? calName.Substring(0, 8) : calName;
                if (CalName.Equals(""))
                {
                    CalName = "default";
                }
            }
            else
            {
                // A null name becomes "default" plus one space of padding, 8 characters in all.
                CalName = "default";
            }

            // Writes through the imgFile property into motFile, replacing the loaded application
            // with the chosen image; downloadCode later reads it from there.
            this.imgFile = imgFile;
        }

        /// <summary>
        /// The <c>LoadImgFile</c> function loads the ".hex" file for later reflashing.
        /// </summary>
        /// <param name="fileName">Full path and name of the file we will use to reflash</param>
        /// <param name="filetype">The kind of image contained in the file</param>
        public override void LoadImgFile(string fileName, FlashType filetype = FlashType.AppAndCal)
        {
            // Type is set before loading and keeps the last call's filetype. Loading an
            // application and then a calibration with CalOnly leaves Type as CalOnly, so a caller
            // wanting both parts joined must set Type afterwards.
            Type = filetype;
            try
            {
                switch (filetype)
                {
                    // AppAndCal and AppOnly both load into motFile, and the calibration always
                    // comes from a separate CalOnly load; any other filetype loads nothing.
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
                // Any load failure is rethrown with the original exception kept as InnerException.
                throw new Exception("Could not load file.", e);
            }
        }

        public override void AbortFlash()
        {
            // Abort raises ThreadAbortException in the thread held by refThread, which DoFlash
            // catches; Join then waits at most 500 ms, so the thread may still be running when
            // this returns.
            if (refThread != null)
            {
                refThread.Abort();
                refThread.Join(500);
            }
        }

        #endregion

        #region [ Properties ]
        /// <summary>
        /// Type and FlashType share flash_type, so setting either one changes both.
        /// </summary>
        public override FlashType Type { get {return flash_type;} set { flash_type = value; } }

        /// <summary>
        /// Alias of motFile, not a separate image.
        /// </summary>
        public HexFile imgFile { get { return motFile; } set { motFile = value; } }
        /// <summary>
        /// A null value throws on PadRight; names longer than 8 are kept whole, because only
        /// SetFlashImage truncates.
        /// </summary>
        public override string CalName{ get { return calName; } set { calName = value.PadRight(8); } }
        public FlashType FlashType { get { return flash_type; } set { flash_type = value; } }
        public bool DevelMode { get { return develMode; } set { develMode = value; } }
        public override IECU ecu { get { return _ecu; } set { _ecu = value; } }
        public override Thread refThread { get { return _refThread; } set { _refThread = value; } }
        public override bool Disposed { get { return _disposed; } set { _disposed = value; } }
        /// <summary>
        /// Always reports Unknown; assignments are ignored.
        /// </summary>
        public override Unit_Type UnitType { get { return Unit_Type.Unknown; } set { } }
        public override bool FlashInProgress { get { return flashInProgress; } }
        #endregion

        #region [ Thread Functions ]
        /// <summary>
        /// Overall progress on the full path: setup reaches 10, erase reaches 20 (15 for CalOnly,
        /// which skips the code erase), download adds up to 70 for 90, and the two verify steps
        /// reach 100. A failed step throws to the outer catch, which reports it through Error,
        /// while a verification mismatch only reports flashState.Error through Progress.
        /// </summary>
        public override void DoFlash()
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
                        // Waits 500 ms after the reset before the session request that checks the
                        // ECU still answers.
                        Thread.Sleep(500);
                        startDiagnosticSession(0x81);
                        progress(flashState.Done, 100, 100);
                        flashInProgress = false;
                    }
                    catch (ThreadAbortException)
                    {
                        
                    }
                    catch (Exception e)
                    {
                        progress(flashState.Error, 100, 100);
                        flashInProgress = false;
                        // This throw is inside the outer try, so the outer Exception catch reports
                        // it through Error after progress has already shown Error.
                        throw new Exception("Failed to communicate to the ECU after reflash: " + e.Message);

                    }
                }
                else
                {
                    // Verification got a reply that did not match, so no exception is raised and
                    // Error is not invoked.
                    progress(flashState.Error, 100, 100);
                    flashInProgress = false;
                }
            }
            catch (ThreadAbortException)
            {
                // Also reached when the abort lands in the post-reset block, because the runtime
                // re-raises ThreadAbortException at the end of that inner catch.
                Log.Debug("Reflash thread was aborted.");
                flashInProgress = false;
            }
            catch (Exception e)
            {
                // error() swallows its own failures, so a failed step ends here instead of
                // propagating to the caller.
                error(e, "");
                flashInProgress = false;
            }
        }

        #endregion

        #region [ Helper Methods ]

        /// <summary>
        /// Each step throws on failure, so later steps run only after earlier ones succeed. The
        /// engine hour is read here, before writeFingerPrint writes it back, and progress rises 0,
        /// 2, 5, 10.
        /// </summary>
        private void setupFlash()
        {
            progress(flashState.Setup, 0, ovrProgress);
            startDiagnosticSession(0x85);
            readEngineHour();
            progress(flashState.Setup, 20, ovrProgress += 2);
            securityAccess();
            progress(flashState.Setup, 50, ovrProgress += 3);
            accessBootloader();

            writeFingerPrint();
            progress(flashState.Setup, 100, ovrProgress += 5);
        }

        /// <summary>
        /// Unlocks the ECU for reprogramming; a variant with another key function overrides it.
        /// </summary>
        protected virtual void securityAccess()
        {
            // The unlock is delegated to M3DSecurity with develMode; a subclass can override this
            // step alone.
            M3DSecurity security = new M3DSecurity(ecu, develMode);
            security.securityAccess();
        }

        /// <summary>
        /// Pattern shared by the request helpers below. The lambda stores the reply in response, a
        /// NAK is rethrown with its code from payload byte 1 in hex, any other exception is logged
        /// and its message kept, and a still-null response throws with that message. DoFlash sends
        /// 0x85 here before flashing and 0x81 after the reset.
        /// </summary>
        private void startDiagnosticSession(byte type)
        {
            Iso15765Packet response = null;
            string errorMessage = "";
            
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    response = ecu.Iso15765SendAndWait(1000, 0,
                        Iso15765Service.StartDiagnosticSession, new byte[] { type });
                });
            }
            catch (NackException e)
            {
                throw new Exception("StartDiagnosticSession was NAKed with code: " + e.NackPacket.Payload[1].ToString("X2"));
            }
            catch (Exception e)
            {
                Log.DebugException("Error in startDiagnosticSession(). ", e);
                errorMessage = e.Message;
            }
            if (response == null)
            {
                throw new Exception("StartDiagnosticSession failed. " + errorMessage);
            }
        }

        /// <summary>
        /// Unlike the other helpers, a NAK here is tolerated: both engine hour bytes become 0 and
        /// setup continues.
        /// </summary>
        private void readEngineHour()
        {
            Iso15765Packet response = null;
            string errorMessage = "";

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    response = ecu.Iso15765SendAndWait(1000, 0,
                        Iso15765Service.ReadDataByLocalId, new byte[] { 0x56 });
                });
            }
            catch (NackException)
            {
                engineHourData[0] = 0;
                engineHourData[1] = 0;
                return;
            }
            catch (Exception e)
            {
                Log.DebugException("Error in readEngineHour(). ", e);
                errorMessage = e.Message;
            }
            if (response == null)
            {
                throw new Exception("ReadEngineHour failed. " + errorMessage);
            }
            // Copies reply payload bytes 1 and 2 into engineHourData; a payload shorter than 3
            // bytes makes Array.Copy throw.
            Array.Copy(response.Payload, 1, engineHourData, 0, 2);
        }

        private void accessBootloader()
        {
            Iso15765Packet response = null;
            string errorMessage = "";

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    response = ecu.Iso15765SendAndWait(5000, 0,
                        Iso15765Service.StartRoutineByLocalId, new byte[] { 0x01 });
                });
            }
            catch (NackException e)
            {
                // A NAK with code 0x22 returns as success; any other code throws.
                if (e.NackPacket.Payload[1] != 0x22)
                {
                    throw new Exception("AccessBootloader was NAKed with code: " + e.NackPacket.Payload[1].ToString("X2"));
                }
                return;
            }
            catch (Exception e)
            {
                Log.DebugException("Error in accessBootloader(). ", e);
                errorMessage = e.Message;
            }
            if (response == null)
            {
                throw new Exception("AccessBootloader failed. " + errorMessage);
            }
        }

        /// <summary>
        /// Sends up to four identifier writes: 0xBB with the date only for application flashes,
        /// then 0xBC with the date, 0xBD with the calibration name and 0xBE with the engine hour
        /// for every flash. A NAK with code 0x40 sets nacked and the step continues; any other code
        /// throws.
        /// </summary>
        private void writeFingerPrint()
        {
            Iso15765Packet response = null;
            string errorMessage = "";
            bool nacked = false;
            // A CalOnly flash skips the 0xBB write.
            if (Type == FlashType.AppAndCal || Type == FlashType.AppOnly)
            {
                /* Date */
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, () =>
                    {
                        // Day, month and year modulo 100 each go through toBCD, so a day of 31 is
                        // sent as 0x31.
                        response = ecu.Iso15765SendAndWait(1000, 0, Iso15765Service.WriteDataByLocalId, new byte[] { 0xBB, 0x51, 0, 0, toBCD(DateTime.Now.Day), toBCD(DateTime.Now.Month), toBCD(DateTime.Now.Year % 100) });
                    });
                }
                catch (NackException e)
                {
                    if (e.NackPacket.Payload[1] != 0x40)
                    {
                        throw new Exception("WriteID was NAKed with code: " + e.NackPacket.Payload[1].ToString("X2"));
                    }
                    else
                    {
                        nacked = true;
                    }
                    //else reject. Do nothing, continue on
                }
                catch (Exception e)
                {
                    Log.DebugException("Error in writeFingerPrint(1). ", e);
                    errorMessage = e.Message;
                }
                if (response == null && !nacked)
                {
                    throw new Exception("WriteID failed. " + errorMessage);
                }
            }

            try
            {
                // Reset so that the reply to the previous write cannot count as this write's
                // reply.
                response = null;
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    response = ecu.Iso15765SendAndWait(1000, 0, Iso15765Service.WriteDataByLocalId, new byte[] { 0xBC, 0x51, 0, 0, toBCD(DateTime.Now.Day), toBCD(DateTime.Now.Month), toBCD(DateTime.Now.Year % 100) });
                });
            }
            catch (NackException e)
            {
                if (e.NackPacket.Payload[1] != 0x40)
                {
                    throw new Exception("WriteID was NAKed with code: " + e.NackPacket.Payload[1].ToString("X2"));
                }
                else
                {
                    nacked = true;
                }
                //else reject. Do nothing, continue on
            }
            catch (Exception e)
            {
                Log.DebugException("Error in writeFingerPrint(2). ", e);
                errorMessage = e.Message;
            }
            if (response == null && !nacked)
            {
                throw new Exception("WriteID failed. " + errorMessage);
            }

            /* Cal Name */
            byte[] d = new byte[9];
            d[0] = 0xBD;
            // Byte 0 is the identifier and bytes 1 to 8 hold the name. A shorter name leaves zero
            // bytes, and a name longer than 8 ASCII bytes makes CopyTo throw outside the try.
            new ASCIIEncoding().GetBytes(calName).CopyTo(d, 1);
            try
            {
                response = null;
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    response = ecu.Iso15765SendAndWait(500, 0,
                        Iso15765Service.WriteDataByLocalId, d);
                });
            }
            catch (NackException e)
            {
                if (e.NackPacket.Payload[1] != 0x40)
                {
                    throw new Exception("WriteID was NAKed with code: " + e.NackPacket.Payload[1].ToString("X2"));
                }
                else
                {
                    nacked = true;
                }
                //else reject. Do nothing, continue on
            }
            catch (Exception e)
            {
                Log.DebugException("Error in writeFingerPrint(3). ", e);
                errorMessage = e.Message;
            }
            if (response == null && !nacked)
            {
                throw new Exception("WriteCalName failed. " + errorMessage);
            }

            /* Engine Time*/
            response = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    // Sends 0xBE and two zero bytes, followed by the two bytes read by
                    // readEngineHour, or by two more zeros when that read was NAKed.
                    response = ecu.Iso15765SendAndWait(500, 0,
                        Iso15765Service.WriteDataByLocalId, new byte[] { 0xBE, 0x00, 0x00, engineHourData[0], engineHourData[1] });
                });
            }
            catch (NackException e)
            {
                if (e.NackPacket.Payload[1] != 0x40)
                {
                    throw new Exception("WriteID was NAKed with code: " + e.NackPacket.Payload[1].ToString("X2"));
                }
                else
                {
                    nacked = true;
                }
                //else reject. Do nothing, continue on
            }
            catch (Exception e)
            {
                Log.DebugException("Error in writeFingerPrint(4). ", e);
                errorMessage = e.Message;
            }
            if (response == null && !nacked)
            {
                throw new Exception("WriteEngineHour failed. " + errorMessage);
            }
        }

        /// <summary>
        /// The data erase always runs and the code erase only for AppAndCal and AppOnly, so a
        /// calibration flash adds 5 instead of 10 to overall progress before the download.
        /// </summary>
        private void programECU()
        {
            progress(flashState.Erase, 0, ovrProgress);
            eraseData();
            if (Type == FlashType.AppAndCal || Type == FlashType.AppOnly)
            {
                progress(flashState.Erase, 50, ovrProgress += 5);
                eraseCode();
            }
            progress(flashState.Erase, 100, ovrProgress += 5);
            downloadCode();
        }

        private void eraseCode()
        {
            Iso15765Packet response = null;
            string errorMesage = "";

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    response = ecu.Iso15765SendAndWait(4000, 0,
                        Iso15765Service.StartRoutineByLocalId, new byte[] { 0x01 });
                });
            }
            catch (NackException e)
            {
                throw new Exception("EraseCode was NAKed with code: " + e.NackPacket.Payload[1].ToString("X2"));
            }
            catch (Exception e)
            {
                Log.DebugException("Error in eraseCode(). ", e);
                errorMesage = e.Message;
            }
            if (response == null)
            {
                throw new Exception("eraseCode failed. " + errorMesage);
            }
        }

        /// <summary>
        /// Sends routine 0x02 and treats any NAK as fatal, unlike accessBootloader, which tolerates
        /// one code.
        /// </summary>
        private void eraseData()
        {
            Iso15765Packet response = null;
            string errorMesage = "";
            
            try
            {

                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    response = ecu.Iso15765SendAndWait(4000, 0,
                        Iso15765Service.StartRoutineByLocalId, new byte[] { 0x02 });
                });
            }
            catch (NackException e)
            {
                throw new Exception("eraseData was NAKed with code: " + e.NackPacket.Payload[1].ToString("X2"));
            }
            catch (Exception e)
            {
                Log.DebugException("Error in eraseData(). ", e);
                errorMesage = e.Message;
            }
            if (response == null)
            {
                throw new Exception("eraseData failed. " + errorMesage);
            }
        }

        /// <summary>
        /// Sends each page in order as RequestDownload, then TransferData chunks, then
        /// TransferExit; any failed request throws and leaves the remaining pages unsent.
        /// </summary>
        private void downloadCode()
        {
            byte addrH, addrM, addrL, lenH, lenM, lenL;

            // Each page gets an equal share of the 70 download points, whatever its size.
            float pPart = 1.0f / imgFile.Pages.Count;
            int step = ovrProgress;
            progress(flashState.Write, 0, ovrProgress);

            for (int i = 0; i < imgFile.Pages.Count; i++)
            {
                MemoryPage p = imgFile.Pages[i];

                if (SkipFFs)
                {
                    // Trims before the length bytes are taken, so the announced length and the
                    // bytes sent both use the trimmed page.
                    p.RTrim();
                }

                // Address and length are sent as 24-bit big-endian values, and bits above 0xFFFFFF
                // are dropped. A start of 0x020000 with length 0x1234 sends 02 00 00, then 00,
                // then 00 12 34.
                addrH = (byte)((p.StartAddress & 0xFF0000) >> 16);
                addrM = (byte)((p.StartAddress & 0x00FF00) >> 8);
                addrL = (byte)((p.StartAddress & 0x0000FF));
                lenH = (byte)((p.Length & 0xFF0000) >> 16);
                lenM = (byte)((p.Length & 0x00FF00) >> 8);
                lenL = (byte)((p.Length & 0x0000FF));

                Iso15765Packet response = null;
                String errorMessage = "";
                /* Request */
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, () =>
                    {
                        response = ecu.Iso15765SendAndWait(500, 0, Iso15765Service.RequestDownloadService,
                            new byte[] { addrH, addrM, addrL, 0x00, lenH, lenM, lenL });
                    });

                }
                catch (NackException e)
                {
                    throw new Exception("RequestDownload was NAKed with code: " + e.NackPacket.Payload[1].ToString("X2"));
                }
                catch (Exception e)
                {
                    Log.DebugException("Error in downloadCode(1). ", e);
                    errorMessage = e.Message;
                }
                if (response == null)
                {
                    throw new Exception("RequestDownload failed. " + errorMessage);
                }

                /* Transfer */
                for (int o = 0; o < p.Length; )
                {
                    int len = xferSize;
                    // At the last chunk len becomes the remainder; a page of length 0 sends no
                    // TransferData but still gets its request and its exit.
                    if (o + xferSize >= p.Length)
                    {
                        len = (int)(p.Length - o);
                    }
                    byte[] d = new byte[len];
                    Array.Copy(p.Data, o, d, 0, len);

                    response = null;
                    try
                    {
                        App.TheTool.SendAndWaitWithRetry(0, () =>
                        {
                            response = ecu.Iso15765SendAndWait(5000, 0, Iso15765Service.TransferDataRequest, d);
                        });
                    }
                    catch (NackException e)
                    {
                        throw new Exception("TransferData was NAKed with code: " + e.NackPacket.Payload[1].ToString("X2"));
                    }
                    catch (Exception e)
                    {
                        Log.DebugException("Error in downloadCode(2). ", e);
                        errorMessage = e.Message;
                    }
                     
                    if (response == null)
                    {
                        throw new Exception("TransferData failed. " + errorMessage);
                    }

                    o += len;
                    // Fraction of the whole image: with 2 pages, halfway through page index 1
                    // gives 1/2 + 0.5 × 0.5 = 0.75, so overall progress becomes step + 52.
                    float prog = (float)i / imgFile.Pages.Count + (o / (float)p.Length) * pPart;
                    ovrProgress = step + (int)(prog * 70);
                    progress(flashState.Write, prog * 100, ovrProgress);
                }

                /* Transfer Exit */
                response = null;
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, () =>
                    {
                        response = ecu.Iso15765SendAndWait(2000, 0,
                            Iso15765Service.RequestTransferExit);
                    });
                }
                catch (NackException e)
                {
                    throw new Exception("TransferExit was NAKed with code: " + e.NackPacket.Payload[1].ToString("X2"));
                }
                catch (Exception e)
                {
                    Log.DebugException("Error in downloadCode(3). ", e);
                    errorMessage = e.Message;
                }
                  
                if (response == null)
                {
                    throw new Exception("TransferExit failed. " + errorMessage);
                }
            }
        }

        /// <summary>
        /// Runs routines 0x04 and 0x05. Only a 0x05 reply whose payload bytes 1 to 4 equal B8 00 BB
        /// A0 counts as a pass, and a shorter payload throws to DoFlash's outer catch.
        /// </summary>
        private bool verifyCode()
        {
            progress(flashState.Verify, 0, ovrProgress);
            Iso15765Packet response = null;
            string errorMessage = "";

            /* Check reflash dependencies */
            try{
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    response = ecu.Iso15765SendAndWait(3000, 0,
                        Iso15765Service.StartRoutineByLocalId, new byte[] { 0x04 });
                });
            }
            catch (NackException e)
            {
                throw new Exception("CheckReprogDependencies was NAKed with code: " + e.NackPacket.Payload[1].ToString("X2"));
            }
            catch (Exception e)
            {
                Log.DebugException("Error in verifyCode(1). ", e);
                errorMessage = e.Message;
            }
            
            if (response == null)
            {
                throw new Exception("CheckReprogrammingDependencies failed. " + errorMessage);
            }

            progress(flashState.Verify, 50, ovrProgress += 5);

            response = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    response = ecu.Iso15765SendAndWait(200, 0,
                        Iso15765Service.StartRoutineByLocalId, new byte[] { 0x05 });
                });
            }
            catch (NackException e)
            {
                throw new Exception("GetReprogStatus was NAKed with code: " + e.NackPacket.Payload[1].ToString("X2"));
            }
            catch(Exception e)
            {
                Log.DebugException("Error in verifyCode(2). ", e);
                errorMessage = e.Message;
            }
            if (response == null)
            {
                throw new Exception("ReportReprogStatus failed. " + errorMessage);
            }

            progress(flashState.Verify, 100, ovrProgress += 5);
            if (response.Payload[1] == 0xB8 && response.Payload[2] == 0x00 && response.Payload[3] == 0xBB && response.Payload[4] == 0xA0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Every failure is logged and swallowed and the reply is not examined, so DoFlash always
        /// goes on to the post-reset session.
        /// </summary>
        private void ecuReset()
        {
            Iso15765Packet response = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    response = ecu.Iso15765SendAndWait(500, 0, Iso15765Service.ECUReset,
                        new byte[] { 0x01 });
                });
            }
            catch (Exception e)
            {
                Log.DebugException("Error in ecuReset(). ", e);
            }
            //we don't check the response on the M3D
        }

        /// <summary>
        /// With no Error subscriber the invoke throws; the catch then logs the original exception
        /// ex, not the invoke failure.
        /// </summary>
        private void error(Exception ex, string addMessage)
        {
            try
            {
                Error.Invoke(ex, addMessage);
            }
            catch (Exception)
            {
                Log.DebugException("Error in error().", ex);
            }
        }

        private void progress(flashState state, float cur, float overall)
        {
            try
            {
                Progress.Invoke(state, cur, overall);
            }
            catch (Exception e)
            {
                Log.DebugException("Error in Progress().", e);
            }
        }

        /// <summary>
        /// Packs two decimal digits into one byte with the tens in the high nibble: 47 gives 4 × 16
        /// + 7 = 0x47. Values above 99 throw.
        /// </summary>
        private byte toBCD(int value)
        {
            if (value > 99)
            {
                throw new Exception("Value is too large.");
            }
            return (byte)((byte)(((value / 10) * 16)) + (byte)(value % 10));
        }

        #endregion

    }

    /// <summary>
    /// The <c>PixelGaugeIsoReflash</c> class provides functions to reflash the Pixel Gauges.
    /// </summary>
    /// <remarks>
    /// The <c>LoadImgFile</c> function opens the image file and places it in the gauge memory map.
    /// The <c>DoFlash</c> function programs the gauges with the loaded image.
    /// </remarks>
    public class PixelGaugeIsoReflash : GaugeIsoReflash
    {
        #region Events
        /// <summary>
        /// Raised directly in DoFlash, after a null check, for every failure except
        /// ThreadAbortException.
        /// </summary>
        public override event ErrorHandler Error;
        #endregion

        #region [ Constructors ]
        public PixelGaugeIsoReflash(IECU theecu) : base(theecu) { }
        /// <summary>
        /// Loads through the one-argument overload, which leaves Type unchanged.
        /// </summary>
        public PixelGaugeIsoReflash(IECU ecu, string fileName) : this(ecu) { LoadImgFile(fileName); }
        #endregion

        /// <summary>
        /// filetype is ignored; the whole file goes into the memory map, and Type decides in
        /// DoFlash which pages are programmed.
        /// </summary>
        public override void LoadImgFile(string fileName, FlashType filetype)
        {
            LoadImgFile(fileName);
        }
        /// <summary>
        /// The <c>LoadImgFile</c> opens a new Intel Hex file which will be used for reflashing the Gauge.
        /// </summary>
        /// <param name="fileName">The full path and name of the file to be used for reflashing.</param>
        public override void LoadImgFile(string fileName)
        {
            // Rebuilds the map first so that data from an earlier load never carries over.
            createMemoryMap();
            try
            {
                hexFile.LoadFile(fileName);
            }
            catch (Exception e)
            {
                throw new Exception("Could not load HEX file: " + e.Message, e);
            }
        }

        public override void LoadImgFile(Stream stream)
        {
            // Behaves like the file overload but reads from the stream.
            createMemoryMap();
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
        /// This function prepares the memory map for the hex file.
        /// </summary>
        private void createMemoryMap()
        {
            // DoFlash programs pages 0 to 5 after erase 0xDF01 and page 6 (0x003C00, 0x400 bytes)
            // after erase 0xDF02. It reaches them by index, so this order matters. As created, the
            // seven pages total 0x8000 + 5 × 0x4000 + 0x400 = 115,712 bytes.
            hexFile = new HexFile();
            hexFile.AddPage(new MemoryPage(0x008000, 0x8000, 0xFF, MemoryPage.MemoryType.Write));
            hexFile.AddPage(new MemoryPage(0x028000, 0x4000, 0xFF, MemoryPage.MemoryType.Write));
            hexFile.AddPage(new MemoryPage(0x048000, 0x4000, 0xFF, MemoryPage.MemoryType.Write));
            hexFile.AddPage(new MemoryPage(0x058000, 0x4000, 0xFF, MemoryPage.MemoryType.Write));
            hexFile.AddPage(new MemoryPage(0x068000, 0x4000, 0xFF, MemoryPage.MemoryType.Write));
            hexFile.AddPage(new MemoryPage(0x078000, 0x4000, 0xFF, MemoryPage.MemoryType.Write));
            hexFile.AddPage(new MemoryPage(0x003C00, 0x0400, 0xFF, MemoryPage.MemoryType.Write));
        }

        /// <summary>
        /// This function sets the ECU to programming mode then security unlocks, erases
        /// the flash memory and writes the code.
        /// </summary>
        public override void DoFlash()
        {
            // On an application flash the overall steps run 0, 5, 10, 20, then 30 through 80 after
            // each application page, 98 after the calibration page and 100 when done; a
            // calibration-only flash goes from 5 to 20 and then to 98.
            ovrProgress = 0;
            totalBytes = 0;
            bytesWritten = 0;
            flashInProgress = true;
            try
            {
                progress(flashState.Setup, 0, ovrProgress = 0);
                ChangeMode(2, true);
                progress(flashState.Setup, 10, ovrProgress = 5);
                SecurityUnlock();

                if (Type == FlashType.AppAndCal || Type == FlashType.AppOnly)
                {
                    foreach (MemoryPage p in hexFile.Pages)
                    {
                        // totalBytes counts all seven pages here, including page 6, which is
                        // written only for AppAndCal.
                        totalBytes += (int)p.Length;
                    }
                    progress(flashState.Setup, 100, ovrProgress = 10);
                    Erase(0xDF01);

                    progress(flashState.Program, 0, ovrProgress = 20);
                    for (int i = 0; i < 6; i++)
                    {
                        // Programs pages 0 to 5 by index; the last argument targets 30 for page 0
                        // up to 80 for page 5.
                        Program(hexFile.Pages[i], ovrProgress, 20 + ((i + 1) * 10));
                    }
                }
                else
                {
                    // A CalOnly flash counts only page 6 and skips the application erase.
                    totalBytes =(int) hexFile.Pages[6].Length;
                    progress(flashState.Setup, 100, ovrProgress = 20);
                }
                // Runs for AppAndCal and CalOnly; an AppOnly flash ends after the application
                // pages.
                if (Type == FlashType.AppAndCal || Type == FlashType.CalOnly)
                {
                    Erase(0xDF02);
                    Program(hexFile.Pages[6], ovrProgress, 98);
                }
                // Pauses 500 ms before switching to mode 1.
                Thread.Sleep(500);
                ChangeMode(1, false);
                progress(flashState.Done, 100, ovrProgress = 100);
            }
            catch (Exception ex)
            {
                flashInProgress = false;
                // Exact type check, so an abort is never reported through Error. The runtime
                // re-raises ThreadAbortException after this catch and skips the final statement
                // below, which is why flashInProgress is cleared here first.
                if (ex.GetType() != typeof(ThreadAbortException))
                {
                    if (Error != null)
                    {
                        Error(ex, "");
                    }
                }
            }
            // Reached after success and after ordinary failures.
            flashInProgress = false;
        }
    }
}
