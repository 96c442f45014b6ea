using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.ComponentModel;

using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;



namespace DealerDiagnosticSystem.Models.ECU
{
    /// <summary>
    /// Engine controller reached over ISO 14229 on the primary bus with four-identifier addressing.
    /// Most writes run the same sequence: open a programming session, unlock with WeldetorSecurity,
    /// then WriteDataByIdentifier.
    /// </summary>
    public class ECU_Engine_Weldetor_2S_Snow : ECUBase, IDisposable
    {
        /// <summary>
        /// Both capability flags are fixed at true for this controller type and are static, so they
        /// can be checked without creating an instance.
        /// </summary>
        public static readonly bool ReflashSupported = true;
        public static readonly bool WriteDataSupported = true;

        /// <summary>
        /// Passed as the retry count to every SendAndWaitWithRetry call here except
        /// ReadDtcInformation, which passes 2.
        /// </summary>
        public const int numRetries = 0;
        /// <summary>
        /// Used as the wait for output-state tests and data-item reads; the write, PIN and session
        /// requests pass 1000, and the ID-block, clear and snapshot requests pass 2000.
        /// </summary>
        public const int timeout = 250;

        /// <summary>
        /// Get list of all ECUIDs.
        /// used in ECUIDView to display all values
        /// </summary>
        public override Dictionary<string, string> ECUIDs
        {
            get
            {
                // Each read asks the ECUID helper built in the constructor for its list; this
                // property caches nothing itself.
                return _ecuid.GetECUIDList(false, -1);
            }
        }

        /// <summary>
        /// Type name.
        /// </summary>
        public override string TypeName { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="enginetype"></param>
        /// <param name="ecuDBIdentifier"></param>
        /// <param name="accessLevel"></param>
        /// <param name="srcaddr"></param>
        /// <param name="destaddr"></param>
        public ECU_Engine_Weldetor_2S_Snow(EngineType enginetype, int ecuDBIdentifier, int accessLevel, int srcaddr, int destaddr)
        {
            // Created first because ECUIDs, LookForVIN, LookForModelNumber and GetUniqueIdItem all
            // go through _ecuid.
            _ecuid = new ECUID(this);

            // InitializeECUProtocol names CAN1 directly when it gets the protocol engine, so this
            // field does not choose the bus for the requests built here.
            _canbus = (BusNumber)(-1);

            this.SourceAddress = srcaddr;
            this.DestinationAddress = destaddr;
            this.EngineType = enginetype;
            this.AccessLevel = accessLevel;
            this.ECUDBIdentifier = ecuDBIdentifier;
            // Data items and freeze-frame items are loaded for this database id and access level;
            // test items stay null, matching the empty GetTestInfo override.
            _AllDataItems = new DataItemsCollection(ecuDBIdentifier, accessLevel);
            _TestDataItems = null;
            _FreezeFrameItems = new FreezeFrameItemsCollection(ecuDBIdentifier, accessLevel);
            this.ECUState = ECUStateEnum.ecustateUnknown;
            this.DataUpdateSuspended = false;

            // Both lookups read this.ECUDBIdentifier, so the assignment above must come before
            // them.
            this.Description = App.TheDataLayer.GetECUApplicationDescription(this.ECUDBIdentifier);
            this.IconFilename = App.TheDataLayer.GetECUApplicationIconFilename(this.ECUDBIdentifier);

            // The CAN id and the unique-item request id are fetched once here; the latter is the
            // key GetUniqueIdItem later uses to read its data-layer row.
            _canId = App.TheDataLayer.GetCanId(ecuDBIdentifier);
            // The ECU info row is cast to object[] and its eighth element converted to int; a row
            // of another shape or a value that will not convert throws out of the constructor.
            _uniqueItemReqId = Convert.ToInt32(((object[])App.TheDataLayer.GetEcuInfo(ecuDBIdentifier))[7]);

            this._ecuDbId = ecuDBIdentifier;


            this._application = ECUApplicationEnum.ecuEngine;

            // From here on the shared device's DataReceived event holds a reference to this
            // instance through the handler.
            Tool.Instance.Device.DataReceived += new EventHandler<PacketReceivedEventArgs>(Device_DataReceived);
            
        }

        /// <summary>
        /// 
        /// </summary>
        public override void InitializeECUProtocol()
        {
            try
            {
                // Resetting the last-heard tick first means the activity timer measures silence
                // from the moment the protocol is set up.
                _lastHeardFrom = System.Environment.TickCount;
                // The same interval serves as due time and period, so the first check fires one
                // full interval after this call and then repeats at that rate.
                _activityTimer = new System.Threading.Timer(this.OnActivityTimer, null, ECU_ACTIVITY_CHECK_FREQ, ECU_ACTIVITY_CHECK_FREQ);

                // The engine is requested for this controller's source and destination addresses
                // on CAN1 with normal 11-bit addressing.
                Protocol = App.TheTool.Device.GetProtocolEngine<Iso14229Engine>((new Iso14229Engine.EngineStartup(this.SourceAddress, this.DestinationAddress, AddressFormat.Normal11bit, BusNumber.CAN1)));

                // Sets the default addressing for Iso14229Packet, using the same format and
                // addresses as the engine obtained above.
                Iso14229Packet.ConfigureDefault(AddressFormat.Normal11bit, SourceAddress, DestinationAddress);

                // The reflash helper is built with this controller and told to skip 0xFF data
                // through SkipFFs.
                this._Reflash = new WeldetorIsoReflash(this);
                ((WeldetorIsoReflash)this._Reflash).SkipFFs = true;

            }
            catch (Exception e)
            {
                // The type check is exact, so only a plain NullReferenceException is logged as the
                // no-communication debug case; every other exception is logged as an error, and
                // none leaves this method.
                if (e.GetType() == typeof(System.NullReferenceException))
                {
                    Logging.Log.Debug("No comm ECU_Engine_Weldetor_2S_Snow.InitializeECUProtocol");
                }
                else
                {
                    Logging.Log.ErrorException("Error in InitializeECUProtocol() Iso14229.", e);
                }
            }
        }

        /// <summary>
        /// Get a ECU properties.
        /// </summary>
        /// <param name="strict">If strict, exception on invalid value, if not strict return object.</param>
        /// <returns></returns>
        public Dictionary<byte, string> Get14229IdBlock(bool strict)
        {
            // Returns a map from one-byte hex keys to text values read from identifier 0xF1EF, or
            // null when no usable reply arrives.
            Iso14229Packet resp = null;
            string s;
            byte ba;
            string value;
            byte[] b2;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, delegate
                {
                    // The reply's first two payload bytes are the echoed identifier, which the
                    // parsing below skips.
                    resp = Iso14229SendAndWait(2000, 2, Iso14229Service.ReadDataByIdentifier, new byte[] { 0xf1, 0xef });
                });
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in Get14229IdBlock(). ", e);
            }

