/*
 * Drives diagnostics for one ECU over ISO 14229 on CAN. The constructor pulls descriptions, the
 * CAN id and a unique-id row id from App.TheDataLayer, and subscribes to device packets.
 * InitializeECUProtocol must run before the request methods so that Protocol and the packet
 * defaults are set. Each request wraps Iso14229SendAndWait in App.TheTool.SendAndWaitWithRetry,
 * then checks the reply for a negative acknowledgement. Trouble codes are cut from fixed 4-byte
 * records. Freeze-frame and live data items are decoded by calling, through reflection, methods
 * named in each item's DisplayAsFunction.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Threading;

using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;

namespace DealerDiagnosticSystem.Models.ECU
{
    public class ECU_SCM_Medallion : ECUBase, IDisposable
    {
        /// <summary>
        /// Static capability flags, so callers can read them without an instance.
        /// </summary>
        public static readonly Boolean ReflashSupported = true;
        public static readonly Boolean WriteDataSupported = false;

        /// <summary>
        /// Built through _ecuid on every read; nothing is cached in this class.
        /// </summary>
        public override Dictionary<string, string> ECUIDs
        {
            get
            {
                return _ecuid.GetECUIDList(false, -1);
            }
        }
        public override string TypeName { get; set; }

        /// <summary>
        /// Most requests here pass numRetries (0) to SendAndWaitWithRetry; ReadDtcInformation
        /// passes 2 instead. timeout is used only by the output-state test and broadcast data
        /// requests; the other calls pass literal 1000 or 2000.
        /// </summary>
        public const int numRetries = 0;
        public const int timeout = 250;

        /// <summary>
        /// Registers Device_DataReceived on the shared device at construction, so this instance
        /// receives device packets from then on. No protocol engine is created here; that waits for
        /// InitializeECUProtocol.
        /// </summary>
        public ECU_SCM_Medallion(EngineType enginetype, int ecuDBIdentifier, int accessLevel, int srcaddr, int destaddr)
        {
            // Medallion on CAN bus 0
            _ecuid = new ECUID(this);
            _canbus = BusNumber.Unknown;
            SourceAddress = srcaddr;
            DestinationAddress = destaddr;
            EngineType = enginetype;
            AccessLevel = accessLevel;
            ECUDBIdentifier = ecuDBIdentifier;
            _AllDataItems = new DataItemsCollection(ecuDBIdentifier, accessLevel);
            _TestDataItems = null;
            _FreezeFrameItems = new FreezeFrameItemsCollection(ecuDBIdentifier, accessLevel);
            ECUState = ECUStateEnum.ecustateUnknown;
            DataUpdateSuspended = false;
            Description = App.TheDataLayer.GetECUApplicationDescription(ECUDBIdentifier);
            IconFilename = App.TheDataLayer.GetECUApplicationIconFilename(ECUDBIdentifier);
            _canId = App.TheDataLayer.GetCanId(ecuDBIdentifier);
            // Column 7 of the ECU info row must convert to an int, or the constructor throws. The
            // value is the row id that GetUniqueIdItem looks up later.
            _uniqueItemReqId = Convert.ToInt32(App.TheDataLayer.GetEcuInfo(ecuDBIdentifier)[7]);

            _ecuDbId = ecuDBIdentifier;
            _application = ECUApplicationEnum.ecuHandlebar;
            Tool.Instance.Device.DataReceived += new EventHandler<PacketReceivedEventArgs>(Device_DataReceived);
        }

        /// <summary>
        /// Stamps the current tick count as last contact and starts a repeating timer that calls
        /// OnActivityTimer every ECU_ACTIVITY_CHECK_FREQ. It then gets an ISO 14229 engine on CAN1
        /// with 11-bit normal addressing and sets matching packet defaults, so later packets carry
        /// the same source and destination. Last, it creates the reflash helper.
        /// </summary>
        public override void InitializeECUProtocol()
        {
            try
            {
                _lastHeardFrom = Environment.TickCount;
                _activityTimer = new Timer(OnActivityTimer, null,
                    ECU_ACTIVITY_CHECK_FREQ, ECU_ACTIVITY_CHECK_FREQ);

                Protocol = App.TheTool.Device.GetProtocolEngine<Iso14229Engine>(new Iso14229Engine.EngineStartup(SourceAddress, DestinationAddress, AddressFormat.Normal11bit, BusNumber.CAN1));
                Iso14229Packet.ConfigureDefault(AddressFormat.Normal11bit, SourceAddress, DestinationAddress);

                _Reflash = new SCMReflash(this);
             }
             catch (Exception ex)
             {
                // The exact type is compared, so only a plain NullReferenceException is logged as
                // no communication. Nothing is rethrown, and any field after the failing step
                // keeps its earlier value.
                if (ex.GetType() == typeof(NullReferenceException))
                    Logging.Log.Debug("No comm ECU_SCM_Medallion.InitializeECUProtocol");
                else
                    Logging.Log.ErrorException("Error in InitializeECUProtocol() ECU_SCM_Medallion.", ex);
             }
        }

        /// <summary>
        /// Reads identifier 0xF1 0xEF and turns the reply into a map of id byte to text. The first
        /// two payload bytes are skipped, and the rest is split on '|'. Each entry's first two
        /// characters are a hex key and the remainder is the value; for example "0AABC|1F42" gives
        /// {0x0A: "ABC", 0x1F: "42"}.
        /// </summary>
        public Dictionary<byte, string> Get14229IdBlock(Boolean strict)
        {
            Iso14229Packet resp = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries,
                () =>
                {
                    resp = Iso14229SendAndWait(2000, 2, Iso14229Service.ReadDataByIdentifier, new byte[] { 0xf1, 0xef });
                });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in Get14229IdBlock(). ", ex);
            }
            // Fewer than 3 bytes means nothing follows the two skipped bytes, so null is returned
            // rather than an empty map.
            if (resp == null || resp.Payload.Length < 3) return null;
            byte[] idblock = new byte[resp.Payload.Length];
            Array.Copy(resp.Payload, 0, idblock, 0, resp.Payload.Length);

            Dictionary<byte, string> dict = new Dictionary<byte, string>();
            String[] stringVals = ExtensionMethods.ConvertByteArrayToString(idblock, 2, idblock.Length - 2).Split('|');
            foreach (String line in stringVals)
            {
                try
                {
                    // Entries shorter than two characters, such as the empty piece after a
                    // trailing '|', are skipped without error.
                    if (line.Length >= 2)
                    {
                        String idString = line.Substring(0, 2);
                        String theString = line.Substring(2, line.Length - 2);
                        byte idByte = Convert.ToByte(idString, 16);
                        dict.Add(idByte, theString);
                    }
                }
                catch (Exception ex)
                {
                    // Bad hex or a repeated id throws from Convert.ToByte or dict.Add. In strict
                    // mode that exception leaves the method; otherwise the entry is dropped and
                    // parsing goes on.
                    if (strict) throw ex;
                }
            }
            return dict;
        }

        public override String LookForVIN()
        {
            return _ecuid.LookForVIN();
        }

        public override String LookForModelNumber()
        {
            return _ecuid.LookForModelNumber();
        }

        /// <summary>
        /// Always reports "INVALID" without contacting the ECU.
        /// </summary>
        public override String CheckForNewValidECU()
        {
            return "INVALID";
        }

        /// <summary>
        /// True whenever any reply packet came back, including a negative reply with code 0x78. Any
        /// other negative reply throws inside the helper, which this catch turns into false. No
        /// reply also gives false.
        /// </summary>
        public override Boolean RunOutputStateTest(Int32 param1, Int32 param2, Int32 param3, Int32 param4)
        {
            Boolean retVal = false;
            try
            {
                if (RunOutputStateTestIso14229(param1, param2, param3, param4) == null) return false;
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
        /// Always false; nothing is sent.
        /// </summary>
        public override Boolean WriteModelNumber(String modelnumber)
        {
                return false;
        }

        public override Boolean ClearTroubleCodes()
        {
            Boolean retVal = false;
            try
            {
                // For destination address 2031, success is reported without sending a clear
                // request.
                if (DestinationAddress == 2031)
                {
                    retVal = true;
                }
                else
                {
                    retVal = Clear14229Codes() != null;
                }
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in ClearTroubleCodes()", ex);
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Does nothing; the constructor also leaves _TestDataItems null.
        /// </summary>
        protected override void GetTestInfo()
        {
        }

        /// <summary>
        /// If ReadDtcInformation throws, _TroubleCodes keeps its previous list. If no reply
        /// arrives, parseCodes returns null and _TroubleCodes becomes null.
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

        /// <summary>
        /// Sends ReadDTCInformation sub-function 0x02 with status mask 0x89 and allows 2 retries.
        /// Transport exceptions are only logged, so they show up as a null result.
        /// </summary>
        private Iso14229Packet ReadDtcInformation()
        {
            Iso14229Packet resp = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(2,
                () =>
                {
                    resp = Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDTCInformation, new byte[] { 0x02, 0x89 });
                });
            }
            catch (Exception ex) { Logging.Log.DebugException("Error in Iso14229Engine ReadDtcInformation(). Exception ", ex); }

            if (resp != null && resp.Service == Iso14229Service.NegativeAcknowlege)
            {
                 // This runs only for negative replies, so it throws unless payload byte 1 is
                 // 0x78. A 0x78 negative reply is returned to the caller as-is.
                 if (resp.Service != Iso14229Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
                 {
                    string err = "ReadDtcInformation was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in Iso14229Engine ReadDtcInformation(). " + err);
                    throw new Exception(err);
                }
            }
            return resp;
        }

        /// <summary>
        /// Builds the InputOutputControlByIdentifier payload from the four ints. For example,
        /// param1=0x1234 with param2=0 gives {0x12,0x34,0x00}. param1=0x1234, param2=3, param3=5
        /// and param4=0x0102 give {0x12,0x34,0x03,0x05,0x01,0x02}. Each cast keeps only the low 8
        /// bits, so bits above 16 in param1 or param4 are lost.
        /// </summary>
        private Iso14229Packet RunOutputStateTestIso14229(int param1, int param2, int param3, int param4)
        {
            Iso14229Packet resp = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries,
                () =>
                {
                    byte[] payloadBytes;
                    if (param2 == 0)
                    {
                        payloadBytes = new byte[] 
                        { 
                            (byte)(param1 >> 8), 
                            (byte)(param1 & 0xff), 
                            (byte)param2
                       };
                    }
                    else
                    {
                        payloadBytes = new byte[] 
                        { 
                            (byte)(param1 >> 8), 
                            (byte)(param1 & 0xff),
                            (byte)param2,
                            (byte)param3,
                            (byte)(param4 >> 8),
                            (byte)(param4 & 0xff)
                        };
                    }
                    resp = Iso14229SendAndWait(timeout, 0, Iso14229Service.InputOutputControlByIdentifier, payloadBytes);
                });
            }
            catch (Exception ex) { Logging.Log.DebugException("Error in RunOutputStateTestIso14229(). ", ex); }

            // Same negative-reply rule as ReadDtcInformation: only code 0x78 passes through, and
            // any other code throws to RunOutputStateTest.
            if (resp != null && resp.Service == Iso14229Service.NegativeAcknowlege)
            {
                if (resp.Service != Iso14229Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
                {
                    string err = "RunOutputStateTestIso14229 was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in RunOutputStateTestIso14229 " + err);
                    throw new Exception(err);
                }
            }
            return resp;
        }

        /// <summary>
        /// Sends ClearDiagnosticInformation with group 0xFFFFFF, the ISO 14229 value for all DTC
        /// groups. It returns null when no reply arrives.
        /// </summary>
        private Iso14229Packet Clear14229Codes()
        {
            Iso14229Packet resp = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries,
                () =>
                {
                    resp = Iso14229SendAndWait(2000, 0, Iso14229Service.ClearDiagnosticInformation, new byte[] { 0xFF, 0xFF, 0xFF });
                });
            }
            catch (Exception ex) { Logging.Log.DebugException("Error in Clear14229Codes(). ", ex); }

            if (resp != null && resp.Service == Iso14229Service.NegativeAcknowlege)
            {
                if (resp.Service != Iso14229Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
                {
                    string err = "ReadDtcInformation was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in Iso14229Packet ClearDiagnosticInformation " + err);
                    throw new Exception(err);
                }
            }

            return resp;
        }

        /// <summary>
        /// Cuts 4-byte records starting at payload index 2, and the loop bound admits complete
        /// records only. A 14-byte payload gives codes at 2, 6 and 10. A 13-byte payload gives
        /// codes at 2 and 6, and its last 3 bytes are ignored. A payload with no complete record
        /// gives an empty list.
        /// </summary>
        private List<TroubleCode> parseCodes(IPacket resp)
        {
            if (resp == null) return null;
            List<TroubleCode> tempList = new List<TroubleCode>();
            TroubleCode trc;
            for (int i = 2; i <= resp.Payload.Length - 4; i += 4 )
            {
                trc = new TroubleCode(i, resp.Payload, this);
                tempList.Add(trc);
            }
            return tempList;
        }

        /// <summary>
        /// Sends sub-function 0x03 and reads 4-byte records starting at index 1. Byte i+3 of each
        /// record becomes the dictionary key, and code "U3FFF" is left out. A 9-byte payload yields
        /// records at 1 and 5, keyed by bytes 4 and 8.
        /// </summary>
        public override Dictionary<Int32, TroubleCode> GetDTCSnapshotRecordList()
        {
            Iso14229Packet resp;
            Dictionary<int, TroubleCode> retVal = new Dictionary<int,TroubleCode>();
            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries,
                () =>
                {
                    resp = Iso14229SendAndWait(2000, 0, Iso14229Service.ReadDTCInformation, new byte[] { 0x03 });
                    for (int i = 1; i < resp.Payload.Length; i += 4)
                    {
                        TroubleCode trc = new TroubleCode(i, resp.Payload, this);
                        if (trc.CodeNumber != "U3FFF" )
                        {
                            int index = resp.Payload[i + 3];
                            // A repeated record number keeps the later code under that key. A
                            // short final record throws into the catch below, so the whole list
                            // comes back null.
                            retVal[index] = trc;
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
        /// Asks for one snapshot record and fills the list only when payload byte 1 matches
        /// recordNumber and the code at index 2 matches the given code. Otherwise the result is an
        /// empty list.
        /// </summary>
        public override List<FreezeFrameItem> GetDTCSnapshotRecord(int recordNumber, TroubleCode code)
        {
            Iso14229Packet resp = null;
            List<FreezeFrameItem> retVal = new List<FreezeFrameItem>();
            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries,
                () =>
                {
                    resp = Iso14229SendAndWait(2000, 0, Iso14229Service.ReadDTCInformation, new byte[] { 0x05, (byte)(recordNumber & 0xff) });

                    if (resp.Payload[1] == recordNumber)
                    {
                        TroubleCode respCode = new TroubleCode(2, resp.Payload, code.Ecu);
                        if (code.CodeNumber == respCode.CodeNumber)
                        {
                            // Data starts at index 7 as a run of 2-byte big-endian identifiers,
                            // each followed by that item's Size bytes. Bytes 0x12 0x34 give
                            // identifier 0x1234, and with Size 2 the next identifier starts 4
                            // bytes later.
                            for (int dsf = 7; dsf < resp.Payload.Length - 2; )
                            {
                                int dataIdentifier = (resp.Payload[dsf] << 8);
                                dataIdentifier |= resp.Payload[dsf + 1];

                                FreezeFrameItem sdi = code.Ecu.FreezeFrameItems.Find((item) => { return dataIdentifier == item.Address; });
                                // An identifier not in FreezeFrameItems ends the whole lambda,
                                // because its length can't be known. Items already added are still
                                // returned.
                                if (sdi == null)
                                {
                                    App.Log.Debug("Data item 0x" + dataIdentifier.ToString("X4") + " in dataSnapshot record does not exist.");
                                    return;
                                }
                                Byte[] data = new byte[sdi.Size];
                                Array.Copy(resp.Payload, dsf + 2, data, 0, data.Length);

                                // Looks up the decoder named by DisplayAsFunction on
                                // FreezeFrameDisplayAs and falls back to ConvertValue when that
                                // name isn't found. It passes the raw bytes, the item and true.
                                Type displayAsObject = Type.GetType("DealerDiagnosticSystem.Models.ECU.FreezeFrameDisplayAs");
                                object callBackObject = Activator.CreateInstance(displayAsObject);
                                var methodInfo = displayAsObject.GetMethod(sdi.DisplayAsFunction);
                                if (methodInfo == null) methodInfo = displayAsObject.GetMethod("ConvertValue");
                                methodInfo.Invoke(callBackObject, new object[] { data, sdi, true });

                                // The list holds the same instances that live in
                                // code.Ecu.FreezeFrameItems, not copies.
                                retVal.Add(sdi);
                                dsf += 2 + sdi.Size;
                            }
                        }
                    }
                    
                });
            }
            catch (Exception ex) 
            { 
                // Errors such as a short payload in Array.Copy are logged here, and whatever items
                // were collected so far are returned.
                Logging.Log.DebugException("Error in GetDTCSnapshotRecord(). ", ex);
            }
            return retVal;
        }

        /// <summary>
        /// Only broadcast items are served: a CAN request is sent with the item's address and the
        /// reply payload is copied. No reply returns null. Non-broadcast items throw
        /// ArgumentException, which this method does not catch.
        /// </summary>
        public override Byte[] RequestDataItem(DataItemDescriptor item)
        {
            Byte[] retVal = null;
            if (item.Broadcast == true)
            {
                CANPacket resp = null;
                try
                {
                    App.TheTool.SendAndWaitWithRetry(numRetries,
                    () =>
                    {
                        resp = CANSendAndWait(timeout, 0, null, item.Address);
                    });
                }
                catch (Exception ex) { Logging.Log.DebugException("Error in Iso14229 RequestDataItem(). ", ex); }
                if (resp != null)
                {
                    retVal = new byte[resp.Payload.Length];
                    Array.Copy(resp.Payload, 0, retVal, 0, resp.Payload.Length);
                }
            }
            else
            {
                throw new ArgumentException("EPS Gen5 does not currently support requested data items.");
            }
            return retVal;
        }

        /// <summary>
        /// One polling pass: each active item whose time since LastUpdated exceeds its Interval is
        /// refreshed. For example, with Interval 500, an item last updated 600 ms ago is read and
        /// one updated 400 ms ago is skipped.
        /// </summary>
        protected override void GetDataItemValues()
        {
            try
            {
                foreach (DataItemDescriptor item in _AllDataItems)
                {
                    if (item.Active)
                    {
                        TimeSpan timeSpan = new TimeSpan(DateTime.Now.Ticks - item.LastUpdated.Ticks);
                        if (timeSpan.TotalMilliseconds > item.Interval)
                        {
                            // The decoder is looked up by DisplayAsFunction, falling back to
                            // GetDataItemValue, and is called with (this, item, false). A failure
                            // to find or create DataItemDisplayAs happens outside the inner try,
                            // so it ends the whole pass through the outer catch.
                            Type displayAsObject = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
                            object callBackObject = Activator.CreateInstance(displayAsObject);
                            var methodInfo = displayAsObject.GetMethod(item.DisplayAsFunction);
                            if (methodInfo == null) methodInfo = displayAsObject.GetMethod("GetDataItemValue");
                            try
                            {
                                methodInfo.Invoke(callBackObject, new object[] { this, item, false });
                                // LastUpdated is set only after a successful invoke. An exception
                                // is logged by the inner catch; the rest of the pass goes on.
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

        /// <summary>
        /// Only stores the value; nothing is sent to the ECU.
        /// </summary>
        protected override void SetUniqueId(String id)
        {
            _uniqueId = id;
        }

        /// <summary>
        /// Reads the configured ID row: column 5 is a 1-based start, column 2 the length, and
        /// column 1 the item key passed to Text. A start of 3 becomes offset 2, and a start of 0 or
        /// less becomes 0.
        /// </summary>
        protected override string GetUniqueIdItem()
        {
            try
            {
                int start, len;
                object[] itemInfo = App.TheDataLayer.GetEcuIdRow(_uniqueItemReqId);
                // Non-numeric start or length throws FormatException, which the catch below turns
                // into a null result.
                if (!int.TryParse(itemInfo[5].ToString(), out start)) throw new FormatException("Start field invalid for ID=" + _uniqueItemReqId.ToString());
                if (!int.TryParse(itemInfo[2].ToString(), out len)) throw new FormatException("DataLength field invalid for ID=" + _uniqueItemReqId.ToString());
                start = (start > 0) ? start - 1 : 0;
                return new ECUIDItemDisplayAs().Text(_ecuid, itemInfo[1].ToString(), start, len, 2, 300);
            }
            catch (Exception ex)
            {
                App.Log.ErrorException("Failed to get unique id item for ECU.", ex);
                return null;
            }
        }
   }
}
