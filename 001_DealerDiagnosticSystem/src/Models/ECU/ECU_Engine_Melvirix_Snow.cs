/*
 * Drives one engine control unit over ISO 14229 diagnostic requests on a CAN bus, filling the
 * ECUBase contract for identity, trouble codes, freeze frames, live data and service writes. The
 * constructor loads addresses, item collections and database fields from App.TheDataLayer.
 * InitializeECUProtocol later attaches the Iso14229Engine as Protocol, sets packet defaults and
 * starts the activity timer. Most public methods wrap a private helper that builds the request
 * bytes and sends them through App.TheTool.SendAndWaitWithRetry and Iso14229SendAndWait; the
 * helper turns a negative reply into an exception, which the wrapper may log and map to false or
 * null. Writes and resets run the security access step before their request, and data and
 * freeze-frame values are decoded by methods looked up by name through reflection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;

namespace DealerDiagnosticSystem.Models.ECU
{
    using static DealerDiagnosticSystem.Logging;
    public class ECU_Engine_Melvirix_Snow : ECUBase
    {
        /// <summary>
        /// Passed as the retry count to every SendAndWaitWithRetry call in this class except
        /// ReadDtcInformation, which passes 2 directly.
        /// </summary>
        public const int numRetries = 0;
        /// <summary>
        /// First argument to Iso14229SendAndWait for the resets, the output test and non-broadcast
        /// data items, and to CANSendAndWait for broadcast items; the ID block, PIN, write, DTC and
        /// clear requests pass 1000 or 2000 directly instead.
        /// </summary>
        public const int timeout = 250;
        #region Constructor
        /// <summary>
        /// Sets identity, collections and database-derived fields only; the protocol engine,
        /// activity timer and reflash helper are created later in InitializeECUProtocol.
        /// </summary>
        public ECU_Engine_Melvirix_Snow(EngineType enginetype, int ecuDBIdentifier, int accessLevel, int srcaddr, int destaddr)
        {
            _ecuid = new ECUID(this);
            _canbus = (BusNumber)(-1);
            SourceAddress = srcaddr;
            DestinationAddress = destaddr;
            EngineType = enginetype;
            AccessLevel = accessLevel;
            ECUDBIdentifier = ecuDBIdentifier;

            _AllDataItems = new DataItemsCollection(ecuDBIdentifier, accessLevel);
            // Left null; GetTestInfo in this class has an empty body, so nothing here fills it.
            _TestDataItems = null;
            _FreezeFrameItems = new FreezeFrameItemsCollection(ecuDBIdentifier, accessLevel);

            // Starts unknown; only the write helpers below change it, to not connected when no
            // response arrives and to connected on a positive one.
            ECUState = ECUStateEnum.ecustateUnknown;

            DataUpdateSuspended = false;

            Description = App.TheDataLayer.GetECUApplicationDescription(ECUDBIdentifier);
            IconFilename = App.TheDataLayer.GetECUApplicationIconFilename(ECUDBIdentifier);

            _canId = App.TheDataLayer.GetCanId(ecuDBIdentifier);
            // Column 7 of the ECU info row becomes the row id that GetUniqueIdItem passes to
            // GetEcuIdRow. Convert.ToInt32 gives 0 for a null column and throws for a non-numeric
            // one, which fails construction.
            _uniqueItemReqId = Convert.ToInt32(((object[])App.TheDataLayer.GetEcuInfo(ecuDBIdentifier))[7]);
            _ecuDbId = ecuDBIdentifier;
            _application = ECUApplicationEnum.ecuEngine;
            // From here on, packets raised by the device's DataReceived event are routed to
            // Device_DataReceived, and the event holds a reference to this instance through that
            // handler.
            Tool.Instance.Device.DataReceived += new EventHandler<PacketReceivedEventArgs>(Device_DataReceived);
        }
        #endregion

        /// <summary>
        /// Static fields on the class rather than overrides, so they are read through the type, not
        /// through an ECUBase reference.
        /// </summary>
        public static readonly bool ReflashSupported = true;
        public static readonly bool WriteDataSupported = true;
        public override Dictionary<string, string> ECUIDs
        {
            get
            {
                // Passes false to GetECUIDList; the list comes from the ECUID helper made in the
                // constructor, not from a request sent here.
                return _ecuid.GetECUIDList(false);
            }
        }

        public override string TypeName
        {
            get;
            set;
        }

        #region Public methods
        /// <summary>
        /// The steps run in order: timer, protocol engine, packet defaults, reflash helper. An
        /// exception part way leaves the timer running while the later steps are skipped, and it is
        /// logged, not rethrown.
        /// </summary>
        public override void InitializeECUProtocol()
        {
            try
            {
                _lastHeardFrom = Environment.TickCount;
                // System.Threading.Timer with int arguments fires OnActivityTimer first after
                // ECU_ACTIVITY_CHECK_FREQ milliseconds and then every ECU_ACTIVITY_CHECK_FREQ
                // milliseconds, on a thread-pool thread.
                _activityTimer = new System.Threading.Timer(OnActivityTimer, null, ECU_ACTIVITY_CHECK_FREQ, ECU_ACTIVITY_CHECK_FREQ);

                // Requests the ISO 14229 engine for this unit's source and destination addresses
                // with normal 11-bit addressing on CAN2, and replaces whatever Protocol held
                // before.
                Protocol = App.TheTool.Device.GetProtocolEngine<Iso14229Engine>(new Iso14229Engine.EngineStartup(SourceAddress,
                    DestinationAddress, AddressFormat.Normal11bit, BusNumber.CAN2));

                // A static call on Iso14229Packet, so the defaults it sets belong to the type, not
                // to this instance.
                Iso14229Packet.ConfigureDefault(AddressFormat.Normal11bit, SourceAddress, DestinationAddress);

                _Reflash = new MelvirixReflash(this);
                ((MelvirixReflash)_Reflash).SkipFFs = true;
            }
            catch (Exception e)
            {
                // Only the exact NullReferenceException type, not a subclass, is logged at debug
                // level as no communication; every other exception is logged as an error.
                if (e.GetType() == typeof(System.NullReferenceException))
                    Log.Debug("No comm ECU_Engine_Melvirix_Snow.InitializeECUProtocol");
                else
                    Log.ErrorException("Error in InitializeECUProtocol() Iso14229.", e);
            }
        }

        /// <summary>
        /// Reads identifier 0xF1 0xEF and parses its text into a map from a hex key to a value.
        /// Send failures and a payload under 3 bytes give null. With strict set, the first piece
        /// that fails to parse is thrown to the caller; otherwise that piece is skipped.
        /// </summary>
        public Dictionary<byte, string> Get14229IdBlock(bool strict)
        {
            Iso14229Packet resp = null;
            string val;
            byte address;
            byte[] buffer;
            Dictionary<byte, string> idItems;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                    {
                        // Passes 2 as the second argument, where the other requests in this class
                        // pass 0.
                        resp = Iso14229SendAndWait(2000, 2, Iso14229Service.ReadDataByIdentifier, 0xf1, 0xef);
                    });
            }
            catch (Exception e)
            {
                Log.DebugException("Error in Get14229IdBlock(). ", e);
            }

            if (resp == null || resp.Payload.Length < 3)
                return null;

            buffer = new byte[resp.Payload.Length];
            Array.Copy(resp.Payload, 0, buffer, 0, resp.Payload.Length);
            idItems = new Dictionary<byte, string>();
            // The text built from the payload with start 2 and count Length - 2 is split at '|',
            // and each piece begins with a two-digit hex key. For the text 0AABC|1Fxy|Z the result
            // is {0x0A: ABC, 0x1F: xy}, and Z is dropped for being shorter than two characters.
            foreach (string id in buffer.ConvertByteArrayToString(2, buffer.Length - 2).Split('|'))
            {
                try
                {
                    if (id.Length >= 2)
                    {
                        var stringAddress = id.Substring(0, 2);
                        val = id.Substring(2, id.Length - 2);
                        // A key that is not hex, such as G1, makes Convert.ToByte throw
                        // FormatException, and a repeated key makes Add throw ArgumentException;
                        // both go to the catch below.
                        address = Convert.ToByte(stringAddress, 16);
                        idItems.Add(address, val);
                    }
                }
                catch (Exception e)
                {
                    // Only this parsing step honors strict; send errors in the first try are
                    // always swallowed.
                    if (strict) throw e;
                }
            }
            return idItems;
        }
        /// <summary>
        /// This lookup and the model number lookup below are answered by the ECUID helper, not by a
        /// request built in this class.
        /// </summary>
        public override string LookForVIN()
        {
            return _ecuid.LookForVIN();
        }
        public override string LookForModelNumber()
        {
            return _ecuid.LookForModelNumber();
        }
        /// <summary>
        /// Always reports INVALID for this unit, and no request is sent.
        /// </summary>
        public override string CheckForNewValidECU()
        {
            return "INVALID";
        }

        /// <summary>
        /// Returns true whenever the helper finishes without an exception, even when no response
        /// arrived and it returned null; only a rethrown send error or a negative reply gives
        /// false.
        /// </summary>
        public override bool RunOutputStateTest(int param1, int param2, int param3, int param4)
        {
            bool retVal = false;

                try
                {
                    RunOutputStateTestIso14229 (param1, param2, param3, param4);
                    return true;
                }
                catch (Exception e)
                {
                    Logging.Log.ErrorException("Error in RunOutputStateTest()", e);
                    retVal = false;
                }
            return retVal;
        }
        /// <summary>
        /// Security access runs first, outside the helper, so if it throws, the reset request is
        /// never sent and the method returns false. A null response also gives false.
        /// </summary>
        public override bool ResetTPS()
        {
            bool retVal = false;
            try
            {
                MelvirixSecurity security = new MelvirixSecurity(this);
                security.securityAccess();

                if (ResetTPSIso14229() == null)
                    return false;
                return true;
            }
            catch (Exception e)
            {
                Logging.Log.ErrorException("Error in ResetTPS()", e);
                retVal = false;
            }
            return retVal;
        }
        /// <summary>
        /// Sends input/output control with bytes 0x02 0x03. Send errors are logged at debug level
        /// and leave resp null. A negative reply throws unless its payload byte 1 is 0x78; that
        /// reply is returned as it is, and ResetTPS counts it as success because it is not null.
        /// </summary>
        private Iso14229Packet ResetTPSIso14229()
        {
            Iso14229Packet resp = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    resp = Iso14229SendAndWait(timeout, 0, Iso14229Service.InputOutputControlByIdentifier,
                        0x02,
                        0x03); 
                });
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in ResetTPSIso14229(). ", e);
            }

            if (resp != null && resp.Service == Iso14229Service.NegativeAcknowlege)
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege && resp.Payload[1] == 0x78)
                {
                }
                else
                {
                    string msg = "ResetTPSIso14229 was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in ResetTPSIso14229() " + msg);
                    throw new Exception(msg);
                }
            }
            return resp;
        }
        /// <summary>
        /// Same flow as ResetTPS, using the adaptive reset helper.
        /// </summary>
        public override bool ResetAdaptive()
        {
            bool retVal = false;
            try
            {
                MelvirixSecurity security = new MelvirixSecurity(this);
                security.securityAccess();
                if (ResetAdaptiveIso14229() == null)
                    return false;
                return true;
            }
            catch (Exception e)
            {
                Logging.Log.ErrorException("Error in ResetAdaptive()", e);
                retVal = false;
            }
            return retVal;
        }
        /// <summary>
        /// Same pattern as the TPS helper with bytes 0x02 0x04; a negative reply with payload byte
        /// 1 equal to 0x78 is returned and counts as done in ResetAdaptive.
        /// </summary>
        private Iso14229Packet ResetAdaptiveIso14229()
        {
            Iso14229Packet resp = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    resp = Iso14229SendAndWait(timeout, 0, Iso14229Service.InputOutputControlByIdentifier,
                        0x02,
                        0x04); 
                });
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in ResetAdaptiveIso14229(). ", e);
            }

            if (resp != null && resp.Service == Iso14229Service.NegativeAcknowlege)
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege && resp.Payload[1] == 0x78)
                {
                }
                else
                {
                    string msg = "ResetAdaptiveIso14229 was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in ResetAdaptiveIso14229() " + msg);
                    throw new Exception(msg);
                }
            }
            return resp;
        }
        /// <summary>
        /// Same flow as ResetTPS, using the O2 reset helper.
        /// </summary>
        public override bool ResetO2()
        {
            bool retVal = false;
            try
            {
                MelvirixSecurity security = new MelvirixSecurity(this);
                security.securityAccess();
                if (ResetO2_14229() == null)
                    return false;
                return true;
            }
            catch (Exception e)
            {
                Logging.Log.ErrorException("Error in ResetO2()", e);
                retVal = false;
            }
            return retVal;
        }
        /// <summary>
        /// Same pattern as the TPS helper with bytes 0x02 0x05, including the pass-through of a
        /// negative reply whose payload byte 1 is 0x78.
        /// </summary>
        private Iso14229Packet ResetO2_14229()
        {
            Iso14229Packet resp = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    resp = Iso14229SendAndWait(timeout, 0, Iso14229Service.InputOutputControlByIdentifier,
                        0x02,
                        0x05); 
                });
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in ResetO2_14229(). ", e);
            }

            if (resp != null && resp.Service == Iso14229Service.NegativeAcknowlege)
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege && resp.Payload[1] == 0x78)
                {
                }
                else
                {
                    string msg = "ResetO2_14229 was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in ResetO2_14229() " + msg);
                    throw new Exception(msg);
                }
            }
            return resp;
        }

        /// <summary>
        /// Has no catch, so a negative reply or a send error reaches the caller as an exception;
        /// only a missing response gives false.
        /// </summary>
        public override bool WritePIN(string pin)
        {
            if (WritePINMelvirixSnow(pin) == null)
                return false;
            return true;
        }
        /// <summary>
        /// Every failure, including a negative reply, is logged and returns false; true means a
        /// response arrived that was not negative.
        /// </summary>
        public override bool SendPin(String pin)
        {
            Iso14229Packet resp;
            try
            {
                resp = (WriteRegPINMelvirixSnow(pin));
            }
            catch (Exception e)
            {
                Logging.Log.ErrorException("Error in SendPin()", e);
                return false;
            }
            if (resp == null)
                return false;
            return true;
        }
        /// <summary>
        /// This and the three capability answers after it are constants, and none sends a request.
        /// </summary>
        public override bool SupportsVehicleRegistration()
        {
            return true;
        }
        public override bool SupportsInjectorReplacement()
        {
            return false;
        }
        public override bool SupportsOilPumpPrime()
        {
            return false;
        }
        public override bool SupportsOilPumpReplacement()
        {
            return false;
        }
        /// <summary>
        /// Any exception is logged and read as false, so false can mean either that the flag is
        /// clear or that the read failed.
        /// </summary>
        public override bool VehicleRegistrationFlag()
        {
            bool flag = false;
            try
            {
                flag = VehicleRegistrationFlagIso14229();
            }
            catch (Exception e)
            {
                Logging.Log.ErrorException("Error in VehicleRegistrationFlag()", e);
                flag = false;
            }

            return flag;
        }

        /// <summary>
        /// Builds a one-off descriptor for item 511 at address 0x1017, one bit at offset 0,
        /// big-endian, with enum 0 = false and 1 = true. DataItemDisplayAs.EnumConvertValue then
        /// fills it, called with (this, descriptor, true). The descriptor is local, so
        /// _AllDataItems is not touched.
        /// </summary>
        private bool VehicleRegistrationFlagIso14229()
        {
            int respval = 0;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    // Type.GetType with a namespace-qualified name and no assembly name finds the
                    // type only in the calling assembly or the core library; a null result makes
                    // CreateInstance throw, and the catch below logs it.
                    Type containerClass = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
                    Object classInstance = Activator.CreateInstance(containerClass);
                    System.Reflection.MethodInfo whatEverMethod = containerClass.GetMethod("EnumConvertValue");
                    DataItemDescriptor dataItem = new DataItemDescriptor();
                    dataItem.Active = true;
                    dataItem.Id = 511;
                    dataItem.Broadcast = false;
                    dataItem.Address = 0x1017;
                    dataItem.BitOffset = 0;
                    dataItem.BitSize = 1;
                    dataItem.BigEndian = true;
                    dataItem.EnumItems = new Dictionary<int, string> { { 0x00, "false" }, { 0x01, "true" } };
                    whatEverMethod.Invoke(classInstance, new object[] { this, dataItem, true });
                    // Any positive DecimalValue counts as true below, while 0, or a failure that
                    // leaves respval at 0, gives false.
                    respval = (int)dataItem.DecimalValue;
                });
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in VehicleRegistrationFlagIso14229(). ", e);
            }

            if (respval > 0)
                return true;

            return false;
        }
        /// <summary>
        /// Reads identifier 0x50 0x07, the one the PIN write uses, in one attempt without the retry
        /// wrapper. The first two payload bytes are dropped and the rest decoded as ASCII, so
        /// payload 50 07 31 32 33 34 gives 1234. A NackException, any other error, or no response
        /// gives an empty string.
        /// </summary>
        public override string ReadPIN()
        {
            string pin = "";
            Iso14229Packet resp = null;

            try
            {
                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDataByIdentifier, 0x50, 0x07);
            }
            catch (NackException e2)
            {
                string msg = "ReadPIN was NAKed with code " + e2.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Iso14229Engine ReadPIN(). " + msg);
            }
            catch (Exception e)
            {
                Logging.Log.ErrorException("Error in ReadPIN()", e);
            }

            if (resp != null)
            {
                var pin_byte = new byte[(resp.Payload.Length - 2)];
                Array.Copy(resp.Payload, 2, pin_byte, 0, pin_byte.Length);
                var ascii = new ASCIIEncoding();
                pin = ascii.GetString(pin_byte);
            }
            else
                pin = "";

            return pin;
        }

        /// <summary>
        /// This wrapper and the three write wrappers after it return false only when no response
        /// arrived; a negative reply or a send error reaches the caller as an exception, as in
        /// WritePIN.
        /// </summary>
        public override bool WriteVIN(string vin)
        {
            if (WriteVinMelvirixSnow(vin) == null)
                return false;
            return true;
        }
        public override bool WriteModelNumber(string modelnumber)
        {
            if (WriteModelNumberMelvirixSnow(modelnumber) == null)
                return false;
            return true;
        }
        /// <summary>
        /// Not an override, so it can be reached only through this class, not through ECUBase.
        /// </summary>
        public bool WriteVSSCalValue(ushort offset)
        {
            if (WriteVSSCalValueMelvirixSnow(offset) == null)
                return false;
            return true;
        }
        public bool WriteEngineHours(ushort offset)
        {
            if (WriteEngineHoursMelvirixSnow(offset) == null)
                return false;
            return true;
        }
        /// <summary>
        /// True whenever the clear helper returns, including when it returned null for no response;
        /// send errors and negative replies are logged and give false.
        /// </summary>
        public override bool ClearTroubleCodes()
        {
            bool retVal = false;

                try
                {
                    Clear14229Codes();
                    retVal = true;
                }
                catch (Exception e)
                {
                    Logging.Log.ErrorException("Error in ClearTroubleCodes()", e);
                    retVal = false;
                }
            return retVal;
        }

        /// <summary>
        /// Has an empty body, so calling it sends nothing and leaves _TestDataItems as the
        /// constructor set it.
        /// </summary>
        protected override void GetTestInfo()
        {
        }

        /// <summary>
        /// On success _TroubleCodes is replaced, with null when no response came. On an exception
        /// it keeps its earlier list, which is returned unchanged, so a failed read can return
        /// codes from an earlier call.
        /// </summary>
        public override List<TroubleCode> GetTroubleCodes()
        {
            try
            {
                Iso14229Packet resp = ReadDtcInformation();
                _TroubleCodes = parseCodes(resp);
            }
            catch (Exception e)
            {
                Logging.Log.ErrorException("Error in GetTroubleCodes(). ", e);
            }
            return _TroubleCodes;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// The frame is identifier 0xF1 0x90 followed by the VIN as ASCII, and ASCIIEncoding turns
        /// any character outside ASCII into '?'. Security access runs inside the lambda, so each
        /// attempt unlocks before it writes. A negative reply throws before ECUState changes.
        /// </summary>
        private Iso14229Packet WriteVinMelvirixSnow(string vin)
        {
            Iso14229Packet resp = null;
            // There is no try here, so an exception from the security step or the send leaves the
            // method and ECUState is not updated.
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
            {
                byte[] msgData = new byte[2 + vin.Length];
                msgData[0] = 0xf1;
                msgData[1] = 0x90;
                Encoding ascii = new ASCIIEncoding();
                byte[] bytes = ascii.GetBytes(vin);
                bytes.CopyTo(msgData, 2);

                MelvirixSecurity security = new MelvirixSecurity(this);
                security.securityAccess();
                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, msgData);

            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string msg = "WriteVinMelvirixSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteVinMelvirixSnow " + msg);
                    throw new Exception(msg);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }
            return resp;
        }
        /// <summary>
        /// Same frame layout with identifier 0x50 0x07, the identifier ReadPIN reads back; PIN 1234
        /// gives 50 07 31 32 33 34.
        /// </summary>
        private Iso14229Packet WritePINMelvirixSnow(string pin)
        {
            Iso14229Packet resp = null;
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
            {
                byte[] msgData = new byte[2 + pin.Length];
                msgData[0] = 0x50;
                msgData[1] = 0x07;

                Encoding ascii = new ASCIIEncoding();
                byte[] bytes = ascii.GetBytes(pin);
                bytes.CopyTo(msgData, 2);
                MelvirixSecurity security = new MelvirixSecurity(this);
                security.securityAccess();
                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, msgData);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string msg = "WritePINMelvirixSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WritePINMelvirixSnow " + msg);
                    throw new Exception(msg);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }
            return resp;
        }
        private Iso14229Packet WriteRegPINMelvirixSnow(string pin)
        {
            Iso14229Packet resp = null;
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
            {
                // This uses the same layout as WritePINMelvirixSnow but with identifier 0x50
                // 0x06. SendPin catches the exception here, unlike WritePIN.
                byte[] msgData = new byte[2 + pin.Length];
                msgData[0] = 0x50;
                msgData[1] = 0x06;

                Encoding ascii = new ASCIIEncoding();
                byte[] bytes = ascii.GetBytes(pin);
                bytes.CopyTo(msgData, 2);
                MelvirixSecurity security = new MelvirixSecurity(this);
                security.securityAccess();
                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, msgData);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string msg = "WriteRegPinMelvirixSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WritePinMelvirixSnow " + msg);
                    throw new Exception(msg);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }
            return resp;
        }
        /// <summary>
        /// Identifier 0xF1 0xA0 followed by the model number as ASCII; otherwise the same as the
        /// VIN write, including the ECUState updates.
        /// </summary>
        private Iso14229Packet WriteModelNumberMelvirixSnow(string modelnumber)
        {
            Iso14229Packet resp = null;
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
            {
                byte[] msgData = new byte[2 + modelnumber.Length];
                msgData[0] = 0xf1;
                msgData[1] = 0xa0;
                Encoding ascii = new ASCIIEncoding();
                byte[] bytes = ascii.GetBytes(modelnumber);
                bytes.CopyTo(msgData, 2);
                MelvirixSecurity security = new MelvirixSecurity(this);
                security.securityAccess();
                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, msgData);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string msg = "WriteModelNumberMelvirixSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteModelNumberMelvirixSnow " + msg);
                    throw new Exception(msg);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }
            return resp;
        }
        /// <summary>
        /// Sends four bytes: identifier 0x50 0x05, then the value high byte first. Offset 500
        /// (0x01F4) gives 50 05 01 F4.
        /// </summary>
        private Iso14229Packet WriteVSSCalValueMelvirixSnow(UInt16 offset)
        {
            Iso14229Packet resp = null;
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
            {
                byte[] msgData = new byte[4];
                msgData[0] = 0x50;
                msgData[1] = 0x05;
                msgData[2] = (byte)((offset & 0xff00) >> 8);
                msgData[3] = (byte)(offset & 0xff);
                MelvirixSecurity security = new MelvirixSecurity(this);
                security.securityAccess();
                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, msgData);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string msg = "WriteVSSCalValueMelvirixS2Snow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteVSSCalValueMelvirixS2Snow " + msg);
                    throw new Exception(msg);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }
            return resp;
        }
        /// <summary>
        /// Same four-byte layout with identifier 0x01 0x0E; a value of 1000 (0x03E8) gives 01 0E 03
        /// E8.
        /// </summary>
        private Iso14229Packet WriteEngineHoursMelvirixSnow(UInt16 offset)
        {
            Iso14229Packet resp = null;
            App.TheTool.SendAndWaitWithRetry(numRetries, () =>
            {
                byte[] msgData = new byte[4];
                msgData[0] = 0x01;
                msgData[1] = 0x0E;
                msgData[2] = (byte)((offset & 0xff00) >> 8);
                msgData[3] = (byte)(offset & 0xff);
                MelvirixSecurity security = new MelvirixSecurity(this);
                security.securityAccess();
                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, msgData);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string msg = "WriteVSSCalValueMelvirixS2Snow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteVSSCalValueMelvirixS2Snow " + msg);
                    throw new Exception(msg);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }
            return resp;
        }
        /// <summary>
        /// Request bytes after the service are 0x02 0x89. Send errors become a null result logged
        /// at debug level. A negative reply throws unless its payload byte 1 is 0x78, and
        /// GetTroubleCodes catches that exception.
        /// </summary>
        private Iso14229Packet ReadDtcInformation()
        {
            Iso14229Packet resp = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(2, () =>
                {
                    resp = Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDTCInformation,
                        0x02,
                        0x89);
                });
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in Iso14229Engine ReadDtcInformation(). Exception ", e);
            }

            if (resp != null && resp.Service == Iso14229Service.NegativeAcknowlege)
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege && resp.Payload[1] == 0x78)
                {
                }
                else
                {
                    string msg = "ReadDtcInformation was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in Iso14229Engine ReadDtcInformation(). " + msg);
                    throw new Exception(msg);
                }
            }
            return resp;
        }
        /// <summary>
        /// The three 0xFF bytes follow the service as its only parameter. Unlike the reset helpers,
        /// send errors are logged and then rethrown, so ClearTroubleCodes reports false for them.
        /// </summary>
        private Iso14229Packet Clear14229Codes()
        {
            Iso14229Packet resp = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    resp = Iso14229SendAndWait(2000, 0, Iso14229Service.ClearDiagnosticInformation,
                        0xff,
                            0xff,
                            0xff);
                });
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in Clear14229Codes(). ", e);
                throw;
            }

            if (resp != null && resp.Service == Iso14229Service.NegativeAcknowlege)
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege && resp.Payload[1] == 0x78)
                {
                }
                else
                {
                    string msg = "ReadDtcInformation was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in Iso14229Packet ClearDiagnosticInformation " + msg);
                    throw new Exception(msg);
                }
            }
            return resp;
        }
        /// <summary>
        /// The frame layout depends on param2. With param2 = 0 it has four bytes: param1 high,
        /// param1 low, 0, 0, and param3 and param4 are ignored. Otherwise it has six: param1 high
        /// and low, param2, param3, param4 high and low, so 0x1234, 3, 1, 200 gives 12 34 03 01 00
        /// C8. Only the low 16 bits of param1 and param4 and the low 8 bits of param2 and param3
        /// are sent.
        /// </summary>
        private Iso14229Packet RunOutputStateTestIso14229(int param1, int param2, int param3, int param4)
        {
            Iso14229Packet resp = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    byte[] msgData;
                    if (param2 == 0x00)
                        msgData = new byte[] { ((byte)(param1 >> 8)), ((byte)(param1 & 0xff)), ((byte)param2), 0 };
                    else
                        msgData = new byte[] { ((byte)(param1 >> 8)), ((byte)(param1 & 0xff)), ((byte)param2), ((byte)param3), ((byte)(param4 >> 8)), ((byte)(param4 & 0xff)) };

                    resp = Iso14229SendAndWait(timeout, 0, Iso14229Service.InputOutputControlByIdentifier, msgData);
                });
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in RunOutputStateTestIso14229(). ", e);
                // Rethrown so that RunOutputStateTest returns false rather than true.
                throw;
            }

            if (resp != null && resp.Service == Iso14229Service.NegativeAcknowlege)
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege && resp.Payload[1] == 0x78)
                {
                }
                else
                {
                    string msg = "RunOutputStateTestIso14229 was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in RunOutputStateTestIso14229 " + msg);
                    throw new Exception(msg);
                }
            }
            return resp;
        }
        /// <summary>
        /// Null in gives null out. Records are four bytes starting at offset 2, and only whole
        /// records are read: an 11-byte payload gives offsets 2 and 6, then the loop stops because
        /// 10 &gt; 7, and a payload under 6 bytes gives an empty list. TroubleCode gets the offset
        /// and the whole payload.
        /// </summary>
        private List<TroubleCode> parseCodes(IPacket resp)
        {
            if (resp == null)
                return null;

            List<TroubleCode> retVal = new List<TroubleCode>();

            for (int index = 2; index <= resp.Payload.Length - 4; index += 4)
            {
                TroubleCode code = new TroubleCode(index, resp.Payload, this);
                retVal.Add(code);
            }

            return retVal;
        }
        /// <summary>
        /// Sends the service with the single byte 0x03 and scans four-byte records from payload
        /// offset 1, so a 9-byte payload gives records at 1 and 5. Each record's byte at index + 3
        /// becomes the key, and codes whose CodeNumber is U3FFF are left out. Any exception,
        /// including an index past the end on a short last record, returns null rather than a
        /// partial map.
        /// </summary>
        public override Dictionary<int, TroubleCode> GetDTCSnapshotRecordList()
        {
            Iso14229Packet resp = null;
            Dictionary<int, TroubleCode> retVal = new Dictionary<int, TroubleCode>();
            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    resp = Iso14229SendAndWait(2000, 0, Iso14229Service.ReadDTCInformation, 0x03);

                    for (int index = 1; index < resp.Payload.Length; index += 4)
                    {
                        TroubleCode code = new TroubleCode(index, resp.Payload, this);
                        if (code.CodeNumber != "U3FFF")
                        {
                            int recordNumber = resp.Payload[index + 3];
                            // A repeated record number keeps the later code under that key. A
                            // null response reaches the catch below and makes the whole list
                            // null.
                            retVal[recordNumber] = code;
                        }
                    }
                });
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in GetDTCSnapshotRecordList14229(). ", e);
                return null;
            }
            return retVal;
        }
        /// <summary>
        /// Requests the record with service byte 0x05 and the low byte of recordNumber. The reply
        /// is used only if payload byte 1 equals recordNumber and the code at offset 2 matches
        /// code.CodeNumber; otherwise the list stays empty, which always happens above 255. Errors
        /// are logged, and the items collected so far are returned.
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
                        TroubleCode tcode = new TroubleCode(2, resp.Payload, code.Ecu);
                        if (code.CodeNumber == tcode.CodeNumber)
                        {
                            // From offset 7 the data repeats as a two-byte big-endian DID followed
                            // by that item's Size bytes, until index reaches Length - 2. Bytes 01
                            // 0C at index 7 give DID 0x010C; with Size 2 the value is read from
                            // bytes 9 and 10, and the next DID starts at 11.
                            for (int index = 7; index < resp.Payload.Length - 2;)
                            {
                                Int32 did = resp.Payload[index] << 8;
                                did |= resp.Payload[index + 1];

                                // Items are matched by Address in the FreezeFrameItems of
                                // code.Ecu, the ECU of the passed code, which need not be this
                                // instance.
                                FreezeFrameItem dataItem = code.Ecu.FreezeFrameItems.Find(
                                    delegate (FreezeFrameItem item)
                                    {
                                        return did == item.Address;
                                    }
                                    );

                                if (dataItem == null)
                                {
                                    App.Log.Debug("Data item 0x" + did.ToString("X4") + " in dataSnapshot record does not exist.");
                                    // Returns from the lambda, so entries after an unknown DID are
                                    // not read, and the list keeps only the items found before it.
                                    return;
                                }

                                byte[] theData = new byte[dataItem.Size];
                                // If Size runs past the end of the payload, Array.Copy throws, and
                                // the catch returns the items gathered up to that point.
                                Array.Copy(resp.Payload, index + 2, theData, 0, theData.Length);

                                Type containerClass = Type.GetType("DealerDiagnosticSystem.Models.ECU.FreezeFrameDisplayAs");
                                Object classInstance = Activator.CreateInstance(containerClass);
                                // The converter is looked up on FreezeFrameDisplayAs by the item's
                                // DisplayAsFunction name, with ConvertValue as the fallback, and
                                // is called with (data bytes, item, true); its return value is not
                                // used, and the item itself is added.
                                System.Reflection.MethodInfo whatEverMethod = containerClass.GetMethod(dataItem.DisplayAsFunction);
                                if (whatEverMethod == null) whatEverMethod = containerClass.GetMethod("ConvertValue");
                                whatEverMethod.Invoke(classInstance, new object[] { theData, dataItem, true });
                                retVal.Add(dataItem);

                                index += 2 + dataItem.Size;
                            }
                        }
                    }
                });
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in GetDTCSnapshotRecord(). ", e);
            }
            return retVal;
        }
        /// <summary>
        /// Broadcast items are fetched with CANSendAndWait on item.Address, and the whole payload
        /// is returned. Other items are read by identifier: address 0x1234 sends 12 34, and a reply
        /// 12 34 01 returns the single byte 01 that follows the two echoed bytes. No response, a
        /// send error or a payload under two bytes gives null.
        /// </summary>
        public override byte[] RequestDataItem(DataItemDescriptor item)
        {
            byte[] retVal = null;

            if (item.Broadcast)
            {
                CANPacket resp = null;
                try
                {
                    App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                    {
                        resp = CANSendAndWait(timeout, 0, null, item.Address);
                    });
                }
                catch (Exception e)
                {
                    Logging.Log.DebugException("Error in Iso14229 RequestDataItem(). ", e);
                }
                if (resp != null)
                {
                    retVal = new byte[resp.Payload.Length];
                    Array.Copy(resp.Payload, 0, retVal, 0, resp.Payload.Length);
                }
            }
            else
            {
                // In this path request errors are caught inside the lambda, so
                // SendAndWaitWithRetry sees no exception from the request itself.
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    Iso14229Packet resp = null;
                    try
                    {
                        resp = Iso14229SendAndWait(timeout, 0, Iso14229Service.ReadDataByIdentifier, (byte)(item.Address >> 8), (byte)(item.Address & 0xff));
                    }
                    catch (Exception e)
                    {
                        Logging.Log.DebugException("Error in Iso14229 RequestDataItem(). ", e);
                    }
                    if (resp != null)
                    {
                        if (resp.Payload.Length < 2 || (resp.Payload[0] != (item.Address >> 8) && resp.Payload[1] != (item.Address & 0xff)))
                        {
                            retVal = null;
                            return;
                        }
                        retVal = new byte[resp.Payload.Length - 2];
                        Array.Copy(resp.Payload, 2, retVal, 0, resp.Payload.Length - 2);
                    }
                });
            }
            return retVal;
        }
        /// <summary>
        /// Refreshes only active items whose last update is older than their Interval in
        /// milliseconds: with Interval 500, an item updated 600 ms ago is read and one updated 400
        /// ms ago is skipped. The reader is found by DisplayAsFunction on DataItemDisplayAs, with
        /// GetDataItemValue as the fallback, and is called with (this, item, false).
        /// </summary>
        protected override void GetDataItemValues()
        {
            try
            {
                foreach (DataItemDescriptor item in _AllDataItems)
                    if (item.Active)
                    {
                        TimeSpan diff = new TimeSpan(DateTime.Now.Ticks - item.LastUpdated.Ticks);
                        if (diff.TotalMilliseconds > item.Interval)
                        {
                            // The type lookup and CreateInstance run outside the inner try, so if
                            // they throw, the outer catch ends the whole pass; a failed Invoke
                            // skips only one item.
                            Type containerClass = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
                            Object classInstance = Activator.CreateInstance(containerClass);

                            System.Reflection.MethodInfo whatEverMethod = containerClass.GetMethod(item.DisplayAsFunction);
                            if (whatEverMethod == null) whatEverMethod = containerClass.GetMethod("GetDataItemValue");

                            try
                            {
                                whatEverMethod.Invoke(classInstance, new object[] { this, item, false });

                                // LastUpdated is set only after a successful invoke. An exception
                                // skips it and is logged; the rest of the pass goes on.
                                item.LastUpdated = DateTime.Now;
                            }
                            catch (Exception iex)
                            {
                                Logging.Log.ErrorException("Error in GetDataItemValues()", iex);
                            }
                        }
                    }
            }
            catch (Exception e)
            {
                Logging.Log.ErrorException("Error in GetDataItemValues()", e);
            }
        }
        #endregion

        /// <summary>
        /// Stores the id only; nothing is sent to the unit.
        /// </summary>
        protected override void SetUniqueId(string id)
        {
            _uniqueId = id;
        }

        /// <summary>
        /// Looks up the row whose id the constructor read from column 7. Columns 5 and 2 must parse
        /// as int for the start and length, or a FormatException is raised and caught. Column 1,
        /// the ECUID helper and the constants 2 and 300 go to ECUIDItemDisplayAs.Text. Any failure
        /// is logged and gives null.
        /// </summary>
        protected override string GetUniqueIdItem()
        {
            try
            {
                object[] id_item = App.TheDataLayer.GetEcuIdRow(this._uniqueItemReqId);
                int startField, dataLength;
                if (!int.TryParse(id_item[5].ToString(), out startField))
                    throw new FormatException("Start field invalid for ID=" + this._uniqueItemReqId);
                if (!int.TryParse(id_item[2].ToString(), out dataLength))
                    throw new FormatException("DataLength field invalid for ID=" + this._uniqueItemReqId);
                // Converts the start to zero-based: 5 becomes 4, while 0 or a negative value
                // becomes 0, so 0 and 1 both start at the first position.
                startField = startField > 0 ? startField - 1 : 0;
                return new ECUIDItemDisplayAs().Text(this._ecuid, id_item[1].ToString(), startField, dataLength, 2, 300);
            }
            catch (Exception e)
            {
                App.Log.ErrorException("Failed to get unique id item for ECU.", e);
                return null;
            }
        }

    }
}
