/*
 * Drives a power-steering ECU over ISO 14229 with extended 29-bit addressing, as an ECUBase. The
 * constructor pulls descriptions, CAN id, data items and the unique-id row number from
 * App.TheDataLayer, and attaches Device_DataReceived to the tool's device. InitializeECUProtocol
 * is a separate, later step: it starts the activity timer, obtains the Iso14229Engine, sets packet
 * defaults and creates the reflash helper. Trouble codes are read and cleared through private
 * helpers that throw on negative replies other than 0x78; the public callers catch and log those
 * exceptions. Live values come only from broadcast CAN frames, and GetDataItemValues converts due
 * items by reflection over DataItemDisplayAs.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;
using System.Security.Cryptography;
using System.Reflection;

using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;

using NLog;
using Newtonsoft.Json.Linq;

namespace DealerDiagnosticSystem.Models.ECU
{
    using static DealerDiagnosticSystem.Logging;
    /// <summary>
    /// Globe ISO gen5 ECU helper functions.
    /// </summary>
    public class ECU_EPS_Globe_ISO_Gen5 : ECUBase, IDisposable
    {
        /// <summary>
        /// Public static capability flag, readable without an instance; reflash is reported as
        /// supported, and the matching EPSIsoGen5Reflash helper is built in InitializeECUProtocol.
        /// </summary>
        public static readonly bool ReflashSupported = true;

        /// <summary>
        /// Public static capability flag set to false; this class defines no method that writes
        /// data items, and WriteModelNumber returns false.
        /// </summary>
        public static readonly bool WriteDataSupported = false;

        /// <summary>
        /// Retry count and wait value used only by RequestDataItem's broadcast path, passed to
        /// SendAndWaitWithRetry and CANSendAndWait respectively.
        /// </summary>
        public const int numRetries = 0;
        public const int timeout = 250;

        /// <summary>
        /// Cached result of IdentityVerified; it starts false and keeps its previous value whenever
        /// the part-number lookup returns null.
        /// </summary>
        private bool _identityVerified = false;

        /// <summary>
        /// Gets the ECU IDs.
        /// </summary>
        public override Dictionary<string, string> ECUIDs
        {
            get
            {
                // The list comes from the ECUID helper on every read, so it reflects whatever the
                // helper currently holds rather than a copy made at construction.
                return _ecuid.GetECUIDList(false, -1);
            }
        }

        public override String TypeName
        {
            get;
            set;
        }

        // Constructor
        public ECU_EPS_Globe_ISO_Gen5(EngineType enginetype, int ecuDBIdentifier, int accessLevel, int srcaddr, int destaddr)
        {
            // The ECUID helper is created first because ECUIDs, LookForVIN, LookForModelNumber,
            // IdentityVerified and GetUniqueIdItem all go through _ecuid.
            _ecuid = new ECUID(this);

            // The all-ones bus value means no bus has been chosen yet; the engine later picks one
            // with BusNumber.Unknown.
            _canbus = unchecked((BusNumber)(-1)); // start out with no bus number

            SourceAddress = srcaddr;
            DestinationAddress = destaddr;
            EngineType = enginetype;

            AccessLevel = accessLevel;

            this.ECUDBIdentifier = ecuDBIdentifier;

            // Data items are loaded for this database id and access level; no test data items are
            // kept for this ECU.
            _AllDataItems = new DataItemsCollection(ecuDBIdentifier, accessLevel);
            _TestDataItems = null;

            ECUState = ECUStateEnum.ecustateUnknown;
            DataUpdateSuspended = false;

            // Description and icon file name are looked up once by database id and are not
            // refreshed later in this class.
            this.Description = App.TheDataLayer.GetECUApplicationDescription(this.ECUDBIdentifier);
            this.IconFilename = App.TheDataLayer.GetECUApplicationIconFilename(this.ECUDBIdentifier);

            _canId = App.TheDataLayer.GetCanId(ecuDBIdentifier);

            var ecuinfo = (object[])App.TheDataLayer.GetEcuInfo(ecuDBIdentifier);
            // Element 7 of the ECU info row becomes _uniqueItemReqId, the row that GetUniqueIdItem
            // reads later; a non-numeric value makes Convert.ToInt32 throw, so construction fails.
            _uniqueItemReqId = Convert.ToInt32(ecuinfo[7]);

            // save Database Id
            _ecuDbId = ecuDBIdentifier;
            _application = ECUApplicationEnum.ecuPowerSteering;

            ((IComLink)Tool.Instance.Device).DataReceived += Device_DataReceived;
        }

        public override void InitializeECUProtocol()
        {
            try
            {
                // The tick count is stamped before the activity timer starts, so the timer's first
                // callback sees a current value instead of the field's old one.
                _lastHeardFrom = Environment.TickCount;

                // enable periodic checking if our ECU is still there...
                _activityTimer = new System.Threading.Timer
                    (OnActivityTimer, null, ECU_ACTIVITY_CHECK_FREQ, ECU_ACTIVITY_CHECK_FREQ);

                // The engine is requested with 29-bit extended addressing and BusNumber.Unknown,
                // leaving bus choice to the engine; ConfigureDefault is then given the same format
                // and addresses.
                Protocol = ((IComLink)App.TheTool.Device).GetProtocolEngine<Iso14229Engine>(
                    new Iso14229Engine.EngineStartup(SourceAddress, DestinationAddress,
                        AddressFormat.Extended29bit, BusNumber.Unknown));

                Iso14229Packet.ConfigureDefault(AddressFormat.Extended29bit, SourceAddress, DestinationAddress);

                // The reflash helper is created last, so an exception in any earlier step leaves
                // _Reflash unset.
                _Reflash = new EPSIsoGen5Reflash(this);
            }
            catch (Exception ex)
            {
                // A NullReferenceException is logged at debug level as no communication; any other
                // exception is logged as an error. Neither is rethrown, so the caller gets no
                // failure signal.
                if (ex.GetType() == typeof(NullReferenceException))
                {
                    Log.Debug("No comm ECU_EPS_Globe_ISO_Gen5.InitializeECUProtocol");
                }
                else
                {
                    Log.ErrorException("Error in InitializeECUProtocol() ECU_EPS_Globe_ISO_Gen5.", ex);
                }
            }
        }

        /// <summary>
        /// Reads identifier F1 EF and parses the reply into a byte-keyed dictionary. It returns
        /// null when no reply arrives or when the payload is shorter than 3 bytes; send errors are
        /// only logged.
        /// </summary>
        public Dictionary<Byte, string> Get14229IdBlock(bool strict)
        {
            Iso14229Packet resp = null;
            Byte key;
            String val;

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, delegate
                {
                    resp = Iso14229SendAndWait(2000, 2,
                        Iso14229Service.ReadDataByIdentifier, new byte[] { 0xF1, 0xEF });
                });
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in Get14229IdBlock(). ", ex);
            }

            if (resp == null || resp.Payload.Length < 3)
            {
                return null;
            }

            // The parse works on a copy, so later changes to the packet's payload do not affect
            // it.
            byte[] payload = new byte[resp.Payload.Length];
            Array.Copy(resp.Payload, 0, payload, 0, resp.Payload.Length);

            Dictionary<Byte, String> myIDlist = new Dictionary<byte, string>();

            // Text after the first two payload bytes is split on '|'. In each entry the first two
            // characters are a hex key and the rest is its value. Example: "0AABC|1F|Z" gives
            // {0x0A: "ABC", 0x1F: ""}, and "Z" is skipped because it is shorter than two
            // characters.
            String[] entry = ExtensionMethods.ConvertByteArrayToString(payload, 2, payload.Length - 2).Split('|');
            foreach (String entryItem in entry)
            {
                try
                {
                    if (entryItem.Length >= 2)
                    {
                        String keyValue = entryItem.Substring(0, 2);
                        val = entryItem.Substring(2, entryItem.Length - 2);

                        key = Convert.ToByte(keyValue, 16);
                        myIDlist.Add(key, val);
                    }
                }
                catch (Exception ex)
                {
                    // A bad hex key, or a repeated key rejected by Dictionary.Add, is skipped when
                    // strict is false. When strict is true, the exception leaves the method and
                    // the partly filled dictionary is discarded.
                    if (strict)
                    {
                        throw ex;
                    }
                }
            }
            return myIDlist;
        }

        public override bool IdentityVerified()
        {
            try
            {
                // A null part number leaves the cached result unchanged. One of the listed part
                // numbers, or an empty string, gives false; any other non-empty value gives true;
                // any exception gives false.
                string part = this._ecuid.GetECUIDValueByDescription("MakeFromPartNumber", 1);
                if (part != null)
                {
                    if (part.Equals("0405-429") || part.Equals("0405-434") ||
                        part.Equals("0405-478") || part.Equals("0405-479") ||
                        part.Equals("0405-480") || part.Equals("0405-481") ||
                        part.Equals("0405-532"))
                    {
                        this._identityVerified = false;
                    }
                    else if (part.Length > 0)
                    {
                        this._identityVerified = true;
                    }
                    else
                    {
                        this._identityVerified = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorException("Error in IdentityVerified() ISO Gen5.", ex);
                this._identityVerified = false;
            }

            return this._identityVerified;
        }


        /// <summary>
        /// Reads VIN from the ECU and return it
        /// </summary>
        /// <returns></returns>
        public override string LookForVIN()
        {
            // Both lookups are delegated to the ECUID helper; this class adds no parsing of its
            // own.
            return _ecuid.LookForVIN();
        }

        /// <summary>
        /// Looks for model number.
        /// </summary>
        /// <returns></returns>
        public override string  LookForModelNumber()
        {
            return _ecuid.LookForModelNumber();
        }

        public override string CheckForNewValidECU()
        {
            // We can not have reliable connectivity to the ECU so always return that
            // the ECU is invalid.
            return "INVALID";
        }

        public override bool RunOutputStateTest(int param1, int param2, int param3, int param4)
        {
            // EPS Gen 5 ECUs don't support this
            return false;
        }

        public override bool WriteModelNumber(string modelnumber)
        {
            // For simplicity's sake, this ECU doesn't support writing the model number
            return false;
        }

        public override bool ClearTroubleCodes()
        {
            bool retVal;
            try
            {
                // When DestinationAddress is 2031, no clear request is sent and success is
                // reported at once.
                if (DestinationAddress == 2031)
                {
                    retVal = true;
                }
                else
                {
                    // Success needs a reply and no exception, which a non-0x78 negative reply
                    // causes.
                    Iso14229Packet packet = Clear14229Codes();
                    retVal = packet != null;
                }
            }
            catch (Exception ex)
            {
                Log.ErrorException("Error in ClearTroubleCodes()", ex);
                retVal = false;
            }
            return retVal;
        }

        protected override void GetTestInfo()
        {
        }

        public override List<TroubleCode> GetTroubleCodes()
        {
            try
            {
                // On a null reply or a caught exception, _TroubleCodes is not replaced, so the
                // list from the last successful read, or the base class's current value, is
                // returned.
                Iso14229Packet resp = ReadDtcInformation();
                if (resp != null)
                {
                    _TroubleCodes = parseCodes(resp);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorException("Error in GetTroubleCodes(). ", ex);
            }
            return _TroubleCodes;
        }

        private Iso14229Packet ReadDtcInformation()
        {
            Iso14229Packet resp = null;

            try
            {
                // Sends ReadDTCInformation sub-function 0x02 with byte 0x89. Exceptions from the
                // send are only logged and leave resp null.
                App.TheTool.SendAndWaitWithRetry(2, delegate
                {
                    resp = Iso14229SendAndWait(1000, 0,
                        Iso14229Service.ReadDTCInformation, new Byte[] { 0x02, 0x89 });
                });
            }
            catch(Exception ex)
            {
                Log.DebugException("Error in Iso14229Engine ReadDtcInformation(). Exception ", ex);
            }

            // A negative reply whose second payload byte is 0x78 is handed back like a normal
            // reply; any other negative reply is logged and thrown. A missing reply returns null.
            if ((resp != null)&&(resp.Service == Iso14229Service.NegativeAcknowlege))
            {
                if ((resp.Service == Iso14229Service.NegativeAcknowlege) 
                    && (resp.Payload[1] != 0x78))
                {
                    String strErr = "ReadDtcInformation was NAKed with code " + resp.Packet[1].ToString("X2");
                    Log.Error("Error in Iso14229Engine ReadDtcInformation(). " + strErr);
                    throw new Exception(strErr);
                }
            }

            return resp;
        }

        private Iso14229Packet Clear14229Codes()
        {
            Iso14229Packet resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, delegate
                {
                    // ClearDiagnosticInformation is sent with three 0xFF bytes as its group
                    // argument.
                    resp = Iso14229SendAndWait(2000, 0,
                        Iso14229Service.ClearDiagnosticInformation, new Byte[] { 0xFF, 0xFF, 0xFF });
                });
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in Clear14229Codes(). ", ex);
            }

            // Same negative-reply rule as ReadDtcInformation: 0x78 passes through, while any other
            // code throws, which ClearTroubleCodes turns into false.
            if ((resp != null) && (resp.Service == Iso14229Service.NegativeAcknowlege))
            {
                if ((resp.Service == Iso14229Service.NegativeAcknowlege) 
                    && (resp.Payload[1] != 0x78))
                {
                    String strErr = "ReadDtcInformation was NAKed with code " + resp.Packet[1].ToString("X2");
                    Log.Error("Error in Iso14229Packet ClearDiagnosticInformation " + strErr);
                    throw new Exception(strErr);
                }
            }
            return resp;
        }

        private List<TroubleCode> parseCodes(IPacket resp)
        {
            if (resp == null)
            {
                return null;
            }

            List<TroubleCode> myCodes = new List<TroubleCode>();

            TroubleCode code;

            // Records are 4 bytes long and start at payload offset 2; a trailing partial record is
            // ignored. Example: a 10-byte payload gives records at offsets 2 and 6, and a payload
            // under 6 bytes gives an empty list.
            for (int i = 2; i <= resp.Payload.Length - 4; i += 4)
            {
                code = new TroubleCode(i, resp.Payload, this);
                myCodes.Add(code);
            }
            return myCodes;
        }

        /// <summary>
        /// Only broadcast items are served: the method waits for a CAN frame at item.Address and
        /// returns a copy of its payload, or null if none arrives. Non-broadcast items throw
        /// ArgumentException, which is not caught here.
        /// </summary>
        public override byte[] RequestDataItem(DataItemDescriptor item)
        {
            byte[] retVal = null;

            // check for broadcast item
            if (item.Broadcast)
            {
                CANPacket resp = null;

                // wait for a response, because response happens asynchronously
                try
                {
                    App.TheTool.SendAndWaitWithRetry(numRetries, delegate
                    {
                        resp = CANSendAndWait(timeout, 0, null, item.Address);
                    });
                }
                catch (Exception ex)
                {
                    Log.DebugException("Error in Iso14229 RequestDataItem(). ", ex);
                }

                if (resp != null)
                {
                    retVal = new byte[resp.Payload.Length];

                    // copy the response to [] ret_value so we can parse it in the 
                    // data item specific function
                    Array.Copy(resp.Payload, 0, retVal, 0, resp.Payload.Length);
                }
            }
            else
            {
                throw new ArgumentException("EPS Gen5 does not currently support requested data items.");
            }
            return retVal;
        }

        #region obj_DataItems.cs
        // gets data item values that are not in the data item collection
        protected override void GetDataItemValues()
        {
            // ----------
            // read the current value for each data item
            // ----------
            try
            {
                foreach (DataItemDescriptor item in this._AllDataItems)
                {
                    // An item is refreshed only when it is active and more than Interval
                    // milliseconds have passed since LastUpdated. Example: with Interval 500, an
                    // update 600 ms ago triggers a refresh, but one 400 ms ago does not.
                    if (item.Active)
                    {
                        TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - item.LastUpdated.Ticks);
                        if (ts.TotalMilliseconds > item.Interval)
                        {
                            // convert and place value in item.Value
                            Type dataItemDisplayAs = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
                            object myObjInstance = Activator.CreateInstance(dataItemDisplayAs);

                            // call the conversion function
                            MethodInfo dataItemValueMethodInfo = dataItemDisplayAs.GetMethod(item.DisplayAsFunction);

                            if (dataItemValueMethodInfo == null)
                            {
                                dataItemValueMethodInfo = dataItemDisplayAs.GetMethod("GetDataItemValue");
                            }

                            // instruct this guy to update this item's current value
                            try
                            {
                                // The converter receives this ECU, the item and false, so it can
                                // request the data it needs through this object.
                                dataItemValueMethodInfo.Invoke(myObjInstance, new object[] { this, item, false });
                                // Set only after conversion succeeds, so a failing item is retried;
                                // the rest of the pass goes on.
                                item.LastUpdated = DateTime.Now;
                            }
                            catch (Exception iex)
                            {
                                Log.ErrorException("Error in GetDataItemValues()", iex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception outside the per-item try, for example from the reflection lookup,
                // ends the whole pass and is only logged.
                Log.ErrorException("Error in GetDataItemValues()", ex);
            }
        }
        #endregion obj_DataItems.cs

        #region obj_ECUDetails.cs
        
        /// <summary>
        /// Sets the Unique ID. This sets the private variable _UniqueID.
        /// </summary>
        /// <param name="id">The ID string.</param>
        protected override void SetUniqueId(string id)
        {
            _uniqueId = id;
        }

        /// <summary>
        /// Builds the unique-id text from the data-layer row at _uniqueItemReqId. Column 5 is a
        /// 1-based start, column 2 a length, and column 1 is passed as the first text argument. Any
        /// failure, including non-numeric fields, is logged and returns null.
        /// </summary>
        protected override string GetUniqueIdItem()
        {
            try
            {
                int start;
                var row = App.TheDataLayer.GetEcuIdRow(_uniqueItemReqId);
                if (!Int32.TryParse(row[5].ToString(), out start))
                {
                    throw new FormatException("Start field invalid for ID=" + _uniqueItemReqId);
                }

                int count;
                if (!Int32.TryParse(row[2].ToString(), out count))
                {
                    throw new FormatException("DataLength field invalid for ID=" + _uniqueItemReqId);
                }

                // Converts the 1-based start to 0-based and clamps it at zero. Example: a start of
                // 3 reads from index 2, and a start of 0 or below reads from 0.
                start = start > 0 ? start - 1 : 0;
                var displayAs = new ECUIDItemDisplayAs();
                return displayAs.Text(_ecuid, row[1].ToString(), start, count, 2, 300);
            }
            catch (Exception ex)
            {
                App.Log.ErrorException("Failed to get unique id item for ECU.", ex);
                return null;
            }
        }

        #endregion obj_ECUDetails.cs
    }
}
