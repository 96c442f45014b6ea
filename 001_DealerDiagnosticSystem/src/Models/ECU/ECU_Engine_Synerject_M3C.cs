/*
 * Drives one engine controller over ISO 15765 on CAN bus 2 with mixed addressing. The constructor
 * loads the item, freeze-frame and identity tables from the data layer. InitializeECUProtocol must
 * run before any request, because it creates the protocol engine, the activity timer and the
 * reflash helper. Public service methods such as WriteVIN, ResetTPS or SendPin open a security
 * level through M3CSecurity, then call a protected helper that sends one request through
 * App.TheTool.SendAndWaitWithRetry and checks the reply. Helpers return the reply, return null
 * when nothing came back, or throw on a refusal; the wrappers turn a reply into true and the rest
 * into false. Live values and test outputs are polled through reflection on display-as classes,
 * and several methods replace or update the shared fields _TroubleCodes, _ecuid and ECUState.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso15765;
using NLog;
using System.Threading;


namespace DealerDiagnosticSystem.Models.ECU
{
    public class ECU_Engine_Synerject_M3C : ECUBase, IDisposable
    {
        #region Constants
        /// <summary>
        /// Retry count passed both to SendAndWaitWithRetry and to each send; ReadDtcsByStatus is
        /// the only caller here that passes its own count, 2, to SendAndWaitWithRetry instead.
        /// </summary>
        public const int numRetries = 0;
        /// <summary>
        /// Default wait handed to most requests; calls that expect a slower reply, such as the
        /// reprogramming-status sequence and freeze-frame reads, pass their own larger values.
        /// </summary>
        public const int timeout = 250; // ISO15765.
       
        public static readonly bool ReflashSupported = true;
        public static readonly bool WriteDataSupported = true;
        #endregion

        #region ECUProperties
        public override Dictionary<string, string> ECUIDs
        {
            get
            {
                // Delegates to whatever _ecuid currently holds, so replacing _ecuid in
                // CheckForNewValidECU changes which object answers later reads.
                return _ecuid.GetECUIDList(false, -1);
            }
        }

        public override string TypeName { get; set; }
        #endregion

        #region Constructor
        public ECU_Engine_Synerject_M3C(EngineType enginetype, int ecuDBIdentifier, int accessLevel, int srcaddr, int destaddr)
        {
            _ecuid = new Models.ECU.ECUID(this);
            _canbus = BusNumber.Unknown;                        // Not connected yet.
            SourceAddress = srcaddr;
            DestinationAddress = destaddr;
            EngineType = enginetype;
            AccessLevel = accessLevel;
            ECUDBIdentifier = ecuDBIdentifier;
            // The full item table and the freeze-frame table are built from the database id and
            // access level, while the test table holds only the single item id listed below.
            _AllDataItems = new DataItemsCollection(ecuDBIdentifier, accessLevel);
            var testItemList = new List<int>();
            testItemList.Add(92); // "ETAOutputState"
            _TestDataItems = new DataItemsCollection(testItemList);
            ECUState = ECUStateEnum.ecustateUnknown;     // Assume ECU state = not connected
            DataUpdateSuspended = false;
            _FreezeFrameItems = new FreezeFrameItemsCollection(ecuDBIdentifier, accessLevel);
            Description = App.TheDataLayer.GetECUApplicationDescription(ECUDBIdentifier);
            IconFilename = App.TheDataLayer.GetECUApplicationIconFilename(ECUDBIdentifier);
            _canId = App.TheDataLayer.GetCanId(ecuDBIdentifier);
            // The value taken from column 7 is later passed to GetEcuIdRow in GetUniqueIdItem to
            // locate the row describing where the unique id sits.
            _uniqueItemReqId = Convert.ToInt32(((object[])App.TheDataLayer.GetEcuInfo(ecuDBIdentifier))[7]); // Reads Unique-ID column from database.
            _ecuDbId = ecuDBIdentifier;
            _application = ECUApplicationEnum.ecuEngine;
            // The handler is attached at construction, so device data events reach this instance
            // even before InitializeECUProtocol has created a protocol engine.
            Tool.Instance.Device.DataReceived += Device_DataReceived;
				    
        }
        #endregion

        #region Protocol Interface

public override void InitializeECUProtocol()
        {
            try
            {
                // Last contact is set to now before the timer starts, so the first activity check
                // sees a current time; the timer first fires after ECU_ACTIVITY_CHECK_FREQ
                // milliseconds and then repeats at that period.
                _lastHeardFrom = Environment.TickCount;
                _activityTimer = new System.Threading.Timer(OnActivityTimer, null, ECU_ACTIVITY_CHECK_FREQ, ECU_ACTIVITY_CHECK_FREQ);

                // The engine uses this ECU's source and destination addresses with mixed
                // addressing on CAN2, and the next line makes the same settings the default for
                // new packets.
                Protocol = App.TheTool.Device.GetProtocolEngine<Iso15765Engine>(new Iso15765Engine.EngineStartup(SourceAddress, DestinationAddress, AddressFormat.Mixed, BusNumber.CAN2));
                Iso15765Packet.ConfigureDefault(AddressFormat.Mixed, SourceAddress, DestinationAddress);

                // Created only after Protocol is assigned; if an earlier step throws, _Reflash is
                // left as it was.
                _Reflash = new M3CReflash(this);
            }
            catch (Exception ex)
            {

                // An exception of exactly type NullReferenceException is logged at debug level as
                // no communication, anything else as an error; neither is rethrown, so the caller
                // gets no sign that setup failed.
                if (ex.GetType() == typeof(NullReferenceException))
                {
                    Logging.Log.Debug("No comm ECU_Engine_Synerject_M3C.InitializeECUProtocol");
                }
                else
                {
                    Logging.Log.ErrorException("Error in InitializeECUProtocol() ECU_M3C.", ex);
                }
            }
        }

        public override bool SupportsVehicleRegistration()
        {
            // The model year arrives as a string; an empty or non-numeric value leaves intYear at
            // 0, which sends control to the calibration check.
            string Year = App.TheDataLayer.GetModelYearFromVehicleId(App.TheTool.CurrentVehicleId, 
                Convert.ToInt32(SystemInfo.VehicleReleaseLevel()));
            int intYear = 0;
            try
            {
                Int32.TryParse(Year, out intYear);

            }
            catch (Exception ex)
            {
             	
            }
            // Example: a year of "2013" returns true at once, while "2012" or an unreadable year
            // falls through to the calibration id test.
            if (intYear > 2012)
            {
                return true;
            }
            else
            {
                string ID = "";

                try
                {
                    
                    // A read that throws is logged at debug level and means no registration
                    // support.
                    ID = _ecuid.GetECUIDValueByDescription("fp_calib_naming_sblif_cu", 1);
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("SupportsVehicleRegistration, Could not get cal id",
                        ex);

                    return false;
                }

                // The test is a substring match, so any calibration id containing one of these
                // five part strings qualifies whatever text surrounds it.
                if (ID.Contains("0530-096") || ID.Contains("0530-098") || ID.Contains("0530-085") || ID.Contains("0530-084")
                    || ID.Contains("0530-064"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
                
            }
        }

        public override bool SupportsResetAdaptive()
        {
            return true;
        }

        public override bool SupportsResetTPS()
        {
            return true;
        }


        public override string LookForVIN()
        {
            return _ecuid.LookForVIN();
        }
        
        public override string LookForModelNumber()
        {
            return _ecuid.LookForModelNumber();
        }

        public override string CheckForNewValidECU()
        {
            // This read and every later identification call in this class go through a new ECUID
            // instance rather than the previous one.
            _ecuid = new Models.ECU.ECUID(this); 
            return _ecuid.GetECUIDValueByDescription("SAMNameofECUSWDescription", 1);
        }

        public override bool RunOutputStateTest(int param1, int param2, int param3, int param4)
        {
            bool retVal = false;
            try
            {
                // Customer1 access is opened before the I/O control request; if the security step
                // throws, no request is sent and false is returned.
                M3CSecurity secure = new M3CSecurity(this,false);
                secure.securityAccess(M3CSecurity.SecurityAccessLevel.Customer1);

                // The method reports true only when an answer arrived and no exception was
                // raised.
                return RunOutputStateTestIso15765(param1, param2, param3) != null;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in RunOutputStateTest()", ex);
                retVal = false;
            }
            return retVal;
        }

        public override bool SendPin(string pin)
        {
            bool retVal = false;
            try
            {
                // Sending the PIN needs only Customer1, while ReadPIN and WritePIN use Customer3
                // and the VIN and model number writes use Customer2.
                M3CSecurity.SecurityAccessLevel level = M3CSecurity.SecurityAccessLevel.Customer1;
                M3CSecurity secure = new M3CSecurity(this, false);

                if (level != M3CSecurity.SecurityAccessLevel.Invalid)
                    secure.securityAccess(level);           // Some calls (like ReadVIN) won't need higher security.

                // A negative reply whose reason is OperationPending is also returned non-null by
                // the helper, so it counts as success here.
                if (SendPinIso15765(pin) == null)
                    return false;

                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in SendPin()", ex);
                retVal = false;
            }
            return retVal;
        }
        public override bool VehicleRegistrationFlag()
        {
            bool retVal = false;
            try
            {
                M3CSecurity.SecurityAccessLevel level = M3CSecurity.SecurityAccessLevel.Customer1;
                M3CSecurity secure = new M3CSecurity(this, false);

                if (level != M3CSecurity.SecurityAccessLevel.Invalid)
                    secure.securityAccess(level);           // Some calls (like ReadVIN) won't need higher security.

                // Success depends only on the parsed flag value, so a failed read gives false just
                // as a zero flag does.
                retVal = VehicleRegistrationFlagIso15765();
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in VehicleRegistrationFlag()", ex);
                retVal = false;
            }
            return retVal;
        }

        public override string ReadPIN()
        {
            string pin = "";
            try
            {
                M3CSecurity.SecurityAccessLevel level = M3CSecurity.SecurityAccessLevel.Customer3;
                M3CSecurity secure = new M3CSecurity(this, false);

                if (level != M3CSecurity.SecurityAccessLevel.Invalid)
                    secure.securityAccess(level);           // Some calls (like ReadVIN) won't need higher security.
                // Any exception, from the security step or from this read, is logged and yields an
                // empty string rather than null.
                pin = _ecuid.GetEcuIdItem(145, true, true); // Reads PIN

                return pin;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in ReadPIN()", ex);
                pin = "";
            }
            return pin;
        }

        public override bool WriteVIN(string vin)
        {
            bool retVal = false;
            try
            {
                M3CSecurity.SecurityAccessLevel level = M3CSecurity.SecurityAccessLevel.Customer2;
                M3CSecurity secure = new M3CSecurity(this, false);

                if (level != M3CSecurity.SecurityAccessLevel.Invalid)
                    secure.securityAccess(level);           // Some calls (like ReadVIN) won't need higher security.

                // WriteVinIso15765 also updates ECUState, so a false result caused by a missing
                // reply leaves the ECU marked not connected.
                if (WriteVinIso15765(vin) == null)
                    return false;
                else
                    return true;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in WriteVIN()", ex);
                retVal = false;
            }
            return retVal;
        }

        public override bool WriteModelNumber(string modelnumber)
        {
            bool retVal = false;
            try
            {
                M3CSecurity.SecurityAccessLevel level = M3CSecurity.SecurityAccessLevel.Customer2;
                M3CSecurity secure = new M3CSecurity(this, false);

                if (level != M3CSecurity.SecurityAccessLevel.Invalid)
                    secure.securityAccess(level);           // Some calls (like ReadVIN) won't need higher security.

                // A null reply gives false; a refusal other than pending is thrown by the helper,
                // logged below and also gives false.
                if (WriteModelNumberIso15765(modelnumber) == null)
                    return false;
                else
                    return true;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in WriteModelNumber()", ex);
                retVal = false;
            }
            return retVal;
        }

        public override bool ResetTPS()
        {
            bool retVal = false;
            try
            {
                M3CSecurity.SecurityAccessLevel level = M3CSecurity.SecurityAccessLevel.Customer1;
                M3CSecurity secure = new M3CSecurity(this, false);

                if (level != M3CSecurity.SecurityAccessLevel.Invalid)
                    secure.securityAccess(level);           // Some calls (like ReadVIN) won't need higher security.
                
                // ResetTPS and ResetAdaptive differ only in the routine byte their helpers send,
                // 0x21 and 0x22, and neither helper changes ECUState.
                if (ResetTPSIso15765() == null)
                    return false;
                else
                    return true;
                
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in ResetTPS()", ex);
                retVal = false;
            }
            return retVal;
        }

        public override bool ResetAdaptive()
        {
            bool retVal = false;
            try
            {
                M3CSecurity.SecurityAccessLevel level = M3CSecurity.SecurityAccessLevel.Customer1;
                M3CSecurity secure = new M3CSecurity(this, false);

                if (level != M3CSecurity.SecurityAccessLevel.Invalid)
                    secure.securityAccess(level);           // Some calls (like ReadVIN) won't need higher security.
                
                
                // Errors from the security step and a thrown refusal both land in the catch below
                // and give false.
                if (ResetAdaptiveIso15765() == null)
                    return false;
                else
                    return true;
                
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in ResetAdaptive()", ex);
                retVal = false;
            }
            return retVal;
        }

        public override bool WritePIN(string pin)
        {
            bool retVal = false;
            try
            {
                M3CSecurity.SecurityAccessLevel level = M3CSecurity.SecurityAccessLevel.Customer3;
                M3CSecurity secure = new M3CSecurity(this, false);

                if (level != M3CSecurity.SecurityAccessLevel.Invalid)
                    secure.securityAccess(level);           // Some calls (like ReadVIN) won't need higher security.

                // As with WriteVIN, a missing reply marks the ECU not connected before false is
                // returned.
                if (WritePinIso15765(pin) == null)
                    return false;
                else
                    return true;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in WritePIN()", ex);
                retVal = false;
            }
            return retVal;
        }

        public override bool ClearTroubleCodes()
        {
            bool retVal = false;
            try
            {
                // No security access is opened before clearing codes, unlike the other write-style
                // calls in this class.
                return ClearDiagnosticInformation() != null;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in ClearTroubleCodes()", ex);
                retVal = false;
            }
            return retVal;
        }

        public override byte[] RequestDataItem(DataItemDescriptor item)
        {
            byte[] result=null;

            // Broadcast items are fetched by address with a plain CAN request and returned whole;
            // all other items use ReadDataByLocalId and lose the echoed id byte.
            if (item.Broadcast)
            {
                CANPacket response = null;
                try
                {
                    App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                    {
                        // The item address is passed directly with no service, unlike the local-id
                        // path below.
                        response = (CANPacket)CANSendAndWait(timeout, numRetries, null, item.Address);
                    });
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("Error in Iso1576 RequestDataItem() CAN packet. ", ex);
                }
                if (response != null)
                {
                    // The payload is copied into a new array of the same length, so the result
                    // does not share the packet's buffer.
                    result = new byte[response.Payload.Length];
                    Array.Copy(response.Payload, 0, result, 0, response.Payload.Length);
                }
            }
            else
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    Iso15765Packet response = null;
                    try
                    {
                        // The address is cast to one byte, so only its low eight bits form the
                        // local id sent.
                        response = (Iso15765Packet)Iso15765SendAndWait(timeout, numRetries, Iso15765Service.ReadDataByLocalId, new byte[] { (byte)item.Address });
                    }
                    catch (Exception ex)
                    {
                        Logging.Log.DebugException("Error in Iso15765 RequestDataItem(). ", ex);
                    }

                    if (response != null)
                    {
                        // The reply must echo the requested id as its first byte; an empty payload
                        // or a different id gives null.
                        if (response.Payload.Length < 1 || response.Payload[0] != item.Address)
                        {
                            // Valid dataitem returns 7F 21 12 for invalid item.
                            result = null;
                            return;
                        }

                        // Example: asking for id 0x10 and receiving payload 10 4A 01 returns the
                        // two bytes 4A 01.
                        result = new byte[response.Payload.Length - 1];
                        Array.Copy(response.Payload, 1, result, 0, response.Payload.Length - 1);
                    }
                });
            }

            // Null means no reply, a mismatched reply or an exception swallowed above; callers
            // cannot tell these apart.
            return result;
        }

        /// <summary>
        /// Runs a fixed sequence and returns four status bytes: session 0x85, Customer1 security,
        /// routine 0x01, routine 0x04, then routine 0x05, whose reply carries the status.
        /// </summary>
        public byte[] GetReprogrammingStatus()
        {
            Iso15765Packet response = null;
            string errorMessage = "";
            byte[] status;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    Iso15765SendAndWait(1000, numRetries, Iso15765Service.StartDiagnosticSession, new byte[] { 0x85 });

                    M3CSecurity secure = new M3CSecurity(this, false);
                    secure.securityAccess(M3CSecurity.SecurityAccessLevel.Customer1);

                    try
                    {
                        // Any exception from routine 0x01 is swallowed and the sequence continues
                        // with routine 0x04.
                        Iso15765SendAndWait(3000, numRetries, Iso15765Service.StartRoutineByLocalId, new byte[] { 0x01 });
                    }
                    catch
                    {
                    }

                    // Routine 0x04 gets the longest wait in this class, 6000, while the final 0x05
                    // request gets only 200.
                    Iso15765SendAndWait(6000, numRetries, Iso15765Service.StartRoutineByLocalId, new byte[] { 0x04 });
                    response = (Iso15765Packet)Iso15765SendAndWait(200, numRetries, Iso15765Service.StartRoutineByLocalId, new byte[] { 0x05 });
                });
            }
            catch (NackException ex)
            {
                // A refusal becomes a plain Exception whose message holds the reason byte as two
                // hex digits, for example "22" for 0x22; the finally block runs before it leaves
                // the method.
                throw new Exception("The process was NAKed with code: " + ex.NackPacket.Payload[1].ToString("X2"));
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in GetReprogrammingStatus. ", ex);
                // Other failures are only logged, and their message is kept so the null check
                // below can report it.
                errorMessage = ex.Message;
            }
            finally
            {
                // The ECU reset runs on every path, including after a refusal; if it throws, its
                // exception replaces any one already leaving the method.
                Iso15765SendAndWait(2000, numRetries, Iso15765Service.ECUReset, new byte[] { 0x01 });
            }

            if (response == null)
                throw new Exception("GetReprogrammingStatus failed. " + errorMessage);

            status = new byte[4];
            // Payload byte 0 is skipped and bytes 1 to 4 become the status; ConstrainedCopy throws
            // if the payload has fewer than five bytes.
            Array.ConstrainedCopy(response.Payload, 1, status, 0, 4);
            return status;
        }

        /// <summary>
        /// Starts local routine 0x21 and hands the reply back for ResetTPS to judge.
        /// </summary>
        protected Iso15765Packet ResetTPSIso15765()
        {
            Iso15765Packet resp = null;
 
            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    resp = (Iso15765Packet)Iso15765SendAndWait(timeout, numRetries, Iso15765Service.StartRoutineByLocalId, new byte[] { 0x21 });
                });
            }
            catch (Exception ex)
            {
                // Send errors are logged at debug level only and leave resp null, which the caller
                // reads as failure.
                Logging.Log.DebugException("Error in ResetTPSIso15765(). ", ex);
            }
            if (resp != null)
            {
                // Within a negative reply, only the OperationPending reason at payload byte 1
                // escapes the throw, and that reply is returned as is, so callers treat it as
                // success.
                if (resp.Service == Iso15765Service.NegativeAcknowlege)
                {
                    if (resp.Service != Iso15765Service.NegativeAcknowlege
                        || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                    {
                        string sErr = "ResetTPSIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                        Logging.Log.Error("Error in ResetTPSIso15765 " + sErr);
                        throw new Exception(sErr);
                    }
                }
            }
            return resp;
        }

        /// <summary>
        /// Starts local routine 0x22 and hands the reply back for ResetAdaptive to judge.
        /// </summary>
        protected Iso15765Packet ResetAdaptiveIso15765()
        {
            Iso15765Packet resp = null;
            
            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    resp = (Iso15765Packet)Iso15765SendAndWait(timeout, numRetries, Iso15765Service.StartRoutineByLocalId, new byte[] { 0x22 });
                });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in ResetAdaptiveIso15765(). ", ex);
            }
            if (resp != null)
            {
                // Same rule as ResetTPSIso15765: only a pending negative reply is returned rather
                // than thrown.
                if (resp.Service == Iso15765Service.NegativeAcknowlege)
                {
                    if (resp.Service != Iso15765Service.NegativeAcknowlege
                        || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                    {
                        string sErr = "ResetAdaptiveIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                        Logging.Log.Error("Error in ResetAdaptiveIso15765 " + sErr);
                        throw new Exception(sErr);
                    }
                }
            }
            return resp;
        }

        /// <summary>
        /// Polls only the test item table, using the same interval rule as GetDataItemValues.
        /// </summary>
        protected override void GetTestInfo()
        {
            try
            {
                foreach (DataItemDescriptor testData in _TestDataItems)
                {
                    if (testData.Active == true)
                    {
                        // Elapsed time since the last successful update is compared with the item
                        // interval in milliseconds; with Interval 500, an item last updated 600 ms
                        // ago is read, and one updated 400 ms ago is skipped.
                        TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - testData.LastUpdated.Ticks);
                        if (ts.TotalMilliseconds > testData.Interval)
                        {
                            Type dataitemdisplayas = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
                            object o = Activator.CreateInstance(dataitemdisplayas);
                            System.Reflection.MethodInfo di;
                            // The display method is looked up by the name stored on the item. If
                            // no method has that name, GetDataItemValue is used. An exception
                            // is logged; the rest of the pass goes on.
                            di = dataitemdisplayas.GetMethod(testData.DisplayAsFunction);
                            if (di == null)
                                di = dataitemdisplayas.GetMethod("GetDataItemValue");
                            try
                            {
                                di.Invoke(o, new object[] { this, testData, false });
                                // LastUpdated moves only after a successful invoke, so an item
                                // that throws is tried again on the next pass.
                                testData.LastUpdated = DateTime.Now;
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

                // Reached if the display type cannot be created, which ends this pass; a missing
                // method instead fails inside the inner try, and only that item is skipped.
                Logging.Log.ErrorException("Error in GetDataItemValues()", ex);
            }
        }
        #endregion

        #region Diagnostics
/// <summary>
/// Replaces _TroubleCodes with the codes from an unfiltered status read and returns that field; no
/// reply or any failure sets it to an empty list.
/// </summary>
public override List<TroubleCode> GetTroubleCodes()
        {
            try
            {

                Iso15765Packet resp;
                byte numFaults = 0;
                try
                {
                    resp = ReadDtcsByStatus(0x00, 0x000000); // No filter
                    if (resp != null)
                    {
                        // Payload byte 0 is the count and each code takes three bytes after it, so
                        // code i starts at offset i*3+1; with a count of 2, the codes start at
                        // bytes 1 and 4.
                        numFaults = resp.Payload[0];
                        TroubleCode tc;
                        List<TroubleCode> newTC = new List<TroubleCode>(numFaults);
                        // Both the count and the index are bytes, so at most 255 codes are read.
                        for (byte i = 0; i < numFaults; i++)
                        {
                            tc = new TroubleCode(i * 3 + 1, resp.Payload, this);
                            newTC.Add(tc);
                        }
                        _TroubleCodes = newTC;
                    }
                    else
                    {
                        _TroubleCodes = new List<TroubleCode>();
                    }
                }
                catch (Exception ex)
                {

                    Logging.Log.ErrorException("Error in GetTroubleCodes() EngineType.Iso15765. ", ex);
                    _TroubleCodes = new List<TroubleCode>();
                }
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in GetTroubleCodes(). ", ex);
            }
            return _TroubleCodes;
        }

        /// <summary>
        /// Sends the status byte, then the group as high byte and low byte; only bits 0 to 15 of
        /// groupOfDiagInfo are used, so 0x12345 sends 23 45.
        /// </summary>
        protected Iso15765Packet ReadDtcsByStatus(byte Status, uint groupOfDiagInfo)
        {
            Iso15765Packet resp = null;

            try
            {
                // Passes a retry count of 2 rather than numRetries.
                App.TheTool.SendAndWaitWithRetry(2, () =>
                {
                    resp = (Iso15765Packet)Iso15765SendAndWait(timeout, numRetries, Iso15765Service.ReadDiagnosticTroubleCodesByStatus,
                        new byte[] { Status, (byte)(groupOfDiagInfo >> 8), (byte)(groupOfDiagInfo & 0xff) });
                });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in ReadDtcsByStatus()", ex);
            }
            if (resp != null)
            {
                // A pending negative reply is returned; any other refusal is logged and thrown.
                if (resp.Service == Iso15765Service.NegativeAcknowlege)
                {
                    if (resp.Service != Iso15765Service.NegativeAcknowlege
                        || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                    {
                        string sErr = "ReadDTCsByStatus was NAKed with code " + resp.Packet[1].ToString("X2");
                        Logging.Log.Error("Error in Iso15765Packet ReadDtcsByStatus " + sErr);
                        throw new Exception(sErr);
                    }
                }
            }
            return resp;
        }

        protected Iso15765Packet RunOutputStateTestIso15765(int param1, int param2, int param3)
        {
            Iso15765Packet resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    // Each parameter is cast to a byte, keeping its low eight bits, so 300 is sent
                    // as 0x2C.
                    resp = (Iso15765Packet)Iso15765SendAndWait(timeout, numRetries, Iso15765Service.IoControlByLocalId,
                        new byte[] { (byte)param1, (byte)param2, (byte)param3 });
                });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in RunOutputStateTestIso15765(). ", ex);
            }
            if (resp != null)
            {
                if (resp.Service == Iso15765Service.NegativeAcknowlege)
                {
                    if (resp.Service != Iso15765Service.NegativeAcknowlege
                        || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                    {
                        string sErr = "RunOutputStateTestIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                        Logging.Log.Error("Error in RunOutputStateTestIso15765 " + sErr);
                        throw new Exception(sErr);
                    }
                }
            }
            return resp;
        }

        protected Iso15765Packet SendPinIso15765(string pin)
        {
            Iso15765Packet resp = null;
            

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    // The PIN is padded with spaces to at least six characters; PadRight does not
                    // shorten a longer PIN.
                    byte[] _pin = pin.PadRight(6).StringToByteArray();

                    byte[] packet = new byte[_pin.Length + 1];
                    // The id byte 0x92 leads the packet, ahead of the PIN bytes; WritePinIso15765
                    // uses 0x91 with the same layout.
                    packet[0] = 0x92;
                    Array.Copy(_pin, 0, packet, 1, _pin.Length);

                    resp = (Iso15765Packet)Iso15765SendAndWait(timeout, numRetries,
                           Iso15765Service.WriteDataByLocalId, packet);
                });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in WritePinIso15765(). ", ex);
            }
            // Unlike the VIN, model number and WritePin helpers, this one leaves ECUState
            // unchanged on every outcome.
            if (resp != null)
            {
                if (resp.Service == Iso15765Service.NegativeAcknowlege)
                {
                    if (resp.Service != Iso15765Service.NegativeAcknowlege
                        || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                    {
                        string sErr = "WritePinIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                        Logging.Log.Error("Error in WritePinIso15765 " + sErr);
                        throw new Exception(sErr);
                    }
                }
            }
           return resp;
        }


        protected bool VehicleRegistrationFlagIso15765()
        {
            
            string resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    // If the type or the HexByte method is missing, the exception is caught below
                    // and the flag reads false.
                    Type IDType = Type.GetType("DealerDiagnosticSystem.Models.ECU.ECUIDItemDisplayAs");
                    object oID = Activator.CreateInstance(IDType);
                    System.Reflection.MethodInfo midd = IDType.GetMethod("HexByte");

                    // The call passes _ecuid, the id text "94" and the numeric arguments 0, 1, 0
                    // and 300, and returns a string.
                    resp = (string)midd.Invoke(oID, new object[] { _ecuid, "94", 0, 1, 0, 300 });

                });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in VehicleRegistrationFlagIso15765(). ", ex);
            }

            int iResp = 0;
            // The text is parsed as a decimal integer; null, empty or unparsable text leaves 0, so
            // only a value above 0 gives true, for example "1" is true and "0" is false.
            Int32.TryParse(resp, out iResp);
            if (iResp > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        protected Iso15765Packet WriteVinIso15765(string vin)
        {
            Iso15765Packet resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    // The VIN is space-padded to 17 characters and placed after the id byte,
                    // giving an 18-byte packet when the conversion yields one byte per character.
                    byte[] _vin = vin.PadRight(17).StringToByteArray();

                    byte[] packet = new byte[_vin.Length + 1];
                    packet[0] = 0x90; // Vehicle Identification Number (VIN) code,
                    Array.Copy(_vin, 0, packet, 1, _vin.Length);

                    resp = (Iso15765Packet)Iso15765SendAndWait(timeout, numRetries,
                           Iso15765Service.WriteDataByLocalId, packet);
                });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in WriteVinIso15765(). ", ex);
            }

            // No reply marks the ECU not connected and a positive reply marks it connected; a
            // pending negative reply leaves ECUState as it was.
            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso15765Service.NegativeAcknowlege)
                {
                    if (resp.Service != Iso15765Service.NegativeAcknowlege
                        || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                    {
                        string sErr = "WriteVinIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                        Logging.Log.Error("Error in WriteVinIso15765 " + sErr);
                        throw new Exception(sErr);
                    }
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }

        protected Iso15765Packet WriteModelNumberIso15765(string modelnumber)
        {
            Iso15765Packet resp = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    // Model numbers use the same 17-character padding and layout as the VIN, with
                    // 0x93 as the leading byte.
                    byte[] _model = modelnumber.PadRight(17).StringToByteArray();

                    byte[] packet = new byte[_model.Length + 1];
                    packet[0] = 0x93; // Model number code
                    Array.Copy(_model, 0, packet, 1, _model.Length);

                    resp = (Iso15765Packet)Iso15765SendAndWait(timeout, numRetries,
                           Iso15765Service.WriteDataByLocalId, packet);
                });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in WriteModelNumberIso15765(). ", ex);
            }

            // ECUState follows the same three outcomes as in WriteVinIso15765.
            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso15765Service.NegativeAcknowlege)
                {
                    if (resp.Service != Iso15765Service.NegativeAcknowlege
                        || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                    {
                        string sErr = "WriteModelNumberIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                        Logging.Log.Error("Error in WriteModelNumberIso15765 " + sErr);
                        throw new Exception(sErr);
                    }
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }

        protected Iso15765Packet WritePinIso15765(string pin)
        {
            Iso15765Packet resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                   {
                       // Padding and layout match SendPinIso15765 except for the leading id byte.
                       byte[] _pin = pin.PadRight(6).StringToByteArray();

                       byte[] packet = new byte[_pin.Length + 1];
                       packet[0] = 0x91;
                       Array.Copy(_pin, 0, packet, 1, _pin.Length);

                       resp = (Iso15765Packet)Iso15765SendAndWait(timeout, numRetries,
                              Iso15765Service.WriteDataByLocalId, packet);
                   });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in WritePinIso15765(). ", ex);
            }

            // ECUState follows the same three outcomes as in WriteVinIso15765.
            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso15765Service.NegativeAcknowlege)
                {
                    if (resp.Service != Iso15765Service.NegativeAcknowlege
                        || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                    {
                        string sErr = "WritePinIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                        Logging.Log.Error("Error in WritePinIso15765 " + sErr);
                        throw new Exception(sErr);
                    }
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }

        protected Iso15765Packet ClearDiagnosticInformation()
        {
            Iso15765Packet resp = null;
            // Sent high byte first, so the request data is FF 00.
            int groupOfDiagInfo = 0xff00;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    resp = (Iso15765Packet)Iso15765SendAndWait(timeout, numRetries, Iso15765Service.ClearDiagnosticInformation,
                        new byte[] { (byte)(groupOfDiagInfo >> 8), (byte)(groupOfDiagInfo & 0x00ff) });
                });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in ClearDiagnosticInformation(). ", ex);
            }
            if (resp != null)
            {
                if (resp.Service == Iso15765Service.NegativeAcknowlege)
                {
                    if (resp.Service != Iso15765Service.NegativeAcknowlege
                        || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                    {
                        string sErr = "ClearDiagnosticInformation was NAKed with code " + resp.Packet[1].ToString("X2");
                        Logging.Log.Error("Error in Iso15765Packet ClearDiagnosticInformation " + sErr);
                        throw new Exception(sErr);
                    }
                }
            }
            return resp;
        }

        /*
         * Returns dictionary of dtc snapshot record number and a reference to the associated trouble code.
         */
		public override Dictionary<int, TroubleCode> GetDTCSnapshotRecordList()
        {
			// Keys are positions 0, 1, 2 and so on in the order GetTroubleCodes returns, so they
			// match list indexes and are not numbers read from the ECU.
			Dictionary<int, TroubleCode> retVal = new Dictionary<int, TroubleCode>();
            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
					// Pass trouble code references, not the actual trouble codes
                    int i = 0;
                    // GetTroubleCodes also replaces _TroubleCodes while building this dictionary.
                    foreach (TroubleCode tc in GetTroubleCodes())
    					retVal.Add(i++, tc);
                });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in GetDTCSnapshotRecordList15765(). ", ex);
                // Failure is signalled by null, not by an empty dictionary.
                return null;
            }
            return retVal;
        }
        /*
         * Returns snapshot list of dataitems with values.
         */
        public override List<FreezeFrameItem> GetDTCSnapshotRecord(int recordNumber, TroubleCode code)
        {
            Iso15765Packet resp = null;
            List<FreezeFrameItem> retVal = new List<FreezeFrameItem>();

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    // The request is the code's first two raw bytes followed by 0x81; if no reply
                    // arrives, resp stays null and the parse below throws, which the catch turns
                    // into a null result.
                    resp = (Iso15765Packet)Iso15765SendAndWait(2000, numRetries, Iso15765Service.ReadFreezeFrameData,
                        new byte[] { code.RawCode[0], code.RawCode[1], 0x81 });

                    // The reply is parsed as a trouble code from offset 0 and compared by number,
                    // so a frame for a different code yields an empty list rather than null.
                    TroubleCode c = new TroubleCode(0, resp.Payload, this);

                    if (c.CodeNumber == code.CodeNumber)
                    {
                        // Received freeze frame is for the requested code.
                        foreach (FreezeFrameItem item in FreezeFrameItems)
                        {
                            Type dataitemdisplayas = Type.GetType("DealerDiagnosticSystem.Models.ECU.FreezeFrameDisplayAs");
                            object o = Activator.CreateInstance(dataitemdisplayas);
                            System.Reflection.MethodInfo di;
                            di = dataitemdisplayas.GetMethod(item.DisplayAsFunction);
                            if (di == null)
                                di = dataitemdisplayas.GetMethod("ConvertValue");
                            // Each conversion receives the whole payload and the item, and a
                            // missing named method falls back to ConvertValue; one failing item
                            // ends the read, and the method returns null.
                            di.Invoke(o, new object[] { resp.Payload, item, true });
                            retVal.Add(item);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in GetDTCSnapshotRecord(). ", ex);
                return null;
            }
            return retVal;


        }
        #endregion

        #region DataValues
/// <summary>
/// Polls every active item of the full table whose interval has passed, calling the
/// DataItemDisplayAs method named by the item, or GetDataItemValue, with this ECU, the item and
/// false.
/// </summary>
protected override void GetDataItemValues()
        {
            try
            {
                foreach (DataItemDescriptor dataItem in _AllDataItems)
                {
                    if (dataItem.Active == true)
                    {
                        TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - dataItem.LastUpdated.Ticks);
                        if (ts.TotalMilliseconds > dataItem.Interval)
                        {
                            Type dataitemdisplayas = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
                            object o = Activator.CreateInstance(dataitemdisplayas);
                            System.Reflection.MethodInfo di;
                            di = dataitemdisplayas.GetMethod(dataItem.DisplayAsFunction);
                            if (di == null)
                                di = dataitemdisplayas.GetMethod("GetDataItemValue");
                            try
                            {
                                di.Invoke(o, new object[] { this, dataItem, false });
                                // Only a successful read moves LastUpdated, so a failing item is
                                // retried on the next pass while the others go on.
                                dataItem.LastUpdated = DateTime.Now;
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

        #region ID 
/// <summary>
/// Only stores the id; nothing is sent to the ECU.
/// </summary>
protected override void SetUniqueId(string id)
        {
            _uniqueId = id;
        }
        /// <summary>
        /// Builds the unique id text from the row chosen by _uniqueItemReqId: column 5 gives the
        /// start, column 2 the length and column 1 the id passed to Text.
        /// </summary>
        protected override string GetUniqueIdItem()
        {
            try
            {
                int start, length;
                object[] idItem = App.TheDataLayer.GetEcuIdRow(_uniqueItemReqId); // Get the row for the ECU id item.
                if (!int.TryParse(idItem[5].ToString(), out start))
                    throw new FormatException("Start field invalid for ID=" + _uniqueItemReqId.ToString());
                if (!int.TryParse(idItem[2].ToString(), out length))
                    throw new FormatException("DataLength field invalid for ID=" + _uniqueItemReqId.ToString());
                // The stored start is 1-based, so 3 becomes 2, and 0 or a negative value becomes
                // 0.
                start = start > 0 ? start - 1 : 0;
                return new Models.ECU.ECUIDItemDisplayAs().Text(_ecuid, idItem[1].ToString(), start, length, 2, 300);
            }
            catch (Exception ex)
            {
                // Any failure, including a bad start or length field, is logged and returns null.
                App.Log.ErrorException("Failed to get unique id item for ECU.", ex);
                return null;
            }

        }
        #endregion
    }
}
