using System;
using System.Timers;
using System.Windows;
using System.Collections.Generic;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;

namespace DealerDiagnosticSystem.Models.ECU
{
    using static DealerDiagnosticSystem.Logging;
    /// <summary>
    /// EPS Gen 2 Globe ECU
    /// </summary>
    public class ECU_EPS_Globe_ISO_Gen2 : ECUBase, IDisposable
    {
        /// <summary>
        /// Zero retries means each send wrapped by SendAndWaitWithRetry in this class is tried
        /// once, except the trouble code read, which passes its own count of 2.
        /// </summary>
        public const int numRetries = 0;
        /// <summary>
        /// Wait in milliseconds for a broadcast frame in RequestDataItem; other requests pass their
        /// own wait.
        /// </summary>
        public const int timeout = 250;

        public static readonly bool ReflashSupported = true;
        public static readonly bool WriteDataSupported = false;

        #region Data Members
        private bool _identityVerified;
        #endregion

        #region Constructors
        public ECU_EPS_Globe_ISO_Gen2(EngineType enginetype, int ecuDBIdentifier, int accessLevel, int srcaddr, int destaddr)
        {
            // Constructor
            _ecuid = new ECUID(this);
            // Casting -1 leaves the bus unset until a protocol engine is opened;
            // InitializeECUProtocol always asks for Bus0.
            _canbus = (BusNumber)(-1);
            this.SourceAddress = srcaddr;
            this.DestinationAddress = destaddr;
            this.EngineType = enginetype;
            this.AccessLevel = accessLevel;
            this.ECUDBIdentifier = ecuDBIdentifier;
            this._AllDataItems = new DataItemsCollection(ecuDBIdentifier, accessLevel);
            this._TestDataItems = null;
            this.ECUState = ECUStateEnum.ecustateUnknown;
            this.DataUpdateSuspended = false;
            this.Description = App.TheDataLayer.GetECUApplicationDescription(ECUDBIdentifier);
            this.IconFilename = App.TheDataLayer.GetECUApplicationIconFilename(ECUDBIdentifier);
            this._canId = App.TheDataLayer.GetCanId(ecuDBIdentifier);
            // Column 7 of the ECU info row holds the ECU id row used later by GetUniqueIdItem; a
            // null or non-numeric value makes the constructor throw.
            this._uniqueItemReqId = Convert.ToInt32(((object[])App.TheDataLayer.GetEcuInfo(ecuDBIdentifier))[7]);
            this._ecuDbId = ecuDBIdentifier;
            this._application = ECUApplicationEnum.ecuPowerSteering;

            // Attach to the device's data received so we can cache parser packets that come from this ECU
            Tool.Instance.Device.DataReceived += Device_DataReceived;
        }

        #endregion

        #region Member Properties 

        /// <summary>
        /// Recomputed from _ecuid on every read, so callers get the current list and not a
        /// snapshot.
        /// </summary>
        public override Dictionary<string, string> ECUIDs
        {
            get { return _ecuid.GetECUIDList(false, -1); }
        }

        /// <summary>
        /// Override the type name to handle the gen1 / gen2 short name here
        /// </summary>
        public override string TypeName { get; set; }

        #endregion

        #region Common ECU Methods


