/*
 * Drives a flash reprogramming of an EPS device over ISO 14229 requests sent through the ECU,
 * using an image loaded into two fixed memory pages: an application page of 49152 bytes at address
 * 0 and a boot page of 2048 bytes at 0x00100000. LoadImgFile must run before DoFlash, which reads
 * hexFile.Pages. DoFlash sends flow-control frames, opens a programming session, unlocks security
 * with a seed and key, and erases. It then writes each page through Program, which downloads the
 * page in blocks and runs a CRC verify routine, and finally switches session. ovrProgress,
 * totalBytes and bytesWritten are shared between DoFlash and Program so the Progress event can
 * show a per-stage and an overall percentage.
 */
using System;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using PRIVIVAN.DNL2.Core.Protocols;
using System.IO;
using System.Timers;
using DealerDiagnosticSystem.Models.ECU;
using static DealerDiagnosticSystem.Logging;


namespace DealerDiagnosticSystem.Model.ECU
{
    public class FentanexEPSReflash : ReflashBase
    {
        /// <summary>
        /// Timeout in milliseconds for every request here except TransferData, which waits 3000.
        /// </summary>
        private const int stdCmdTimeout = 1000;
        private IECU _ecu;
        private System.Threading.Thread _refThread;
        private bool _disposed = false;

        /// <summary>
        /// Page 0 is the application and page 1 the boot page. The object is rebuilt on each load,
        /// and TrimAppPage later swaps page 0 for a shorter copy.
        /// </summary>
        private HexFile hexFile;
        /// <summary>
        /// Overall progress from 0 to 100. Program sets it to its endProgress, so the next stage
        /// starts from where the last one ended.
        /// </summary>
        private int ovrProgress;
        /// <summary>
        /// Denominator for the per-page percentage in Program. It is the sum of both page lengths
        /// for a Program flash, otherwise the boot page length.
        /// </summary>
        private int totalBytes;
        /// <summary>
        /// After each page this is set to that page's length, and Program adds it to its current
        /// offset to compute pageProgress.
        /// </summary>
        private int bytesWritten;
        private FlashType flashType;


        /// <summary>
        /// Set at the start of DoFlash and cleared on both the success and the failure path.
        /// </summary>
        private bool flashInProgress;

        public override event ProgressHandler Progress;
        public override event ErrorHandler Error;




        public FentanexEPSReflash(IECU theecu)
        {
            ecu = theecu;
        }

        public FentanexEPSReflash(IECU ecu, string fileName)
            : this(ecu)
        {
            LoadImgFile(fileName);
        }

        public override FlashType Type
        {
            get { return flashType; }
            // AppOnly is rejected here. DoFlash treats Program as a full write and any other
            // accepted value as a boot-page-only write.
            set
            {
                if (value == FlashType.AppOnly)
                {
                    throw new Exception("App Only flashes not supported.");
                }
                flashType = value;
            }
        }


        public override IECU ecu
        {
            get { return _ecu; }
            set { _ecu = value; }
        }

        public override System.Threading.Thread refThread
        {
            get { return _refThread; }
            set { _refThread = value; }
        }


        public override Unit_Type UnitType
        {
            // Always reports International; the setter discards its value.
            get { return Unit_Type.International; }
            set { }
        }

        public override bool Disposed
        {
            set { _disposed = value; }
            get { return _disposed; }
        }

        public override bool FlashInProgress
        {
            get { return flashInProgress; }
        }


        #region File Hex Methods

        /// <summary>
        /// The filetype argument is ignored; the page layout is the same for every type.
        /// </summary>
        public override void LoadImgFile(string fileName, FlashType filetype)
        {
            LoadImgFile(fileName);
        }

