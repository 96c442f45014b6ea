/*
 * Drives one engine controller over ISO 15765 on CAN. It reads identity data, trouble codes and
 * live data items, clears codes, resets single adaptation values, and writes VIN, model number,
 * engine serial, variant code and PIN. The constructor loads descriptive data from the application
 * data layer and attaches to the shared device's receive event. InitializeECUProtocol then gets
 * the protocol engine on CAN1 and sets default packet addressing. Each public write first sends a
 * WriteDataById prefix, then opens security access through a helper object, then calls a private
 * helper that builds, sends and checks the request. The helpers turn most negative replies into
 * exceptions and set ECUState, and the public methods mostly catch those exceptions and return
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso15765;

namespace DealerDiagnosticSystem.Models.ECU
{
    public class ECU_Engine_Fentanex_M3D : ECUBase
    {
        /// <summary>
        /// Reads through the current _ecuid. The constructor creates it and CheckForNewValidECU
        /// replaces it, so the list always comes from the most recent identification object.
        /// </summary>
        public override Dictionary<string, string> ECUIDs
        {
            get
            {
                return _ecuid.GetECUIDList();
            }
        }

        public override string TypeName
        {
            get;
            set;
        }

        /// <summary>
        /// Both capability flags are static and fixed at true for this controller class.
        /// </summary>
        public static readonly bool ReflashSupported = true;
        public static readonly bool WriteDataSupported = true;
    

        /// <summary>
        /// Maps each adaptation variable to the descriptor that
        /// ResetAdaptive(AdaptationVariableDesc) sends. Each 4-byte mask is big-endian and has
        /// exactly one bit set, at the index given by the enum value. For example, KNK = 4 gives
        /// 0x00000010 and WG = 8 gives 0x00000100, so all 14 masks are distinct. Locked is false
        /// only for TPS, MFF, ISC and ENG_HOUR_SRV. Descriptions are either literal names or
        /// upper-cased resource strings.
        /// </summary>
        private Dictionary<AdaptationVariable, AdaptationVariableDesc> _adaptationMapping = new Dictionary<AdaptationVariable, AdaptationVariableDesc>
        {
            { AdaptationVariable.AMP, new AdaptationVariableDesc(true, new byte[] { 0x00, 0x00, 0x00, 0x02 }, "AMP") },
            { AdaptationVariable.CAT_EFF, new AdaptationVariableDesc(true, new byte[] { 0x00, 0x00, 0x00, 0x80 }, "CAT_EFF") },
            { AdaptationVariable.CO_ADJUST, new AdaptationVariableDesc(true, new byte[] { 0x00, 0x00, 0x08, 0x00 }, "CO_ADJUST") },
            { AdaptationVariable.CRU, new AdaptationVariableDesc(true, new byte[] { 0x00, 0x00, 0x04, 0x00 }, "CRU") },
            { AdaptationVariable.DIST, new AdaptationVariableDesc(true, new byte[] { 0x00, 0x00, 0x00, 0x40 }, "DIST") },
            { AdaptationVariable.ENG_HOUR_SRV, new AdaptationVariableDesc(false, new byte[] { 0x00, 0x00, 0x20, 0x00 }, Properties.Resources.ServiceCounter.ToUpper()) },
            { AdaptationVariable.ISC, new AdaptationVariableDesc(false, new byte[] { 0x00, 0x00, 0x00, 0x08 }, Properties.Resources.IdleSpeedController.ToUpper()) },
            { AdaptationVariable.KNK, new AdaptationVariableDesc(true, new byte[] { 0x00, 0x00, 0x00, 0x10 }, Properties.Resources.KnockController.ToUpper() ) },
            { AdaptationVariable.MFF, new AdaptationVariableDesc(false, new byte[] { 0x00, 0x00, 0x00, 0x04 }, Properties.Resources.LambdaController.ToUpper()) },
            { AdaptationVariable.MIS, new AdaptationVariableDesc(true, new byte[] { 0x00, 0x00, 0x02, 0x00 }, "MIS") },
            { AdaptationVariable.N_OP_RG, new AdaptationVariableDesc(true, new byte[] { 0x00, 0x00, 0x00, 0x20 }, "N_OP_RG") },
            { AdaptationVariable.TorqueRequestForSafety, new AdaptationVariableDesc(true, new byte[] { 0x00, 0x00, 0x10, 0x00 }, Properties.Resources.TorqueRequestForSafety.ToUpper()) },
            { AdaptationVariable.TPS, new AdaptationVariableDesc(false, new byte[] { 0x00, 0x00, 0x00, 0x01 }, Properties.Resources.ThrottlePositionSensor.ToUpper()) },
            { AdaptationVariable.WG, new AdaptationVariableDesc(true, new byte[] { 0x00, 0x00, 0x01, 0x00 }, Properties.Resources.WastegateController.ToUpper()) }
        };

        /// <summary>
        /// Returns the same dictionary instance on every call. A caller that changes it therefore
        /// changes what every later reader sees.
        /// </summary>
        public Dictionary<AdaptationVariable, AdaptationVariableDesc> AdaptationMapping
        {
            get
            {
                return _adaptationMapping;
            }
        }

        /// <summary>
        /// Each member's numeric value equals the bit index of its mask in _adaptationMapping. The
        /// reset request sends the mask bytes, not these numbers.
        /// </summary>
        public enum AdaptationVariable
        {
            TPS = 0,
            AMP = 1,
            MFF = 2,
            ISC = 3,
            KNK = 4,
            N_OP_RG = 5,
            DIST = 6,
            CAT_EFF = 7,
            WG = 8,
            MIS = 9,
            CRU = 10,
            CO_ADJUST = 11,
            TorqueRequestForSafety = 12,
            ENG_HOUR_SRV = 13
        }

        /// <summary>
        /// The properties have private setters, so a descriptor can't be reassigned after
        /// construction. The mask array is stored by reference.
        /// </summary>
        public class AdaptationVariableDesc
        {
            public bool Locked { get; private set; }
            public byte[] Mask { get; private set; }
            public string Description { get; private set; }

            public AdaptationVariableDesc(bool locked, byte[] mask, string description)
            {
                Locked = locked;
                Mask = mask;
                Description = description;
            }

            /// <summary>
            /// String formatting of a descriptor shows its Description.
            /// </summary>
            public override string ToString()
            {
                return Description;
            }
        }

        /// <summary>
        /// These are the defaults for every send that doesn't pass its own values: zero retries and
        /// a wait of 250. The reads and the adaptation reset use 2000 instead, and the first VIN
        /// write uses 1000.
        /// </summary>
        public const int numRetries = 0; 
        public const int timeout = 250;

        #region ECU Constructor
        /// <summary>
        /// Sets the addresses, engine type, access level and database id, then builds the data-item
        /// collection for that id and level. The controller starts in the unknown state with
        /// updates not suspended. The bus stays Unknown here; InitializeECUProtocol opens CAN1.
        /// </summary>
        public ECU_Engine_Fentanex_M3D(EngineType enginetype, int ecuDBIdentifier, int accessLevel, int srcaddr, int destaddr)
        {
            _ecuid = new ECUID(this);
            _canbus = BusNumber.Unknown;

            SourceAddress = srcaddr;
            DestinationAddress = destaddr;
            EngineType = enginetype;
            AccessLevel = accessLevel;

            ECUDBIdentifier = ecuDBIdentifier;
            _AllDataItems = new DataItemsCollection(ecuDBIdentifier, accessLevel);

            ECUState = ECUStateEnum.ecustateUnknown;
            DataUpdateSuspended = false;

            // Description, icon file name and CAN id are fetched once, by database id, when the
            // object is built.
            Description = App.TheDataLayer.GetECUApplicationDescription(ECUDBIdentifier);
            IconFilename = App.TheDataLayer.GetECUApplicationIconFilename(ECUDBIdentifier);
            _canId = App.TheDataLayer.GetCanId(ecuDBIdentifier);
            // Column 7 of the ECU info row becomes the request id used by GetUniqueIdItem.
            // Convert.ToInt32 turns a null there into 0, throws on text that isn't a number, and
            // the constructor has no catch.
            _uniqueItemReqId = Convert.ToInt32(App.TheDataLayer.GetEcuInfo(ecuDBIdentifier)[7]);
            _ecuDbId = ecuDBIdentifier;
            _application = ECUApplicationEnum.ecuEngine;
            
            // Each constructed instance adds its own Device_DataReceived handler to the shared
            // device's receive event.
            Tool.Instance.Device.DataReceived += new EventHandler<PacketReceivedEventArgs>(Device_DataReceived);
        }
        #endregion

        public override void InitializeECUProtocol()
        {
            try
            {
                // Stamping the last-heard time before the timer exists gives the first activity
                // check a fresh baseline.
                _lastHeardFrom = Environment.TickCount;
                // The timer first fires after ECU_ACTIVITY_CHECK_FREQ and then repeats at that
                // period. It is created before the protocol steps, so it runs even if they throw.
                _activityTimer = new System.Threading.Timer(OnActivityTimer, null, ECU_ACTIVITY_CHECK_FREQ, ECU_ACTIVITY_CHECK_FREQ);
              
                // Gets the ISO 15765 engine for normal 11-bit addressing on CAN1, using this
                // controller's source and destination addresses. ConfigureDefault then makes the
                // same addressing the packet default.
                Protocol = App.TheTool.Device.GetProtocolEngine<Iso15765Engine>(new Iso15765Engine.EngineStartup(
                SourceAddress, DestinationAddress, AddressFormat.Normal11bit, BusNumber.CAN1));
                Iso15765Packet.ConfigureDefault(AddressFormat.Normal11bit,
                    SourceAddress, DestinationAddress);
                // The reflash helper is created last, so an exception in any earlier step leaves
                // _Reflash unset by this call.
                _Reflash = new FentanexM3DReflash(this);
            }
            catch (Exception ex)
            {
                // A NullReferenceException is logged only at debug level, as a no-communication
                // case. Any other exception is logged as an error. Neither is rethrown, so callers
                // can't tell that setup failed.
                if (ex.GetType() == typeof(NullReferenceException))
                {
                    Logging.Log.Debug("No comm ECU_Engine_Synerject_M3D.InitializeECUProtocol");
                }
                else
                {
                    Logging.Log.ErrorException("Error in InitializeECUProtocol() ECU_M3D.", ex);
                }
            }
        }
        #region ECU OVERRIDDEN METHODS
        /// <summary>
        /// Fixed answer: registration is always reported as true for this controller.
        /// </summary>
        public override bool VehicleRegistrationFlag()
        {
            return true;
        }

        /// <summary>
        /// Matches ResetAdaptive() and ResetTPS() below, which send nothing. Adaptation values are
        /// reset one variable at a time through ResetAdaptive(AdaptationVariableDesc).
        /// </summary>
        public override bool SupportsResetAdaptive()
        {
            return false;
        }

        public override bool SupportsResetTPS()
        {
            return false;
        }

        /// <summary>
        /// A negative reply thrown by the helper lands in the catch, so it also gives false.
        /// </summary>
        public override bool RunOutputStateTest(int param1, int param2, int param3, int param4)
        {
            bool result = false;
            try
            {
                // The fourth parameter is ignored, and only the low byte of each of the first
                // three is sent. A missing reply returns false.
                if (RunOutputStateTestIso15765(param1, param2, param3) == null) { return false; }
                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in RunOutputStateTest()", ex);
                result = false;
            }
            return result;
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
        /// Replaces _ecuid with a fresh instance before reading. ECUIDs, LookForVIN and
        /// LookForModelNumber then use the new object. The value is looked up by its description
        /// text, with 1 as the second argument.
        /// </summary>
        public override string CheckForNewValidECU()
        {
            _ecuid = new ECUID(this);
            string s = _ecuid.GetECUIDValueByDescription("SAMNameofECUSWDescription", 1);
            return s;
        }

        //***********************************************************************
        //
        //  SendPin() Send a Pin to the client and get the reply
        //
        //***********************************************************************
        public override bool SendPin(string pin)
        {
            bool result = false;
            try
            {
                // This is the opening step shared by every write in this class: a WriteDataById
                // request carrying the single byte 0x90. Its reply is ignored. Only an exception
                // from the send stops the method, and the catch then returns false.
                Iso15765SendAndWait(timeout, numRetries, PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Service.WriteDataById, new byte[] { 0x90 });
                // The PIN write opens security at Customer1. WriteModelNumber is the one caller
                // that uses Customer2.
                FentanexM3DSecurity.SecurityAccessLevel portalSecurityAccessLevel = FentanexM3DSecurity.SecurityAccessLevel.Customer1;
                // Every security object in this class is built with false as its second argument.
                FentanexM3DSecurity sec = new FentanexM3DSecurity(this, false);
                if (portalSecurityAccessLevel != FentanexM3DSecurity.SecurityAccessLevel.SecurityAccessNone)
                {
                    sec.securityAccess(portalSecurityAccessLevel);
                }

                // There are three outcomes. No reply gives false. A negative reply whose second
                // payload byte isn't 0x78 throws inside the helper and also gives false through
                // the catch. A positive reply, or a negative one with 0x78, gives true.
                if (SendPinIso15765(pin) == null) { return false; }

                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in SendPin()", ex);
                result = false;
            }
            return result;
        }

        //***********************************************************************
        //
        //  WriteVIN() Function to write the VIN
        //
        //***********************************************************************
        public override bool WriteVIN(String vin)
        {
            bool result = false;
            try
            {
                // Same sequence as SendPin: the prefix write, Customer1 security access, then the
                // VIN helper.
                Iso15765SendAndWait(timeout, numRetries, PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Service.WriteDataById, new byte[] { 0x90 });
                FentanexM3DSecurity.SecurityAccessLevel portalSecurityAccessLevel = FentanexM3DSecurity.SecurityAccessLevel.Customer1;
                FentanexM3DSecurity sec = new FentanexM3DSecurity(this, false);
                if (portalSecurityAccessLevel != FentanexM3DSecurity.SecurityAccessLevel.SecurityAccessNone)
                {
                    sec.securityAccess(portalSecurityAccessLevel);
                }

                // The helper sends two writes, and only the second reply decides this result.
                if (WriteVinIso15765(vin) == null) { return false; }
                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in WriteVIN()", ex);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Unlike the other writes this method is not an override, but it uses the same prefix and
        /// Customer1 security sequence. A code that isn't a number makes the helper return null
        /// without sending, so the result is false.
        /// </summary>
        public bool WriteVariantCode(String vc)
        {
            bool result = false;
            try
            {
                Iso15765SendAndWait(timeout, numRetries, PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Service.WriteDataById, new byte[] { 0x90 });
                FentanexM3DSecurity.SecurityAccessLevel portalSecurityAccessLevel = FentanexM3DSecurity.SecurityAccessLevel.Customer1;
                FentanexM3DSecurity sec2 = new FentanexM3DSecurity(this, false);
                if (portalSecurityAccessLevel != FentanexM3DSecurity.SecurityAccessLevel.SecurityAccessNone)
                {
                    sec2.securityAccess(portalSecurityAccessLevel);
                }

                if (WriteVariantCodeIso15765(vc) == null) { return false; }
                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in WriteVariantCode()", ex);
                result = false;
            }
            return result;
        }

        //***********************************************************************
        //
        //  WriteModelNumber() Function to write the Model Number
        //
        //***********************************************************************
        public override bool WriteModelNumber(String modelnumber)
        {
            bool result = false;
            try
            {
                Iso15765SendAndWait(timeout, numRetries, PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Service.WriteDataById, new byte[] { 0x90 });
                // Customer2 is the only security level other than Customer1 used in this class.
                FentanexM3DSecurity.SecurityAccessLevel portalSecurityAccessLevel = FentanexM3DSecurity.SecurityAccessLevel.Customer2;
                FentanexM3DSecurity sec = new FentanexM3DSecurity(this, false);
                if (portalSecurityAccessLevel != FentanexM3DSecurity.SecurityAccessLevel.SecurityAccessNone)
                {
                    sec.securityAccess(portalSecurityAccessLevel);
                }

                if (WriteModelNumberIso15765(modelnumber) == null) { return false; }
                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in WriteModelNumber()", ex);
                result = false;
            }
            return result;
        }

        //***********************************************************************
        //
        //  ResetTPS() Reset TPS (throttle)
        //
        //***********************************************************************
        public override bool ResetTPS()
        {
            // Reports success without sending anything. SupportsResetTPS returns false for this
            // controller.
            return true;
        }

        //***********************************************************************
        //
        //  ResetAdaptive() Reset Adaptive Learn
        //
        //***********************************************************************
        public override bool ResetAdaptive()
        {
            // Reports success without sending anything. Per-variable resets go through the
            // overload below.
            return true;
        }

        //***********************************************************************
        //
        //  ResetAdaptive() Reset Adaptive Learn
        //
        //***********************************************************************
        public bool ResetAdaptive(AdaptationVariableDesc ad)
        {
            bool result = false;

            try
            {
                // The reply to the prefix write is kept in packet but is set to null below before
                // it can affect the result.
                PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Packet packet = Iso15765SendAndWait(timeout, numRetries, PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Service.WriteDataById, new byte[] { 0x90 });
                FentanexM3DSecurity.SecurityAccessLevel portalSecurityAccessLevel = FentanexM3DSecurity.SecurityAccessLevel.Customer1;
                FentanexM3DSecurity sec = new FentanexM3DSecurity(this, false);
                if (portalSecurityAccessLevel != FentanexM3DSecurity.SecurityAccessLevel.SecurityAccessNone)
                {
                    sec.securityAccess(portalSecurityAccessLevel);
                }
                packet = null;
                try
                {
                    // Sends the byte 0x10 followed by the descriptor's four mask bytes. For KNK
                    // the request data is 0x10 0x00 0x00 0x00 0x10. This request uses 2000 and one
                    // retry instead of the class defaults. A send exception, or a null ad failing
                    // at the mask access, is logged at debug level and leaves packet null.
                    packet = Iso15765SendAndWait(2000, 1, PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Service.InputOutputControlByIdentifier, new byte[] { 0x10, ad.Mask[0], ad.Mask[1], ad.Mask[2], ad.Mask[3] });
                    Logging.Log.Debug("Cleared adaptation value for: " + ad.Description);
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("Error in ResetAdaptive(). ", ex);
                }
                // Outcomes: null logs an error and returns false. A negative reply whose second
                // payload byte isn't 0x78 throws to the outer catch, which gives false. A positive
                // reply, or a negative one with 0x78, returns true.
                if (packet == null)
                {
                    Logging.Log.Error("Error in ResetAdaptive, no response ");
                }
                else
                {
                    if (packet.Service == Iso15765Service.NegativeAcknowlege)
                    {
                        if ((packet.Service == Iso15765Service.NegativeAcknowlege) && (packet.Payload[1] != 0x78))
                        {
                            string s = "ResetAdaptiveIso15765 was NAKed with code " + packet.Packet[1].ToString("X2");
                            Logging.Log.Error("Error in ResetAdaptiveIso15765 " + s);
                            throw new Exception(s);
                        }
                    }
                }
                if (packet == null) { return false; }
                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in ResetAdaptive()", ex);
                result = false;
            }
            return result;
        }

        public bool WriteEngineSn(string EngineSn)
        {
            bool result = false;
            try
            {
                // The prefix reply is stored in packet and not read again. The serial write then
                // runs after Customer1 security access.
                PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Packet packet = Iso15765SendAndWait(timeout, numRetries, PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Service.WriteDataById, new byte[] { 0x90 });
                FentanexM3DSecurity.SecurityAccessLevel portalSecurityAccessLevel = FentanexM3DSecurity.SecurityAccessLevel.Customer1;
                FentanexM3DSecurity sec = new FentanexM3DSecurity(this, false);
                if (portalSecurityAccessLevel != FentanexM3DSecurity.SecurityAccessLevel.SecurityAccessNone)
                {
                    sec.securityAccess(portalSecurityAccessLevel);
                }

                if (WriteEngineSnIso15765(EngineSn) == null) { return false; }

                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in WriteEngineSN()", ex);
                result = false;
            }
            return result;
        }

        //********************************************************************************************************************
        //  ClearTroubleCodes() Clear trouble codes from the ECU
        //********************************************************************************************************************
        public override bool ClearTroubleCodes()
        {
            // Gives false when the clear request gets no reply or is refused, because the helper's
            // exception lands in the catch.
            bool result = false;
            try
            {
                if (ClearDiagnosticInformation() == null) { return false; }
                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in ClearTroubleCodes()", ex);
                result = false;
            }
            return result;
        }

        //***********************************************************************
        //
        //  This gets a single piece of data based on the address/CAN ID
        //
        //***********************************************************************
        public override byte[] RequestDataItem(DataItemDescriptor item)
        {
            // Stays null unless a usable reply arrives. Callers get null when there is no reply,
            // when a send throws, or when an ISO reply doesn't echo the identifier.
            byte[] rc = null;

            // Broadcast items are read as raw CAN frames addressed by item.Address. All other
            // items use ReadDataById with an identifier taken from the low byte of item.Address.
            if (item.Broadcast)     //CAN message
            {
                PRIVIVAN.DNL2.Core.Protocols.CANPacket canPacket = null;
                try
                {
                    // The lambda writes its result into the captured canPacket, which is read
                    // after SendAndWaitWithRetry returns.
                    App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                    {
                        canPacket = CANSendAndWait(timeout, numRetries, null, item.Address);
                    });
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("Error in Iso1576 RequestDataItem() CAN packet. ", ex);
                }
                if (canPacket != null)                  //WE GOT A RESPONSE
                {
                    // For CAN items the whole payload is returned as a new array.
                    rc = new byte[canPacket.Payload.Length];
                    Array.Copy(canPacket.Payload, 0, rc, 0, canPacket.Payload.Length);
                }


            }
			else            //ISO15765 Message
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                {
                    Iso15765Packet packet = null;
                    try
                    {
                        // The byte cast keeps only the low byte, so an address of 0x1F4 requests
                        // identifier 0xF4. The echo check below compares against the same
                        // truncated value.
                        packet = Iso15765SendAndWait(timeout, numRetries, PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Service.ReadDataById, new byte[] { (byte)item.Address });
                    }
                    catch (Exception ex)
                    {
                        Logging.Log.DebugException("Error in Iso15765 RequestDataItem(). ", ex);
                    }
                    if (packet != null)				//WE GOT A RESPONSE
                    {
                        // The first payload byte must echo the requested identifier. For a request
                        // of 0x0C, a reply of 0x0C 0x12 0x34 returns 0x12 0x34, and a reply of
                        // just 0x0C returns an empty array. A reply starting with 0x0D returns
                        // null.
                        if (packet.Payload.Length < 1 || packet.Payload[0] != (byte)item.Address)
                        {
                            rc = null;
                            return;
                        }

                        rc = new byte[packet.Payload.Length - 1];
                        Array.Copy(packet.Payload, 1, rc, 0, packet.Payload.Length - 1);
                    }
                });
            }
            return rc;
        }

        //***********************************************************************
        //
        //  ResetTPSIso15765() Reset TPS (throttle)
        //
        //***********************************************************************
        private Iso15765Packet ResetTPSIso15765()
        {
            // Sends InputOutputControlByIdentifier with the single byte 0x21. Like the other
            // private helpers, it returns null for no reply or a send exception. It throws when
            // the reply is negative and its second payload byte isn't 0x78; otherwise it returns
            // the packet.
            PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Packet packet = null;
            try
            {
                packet = Iso15765SendAndWait(timeout, numRetries, PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Service.InputOutputControlByIdentifier, new byte[] { 0x21 });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in ResetTPSIso15765(). ", ex);
            }

            if (packet != null)
            {
                if ((packet.Service == Iso15765Service.NegativeAcknowlege) && (packet.Payload[1] != 0x78))
                {
                    string s = "ResetTPSIso15765 was NAKed with code " + packet.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in ResetTPSIso15765 " + s);
                    throw new Exception(s);
                }
            }

            return packet;
        }

        /// <summary>
        /// Walks _TestDataItems instead of _AllDataItems, but otherwise uses the same due-time and
        /// reflection logic as GetDataItemValues.
        /// </summary>
        protected override void GetTestInfo()
        {
            try
            {
                foreach (DataItemDescriptor item in _TestDataItems)
                {
                    if (item.Active)
                    {
                        // An item is refreshed only when more than Interval milliseconds have
                        // passed since LastUpdated. With Interval 500, an item last updated 600 ms
                        // ago runs, while one updated exactly 500 ms ago waits.
                        TimeSpan diff = new TimeSpan(DateTime.Now.Ticks - item.LastUpdated.Ticks);
                        if (diff.TotalMilliseconds > item.Interval)
                        {
                            // The display helper type is looked up by name and a new instance is
                            // made for every due item. If the type isn't found, creating the
                            // instance throws, and the outer catch ends the whole pass.
                            Type t = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
                            object obj = Activator.CreateInstance(t);
                            // The public method named by item.DisplayAsFunction is used when the
                            // type has one; otherwise GetDataItemValue is the fallback. Either is
                            // called with this controller, the item and false.
                            System.Reflection.MethodInfo builtinMethInfo = t.GetMethod(item.DisplayAsFunction);

                            if (builtinMethInfo == null)
                                builtinMethInfo = t.GetMethod("GetDataItemValue");

                            //Now you can invoke the method with its parameters to get a return value
                            try
                            {
                                builtinMethInfo.Invoke(obj, new object[] { this, item, false });
                                // LastUpdated is set only after a successful invoke. If the invoke
                                // throws, it is logged; the rest of the pass goes on.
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

        public override  List<TroubleCode> GetTroubleCodes()
        {
            try
            {
                PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Packet response;
                byte countDtcs = 0;
                try
                {
                    // Status 0 and group 0x0000 make the request data three zero bytes.
                    response = ReadDtcsByStatus(0, 0x00);
                    if (response != null)
                    {
                        // Payload byte 0 is the code count. Codes are built from offsets 1, 4, 7
                        // and so on (index * 3 + 1), so a count of 2 reads codes at offsets 1 and
                        // 4. Because the count is a byte, there are at most 255 codes.
                        countDtcs = response.Payload[0];
                        TroubleCode tc;
                        List<TroubleCode> list = new List<TroubleCode>(countDtcs);

                        for (byte index = 0; index < countDtcs; index++)
                        {
                            tc = new TroubleCode((index * 3) + 1, response.Payload, this);
                            list.Add(tc);
                        }

                        // _TroubleCodes keeps the newest list. No reply, or any exception in the
                        // read or parse, resets it to an empty list, so a stale list from an
                        // earlier read is not returned in those cases.
                        _TroubleCodes = list;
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
        public override string ReadVIN()
        {
            // Reads local identifier 0x96, which is where WriteVinIso15765 puts the VIN in its
            // second write. No reply throws a TimeoutException instead of returning null.
            PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Packet response = Iso15765SendAndWait(2000, numRetries, Iso15765Service.ReadDataByLocalId, new byte[] { 0x96 });
            if (response == null)
            {
                throw new PRIVIVAN.DNL2.Core.Protocols.Iso15765.TimeoutException(response);
            }
            byte[] data = new byte[17];
            // The payload needs at least 20 bytes, or Array.Copy throws. The 17 bytes at offsets 3
            // to 19 are decoded as ASCII.
            Array.Copy(response.Payload, 3, data, 0, 17);                   //drop the first three payload bytes
            return Encoding.ASCII.GetString(data);
        }

        public string ReadVariantCode()
        {
            // Reads identifier 0x9E and returns payload byte 1 as a decimal string, so 0x2C gives
            // "44". No reply throws a TimeoutException.
            PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Packet response = Iso15765SendAndWait(2000, numRetries, Iso15765Service.ReadDataByLocalId, new byte[] { 0x9E });
            if (response == null)
            {
                throw new PRIVIVAN.DNL2.Core.Protocols.Iso15765.TimeoutException(response);
            }
            byte[] data = new byte[1];
            Array.Copy(response.Payload, 1, data, 0, 1);                   //drop the first payload byte
            return Convert.ToString(data[0]);
        }

        //***********************************************************************
        //
        //  ReadEngineSN() This function reads the Engine SN/Motor Number
        //
        //***********************************************************************
        public string ReadEngineSN()
        {
            // Reads identifier 0x90, the same identifier WriteEngineSnIso15765 writes the serial
            // to.
            PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Packet response = Iso15765SendAndWait(2000, numRetries, Iso15765Service.ReadDataByLocalId, new byte[] { 0x90 });
            if (response == null)
            {
                throw new PRIVIVAN.DNL2.Core.Protocols.Iso15765.TimeoutException(response);
            }
            // Every payload byte after the first goes into a 17-byte buffer. A shorter reply
            // leaves trailing zero bytes, which ASCII decoding turns into NUL characters at the
            // end of the string.
            byte[] data = new byte[17];
            Array.Copy(response.Payload, 1, data, 0, response.Payload.Length - 1);                   //drop the first payload byte
            return Encoding.ASCII.GetString(data);
        }

        //********************************************************************
        //
        //  ReadDtcsByStatus() Read DTCs by Status
        //
        //********************************************************************
        private Iso15765Packet ReadDtcsByStatus(byte Status, uint groupOfDiagInfo)
        {
            PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Packet response = null;
            try
            {
                // The group goes out big-endian from its low 16 bits, so 0x1234 becomes 0x12 0x34.
                // Any bits above 16 are dropped by the byte casts.
                response = Iso15765SendAndWait(timeout, numRetries, PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Service.ReadDiagnosticTroubleCodesByStatus, new byte[] { Status, (byte)(groupOfDiagInfo >> 8), (byte)(groupOfDiagInfo & 0xFF) });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in ReadDtcsByStatus()", ex);
            }
            if (response != null)
            {
                if ((response.Service == Iso15765Service.NegativeAcknowlege) && (response.Payload[1] != 0x78))
                {
                    string s = "ReadDTCsByStatus was NAKed with code " + response.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in Iso15765Packet ReadDtcsByStatus " + s);
                    throw new Exception(s);
                }
            }
            return response;
        }

        //***********************************************************************
        //
        //  RunOutputStateTestIso15765() This function runs an output state test
        //
        //***********************************************************************
        private Iso15765Packet RunOutputStateTestIso15765(int param1, int param2, int param3)
        {
            PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Packet packet = null;
            try
            {
                // Each parameter is cut to its low byte, so 0x1FF is sent as 0xFF.
                packet = Iso15765SendAndWait(timeout, numRetries, PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Service.StartRoutineByLocalId, new byte[] { (byte)param1, (byte)param2, (byte)param3 });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in RunOutputStateTestIso15765(). ", ex);
            }

            if (packet != null)
            {
                if ((packet.Service == Iso15765Service.NegativeAcknowlege) && (packet.Payload[1] != 0x78))
                {
                    string s = "RunOutputStateTestIso15765 was NAKed with code " + packet.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in RunOutputStateTestIso15765 " + s);
                    throw new Exception(s);
                }
            }
            return packet;
        }

        //***********************************************************************
        //
        //  SendPinIso15765() Send Pin
        //
        //***********************************************************************
        private Iso15765Packet SendPinIso15765(string pin)
        {
            PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Packet packet = null;
            try
            {
                // PadRight(6) pads a shorter PIN with spaces to six characters and leaves a longer
                // one unchanged. The converted bytes follow the 0x92 prefix. A null PIN throws
                // here, is logged at debug level, and comes back as null.
                byte[] pinbytes = pin.PadRight(6).StringToByteArray();
                byte[] data = new byte[pinbytes.Length + 1];
                data[0] = 0x92;
                Array.Copy(pinbytes, 0, data, 1, pinbytes.Length);

                packet = Iso15765SendAndWait(timeout, numRetries, Iso15765Service.WriteDataByLocalId, data);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in WritePinIso15765(). ", ex);
            }

            if (packet != null)
            {
                if ((packet.Service == Iso15765Service.NegativeAcknowlege) && (packet.Payload[1] != 0x78))
                {
                    string s = "WritePinIso15765 was NAKed with code " + packet.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WritePinIso15765 " + s);
                    throw new Exception(s);
                }
            }
            return packet;
        }

        //***********************************************************************
        //
        //  WriteVinIso15765() Write Vin
        //
        //***********************************************************************
        private Iso15765Packet WriteVinIso15765(string vin)
        {
            PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Packet packet = null;
            try
            {
                // The VIN is padded with spaces to at least 17 characters. The first request is
                // 129 bytes of 0xFF, overwritten at the front with 0xA1, 0x01, the VIN byte count
                // and the VIN bytes. With 17 VIN bytes, offsets 20 to 128 stay 0xFF.
                byte[] vinbyte = vin.PadRight(17).StringToByteArray();
                // First blank out VIN redundancy because we don't know where it is
                byte[] data = Enumerable.Repeat((byte)0xFF, 129).ToArray();
                data[0] = 0xA1;
                data[1] = 0x01;
                data[2] = (byte)vinbyte.Length;
                Array.Copy(vinbyte, 0, data, 3, vinbyte.Length);

                // This first write waits up to 1000. Its reply is overwritten by the second send,
                // so only the second reply is checked below.
                packet = Iso15765SendAndWait(1000, numRetries, Iso15765Service.WriteDataByLocalId, data);

                //Now write true VIN to VIN location
                data = new byte[vinbyte.Length + 1];
                // The second write is identifier 0x96 followed by the VIN bytes, the layout
                // ReadVIN reads back from offset 3.
                data[0] = 0x96;
                Array.Copy(vinbyte, 0, data, 1, vinbyte.Length);
                packet = Iso15765SendAndWait(timeout, numRetries, Iso15765Service.WriteDataByLocalId, data);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in WriteVinIso15765(). ", ex);
            }

            // ECUState follows the final reply. Null marks the controller not connected and a
            // positive reply marks it connected. A negative reply with 0x78 leaves the state
            // unchanged, and any other negative reply throws.
            if (packet == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else if (packet.Service == Iso15765Service.NegativeAcknowlege)
            {
                if ((packet.Service == Iso15765Service.NegativeAcknowlege) && (packet.Payload[1] != 0x78))
                {
                    string s = "WriteVinIso15765 was NAKed with code " + packet.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteVinIso15765 " + s);
                    throw new Exception(s);
                }
            }
            else
            {
                ECUState = ECUStateEnum.ecustateConnected;
            }

            return packet;
        }

        //***********************************************************************
        //
        //  WriteVariantCodeIso15765() Write Variant Code to ECU
        //
        //***********************************************************************
        private Iso15765Packet WriteVariantCodeIso15765(String vc)
        {
            PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Packet packet = null;
            try
            {
                int vcValue;
                // If parsing fails, nothing is written and null is returned. The cast keeps
                // only the low byte, so 300 is sent as 44.
                if (!int.TryParse(vc, out vcValue))
                {
                    Logging.Log.Error("Error in WriteVariantCodeIso15765, variant code is not a number");
                    // This early return skips the ECUState update below, so a code that isn't a
                    // number leaves the state unchanged.
                    return null;
                }
                // The request data is 0xA0 followed by the single code byte, so "7" sends 0xA0
                // 0x07.
                byte[] data = new byte[2];
                data[0] = 0xA0;
                data[1] = (byte)vcValue;

                packet = Iso15765SendAndWait(timeout, numRetries, Iso15765Service.WriteDataByLocalId, data);

            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in WriteVariantCodeIso15765(). ", ex);
            }

            // Same state rule as WriteVinIso15765: null means not connected, positive means
            // connected, and a negative reply with 0x78 changes nothing.
            if (packet == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else if (packet.Service == Iso15765Service.NegativeAcknowlege)
            {
                if ((packet.Service == Iso15765Service.NegativeAcknowlege) && (packet.Payload[1] != 0x78))
                {
                    string s = "WriteVariantCodeIso15765 was NAKed with code " + packet.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteVariantCodeIso15765 " + s);
                    throw new Exception(s);
                }
            }
            else
            {
                ECUState = ECUStateEnum.ecustateConnected;
            }
            return packet;
        }

        //***********************************************************************
        //
        //  WriteModelNumberIso15765() Write Model Number to ECU
        //
        //***********************************************************************
        private Iso15765Packet WriteModelNumberIso15765(String modelnumber)
        {
            PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Packet packet = null;
            try
            {
                // The model number is padded with spaces to at least 17 characters and sent after
                // the 0x93 prefix byte. A longer string is sent in full.
                byte[] model = modelnumber.PadRight(17).StringToByteArray();
                byte[] data = new byte[model.Length + 1];
                data[0] = 0x93;
                Array.Copy(model, 0, data, 1, model.Length);

                packet = Iso15765SendAndWait(timeout, numRetries, Iso15765Service.WriteDataByLocalId, data);

            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in WriteModelNumberIso15765(). ", ex);
            }

            // Same state rule as WriteVinIso15765.
            if (packet == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else if (packet.Service == Iso15765Service.NegativeAcknowlege)
            {
                if ((packet.Service == Iso15765Service.NegativeAcknowlege) && (packet.Payload[1] != 0x78))
                {
                    string s = "WriteModelNumberIso15765 was NAKed with code " + packet.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteModelNumberIso15765 " + s);
                    throw new Exception(s);
                }
            }
            else
            {
                ECUState = ECUStateEnum.ecustateConnected;
            }
            return packet;
        }

        //***********************************************************************
        //
        //  WriteEngineSnIso15765() Write Engine Sn
        //
        //***********************************************************************
        private Iso15765Packet WriteEngineSnIso15765(String engineSn)
        {
            PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Packet packet = null;
            try
            {
                // The serial is padded like the model number and sent after the 0x90 prefix, the
                // identifier ReadEngineSN reads.
                byte[] esn = engineSn.PadRight(17).StringToByteArray();
                byte[] data = new byte[esn.Length + 1];
                data[0] = 0x90;
                Array.Copy(esn, 0, data, 1, esn.Length);

                packet = Iso15765SendAndWait(timeout, numRetries, Iso15765Service.WriteDataByLocalId, data);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in WriteEngineSnIso15765(). ", ex);
            }

            // Same state rule as WriteVinIso15765.
            if (packet == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else if (packet.Service == Iso15765Service.NegativeAcknowlege)
            {
                if ((packet.Service == Iso15765Service.NegativeAcknowlege) && (packet.Payload[1] != 0x78))
                {
                    string s = "WriteEngineSnIso15765 was NAKed with code " + packet.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteEngineSnIso15765 " + s);
                    throw new Exception(s);
                }
            }
            else
            {
                ECUState = ECUStateEnum.ecustateConnected;
            }

            return packet;
        }

        //***********************************************************************
        //
        //  ClearDiagnosticInformation() This function clears the diagnostic information
        //
        //***********************************************************************
        private Iso15765Packet ClearDiagnosticInformation()
        {
            PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Packet packet = null;
            // 0xFF00 is split high byte first, so the request data is 0xFF 0x00.
            int dtc = 0xFF00;

            try
            {
                packet = Iso15765SendAndWait(timeout, numRetries, Iso15765Service.ClearDiagnosticInformation, new byte[] { (byte)(dtc >> 8), (byte)(dtc & 0xFF) });
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in ClearDiagnosticInformation(). ", ex);
            }

            if (packet != null)
            {
                if ((packet.Service == Iso15765Service.NegativeAcknowlege) && (packet.Payload[1] != 0x78))
                {
                    string s = "ClearDiagnosticInformation was NAKed with code " + packet.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in Iso15765Packet ClearDiagnosticInformation " + s);
                    throw new Exception(s);
                }
            }

            return packet;
        }

        //********************************************************************************************************************
        //  GetDTCSnapshotRecordList() Get the trouble codes as a numbered list
        //********************************************************************************************************************
        public override Dictionary<int, TroubleCode> GetDTCSnapshotRecordList()
        {
            // Keys run 0, 1, 2 and so on, in the order GetTroubleCodes returns the codes. Null
            // comes back only when reading or enumerating that list throws.
            Dictionary<int, TroubleCode> tcList = new Dictionary<int, TroubleCode>();
            try
            {
                int count = 0;
                foreach (TroubleCode tc in GetTroubleCodes())
                {
                    tcList.Add(count++, tc);
                }
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in GetDTCSnapshotRecordList15765(). ", ex);
                return null;
            }
            return tcList;
        }

        #endregion
        /// <summary>
        /// Uses the same due-time and reflection logic as GetTestInfo, applied to every active item
        /// in _AllDataItems. LastUpdated moves only after a successful invoke, so a failing item is
        /// tried again on every pass rather than after its interval.
        /// </summary>
        protected override void GetDataItemValues()
        {
            try
            {
                foreach (DataItemDescriptor item in _AllDataItems)
                {
                    if (item.Active)
                    {
                        TimeSpan diff = new TimeSpan(DateTime.Now.Ticks - item.LastUpdated.Ticks);
                        if (diff.TotalMilliseconds > item.Interval)
                        {
                            Type t = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
                            object obj = Activator.CreateInstance(t);
                            System.Reflection.MethodInfo builtinMethInfo = t.GetMethod(item.DisplayAsFunction);

                            if (builtinMethInfo == null)
                                builtinMethInfo = t.GetMethod("GetDataItemValue");

                            //Now you can invoke the method with its parameters to get a return value
                            try
                            {
                                builtinMethInfo.Invoke(obj, new object[] { this, item, false });
                            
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

        protected override string GetUniqueIdItem()
        {
            try
            {
                int startIndex, length;
                // Fetches the ECU-ID row selected by the request id that the constructor read from
                // the ECU info row. Column 5 holds the start position and column 2 the data
                // length. If either fails to parse, a FormatException is thrown, which the catch
                // logs and turns into null.
                object[] vinRow = App.TheDataLayer.GetEcuIdRow(_uniqueItemReqId);
                if (!Int32.TryParse(vinRow[5].ToString(), out startIndex))
                {
                    throw new FormatException("Start field invalid for ID=" + _uniqueItemReqId);
                }
                if (!Int32.TryParse(vinRow[2].ToString(), out length)) //data length
                {
                    throw new FormatException("DataLength field invalid for ID=" + _uniqueItemReqId);
                }

                // The start is 1-based in the row and becomes 0-based here, so 5 becomes 4, while
                // 0 or a negative value becomes 0.
                startIndex = startIndex > 0 ? startIndex - 1 : 0;
                // Column 1 of the row is passed as the text argument, together with the start and
                // length above. Any exception from this read also ends in the catch and returns
                // null.
                var rc = new ECUIDItemDisplayAs().Text(_ecuid, vinRow[1].ToString(), startIndex, length, 2, 300);
                return rc;
            }
            catch (Exception ex)
            {
                App.Log.ErrorException("Failed to get unique id item for ECU.", ex);
                return null;
            }
        }
    }
}