            // A payload needs at least one byte after the two identifier bytes; a thrown send was
            // logged above and also lands here with a null reply.
            if ((resp == null) || (resp.Payload.Length < 3))
            {
                Logging.Log.Debug("Error in Get14229IdBlock() returned null or payload too short.");
                return null;
            }

            // The parse works on a copy of the payload.
            b2 = new byte[resp.Payload.Length];
            Array.Copy(resp.Payload, 0, b2, 0, resp.Payload.Length);

            Dictionary<byte, string> Result = new Dictionary<byte, string>();
            // The text starts after the identifier bytes; for payload F1 EF followed by the
            // characters "0AABC|1Bxyz", s is "0AABC|1Bxyz".
            s = b2.ConvertByteArrayToString(2, (b2.Length - 2));  // skip past first 2 bytes 

            Logging.Log.Debug("Weldetor 2S Snow Get14229IdBlock()=" + s);

            // Fields are split on '|', and each field's first two characters are a hex key and the
            // rest its value; "0AABC|1Bxyz" gives 0x0A to "ABC" and 0x1B to "xyz".
            foreach (string item in s.Split(new char[] { '|' }))
            {
                try
                {
                    // Fields shorter than two characters, such as the empty one between "||", are
                    // skipped without error.
                    if (item.Length >= 2)
                    {
                        string sInd = item.Substring(0, 2);
                        value = item.Substring(2, item.Length - 2);
                        // A key that is not two hex digits, such as "ZZ", throws a FormatException
                        // here.
                        ba = Convert.ToByte(sInd, 16);
                        // A repeated key makes Add throw; when not strict the first value for that
                        // key is kept.
                        Result.Add(ba, value);
                    }
                }
                catch (Exception e)
                {
                    // Bad keys and duplicates end the parse only when strict; otherwise the field
                    // is dropped and parsing goes on with the next.
                    if (strict)
                    {
                        throw e;
                    }
                }
            }
            return Result;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public override string LookForVIN()
        {
            // The VIN search runs entirely in the ECUID helper.
            return _ecuid.LookForVIN();
        }