        public override void LoadImgFile(string fileName)
        {
            // The pages are added before the file is read so data lands in these two regions. The
            // 0xFF fill matches the value TrimAppPage treats as unused.
            hexFile = new HexFile();

            // App Page
            hexFile.AddPage(new MemoryPage(0x00000000, 49152, 0xFF, MemoryPage.MemoryType.Mcal));

            // Boot Page
            hexFile.AddPage(new MemoryPage(0x00100000, 2048, 0xFF, MemoryPage.MemoryType.BootLoader));

            try
            {
                hexFile.LoadFile(fileName);
            }
            catch (Exception ex)
            {
                // Any loader failure is rethrown with its message prefixed and the original kept
                // as InnerException.
                throw new Exception("Could not load HEX file: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Stream overload with the same two-page layout and the same error wrapping as the
        /// file-name overload.
        /// </summary>
        public void LoadImgFile(Stream stream)
        {
            hexFile = new HexFile();

            // App Page
            hexFile.AddPage(new MemoryPage(0x00000000, 49152, 0xFF, MemoryPage.MemoryType.Mcal));

            // Boot Page
            hexFile.AddPage(new MemoryPage(0x00100000, 2048, 0xFF, MemoryPage.MemoryType.BootLoader));

            try
            {
                hexFile.LoadFile(stream);
            }
            catch (Exception ex)
            {
                throw new Exception("Could not load HEX file: " + ex.Message, ex);
            }
        }


        #endregion
        public override void DoFlash()
        {
            // The counters are reset so a second DoFlash on the same instance starts its progress
            // from zero.
            ovrProgress = 0;
            totalBytes = 0;
            bytesWritten = 0;
            flashInProgress = true;

            try
            {
                progress(flashState.Connecting, 0f, ovrProgress = 0);

                // Four rounds each send one all-zero frame to CAN ID 0x0081 and one to 0x0211, 25
                // ms apart, which takes about 200 ms in total before the session request.
                for (int x = 0; x < 4; x++)
                {
                    /* Send Flow Control frames 
                        * This puts the EPS in the correct state and prevents further default comms. */
                    CANEngine EPS_FC = new CANEngine();
                    // A new CANEngine is created on the ECU's COM link in each round.
                    EPS_FC.Initialize(ecu.Protocol.COMLink, null);

                    byte[] flow = { 0, 0, 0, 0, 0, 0, 0, 0 };
                    EPS_FC.Send(0x0081, flow);
                    System.Threading.Thread.Sleep(25);


                    byte[] flow_2 = { 0, 0, 0, 0, 0, 0, 0, 0 };
                    EPS_FC.Send(0x0211, flow_2);
                    System.Threading.Thread.Sleep(25);
                }

                /* Initiate services
                    * 10 02 - programming session */
                ChangeMode(0x02, true);
                // ChangeMode was called with supressError true, so a missing reply does not stop
                // the flash. A NACK still throws.
                progress(flashState.Connecting, 10f, ovrProgress = 5);

                // Only a Program flash erases and writes the application page; other types go
                // straight to the boot page.
                if (flashType == FlashType.Program)
                {
                    /* Reduce app size to remove conent after the first packet with content 0xFF */
                    TrimAppPage();

                    // Trimming happens first, so this sum uses the trimmed application length. For
                    // example, if the last non-0xFF byte is at index 0x3FFF, the sum is 16384 +
                    // 2048 = 18432.
                    foreach (MemoryPage p in hexFile.Pages)
                    {
                        totalBytes += (int)p.Length;
                    }

                    // The unlock must come before Erase, because the erase routine is requested in
                    // the unlocked state.
                    SecurityUnlock(); /*27 01, 27 02. At this point, the EPS device is unlocked for further diagnostic changes, i.e. writing to the EEPROM. */

                    progress(flashState.Connecting, 100f, ovrProgress = 10);

                    Erase(); /* 31 01 FF 00 */

                    SecurityUnlock(); /* This is repeated. 27 01, 27 02 again. */


                    /* Write process [34, 36, 36, 37] */
                    progress(flashState.Write, 0f, 20f);
                    // The application page maps onto overall progress 20 to 85, and Program leaves
                    // ovrProgress at 85.
                    Program(hexFile.Pages[0], 20, 85);
                }
                else
                {
                    // For a boot-only flash, the per-page percentage is computed against the boot
                    // page alone and overall progress jumps straight to 20.
                    totalBytes = (int)hexFile.Pages[1].Length;
                    progress(flashState.Connecting, 100f, ovrProgress =  20);
                }


                /* Write bootloader page */
                SecurityUnlock();  
                // Start is ovrProgress: 85 after an application write, or 20 for a boot-only
                // flash. The boot page therefore fills the rest up to 98.
                Program(hexFile.Pages[1], ovrProgress, 98);

                /* Enter APP mode */
                ChangeMode(0x01, false);

                /* Done */
                progress(flashState.Done, 100f, ovrProgress = 100);



            }
            catch (Exception ex)
            {
                // A ThreadAbortException ends the flash quietly, without raising Error or logging.
                // Every other exception is reported through the Error event.
                flashInProgress = false;
                if (ex.GetType() != typeof(System.Threading.ThreadAbortException))
                {
                    Error((ex), "Flash failed.");
                    Logging.Log.DebugException("Error in DoFlash().", ex);
                }
            }
            flashInProgress = false;
        }

        /// <summary>
        /// Sends DiagnosticSessionControl with the given mode byte. A NACK is rethrown with its
        /// code from payload byte 1, and other failures are only logged. With supressError false, a
        /// null reply throws. The 500 ms pause follows every successful return.
        /// </summary>
        private void ChangeMode(byte mode, bool supressError)
        {
            Iso14229Packet p = null;
            try
            {
                p = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { mode });
            }
            catch (NackException nex)
            {
                string msg = "ChangeMode was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in ChangeMode." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in ChangeMode(). ", ex);
            }

            if (!supressError && p == null)
            {
                throw new Exception("Could not enter mode " + mode.ToString("X2"));
            }

            /* OBD state timeouts force a wait here */
            System.Threading.Thread.Sleep(500);
        }
        /// <summary>
        /// Requests a seed with sub-function 01, turns it into a key with makeVal, and sends the
        /// key with sub-function 02. A NACK or a missing reply at either step throws.
        /// </summary>
        private void SecurityUnlock()
        {
            Iso14229Packet p = null;
            try
            {
                p = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.SecurityAccess, new byte[] { 0x01 });
            }
            catch (NackException nex)
            {
                string msg = "SecurityAccess was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in SecurityAccess." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in SecurityUnlock() SecurityAccess request. ", ex);
            }

            if (p == null)
            {
                throw new Exception("No response to SecurityAccess request!");
            }

            // Payload bytes 1 to 4 form the seed, most significant byte first. For example, the
            // bytes 12 34 56 78 give 0x12345678.
            uint seed = ((uint)p.Payload[1] << 24) + ((uint)p.Payload[2] << 16) + ((uint)p.Payload[3] << 8) + p.Payload[4];
            seed = makeVal(seed, 0xBBE81243);
            p = null;

            string localerr = "";
            try
            {
                // The key is sent after sub-function 02 as four bytes, most significant first, in
                // the same order the seed arrived.
                p = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.SecurityAccess, new byte[] { 0x02, (byte)((seed & 0xFF000000) >> 24), (byte)((seed & 0xFF0000) >> 16), (byte)((seed & 0x00FF00) >> 8), (byte)((seed & 0x0000FF)) });
            }
            catch (NackException nex)
            {
                string msg = "Unlock was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in SecurityAccess." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in SecurityUnlock() Unlock request. ", ex);
                localerr = ex.Message;
            }

            if (p == null)
            {
                throw new Exception("No response to Unlock request. " + localerr);
            }
        }