        /// <summary>
        /// Sets the ECU Internal State, and the ECU Protocols
        /// </summary>
        public override void InitializeECUProtocol()
        {
            try
            {
                // Initialize the ECU time activity timer
                _lastHeardFrom = Environment.TickCount;
                // The activity timer starts before the protocol engine is requested, so it is
                // already running if the engine request fails below.
                _activityTimer = new System.Threading.Timer(new System.Threading.TimerCallback(OnActivityTimer), null,
                                                ECU_ACTIVITY_CHECK_FREQ, ECU_ACTIVITY_CHECK_FREQ);


                // Get the protocolengine, this will be assigned a protocol engine
                this.Protocol = App.TheTool.Device.GetProtocolEngine<Iso14229Engine>(new Iso14229Engine.EngineStartup(this.SourceAddress, this.DestinationAddress, AddressFormat.Normal11bit, BusNumber.CAN1));

                // Configure a default packet for this session
                Iso14229Packet.ConfigureDefault(AddressFormat.Normal11bit, this.SourceAddress, this.DestinationAddress);

                // Reflash support is only created once the engine and default packet are set up;
                // if either step throws, _Reflash is not assigned.
                _Reflash = new EPSIsoGen2Reflash(this);
            }
            catch (Exception e)
            {
                // A null reference here is logged only at debug level as a missing connection, not
                // as an error.
                if (e.GetType() == typeof(NullReferenceException))
                    Log.Debug("No comm ECU_EPS_Globe_ISO_Gen2.InitializeECUProtocol");
                else
                    Log.ErrorException("Error in InitializeECUProtocol() ECU_EPS_Globe_ISO_Gen2.", e);
            }
        }

        /// <summary>
        /// Returns null when no usable reply arrives; with strict false, malformed entries are
        /// skipped, and with strict true the first bad entry or duplicate DID throws.
        /// </summary>
        public Dictionary<byte, string> Get14229IdBlock(bool strict)
        {
            Iso14229Packet resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, delegate()
                {
                    // Reads the two-byte identifier F1 EF with a 2000 ms wait; the reply text is a
                    // '|' separated list of entries.
                    resp = Iso14229SendAndWait(2000, 2, Iso14229Service.ReadDataByIdentifier, new byte[] { 0xf1, 0xef });
                });
            }
            catch (Exception e)
            {
                Log.DebugException("Error in Get14229IdBlock(). ", e);
            }

            // At least three bytes are needed so that something remains after the two header bytes
            // skipped below.
            if (resp == null || resp.Payload.Length < 3)
                return null;

            // Make a working copy of the payload
            byte[] data = new byte[resp.Payload.Length];
            Array.Copy(resp.Payload, 0, data, 0, resp.Payload.Length);

            // Everything from data[2] on is responses
            var responses = new Dictionary<byte, string>();
            // The text starts at index 2, after the two header bytes. For example an entry "1AABC"
            // gives DID 0x1A with value "ABC".
            foreach (var str in data.ConvertByteArrayToString(2, data.Length - 2).Split(new char[] { '|' }))
            {
                try
                {
                    // Empty pieces, such as one after a trailing '|', are skipped instead of
                    // failing the hex parse.
                    if (str.Length >= 2)
                    {
                        // DID is first two characters
                        string strbyte = str.Substring(0, 2);
                        string data_str = str.Substring(2, str.Length - 2);
                        byte DID = Convert.ToByte(strbyte, 16);

                        // Add to list
                        responses.Add(DID, data_str);
                    }
                }
                catch (Exception ex)
                {
                    // A repeated DID makes Dictionary.Add throw and lands here too, so strict mode
                    // rejects duplicates as well as bad hex.
                    if (strict)
                        throw ex;
                }
            }

