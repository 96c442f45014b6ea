/*
 * Represents an instrument-gauge ECU on CAN bus 4 that is built and started the same way as the
 * power-steering ECU, with its application set to gauge. Besides identity and data-item polling,
 * it reads and writes the model and part numbers one byte at a time through the memory-by-address
 * services, checking each written byte by reading it back. Four reset operations share one
 * pattern: send WriteDataByLocalIdentifier and, on a security-access NAK, unlock through the
 * FentanexGaugeReflash helper once and try again. That helper exists only after
 * InitializeECUProtocol has run. Clearing codes does nothing and reading codes returns null, while
 * non-broadcast data items are read by local identifier.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using DealerDiagnosticSystem.Model.ECU;
using Logging = DealerDiagnosticSystem.Logging;



namespace DealerDiagnosticSystem.Models.ECU
{
    public class ECU_Gauge_Fentanex : ECUBase
    {
        public const int numRetries = 0;
        /// <summary>
        /// Timeout used by RequestDataItem for both broadcast waits and local-identifier reads; the
        /// other requests here pass their own literal timeouts.
        /// </summary>
        public const int timeout = 250;
        public static readonly bool ReflashSupported = true;
        public static readonly bool WriteDataSupported = true;


        public override Dictionary<string, string> ECUIDs
        {
            get
            {
                // Rebuilt from _ecuid on each get, as in the power-steering ECU.
                return _ecuid.GetECUIDList(false, -1);
            }
        }

        /// <summary>
        /// Configuration type of this ECU.
        /// </summary>
        public override string TypeName { get; set; }

        public ECU_Gauge_Fentanex(EngineType enginetype, int ecuDBIdentifier, int accessLevel, int srcaddr, int destaddr)
        {
            _ecuid = new ECUID(this);
            _canbus = BusNumber.Unknown;

            SourceAddress = srcaddr;
            DestinationAddress = destaddr;
            EngineType = enginetype;
            AccessLevel = accessLevel;
            ECUDBIdentifier = ecuDBIdentifier;

            // Data items are filtered by the same access level that is stored on the instance.
            _AllDataItems = new DataItemsCollection(ecuDBIdentifier, accessLevel);
            _TestDataItems = null;

            ECUState = ECUStateEnum.ecustateUnknown;
            DataUpdateSuspended = false;
            Description = App.TheDataLayer.GetECUApplicationDescription(ECUDBIdentifier);
            IconFilename = App.TheDataLayer.GetECUApplicationIconFilename(ECUDBIdentifier);
            _canId = App.TheDataLayer.GetCanId(ecuDBIdentifier);
            // Element 7 of the ECU info row is the id of the row that GetUniqueIdItem reads; a
            // non-numeric value throws here and aborts construction.
            _uniqueItemReqId = Convert.ToInt32(App.TheDataLayer.GetEcuInfo(ecuDBIdentifier)[7]);
            _ecuDbId = ecuDBIdentifier;
            _application = ECUApplicationEnum.ecuGauge;

            // Every frame the shared device reports from now on reaches this instance's handler.
            Tool.Instance.Device.DataReceived += Device_DataReceived;
        }

        public override void InitializeECUProtocol()
        {
            try
            {
                // Gives the activity check a current starting point before the timer begins
                // firing.
                _lastHeardFrom = Environment.TickCount;

                // Start the timer that periodically checks to see if the ECU has been heard from lately
                _activityTimer = new System.Threading.Timer(OnActivityTimer, null, ECU_ACTIVITY_CHECK_FREQ, ECU_ACTIVITY_CHECK_FREQ);

                // Bus CAN4 is fixed here and must match the _canbus value assigned at the end of
                // the try.
                Protocol = App.TheTool.Device.GetProtocolEngine<Iso14229Engine>(new Iso14229Engine.EngineStartup(
                    SourceAddress, DestinationAddress, AddressFormat.Normal11bit, BusNumber.CAN4));

                Iso14229Packet.ConfigureDefault(AddressFormat.Normal11bit, SourceAddress, DestinationAddress);
                // The reset methods cast Reflash to this type before unlocking, so it must stay a
                // FentanexGaugeReflash.
                _Reflash = new DealerDiagnosticSystem.Model.ECU.FentanexGaugeReflash(this);
                // Set only after every earlier step succeeds, so an exception above leaves _canbus
                // at Unknown.
                _canbus = BusNumber.CAN4;
            }
            catch (Exception ex)
            {
                // A NullReferenceException counts as no communication and is logged at debug
                // level; nothing is rethrown.
                if (ex.GetType() == typeof(System.NullReferenceException))
                {
                    Logging.Log.Debug("No comm ECU_Gauge_Medallion_ISO.InitializeECUProtocol");
                }
                else
                {
                    Logging.Log.ErrorException("Error in InitializeECUProtocol() Iso14229.", ex);
                }
            }
        }

        public Dictionary<byte, string> Get14229IdBlock(bool strict)
        {
            Iso14229Packet rsp = null;
            try
            {
                // Same parsing as the power-steering ECU, but this ECU's block is read from
                // identifier 0xF1EF.
                rsp = Iso14229SendAndWait(2000, 2, Iso14229Service.ReadDataByIdentifier, (byte)0xF1, (byte)0xEF);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in Get14229IdBlock(). ", ex);
            }

            // A missing response or a payload under three bytes returns null instead of an empty
            // block.
            if (rsp == null || rsp.Payload.Length < 3)
            {
                return null;
            }

            byte[] dataCopy = new byte[rsp.Payload.Length];
            Array.Copy(rsp.Payload, 0, dataCopy, 0, rsp.Payload.Length);

            Dictionary<byte, string> idBlock = new Dictionary<byte, string>();

            string[] s = dataCopy.ConvertByteArrayToString(2, dataCopy.Length - 2).Split('|');

            foreach (string item in s)
            {
                try
                {
                    if (item.Length >= 2)
                    {
                        string v = item.Substring(0, 2);
                        string c = item.Substring(2, item.Length - 2);
                        byte i = Convert.ToByte(v, 16);
                        idBlock.Add(i, c);
                    }
                }
                catch (Exception ioe)
                {
                    // In strict mode a bad hex key or a duplicate key aborts the whole parse;
                    // otherwise that one entry is dropped.
                    if (strict) throw ioe;
                }
            }

            return idBlock;
        }

        /// <summary>
        /// Queries ECU for its VIN number.
        /// </summary>
        /// <returns>VIN</returns>
        public override string LookForVIN()
        {
            return _ecuid.LookForVIN();
        }

        /// <summary>
        /// Queries ECU for its ModelNumber.
        /// </summary>
        /// <returns>Model Number</returns>
        public override string LookForModelNumber()
        {
            return _ecuid.LookForModelNumber();
        }

        public override string CheckForNewValidECU()
        {
            // Always reports "INVALID".
            return "INVALID";
        }

        public override bool ClearTroubleCodes()
        {
            // Reports success without sending any request to the gauge.
            return true;
        }

        /// <summary>
        /// Writes and validates one byte at a time, so 17 bytes cost 34 requests. A timeout or
        /// mismatch throws out of this method instead of returning false. The string is cut or
        /// padded with spaces to the 17-byte block that ReadModelNumber reads.
        /// </summary>
        public override bool WriteModelNumber(string modelnumber)
        {
            byte[] data = modelnumber.PadRight(17).StringToByteArray();
            // The resize guarantees exactly 17 bytes whatever StringToByteArray produces, so a
            // 20-character string keeps only its first 17.
            Array.Resize(ref data, 17);
            // Bytes go to 0x1412 through 0x1422, the range ReadModelNumber reads back.
            gaugeWriteEpromBlock(0x1412U, data);
            return true;
        }

        /// <summary>
        /// The part number block read back is 8 bytes at 0x1400. The string is cut or padded with
        /// spaces to that length before it is written.
        /// </summary>
        public override bool WritePartNumber(string gaugePartNumber)
        {
            //PT_partnum1
            byte[] data = gaugePartNumber.PadRight(8).StringToByteArray();
            // Resizing to 8 keeps the write inside 0x1400 through 0x1407, which ends before the
            // model number block at 0x1412.
            Array.Resize(ref data, 8);
            gaugeWriteEpromBlock(0x1400U, data);
            return true;
        }

        /// <summary>
        /// Sends actuator 0x21 with value 0x00. At most two requests are made, because a second
        /// security-access NAK after an unlock returns false. Any other NAK, any other exception,
        /// an unlock failure or a null response also returns false.
        /// </summary>
        public override bool ResetSpeedLimitPIN()
        {
            Iso14229Packet resp = null;
            byte actuatorId = 0x21;
            var done = false;
            var unlocked = false;

            try
            {
                // Each pass either finishes, returns, or unlocks and repeats once, so the loop
                // cannot spin forever.
                while (!done)
                {
                    try
                    {
                        resp = Iso14229SendAndWait(350, 2, Iso14229Service.WriteDataByLocalIdentifier, actuatorId, 0x0);
                        done = true; // if exception does not occur, set done to true to exit while loop
                    }
                    catch (Exception e)
                    {
                        // The exact type comparison sends subclasses of NackException to the
                        // generic-exception branch instead of the NAK handling.
                        if (e.GetType() == typeof(NackException))
                        {
                            if (((NackException)e).Reason == NackException.NackReason.SecurityAccessDenied_Required)
                            {
                                // this should only occur once if it does occur
                                if (unlocked)
                                {
                                    Logging.Log.DebugException("NackException in ECU_Gauge_Fentanex.ResetSpeedLimitPIN(), unlocked but security access denied. ", e);
                                    Logging.Log.Debug("Service 0x3B(59) Request " + actuatorId + " 0x0");
                                    return false;
                                }
                                // Reflash must be a FentanexGaugeReflash, which
                                // InitializeECUProtocol sets up. Otherwise the cast or the unlock
                                // throws and the outer catch returns false.
                                Logging.Log.Debug("Requesting security access to the gauge.");
                                ((FentanexGaugeReflash)Reflash).UnlockECU();
                                unlocked = true;
                            }
                            else
                            {
                                Logging.Log.DebugException("NackException in ECU_Gauge_Fentanex.ResetSpeedLimitPIN(). ", e);
                                Logging.Log.Debug("Service 0x3B(59) Request " + actuatorId + " 0x0");
                                return false;
                            }
                        }
                        else
                        {
                            Logging.Log.DebugException("Exception in ECU_Gauge_Fentanex.ResetSpeedLimitPIN() WriteDataByLocalIdentifier", e);
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Exception in ECU_Gauge_Fentanex.ResetSpeedLimitPIN() WriteDataByLocalIdentifier", ex);
                return false;
            }

            // A send that returns null without throwing is treated as a communication failure.
            if (resp == null)
            {
                Logging.Log.Debug("Comm failure in ECU_Gauge_Fentanex.ResetSpeedLimitPIN().");
                Logging.Log.Debug("Service 0x3B(59) Request " + actuatorId + " 0x0");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads 17 (0x11) bytes from 0x1412, one request each. A timeout throws out of this method
        /// rather than returning a partial string.
        /// </summary>
        public string ReadModelNumber()
        {
            byte[] bytes = gaugeReadEpromBlock(0x1412, 0x11);
            return bytes.ConvertByteArrayToString();
        }

        /// <summary>
        /// Reads 8 bytes from 0x1400 through 0x1407, one request each; a timeout throws to the
        /// caller.
        /// </summary>
        public string ReadPartNumber()
        {
            byte[] bytes = gaugeReadEpromBlock(0x1400, 0x08); //PT_partnum1, 8
            return bytes.ConvertByteArrayToString();
        }

        /// <summary>
        /// Maps "OIL" to actuator 0x15 and "SPARK PLUG" to 0x16 by exact, case-sensitive comparison
        /// and writes value 0x02. Other text returns false before anything is sent. A null
        /// remindertype throws, because the comparison sits outside the try.
        /// </summary>
        public bool ResetReminder(string remindertype)
        {
            Iso14229Packet resp = null;
            byte actuatorId;

            if (remindertype.Equals("OIL")) // GetString(CPAM850_StrIdx_OIL)
            {
                actuatorId = 0x15;
            }
            else if (remindertype.Equals("SPARK PLUG")) // GetString(CPAM850_StrIdx_SPARK_PLUG)
            {
                actuatorId = 0x16;
            }
            else
            {
                Logging.Log.Debug("Unknown reminder type " + remindertype);
                return false;
            }

            // The unlock-and-retry loop below works the same way as in ResetSpeedLimitPIN: at most
            // two sends, and the unlock is attempted only once.
            var done = false;
            var unlocked = false;

            try
            {
                while (!done)
                {
                    try
                    {
                        resp = Iso14229SendAndWait(350, 2, Iso14229Service.WriteDataByLocalIdentifier, actuatorId, 0x2);
                        done = true; // if exception does not occur, set done to true to exit while loop
                    }
                    catch (Exception e)
                    {
                        if (e.GetType() == typeof(NackException))
                        {
                            if (((NackException)e).Reason == NackException.NackReason.SecurityAccessDenied_Required)
                            {
                                // this should only occur once if it does occur
                                if (unlocked)
                                {
                                    Logging.Log.DebugException("NackException in ECU_Gauge_Fentanex.ResetReminder(), unlocked but security access denied. ", e);
                                    Logging.Log.Debug("Service 0x3B(59) Request " + actuatorId + " 0x02");
                                    return false;
                                }
                                Logging.Log.Debug("Requesting security access to the gauge.");
                                ((FentanexGaugeReflash)Reflash).UnlockECU();
                                unlocked = true;
                            }
                            else
                            {
                                Logging.Log.DebugException("NackException in ECU_Gauge_Fentanex.ResetReminder(). ", e);
                                Logging.Log.Debug("Service 0x3B(59) Request " + actuatorId + " 0x02");
                                return false;
                            }
                        }
                        else
                        {
                            Logging.Log.DebugException("Exception in ECU_Gauge_Fentanex.ResetReminder() WriteDataByLocalIdentifier", e);
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Exception in ECU_Gauge_Fentanex.ResetReminder() WriteDataByLocalIdentifier", e);
                return false;
            }

            if (resp == null)
            {
                Logging.Log.Debug("Comm failure in ECU_Gauge_Fentanex.ResetReminder().");
                Logging.Log.Debug("Service 0x3B(59) Request " + actuatorId + " 0x02");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends actuator 0x13 with value 0x00, using the same single unlock-and-retry handling as
        /// ResetSpeedLimitPIN.
        /// </summary>
        public bool ResetPIN()
        {
            Iso14229Packet resp = null;
            byte actuatorId = 0x13;
            var done = false;
            var unlocked = false;

            try
            {
                while (!done)
                {
                    try
                    {
                        resp = Iso14229SendAndWait(350, 2, Iso14229Service.WriteDataByLocalIdentifier, actuatorId, 0x0);
                        done = true; // if exception does not occur, set done to true to exit while loop
                    }
                    catch (Exception e)
                    {
                        if (e.GetType() == typeof(NackException))
                        {
                            if (((NackException)e).Reason == NackException.NackReason.SecurityAccessDenied_Required)
                            {
                                // this should only occur once if it does occur
                                if (unlocked)
                                {
                                    Logging.Log.DebugException("NackException in ECU_Gauge_Fentanex.ResetPIN(), unlocked but security access denied. ", e);
                                    Logging.Log.Debug("Service 0x3B(59) Request " + actuatorId + " 0x0");
                                    return false;
                                }

                                Logging.Log.Debug("Requesting security access to the gauge.");
                                ((FentanexGaugeReflash)Reflash).UnlockECU();
                                unlocked = true;
                            }
                            else
                            {
                                Logging.Log.DebugException("NackException in ECU_Gauge_Fentanex.ResetPIN(). ", e);
                                Logging.Log.Debug("Service 0x3B(59) Request " + actuatorId + " 0x0");
                                return false;
                            }
                        }
                        else
                        {
                            Logging.Log.DebugException("Exception in ECU_Gauge_Fentanex.ResetPIN() WriteDataByLocalIdentifier", e);
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Exception in ECU_Gauge_Fentanex.ResetPIN() WriteDataByLocalIdentifier", e);
                return false;
            }

            if (resp == null)
            {
                Logging.Log.Debug("Comm failure in ECU_Gauge_Fentanex.ResetPIN().");
                Logging.Log.Debug("Service 0x3B(59) Request " + actuatorId + " 0x0");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends actuator 0x1C with value 0x00, with the same unlock handling as the other resets.
        /// The send passes 4 where the other resets pass 2.
        /// </summary>
        public bool ResetSN()
        {
            Iso14229Packet resp = null;
            byte actuatorId = 0x1C;
            var done = false;
            var unlocked = false;

            try
            {
                while (!done)
                {
                    try
                    {
                        resp = Iso14229SendAndWait(350, 4, Iso14229Service.WriteDataByLocalIdentifier, actuatorId, 0x0);
                        Logging.Log.Debug("ECU_Gauge_Fentanex.ResetSN() successful.");
                        done = true; // if exception does not occur, set done to true to exit while loop
                    }
                    catch (Exception e)
                    {
                        if (e.GetType() == typeof(NackException))
                        {
                            if (((NackException)e).Reason == NackException.NackReason.SecurityAccessDenied_Required)
                            {
                                // this should only occur once if it does occur
                                if (unlocked)
                                {
                                    Logging.Log.DebugException("NackException in ECU_Gauge_Fentanex.ResetSN(), unlocked but security access denied. ", e);
                                    Logging.Log.Debug("Service 0x3B(59) Request " + actuatorId + " 0x0");
                                    return false;
                                }
                                Logging.Log.Debug("Requesting security access to the gauge.");
                                ((FentanexGaugeReflash)Reflash).UnlockECU();
                                unlocked = true;
                            }
                            else
                            {
                                Logging.Log.DebugException("NackException in ECU_Gauge_Fentanex.ResetSN(). ", e);
                                Logging.Log.Debug("Service 0x3B(59) Request " + actuatorId + " 0x0");
                                return false;
                            }
                        }
                        else
                        {
                            Logging.Log.DebugException("Exception in ECU_Gauge_Fentanex.ResetSN() WriteDataByLocalIdentifier", e);
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Exception in ECU_Gauge_Fentanex.ResetSN() WriteDataByLocalIdentifier", e);
                return false;
            }

            if (resp == null)
            {
                Logging.Log.Debug("Comm failure in ECU_Gauge_Fentanex.ResetSN().");
                Logging.Log.Debug("Service 0x3B(59) Request " + actuatorId + " 0x0");
                return false;
            }

            return true;
        }

        protected override void GetTestInfo()
        {
        }

        public override List<TroubleCode> GetTroubleCodes()
        {
            // This gauge never reports trouble codes; callers get null, not an empty list.
            return null;
        }

        public override byte[] RequestDataItem(DataItemDescriptor item)
        {
            byte[] data = null;

            // Broadcast items wait for a CAN frame at item.Address, and a timeout or error returns
            // null.
            if (item.Broadcast)
            {
                CANPacket resp = null;
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0,
                        () => { resp = CANSendAndWait(timeout, 0, null, item.Address); });
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("Error in Iso14229 RequestDataItem(). ", ex);
                }

                if (resp != null)
                {
                    data = new byte[resp.Payload.Length];
                    Array.Copy(resp.Payload, 0, data, 0, resp.Payload.Length);
                }
            }
            else
            {
                // The address must convert to a single byte. This conversion is outside the try,
                // so a value that does not fit throws to the caller.
                byte localIdentifier = Convert.ToByte(item.Address);

                Iso14229Packet resp = null;
                try
                {
                    // Reads by local identifier; any exception or a null response returns null,
                    // and otherwise the whole payload is copied out.
                    resp = Iso14229SendAndWait(timeout, 0, Iso14229Service.ReadDataByLocalIdentifier, localIdentifier);
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("Error in ECU_Gauge_Fentanex.RequestDataItem(). ", ex);
                    Logging.Log.Debug("Service 0x21(33) Request " + localIdentifier);
                    return null;
                }

                if (resp == null)
                {
                    return null;
                }

                data = new byte[resp.Payload.Length];
                Array.Copy(resp.Payload, 0, data, 0, resp.Payload.Length);
            }

            return data;
        }

        #region DataItems
        /// <summary>
        /// An item that throws is logged and skipped; the items after it are still read in this
        /// pass. Its LastUpdated is left alone, so it is due again next time.
        /// </summary>
        protected override void GetDataItemValues()
        {
            try
            {
                foreach (DataItemDescriptor tvi in _AllDataItems)
                {
                    if (tvi.Active)
                    {
                        TimeSpan span = new TimeSpan(DateTime.Now.Ticks - tvi.LastUpdated.Ticks);
                        // An item is refreshed once more than Interval milliseconds have passed
                        // since LastUpdated; with an interval of 1000, an item last updated 400 ms
                        // ago waits for a later pass.
                        if (span.TotalMilliseconds > tvi.Interval)
                        {
                            // Get the type information for the class used to display data items
                            Type t = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");

                            // Invoke a new instance of the class
                            object classInstance = Activator.CreateInstance(t, null);

                            // Get the type info for the function
                            System.Reflection.MethodInfo m = t.GetMethod(tvi.DisplayAsFunction);

                            // If the function is not found, invoke the base function
                            if (m == null)
                            {
                                m = t.GetMethod("GetDataItemValue");
                            }

                            try
                            {
                                m.Invoke(classInstance, new object[] { this, tvi, false });
                                tvi.LastUpdated = DateTime.Now;
                            }
                            catch (Exception iex)
                            {
                                Logging.Log.ErrorException("Error in GetDataItemValues()", iex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in GetDataItemValues()", ex);
            }
        }
        #endregion

        protected override void SetUniqueId(string id)
        {
            _uniqueId = id;
        }

        #region Unique ID
        protected override string GetUniqueIdItem()
        {
            try
            {
                int start;
                int length;

                // Column 1 of the row is passed to the text reader, column 2 gives the length and
                // column 5 the 1-based start.
                object[] ecuid = App.TheDataLayer.GetEcuIdRow(_uniqueItemReqId);

                if (!int.TryParse(ecuid[5].ToString(), out start))
                {
                    throw new System.FormatException("Start field invalid for ID=" + _uniqueItemReqId.ToString());
                }

                if (!int.TryParse(ecuid[2].ToString(), out length))
                {
                    throw new System.FormatException("DataLength field invalid for ID=" + _uniqueItemReqId.ToString());
                }
                // Converts the 1-based start to 0-based, so 5 becomes 4; zero or a negative value
                // becomes 0.
                start = (start > 0) ? start - 1 : 0;
                return new ECUIDItemDisplayAs().Text(_ecuid, ecuid[1].ToString(), start, length, 2, 300);
            }
            catch (System.Exception ex)
            {
                App.Log.ErrorException("Failed to get unique id item for ECU.", ex);
                return null;
            }
        }
        #endregion

        #region Gauge EPROM methods

        /// <summary>
        /// Writes byte i at address + i, so 8 bytes at 0x1400 cover 0x1400 through 0x1407. The
        /// first failure throws and leaves the bytes already written in place.
        /// </summary>
        private void gaugeWriteEpromBlock(uint address, byte[] data)
        {
            for (uint i = 0; i < data.Length; i++)
            {
                gaugeWriteEprom(address + i, data[i], true);
            }
        }

        private void gaugeWriteEprom(uint address, byte value, bool validate)
        {
            gaugeWriteEprom(address, value);

            // When validate is true, each byte costs one extra read request, and a mismatch
            // throws.
            if (validate && (gaugeReadEprom(address) != value))
            {
                throw new Exception("Write Gauge Eprom failed readback validation.");
            }
        }

        /// <summary>
        /// Writes a byte value to an address in the memory space addressable by gauge EPROM service.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="value"></param>
        private void gaugeWriteEprom(uint address, byte value)
        {
            Iso14229Packet rsp = null;
            // Only the low 16 bits of the address are sent, high byte first, so 0x1412 becomes
            // 0x14, 0x12, followed by the value and three 0xFF bytes.
            rsp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteMemoryByAddress, 
                new byte[] { (byte)((address >> 8) & 0xFF), (byte)(address & 0xFF), value, 0xFF, 0xFF, 0xFF });
            if (rsp == null)
            {
                throw new Exception("Write Gauge Eprom timed out.");
            }
        }

        private byte gaugeReadEprom(uint address)
        {
            Iso14229Packet rsp = null;
            // Sends the same two address bytes followed by four 0xFF bytes.
            rsp = Iso14229SendAndWait(1000, 0, Iso14229Service.ReadMemoryByAddress,
                new byte[] { (byte)((address >> 8) & 0xFF), (byte)(address & 0xFF), 0xFF, 0xFF, 0xFF, 0xFF });
            if (rsp == null)
            {
                throw new Exception("Read Gauge Eprom timed out.");
            }
            // The byte read is taken from payload index 2, so a reply shorter than three bytes
            // throws IndexOutOfRangeException.
            return rsp.Payload[2];
        }

        private byte[] gaugeReadEpromBlock(uint address, uint size)
        {
            byte[] data = new byte[size];
            // Makes one read request per byte, so a 17-byte block costs 17 round trips, and the
            // first timeout throws and discards what was already read.
            for (uint i = 0; i < size; i++)
            {
                data[i] = gaugeReadEprom(address + i);
            }
            return data;
        }

        #endregion //Gauge EPROM methods
    }
}
