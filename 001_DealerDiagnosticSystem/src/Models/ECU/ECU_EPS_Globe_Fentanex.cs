/*
 * Represents one power-steering ECU that the diagnostic tool reaches through ISO 14229 requests on
 * CAN bus 3, plus broadcast CAN frames for live data. The constructor loads the description, icon,
 * CAN id and unique-id row reference from App.TheDataLayer using the database identifier, and
 * subscribes to the device's DataReceived event. InitializeECUProtocol then starts the activity
 * timer, obtains the Iso14229Engine, sets default packet addressing and creates the reflash
 * helper. Trouble codes flow from ReadDtcInformation through parseCodes into _TroubleCodes. Polled
 * data items are refreshed by GetDataItemValues, which dispatches by reflection to
 * DataItemDisplayAs, and RequestDataItem serves only broadcast items.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using Logging = DealerDiagnosticSystem.Logging;

namespace DealerDiagnosticSystem.Models.ECU
{
    public class ECU_EPS_Globe_Fentanex : ECUBase
    {
        public const int numRetries = 0;
        /// <summary>
        /// Timeout passed to CANSendAndWait in RequestDataItem; the ISO 14229 requests in this
        /// class pass their own literal timeouts instead.
        /// </summary>
        public const int timeout = 250;
        public static readonly bool ReflashSupported = true;// true if ECU_EPS_Globe_ISO is a reflash device
        public static readonly bool WriteDataSupported = true;

        public override Dictionary<string, string> ECUIDs
        {
            get
            {
                // Built from _ecuid on every get rather than cached, so each read reflects the
                // ECUID object's current state.
                return _ecuid.GetECUIDList(false, -1);
            }
        }

        /// <summary>
        /// Configuration type of this ECU.
        /// </summary>
        public override string TypeName { get; set; }
        public ECU_EPS_Globe_Fentanex(EngineType enginetype, int ecuDBIdentifier, int accessLevel, int srcaddr, int destaddr)
        {
            _ecuid = new ECUID(this);
            _canbus = BusNumber.Unknown;

            SourceAddress = srcaddr;
            DestinationAddress = destaddr;
            EngineType = enginetype;
            AccessLevel = accessLevel;
            ECUDBIdentifier = ecuDBIdentifier;            

            // Data items are loaded for this database id filtered by the same access level, so a
            // lower access level can yield fewer items to poll.
            _AllDataItems = new DataItemsCollection(ecuDBIdentifier, accessLevel);
            _TestDataItems = null;

            this.ECUState = ECUStateEnum.ecustateUnknown;
            DataUpdateSuspended = false;
            Description = App.TheDataLayer.GetECUApplicationDescription(ECUDBIdentifier);
            IconFilename = App.TheDataLayer.GetECUApplicationIconFilename(ECUDBIdentifier);
            _canId = App.TheDataLayer.GetCanId(ecuDBIdentifier);
            // Element 7 of the ECU info row is the id of the row that GetUniqueIdItem later reads;
            // Convert.ToInt32 throws here if that column is not numeric text, which aborts
            // construction.
            _uniqueItemReqId = Convert.ToInt32(App.TheDataLayer.GetEcuInfo(ecuDBIdentifier)[7]);
            _ecuDbId = ecuDBIdentifier;
            _application = ECUApplicationEnum.ecuPowerSteering;

            // Subscribing ties this instance to the shared device for as long as the subscription
            // stays, so the handler runs for every frame the device reports.
            Tool.Instance.Device.DataReceived += Device_DataReceived;
        }

        public override void InitializeECUProtocol()
        {
            try
            {
                // Seeding the last-heard tick count before the timer starts gives the first
                // activity check a current starting point.
                _lastHeardFrom = Environment.TickCount;

                // Start the timer that periodically checks to see if the ECU has been heard from lately
                _activityTimer = new System.Threading.Timer(OnActivityTimer, null, ECU_ACTIVITY_CHECK_FREQ, ECU_ACTIVITY_CHECK_FREQ);

                // The bus is fixed to CAN3 here, while _canbus keeps the Unknown value set in the
                // constructor.
                Protocol = App.TheTool.Device.GetProtocolEngine<Iso14229Engine>(new Iso14229Engine.EngineStartup(
                    SourceAddress, DestinationAddress, AddressFormat.Normal11bit, BusNumber.CAN3));

                Iso14229Packet.ConfigureDefault(AddressFormat.Normal11bit, SourceAddress, DestinationAddress);
                _Reflash = new DealerDiagnosticSystem.Model.ECU.FentanexEPSReflash(this);
                
            }
            catch (Exception ex)
            {
                // A NullReferenceException is treated as the no-communication case and logged only
                // at debug level. Nothing is rethrown, so a failed start leaves Protocol and
                // _Reflash at their earlier values without telling the caller.
                if (ex.GetType() == typeof(System.NullReferenceException))
                {
                    Logging.Log.Debug("No comm ECU_EPS_Globe_ISO_Gen5.InitializeECUProtocol");
                }
                else
                {
                    Logging.Log.ErrorException("Error in InitializeECUProtocol() ECU_EPS_Globe_ISO_Gen5.", ex);
                }
            }
        }

        /// <summary>
        /// Sends CommunicationControl request to the ECU to start broadcasting data.
        /// </summary>
        public override void StartBroadcast()
        {
            try
            {
                // CommunicationControl with sub-function 0x00 (enable receive and transmit) for
                // communication type 0x01 (normal messages); failures are only logged at debug
                // level.
                Iso14229SendAndWait(2000, 2, Iso14229Service.CommunicationControl, new byte[] { 0x00, 0x01 });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in StartBroadcast(). ", ex);
            }
        }

        /// <summary>
        /// Sends CommunicationControl request to the ECU to stop broadcasting data.
        /// </summary>
        public override void StopBroadcast()
        {
            try
            {
                // Sub-function 0x03 disables receive and transmit for the same communication type
                // that StartBroadcast enables.
                Iso14229SendAndWait(2000, 2, Iso14229Service.CommunicationControl, new byte[] { 0x03, 0x01 });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in StopBroadcast(). ", ex);
            }
        }

        /// <summary>
        /// Reads identifier 0xF1F0, skips the first two payload bytes and splits the rest on '|'.
        /// Each piece is a two-character hex key followed by its value, so "0AABC|1Fxyz" gives
        /// {0x0A: "ABC", 0x1F: "xyz"}. Pieces shorter than two characters are always skipped. A bad
        /// hex key or a duplicate key throws only when strict is true and is otherwise skipped. A
        /// missing response or a payload under three bytes returns null.
        /// </summary>
        public Dictionary<byte, string> Get14229IdBlock(bool strict)
        {
            Iso14229Packet rsp = null;
            try
            {
                rsp = Iso14229SendAndWait(2000, 2, Iso14229Service.ReadDataByIdentifier, (byte)0xF1, (byte)0xF0);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in Get14229IdBlock(). ", ex);
            }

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

        /// <summary>
        /// Always reports "INVALID", whatever the ECU answers.
        /// </summary>
        public override string CheckForNewValidECU()
        {
            return "INVALID";
        }
        public override bool RunOutputStateTest(int param1, int param2, int param3, int param4)
        {
            return false;
        }


        public override bool WriteModelNumber(string modelnumber)
        {
            return false;
        }

        public override bool ClearTroubleCodes()
        {
            bool reqSuccess = false;
            
            try
            {
                // Destination 0x7EF reports success without sending any request.
                if (DestinationAddress == 0x7EF)
                {
                    reqSuccess = true;
                }
                else
                {
                    // Success means a non-null response. A NAK other than 0x78 throws from
                    // Clear14229Codes and becomes false in the catch below.
                    reqSuccess = Clear14229Codes() != null;
                }
            }           
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in ClearTroubleCodes()", ex);
                reqSuccess = false;
            }

            return reqSuccess;
        }

        protected override void GetTestInfo()
        {
        }

        /// <summary>
        /// If the read throws, _TroubleCodes keeps the previous list. If the read returns no
        /// response, parseCodes yields null and that null replaces the list.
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
        /// Requests sub-function 0x02 (report DTCs by status mask) with status mask 0x89. A NAK
        /// with code 0x78 is passed back to the caller instead of throwing.
        /// </summary>
        private Iso14229Packet ReadDtcInformation()
        {
            Iso14229Packet resp = null;
            try
            {
                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDTCInformation,
                    new byte[] { 0x02, 0x89});
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in Iso14229Engine ReadDtcInformation(). Exception ", ex);
            }

            if (resp != null && resp.Service == Iso14229Service.NegativeAcknowlege)
            {
                if (resp.Service != Iso14229Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
                {
                    string errString = "ReadDtcInformation was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in Iso14229Engine ReadDtcInformation(). " + errString);
                    throw new Exception(errString);
                }
            }

            return resp;
        }

        private Iso14229Packet Clear14229Codes()
        {
            Iso14229Packet resp = null;
            try
            {
                // Group 0xFFFFFF asks the ECU to clear every DTC group.
                resp = Iso14229SendAndWait(2000, 0, Iso14229Service.ClearDiagnosticInformation,
                    new byte[] { 0xFF, 0xFF, 0xFF });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in Clear14229Codes(). ", ex);
            }

            if (resp != null && resp.Service == Iso14229Service.NegativeAcknowlege)
            {
                if (resp.Service != Iso14229Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
                {
                    string errString = "ReadDtcInformation was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in Iso14229Packet ClearDiagnosticInformation " + errString);
                    throw new Exception(errString);
                }
            }

            return resp;
        }

        /// <summary>
        /// Records are 4 bytes starting at payload index 2, and a trailing partial record is
        /// ignored. A 10-byte payload gives records at 2 and 6; a 9-byte payload gives only the one
        /// at 2, because 6 &gt; 9 - 4.
        /// </summary>
        private List<TroubleCode> parseCodes(IPacket resp)
        {
            if (resp == null) return null;
            List<TroubleCode> tc = new List<TroubleCode>();
            //data, 2-5, 6-9 etc
            for (int i = 2; i <= resp.Payload.Length - 4; i += 4)
            {
                TroubleCode t = new TroubleCode(i, resp.Payload, this);
                tc.Add(t);
            }
            return tc;
        }

        public override byte[] RequestDataItem(DataItemDescriptor item)
        {
            byte[] data = null;

            // Only broadcast items are served. The payload of the CAN frame received for
            // item.Address is copied out, and a timeout or error returns null.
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
                // Non-broadcast items always throw, so callers must not ask this ECU for them.
                throw new ArgumentException("EPS Gen1 does not support requested data items.");
            }

            return data;
        }

        protected override void SetUniqueId(string id)
        {
            _uniqueId = id;
        }

        /// <summary>
        /// An item that throws is logged and skipped; the items after it are still read in this
        /// pass.
        /// </summary>
        protected override void GetDataItemValues()
        {
            try
            {
                foreach (DataItemDescriptor tvi in _AllDataItems)
                {
                    if (tvi.Active)
                    {
                        // An item is due once more than Interval milliseconds have passed since
                        // LastUpdated. For example, an interval of 500 with the last update 600 ms
                        // ago is refreshed in this pass.
                        TimeSpan span = new TimeSpan(DateTime.Now.Ticks - tvi.LastUpdated.Ticks);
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
                                // The invoked method receives this ECU, the item and false.
                                // LastUpdated is set only after it returns, so an item that throws
                                // is due again on the next pass.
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

        protected override string GetUniqueIdItem()
        {
            try
            {
                int start;
                int length;

                // Columns used from the row: 1 is passed to the text reader, 2 is the data length
                // and 5 is the start position.
                object[] ecuid = App.TheDataLayer.GetEcuIdRow(_uniqueItemReqId);

                if (!int.TryParse(ecuid[5].ToString(), out start))
                {
                    throw new System.FormatException("Start field invalid for ID=" + _uniqueItemReqId.ToString());
                }

                if (!int.TryParse(ecuid[2].ToString(), out length))
                {
                    throw new System.FormatException("DataLength field invalid for ID=" + _uniqueItemReqId.ToString());
                }
                // The stored start is 1-based and is converted to 0-based, so "3" becomes 2; zero
                // or a negative value becomes 0.
                start = (start > 0) ? start - 1 : 0;
                return new ECUIDItemDisplayAs().Text(_ecuid, ecuid[1].ToString(), start, length, 2, 300);
            }
            catch (System.Exception ex)
            {
                // Any failure, including a missing row or a bad column, is logged and gives null
                // instead of an id.
                App.Log.ErrorException("Failed to get unique id item for ECU.", ex);
                return null;
            }
        }
    }
}
