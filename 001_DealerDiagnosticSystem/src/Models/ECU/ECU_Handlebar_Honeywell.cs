/*
 * Runs diagnostics for one module over ISO 14229 on CAN1 with 11-bit normal addressing. The
 * constructor loads the module's settings from App.TheDataLayer and subscribes to the device's
 * DataReceived event. InitializeECUProtocol then starts the activity timer, gets the protocol
 * engine and creates the reflash helper. Requests go through App.TheTool.SendAndWaitWithRetry
 * around Iso14229SendAndWait. The private helpers turn a negative acknowledgement into an
 * exception unless its payload byte 1 is 0x78. The public overrides catch and log those exceptions
 * and report failure as false, null, an empty collection or the previous result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.J1939;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using Logging = DealerDiagnosticSystem.Logging;

namespace DealerDiagnosticSystem.Models.ECU
{
    public class ECU_Handlebar_Honeywell : ECUBase, IDisposable
    {
        /// <summary>
        /// Retry count passed to SendAndWaitWithRetry by every request here except
        /// ReadDtcInformation, which passes 2.
        /// </summary>
        public const int numRetries = 0;
        /// <summary>
        /// Timeout passed to Iso14229SendAndWait and CANSendAndWait by the output state test and by
        /// broadcast data item reads; the other requests pass 1000 or 2000.
        /// </summary>
        public const int timeout = 250;

        /// <summary>
        /// Last result of IdentityVerified; it is returned unchanged when no part number can be
        /// read, so it starts out false.
        /// </summary>
        private bool _identityVerified;

        public static readonly bool ReflashSupported = true;

        public static readonly bool WriteDataSupported = false;

        /// <summary>
        /// Rebuilt from _ecuid on every read with the arguments false and -1, so callers get a
        /// fresh dictionary each time.
        /// </summary>
        public override Dictionary<string, string> ECUIDs
        {
            get
            {
                return _ecuid.GetECUIDList(false, -1);
            }
        }

        public override string TypeName
        {
            get; set;
        }

        /// <summary>
        /// _ecuid is created first because it is given this instance; every later lookup is keyed
        /// by ecuDBIdentifier. There are no test data items, and GetTestInfo is empty to match.
        /// </summary>
        public ECU_Handlebar_Honeywell(EngineType enginetype, int ecuDBIdentifier, int accessLevel, int srcaddr, int destaddr)
        {
            _ecuid = new ECUID(this);
            _canbus = BusNumber.Unknown;
            SourceAddress = srcaddr;
            DestinationAddress = destaddr;
            EngineType = enginetype;
            AccessLevel = accessLevel;
            ECUDBIdentifier = ecuDBIdentifier;

            // Use extra initialization data
            _AllDataItems = new DataItemsCollection(ecuDBIdentifier, accessLevel);
            _TestDataItems = null;
            _FreezeFrameItems = new FreezeFrameItemsCollection(ecuDBIdentifier, accessLevel);

            ECUState = ECUStateEnum.ecustateUnknown;
            DataUpdateSuspended = false;
            Description = App.TheDataLayer.GetECUApplicationDescription(ECUDBIdentifier);
            IconFilename = App.TheDataLayer.GetECUApplicationIconFilename(ECUDBIdentifier);

            _canId = App.TheDataLayer.GetCanId(ecuDBIdentifier);
            // Element 7 of the ECU info row is the ECU ID row number that GetUniqueIdItem later
            // reads; a row with fewer elements throws here.
            _uniqueItemReqId = Convert.ToInt32(((object[])App.TheDataLayer.GetEcuInfo(ecuDBIdentifier))[7]);
            _ecuDbId = ecuDBIdentifier;
            _application = ECUApplicationEnum.ecuHandlebar;

            ((IComLink)Tool.Instance.Device).DataReceived += Device_DataReceived;
        }

        /// <summary>
        /// Stamps the last-heard time before the activity timer starts, so the first check does not
        /// see a stale value. It then sets Protocol and the default packet addressing from
        /// SourceAddress and DestinationAddress, and builds the reflash helper.
        /// </summary>
        public override void InitializeECUProtocol()
        {
            try
            {
                _lastHeardFrom = Environment.TickCount;

                _activityTimer = new Timer(OnActivityTimer, null, ECU_ACTIVITY_CHECK_FREQ, ECU_ACTIVITY_CHECK_FREQ);

                //Set Module variables
                Protocol = ((IComLink)App.TheTool.Device).GetProtocolEngine<Iso14229Engine>(new Iso14229Engine.EngineStartup(SourceAddress, DestinationAddress, AddressFormat.Normal11bit, BusNumber.CAN1));
                Iso14229Packet.ConfigureDefault(AddressFormat.Normal11bit, SourceAddress, DestinationAddress);

                _Reflash = new HoneywellHandlebarReflash(this);
            }
            catch (Exception ex)
            {
                // The type is compared exactly, so only a plain NullReferenceException is treated
                // as "no comm" and logged at debug level. Whichever step throws, the steps after
                // it are skipped; for example, _Reflash stays unset if the engine lookup fails.
                if (ex.GetType() == typeof(NullReferenceException))
                {
                    Logging.Log.Debug("No comm ECU_Handlebar_Honeywell.InitializeECUProtocol");  //Log debug.
                }
                else
                {
                    Logging.Log.ErrorException("Error in InitializeECUProtocol() ECU_Handlebar_Honeywell.", ex);  //Log Error.
                }
            }
        }

        /// <summary>
        /// Sends ReadDataByLocalIdentifier with bytes 0xF1 0xEF. Payload bytes 0 and 1 are skipped,
        /// and the rest is read as text fields split on '|'. Each field's first two characters are
        /// a hex id and the remaining characters are its value; for example, "01ABC|0FX" gives
        /// {0x01: "ABC", 0x0F: "X"}. If there is no response, the send throws, or the payload is
        /// under 3 bytes, the result is null.
        /// </summary>
        public Dictionary<byte, string> Get14229IdBlock(bool strict)
        {
            Iso14229Packet resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () => resp = Iso14229SendAndWait(2000, 2, Iso14229Service.ReadDataByLocalIdentifier, 0xF1, 0xEF));
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in Get14229IdBlock(). ", ex);
            }

            if (resp == null || resp.Payload.Length < 3)
            {
                return null;
            }

            byte[] payload = new byte[resp.Payload.Length];
            Array.Copy(resp.Payload, 0, payload, 0, resp.Payload.Length);

            Dictionary<byte, string> list = new Dictionary<byte, string>();
            // An empty text or trailing '|' produces fields shorter than 2 characters, which are
            // skipped without error.
            string[] strings = ExtensionMethods.ConvertByteArrayToString(payload, 2, payload.Length - 2).Split(new[] { '|' });
            foreach (string s in strings)
            {
                try
                {
                    if (s.Length >= 2)
                    {
                        string index = s.Substring(0, 2);
                        string value = s.Substring(2, s.Length - 2);
                        byte id = Convert.ToByte(index, 16);
                        list.Add(id, value);
                    }
                }
                catch (Exception ex)
                {
                    // Bad hex or a repeated id throws inside the loop. When strict, the exception
                    // leaves this method, because the outer try covers only the send. Otherwise
                    // that field is dropped and parsing goes on.
                    if (strict)
                    {
                        throw ex;
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Reads the part number stored under "MakeFromPartNumber". The seven listed part numbers
        /// and an empty string give false, and any other value gives true. Any exception also gives
        /// false.
        /// </summary>
        public override bool IdentityVerified()
        {
            try
            {
                string Hardware_PN = _ecuid.GetECUIDValueByDescription("MakeFromPartNumber", 1);
                if (Hardware_PN != null)
                {
                    if (Hardware_PN.Equals("0405-429") || Hardware_PN.Equals("0405-434") || Hardware_PN.Equals("0405-478") || Hardware_PN.Equals("0405-479") || Hardware_PN.Equals("0405-480") || Hardware_PN.Equals("0405-481") || Hardware_PN.Equals("0405-532"))
                    {
                        _identityVerified = false;
                    }
                    else if (Hardware_PN.Length > 0)
                    {
                        _identityVerified = true;
                    }
                    else
                    {
                        _identityVerified = false;
                    }
                }
                

            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in IdentityVerified() ISO Gen5.", ex);  //Log Error.
                _identityVerified = false;
            }

            return _identityVerified;
        }


        public override string LookForVIN()
        {
            return _ecuid.LookForVIN();
        }


        public override string LookForModelNumber()
        {
            return _ecuid.LookForModelNumber();
        }

        /// <summary>
        /// Always reports "INVALID", whatever the module answers.
        /// </summary>
        public override string CheckForNewValidECU()
        {
            return "INVALID";
        }





        // optional abstract functions for ECUBase
        public override bool RunOutputStateTest(int param1, int param2, int param3, int param4)
        {
            bool retVal = false;
            try
            {
                // An exception thrown by the helper, for a NACK or a failed send, is what turns
                // this into false; a response that is null or 0x78 still returns true.
                RunOutputStateTestIso14229(param1, param2, param3, param4);
                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in RunOutputStateTest()", ex);
                retVal = false;
            }

            return retVal;
        }
        /// <summary>
        /// Always fails without sending anything, in line with WriteDataSupported being false.
        /// </summary>
        public override bool WriteModelNumber(string modelnumber)
        {
            return false;

        }

        public override bool ClearTroubleCodes()
        {
            bool retVal = false;
            try
            {
                // For destination 0x7EF nothing is sent and success is reported. For any other
                // address, a NACK or send failure thrown from Clear14229Codes turns the result
                // into false.
                if (DestinationAddress == 0x7EF)
                {
                    // These modules does not have permission to clear trouble codes.
                    retVal = true;
                }
                else
                {
                            Clear14229Codes();
                            retVal = true;
                }
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in ClearTroubleCodes()", ex);
                retVal = false;
            }
            return retVal;
        }

        protected override void GetTestInfo()
        {
        }

        /// <summary>
        /// If reading or parsing throws, the previous _TroubleCodes is returned unchanged. A null
        /// response from ReadDtcInformation makes parseCodes return null, which replaces the stored
        /// list.
        /// </summary>
        public override List<TroubleCode> GetTroubleCodes()
        {
            try
            {
                Iso14229Packet resp = ReadDtcInformation();
                _TroubleCodes = parseCodes(resp);
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in GetTroubleCodes(). ", ex);
            }
            return _TroubleCodes;
        }

        private Iso14229Packet ReadDtcInformation()
        {
            Iso14229Packet resp = null;

            try
            {
                // Reads DTCs by status mask, sub-function 0x02 with mask 0x89, and is the only
                // request here allowed 2 retries. A failed send is logged and leaves resp null
                // instead of throwing.
                App.TheTool.SendAndWaitWithRetry(2, () => resp = Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDTCInformation, 0x02, 0x89));//Try to read x02PendingDTCReport
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in Iso14229Engine ReadDtcInformation(). Exception ", ex);
            }

            // A negative response whose payload byte 1 is 0x78 is handed back like any other
            // response. Any other negative response is logged and thrown as an exception.
            if (resp != null && resp.Service == Iso14229Service.NegativeAcknowlege)
            {
                if (resp.Service != Iso14229Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
                {
                    String message = "ReadDtcInformation was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in Iso14229Engine ReadDtcInformation(). " + message);
                    throw new Exception(message);
                }
            }
            return resp;
        }

        /// <summary>
        /// Builds the InputOutputControlByLocalIdentifier payload. The identifier param1 goes high
        /// byte first. With param2 0 the payload is just the identifier plus a 0 byte. Otherwise
        /// the low bytes of param2 and param3 follow, then param4 high byte first. For example,
        /// 0x1234, 3, 1, 500 sends 12 34 03 01 01 F4. Values wider than their slot are cut down, so
        /// a param3 of 300 is sent as 0x2C.
        /// </summary>
        private Iso14229Packet RunOutputStateTestIso14229(int param1, int param2, int param3, int param4)
        {
            Iso14229Packet resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    byte[] payload;

                    if (param2 == 0)
                    {
                        payload = new[] { (byte)(param1 >> 8), (byte)(param1 & 0xff), (byte)(param2) };
                    }
                    else
                    {
                        payload = new[] { (byte)(param1>>8), (byte)(param1&0xff), (byte)(param2), (byte)(param3), (byte)(param4>>8), (byte)(param4&0xff) };
                    }

                    resp = Iso14229SendAndWait(timeout, 0, Iso14229Service.InputOutputControlByLocalIdentifier, payload);
                });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in RunOutputStateTestIso14229(). ", ex);
                // Rethrown after logging so that RunOutputStateTest reports false on a failed
                // send.
                throw;
            }

            if (resp != null && resp.Service == Iso14229Service.NegativeAcknowlege)
            {
                if (resp.Service != Iso14229Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
                {
                    String message = "RunOutputStateTestIso14229 was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in RunOutputStateTestIso14229 " + message);
                    throw new Exception(message);
                }
            }
            return resp;
        }

        private Iso14229Packet Clear14229Codes()
        {
            Iso14229Packet resp = null;

            try
            {

                // Clears every DTC group with 0xFFFFFF. Send failures and NACKs other than 0x78
                // leave as exceptions, which makes ClearTroubleCodes return false.
                App.TheTool.SendAndWaitWithRetry(numRetries, () => resp = Iso14229SendAndWait(2000, 0, Iso14229Service.ClearDiagnosticInformation, 0xFF, 0xFF, 0xFF));

            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in Clear14229Codes(). ", ex);
                throw;
            }

            if (resp != null && resp.Service == Iso14229Service.NegativeAcknowlege)
            {
                if (resp.Service != Iso14229Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
                {
                    String message = "ReadDtcInformation was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in Iso14229Packet ClearDiagnosticInformation " + message);
                    throw new Exception(message);
                }
            }

            return resp;
        }

        /// <summary>
        /// Returns null for no response. Otherwise it cuts the payload into 4-byte records starting
        /// at index 2 and keeps only complete ones. For a payload of 11 bytes, records start at 2
        /// and 6, and bytes 10 onward are ignored. Any payload shorter than 6 bytes gives an empty
        /// list.
        /// </summary>
        private List<TroubleCode> parseCodes(IPacket resp)
        {
            if (resp == null)
            {
                return null;
            }
            List<TroubleCode> list = new List<TroubleCode>();

            for (int i = 2; i <= resp.Payload.Length - 4; i += 4)
            {
                TroubleCode tempDTC = new TroubleCode(i, resp.Payload, this);
                list.Add(tempDTC);
            }
            return list;
        }

        /// <summary>
        /// Requests sub-function 0x03, the list of snapshot record numbers, and drops codes read as
        /// "U3FFF". Any exception that reaches the catch makes the method return null, even if
        /// entries were already added to the dictionary.
        /// </summary>
        public override Dictionary<int, TroubleCode> GetDTCSnapshotRecordList()
        {
            Iso14229Packet resp;

            Dictionary<int, TroubleCode> retVal = new Dictionary<int, TroubleCode>();

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    resp = Iso14229SendAndWait(2000, 0, Iso14229Service.ReadDTCInformation, 0x03);

                    // Records here start at index 1 and step by 4, so byte i+3 of each record is
                    // used as the snapshot record number and becomes the dictionary key. A
                    // repeated record number keeps the later code under that key, so the rest of
                    // the list is kept.
                    for (int i = 1; i < resp.Payload.Length; i += 4)
                    {
                        TroubleCode tempDTC = new TroubleCode(i, resp.Payload, this);
                        if (tempDTC.CodeNumber != "U3FFF")
                        {
                            int ffr = resp.Payload[i + 3];

                            retVal[ffr] = tempDTC;
                        }
                    }
                });

            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in GetDTCSnapshotRecordList14229(). ", ex);
                return null;
            }

            return retVal;
        }

        /// <summary>
        /// Requests sub-function 0x05 with only the low byte of recordNumber. Items are parsed only
        /// when payload byte 1 equals recordNumber and the code at index 2 matches code.CodeNumber,
        /// so any number above 255 gives an empty list. Exceptions are logged, and the items
        /// collected so far are still returned.
        /// </summary>
        public override List<FreezeFrameItem> GetDTCSnapshotRecord(int recordNumber, TroubleCode code)
        {
            Iso14229Packet resp = null;

            List<FreezeFrameItem> retVal = new List<FreezeFrameItem>();

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    resp = Iso14229SendAndWait(2000, 0, Iso14229Service.ReadDTCInformation, 0x05, (byte)(recordNumber & 0xff));

                    if (resp.Payload[1] == recordNumber)
                    {
                        TroubleCode tempDTC = new TroubleCode(2, resp.Payload, code.Ecu);
                        if (code.CodeNumber == tempDTC.CodeNumber)
                        {
                            // From index 7, each entry is a two-byte identifier, high byte first,
                            // followed by item.Size data bytes. For example, 0x01 0x2C looks up
                            // Address 0x012C and then moves i forward by 2 + Size. Parsing stops
                            // once fewer than 3 bytes remain.
                            for (int i = 7; i < resp.Payload.Length - 2; )
                            {
                                int dataIdentifier = resp.Payload[i] << 8;
                                dataIdentifier |= resp.Payload[i + 1];

                                FreezeFrameItem item = code.Ecu.FreezeFrameItems.Find(x => dataIdentifier == x.Address);

                                if (item == null)
                                {
                                    App.Log.Debug("Data item 0x" + dataIdentifier.ToString("X4") + " in dataSnapshot record does not exist.");
                                    // This ends the whole parse, not just this entry, because an
                                    // unknown identifier gives no size to skip by; items already
                                    // added are kept.
                                    return;
                                }

                                byte[] data = new byte[item.Size];
                                Array.Copy(resp.Payload, i + 2, data, 0, data.Length);

                                // The conversion method is found by the item's DisplayAsFunction
                                // name, with ConvertValue used when no method has that name. The
                                // object added to the list is the same one held in
                                // FreezeFrameItems, not a copy.
                                Type type = Type.GetType("DealerDiagnosticSystem.Models.ECU.FreezeFrameDisplayAs");
                                object typeInst = Activator.CreateInstance(type);
                                System.Reflection.MethodInfo toCall = type.GetMethod(item.DisplayAsFunction);
                                if (toCall == null)
                                {
                                    toCall = type.GetMethod("ConvertValue");
                                }

                                // Call the Display As function
                                toCall.Invoke(typeInst, new object[] { data, item, true });

                                // Add the item to the return list
                                retVal.Add(item);

                                // Move the index based on item size.
                                i += 2 + item.Size;
                            }
                        }
                    }
                });

            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in GetDTCSnapshotRecord(). ", ex);
            }

            return retVal;
        }


        /// <summary>
        /// Only broadcast items can be read: their address is passed to CANSendAndWait, and a copy
        /// of the payload is returned. If there is no response or the send throws, the result is
        /// null. Non-broadcast items always throw ArgumentException.
        /// </summary>
        public override byte[] RequestDataItem(DataItemDescriptor item)
        {
            byte[] retval = null;

            if (item.Broadcast)
            {
                CANPacket resp = null;

                try
                {
                    App.TheTool.SendAndWaitWithRetry(numRetries, () => resp = CANSendAndWait(timeout, 0, null, item.Address));
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("Error in Iso14229 RequestDataItem(). ", ex);
                }

                if (resp != null)
                {
                    retval = new byte[resp.Payload.Length];
                    Array.Copy(resp.Payload, 0, retval, 0, resp.Payload.Length);
                }
            }
            else
            {
				throw new ArgumentException("EPS Gen5 does not currently support requested data items.");
            }
            return retval;
        }

        /// <summary>
        /// Refreshes each active item once more than Interval milliseconds have passed since its
        /// last update; for example, with Interval 500, an item updated 600 ms ago is read again.
        /// The reader is the DataItemDisplayAs method named by DisplayAsFunction, with
        /// GetDataItemValue used when no method has that name.
        /// </summary>
        protected override void GetDataItemValues()
        {
            try
            {

                foreach (DataItemDescriptor item in _AllDataItems)
                {
                    if (item.Active)
                    {
                        TimeSpan timeSince = new TimeSpan(DateTime.Now.Ticks - item.LastUpdated.Ticks);

                        if (timeSince.TotalMilliseconds > item.Interval)
                        {
                            Type type = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
                            object typeInst = Activator.CreateInstance(type);
                            System.Reflection.MethodInfo toCall = type.GetMethod(item.DisplayAsFunction);
                            if (toCall == null)
                            {
                                // default
                                toCall = type.GetMethod("GetDataItemValue");
                            }

                            // Call the Display As function
                            try
                            {
                                // LastUpdated is set only when the call succeeds, so a failing
                                // item is tried again on the next pass, while other items still
                                // update.
                                toCall.Invoke(typeInst, new object[] { this, item, false });

                                // Set the last updated time
                                item.LastUpdated = DateTime.Now;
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

        protected override void SetUniqueId(string id)
        {
            _uniqueId = id;
        }

        /// <summary>
        /// Reads the ECU ID row chosen in the constructor. Column 5 is the start, which is 1-based
        /// and turned 0-based (3 becomes 2, and 0 or below becomes 0). Column 2 is the length and
        /// column 1 is the name passed to Text. A field that does not parse, or any other failure,
        /// is logged and gives null.
        /// </summary>
        protected override string GetUniqueIdItem()
        {
            try
            {
                int startIndex;
                int length;               
                object[] row = App.TheDataLayer.GetEcuIdRow(_uniqueItemReqId);
                if (!int.TryParse(row[5].ToString(), out startIndex))
                {
                    throw new FormatException("Start field invalid for ID=" + _uniqueItemReqId);
                }
                if (!int.TryParse(row[2].ToString(), out length))
                {
                    throw new FormatException("DataLength field invalid for ID=" + _uniqueItemReqId);
                }

                startIndex = startIndex > 0 ? startIndex - 1 : 0;

                return new ECUIDItemDisplayAs().Text(_ecuid, row[1].ToString(), startIndex, length, 2, 300);
            }
            catch (Exception ex)
            {
                App.Log.ErrorException("Failed to get unique id item for ECU.", ex);
                return null;
            }
        }
    }
}