        /// <summary>
        /// Starts routine FF00 with sub-function 01, then polls its status with sub-function 03
        /// every 250 ms. Polling continues while status byte 3 is 0x01, for at most 90 seconds.
        /// Overall progress moves from 10 to 20.
        /// </summary>
        private void Erase()
        {
            progress(flashState.Erase, 0f, 10f);
            int percent;
            Iso14229Packet p = null;
            string localerr = "";


            /* Erase before proceeding. [31 01 FF 00] */
            try
            {
                p = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, new byte[] { 0x01, 0xFF, 0x00 });
            }
            catch (NackException nex)
            {
                string msg = "Start Erase was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in Erase." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in Erase()  Start Erase request. ", ex);
                localerr = ex.Message;
            }

            if (p == null)
            {
                throw new Exception("No response to SecurityAccess request. " + localerr);
            }




            /* This will take 30 seconds, we need to keep checking status */
            int now = Environment.TickCount;
            bool wait = true;
            // The loop ends when the status byte is no longer 0x01 or when 90000 ms have passed
            // since the start request. Math.Abs keeps the elapsed time positive if the tick count
            // wraps.
            while (wait == true && Math.Abs(Environment.TickCount - now) < 90000)
            {
                System.Threading.Thread.Sleep(250);

                p = null;
                localerr = "";
                try
                {
                    p = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, new byte[] { 0x03, 0xFF, 0x00 });
                }
                catch (NackException nex)
                {
                    string msg = "Erase Status was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                    Log.Error("Error in Erase." + msg);
                    throw new Exception(msg);
                }
                catch (Exception ex)
                {
                    localerr = ex.Message;
                }

