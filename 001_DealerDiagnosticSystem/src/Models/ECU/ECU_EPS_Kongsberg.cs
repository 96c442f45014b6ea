/*
 * Drives a power-steering ECU over ISO 14229 with extended 29-bit addressing, as an ECUBase that
 * also serves freeze-frame snapshots. The constructor reads descriptions, CAN id, data items,
 * freeze-frame items and the unique-id row number from App.TheDataLayer and attaches
 * Device_DataReceived to the tool's device. InitializeECUProtocol must be called separately to
 * start the activity timer, obtain the Iso14229Engine, set packet defaults and create the reflash
 * helper. DTC reading and clearing go through helpers that throw on negative replies other than
 * 0x78. GetDTCSnapshotRecordList numbers the current trouble codes, and GetDTCSnapshotRecord
 * requests one code's snapshot and converts it through the freeze-frame item collection by
 * reflection.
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
    /// Kongsberg gen5 ECU helper functions.
    /// </summary>
    public class ECU_EPS_Kongsberg : ECUBase, IDisposable
    {
        /// <summary>
        /// Public static capability flag, readable without an instance; reflash is reported as
        /// supported, and EPSKongsbergReflash is created in InitializeECUProtocol.
        /// </summary>
        public static readonly bool ReflashSupported = true;

        /// <summary>
        /// Public static capability flag set to true, although WriteModelNumber in this class still
        /// returns false.
        /// </summary>
        public static readonly bool WriteDataSupported = true;

        /// <summary>
        /// Retry count and wait value used only by RequestDataItem, for the broadcast CAN request.
        /// </summary>
        public const int numRetries = 0;
        public const int timeout = 250;

        /// <summary>
        /// Cached result of IdentityVerified; it begins false and is left as it was whenever the
        /// part-number lookup yields null.
        /// </summary>
        private bool _identityVerified = false;

        /// <summary>
        /// Gets the ECU IDs.
        /// </summary>
        public override Dictionary<string, string> ECUIDs
        {
            get
            {
                // Each read asks the ECUID helper again, so the dictionary follows the helper's
                // current contents.
                return _ecuid.GetECUIDList(false, -1);
            }
        }

        public override String TypeName
        {
            get;
            set;
        }

        // Constructor
        public ECU_EPS_Kongsberg(EngineType enginetype, int ecuDBIdentifier, int accessLevel, int srcaddr, int destaddr)
        {
            // _ecuid must exist before anything else, because the identity, VIN, model-number and
            // unique-id methods all read through it.
            _ecuid = new ECUID(this);

            // The all-ones bus value marks that no bus has been chosen yet; the protocol engine
            // later picks one with BusNumber.Unknown.
            _canbus = unchecked((BusNumber)(-1)); // start out with no bus number

            SourceAddress = srcaddr;
            DestinationAddress = destaddr;
            EngineType = enginetype;

            AccessLevel = accessLevel;

            this.ECUDBIdentifier = ecuDBIdentifier;

            _AllDataItems = new DataItemsCollection(ecuDBIdentifier, accessLevel);
            _TestDataItems = null;

            // The freeze-frame collection is the template that GetDTCSnapshotRecord fills from a
            // snapshot reply; without it, snapshots yield no items.
            _FreezeFrameItems = new FreezeFrameItemsCollection(ecuDBIdentifier, accessLevel);

            ECUState = ECUStateEnum.ecustateUnknown;
            DataUpdateSuspended = false;

            this.Description = App.TheDataLayer.GetECUApplicationDescription(this.ECUDBIdentifier);
            this.IconFilename = App.TheDataLayer.GetECUApplicationIconFilename(this.ECUDBIdentifier);

            _canId = App.TheDataLayer.GetCanId(ecuDBIdentifier);

            var ecuinfo = (object[])App.TheDataLayer.GetEcuInfo(ecuDBIdentifier);
            // Element 7 of the ECU info row is stored as the row id that GetUniqueIdItem later
            // looks up; a non-numeric value throws here and construction fails.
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
                // The last-heard tick is set before the activity timer is created, so the first
                // timer callback does not see the field's earlier value.
                _lastHeardFrom = Environment.TickCount;

                // enable periodic checking if our ECU is still there...
                _activityTimer = new System.Threading.Timer
                    (OnActivityTimer, null, ECU_ACTIVITY_CHECK_FREQ, ECU_ACTIVITY_CHECK_FREQ);

                // Bus selection is left to the engine through BusNumber.Unknown; ConfigureDefault
                // then gets the same 29-bit format and the same addresses.
                Protocol = ((IComLink)App.TheTool.Device).GetProtocolEngine<Iso14229Engine>(
                    new Iso14229Engine.EngineStartup(SourceAddress, DestinationAddress,
                        AddressFormat.Extended29bit, BusNumber.Unknown));

                Iso14229Packet.ConfigureDefault(AddressFormat.Extended29bit, SourceAddress, DestinationAddress);

                // Because the reflash helper is built last, any exception in the steps above
                // leaves _Reflash unset.
                _Reflash = new EPSKongsbergReflash(this);
            }
            catch (Exception ex)
            {
                // A NullReferenceException is treated as no communication and logged at debug
                // level; other exceptions are logged as errors. Nothing is rethrown.
                if (ex.GetType() == typeof(NullReferenceException))
                {
                    Log.Debug("No comm ECU_EPS_Kongsberg.InitializeECUProtocol");
                }
                else
                {
                    Log.ErrorException("Error in InitializeECUProtocol() ECU_EPS_Kongsberg.", ex);
                }
            }
        }

        /// <summary>
        /// Requests identifier F1 EF and turns the reply into a dictionary keyed by byte. Send
        /// errors are only logged, so the caller sees them only as a null result.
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

            // A missing reply, or a payload of fewer than 3 bytes, returns null instead of an
            // empty dictionary.
            if (resp == null || resp.Payload.Length < 3)
            {
                return null;
            }

            byte[] payload = new byte[resp.Payload.Length];
            Array.Copy(resp.Payload, 0, payload, 0, resp.Payload.Length);

            Dictionary<Byte, String> myIDlist = new Dictionary<byte, string>();

            // Entries are the '|'-separated pieces of the text after the first two payload bytes;
            // the first two characters of each entry are a hex key. Example: "10XY|2" yields
            // {0x10: "XY"}, and "2" is ignored as too short.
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
                    // With strict false, an entry with a bad hex key or a duplicate key is dropped
                    // and parsing goes on. With strict true, the exception propagates and no
                    // dictionary is returned.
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
                // A null part number keeps the previous cached answer. A listed part number or an
                // empty string yields false, any other non-empty string yields true, and an
                // exception yields false.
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
                // For DestinationAddress 2031, nothing is sent to the ECU and true is returned.
                if (DestinationAddress == 2031)
                {
                    retVal = true;
                }
                else
                {
                    // A missing reply, or a thrown exception from a negative response, makes
                    // this return false.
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
                // A null reply or a caught exception leaves _TroubleCodes as it was, so callers
                // may receive an earlier list or the base class's current value.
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
                // Sends ReadDTCInformation with sub-function 0x02 and byte 0x89; a failed send is
                // logged and leaves resp null.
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

            // A negative reply whose second payload byte is 0x78 is returned as is; any other
            // negative reply is logged and thrown to the caller.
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

            // A 0x78 negative reply is returned like a success; other negative replies throw, and
            // ClearTroubleCodes turns them into false.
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

            // Each 4-byte record from offset 2 becomes one TroubleCode; leftover bytes shorter
            // than a record are ignored. Example: an 11-byte payload gives records at offsets 2
            // and 6, and 3 bytes are left over.
            for (int i = 2; i <= resp.Payload.Length - 4; i += 4)
            {
                code = new TroubleCode(i, resp.Payload, this);
                myCodes.Add(code);
            }
            return myCodes;
        }

        /// <summary>
        /// Gets a list of available snapshot recordTrouble codes.
        /// It does this by getting a standard list of Trouble Codes,
        /// then it assigns each a unique record ID.
        /// The snapshot records contain the status byte and all
        /// freeze frame data.
        /// </summary>
        /// <returns></returns>
        public override Dictionary<int, TroubleCode> GetDTCSnapshotRecordList()
        {
            // Keys run from 1 to the number of codes, in the order GetTroubleCodes returned them.
            // Example: three codes give {1: first, 2: second, 3: third}.
            System.Collections.Generic.Dictionary<int, TroubleCode> retVal = new System.Collections.Generic.Dictionary<int, TroubleCode>();
            try
            {
                // If GetTroubleCodes returns null, reading Count throws and the method returns
                // null; an empty list gives an empty dictionary.
                List<TroubleCode> codes = GetTroubleCodes();

                for (int i = 1; i < codes.Count + 1; i++)
                {
                    retVal.Add(i, codes[i - 1]);
                }
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in GetDTCSnapshotRecordList14229(). ", ex);
                return null;
            }
            return retVal;
        }

        /// <summary>
        /// Gets a single DTC snapshot for a TroubleCode by record index.
        /// </summary>
        /// <param name="recordNumber"></param>
        /// <returns>List<FreezeFrameItem> 
        /// An array of Freeze Frame values as work of this function.
        /// Use the base FreezeFrameItemCollection as a starting point for a 
        /// DTC snapshot and these values as the ValueRaw components and then any 
        /// derived value is created as the ValueDerived components.
        /// </returns>
        public override List<FreezeFrameItem> GetDTCSnapshotRecord(int recordNumber, TroubleCode code)
        {
            // Requests the snapshot for one trouble code and returns the freeze-frame items
            // converted from it, or an empty list when the reply carries no usable data.
            Iso14229Packet resp = null;
            var retVal = new List<FreezeFrameItem>();

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, delegate
                {
                    // The recordNumber argument is replaced with 0xFF before the request is built,
                    // so the caller's value does not reach the ECU.
                    recordNumber = 0xFF;
                    var code2 = code.RawCode[0];
                    var code1 = code.RawCode[1];
                    var code0 = code.RawCode[2];

                    bool canProcessCode = true;

                    // The request is sub-function 0x04, then RawCode bytes 0, 1 and 2 in that
                    // order, then the record byte.
                    resp = Iso14229SendAndWait(2000, 0,
                        Iso14229Service.ReadDTCInformation, new Byte[] { 0x04,
                            code2,
                            code1,
                            code0,
                        (byte)(recordNumber & 0xff) });

                    // Conversion runs only when the reply has more than 4 payload bytes and byte 4
                    // is non-zero. Otherwise no items are added and the list comes back empty.
                    if (resp.Payload.Length > 4)
                    {
                        if (resp.Payload[4] == 0x00)
                        {
                            canProcessCode = false;
                        }
                    }
                    else
                    {
                        canProcessCode = false;
                    }

                    if (canProcessCode)
                    {
                        // skip the header bytes; the freeze frame data follows
                        byte[] payload = new byte[resp.Payload.Length - 5];
                        // Freeze-frame data starts at payload offset 5. Example: a 12-byte payload
                        // yields the 7 bytes at offsets 5 through 11.
                        Array.Copy(resp.Payload, 5, payload, 0, resp.Payload.Length - 5);

                        // Every item in FreezeFrameItems is converted from the same data buffer
                        // and added to the result.
                        foreach (FreezeFrameItem item in this.FreezeFrameItems)
                        {
                            // convert and place value in item.Value
                            Type dataItemDisplayAs = Type.GetType("DealerDiagnosticSystem.Models.ECU.FreezeFrameDisplayAs");
                            object myObjInstance = Activator.CreateInstance(dataItemDisplayAs);

                            // call the conversion function
                            MethodInfo dataItemValueMethodInfo = dataItemDisplayAs.GetMethod(item.DisplayAsFunction);
                            
                            // The converter is looked up by the item's DisplayAsFunction name on
                            // FreezeFrameDisplayAs, with ConvertValue as the fallback. It receives
                            // the data buffer, the item and true.
                            if (dataItemValueMethodInfo == null)
                            {
                                dataItemValueMethodInfo = dataItemDisplayAs.GetMethod("ConvertValue");
                            }

                            // instruct this guy to update this item's current value
                            dataItemValueMethodInfo.Invoke(myObjInstance, new object[] { payload, item, true });

                            retVal.Add(item);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // If an exception leaves SendAndWaitWithRetry, including one from a missing reply,
                // it is logged, and the items added so far are returned.
                Log.DebugException("Error in GetDTCSnapshotRecord(). ", ex);
            }
            return retVal;
        }

        /// <summary>
        /// Only broadcast items are handled: the method waits for a CAN frame at item.Address and
        /// returns a copy of its payload, or null if none arrives. Non-broadcast items throw
        /// ArgumentException to the caller.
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
                    // An item is converted only when it is active and more than Interval
                    // milliseconds have passed since LastUpdated. Example: with Interval 1000, an
                    // item last updated 1500 ms ago is converted, but one updated 800 ms ago is
                    // not.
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

                            // When the item's DisplayAsFunction names no method on
                            // DataItemDisplayAs, GetDataItemValue is used; a fresh converter
                            // instance is made for each item.
                            if (dataItemValueMethodInfo == null)
                            {
                                dataItemValueMethodInfo = dataItemDisplayAs.GetMethod("GetDataItemValue");
                            }

                            // instruct this guy to update this item's current value
                            try
                            {
                                // The converter is given this ECU, the item and false, so it can
                                // request data through this object.
                                dataItemValueMethodInfo.Invoke(myObjInstance, new object[] { this, item, false });
                                // The timestamp is set only after a successful conversion, so a
                                // failing item is retried on the next pass; the rest of this pass
                                // goes on.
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
                // Exceptions outside the per-item try end the whole pass and are only logged.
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
        /// Looks up the row at _uniqueItemReqId: column 5 is a 1-based start and column 2 a length,
        /// and column 1 is passed with them to ECUIDItemDisplayAs.Text. On a failed parse or any
        /// other exception, it logs and returns null.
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

                // The start is made 0-based and never negative. Example: 5 becomes 4, and 0 or -2
                // becomes 0.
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
