/*
 * Drives one engine ECU over ISO 15765 for a diagnostic tool: it reads live data items, trouble
 * codes and freeze frames, reads identity values, and writes the VIN, model number and PINs. The
 * constructor loads descriptors and settings from App.TheDataLayer and hooks the device's
 * DataReceived event; InitializeECUProtocol then builds the protocol engine, activity timer and
 * reflash helper. Bus requests go through App.TheTool.SendAndWaitWithRetry and
 * Iso15765SendAndWait. The private request helpers turn a negative acknowledgement into an
 * exception, which the public methods catch, log and report as false, null, an empty string or an
 * empty list. Each write first opens a session with 0x90 and runs M3DSecurity at a per-item level
 * before the write request.
 */
namespace DealerDiagnosticSystem.Models.ECU {
/// <summary>
/// ECU Specialization:  M3D ETC V5
/// </summary>
using System;
using System.Collections.Generic;
using System.Threading;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso15765;


// ECU Specialization:  M3D ETC V5
//
public class ECU_Engine_Synerject_M3D_ETC : ECUBase, IDisposable
{
    public static readonly bool ReflashSupported = true;
    public static readonly bool WriteDataSupported = true;

    /// <summary>
    /// Passed as the wait time of most requests here; ReadPIN's session request uses 1000 and the
    /// freeze-frame read uses 2000.
    /// </summary>
    public const int timeout = 250;             // default comm timeout in mS
    /// <summary>
    /// Zero is passed as the retry count to SendAndWaitWithRetry by every request here except
    /// ReadDtcsByStatus, which passes 2.
    /// </summary>
    public const int numRetries = 0;            // default comm retries

    /// <summary>
    /// Built again on each read from the current _ecuid. After CheckForNewValidECU replaces that
    /// object, the list comes from the new one.
    /// </summary>
    public override Dictionary<string, string> ECUIDs { get { return _ecuid.GetECUIDList(false, -1); } }
    
    public override string TypeName { get; set; }

    #region Constructors/Destructors/Initialization
    /// <summary>
    /// Protocol and the reflash helper are not created here; InitializeECUProtocol assigns them.
    /// </summary>
    public ECU_Engine_Synerject_M3D_ETC(EngineType enginetype, int ecuDBIdentifier, int accessLevel, int srcaddr, int destaddr)
        : base()
    {
        _ecuid = new ECUID(this);
        _canbus = BusNumber.Unknown;
        SourceAddress = srcaddr;
        DestinationAddress = destaddr;
        EngineType = enginetype;
        AccessLevel = accessLevel;
        ECUDBIdentifier = ecuDBIdentifier;
        _AllDataItems = new DataItemsCollection(ecuDBIdentifier, accessLevel);
        // The test-item collection is built from a list holding the single identifier 92, and
        // GetTestInfo polls only that set.
        List<int> tsts=new List<int>();
        tsts.Add(92);
        _TestDataItems = new DataItemsCollection(tsts);
        ECUState = ECUStateEnum.ecustateUnknown;
        DataUpdateSuspended = false;
        _FreezeFrameItems = new FreezeFrameItemsCollection(ecuDBIdentifier, accessLevel);
        this.Description = App.TheDataLayer.GetECUApplicationDescription(ECUDBIdentifier);
        this.IconFilename = App.TheDataLayer.GetECUApplicationIconFilename(ECUDBIdentifier);
        _canId = App.TheDataLayer.GetCanId(ecuDBIdentifier);
        // Element 7 of the ECU info row is the ECU ID row key that GetUniqueIdItem looks up later.
        // Convert.ToInt32 throws if it is not numeric, which makes construction fail.
        _uniqueItemReqId = Convert.ToInt32(App.TheDataLayer.GetEcuInfo(ecuDBIdentifier)[7]);
        _ecuDbId = ecuDBIdentifier;
        _application = ECUApplicationEnum.ecuEngine;

        //Add event monitors.
        Tool.Instance.Device.DataReceived += Device_DataReceived;
    }
    #endregion Constructors/Destructors/Initialization