                if (p == null)
                {
                    throw new Exception("No response to Erase Status request. " + localerr);
                }

                wait = (p.Payload[3] == 0x01);

                // The percentage is of the 90 s window, not of the real erase. For example, after
                // 45000 ms percent is 50 and overall is 50 / 10 + 10 = 15, so overall stays
                // between 10 and 19 while polling.
                percent = (Math.Abs(Environment.TickCount - now) * 100) / 90000;
                progress(flashState.Erase, percent, (float)((percent / 10) + 10));
            }


            progress(flashState.Erase, 100f, 20f);
        }

        /// <summary>
        /// Writes one page. A single RequestDownload covers the whole page, TransferData then sends
        /// blocks of up to 32 bytes, and RequestTransferExit closes the transfer. Finally the CRC32
        /// of the page is checked by the ECU through verify.
        /// </summary>
        private void Program(MemoryPage page, int startProgress, int endProgress)
        {
            int dataLen = (int)(page.Length);
            uint crc32 = 0;
            int pageProgress;
            const int buflen = 32;
            int buflen_rev;
            int bufbase = 0;
            int bytes;
            int lenRequested;
            int lenToBeSent;
            float percent;
            byte seqnum = 0;
            CRC32 CRCval = new CRC32();
            CRCval.Initialize();

            // bufbase is 0 here, so the address is the page start, and both buflen_rev and
            // lenRequested equal the page length.
            bytes = (int)page.StartAddress + bufbase;
            buflen_rev = Math.Min(dataLen, (int)(page.Length - (uint)bufbase));
            lenRequested = bufbase + buflen_rev;

            // Send request
            Iso14229Packet p = null;
            string localerr = "";
            try
            {
                // 0x00 means plain data, and 0x44 declares a four-byte address and a four-byte
                // length, which follow most significant byte first.
                p = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RequestDownload,
                            new byte[]{ 0x00, 0x44, (byte)((bytes & (long)0xFF000000) >> 24), (byte)((bytes & (long)0xFF0000) >> 16),
                            (byte)((bytes & (long)0x00FF00) >> 8), (byte)((bytes & (long)0x0000FF)),
                            (byte)((buflen_rev & 0xFF000000) >> 24), (byte)((buflen_rev & 0xFF0000) >> 16), 
                            (byte)((buflen_rev & 0x00FF00) >> 8), (byte)((buflen_rev & 0x0000FF)) });

            }
            catch (NackException nex)
            {
                string msg = "RequestDownload was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in Program." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                localerr = ex.Message;
            }

            if (p == null)
            {
                throw new Exception("No response to Download request. " + localerr);
            }

            seqnum = 0;
            while (bufbase < lenRequested)
            {

                // The last block carries the remainder. For example, a 100-byte page goes out as
                // three 32-byte blocks and one 4-byte block; a 2048-byte page is exactly 64
                // blocks.
                if (bufbase + buflen > lenRequested)
                {
                    lenToBeSent = lenRequested - bufbase;
                }
                else
                {
                    lenToBeSent = buflen;
                }

                byte[] buf = new byte[lenToBeSent + 1];

                // Byte 0 is the block sequence counter. It starts at 1 and wraps from 255 to 0
                // because it is a byte.
                buf[0] = seqnum = (byte)(seqnum + 1);
                Array.Copy(page.Data, bufbase, buf, 1, lenToBeSent);

                p = null;
                localerr = "";
                try
                {
                    p = ecu.Iso14229SendAndWait(3000, (byte)2, Iso14229Service.TransferData, buf);
                }
                catch (NackException nex)
                {
                    string msg = "TransferData was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                    Log.Error("Error in Program." + msg);
                    throw new Exception(msg);
                }
                catch (Exception ex)
                {
                    localerr = ex.Message;
                }

                if (p == null)
                {
                    throw new Exception("No response to TransferData request. " + localerr);
                }


                bufbase += lenToBeSent;

                // Example for a Program flash with totalBytes 18432: the application page has set
                // bytesWritten to 16384, so 1024 bytes into the boot page gives (16384 + 1024) *
                // 100 / 18432 = 94.
                pageProgress = ((bytesWritten + bufbase) * 100) / totalBytes;
                percent = (float)bufbase / (float)page.Length;
                // The overall value interpolates between startProgress and endProgress. Halfway
                // through the boot page with range 85 to 98 gives 0.5 * 13 + 85 = 91.5.
                progress(flashState.Write, pageProgress, (percent * (endProgress - startProgress)) + startProgress);

            }

            p = null;
            localerr = "";
            try
            {
                p = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RequestTransferExit, new byte[0]);
            }
            catch (NackException nex)
            {
                string msg = "RequestTransferExit was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in Program." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                localerr = ex.Message;
            }

            if (p == null)
            {
                throw new Exception("No response to RequestTransferExit request. " + localerr);
            }


            // The CRC covers the whole page.Data buffer and is finished with a final XOR of
            // 0xFFFFFFFF before being sent for comparison.
            crc32 = CRCval.AddCRC(page.Data, 0, page.Data.Length);
            crc32 ^= 0xFFFFFFFF;

            bytesWritten = (int)page.Length;

            // This lets the next Program call, or the caller, start from this page's end point.
            ovrProgress = endProgress;

            verify(page, crc32);
        }

        /// <summary>
        /// Starts routine F000 with the CRC as four bytes, most significant first, then polls
        /// status every 250 ms for up to 5 s while byte 3 is 0x01. Only a final status of 0x02 is
        /// accepted; anything else throws, including a status still at 0x01 when time runs out. The
        /// exception shows the file CRC and the ECU CRC from payload bytes 4 to 7.
        /// </summary>
        private void verify(MemoryPage p, uint crc32)
        {
            Iso14229Packet rp = null;
            string localerr = "";
            try
            {
                rp = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl,
                                                        new byte[]{    0x01, 0xF0, 0x00, 
                                                            (byte)((crc32 & 0xFF000000) >> 24), 
                                                            (byte)((crc32 & 0xFF0000) >> 16),
                                                            (byte)((crc32 & 0xFF00) >> 8), 
                                                            (byte)((crc32 & 0xFF)) });

            }
            catch (NackException nex)
            {
                string msg = "Verify was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                Log.Error("Error in Program." + msg);
                throw new Exception(msg);
            }
            catch (Exception ex)
            {
                localerr = ex.Message;
            }

            if (rp == null)
            {
                throw new Exception("No response to Verify request. " + localerr);
            }

            int now = Environment.TickCount;

            bool wait = true;
            while (wait == true && Math.Abs(Environment.TickCount - now) < 5000)
            {
                System.Threading.Thread.Sleep(250);

                rp = null;
                localerr = "";
                try
                {
                    rp = ecu.Iso14229SendAndWait(stdCmdTimeout, 0, Iso14229Service.RoutineControl, new byte[] { 0x03, 0xF0, 0x00 });

                }
                catch (NackException nex)
                {
                    string msg = "Verify Status was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                    Log.Error("Error in Program." + msg);
                    throw new Exception(msg);
                }
                catch (Exception ex)
                {
                    localerr = ex.Message;
                }

                if (rp == null)
                {
                    throw new Exception("No response to Verify Status request. " + localerr);
                }

                wait = (rp.Payload[3] == 0x01);
            }

            if (rp.Payload[3] != 0x02)
            {
                int ecucrc = (rp.Payload[4] << 24) + (rp.Payload[5] << 16) + (rp.Payload[6] << 8) + rp.Payload[7];
                throw new Exception("Verify failed. \nFile CRC: " + crc32.ToString("X") + "\nECU CRC: " + ecucrc.ToString("X8"));
            }
        }
        /// <summary>
        /// Exceptions thrown while raising Progress, including from a handler, are logged and
        /// swallowed so the flash carries on.
        /// </summary>
        private void progress(Object state, float cur, float overall)
        {
            try
            {
                Progress((flashState)state, cur, overall);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in Progress().", ex);
            }
        }

        /// <summary>
        /// Scans back from the end of the application page for the last byte that is not 0xFF and
        /// copies everything up to it into a new page at address 0. For example, if index 1000
        /// holds the last such byte, the new page is 1001 bytes long. An all-0xFF page stops the
        /// scan at index 0 and leaves one byte.
        /// </summary>
        private void TrimAppPage()
        {
            int last;
            MemoryPage src = hexFile.Pages[0]; // this is the application
            for (last = (int)(src.Length - 1); last > 0; last--)
            {
                if (src.Data[last] != 0xFF)
                {
                    break;
                }
            }


            MemoryPage dst = new MemoryPage(0, (uint)last + 1, 0xFF, MemoryPage.MemoryType.Mcal);
            for (last = 0; last < dst.Length; last++)
            {
                dst.Data[last] = src.Data[last];
            }
            hexFile.Pages[0] = dst;
        }


        /// <summary>
        /// The key starts as the top 16 bits of the seed, with bit 0 forced on only when those bits
        /// are all zero. The loop count comes from bits 12 to 15 of the seed, with 0 replaced by
        /// 10. The low 12 bits, copied up into bits 20 to 31, are XORed with salt_modifier to form
        /// the salt. Each round XORs the salt into the key, rotates the key left by one bit, and
        /// rotates the salt right by one bit. For seed 0x12345678 the key starts at 0x1234, there
        /// are 5 rounds, and the low bits are 0x678.
        /// </summary>
        private uint makeVal(uint seed, uint salt_modifier)
        {
            uint key = seed >> 16;

            uint unk1;
            if ((seed & 0xFFFF0000) != 0) { 
                unk1 = 0;
            }else{
                unk1 = 1;
            }

            key = key | unk1;

            uint loop = (seed >> 12) & 0xF;

            uint salt_seed = seed & 0xFFF;

            uint counter = 0;

            if (loop == 0)
            {
                loop = 10;
            }

            salt_seed = ((salt_seed << 20) | salt_seed) ^ salt_modifier;

            for (counter = 0; counter < loop; counter++)
            {
                key = key ^ salt_seed;
                key = (key << 1) | (key >> 31);
                salt_seed = (salt_seed >> 1) | (salt_seed << 31);

            }
            return key;

        }
    }
}
