/*
 * Talks to one engine controller over ISO 15765, using 29-bit extended addressing on CAN2; only
 * data items flagged Broadcast are read with CANSendAndWait instead. The constructor loads item
 * collections and IDs from App.TheDataLayer and subscribes to device data. InitializeECUProtocol
 * must run before any traffic, since it creates Protocol and the reflash helper. VIN, model-number
 * and PIN writes share one order: start a diagnostic session, pass M3DSecurity access at a level
 * fixed per operation, then send WriteDataByLocalId with an identifier byte and space-padded text.
 * Most private *Iso15765 helpers swallow transport errors, return a null reply and throw on a
 * negative acknowledgement unless its reason is OperationPending. Polling and freeze-frame
 * decoding call display methods by name through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.J1939;
using PRIVIVAN.DNL2.Core.Protocols.Iso15765;
using DealerDiagnosticSystem.Models;

namespace DealerDiagnosticSystem.Models.ECU
{
    using static DealerDiagnosticSystem.Logging;
    /// <summary>
    /// Every request in this class goes through Iso15765SendAndWait, except broadcast data items,
    /// which use CANSendAndWait; the helper methods rely on the addressing set up in
    /// InitializeECUProtocol.
    /// </summary>
    public class ECU_Engine_Synerject_M3D : ECUBase, IDisposable
    {
        /// <summary>
        /// Declared with new, so it hides the base member. Because the field is static, code that
        /// reads ReflashSupported through the ECUBase type gets the base value, not this one.
        /// </summary>
        public readonly static new bool ReflashSupported = true;
        public readonly static bool WriteDataSupported = true;

        #region Events

        #endregion

        #region Data Elements

        public const int numRetries = 0;
        /// <summary>
        /// Default wait passed as the first argument of Iso15765SendAndWait and CANSendAndWait.
        /// ReadPIN's session start passes 1000 instead, and the freeze-frame read passes 2000.
        /// </summary>
        public const int timeout = 250;

        /// <summary>
        /// Each get asks _ecuid for a new list with the arguments false and -1. This class caches
        /// nothing, so the result follows whichever ECUID instance _ecuid holds at that moment
        /// (CheckForNewValidECU replaces it).
        /// </summary>
        public override Dictionary<string, string> ECUIDs
        {
            get
            {
                return _ecuid.GetECUIDList(false, -1);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Only builds state from the data layer and attaches to device events; no bus traffic
        /// happens here. _canbus is left Unknown, and the protocol engine is not created until
        /// InitializeECUProtocol runs.
        /// </summary>
        public ECU_Engine_Synerject_M3D(EngineType enginetype, int ecuDBIdentifier, int accessLevel, int srcaddr, int destaddr)
        {
            _ecuid = new ECUID(this);               
            _canbus = BusNumber.Unknown;
            this.SourceAddress = srcaddr;
            this.DestinationAddress = destaddr;
            this.EngineType = enginetype;
            this.AccessLevel = accessLevel;
            this.ECUDBIdentifier = ecuDBIdentifier;
            // _AllDataItems and _FreezeFrameItems are both loaded for this ECU id and access
            // level, so the items that are polled and decoded depend on the access level given at
            // construction.
            _AllDataItems = new DataItemsCollection(ecuDBIdentifier, accessLevel);

            // _TestDataItems is built from a list of type codes that holds only 92, unlike the
            // ECU-specific _AllDataItems. GetTestInfo polls this smaller set.
            List<int> types = new List<int>();
            types.Add(92);
            _TestDataItems = new DataItemsCollection(types);

            ECUState = ECUStateEnum.ecustateUnknown;
            DataUpdateSuspended = false;
            _FreezeFrameItems = new FreezeFrameItemsCollection(ecuDBIdentifier, accessLevel);

            Description = App.TheDataLayer.GetECUApplicationDescription(ECUDBIdentifier);
            IconFilename = App.TheDataLayer.GetECUApplicationIconFilename(ECUDBIdentifier);

            _canId = App.TheDataLayer.GetCanId(ecuDBIdentifier);
            // GetEcuInfo returns an object array. Element 7 becomes the row id that
            // GetUniqueIdItem later passes to GetEcuIdRow. Convert.ToInt32 turns a null element
            // into 0 and throws on non-numeric text, which ends construction.
            _uniqueItemReqId = Convert.ToInt32(((object[])App.TheDataLayer.GetEcuInfo(ecuDBIdentifier))[7]);

            _ecuDbId = ecuDBIdentifier;
            _application = ECUApplicationEnum.ecuEngine;

            // The device's event now holds a reference to this instance for as long as the handler
            // stays attached.
            Tool.Instance.Device.DataReceived += Device_DataReceived;
        }

        #endregion

        #region Startup

        public override void InitializeECUProtocol()
        {
            try
            {
                _lastHeardFrom = Environment.TickCount;
                // A System.Threading.Timer callback runs on a thread-pool thread. OnActivityTimer
                // first fires after ECU_ACTIVITY_CHECK_FREQ milliseconds and then repeats at that
                // period, starting from the tick count stored just above.
                _activityTimer = new System.Threading.Timer(OnActivityTimer, null, ECU_ACTIVITY_CHECK_FREQ, ECU_ACTIVITY_CHECK_FREQ);
                // The engine is opened on CAN2 with this ECU's source and destination addresses,
                // while _canbus set in the constructor stays Unknown.
                Protocol = App.TheTool.Device.GetProtocolEngine<Iso15765Engine>(new Iso15765Engine.EngineStartup(this.SourceAddress, this.DestinationAddress, AddressFormat.Extended29bit, BusNumber.CAN2));
                // Sets the static default addressing of Iso15765Packet to the same format and
                // addresses as the engine above, so packets built without explicit addressing
                // match this ECU.
                Iso15765Packet.ConfigureDefault(AddressFormat.Extended29bit, SourceAddress, DestinationAddress);
                // Created last, so _Reflash is assigned only when every earlier step in the try
                // block completed.
                _Reflash = new M3DReflash(this);
            }
            catch (Exception ex)
            {
                // A NullReferenceException is treated as the no-communication case and logged only
                // at debug level; every other exception is logged as an error. Neither is
                // rethrown, so the caller gets no signal, and any field after the failing step
                // keeps its previous value.
                if (ex.GetType() == typeof(System.NullReferenceException))
                {
                    Logging.Log.Debug("No comm ECU_Engine_Synerject_M3D.InitializeECUProtocol");
                }
                else
                {
                    Logging.Log.ErrorException("Error in InitializeECUProtocol() ECU_M3D.", ex);
                }
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Looks up the model year for the current vehicle at the current release level. The result
        /// is true only for years above 2012: "2013" gives true, "2012" gives false. TryParse
        /// leaves m at 0 on empty or non-numeric text, so an unknown year also gives false.
        /// </summary>
        public override bool SupportsVehicleRegistration() 
        {
            // M3D was registered for 2013 MY and later products (which start 2012 MY production)

            string modelyear = App.TheDataLayer.GetModelYearFromVehicleId(App.TheTool.CurrentVehicleId,
                Convert.ToInt32(SystemInfo.VehicleReleaseLevel()));
            int m = 0;
            try
            {
                Int32.TryParse(modelyear, out m);
            }
            catch (Exception)
            { }

            if (m <= 2012)
            {
                return false;
            }
            return true;
        }

        public override bool SupportsResetAdaptive() 
        {
            return false;        
        }

        public override bool SupportsResetTPS()
        {
            return false;        
        }

        public override string LookForVIN()
        {
            return _ecuid.LookForVIN();
        }

        public override string LookForModelNumber()
        {
            return _ecuid.LookForModelNumber();
        }
        
        // At ECU startup time prior to doing anything else, this routine will be called to see if any valid ECUs are connected.
        // It returns the ECU software name read from the ECU identification data.
        public override string CheckForNewValidECU()
        {
            // Each call replaces _ecuid with a new ECUID bound to this ECU. ECUIDs, LookForVIN,
            // LookForModelNumber and ReadPIN all use the new instance afterwards.
            _ecuid = new ECUID(this);               
            return _ecuid.GetECUIDValueByDescription("SAMNameofECUSWDescription", 1);
        }

        /// <summary>
        /// Only param1 to param3 go into the request. It returns true for any non-null reply, which
        /// includes a negative reply with reason OperationPending, because the helper returns that
        /// packet instead of throwing. Any other negative reply throws inside the helper and ends
        /// here as false.
        /// </summary>
        public override bool RunOutputStateTest(Int32 param1, Int32 param2, Int32 param3, Int32 param4)
        {
            bool ret = false;
            try
            {
                ret = RunOutputStateTestIso15765(param1, param2, param3) != null;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in RunOutputStateTest()", ex);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Order is session start, then security access, then the PIN write. The session-start
        /// reply is discarded, so only exceptions stop the sequence. An exception from it or from
        /// securityAccess jumps to the catch and returns false before the PIN is sent.
        /// </summary>
        public override bool SendPin(string pin)
        {
            bool ret = false;
            try
            {
                Iso15765SendAndWait(timeout, 0, Iso15765Service.StartDiagnosticSession, 0x90);
                
                // Each operation uses its own level: Customer1 for SendPin and WriteVIN, Customer2
                // for WriteModelNumber, and Customer3 for WritePIN and ReadPIN.
                M3DSecurity.SecurityAccessLevel sec_level = M3DSecurity.SecurityAccessLevel.Customer1;

                M3DSecurity m3d = new M3DSecurity(this, false);
                if (sec_level != M3DSecurity.SecurityAccessLevel.None)
                {
                    m3d.securityAccess(sec_level);
                }
                if (SendPinIso15765(pin) == null)
                {
                	return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in SendPin()", ex);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// False is returned both when the flag is zero or unreadable and when an exception escapes
        /// the helper, so callers cannot tell these cases apart.
        /// </summary>
        public override bool VehicleRegistrationFlag()
        {
            bool ret = false;
            try
            {
                ret = VehicleRegistrationFlagIso15765();
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in VehicleRegistrationFlag()", ex);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Same session, Customer1 access and write order as SendPin. The write goes to local
        /// identifier 0x90 with the VIN padded to 17 characters, and the helper also updates
        /// ECUState from the reply.
        /// </summary>
        public override bool WriteVIN(string vin)
        {
            bool ret = false;
            try
            {
                // start diagnostic session
                Iso15765SendAndWait(timeout, 0, Iso15765Service.StartDiagnosticSession, 0x90);
                // get SA
                M3DSecurity.SecurityAccessLevel sec_level = M3DSecurity.SecurityAccessLevel.Customer1;
                M3DSecurity m3d = new M3DSecurity(this, false);

                if (sec_level != M3DSecurity.SecurityAccessLevel.None)
                {
                    m3d.securityAccess(sec_level);
                }
                    if (WriteVinIso15765(vin) == null)
                    {
                        return false;
                    }

                return true;
               
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in WriteVIN()", ex);
                ret = false;
            }
            return ret;
        }

        // Writing new model number is a security sensitive operation
        public override bool WriteModelNumber(string modelnumber)
        {
            // Same order as WriteVIN, but at security level Customer2. False comes from a null
            // reply or from any exception, including a negative reply other than OperationPending.
            bool ret = false;
            try
            {
                // start diagnostic session
                Iso15765SendAndWait(timeout, 0, Iso15765Service.StartDiagnosticSession, 0x90);
                // get SA
                M3DSecurity.SecurityAccessLevel sec_level = M3DSecurity.SecurityAccessLevel.Customer2;
                M3DSecurity m3d = new M3DSecurity(this, false);

                if (sec_level != M3DSecurity.SecurityAccessLevel.None)
                {
                    m3d.securityAccess(sec_level);
                }

                
                    // The model number is padded to 17 characters like the VIN, but it is written
                    // under identifier 0x93.
                    if (WriteModelNumberIso15765(modelnumber) == null)
                    {
                        return false;
                    }

                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in WriteModelNumber()", ex);
                ret = false;
            }
            return ret;
        }

        public override bool ResetTPS()
        {
            return true;
        }

        public override bool ResetAdaptive()
        {
            return true;
        }

        /// <summary>
        /// Writes at identifier 0x91 after Customer3 access. SendPin, by contrast, sends the same
        /// six-character padded form at 0x92 after Customer1 access.
        /// </summary>
        public override bool WritePIN(string pin)
        {
            bool ret = false;
            try
            {
                // start diagnostic session
                Iso15765SendAndWait(timeout, 0, Iso15765Service.StartDiagnosticSession, 0x90);
                // get SA
                M3DSecurity.SecurityAccessLevel sec_level = M3DSecurity.SecurityAccessLevel.Customer3;
                M3DSecurity m3d = new M3DSecurity(this, false);

                if (sec_level != M3DSecurity.SecurityAccessLevel.None)
                {
                    m3d.securityAccess(sec_level);
                }

                if (WritePinIso15765(pin) == null)
                {
                	return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in WritePIN()", ex);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// True for any non-null reply, which includes an OperationPending negative reply. A null
        /// reply (no answer, or a transport error swallowed in the helper) gives false, and any
        /// other negative reply throws and is caught below.
        /// </summary>
        public override bool ClearTroubleCodes()
        {
            bool ret = false;
            try
            {
                return ClearDiagnosticInformation() != null;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in ClearTroubleCodes()", ex);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Unlike the write paths, the session start (waiting 1000 rather than timeout) and the
        /// security access run together in one SendAndWaitWithRetry call. The ID item is read only
        /// after that call returns. Any exception yields an empty string, never null.
        /// </summary>
        public override string ReadPIN()
        {
            string unique_id = "";
            try
            {
                // security access for read
                M3DSecurity.SecurityAccessLevel sec_level = M3DSecurity.SecurityAccessLevel.Customer3;
                M3DSecurity m3d = new M3DSecurity(this, false);
                if (sec_level != M3DSecurity.SecurityAccessLevel.None)
                {
                    App.TheTool.SendAndWaitWithRetry(0, () =>
                      {
                          Iso15765SendAndWait(1000, 0, Iso15765Service.StartDiagnosticSession, 0x90);
                          m3d.securityAccess(sec_level);
                      });
                }
                unique_id = _ecuid.GetEcuIdItem(154, true, true);
                return unique_id;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in ReadPIN()", ex);
                unique_id = "";
            }
            return unique_id;
        }
        /// <summary>
        /// Broadcast items are fetched with CANSendAndWait, passing null data and item.Address, and
        /// the whole CAN payload is copied. All other items are requested with ReadDataByLocalId
        /// using the low byte of item.Address. The result is null when no usable reply arrives.
        /// </summary>
        public override byte[] RequestDataItem(DataItemDescriptor item)
        {
            byte[] result = null;
            if (item.Broadcast)
            {
                CANPacket cp = null;
                // The broadcast branch catches exceptions outside the SendAndWaitWithRetry call,
                // while the other branch catches them inside its lambda. In the second branch the
                // wrapper never sees a transport exception.
                try
                {
                    App.TheTool.SendAndWaitWithRetry(0, () =>
                        {
                            cp = CANSendAndWait(timeout, 0, null, item.Address);
                        });
                }
                catch(Exception ex)
                {
                    Logging.Log.DebugException("Error in Iso1576 RequestDataItem() CAN packet. ", ex);
                }

                if (cp != null)
                {
                    result = new byte[cp.Payload.Length];
                    Array.Copy(cp.Payload, 0, result, 0, cp.Payload.Length);
                }
            }
            else
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    Iso15765Packet resp = null;
                    try
                    {
                        resp = Iso15765SendAndWait(timeout, 0, Iso15765Service.ReadDataByLocalId, (byte)item.Address);
                    }
                    catch (Exception ex)
                    {
                        Logging.Log.DebugException("Error in Iso15765 RequestDataItem(). ", ex);
                    }

                    if (resp != null)
                    {
                        // The reply must echo the requested local id as its first byte, and that
                        // byte is stripped. For example, a request for 0x0C with payload 0C 12 34
                        // gives 12 34, a payload of only 0C gives an empty array, and an empty or
                        // mismatched payload gives null.
                        if (resp.Payload.Length < 1 || resp.Payload[0] != (byte)item.Address)
                        {
                            result = null;
                        }
                        else
                        {
                            result = new byte[resp.Payload.Length - 1];
                            Array.Copy(resp.Payload, 1, result, 0, resp.Payload.Length - 1);
                        }
                    }
                });
            }
            return result;
        }

        #endregion

        #region Engine Unique Methods

        private Iso15765Packet ResetTPSIso15765()
        {
            Iso15765Packet resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                    {
                        resp = Iso15765SendAndWait(timeout, 0, Iso15765Service.StartRoutineByLocalId, 0x21);
                    });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in ResetTPSIso15765(). ", ex);
            }

            // Response can be negative (0x7F) if we only send and expect an echo back.
            if (resp != null && resp.Service == Iso15765Service.NegativeAcknowlege)
            {
                if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                {
                    string err_str = "ResetTPSIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                    Log.Error("Error in ResetTPSIso15765 " + err_str);
                    throw new Exception(err_str);
                }
            }
            return resp;
        }

        private Iso15765Packet ResetAdaptiveIso15765()
        {
            Iso15765Packet resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                    {
                        resp = Iso15765SendAndWait(timeout, 0, Iso15765Service.StartRoutineByLocalId, 0x22);
                    });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in ResetAdaptiveIso15765(). ", ex);
            }

            // Response can be negative (0x7F) if we only send and expect an echo back.
            if (resp != null && resp.Service == Iso15765Service.NegativeAcknowlege)
            {
                if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                {
                    string err_str = "ResetAdaptiveIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                    Log.Error("Error in ResetAdaptiveIso15765 " + err_str);
                    throw new Exception(err_str);
                }
            }

            return resp;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Polls _TestDataItems. An active item is due when more milliseconds than its Interval
        /// have passed since LastUpdated: with Interval 500, an item last updated 600 ms ago is
        /// polled and one updated 400 ms ago is skipped. The method named by DisplayAsFunction is
        /// invoked with (this, item, false).
        /// </summary>
        protected override void GetTestInfo()
        {
            try
            {
                foreach (DataItemDescriptor item in this._TestDataItems)
                {
                    if (item.Active)
                    {
                        TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - item.LastUpdated.Ticks);
                        if (ts.TotalMilliseconds > item.Interval)
                        {
                            // The type is resolved and instantiated again for every due item. If
                            // Type.GetType returns null, CreateInstance throws, and the outer
                            // catch logs the error and ends the whole pass.
                            Type DisplayAsType = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
                            object o = Activator.CreateInstance(DisplayAsType);

                            MethodInfo methodInfo = DisplayAsType.GetMethod(item.DisplayAsFunction);
                            // GetMethod returns null when no public method has that name, so
                            // unknown or empty DisplayAsFunction values fall back to
                            // GetDataItemValue.
                            if (methodInfo == null)
                            {
                                methodInfo = DisplayAsType.GetMethod("GetDataItemValue");
                            }

                            object[] parms = new object[] { this, item, false };
                            try
                            {
                                methodInfo.Invoke(o, parms);

                                // LastUpdated is set only after Invoke returns. A throwing item is
                                // logged and retried next time; the rest of the pass goes on.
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
        /// Reads trouble codes with status 0 and group 0. Payload[0] is the count, followed by
        /// three bytes per code starting at offset 1, so with a count of 2 the codes start at
        /// offsets 1 and 4. The list is also stored in _TroubleCodes.
        /// </summary>
        public override List<TroubleCode> GetTroubleCodes()
        {
            try
            {
                Iso15765Packet resp;
                byte numberOfDtcs = 0;

                try
                {
                    resp = ReadDtcsByStatus(0, 0);    // In this case we are using simple read method which is all 0's
                    if (resp != null)
                    {
                        numberOfDtcs = resp.Payload[0];
                        _TroubleCodes = new List<TroubleCode>(numberOfDtcs);
                        TroubleCode tc;
                        for (byte x = 0; x < numberOfDtcs; x++)
                        {
                            tc = new TroubleCode((x * 3) + 1, resp.Payload, this);
                            // Entries that decode to P0000 are dropped, so the returned list can
                            // be shorter than the count byte.
                            if (!tc.CodeNumber.Equals("P0000"))
                            {
                                _TroubleCodes.Add(tc);
                            }
                        }
                    }
                    else
                    {
                        // No reply and any exception both leave an empty list rather than null, so
                        // callers can always enumerate the result.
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

        //method to get the list and statuses of diagnostic trouble codes, given a status and group of diagnostic info
        private Iso15765Packet ReadDtcsByStatus(byte status, uint groupOfDiagInfo)
        {
            // groupOfDiagInfo is sent as two bytes, high byte first, and only its low 16 bits
            // survive: 0xFF00 gives FF 00, and 0x12345 gives 23 45.
            Iso15765Packet resp = null;

            try
            {
                // This is the only request in the class that passes 2 rather than 0 as the first
                // argument of SendAndWaitWithRetry.
                App.TheTool.SendAndWaitWithRetry(2, () =>
                    {
                        resp = Iso15765SendAndWait(timeout, 0, Iso15765Service.ReadDiagnosticTroubleCodesByStatus, status, (byte)(groupOfDiagInfo >> 8), (byte)(groupOfDiagInfo & 0xFF));
                    });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in ReadDtcsByStatus()", ex);
            }

            // Response can be negative (0x7F) if we only send and expect an echo back.
            if (resp != null && resp.Service == Iso15765Service.NegativeAcknowlege)
            {
                // A negative reply is returned to the caller only when its reason byte Payload[1]
                // equals OperationPending. Any other reason throws, and GetTroubleCodes catches
                // that and returns an empty list.
                if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                {
                    string err_str = "ReadDTCsByStatus was NAKed with code " + resp.Packet[1].ToString("X2");
                    Log.Error("Error in Iso15765Packet ReadDtcsByStatus " + err_str);
                    throw new Exception(err_str);
                }
            }

            return resp;
        }

        /// <summary>
        /// The three parameters are cast to bytes and sent in order, and each cast keeps only the
        /// low eight bits, so 300 becomes 0x2C.
        /// </summary>
        private Iso15765Packet RunOutputStateTestIso15765(Int32 param1, Int32 param2, Int32 param3)
        {
            Iso15765Packet resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                    {
                        resp = Iso15765SendAndWait(timeout, 0, Iso15765Service.IoControlByLocalId, (byte)param1, (byte)param2, (byte)param3);
                    });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in RunOutputStateTestIso15765(). ", ex);
            }

            // Response can be negative (0x7F) if we only send and expect an echo back.
            if (resp != null && resp.Service == Iso15765Service.NegativeAcknowlege)
            {
                if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                {
                    string err_str = "RunOutputStateTestIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                    Log.Error("Error in RunOutputStateTestIso15765 " + err_str);
                    throw new Exception(err_str);
                }
            }
            return resp;
        }

        /// <summary>
        /// Pads the PIN with spaces to at least six characters (longer PINs are kept whole),
        /// converts it with StringToByteArray and puts 0x92 in front. For example, "123" becomes
        /// "123   " behind 0x92. The buffer is rebuilt on every run of the lambda. Unlike the write
        /// helpers, this one leaves ECUState unchanged.
        /// </summary>
        private Iso15765Packet SendPinIso15765(string pin)
        {
            Iso15765Packet resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                    {
                        byte[] pinBytes = pin.PadRight(6).StringToByteArray();
                        byte[] pinData = new byte[pinBytes.Length + 1];
                        pinData[0] = 0x92;
                        Array.Copy(pinBytes, 0, pinData, 1, pinBytes.Length);
                        resp = Iso15765SendAndWait(timeout, 0, Iso15765Service.WriteDataByLocalId, pinData);
                    });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in WritePinIso15765(). ", ex);
            }

            // Response can be negative (0x7F) if we only send and expect an echo back.
            if (resp != null && resp.Service == Iso15765Service.NegativeAcknowlege)
            {
                if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                {
                    string err_str = "WritePinIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                    Log.Error("Error in WritePinIso15765 " + err_str);
                    throw new Exception(err_str);
                }
            }

            return resp;
        }

        /// <summary>
        /// Reads a value by calling ECUIDItemDisplayAs.HexByte through reflection with _ecuid,
        /// "9B", 0, 1, 0 and 300. The returned text is parsed with int.TryParse, so "01" gives
        /// true. Null, zero, text that does not parse, or a caught exception all leave val at 0 and
        /// give false.
        /// </summary>
        private bool VehicleRegistrationFlagIso15765()
        {
            string req_value = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                    {
                        Type DisplayAsType = Type.GetType("DealerDiagnosticSystem.Models.ECU.ECUIDItemDisplayAs");
                        object o = Activator.CreateInstance(DisplayAsType);

                        MethodInfo methodInfo = DisplayAsType.GetMethod("HexByte");

                        object[] parms = new object[] { _ecuid, "9B", 0, 1, 0, 300 };
                        req_value = (string)methodInfo.Invoke(o, parms);

                    });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in VehicleRegistrationFlagIso15765(). ", ex);
            }

            int val = 0;
            int.TryParse(req_value, out val);

            if (val > 0)
            {
                return true;
            }

            return false;
        }        
        
        /// <summary>
        /// Pads the VIN with spaces to 17 characters, converts it and puts local identifier 0x90 in
        /// front. For example, a 17-character VIN becomes 0x90 followed by the converted bytes. The
        /// reply also sets ECUState, unlike SendPinIso15765.
        /// </summary>
        private Iso15765Packet WriteVinIso15765(string vin)
        {
            Iso15765Packet resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(0 /*retries*/,
                    () =>
                    {
                        byte[] vinBytes = vin.PadRight(17).StringToByteArray();
                        byte[] vinData = new byte[vinBytes.Length + 1];
                        vinData[0] = 0x90;
                        Array.Copy(vinBytes, 0, vinData, 1, vinBytes.Length);
                        resp = Iso15765SendAndWait(timeout, 0, Iso15765Service.WriteDataByLocalId, vinData);
                    });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in WriteVinIso15765(). ", ex);
            }

            // Response can be negative (0x7F) if we only send and expect an echo back.
            if (resp == null)
            {
                // No reply, including a transport exception swallowed above, marks the ECU not
                // connected. WriteVIN then gets null and returns false.
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else if (resp.Service == Iso15765Service.NegativeAcknowlege)
            {
                // A reply with reason OperationPending skips both state updates, so ECUState keeps
                // its previous value while the packet is still returned as a success.
                if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                {
                    string err_str = "WriteVinIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                    Log.Error("Error in WriteVinIso15765 " + err_str);
                    throw new Exception(err_str);
                }
            }
            else
            {
                // Any reply that is not a negative acknowledgement is taken as proof that the ECU
                // is connected.
                ECUState = ECUStateEnum.ecustateConnected;
            }

            return resp;
        }    
        
        /// <summary>
        /// Same framing and ECUState handling as WriteVinIso15765, with identifier 0x93 and the
        /// model number padded to 17 characters.
        /// </summary>
        private Iso15765Packet WriteModelNumberIso15765(string modelnumber)
        {
            Iso15765Packet resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(0 /*retries*/, () =>
                    {
                        byte[] modelnumberBytes = modelnumber.PadRight(17).StringToByteArray();
                        byte[] modelnumberData = new byte[modelnumberBytes.Length + 1];
                        modelnumberData[0] = 0x93;
                        Array.Copy(modelnumberBytes, 0, modelnumberData, 1, modelnumberBytes.Length);
                        resp = Iso15765SendAndWait(timeout, 0, Iso15765Service.WriteDataByLocalId, modelnumberData);
                    });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in WriteModelNumberIso15765(). ", ex);
            }

            // Response can be negative (0x7F) if we only send and expect an echo back.
            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else if (resp.Service == Iso15765Service.NegativeAcknowlege)
            {
                if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                {
                    string err_str = "WriteModelNumberIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                    Log.Error("Error in WriteModelNumberIso15765 " + err_str);
                    throw new Exception(err_str);
                }
            }
            else
            {
                ECUState = ECUStateEnum.ecustateConnected;
            }
            return resp;
        }

        /// <summary>
        /// Same framing and ECUState handling as WriteVinIso15765, but with identifier 0x91 and the
        /// PIN padded to six characters.
        /// </summary>
        private Iso15765Packet WritePinIso15765(string pin)
        {
            Iso15765Packet resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                    {
                        byte[] pinBytes = pin.PadRight(6).StringToByteArray();
                        byte[] pinData = new byte[pinBytes.Length + 1];
                        pinData[0] = 0x91;
                        Array.Copy(pinBytes, 0, pinData, 1, pinBytes.Length);
                        resp = Iso15765SendAndWait(timeout, 0, Iso15765Service.WriteDataByLocalId, pinData);
                    });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in WritePinIso15765(). ", ex);
            }

            // Response can be negative (0x7F) if we only send and expect an echo back.
            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else if (resp.Service == Iso15765Service.NegativeAcknowlege)
            {
                if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                {
                    string err_str = "WritePinIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                    Log.Error("Error in WritePinIso15765 " + err_str);
                    throw new Exception(err_str);
                }
            }
            else
            {
                ECUState = ECUStateEnum.ecustateConnected;
            }
            return resp;
        }

        //method to clear the diagnostic information, which usually amounts to clearing diagnostic trouble codes
        private Iso15765Packet ClearDiagnosticInformation()
        {
            Iso15765Packet resp = null;
            // Sent high byte first as FF 00, through the same split used in ReadDtcsByStatus.
            int groupOfDiagInfo = 0xFF00;

            try
            {
                App.TheTool.SendAndWaitWithRetry(0,
                    () =>
                    {
                        resp = Iso15765SendAndWait(timeout, 0, Iso15765Service.ClearDiagnosticInformation, (byte)(groupOfDiagInfo >> 8), (byte)(groupOfDiagInfo & 0xFF));
                    });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in ClearDiagnosticInformation(). ", ex);
            }

            // Response can be negative (0x7F) if we only send and expect an echo back.
            if ((resp != null) && (resp.Service == Iso15765Service.NegativeAcknowlege))
            {
                if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != (byte)NackException.NackReason.OperationPending)
                {
                    string err_str = "ClearDiagnosticInformation was NAKed with code " + resp.Packet[1].ToString("X2");
                    Log.Error("Error in Iso15765Packet ClearDiagnosticInformation " + err_str);
                    throw new Exception(err_str);
                }
            }
            return resp;
        }

        /// <summary>
        /// Sends no snapshot request of its own. It numbers the codes from GetTroubleCodes from 0
        /// in list order, so three codes give keys 0, 1 and 2. An exception that reaches the catch
        /// returns null instead of an empty dictionary.
        /// </summary>
        public override Dictionary<int, TroubleCode> GetDTCSnapshotRecordList()
        {
            Dictionary<int, TroubleCode> retVal = new Dictionary<int, TroubleCode>();
            try
            {
                App.TheTool.SendAndWaitWithRetry(0,
                    () =>
                    {
                        int cnt = 0;
                        foreach (TroubleCode code in GetTroubleCodes())
                        {
                            retVal.Add(cnt++, code);
                        }
                    });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in GetDTCSnapshotRecordList15765(). ", ex);
                return null;
            }
            return retVal;
        }

        /// <summary>
        /// Requests freeze-frame data with the code's first two raw bytes and 0x81, waiting 2000.
        /// The reply is decoded as a TroubleCode from offset 0. Only when its CodeNumber equals the
        /// requested one is every FreezeFrameItem converted and added; otherwise the list stays
        /// empty.
        /// </summary>
        public override List<FreezeFrameItem> GetDTCSnapshotRecord(int recordNumber, TroubleCode code)
        {
            Iso15765Packet resp = null;
            List<FreezeFrameItem> retVal = new List<FreezeFrameItem>();

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                    {
                        resp = Iso15765SendAndWait(2000, 0, Iso15765Service.ReadFreezeFrameData, code.RawCode[0], code.RawCode[1], 0x81);
                        TroubleCode snapCode = new TroubleCode(0, resp.Payload, this);
                        if (snapCode.CodeNumber == code.CodeNumber)
                        {
                            foreach (FreezeFrameItem item in FreezeFrameItems)
                            {
                                Type DisplayAsType = Type.GetType("DealerDiagnosticSystem.Models.ECU.FreezeFrameDisplayAs");
                                object o = Activator.CreateInstance(DisplayAsType);
                                // Items whose DisplayAsFunction names no public method fall back
                                // to ConvertValue. Each call receives the full reply payload, the
                                // item and true.
                                MethodInfo methodInfo = DisplayAsType.GetMethod(item.DisplayAsFunction);
                                if (methodInfo == null)
                                {
                                    methodInfo = DisplayAsType.GetMethod("ConvertValue");
                                }
                                object[] parms = new object[] { resp.Payload, item, true };
                                methodInfo.Invoke(o, parms);
                                retVal.Add(item);
                            }
                        }
                    });
            }
            catch (Exception ex)
            {
                // Any exception that reaches this catch, including one from reflection or from
                // decoding the reply, makes the caller receive null instead of a partial list.
                Logging.Log.DebugException("Error in GetDTCSnapshotRecord(). ", ex);
                return null;
            }

            return retVal;
        }

        /// <summary>
        /// Same polling as GetTestInfo but over _AllDataItems. An item that throws keeps its old
        /// LastUpdated, so it becomes due again on the next pass, while the other items in the pass
        /// continue.
        /// </summary>
        protected override void GetDataItemValues()
        {
            try
            {
                foreach (DataItemDescriptor item in this._AllDataItems)
                {
                    if (item.Active)
                    {
                        TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - item.LastUpdated.Ticks);
                        if (ts.TotalMilliseconds > item.Interval)
                        {
                            Type DisplayAsType = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
                            object o = Activator.CreateInstance(DisplayAsType);

                            MethodInfo methodInfo = DisplayAsType.GetMethod(item.DisplayAsFunction);
                            if (methodInfo == null)
                            {
                                methodInfo = DisplayAsType.GetMethod("GetDataItemValue");
                            }

                            object[] parms = new object[] { this, item, false };
                            try
                            {
                                methodInfo.Invoke(o, parms);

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
        /// Looks up the row for _uniqueItemReqId. Column 5 is a 1-based start and column 2 a
        /// length, and both must parse as integers or a FormatException is thrown. Any failure is
        /// logged and returns null.
        /// </summary>
        protected override string GetUniqueIdItem()
        {
            try
            {
                object[] oa = App.TheDataLayer.GetEcuIdRow(_uniqueItemReqId);
                int s, l;
                if (!int.TryParse(oa[5].ToString(), out s))
                {
                    throw new FormatException("Start field invalid for ID=" + _uniqueItemReqId.ToString());
                }
                if (!int.TryParse(oa[2].ToString(), out l))
                {
                    throw new FormatException("DataLength field invalid for ID=" + _uniqueItemReqId.ToString());
                }
                // Converts the 1-based start to 0-based and clamps it at zero: 5 becomes 4, while
                // 0 or a negative value becomes 0.
                s = (s > 0) ? s - 1 : 0;
                ECUIDItemDisplayAs et = new ECUIDItemDisplayAs();
                // Reads the text with ECUIDItemDisplayAs.Text, passing column 1 of the row, the
                // adjusted start, the length, 2 and 300.
                return et.Text(_ecuid, oa[1].ToString(), s, l, 2, 300);
            }
            catch (Exception ex)
            {
                App.Log.ErrorException("Failed to get unique id item for ECU.", ex);
                return null;
            }
        }

        public override string TypeName { get; set; } 
        #endregion
    }
}