        /// <summary>
        /// Find if module support HardwareModelnumber.
        /// </summary>
        /// <returns>Hardware Modelnumber or null if not supported.</returns>
        public override string LookForModelNumber()
        {
            // The model-number search runs entirely in the ECUID helper.
            return _ecuid.LookForModelNumber();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public override string CheckForNewValidECU()
        {
            // The check never does any I/O; this type always reports "INVALID".
            return "INVALID";
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="param1"></param>
        /// <param name="param2"></param>
        /// <param name="param3"></param>
        /// <param name="param4"></param>
        /// <returns></returns>
        override public bool RunOutputStateTest(int param1, int param2, int param3, int param4)
        {
            // The result stays false on any exception caught below.
            bool result = false;
            try
            {
                // Returns true only when a response arrived and no exception reached here. A
                // negative response throws inside RunOutputStateTestIso14229.
                return (null != this.RunOutputStateTestIso14229(param1, param2, param3, param4));
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into false, so no exception leaves
                // RunOutputStateTest.
                Logging.Log.ErrorException("Error in RunOutputStateTest()", ex);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="offset"></param>
        /// <returns></returns>
        public override bool WriteInjectorOffset(ushort offset)
        {
            // There is no try here, so a negative reply thrown by the builder reaches the caller;
            // only a missing reply becomes false.
            if (null == this.WriteInjectorOffsetWeldetor2SSnow(offset))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pin"></param>
        /// <returns></returns>
        public override bool WritePIN(string pin)
        {
            // Writes identifier 0x5007, the same one ReadPIN reads; a negative reply throws to the
            // caller and a missing one gives false.
            if (null == this.WritePINWeldetor2SSnow(pin))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pin"></param>
        /// <returns></returns>
        public override bool SendPin(string pin)
        {
            // Unlike WritePIN, every exception is caught and turned into false.
            Iso14229Packet resp;

            try
            {
                // Writes identifier 0x5006, which differs from the 0x5007 that WritePIN and
                // ReadPIN use.
                resp = this.WriteRegPINWeldetor2SSnow(pin);
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in SendPin()", ex);
                return false;
            }

            if (null == resp)
            {
                return false;
            }
            return true;
        }
        


        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public override bool OilPumpPrime(OilPumpPrimeStatusDelegate statusDelegate)
        {
            // Starts the prime and returns true as soon as the start request gets any reply;
            // status polling, when asked for, continues after this method returns.
            bool result = false;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, delegate
                {
                    // Two zero bytes for identifier 0x0138, the same identifier WritePopReset
                    // writes with a single data byte.
                    byte[] data1 = new byte[4];
                    data1[0] = 0x01;
                    data1[1] = 0x38;
                    data1[2] = 0x00;
                    data1[3] = 0x00;

                    // The session switch and security unlock below must run in this order before
                    // the write, as in the other write builders.
                    WeldetorSecurity security = new WeldetorSecurity(this);

                    // diagnostic session id
                    this.Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                    // The unlock runs after the session switch and before the write to 0x0138.
                    security.securityAccess();
                    
                    this.Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data1);
                    
                });
            }
            catch (Exception ex)
            {
                // A failure in this pre-write is logged and dropped, so the prime is still
                // attempted.
                Logging.Log.ErrorException("Error writing to 0x0138 ignored.", ex);
            }

            try
            {
                // A null reply here means nothing answered the start request, and the method gives
                // false.
                Iso14229Packet resp = this.OilPumpPrimeWeldetor2SSnow();

                if (null == resp)
                {
                    return false;
                }

                // Without a status delegate the method returns right after starting the routine
                // and nothing polls its progress.
                if (statusDelegate != null)
                {
                    // The poll runs on a thread-pool thread and captures resp and statusDelegate,
                    // so it reuses this method's resp variable after the method has returned.
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        OilPumpPrimeStatus status;
                        do
                        {
                            // Cleared each round so a failed request is seen as no response
                            // instead of reusing the previous reply.
                            resp = null;

                            try
                            {
                                App.TheTool.SendAndWaitWithRetry(numRetries, delegate
                                {
                                    // Sub-function 0x03 asks for the results of routine 0x0200,
                                    // the routine the start request above used with sub-function
                                    // 0x01.
                                    resp = this.Iso14229SendAndWait(1000, 0, Iso14229Service.RoutineControl, new byte[] { 0x03, 0x02, 0x00 });
                                });
                            }
                            catch (Exception e)
                            {
                                Logging.Log.DebugException("Error in OilPumpPrimeWeldetor2SSnow(). ", e);
                            }
                            if (null == resp)
                            {
                                // ECUState is written from the pool thread on every round, so it
                                // can change while other calls on this instance run.
                                ECUState = ECUStateEnum.ecustateNotConnected;
                                status = OilPumpPrimeStatus.NoResponse;
                            }
                            else
                            {
                                ECUState = ECUStateEnum.ecustateConnected;
                                // The status is the fourth payload byte; a reply of three bytes or
                                // fewer is reported as NoResponse.
                                status = (resp.Payload.Length > 3) ? (OilPumpPrimeStatus)resp.Payload[3] : OilPumpPrimeStatus.NoResponse;
                            }

                            // The delegate is called on the pool thread on every round, including
                            // the last one that ends the loop.
                            statusDelegate((OilPumpPrimeStatus)status);
                            // Rounds are spaced 200 ms apart; the loop runs only while the status
                            // is InProgress, so NoResponse or any other status ends it after one
                            // report.
                            Thread.Sleep(200);
                        }
                        while (OilPumpPrimeStatus.InProgress == status);
                    });
                }
                // True means the start request was answered, not that the prime finished.
                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in OilPumpPrime()", ex);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Each Supports method returns a fixed true for this controller type.
        /// </summary>
        public override bool SupportsVehicleRegistration()
        {
            return true;
        }

        public override bool SupportsInjectorReplacement()
        {
            return true;
        }

        public override bool SupportsOilPumpPrime()
        {
            return true;
        }

        public override bool SupportsOilPumpReplacement()
        {
            return true;
        }

        /// <summary>
        /// Goes through the PTO injector-offset builder, which writes identifier 0x5001; a missing
        /// reply gives false and a negative reply throws.
        /// </summary>
        public override bool WriteInjectorOffsetPTO(ushort offset)
        {
            if (null == this.WriteInjectorOffsetPTOWeldetor2SSnow(offset))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes identifier 0x5004; a missing reply gives false and a negative reply throws to the
        /// caller.
        /// </summary>
        public override bool WriteOilPumpOffset(ushort offset)
        {
            if (null == this.WriteOilPumpOffsetWeldetor2SSnow(offset))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Writes identifier 0x5005; like the other public writers below, it is not an override,
        /// returns false only on a missing reply and lets a negative-reply exception through.
        /// </summary>
        public bool WriteVSSCalValue(ushort offset)
        {
            if (null == this.WriteVSSCalValueWeldetor2SSnow(offset))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Writes identifier 0x010A with the value split into high and low bytes.
        /// </summary>
        public bool WriteEngineHour(ushort offset)
        {
            if (null == this.WriteEngineHourWeldetor2SSnow(offset))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Writes identifier 0x010B with only the low byte of the value.
        /// </summary>
        public bool WriteFirstStartReset(ushort offset)
        {
            if (null == this.WriteFirstStartResetWeldetor2SSnow(offset))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Writes identifier 0x010C with the value as two bytes.
        /// </summary>
        public bool WriteMagInjPulses(ushort offset)
        {
            if (null == this.WriteMagInjPulsesWeldetor2SSnow(offset))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Writes identifier 0x010D with the value as two bytes.
        /// </summary>
        public bool WritePtoInjPulses(ushort offset)
        {
            if (null == this.WritePtoInjPulsesWeldetor2SSnow(offset))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Writes identifier 0x0138 with only the low byte of the value.
        /// </summary>
        public bool WritePopReset(ushort offset)
        {
            if (null == this.WritePopResetWeldetor2SSnow(offset))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Writes identifier 0x500C; the four PTO injector values use the even identifiers 0x500C
        /// through 0x5012.
        /// </summary>
        public bool WritePtoInj1Value(ushort offset)
        {
            if (null == this.WritePtoInj1ValueWeldetor2SSnow(offset))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Writes identifier 0x500E.
        /// </summary>
        public bool WritePtoInj2Value(ushort offset)
        {
            if (null == this.WritePtoInj2ValueWeldetor2SSnow(offset))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Writes identifier 0x5010.
        /// </summary>
        public bool WritePtoInj3Value(ushort offset)
        {
            if (null == this.WritePtoInj3ValueWeldetor2SSnow(offset))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Writes identifier 0x5012.
        /// </summary>
        public bool WritePtoInj4Value(ushort offset)
        {
            if (null == this.WritePtoInj4ValueWeldetor2SSnow(offset))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes identifier 0x500D; the four MAG injector values use the odd identifiers 0x500D
        /// through 0x5013.
        /// </summary>
        public bool WriteMagInj1Value(ushort offset)
        {
            if (null == this.WriteMagInj1ValueWeldetor2SSnow(offset))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Writes identifier 0x500F.
        /// </summary>
        public bool WriteMagInj2Value(ushort offset)
        {
            if (null == this.WriteMagInj2ValueWeldetor2SSnow(offset))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Writes identifier 0x5011.
        /// </summary>
        public bool WriteMagInj3Value(ushort offset)
        {
            if (null == this.WriteMagInj3ValueWeldetor2SSnow(offset))
            {
                return false;
            }
            return true;
        }



        /// <summary>
        /// Writes identifier 0x5013.
        /// </summary>
        public bool WriteMagInj4Value(ushort offset)
        {
            if (null == this.WriteMagInj4ValueWeldetor2SSnow(offset))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Its builder catches errors inside the send block, so errors there give false rather than
        /// throwing; a negative reply still throws.
        /// </summary>
        public override bool ResetEngineBreakInHours()
        {
            if (null == this.WriteResetEngineBreakInHoursWeldetor2SSnow())
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Writes the same identifier as ResetEngineBreakInHours but with 0x00F0 instead of zero,
        /// with the same error handling.
        /// </summary>
        public override bool DisableEngineBreakIn()
        {
            if (null == this.WriteDisableEngineBreakInWeldetor2SSnow())
            {
                return false;
            }
            return true;
        }

        public override bool VehicleRegistrationFlag()
        {
            // Any exception from the flag read is logged here and gives false.
            bool result = false;

            try
            {
                result = this.VehicleRegistrationFlagIso14229();
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in VehicleRegistrationFlag()", ex);
                result = false;
            }
            return result;
        }

        private bool VehicleRegistrationFlagIso14229()
        {
            // Stays 0 when the read fails, which gives false below.
            int respval = 0;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, delegate
                {
                    // The conversion method is found by name through reflection, so renaming
                    // EnumConvertBitValue or its class breaks this lookup only at run time.
                    Type t = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
                    object o = Activator.CreateInstance(t);
                    System.Reflection.MethodInfo mi = t.GetMethod("EnumConvertBitValue");
                    DataItemDescriptor item = new DataItemDescriptor();
                    item.Active = true;
                    // The descriptor is built here instead of being taken from _AllDataItems: one
                    // big-endian bit at bit offset 48 of address 386, with enum values 0 and 1.
                    item.Id = 75;
                    // Broadcast is the flag RequestDataItem checks to read an address as a raw CAN
                    // frame instead of by identifier.
                    item.Broadcast = true;
                    item.Address = 386;
                    item.BitOffset = 48;
                    item.BitSize = 1;
                    item.BigEndian = true;
                    item.EnumItems = new Dictionary<int, string>() { { 0, "false" }, { 1, "true" } };
                    // The arguments are this controller, the descriptor and true; the result is
                    // read back from the descriptor afterwards.
                    mi.Invoke(o, new object[] { this, item, true });

                    // DecimalValue is cast to int, so 1 gives true and 0 gives false.
                    respval = (int)item.DecimalValue;
                });
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in VehicleRegistrationFlagIso14229(). ", e);
            }

            // Any value above zero counts as set; a failed read leaves zero and gives false.
            if (respval > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
           
        }


        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public override string ReadPIN()
        {
            // An empty string is returned whenever no reply packet arrives.
            string sRetVal = "";
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            Iso14229Packet packet = null;

            try
            {
                // Switches to session 0x01, the default session, before reading; the reply to this
                // request is not checked.
                Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x01 });
                // Reads identifier 0x5007, the one WritePIN writes.
                packet = Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDataByIdentifier, new byte[] { 0x50, 0x07 });

            }
            catch (NackException nex)
            {
                // The second payload byte of the negative reply is logged as the code; the method
                // then goes on and returns the empty string.
                string msg = "ReadPIN was NAKed with code " + nex.NackPacket.Payload[1].ToString("X2");
                Logging.Log.Error("Error in Iso14229Engine ReadPIN(). " + msg);
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Error in ReadPIN()", ex);

            }


            if (packet != null)
            {
                // The first two payload bytes echo the identifier; a payload of 50 07 31 32 33 34
                // leaves the four bytes 31 32 33 34.
                byte[] @sbyte = new byte[packet.Payload.Length - 2];
                Array.Copy(packet.Payload, 2, @sbyte, 0, @sbyte.Length);

                // Those bytes decode as "1234"; ASCIIEncoding turns any byte above 0x7F into '?'.
                sRetVal = encoding.GetString(@sbyte);

            }
            else
            {
                sRetVal = "";
            }

            return sRetVal;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="vin"></param>
        /// <returns></returns>
        public override bool WriteVIN(string vin)
        {
            // Writes identifier 0xF190; a missing reply gives false and a negative reply throws to
            // the caller.
            if (null == this.WriteVinWeldetor2SSnow(vin))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="modelnumber"></param>
        /// <returns></returns>
        public override bool WriteModelNumber(string modelnumber)
        {
            // Writes identifier 0xF1A0; a missing reply gives false and a negative reply throws to
            // the caller.
            if (null == this.WriteModelNumberWeldetor2SSnow(modelnumber))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public override bool ClearTroubleCodes()
        {
            bool result = false;
            try
            {
                // Any exception gives false, and so does a missing response. Clear14229Codes
                // only throws on a negative response.
                result = (null != this.Clear14229Codes());
            }
            catch (Exception ex)
            {
                // A negative reply thrown by Clear14229Codes lands here and is logged before false
                // is returned.
                Logging.Log.ErrorException("Error in ClearTroubleCodes()", ex);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// No test information is gathered for this controller, matching the null test-item
        /// collection set in the constructor.
        /// </summary>
        protected override void GetTestInfo()
        {
        }

        public override System.Collections.Generic.List<TroubleCode> GetTroubleCodes()
        {
            Iso14229Packet resp;

            try
            {
                // On any exception below, _TroubleCodes keeps its earlier value and that value is
                // returned.
                resp = this.ReadDtcInformation();
                // A null reply makes parseCodes return null, so _TroubleCodes becomes null and
                // null is returned.
                _TroubleCodes = parseCodes(resp);
            }
            catch (Exception e)
            {
                Logging.Log.ErrorException("Error in GetTroubleCodes(). ", e);
            }
            return this._TroubleCodes;
        }


        #region Iso14229

        /// <summary>
        /// 
        /// </summary>
        /// <param name="vin"></param>
        private Iso14229Packet WriteVinWeldetor2SSnow(string vin)
        {
            // Write builders follow one pattern: one retried block doing session switch, unlock
            // and write, then a reply check that sets ECUState or throws.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                // ASCII gives one byte per character, so the buffer fits exactly; "ABC" gives F1
                // 90 41 42 43.
                byte[] data = new byte[2 + vin.Length];
                // vin number id
                data[0] = 0xf1;
                data[1] = 0x90;
                System.Text.Encoding.ASCII.GetBytes(vin).CopyTo(data, 2);

                // The security object is built before the session switch but used only after it.
                WeldetorSecurity security = new WeldetorSecurity(this);

                // diagnostic session id
                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                // The unlock has to come between the session switch and the write; moving it after
                // the write leaves the write without the unlock.
                security.securityAccess();



                // The reply to this write is the one the checks below inspect and the method
                // returns.
                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });



            // Null means no reply to the write, and the public wrapper turns it into false.
            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                // A negative reply is logged and thrown rather than returned, so callers see an
                // exception, not false.
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WriteVinWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteVinWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }
            // Only a positive reply reaches the caller as a non-null packet.
            return resp;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pin"></param>
        /// <returns></returns>
        private Iso14229Packet WritePINWeldetor2SSnow(string pin)
        {

            // Same pattern as the VIN write, with identifier 0x5007 followed by the PIN as ASCII.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                // An empty PIN sends just the two identifier bytes.
                byte[] data = new byte[2 + pin.Length];

                data[0] = 0x50;
                data[1] = 0x07;
                System.Text.Encoding.ASCII.GetBytes(pin).CopyTo(data, 2);

                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();


                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WritePinWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WritePinWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }
            return resp;

        }

        private Iso14229Packet WriteRegPINWeldetor2SSnow(string pin)
        {

            // Same pattern with identifier 0x5006, which is the one SendPin uses.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                byte[] data = new byte[2 + pin.Length];

                data[0] = 0x50;
                data[1] = 0x06;
                System.Text.Encoding.ASCII.GetBytes(pin).CopyTo(data, 2);


                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();


                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WriteRegPinWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WritePinWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }
            return resp;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="modelnumber"></param>
        private Iso14229Packet WriteModelNumberWeldetor2SSnow(string modelnumber)
        {
            // Same pattern with identifier 0xF1A0 followed by the model number as ASCII.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                byte[] data = new byte[2 + modelnumber.Length];
                // model number id
                data[0] = 0xf1;
                data[1] = 0xa0;
                System.Text.Encoding.ASCII.GetBytes(modelnumber).CopyTo(data, 2);

                WeldetorSecurity security = new WeldetorSecurity(this);
                // diagnostic session id
                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();


                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WriteModelNumberWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteModelNumberWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }
            return resp;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="offset"></param>
        /// <returns></returns>
        private Iso14229Packet WriteInjectorOffsetWeldetor2SSnow(ushort offset)
        {
            // Same pattern with identifier 0x5000 and the offset as two bytes.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                // prepare packet values
                byte[] data = new byte[4];

                data[0] = 0x50;
                data[1] = 0x00;
                // Offset 300 (0x012C) gives data 50 00 01 2C.
                data[2] = (byte)((offset & 0xFF00) >> 8);        // high byte
                data[3] = (byte)(offset & 0x00FF);               // low byte


                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();


                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WriteInjectorOffsetWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteInjectorOffsetWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="offset"></param>
        /// <returns></returns>
        private Iso14229Packet WriteOilPumpOffsetWeldetor2SSnow(ushort offset)
        {
            // Same pattern with identifier 0x5004 and the offset as two bytes, high byte first.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                // prepare packet values
                byte[] data = new byte[4];

                data[0] = 0x50;
                data[1] = 0x04;
                data[2] = (byte)((offset & 0xFF00) >> 8);        // high byte
                data[3] = (byte)(offset & 0x00FF);               // low byte


                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();


                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WriteOilPumpOffsetWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteOilPumpOffsetWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }

        private Iso14229Packet WriteVSSCalValueWeldetor2SSnow(ushort offset)
        {
            // Same pattern with identifier 0x5005; offset 0x1234 gives 50 05 12 34.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                // prepare packet values
                byte[] data = new byte[4];

                data[0] = 0x50;
                data[1] = 0x05;
                data[2] = (byte)((offset & 0xFF00) >> 8);        // high byte
                data[3] = (byte)(offset & 0x00FF);               // low byte


                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WriteVSSCalValueWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteVSSCalValueWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }

        private Iso14229Packet WriteInjectorOffsetPTOWeldetor2SSnow(ushort offset)
        {
            // Same pattern with identifier 0x5001 and the offset as two bytes.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                // prepare packet values
                byte[] data = new byte[4];

                data[0] = 0x50;
                data[1] = 0x01;
                data[2] = (byte)((offset & 0xFF00) >> 8);        // high byte
                data[3] = (byte)(offset & 0x00FF);               // low byte


                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WriteInjectorOffsetPTOWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteInjectorOffsetPTOWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }

        private Iso14229Packet WriteEngineHourWeldetor2SSnow(ushort offset)
        {
            // Same pattern with identifier 0x010A; 1000 (0x03E8) gives 01 0A 03 E8.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                byte[] data = new byte[4];

                data[0] = 0x01;
                data[1] = 0x0A;
                data[2] = (byte)((offset & 0xFF00) >> 8);        // high byte
                data[3] = (byte)(offset & 0x00FF);               // low byte

                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WriteEngineHourWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteEngineHourWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }


        private Iso14229Packet WriteFirstStartResetWeldetor2SSnow(ushort offset)
        {
            // Same pattern with identifier 0x010B but a three-byte request.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                byte[] data = new byte[3];

                data[0] = 0x01;
                data[1] = 0x0B;
                // Only the low byte is sent, so 0x0105 goes out as 0x05 and the high byte is
                // dropped.
                data[2] = (byte)(offset & 0x00FF);               // low byte

                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WriteFirstStartResetWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteFirstStartResetWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }

        private Iso14229Packet WriteMagInjPulsesWeldetor2SSnow(ushort offset)
        {
            // Same pattern with identifier 0x010C and the value as two bytes.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                byte[] data = new byte[4];

                data[0] = 0x01;
                data[1] = 0x0C;
                data[2] = (byte)((offset & 0xFF00) >> 8);        // high byte
                data[3] = (byte)(offset & 0x00FF);               // low byte

                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WriteMagInjPulsesWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteMagInjPulsesWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }


        private Iso14229Packet WritePtoInjPulsesWeldetor2SSnow(ushort offset)
        {
            // Same pattern with identifier 0x010D and the value as two bytes.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                byte[] data = new byte[4];

                data[0] = 0x01;
                data[1] = 0x0D;
                data[2] = (byte)((offset & 0xFF00) >> 8);        // high byte
                data[3] = (byte)(offset & 0x00FF);               // low byte

                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WritePtoInjPulsesWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WritePtoInjPulsesWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }


        private Iso14229Packet WritePopResetWeldetor2SSnow(ushort offset)
        {
            // Same pattern with identifier 0x0138 and one data byte; OilPumpPrime writes this
            // identifier with two zero bytes.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                byte[] data = new byte[3];

                data[0] = 0x01;
                data[1] = 0x38;
                // Only the low byte goes out; 0x0100 sends 0x00.
                data[2] = (byte)(offset & 0x00FF);               // low byte

                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WritePopResetWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WritePopResetWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }
            return resp;
        }


        private Iso14229Packet WritePtoInj1ValueWeldetor2SSnow(ushort offset)
        {
            // Same pattern with identifier 0x500C; 0x00FA gives 50 0C 00 FA.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                byte[] data = new byte[4];

                data[0] = 0x50;
                data[1] = 0x0C;
                data[2] = (byte)((offset & 0xFF00) >> 8);        // high byte
                data[3] = (byte)(offset & 0x00FF);               // low byte

                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WritePtoInj1ValueWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WritePtoInj1ValueWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }


        private Iso14229Packet WritePtoInj2ValueWeldetor2SSnow(ushort offset)
        {
            // Same pattern with identifier 0x500E.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                byte[] data = new byte[4];

                data[0] = 0x50;
                data[1] = 0x0E;
                data[2] = (byte)((offset & 0xFF00) >> 8);        // high byte
                data[3] = (byte)(offset & 0x00FF);               // low byte

                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WritePtoInj2ValueWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WritePtoInj2ValueWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }


        private Iso14229Packet WritePtoInj3ValueWeldetor2SSnow(ushort offset)
        {
            // Same pattern with identifier 0x5010.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                byte[] data = new byte[4];

                data[0] = 0x50;
                data[1] = 0x10;
                data[2] = (byte)((offset & 0xFF00) >> 8);        // high byte
                data[3] = (byte)(offset & 0x00FF);               // low byte

                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WritePtoInj3ValueWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WritePtoInj3ValueWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }


        private Iso14229Packet WritePtoInj4ValueWeldetor2SSnow(ushort offset)
        {
            // Same pattern with identifier 0x5012.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                byte[] data = new byte[4];

                data[0] = 0x50;
                data[1] = 0x12;
                data[2] = (byte)((offset & 0xFF00) >> 8);        // high byte
                data[3] = (byte)(offset & 0x00FF);               // low byte

                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WritePtoInj4ValueWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WritePtoInj4ValueWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }

        private Iso14229Packet WriteMagInj1ValueWeldetor2SSnow(ushort offset)
        {
            // Same pattern with identifier 0x500D.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                byte[] data = new byte[4];

                data[0] = 0x50;
                data[1] = 0x0D;
                data[2] = (byte)((offset & 0xFF00) >> 8);        // high byte
                data[3] = (byte)(offset & 0x00FF);               // low byte

                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WriteMagInj1ValueWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteMagInj1ValueWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }


        private Iso14229Packet WriteMagInj2ValueWeldetor2SSnow(ushort offset)
        {
            // Same pattern with identifier 0x500F.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                byte[] data = new byte[4];

                data[0] = 0x50;
                data[1] = 0x0F;
                data[2] = (byte)((offset & 0xFF00) >> 8);        // high byte
                data[3] = (byte)(offset & 0x00FF);               // low byte

                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WriteMagInj2ValueWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteMagInj2ValueWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }


        private Iso14229Packet WriteMagInj3ValueWeldetor2SSnow(ushort offset)
        {
            // Same pattern with identifier 0x5011.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                byte[] data = new byte[4];

                data[0] = 0x50;
                data[1] = 0x11;
                data[2] = (byte)((offset & 0xFF00) >> 8);        // high byte
                data[3] = (byte)(offset & 0x00FF);               // low byte

                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WriteMagInj3ValueWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteMagInj3ValueWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }


        private Iso14229Packet WriteMagInj4ValueWeldetor2SSnow(ushort offset)
        {
            // Same pattern with identifier 0x5013.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                byte[] data = new byte[4];

                data[0] = 0x50;
                data[1] = 0x13;
                data[2] = (byte)((offset & 0xFF00) >> 8);        // high byte
                data[3] = (byte)(offset & 0x00FF);               // low byte

                WeldetorSecurity security = new WeldetorSecurity(this);

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                security.securityAccess();

                resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WriteMagInj4ValueWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteMagInj4ValueWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }


        private Iso14229Packet WriteResetEngineBreakInHoursWeldetor2SSnow()
        {
            // Same pattern with identifier 0x0141 and data 00 00, but errors inside the block are
            // caught there.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                try
                {
                    byte[] data = new byte[4];

                    data[0] = 0x01;
                    data[1] = 0x41;
                    data[2] = 0x00;
                    data[3] = 0x00;

                    WeldetorSecurity security = new WeldetorSecurity(this);

                    resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                    security.securityAccess();

                    resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);

                }
                catch (Exception e)
                {
                    Logging.Log.DebugException("Error in WriteResetEngineBreakInHoursWeldetor2SSnow", e);
                    // A caught error leaves resp null, so the method reports not connected and
                    // returns null instead of throwing.
                    resp = null;
                }
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WriteResetEngineBreakInHoursWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteResetEngineBreakInHoursWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }


        private Iso14229Packet WriteDisableEngineBreakInWeldetor2SSnow()
        {
            // Same as the break-in reset, writing identifier 0x0141 with 00 F0 instead of 00 00.
            Iso14229Packet resp = null;

            App.TheTool.SendAndWaitWithRetry(numRetries, delegate
            {
                try
                {
                    byte[] data = new byte[4];

                    data[0] = 0x01;
                    data[1] = 0x41;
                    data[2] = 0x00;
                    data[3] = 0xF0;

                    WeldetorSecurity security = new WeldetorSecurity(this);

                    resp = Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                    security.securityAccess();

                    resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByIdentifier, data);

                }
                catch (Exception e)
                {
                    Logging.Log.DebugException("Error in WriteDisableEngineBreakInWeldetor2SSnow", e);
                    // As in the reset, an error inside the block gives a null reply rather than an
                    // exception.
                    resp = null;
                }
            });

            if (resp == null)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    string nak = "WriteDisableEngineBreakInWeldetor2SSnow was NAKed with code " + resp.Packet[1].ToString("X2");
                    Logging.Log.Error("Error in WriteDisableEngineBreakInWeldetor2SSnow " + nak);
                    throw new Exception(nak);
                }
                else
                {
                    ECUState = ECUStateEnum.ecustateConnected;
                }
            }

            return resp;
        }

        
        private Iso14229Packet OilPumpPrimeWeldetor2SSnow()
        {
            // Unlike the write builders, this one has no session switch, no unlock and no
            // negative-reply check, so any reply counts as connected.
            Iso14229Packet resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, delegate
                {
                    // Sub-function 0x01 starts routine 0x0200; the status poll in OilPumpPrime
                    // asks for its results with 0x03.
                    resp = Iso14229SendAndWait(1000, 0, Iso14229Service.RoutineControl, new byte[] { 0x01, 0x02, 0x00 });
                });
            }
            catch (Exception e)
            {
                // A send error is logged and leaves resp null, which marks the controller not
                // connected.
                Logging.Log.DebugException("Error in OilPumpPrimeWeldetor2SSnow(). ", e);
            }

            if (null == resp)
            {
                ECUState = ECUStateEnum.ecustateNotConnected;
            }
            else
            {
                ECUState = ECUStateEnum.ecustateConnected;
            }

            return resp;
        }


        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private Iso14229Packet ReadDtcInformation()
        {
            // Returns the raw ReadDTCInformation reply for parseCodes, or null when nothing
            // arrives.
            Iso14229Packet resp = null;

            try
            {
                // This is the one request in this class sent with 2 retries instead of numRetries.
                App.TheTool.SendAndWaitWithRetry(2, delegate
                {
                    // Sub-function 0x02 reports codes matching status mask 0x89.
                    resp = Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDTCInformation, new byte[] { 0x02, 0x89 });
                });
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in Iso14229Engine ReadDtcInformation(). Exception ", e);
            }
            if (resp != null)
            {
                // A negative reply whose second payload byte is 120 is returned as is; any other
                // negative reply is logged and thrown.
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    if ((resp.Service != Iso14229Service.NegativeAcknowlege) || (resp.Payload[1] != 120))
                    {
                        string nak = "ReadDtcInformation was NAKed with code " + resp.Packet[1].ToString("X2");
                        Logging.Log.Error("Error in Iso14229Engine ReadDtcInformation(). " + nak);
                        throw new Exception(nak);
                    }
                }
            }
            return resp;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private Iso14229Packet Clear14229Codes()
        {
            // Returns the reply to the clear request, or null when none arrives.
            Iso14229Packet resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, delegate
                {
                    // Group FF FF FF asks to clear every group of codes.
                    resp = Iso14229SendAndWait(2000, 0, Iso14229Service.ClearDiagnosticInformation, new byte[] { 0xff, 0xff, 0xff });
                });
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in Clear14229Codes(). ", e);
            }
            if (resp != null)
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    // As in ReadDtcInformation, only a negative reply whose second payload byte is
                    // 120 comes back without an exception.
                    if ((resp.Service != Iso14229Service.NegativeAcknowlege) || (resp.Payload[1] != 120))
                    {
                        string nak = "ReadDtcInformation was NAKed with code " + resp.Packet[1].ToString("X2");
                        Logging.Log.Error("Error in Iso14229Packet ClearDiagnosticInformation " + nak);
                        throw new Exception(nak);
                    }
                }
            }
            return resp;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="param1"></param>
        /// <param name="param2"></param>
        /// <param name="param3"></param>
        /// <param name="param4"></param>
        /// <returns></returns>
        private Iso14229Packet RunOutputStateTestIso14229(int param1, int param2, int param3, int param4)
        {
            // Returns the InputOutputControlByIdentifier reply, null when none arrives, and throws
            // on most negative replies.
            Iso14229Packet resp = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, delegate
                {
                    byte[] data;
                    // With param2 zero only four bytes go out; param1 0x0123 and param2 0 give 01
                    // 23 00 00.
                    if (param2 == 0)
                    {
                        data = new byte[] { (byte)(param1 >> 8), (byte)(param1 & 0x00FF), (byte)param2, 0x00 };
                    }
                    else
                    {
                        // Otherwise six bytes: param1 0x0123, param2 3, param3 1, param4 0x01F4
                        // give 01 23 03 01 01 F4.
                        data = new byte[] { (byte)(param1 >> 8), (byte)(param1 & 0x00FF), (byte)param2, (byte)param3, (byte)(param4 >> 8), (byte)(param4 & 0x00FF) };
                    }
                    // Uses the short timeout shared with data-item reads.
                    resp = Iso14229SendAndWait(timeout, 0, Iso14229Service.InputOutputControlByIdentifier, data);
                });
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Error in RunOutputStateTestIso14229(). ", e);
            }
            if (resp != null)
            {
                if (resp.Service == Iso14229Service.NegativeAcknowlege)
                {
                    // A negative reply with 120 as its second payload byte is returned, which the
                    // public method reports as true.
                    if ((resp.Service != Iso14229Service.NegativeAcknowlege) || (resp.Payload[1] != 120))
                    {
                        string nak = "RunOutputStateTestIso14229 was NAKed with code " + resp.Packet[1].ToString("X2");
                        Logging.Log.Error("Error in RunOutputStateTestIso14229 " + nak);
                        throw new Exception(nak);
                    }
                }
            }
            return resp;
        }



        /// <summary>
        /// 
        /// </summary>
        /// <param name="resp"></param>
        /// <returns></returns>
        private List<TroubleCode> parseCodes(IPacket resp)
        {
            // A null reply gives null, not an empty list.
            if (null == resp)
            {
                return null;
            }
            List<TroubleCode> list = new List<TroubleCode>();

            // Codes sit in four-byte blocks from index 2; a 14-byte payload gives codes at 2, 6
            // and 10, and a payload of five bytes or fewer gives none.
            for (int index = 2; index <= resp.Payload.Length - 4; index += 4)
            {
                TroubleCode code = new TroubleCode(index, resp.Payload, this);
                list.Add(code);
            }
            return list;
        }
        #endregion

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public override Dictionary<int, TroubleCode> GetDTCSnapshotRecordList()
        {
            // Maps each snapshot record number to its trouble code, or returns null if anything in
            // the read fails.
            Dictionary<int, TroubleCode> retVal = new Dictionary<int, TroubleCode>();

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, delegate
                {
                    Iso14229Packet resp;

                    // Switches to session 0x02 before the read; the reply is overwritten by the
                    // read.
                    resp = this.Iso14229SendAndWait(2000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x02 });

                    // Sub-function 0x03 asks for the list of snapshot records.
                    resp = this.Iso14229SendAndWait(2000, 0, Iso14229Service.ReadDTCInformation, new byte[] { 0x03 });

                    {
                        // Records are read in four-byte steps from index 1; a payload of nine
                        // bytes gives records at 1 and 5.
                        for (int i = 1; i < resp.Payload.Length; i += 4)        //4 bytes of data
                        {
                            TroubleCode dtc = new TroubleCode(i, resp.Payload, this);
                            // Entries whose code is "U3FFF" are left out of the map.
                            if (dtc.CodeNumber != "U3FFF")
                            {
                                // The record number is the fourth byte of each block; for the
                                // block at index 1 it is payload[4].
                                int SRNumber = resp.Payload[i + 3] & 0xff;
                                // A repeated record number keeps the later code under that key.
                                retVal[SRNumber] = dtc;
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Any exception, including one from a reply too short for its last block, returns
                // null rather than a partial map.
                Logging.Log.DebugException("Error in GetDTCSnapshotRecordList14229(). ", ex);
                return null;
            }
            return retVal;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="recordNumber"></param>
        /// <returns></returns>
        public override List<FreezeFrameItem> GetDTCSnapshotRecord(int recordNumber, TroubleCode code)
        {
            // Returns the decoded freeze-frame items of one snapshot record, or an empty or
            // partial list on failure.
            Iso14229Packet resp = null;
            List<FreezeFrameItem> retVal = new List<FreezeFrameItem>();

            try
            {
                App.TheTool.SendAndWaitWithRetry(numRetries, delegate
                {
                    // Only the low byte of recordNumber is sent, so 0x105 asks for record 0x05.
                    resp = this.Iso14229SendAndWait(2000, 0, Iso14229Service.ReadDTCInformation, new byte[] { 0x05, (byte)(recordNumber & 0x00FF) });

                    // If the echoed record number differs, nothing is parsed and the empty list is
                    // returned.
                    if (resp.Payload[1] == recordNumber)
                    {
                        // The code in the reply starts at payload index 2 and is compared with the
                        // requested code by CodeNumber.
                        TroubleCode respCode = new TroubleCode(2, resp.Payload, code.Ecu);

                        if (code.CodeNumber == respCode.CodeNumber)
                        {
                            // Items start at index 7, each as a two-byte identifier followed by
                            // that item's Size bytes of data.
                            for (int i = 7; i < resp.Payload.Length - 2; )
                            {
                                // Identifier bytes 0x01 0x2C give 0x012C.
                                int dataIdentifier = resp.Payload[i] << 8;
                                dataIdentifier |= resp.Payload[i + 1];

                                // The identifier is looked up by address among the requesting
                                // code's ECU freeze-frame items.
                                FreezeFrameItem freezeFrameItem = code.Ecu.FreezeFrameItems.Find(item => dataIdentifier == item.Address);
                                if (null == freezeFrameItem)
                                {
                                    App.Log.Debug("Data item 0x" + dataIdentifier.ToString("X4") + " in dataSnapshot record does not exist.");
                                    // An identifier with no known item stops the parse, since its
                                    // data length is unknown and the next identifier cannot be
                                    // found.
                                    break;
                                }

                                // The item's Size decides how many bytes are copied after its
                                // identifier.
                                byte[] payload = new byte[freezeFrameItem.Size];
                                Array.Copy(resp.Payload, i + 2, payload, 0, payload.Length);


                                // The conversion method is chosen by the item's DisplayAsFunction,
                                // and ConvertValue is used when no method has that name.
                                Type t = Type.GetType("DealerDiagnosticSystem.Models.ECU.FreezeFrameDisplayAs");
                                object o = Activator.CreateInstance(t);
                                System.Reflection.MethodInfo mi = t.GetMethod(freezeFrameItem.DisplayAsFunction);
                                if (mi == null)
                                {
                                    mi = t.GetMethod("ConvertValue");
                                }
                                // The call passes the raw bytes, the item and true; the converted
                                // value is read from the item, not from a return value.
                                mi.Invoke(o, new object[] { payload, freezeFrameItem, true });

                                retVal.Add(freezeFrameItem);
                                // Moves past this item; with i at 7 and Size 2, the next
                                // identifier starts at 11.
                                i = (i + 2 + freezeFrameItem.Size);
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Exceptions are logged and the items decoded so far are still returned.
                Logging.Log.DebugException("Error in GetDTCSnapshotRecord(). ", ex);
            }
            return retVal;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public override byte[] RequestDataItem(DataItemDescriptor item)
        {
            // Returns the data bytes for one item, or null when no reply is usable.
            byte[] result = null;
            if (item.Broadcast)
            {
                CANPacket p = null;
                try
                {
                    App.TheTool.SendAndWaitWithRetry(numRetries, delegate
                    {
                        // Broadcast items are read as a raw CAN frame at item.Address, and the
                        // whole frame payload is returned.
                        p = CANSendAndWait(timeout, 0, null, item.Address);
                    });
                }
                catch (Exception e)
                {
                    Logging.Log.DebugException("Error in Iso14229 RequestDataItem(). ", e);
                }
                if (p != null)
                {
                    result = new byte[p.Payload.Length];
                    Array.Copy(p.Payload, 0, result, 0, p.Payload.Length);
                }
            }
            else
            {
                // Errors in the request below are caught inside the block, so this branch does not
                // throw from the send.
                App.TheTool.SendAndWaitWithRetry(numRetries, delegate
                {
                    Iso14229Packet p2 = null;
                    try
                    {

                        // The item's address is sent high byte first as the data identifier.
                        p2 = Iso14229SendAndWait(timeout, 0, Iso14229Service.ReadDataByIdentifier, new byte[] { (byte)(item.Address >> 8), (byte)(item.Address & 0x00FF) });

                    }
                    catch (Exception e)
                    {
                        Logging.Log.DebugException("Error in Iso14229 RequestDataItem(). ", e);
                    }

                    if (p2 != null)
                    {
                        // A reply is rejected if shorter than two bytes or if neither echoed byte
                        // matches the address; one matching byte is enough to accept it.
                        if ((p2.Payload.Length < 2) || ((p2.Payload[0] != (byte)(item.Address >> 8)) && (p2.Payload[1] != (byte)(item.Address & 0x00FF))))
                        {
                            result = null;
                        }
                        else
                        {
                            // The two echoed bytes are stripped; for address 0x1234 and payload 12
                            // 34 AA BB the result is AA BB.
                            result = new byte[p2.Payload.Length - 2];
                            Array.Copy(p2.Payload, 2, result, 0, p2.Payload.Length - 2);
                        }
                    }
                });
            }
            return result;
        }

        /// <summary>
        /// 
        /// </summary>
        protected override void GetDataItemValues()
        {
            // Refreshes each active item whose interval has run out, using the conversion method
            // named by the item.
            try
            {
                foreach (DataItemDescriptor item in _AllDataItems)
                {
                    if (item.Active)
                    {
                        // Elapsed time is taken from LastUpdated; with Interval 500 and a last
                        // update 600 ms ago, the item is read.
                        TimeSpan t = new TimeSpan(DateTime.Now.Ticks - item.LastUpdated.Ticks);
                        if (t.TotalMilliseconds > item.Interval)
                        {
                            // The method is looked up on DataItemDisplayAs by name, and
                            // GetDataItemValue is used when no method has that name.
                            Type type = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
                            object o = Activator.CreateInstance(type);
                            System.Reflection.MethodInfo mi = type.GetMethod(item.DisplayAsFunction);
                            if (mi == null)
                            {
                                mi = type.GetMethod("GetDataItemValue");
                            }
                            try
                            {
                                // The arguments are this controller, the item and false, against
                                // the true that the vehicle-registration read passes.
                                mi.Invoke(o, new object[] { this, item, false });
                                // LastUpdated moves only after a successful read, so a failing
                                // item is tried again on the next pass.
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
                // Only a failure outside an item's read ends the whole pass; a failing read is
                // logged above and the rest of the pass goes on.
                Logging.Log.ErrorException("Error in GetDataItemValues()", ex);
            }
        }

        protected override void SetUniqueId(string id)
        {
            // The id is only stored here.
            this._uniqueId = id;
        }
        protected override string GetUniqueIdItem()
        {
            try
            {
                // The row is found by the request id read from the ECU info row in the
                // constructor.
                object[] ecuIdRow = App.TheDataLayer.GetEcuIdRow(_uniqueItemReqId);
                int start;
                // The sixth column holds the start and the third the length; either failing to
                // parse throws and ends in the null return below.
                if (!Int32.TryParse(ecuIdRow[5].ToString(), out start))
                {
                    throw new FormatException("Start field invalid for ID=" + _uniqueItemReqId);
                }
                int length;
                if (!Int32.TryParse(ecuIdRow[2].ToString(), out length))
                {
                    throw new FormatException("DataLength field invalid for ID=" + _uniqueItemReqId);
                }

                // The stored start counts from 1; 5 becomes 4, and 0 or a negative value becomes
                // 0.
                if (start > 0) { start -= 1; }
                else { start = 0; };
                // The second column of the row and the computed start and length are passed with
                // the helper so the text can be read through it.
                return new ECUIDItemDisplayAs().Text(_ecuid, ecuIdRow[1].ToString(), start, length, 2, 300);
            }
            catch (Exception ex)
            {
                App.Log.ErrorException("Failed to get unique id item for ECU.", ex);
                // Any failure is logged and gives null, not an exception.
                return null;
            }
        }
    }
}