            return responses;
        }

        /// <summary>
        /// Determines if the connection to the ECU is a valid
        /// connection to the expected ECU type.  In this case, we 
        /// determine by comparing the part number reported by the ECU
        /// against the known Gen2 part numbers.
        /// </summary>
        /// <returns></returns>
        public override bool IdentityVerified()
        {
            // Verify by part number; we don't CRC our Globe Gen2 units.
            try
            {
                // A null part number leaves _identityVerified as it was, so an earlier result is
                // returned unchanged.
                string MakeFromPartNumber = this._ecuid.GetECUIDValueByDescription("MakeFromPartNumber", 1);
                if (MakeFromPartNumber != null)
                {
                    // Exact, case-sensitive match against the accepted Gen2 part numbers; a new
                    // variant must be added here to be accepted.
                    if (MakeFromPartNumber.Equals("0405-478")
                        ||  MakeFromPartNumber.Equals("0405-479")
                        ||  MakeFromPartNumber.Equals("0405-480")
                        ||  MakeFromPartNumber.Equals("0405-481")
                        ||  MakeFromPartNumber.Equals("0405-532"))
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
                Log.ErrorException("Error in IdentityVerified() ISO Gen2.", ex);
                _identityVerified = false;
            }
            return (this._identityVerified);
        }

        /// <summary>
        /// Sends a message to the ECU to report the VIN
        /// </summary>
        /// <returns></returns>
        public override string LookForVIN()
        {
            return this._ecuid.LookForVIN();
        }

        /// <summary>
        /// Searches the ECU for the Model Number
        /// </summary>
        /// <returns>Model Number or NULL</returns>
        public override string LookForModelNumber()
        {
            return this._ecuid.LookForModelNumber();
        }

        /// <summary>
        /// Return the new ECU is it is present and valid
        /// </summary>
        /// <returns></returns>
        public override string CheckForNewValidECU()
        {
            // This ECU never reports a replacement unit.
            return "INVALID";
        }

        /// <summary>
        /// Make/run/instigate some activity on the ECU, for instance
        /// turning on an LED, etc
        /// </summary>
        /// <param name="param1"></param>
        /// <param name="param2"></param>
        /// <param name="param3"></param>
        /// <param name="param4"></param>
        public override bool RunOutputStateTest(int param1, int param2, int param3, int param4)
        {
            return (false);
        }

        /// <summary>
        /// Write the model number characters into the ECU
        /// </summary>
        /// <param name="modelnumber"></param>
        /// <returns></returns>
        public override bool WriteModelNumber(string modelnumber)
        {
            return (false);
        }

        /// <summary>
        /// Clear Physical and Pending Trouble codes
        /// </summary>
        /// <returns></returns>
        public override bool ClearTroubleCodes()
        {
            // Declare locals
            bool retVal = false;

            // Destination 0x7EF is treated as the broadcast address: success is reported without
            // sending a clear.
            try
            {
                // By default the class will attempt to 
                // clear trouble codes.  In this case, we want to 
                // check for the broadcast address here.
                if (this.DestinationAddress == 0x7EF)
                {
                    retVal = true;
                }
                else
                {
                    // A missing clear reply or a thrown negative response makes this
                    // return false.
                    retVal = this.Clear14229Codes() != null;
                }
            }
            catch (Exception ex)
            {
                Log.ErrorException("Error in ClearTroubleCodes()", ex);
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Allows an ECU to look up information about each file that is required for a test
        /// This is used by ECU's like the CDC.  Can be overridden for the ECU's that won't be
        /// using this.
        /// </summary>
        protected override void GetTestInfo()
        {
        }
        #endregion

        #region Troubles codes

        /// <summary>
        /// Get all active trouble codes/diagnostic trouble codes
        /// </summary>
        /// <returns></returns>
        public override List<TroubleCode> GetTroubleCodes()
        {
            // On failure _TroubleCodes keeps the previous list, so callers may get stale codes
            // rather than null.
            try
            {
                Iso14229Packet response = this.ReadDtcInformation();
                List<TroubleCode> codes = this.parseCodes(response);
                if (codes != null)
                    this._TroubleCodes = codes;
            }
            catch (Exception e)
            {
                Log.ErrorException("Error in GetTroubleCodes(). ", e);
            }

            return (this._TroubleCodes);
        }


        /// <summary>
        /// Sends a message to read the ECU's DTC's
        /// </summary>
        /// <returns></returns>
        private Iso14229Packet ReadDtcInformation()
        {
            Iso14229Packet resp = null;
            try
            {
                // SendAndWait returns the ECU message header and data
                App.TheTool.SendAndWaitWithRetry(2,
                    delegate()
                    {
                        // Sub-function 02 with status mask 89; allows up to two retries and waits
                        // 1000 ms each time.
                        resp = Iso14229SendAndWait(1000, 0x0, Iso14229Service.ReadDTCInformation, new byte[] { 0x02, 0x89 });
                    });
            }
            catch (Exception e)
            {
                Log.DebugException("Error in Iso14229Engine ReadDtcInformation(). Exception ", e);
            }

            // Check for nak
            if (resp != null && resp.Service == Iso14229Service.NegativeAcknowlege)
            {
                // Mask DTC access invalid
                // response received.  Pass back the error.
                if (resp.Service == Iso14229Service.NegativeAcknowlege && resp.Payload[1] != (byte)0x78)
                {
                    // The logged code comes from Packet[1], while the test above reads Payload[1].
                    string emessage = $"ReadDtcInformation was NAKed with code {resp.Packet[1].ToString("X2")}";
                    Log.Error("Error in Iso14229Engine ReadDtcInformation(). " + emessage);
                    throw new Exception(emessage);
                }
            }

            return resp;
        }

        /// <summary>
        /// Sends a message to the ECU to clear the ECU's DTC's
        /// </summary>
        /// <returns></returns>
        private Iso14229Packet Clear14229Codes()
        {
            Iso14229Packet resp = null;

            try
            {
                // Send the request to clear the codes
                App.TheTool.SendAndWaitWithRetry(numRetries, delegate()
                {
                    // Group FF FF FF requests all groups to be cleared; the wait is 2000 ms.
                    resp = Iso14229SendAndWait(2000, 0, Iso14229Service.ClearDiagnosticInformation, new byte[] { 0xff, 0xff, 0xff });
                });
            }
            catch (Exception e)
            {
                Log.DebugException("Error in Clear14229Codes(). ", e);
            }

            // Check for nak
            if (resp != null && resp.Service == Iso14229Service.NegativeAcknowlege)
            {
                // Mask DTC access invalid
                // response received.  Pass back the error.
                if (resp.Service == Iso14229Service.NegativeAcknowlege && resp.Payload[1] != (byte)0x78)
                {
                    string emessage = $"ReadDtcInformation was NAKed with code {resp.Packet[1].ToString("X2")}";
                    Log.Error("Error in Iso14229Packet ClearDiagnosticInformation " + emessage);
                    throw new Exception(emessage);
                }
            }

            return resp;
        }

        /// <summary>
        /// Parse codes from our CAN response
        ///
        /// Response will look like:
        /// (RX from SRC:0x2F5, DST:0x5FA) - Packet  5:  Type 11 Bits : Length  7 : 59 02 89 50 00 09 8C                               [Y2......]
        ///
        /// where all the information starting from data index 2 (the 3rd byte) is the actually response.  This info will be
        /// grouped in 4 bytes representing:  3 byte DTC, 1 byte status.  An invalid response is passed permitting an NRC resposne code
        /// in this example NRC = 0x09, IMMO fault.
        /// </summary>
        /// <param name="resp"></param>
        /// <returns></returns>
        private List<TroubleCode> parseCodes(IPacket resp)
        {
            // Make sure we have what we need
            if (resp == null)
                return null;

            // Create return list
            List<TroubleCode> rslt = new List<TroubleCode>();

            // Everything from data[2] on is responses
            for (int indx = 2; indx <= (resp.Payload.Length - 4); indx += 4)
            {
                TroubleCode cur = new TroubleCode(indx, resp.Payload, this);
                rslt.Add(cur);
            }

            // Return our parsed list of troubleCodes
            return rslt;
        }
        #endregion

        #region Data Monitor Implementation
        /// <summary>
        /// Requests a single piece of data from the ECU
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public override byte[] RequestDataItem(DataItemDescriptor item)
        {
            byte[] buf = null;

            // Only broadcast items are read here; requested items always throw.
            if (item.Broadcast)
            {
                // Get CAN data items.  Generally these items don't require a request at all because they are broadcast, by handling
                // them in the same place as the KWP requested data items we can maintain a consistent interface.

                CANPacket resp = null;
                try
                {
                    // Send a wait for a CAN response from the address specified as can be found in the RD DataItems
                    App.TheTool.SendAndWaitWithRetry(numRetries, delegate() { resp = this.CANSendAndWait(timeout, 0, null, item.Address); });

                }
                catch (Exception e)
                {
                    Log.DebugException("Error in Iso14229 RequestDataItem(). ", e);
                }

                if (resp != null)
                {
                    // A copy is returned so the caller does not share the packet buffer.
                    buf = new byte[resp.Payload.Length];
                    Array.Copy(resp.Payload, 0, buf, 0, resp.Payload.Length);
                }

            }
            else
            {
                // Here is where we would put KWP and CAN requested data items if we had any
                throw new ArgumentException("EPS Gen2 does not currently support requested data items.");
            }

            return buf;
        }

        /// <summary>
        /// Periodically called every so many seconds.  Used to poll for data update from an ECU.
        /// </summary>
        protected override void GetDataItemValues()
        {
            try
            {

                foreach (DataItemDescriptor t in this._AllDataItems)
                {
                    if (t.Active)
                    {
                        // Conver the DateTime and timespan (LastUpdated - DateTime.Now) to milliseconds,
                        // if this result is greater than t.Interval, invoke
                        TimeSpan s = new TimeSpan(DateTime.Now.Ticks - t.LastUpdated.Ticks);
                        // For example, an item with Interval 500 that was last updated 600 ms ago
                        // is refreshed now.
                        if (s.TotalMilliseconds > (double)t.Interval)
                        {
                            // Display functions are found by name on DataItemDisplayAs; an unknown
                            // name falls back to GetDataItemValue.
                            Type ddai = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
                            object ddaiobj = Activator.CreateInstance(ddai);
                            System.Reflection.MethodInfo method = ddai.GetMethod(t.DisplayAsFunction);
                            if (method == null)
                                method = ddai.GetMethod("GetDataItemValue");

                            // An exception thrown here is logged and the pass moves on to later items.
                            try
                            {
                                method.Invoke(ddaiobj, new object[] { this, t, false /* verify */ });

                                // The timestamp is set only after a successful invoke, so a failed
                                // item is retried on the next call.
                                t.LastUpdated = DateTime.Now;
                            }
                            catch (Exception ie)
                            {
                                Log.ErrorException("Error in GetDataItemValues()", ie);
                            }


                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.ErrorException("Error in GetDataItemValues()", e);
            }
        }
        #endregion

        #region Unique IDs

        protected override void SetUniqueId(string id)
        {
            _uniqueId = id;
        }

        protected override string GetUniqueIdItem()
        {
            try
            {
                // Get the description of the specified ECU Id from the Database
                var dbItem = App.TheDataLayer.GetEcuIdRow(this._uniqueItemReqId);

                // Parse numericals since we can't rely on DB to enforce data types
                int start, size;
                // Column 5 holds the start position and column 2 the length; a value that does not
                // parse is reported with the row id.
                if (!int.TryParse(dbItem[5].ToString(), out start))
                    throw new FormatException("Start field invalid for ID=" + this._uniqueItemReqId.ToString());
                if (!int.TryParse(dbItem[2].ToString(), out size))
                    throw new FormatException("DataLength field invalid for ID=" + this._uniqueItemReqId.ToString());

                // Shift to start since it's one-based for lookup
                start = (start > 0) ? start - 1 : 0;

                // Look up the item by its description and return the string value
                return (new ECUIDItemDisplayAs()).Text(this._ecuid, dbItem[1].ToString(), start, size, 2, 300);
            }
            catch (Exception e)
            {
                App.Log.ErrorException("Failed to get unique id item for ECU.", e);
                // Any failure gives null rather than an exception.
                return null;
            }
        }

        #endregion
    }
}