    #region ECU Interface Methods
    public override void InitializeECUProtocol()
    {
        try
        {
            // The last-heard tick is reset before the timer starts, so the first activity check
            // measures from now. The timer first fires after ECU_ACTIVITY_CHECK_FREQ and then
            // repeats at that period.
            _lastHeardFrom = Environment.TickCount;
            _activityTimer = new Timer(OnActivityTimer, null, ECU_ACTIVITY_CHECK_FREQ, ECU_ACTIVITY_CHECK_FREQ);

            //  Create the Protocol object for reading and writing data items
            Protocol = App.TheTool.Device.GetProtocolEngine<Iso15765Engine>(
                new Iso15765Engine.EngineStartup(
                SourceAddress,
                DestinationAddress,
                AddressFormat.Normal11bit,
                default(BusNumber)));
            // Packet defaults use the same 11-bit addressing and the same source and destination
            // addresses as the engine created above, so the two stay in step.
            Iso15765Packet.ConfigureDefault(AddressFormat.Normal11bit, SourceAddress, DestinationAddress);

            // Created last, so it is not assigned if any earlier step in this block throws.
            _Reflash = new M3DReflash(this);
        }
        catch (Exception ex)
        {
            // The exact type is compared, so only a plain NullReferenceException is logged at
            // debug level as lack of communication. Any other exception is logged as an error, and
            // in neither case is it rethrown.
            if (ex.GetType() == typeof(NullReferenceException))
            {
                Logging.Log.Debug("No comm ECU_Engine_Synerject_M3D_ETC.InitializeECUProtocol");
            }
            else
            {
                Logging.Log.ErrorException("Error in InitializeECUProtocol() ECU_M3D.", ex);
            }
        }
    }
    //
    #region ECU Feature Identification Methods
    //
    public override bool SupportsVehicleRegistration()
    {
        /* this function will check the model year.
         */
        String year = App.TheDataLayer.GetModelYearFromVehicleId(App.TheTool.CurrentVehicleId, Convert.ToInt32(SystemInfo.VehicleReleaseLevel()));
        // Stays 0 if the year string does not parse, for example when it is null or empty, so such
        // vehicles are treated as unsupported.
        int year_int = 0;
        try
        {
            int.TryParse(year, out year_int);
        }
        catch (Exception)
        { }

        // Only model years after 2012 qualify: 2013 returns true and 2012 returns false.
        if (year_int > 2012)
            return true;

        return false;
    }
    public override bool SupportsResetAdaptive()
    {
        return false;
    }
    public override bool SupportsResetTPS()
    {
        return false;
    }
    //
    #endregion ECU Feature Identification Methods
    //
    //
    #region ECU ID Methods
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
        // The ECUID object is replaced before the read, so this read and every later use of _ecuid
        // work on the new instance. The value returned is whatever GetECUIDValueByDescription
        // yields for that description key.
        _ecuid = new ECUID(this);
        string swnumber = _ecuid.GetECUIDValueByDescription("SAMNameofECUSWDescription", 1);
        return swnumber;
    }
    //
    #endregion ECU ID Methods
    //
    #region Comm Methods
    public override bool RunOutputStateTest(int param1, int param2, int param3, int param4)
    {
        bool retVal = false;

        try
        {
            // Each parameter is cast to a byte, so only its low 8 bits reach the bus. For example,
            // 0x1FF is sent as 0xFF.
            // A null response, meaning no answer, returns false, as does an exception.
            if (RunOutputStateTestIso15765(param1, param2, param3) == null)
                return false;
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
    /// Three requests run in order: the session request with 0x90, the security exchange, then the
    /// write of identifier 0x92. The session response is not inspected, and an exception from any
    /// step, including a NAK from the write, ends in false.
    /// </summary>
    public override bool SendPin(string pin)
    {
        bool retVal = false;

        try
        {
            Iso15765SendAndWait(timeout, 0, Iso15765Service.StartDiagnosticSession, new byte[] { 0x90 }); //Extended

            // SendPin and WriteVIN use Customer1, WriteModelNumber uses Customer2, and WritePIN
            // and ReadPIN use Customer3.
            M3DSecurity.SecurityAccessLevel targetLvl = M3DSecurity.SecurityAccessLevel.Customer1;

            M3DSecurity sec = new M3DSecurity(this, false);

            if (targetLvl != M3DSecurity.SecurityAccessLevel.None)
                sec.securityAccess(targetLvl);

            // A null response means no reply arrived and gives false. A NAK other than 0x78 throws
            // inside SendPinIso15765 and is caught below.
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

    /// <summary>
    /// Any exception is logged and reported as false, the same answer given for a flag that is not
    /// set, so a caller cannot tell the two apart.
    /// </summary>
    public override bool VehicleRegistrationFlag()
    {
        bool retVal = false;

        try
        {
            retVal = VehicleRegistrationFlagIso15765(); //0x9B
            return retVal;
        }
        catch (Exception ex)
        {
            Logging.Log.ErrorException("Error in VehicleRegistrationFlag()", ex);
            retVal = false;
        }

        return retVal;
    }

    public override bool WriteVIN(string vin)
    {
        bool retVal = false;

        try
        {
            Iso15765SendAndWait(timeout, 0, Iso15765Service.StartDiagnosticSession, new byte[] { 0x90 }); //Extended

            M3DSecurity.SecurityAccessLevel targetLvl = M3DSecurity.SecurityAccessLevel.Customer1;

            M3DSecurity sec = new M3DSecurity(this, false);

            if (targetLvl != M3DSecurity.SecurityAccessLevel.None)
                sec.securityAccess(targetLvl);

            // Writes identifier 0x90 with the VIN padded to 17 characters. WriteVinIso15765 also
            // updates ECUState from the reply.
            if (WriteVinIso15765(vin) == null)
                return false;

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
            Iso15765SendAndWait(timeout, 0, Iso15765Service.StartDiagnosticSession, new byte[] { 0x90 }); //Extended

            M3DSecurity.SecurityAccessLevel targetLvl = M3DSecurity.SecurityAccessLevel.Customer2;

            M3DSecurity sec = new M3DSecurity(this, false);

            if (targetLvl != M3DSecurity.SecurityAccessLevel.None)
                sec.securityAccess(targetLvl);

            // Writes identifier 0x93 with the model number padded to 17 characters, like the VIN.
            if (WriteModelNumberIso15765(modelnumber) == null)
                return false;

            return true;
        }
        catch (Exception ex)
        {
            Logging.Log.ErrorException("Error in WriteModelNumber()", ex);
            retVal = false;
        }
        return retVal;
    }

    /// <summary>
    /// Returns true without sending any request; SupportsResetTPS reports false for this ECU.
    /// </summary>
    public override bool ResetTPS()
    {
        //ECU cannot write using this method
        return true;
    }

    /// <summary>
    /// Returns true without sending any request; SupportsResetAdaptive reports false for this ECU.
    /// </summary>
    public override bool ResetAdaptive()
    {
        //ECU cannot write using this method
        return true;
    }

    public override bool WritePIN(string pin)
    {
        bool retVal = false;

        try
        {
            Iso15765SendAndWait(timeout, 0, Iso15765Service.StartDiagnosticSession, new byte[] { 0x90 }); //Extended

            M3DSecurity.SecurityAccessLevel targetLvl = M3DSecurity.SecurityAccessLevel.Customer3;

            M3DSecurity sec = new M3DSecurity(this, false);

            if (targetLvl != M3DSecurity.SecurityAccessLevel.None)
                sec.securityAccess(targetLvl);

            // Writes identifier 0x91, whereas SendPin writes the same padded PIN to 0x92.
            if (WritePinIso15765(pin) == null)
                return false;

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
            // A null response, meaning no reply, returns false, as does a NAK exception or
            // another exception.
            if (ClearDiagnosticInformation() == null)
                return false;
            return true;
        }
        catch (Exception ex)
        {
            Logging.Log.ErrorException("Error in ClearTroubleCodes()", ex);
            retVal = false;
        }
        return retVal;
    }
    public override string ReadPIN()
    {
        string pin = "";

        try
        {
            M3DSecurity.SecurityAccessLevel sec_level = M3DSecurity.SecurityAccessLevel.Customer3;

            M3DSecurity m3d = new M3DSecurity(this, false);
            //ECUIDs item customer 3
            if (sec_level != M3DSecurity.SecurityAccessLevel.None)
                //sets to customer 3 session using security methods
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                    {
                        
                        Iso15765SendAndWait(1000, 0, Iso15765Service.StartDiagnosticSession, new byte[] { 0x90 }); //Extended

                        m3d.securityAccess(sec_level);
                    });
            

            // ECU ID item 154 is read only after the Customer3 security step. Its text is returned
            // as is, and any exception yields an empty string.
            pin = _ecuid.GetEcuIdItem(154, true, true);

            return pin;
        }
        catch (Exception ex)
        {
            Logging.Log.ErrorException("Error in ReadPIN()", ex);
            pin = "";
        }
        return pin;
    }


    /// <summary>
    /// Broadcast items are read with a raw CAN request keyed by item.Address and return the whole
    /// payload. Other items use ReadDataById with the address cast to one byte. Errors are logged,
    /// not thrown, so null means no data.
    /// </summary>
    public override byte[] RequestDataItem(DataItemDescriptor item)
    {
        byte[] result = null;

        if (item.Broadcast == true)
        {
            CANPacket cp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    // In this branch the try wraps SendAndWaitWithRetry itself. In the ISO branch
                    // below, the try is inside the lambda, so exceptions there never reach the
                    // wrapper.
                    cp = CANSendAndWait(timeout,
                        0,
                        null,
                        item.Address
                    );
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.Print(ex.Message);
                Logging.Log.DebugException("Error in Iso1576 RequestDataItem() CAN packet. ", ex);
            }
            if (cp != null)
            {
                // The payload is copied into a new array, so the caller does not hold the packet's
                // buffer.
                result = new byte[cp.Payload.Length];
                Array.Copy(cp.Payload, 0, result, 0, cp.Payload.Length);
            }
        }
        else
        {
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
            {
                Iso15765Packet response = null;

                try
                {
                    // The cast keeps only the low byte, so address 0x1F2 is requested as 0xF2 and
                    // must be echoed back as 0xF2.
                    response = Iso15765SendAndWait(timeout,
                        0,
                        Iso15765Service.ReadDataById,
                        (byte)item.Address
                    );
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.Print(ex.Message);
                    Logging.Log.DebugException("Error in Iso15765 RequestDataItem(). ", ex);
                }

                if (response != null)
                {
                    // The first payload byte must echo the requested identifier. For address 0x12
                    // and payload {0x12, 0xAA, 0xBB} the result is {0xAA, 0xBB}. A reply holding
                    // only the echo byte gives an empty array, not null.
                    if (response.Payload.Length < 1 || response.Payload[0] != (byte)item.Address)
                    {
                        result = null; // data did not match
                    }
                    else
                    {
                        result = new byte[response.Payload.Length - 1];
                        Array.Copy(response.Payload, 1, result, 0, response.Payload.Length - 1);
                    }
                }
            });
        }
        return result;
    }
    /// <summary>
    /// Starts local routine 0x21. ResetAdaptiveIso15765 below does the same with routine 0x22 and
    /// the same NAK handling.
    /// </summary>
    private Iso15765Packet ResetTPSIso15765()
    {
        Iso15765Packet resp = null;

        try
        {
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
            {
                resp = Iso15765SendAndWait(timeout,
                    0,
                    Iso15765Service.StartRoutineByLocalId,
                    0x21);
            });
        }
        catch (Exception ex)
        {
            Logging.Log.DebugException("Error in ResetTPSIso15765(). ", ex);
            System.Diagnostics.Debug.Print(ex.Message);
        }
        // Inside this block Service is always a NAK, so the inner test comes down to the second
        // payload byte. A value of 0x78 returns the NAK packet to the caller, and any other value
        // throws with resp.Packet[1] in the message. Every request helper below uses this same
        // rule.
        if (resp != null && resp.Service == Iso15765Service.NegativeAcknowlege)
        {
            if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
            {
                string msg = "ResetTPSIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                Logging.Log.Error("Error in ResetTPSIso15765 " + msg);
                throw new Exception(msg);
            }
        }
        return resp;
    }
    private Iso15765Packet ResetAdaptiveIso15765()
    {
        Iso15765Packet resp = null;

        try
        {
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
            {
                resp = Iso15765SendAndWait(timeout,
                    0,
                    Iso15765Service.StartRoutineByLocalId,
                    0x22);
            });
        }
        catch (Exception ex)
        {
            Logging.Log.DebugException("Error in ResetAdaptiveIso15765(). ", ex);
            System.Diagnostics.Debug.Print(ex.Message);
        }
        if (resp != null && resp.Service == Iso15765Service.NegativeAcknowlege)
        {
            if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
            {
                string msg = "ResetAdaptiveIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                Logging.Log.Error("Error in ResetAdaptiveIso15765 " + msg);
                throw new Exception(msg);
            }
        }
        return resp;
    }
    //
    #region Data Item Methods
    protected override void GetTestInfo()
    {
        try
        {
            // Each active test item is refreshed once more than its Interval in milliseconds has
            // passed since LastUpdated. For example, with Interval 500, 600 ms elapsed triggers a
            // read while 400 ms waits.
            foreach (DataItemDescriptor dataItem in _TestDataItems)
            {
                if (!dataItem.Active)
                    continue;

                TimeSpan interval = new TimeSpan(DateTime.Now.Ticks - dataItem.LastUpdated.Ticks);
                if (interval.TotalMilliseconds > dataItem.Interval)
                {
                    // Don't forget to update ALL CALLS to this string
                    string className = "DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs";
                    // The value call is found by reflection on DataItemDisplayAs: the method named
                    // by DisplayAsFunction, else GetDataItemValue. It is invoked on a new instance
                    // with this ECU, the item and false.
                    Type type = Type.GetType(className);
                    Object obj = Activator.CreateInstance(type);
                    var method = type.GetMethod(dataItem.DisplayAsFunction);
                    if (method == null)
                        method = type.GetMethod("GetDataItemValue");
                    try
                    {
                        method.Invoke(obj, new Object[] { this, dataItem, false });

                        // The timestamp is updated only after the value call returns. If that call
                        // throws, it is logged; the rest of the pass goes on.
                        dataItem.LastUpdated = DateTime.Now;
                    }
                    catch (Exception iex)
                    {
                        Logging.Log.ErrorException("Error in GetDataItemValues()", iex);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures outside a single item's call, such as the display type not being
            // found, and these end the rest of the pass.
            Logging.Log.ErrorException("Error in GetDataItemValues()", ex);
        }
    }
    
    public override List<TroubleCode> GetTroubleCodes()
    {
        try
        {
            Iso15765Packet response;
            byte nrTC = 0;
            try
            {
                // Status 0x00 and group 0 are sent as three zero bytes after the service.
                response = ReadDtcsByStatus(0x00, 0x000000);
                if (response != null)
                    nrTC = response.Payload[0];
                if (response != null)
                {
                    List<TroubleCode> troubles = new List<TroubleCode>(nrTC);
                    TroubleCode code;

                    for (byte tcIndex = 0; tcIndex < nrTC; tcIndex++)
                    {
                        // Each code takes three bytes after the count byte, so code 0 starts at
                        // offset 1, code 1 at 4 and code 2 at 7. Entries reading as P0000 are
                        // dropped, so the list can be shorter than the count.
                        code = new TroubleCode((tcIndex * 3) + 1, response.Payload, this);
                        if (!code.CodeNumber.Equals("P0000"))
                        {
                            troubles.Add(code);
                        }
                    }
                    // The result is stored in _TroubleCodes and returned. A null reply or a caught
                    // inner exception resets that field to an empty list.
                    this._TroubleCodes = troubles;
                }
                else
                {
                    // need to return blank list
                    _TroubleCodes = new List<TroubleCode>();
                }
            }
            catch (Exception err)
            {
                Logging.Log.ErrorException("Error in GetTroubleCodes() EngineType.Iso15765. ", err);
                _TroubleCodes = new List<TroubleCode>();
            }
        }
        catch (Exception ex)
        {
            Logging.Log.ErrorException("Error in GetTroubleCodes(). ", ex);
        }
        // If only the outer catch runs, the previous _TroubleCodes is returned unchanged.
        return _TroubleCodes;
    }
    //
    #endregion Data Item Methods
    //
    #region Trouble Code Methods
    private Iso15765Packet ReadDtcsByStatus(byte Status, UInt32 groupOfDiagInfo)
    {
        // Only the low 16 bits of groupOfDiagInfo are sent, high byte first. For 0x00FF00 the
        // bytes are 0xFF then 0x00, and bits above 16 are dropped.
        Iso15765Packet resp = null;

        try
        {
            App.TheTool.SendAndWaitWithRetry(2, () =>
            {
                resp = Iso15765SendAndWait(timeout,
                    0,
                    Iso15765Service.ReadDiagnosticTroubleCodesByStatus,
                    Status,
                    (byte)(groupOfDiagInfo >> 8),
                    (byte)(groupOfDiagInfo & 0xFF)
                    );
            });
        }
        catch (Exception ex)
        {
            Logging.Log.DebugException("Error in ReadDtcsByStatus()", ex);
        }
        if (resp != null && resp.Service == Iso15765Service.NegativeAcknowlege)
        {
            if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
            {
                string msg = "ReadDTCsByStatus was NAKed with code " + resp.Packet[1].ToString("X2");
                Logging.Log.Error("Error in Iso15765Packet ReadDtcsByStatus " + msg);
                throw new Exception(msg);
            }
        }
        return resp;
    }
    //
    private Iso15765Packet RunOutputStateTestIso15765(int param1, int param2, int param3)
    {
        Iso15765Packet resp = null;
        try
        {
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
            {
                // Sends IoControlByLocalId followed by the three parameter bytes in order.
                resp = Iso15765SendAndWait(timeout,
                    0,
                    Iso15765Service.IoControlByLocalId,
                    (byte)param1,
                    (byte)param2,
                    (byte)param3);

            });
        }
        catch (Exception ex)
        {
            Logging.Log.DebugException("Error in RunOutputStateTestIso15765(). ", ex);
        }
        if (resp != null && resp.Service == Iso15765Service.NegativeAcknowlege)
        {
            if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
            {
                string msg = "RunOutputStateTestIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                Logging.Log.Error("Error in RunOutputStateTestIso15765 " + msg);
                throw new Exception(msg);
            }
        }
        return resp;
    }
    //
    private Iso15765Packet SendPinIso15765(string pin)
    {
        Iso15765Packet resp = null;
        try
        {
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
            {
                // The PIN is padded with spaces to 6 characters but not cut if longer. Identifier
                // byte 0x92 is placed before the converted bytes, so the data is one byte longer
                // than the conversion.
                byte[] byt = pin.PadRight(6).StringToByteArray();
                byte[] data = new byte[byt.Length + 1];

                data[0] = 0x92;
                Array.Copy(byt, 0, data, 1, byt.Length);

                resp = Iso15765SendAndWait(timeout,
                    0,
                    Iso15765Service.WriteDataById,
                    data
                    );

            });
        }
        catch (Exception ex)
        {
            Logging.Log.DebugException("Error in WritePinIso15765(). ", ex);
        }
        if (resp != null && resp.Service == Iso15765Service.NegativeAcknowlege)
        {
            if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
            {
                string msg = "WritePinIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                Logging.Log.Error("Error in WritePinIso15765 " + msg);
                throw new Exception(msg);
            }
        }
        return resp;
    }
    //
    private bool VehicleRegistrationFlagIso15765() //True indicates that the flag has been written and is active in the ECU
    {
        string resp = null;
        int itrue;

        try
        {
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
            {
                string className = "DealerDiagnosticSystem.Models.ECU.ECUIDItemDisplayAs";
                Type type = Type.GetType(className);
                Object obj = Activator.CreateInstance(type);
                var method = type.GetMethod("HexByte");
                // HexByte on ECUIDItemDisplayAs is called by reflection with the ECU ID helper and
                // item "9B"; the numeric arguments are passed as given.
                resp = (String)method.Invoke(obj, new Object[] { _ecuid, "9B", 0, 1, 0, 300});
            });
        }
        catch (Exception ex)
        {
            Logging.Log.DebugException("Error in VehicleRegistrationFlagIso15765(). ", ex);
        }
        itrue = 0;
        // The returned string is parsed as a decimal integer. Null or text that does not parse
        // leaves 0, so only a positive number such as "1" counts as set.
        int.TryParse(resp, out itrue);

        if (itrue > 0)  // indicates true;
            return true;

        return false;      // indicates false
    }
    private Iso15765Packet WriteVinIso15765(string vin)
    {
        Iso15765Packet resp = null;
        try
        {
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
            {
                // The VIN is padded with spaces to 17 characters, and identifier 0x90 goes first
                // in the data.
                byte[] byt = vin.PadRight(17).StringToByteArray();
                byte[] data = new byte[byt.Length + 1];

                data[0] = 0x90;
                Array.Copy(byt, 0, data, 1, byt.Length);

                resp = Iso15765SendAndWait(timeout,
                    0,
                    Iso15765Service.WriteDataById,
                    data
                    );
            });
        }
        catch (Exception ex)
        {
            Logging.Log.DebugException("Error in WriteVinIso15765(). ", ex);
        }
        // The write helpers also update ECUState. No reply marks the ECU not connected, and a
        // non-NAK reply marks it connected. A 0x78 NAK leaves the state as it was but still
        // returns non-null, which the caller counts as success.
        if (resp == null)
        {
            this.ECUState = ECUStateEnum.ecustateNotConnected;
        }
        else if (resp.Service == Iso15765Service.NegativeAcknowlege)
        {
            if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
            {
                string msg = "WriteVinIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                Logging.Log.Error("Error in WriteVinIso15765 " + msg);
                throw new Exception(msg);
            }
        }
        else
        {
            this.ECUState = ECUStateEnum.ecustateConnected;
        }
       return resp;
    }
    private Iso15765Packet WriteModelNumberIso15765(string modelnumber)
    {
        Iso15765Packet resp = null;
        try
        {
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
            {
                // Padded to 17 characters like the VIN, under identifier 0x93.
                byte[] byt = modelnumber.PadRight(17).StringToByteArray();
                byte[] data = new byte[byt.Length + 1];

                data[0] = 0x93;
                Array.Copy(byt, 0, data, 1, byt.Length);

                resp = Iso15765SendAndWait(timeout,
                    0,
                    Iso15765Service.WriteDataById,
                    data
                    );
            });
        }
        catch (Exception ex)
        {
            Logging.Log.DebugException("Error in WriteModelNumberIso15765(). ", ex);
        }
        if (resp == null)
        {
            this.ECUState = ECUStateEnum.ecustateNotConnected;
        }
        else if (resp.Service == Iso15765Service.NegativeAcknowlege)
        {
            if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
            {
                string msg = "WriteModelNumberIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                Logging.Log.Error("Error in WriteModelNumberIso15765 " + msg);
                throw new Exception(msg);
            }
        }
        else
        {
            this.ECUState = ECUStateEnum.ecustateConnected;
        }
        return resp;
    }
    private Iso15765Packet WritePinIso15765(string pin)
    {
        Iso15765Packet resp = null;
        try
        {
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
            {
                // Identifier 0x91, with the same 6-character padding as SendPinIso15765.
                byte[] byt = pin.PadRight(6).StringToByteArray();
                byte[] data = new byte[byt.Length + 1];

                data[0] = 0x91;
                Array.Copy(byt, 0, data, 1, byt.Length);

                resp = Iso15765SendAndWait(timeout,
                    0,
                    Iso15765Service.WriteDataById,
                    data
                    );
            });
        }
        catch (Exception ex)
        {
            Logging.Log.DebugException("Error in WritePinIso15765(). ", ex);
        }
        if (resp == null)
        {
            this.ECUState = ECUStateEnum.ecustateNotConnected;
        }
        else if (resp.Service == Iso15765Service.NegativeAcknowlege)
        {
            if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
            {
                string msg = "WritePinIso15765 was NAKed with code " + resp.Packet[1].ToString("X2");
                Logging.Log.Error("Error in WritePinIso15765 " + msg);
                throw new Exception(msg);
            }
        }
        else
        {
            this.ECUState = ECUStateEnum.ecustateConnected;
        }
       return resp;
    }
    private Iso15765Packet ClearDiagnosticInformation()
    {
        Iso15765Packet resp = null;
        int groupOfDiagInfo = 0xFF00;
        try
        {
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
            {
                // 0xFF00 is split high byte first, so 0xFF and then 0x00 follow the service byte.
                resp = Iso15765SendAndWait(timeout,
                    0,
                    Iso15765Service.ClearDiagnosticInformation,
                    (byte)(groupOfDiagInfo >> 8),
                    (byte)(groupOfDiagInfo & 0xFF)
                    );

            });
        }
        catch (Exception ex)
        {
            Logging.Log.DebugException("Error in ClearDiagnosticInformation(). ", ex);
        }
        // As with the other requests, a null response is returned as is, and ClearTroubleCodes
        // treats it as failure.
        if (resp != null && resp.Service == Iso15765Service.NegativeAcknowlege)
        {
            if (resp.Service != Iso15765Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
            {
                string msg = "ClearDiagnosticInformation was NAKed with code " + resp.Packet[1].ToString("X2");
                Logging.Log.Error("Error in Iso15765Packet ClearDiagnosticInformation " + msg);
                throw new Exception(msg);
            }
        }
        return resp;
    }

    //
    #region Freeze Frame Support
    //

    public override Dictionary<int, TroubleCode> GetDTCSnapshotRecordList()
    {
        // Keys are positions 0, 1, 2 and so on, in the order GetTroubleCodes returns the codes,
        // not record numbers read from the ECU. No freeze-frame request is made here.
        Dictionary<int, TroubleCode> retVal = new Dictionary<int, TroubleCode>();

        try
        {
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    int index = 0;

                    foreach (TroubleCode code in GetTroubleCodes())
                    {
                        retVal.Add(index++, code);
                    }
                });
        }
        catch (Exception ex)
        {
            Logging.Log.DebugException("Error in GetDTCSnapshotRecordList15765(). ", ex);
            // An exception that reaches here gives null rather than an empty dictionary.
            return null;
        }
        return retVal;
    }

    public override List<FreezeFrameItem> GetDTCSnapshotRecord(int recordNumber, TroubleCode code)
    {
        Iso15765Packet resp = null;
        List<FreezeFrameItem> retVal = new List<FreezeFrameItem>();

        try
        {
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
            {
                // The request carries the two raw code bytes and 0x81, with a 2000 ms wait.
                resp = Iso15765SendAndWait(2000, 0, Iso15765Service.ReadFreezeFrameData, code.RawCode[0], code.RawCode[1], 0x81);

                // verify the raw codes match: this is the code associated with this snapshot.
                TroubleCode snapCode;
                // The code is parsed from offset 0 of the reply. If it differs from the requested
                // code, no items are added and an empty list is returned.
                snapCode = new TroubleCode(0, resp.Payload, this);
                if (snapCode.CodeNumber == code.CodeNumber)
                {
                    // Each freeze-frame item is passed, with the whole payload and true, to the
                    // FreezeFrameDisplayAs method named by its DisplayAsFunction, else
                    // ConvertValue. The item is then added to the result.
                    foreach (var item in this.FreezeFrameItems)
                    {
                        // Don't forget to update ALL CALLS to this string:
                        string className = "DealerDiagnosticSystem.Models.ECU.FreezeFrameDisplayAs";
                        Type type = Type.GetType(className);
                        Object obj = Activator.CreateInstance(type);
                        var method = type.GetMethod(item.DisplayAsFunction);
                        if (method == null)
                            method = type.GetMethod("ConvertValue");
                        method.Invoke(obj, new Object[] { resp.Payload, item, true });

                        retVal.Add(item);
                    }
                }

            });
        }
        catch (Exception ex)
        {
            Logging.Log.DebugException("Error in GetDTCSnapshotRecord(). ", ex);
            // Any exception that reaches here returns null instead of a partial list.
            return null;
        }
        return retVal;
    }

    #region ECU Identification
    //
    protected override void GetDataItemValues()
    {
        try
        {
            // Uses the same polling as GetTestInfo, but over every item in _AllDataItems. A
            // failing item keeps its old LastUpdated, so it is tried again on the next pass.
            foreach (DataItemDescriptor dataItem in _AllDataItems)
            {
                if (!dataItem.Active)
                    continue;

                TimeSpan interval = new TimeSpan(DateTime.Now.Ticks - dataItem.LastUpdated.Ticks);
                if (interval.TotalMilliseconds > dataItem.Interval)
                {
                    // Don't forget to update ALL CALLS to this string
                    string className = "DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs";
                    Type type = Type.GetType(className);
                    Object obj = Activator.CreateInstance(type);
                    var method = type.GetMethod(dataItem.DisplayAsFunction);
                    if (method == null)
                        method = type.GetMethod("GetDataItemValue");
                    try
                    {
                        method.Invoke(obj, new Object[] { this, dataItem, false });

                        dataItem.LastUpdated = DateTime.Now;
                    }
                    catch (Exception iex)
                    {
                        Logging.Log.ErrorException("Error in GetDataItemValues()", iex);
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
        // Stores the id only; no request is made.
        _uniqueId = id;
    }

    protected override string GetUniqueIdItem()
    {
        try
        {
            int start, datalen;
            // The row is looked up by the key read from the ECU info in the constructor. Column 5
            // is the start, column 2 the length, and column 1 the item passed on to Text.
            object[] ecuIdRow = App.TheDataLayer.GetEcuIdRow(this._uniqueItemReqId);

            if (!int.TryParse(ecuIdRow[5].ToString(), out start))
                throw new FormatException("Start field invalid for ID=" + _uniqueItemReqId.ToString());
            if (!int.TryParse(ecuIdRow[2].ToString(), out datalen))
                throw new FormatException("DataLength field invalid for ID=" + _uniqueItemReqId.ToString());

            // Converts a 1-based start to 0-based: 5 becomes 4, and 0 or a negative value becomes
            // 0.
            start = start > 0 ? start - 1 : 0;

            return new ECUIDItemDisplayAs().Text(_ecuid, ecuIdRow[1].ToString(), start, datalen, 2, 300);
        }
        catch (Exception e)
        {
            App.Log.ErrorException("Failed to get unique id item for ECU.", e);
            // A bad row or a failed read is logged and returns null instead of throwing.
            return null;
        }
    }

    #endregion ECU Identification
    #endregion Freeze Frame Support
    #endregion Trouble Code Methods
    #endregion Comm Methods
    #endregion ECU Interface Methods
    //
}
}
