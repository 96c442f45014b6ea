/*
 * Reads identification values such as VIN, model, checksums and calibration data from one ECU and
 * caches them in this object. GetECUIDList takes item descriptors from the data layer and may
 * first unlock security access. It then reads each item either through a named method on
 * ECUIDItemDisplayAs, invoked by reflection, or through GetEcuIdItem, which calls RequestECUId.
 * RequestECUId picks a request by engine type: a per-item request for Iso15765 and KW2000, special
 * reads for two Iso14229 identifiers, and otherwise one bulk identification block that is fetched
 * once and kept in iso14229IdBlock or j1939IdBlock. The ECUIDs dictionary, the ecuidFetched flag
 * and the vin and model fields are shared state. The access-level overload, LookForVIN and
 * LookForModelNumber depend on the first overload having filled them.
 */
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using PRIVIVAN.DNL2.Core.Protocols.Iso15765;
using System;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using Logging = DealerDiagnosticSystem.Logging;
using PRIVIVAN.DNL2.Core.Protocols.J1939;
using PRIVIVAN.DNL2.Core.Protocols.Keyword2000;
using System.Diagnostics;

namespace DealerDiagnosticSystem.Models.ECU
{
    public class ECUID
    {
        #region private data members

        /// <summary>
        /// Retry count and per-request timeout. They are passed to the transport calls, and the
        /// timeout also goes to the reflected display methods and into the TimeoutException
        /// message.
        /// </summary>
        public const int numRetries = 2;
        public const int timeout = 300;

        /// <summary>
        /// The ECU this object reads from. Its EngineType selects the request path and its
        /// ECUDBIdentifier selects the per-ECU special cases below.
        /// </summary>
        private IECU ecu = null;
        private string vin;
        private string model;
        /// <summary>
        /// Set only at the end of a complete, non-VIN-only pass of the first GetECUIDList overload.
        /// While it is set and the ECU is connected, that overload returns ECUIDs without any bus
        /// traffic.
        /// </summary>
        private bool ecuidFetched = false;
        /// <summary>
        /// Results keyed by the display name from the descriptor row. Each uncached pass of
        /// GetECUIDList replaces the dictionary with a new one.
        /// </summary>
        private Dictionary<string, string> ECUIDs;
        /// <summary>
        /// Parsed identification blocks keyed by a one-byte item id. Null means not fetched yet, so
        /// RequestECUId fetches the block again on its next call. The access-level overload resets
        /// both fields to null on refresh.
        /// </summary>
        private Dictionary<byte, string> iso14229IdBlock;
        private Dictionary<byte, string> j1939IdBlock;
        #endregion
        #region constructors

        public ECUID(IECU theecu)
        {
            ecu = theecu;
            ecuidFetched = false;
        }

        #endregion

        #region public accessors

        /// <summary>
        /// Setting this to false from outside forces the next GetECUIDList call to read from the
        /// ECU again.
        /// </summary>
        public bool ECUIDFetched
        {
            get { return ecuidFetched; }
            set { ecuidFetched = value; }
        }

        public IECU ECU
        {
            get
            {
                return ecu;
            }
        }

        public string VIN
        {
            get { return vin; }
            set { vin = value; }
        }

        public string Model
        {
            get { return model; }
            set { model = value; }
        }

        #endregion

        //this gets our ECUID as a dictionary
        public Dictionary<string, string> GetECUIDList(bool VINOnly = false, int accesslevel = -1)
        {
            // The cache is used only when both conditions hold. In any other ECU state the items
            // are read again even if a pass already finished.
            if (ecu.ECUState == ECUStateEnum.ecustateConnected && ecuidFetched)
            {
                return ECUIDs; 
            }

            try{
                
            List<object[]> ECUIDItems;

            // VINOnly asks the data layer for a reduced descriptor set. Because the flag is set to
            // !VINOnly at the end, a VIN-only pass never marks the cache valid.
            if (VINOnly)
                ECUIDItems = App.TheDataLayer.GetVINAndModelNumberECUIDItems(ecu.ECUDBIdentifier,accesslevel);
            else
                ECUIDItems = App.TheDataLayer.GetAllECUIDItems(ecu.ECUDBIdentifier,accesslevel);

            // Values from earlier passes are dropped here, so an early return below hands back
            // only the items read so far.
            ECUIDs = new Dictionary<string, string>();

            foreach (var ecuidItem in ECUIDItems)
            {
                // Descriptor columns as used here: 1 is the item id, 2 the length, 3 the display
                // method name, 4 the display name, 5 a one-based start index, 6 the access level
                // and 7 the version flag.
                var displayname = ecuidItem[4].ToString();
                string item = ecuidItem[1].ToString();  

                int length;

                // A column that does not parse leaves the value at 0.
                Int32.TryParse(ecuidItem[2].ToString(), out length);

                int startIndex;

                Int32.TryParse(ecuidItem[5].ToString(), out startIndex);

                // Converts the one-based start index to zero-based and clamps it at 0. For
                // example, 5 becomes 4, and 0 or -3 both become 0.
                startIndex = startIndex > 0 ? startIndex - 1 : 0;

                int accessLevel;
                bool checkVersion = false;

                // Only the exact text "1" marks the item as the ECU version.
                if (ecuidItem[7].ToString().Equals("1"))
                    checkVersion = true;

                // Security access is tried only on Iso15765 ECUs with the identifiers listed, and
                // it runs again before every item. The level column is cast to the matching
                // security enum, and a level of None skips the unlock.
                if (ecu.EngineType == EngineType.Iso15765)
                {
                    Int32.TryParse(ecuidItem[6].ToString(), out accessLevel);
                    if (ecu.ECUDBIdentifier == 2 ||
                        ecu.ECUDBIdentifier == 28)
                    {
                        //test security access
                        M3CSecurity.SecurityAccessLevel seedGetLevel = (M3CSecurity.SecurityAccessLevel)accessLevel;

                        var security = new M3CSecurity(ecu,false);
                        if (seedGetLevel != M3CSecurity.SecurityAccessLevel.None)
                            security.securityAccess(seedGetLevel);

                    } else if (ecu.ECUDBIdentifier == 8 ||
                    ecu.ECUDBIdentifier == 27 ||
                    ecu.ECUDBIdentifier == 44)
                    {
                        //test security access
                        M3DSecurity.SecurityAccessLevel seedGetLevel = (M3DSecurity.SecurityAccessLevel)accessLevel;

                        var security = new M3DSecurity(ecu,false);
                        if (seedGetLevel != M3DSecurity.SecurityAccessLevel.None)
                            security.securityAccess(seedGetLevel);

                    }
                    else if (ecu.ECUDBIdentifier == 41)      //Fentanex M3D ECU check
                    {
                        //test security access
                        FentanexM3DSecurity.SecurityAccessLevel seedGetLevel = (FentanexM3DSecurity.SecurityAccessLevel)accessLevel;

                        var security = new FentanexM3DSecurity(ecu, false);
                        if (seedGetLevel != FentanexM3DSecurity.SecurityAccessLevel.None)
                            security.securityAccess(seedGetLevel);
                    }
                }

                // The display helper is looked up by its full type name, and a new instance is
                // created for each item.
                Type myType = System.Type.GetType("DealerDiagnosticSystem.Models.ECU.ECUIDItemDisplayAs");

                Object obj = Activator.CreateInstance(myType);

                // Column 3 must name a public method on the helper. If no such method exists,
                // method is null and the raw fallback read below is used.
                MethodInfo method = myType.GetMethod(ecuidItem[3].ToString());

                System.Boolean communicationException = false;
                string ret = null;
                if (method != null)
                {
                    try
                    {
                          // Arguments passed are this object, the item id text, the zero-based
                          // start, the length, a fixed 2 and the timeout. The reflected method
                          // must return a string or null.
                          ret = (string)method.Invoke(obj,
                                new Object[] { this, item, startIndex, length, 2,timeout});
                    }
                    catch (Exception iex)
                    {
                        // Invoke wraps an exception thrown inside the method, so the real cause is
                        // InnerException. Exceptions with no inner cause are rethrown to the outer
                        // catch, which ends the pass. Inner exceptions of any other type are
                        // swallowed, and ret stays null.
                        if (iex.InnerException != null)
                        {
                            Exception ex = iex.InnerException;
                            if (ex is PRIVIVAN.DNL2.Core.Protocols.Iso15765.NackException)
                            {
                                Logging.Log.ErrorException("NACK ", iex);
                                // An OperationPending NACK sets communicationException. Later this
                                // lets the pass continue past a null result, and for the VIN row
                                // it marks the ECU as in bootloader.
                                if (((PRIVIVAN.DNL2.Core.Protocols.Iso15765.NackException)(ex)).Reason == PRIVIVAN.DNL2.Core.Protocols.Iso15765.NackException.NackReason.OperationPending)
                                    communicationException = true;
                            }
                            else if (ex is PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException)
                            {
                                Logging.Log.ErrorException("NACK ", iex);
                            }
                        }
                        else
                            throw;
                    }
                }
                else
                {
                    int itm;
                    // A non-numeric id parses as 0. The value is then cast to the byte item id.
                    Int32.TryParse(item, out itm);

                    // By default GetEcuIdItem throws TimeoutException when no data comes back.
                    // That exception reaches the outer catch and stops the whole pass.
                    ret = GetEcuIdItem((byte)itm);
                    
                }

                if (ret != null)
                {
                     // Only non-empty results are stored as read. An empty string falls through to
                     // the placeholder rules below.
                     if (!ret.Equals(string.Empty))
                     {
                        ECUIDs[displayname] = ret.ToString();
                     }
                     else
                     {
                        // For identifier 41 only CalibrationIdentifier, and for identifier 42 only
                        // CalibrationChecksum, get BOOTLOADER. Other empty items on those two ECUs
                        // get no entry at all, while every other ECU stores NoDataAvailable.
                        if ( ecu.ECUDBIdentifier == 41)
                        {
                            if (displayname.Equals("CalibrationIdentifier"))
                            {
                                ECUIDs[displayname] = "BOOTLOADER";
                            }
                        }
                        else if (ecu.ECUDBIdentifier == 42)
                        {
                            if (displayname.Equals("CalibrationChecksum"))
                            {
                                ECUIDs[displayname] = "BOOTLOADER";
                            }
                        }
                        else
                        {
                            ECUIDs[displayname] = "NoDataAvailable";
                        }

                        // Checked only after an empty result. A disconnected tool ends the pass
                        // and leaves the cache invalid.
                        if (App.TheTool.VehicleConnectionState == DealerDiagnosticSystem.Tool.VehicleConnectionStateChange.Disconnected)
                        {
                            ecuidFetched = false;
                            Logging.Log.Debug("ECUID.GetECUIDList() Vehicle not connected, giving up");
                            return ECUIDs;
                        }

                     }
                }
                else
                {
                    // A null result, meaning the read failed, is first stored as an empty string.
                    // The per-ECU rules below then decide whether to continue.
                    ECUIDs[displayname] = "";

                    if (ecu.ECUDBIdentifier == 2 ||
                        ecu.ECUDBIdentifier == 8 ||
                        ecu.ECUDBIdentifier == 27 ||
                        ecu.ECUDBIdentifier == 28 ||
                        ecu.ECUDBIdentifier == 44)
                    {
                        // On these ECUs a missing ApplicationChecksum or CalibrationChecksum is
                        // tolerated, and so is a pending-operation NACK. Any other missing item
                        // ends the pass.
                        if (!displayname.Equals("ApplicationChecksum") &&
                            !displayname.Equals("CalibrationChecksum") &&
                            !communicationException)
                        {
                            ecuidFetched = false;
                            return ECUIDs;
                        }
                    }
                    else if (ecu.ECUDBIdentifier == 41)
                    {
                        //handle Fentanex checksum which is not available from bootloader
                    }
                    else if (ecu.ECUDBIdentifier == 42)
                    {
                        // Replaces the empty string stored above with BOOTLOADER for this one
                        // item.
                        if (displayname.Equals("CalibrationChecksum"))
                        {
                            ECUIDs[displayname] = "BOOTLOADER";
                        }
                    }
                    else if (ecu.ECUDBIdentifier == 43)
                    {
                    }
                    else if (ecu.ECUDBIdentifier == 4)
                    {
                    }
                    else
                    {
                        // ECUs not listed above stop at the first failed item. Identifiers 41, 43
                        // and 4 carry on with the rest of the list.
                        ecuidFetched = false;
                        return ECUIDs;
                    }
                }


                // The VIN row also fills the vin field that LookForVIN reads. It may be null if
                // the read failed.
                if (displayname.Equals("VIN"))
                {
                    vin = ret;
                    Logging.Log.Debug("ECUID.GetECUIDList() VIN=" + vin);

                    // A pending-operation NACK while reading the VIN on these ECUs is taken to
                    // mean the ECU is in bootloader. Both the field and the dictionary entry are
                    // overwritten.
                    if ((ecu.ECUDBIdentifier == 2 ||
                     ecu.ECUDBIdentifier == 8 ||
                     ecu.ECUDBIdentifier == 27 ||
                     ecu.ECUDBIdentifier == 28 ||
                     ecu.ECUDBIdentifier == 41 ||
                     ecu.ECUDBIdentifier == 44) &&
                         communicationException)
                    {
                        vin = "BOOTLOADER";
                        ECUIDs[displayname] = "BOOTLOADER";
                    }
                }

                // Sets the model field that LookForModelNumber returns.
                if (displayname.Equals("VehicleModel"))
                    model = ret;

                // A flagged row pushes its non-null value, which may be empty, onto the ECU's
                // Version.
                if ( checkVersion && (ret != null))
                {
                    ecu.Version = ret;
                }
                
            }
            // This is reached only when every item was processed without an early return or
            // exception, so the cache is marked valid only after a complete run of the full list.
            ecuidFetched = !VINOnly;

            }
            catch (Exception exp)
            {
                // Errors are logged, not thrown, and the flag is not changed. The caller gets
                // whatever ECUIDs held at the time of the error.
                Logging.Log.ErrorException("Error in GetECUIDList()", exp);
            }
            return ECUIDs;
        }


        /// <summary>
        /// Returns one entry for every descriptor at the access level, filled from the cache. Items
        /// missing from the cache come back as empty strings.
        /// </summary>
        public Dictionary<string, string> GetECUIDList(int AccessLevel, bool forcerefresh = false)
        {
            var resultList = new Dictionary<string, string>{};

            try
            {

            if (!ecuidFetched || forcerefresh)
            {
                // Clearing the blocks makes RequestECUId fetch them again instead of reusing
                // earlier data.
                iso14229IdBlock = null;
                j1939IdBlock = null;
                // Resetting the flag stops the inner call from taking its cached shortcut.
                this.ecuidFetched = false;
                this.GetECUIDList(false, AccessLevel);
            }

            // The descriptor list is loaded again, so display names that the inner pass never
            // reached are still returned, as empty strings.
            List<object[]> ECUIDItems = App.TheDataLayer.GetAllECUIDItems(ecu.ECUDBIdentifier, AccessLevel);

            foreach (var ecuidItem in ECUIDItems)
            {
                Logging.Log.Trace("GetECUIDList() item " + ecuidItem[0].ToString());

                var displayname = ecuidItem[4].ToString();

                string ret = "";
                try
                {
                    // A display name with no cached value keeps the empty default.
                    ret = ECUIDs[displayname];
                } catch (KeyNotFoundException )
                {
                    Logging.Log.Debug("ECUIDs[" + displayname + "] not found " + ecu.Description + " type " + ecu.ECUDBIdentifier);
                }


                resultList[displayname] = ret;
            }

            }
            catch (Exception exp)
            {
                Logging.Log.ErrorException("Error in GetECUIDList(AccessLevel)", exp);
            }
            return resultList;
        }

        /// <summary>
        /// Reads one item live by display name, without using or updating the ECUIDs cache. It
        /// returns an empty string when the name is unknown, the result is null or empty, or any
        /// error occurs.
        /// </summary>
        public string GetECUIDValueByDescription(string name, int AccessLevel)
        {
            string value = "";
            object[] desc = null;
            try
            {
                // look up descriiption value
                List<object[]> ECUIDItems = App.TheDataLayer.GetAllECUIDItems(ecu.ECUDBIdentifier, AccessLevel);

                // If several rows share the display name, the last one wins.
                foreach (var ecuidItem in ECUIDItems)
                {
                    Logging.Log.Trace("GetECUIDList() item " + ecuidItem[0].ToString());
                    
                    if (ecuidItem[4].ToString().Equals(name))
                    {
                        desc = ecuidItem;
                    }

                }

                // The start-index, security and read steps below repeat those in GetECUIDList,
                // applied to this single row.
                if (desc != null)
                {
                    string item = desc[1].ToString();  

                    int length;

                    Int32.TryParse(desc[2].ToString(), out length);

                    int startIndex;

                    Int32.TryParse(desc[5].ToString(), out startIndex);

                    startIndex = startIndex > 0 ? startIndex - 1 : 0;



                    if (ecu.EngineType == EngineType.Iso15765)
                    {
                        //test security access
                        int accessLevel;
                        Int32.TryParse(desc[6].ToString(), out accessLevel);
                        if (ecu.ECUDBIdentifier == 2 ||
                            ecu.ECUDBIdentifier == 28)
                        {
                            //test security access
                            M3CSecurity.SecurityAccessLevel seedGetLevel = (M3CSecurity.SecurityAccessLevel)accessLevel;

                            var security = new M3CSecurity(ecu,false);
                            if (seedGetLevel != M3CSecurity.SecurityAccessLevel.None)
                                security.securityAccess(seedGetLevel);

                        } else if (ecu.ECUDBIdentifier == 8 ||
                        ecu.ECUDBIdentifier == 27 ||
                        ecu.ECUDBIdentifier == 44)
                        {
                            //test security access
                            M3DSecurity.SecurityAccessLevel seedGetLevel = (M3DSecurity.SecurityAccessLevel)accessLevel;

                            var security = new M3DSecurity(ecu,false);
                            if (seedGetLevel != M3DSecurity.SecurityAccessLevel.None)
                                security.securityAccess(seedGetLevel);

                        }
                        else if (ecu.ECUDBIdentifier == 41)      //Fentanex M3D ECU check
                        {
                            //test security access
                            FentanexM3DSecurity.SecurityAccessLevel seedGetLevel = (FentanexM3DSecurity.SecurityAccessLevel)accessLevel;

                            var security = new FentanexM3DSecurity(ecu, false);
                            if (seedGetLevel != FentanexM3DSecurity.SecurityAccessLevel.None)
                                security.securityAccess(seedGetLevel);
                        }
                    }

                    Type myType = System.Type.GetType("DealerDiagnosticSystem.Models.ECU.ECUIDItemDisplayAs");

                    Object obj = Activator.CreateInstance(myType);

                    MethodInfo method = myType.GetMethod(desc[3].ToString());

                    string ret = null;
                    if (method != null)
                    {
                        try
                        {
                            ret = (string)method.Invoke(obj,
                                    new Object[] {
                                        this,
                                        item,
                                        startIndex,
                                        length,
                                        2,
                                        timeout
                                        }
                            );
                        }
                        catch (Exception iex)
                        {
                            // Only NACK exceptions are logged and swallowed here. Anything else is
                            // rethrown to the outer catch, which logs it and returns the empty
                            // default.
                            if (iex is PRIVIVAN.DNL2.Core.Protocols.Iso15765.NackException ||
                                iex is PRIVIVAN.DNL2.Core.Protocols.Iso15765.NackException ||
                                iex is PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException ||
                                iex is PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException)
                            {
                                Logging.Log.ErrorException("NACK ", iex);

                            }
                            else 
                                throw;

                        }
                    }
                    else
                    {
                        int itm;
                        Int32.TryParse(item, out itm);

                        // Falls back to the raw read when no display method exists. A
                        // TimeoutException from it ends in the outer catch.
                        ret = GetEcuIdItem((byte)itm);    
                    }

                    if (ret != null)
                    {
                        if (!ret.Equals(string.Empty))
                        {
                            value = ret.ToString();
                        }
                    }
                }
                else
                {
                    Logging.Log.Debug("Error in GetECUIDValueByDescription(), description " + name + " not found in database.");
                }
            }
            catch (Exception exp)
            {
                Logging.Log.ErrorException("Error in GetECUIDValueByDescription()", exp);
            }
            return value;
        }

        /// <summary>
        /// Decodes the raw bytes from RequestECUId as ASCII text. Exceptions from the request are
        /// logged and treated as no data. With throwException, which is the default, no data raises
        /// TimeoutException; otherwise it returns null. An empty byte array returns an empty
        /// string, not null.
        /// </summary>
        public string GetEcuIdItem(byte item, bool filter = true, bool throwException = true)
        {
            byte[] result = null;
            try
            {
                result = RequestECUId(item, numRetries, timeout);
            }
            catch (Exception exp)
            {
                Logging.Log.ErrorException("Error getting ECUID item " + (result != null ? result.ToString() : ""), exp);
            }

            if (result == null)
            {
                if (throwException)
                    throw new System.TimeoutException("The ECUID item: " + item.ToString() + " was not available within the allotted time frame (" + timeout.ToString() + ")");

                return null;
            }

            // ASCII decoding turns bytes above 0x7F into '?'.
            return Encoding.ASCII.GetString(result);
        }

        /// <summary>
        /// Returns the raw bytes for one item, or null when there is no answer or the engine type
        /// is not handled. Transport failures are logged and rethrown.
        /// </summary>
        public byte[] RequestECUId(byte item, int numRetries, int timeout)
        {

            byte[] result = null;
            if (EngineType.Iso15765 == ecu.EngineType)
            {
                try
                {
                    // The lambda writes into the captured result, so a successful attempt leaves
                    // its bytes there for the return.
                    App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                    {
                        Iso15765Packet answer = null;
                        answer = ecu.Iso15765SendAndWait(timeout, numRetries, Iso15765Service.ECUID, new[] { item });

                        if (answer != null)
                        {
                            // The first payload byte is skipped. For example, a 5-byte payload
                            // yields 4 result bytes.
                            result = new byte[answer.Payload.Length - 1];
                            Array.Copy(answer.Payload, 1, result, 0, answer.Payload.Length - 1);
                        }
                    });
                }
                catch (Exception exp)
                {
                    Logging.Log.DebugException("Error in Iso15765 RequestECUId", exp);
                    throw;
                }
            }
            else if (EngineType.Iso14229 == ecu.EngineType)
            {
                // Identifier 6 uses ReadMemoryByAddress with a two-byte address built from the
                // item and four 0xff bytes. Only payload byte 2 is returned, and a payload shorter
                // than 3 bytes gives null. For example, item 0x12 gives the address bytes 0x00
                // 0x12.
                if (ecu.ECUDBIdentifier == 6)
                {
                    Iso14229Packet answer = null;
                    try
                    {
                        byte[] waitAddress = new byte[2];
                        waitAddress[0] = (byte)(item >> 8);
                        waitAddress[1] = (byte)(item & 255);

                        App.TheTool.SendAndWaitWithRetry(0,
                           () => { answer = ecu.Iso14229SendAndWait(2000, 0, Iso14229Service.ReadMemoryByAddress, new[] { waitAddress[0], waitAddress[1], (byte)0xff, (byte)0xff, (byte)0xff, (byte)0xff }); });
                    }
                    catch (Exception exp)
                    {
                        Logging.Log.DebugException("Error in Get14229IdBlock(). ", exp);
                        throw;
                    }

                    if (answer == null)
                        return null;

                    // The array is used here only for its length.
                    byte[] block = new byte[answer.Payload.Length];

                    if (block.Length < ((item & 0x8000) == 0x8000 ? 3 : 3))
                    {
                        return null;
                    }

                    result = new byte[(item & 0x8000) == 0x8000 ? 1 : 1];
                    Array.Copy(answer.Payload, (item & 0x8000) == 0x8000 ? 2 : 2, result, 0, (item & 0x8000) == 0x8000 ? 1 : 1);
                } else if (ecu.ECUDBIdentifier == 43)
                {
                    // Identifier 43 first tries session control 0x01 and ignores any failure. It
                    // then reads the item with ReadDataByLocalIdentifier and returns the whole
                    // payload.
                    Iso14229Packet answer = null;
                    try { 
                        App.TheTool.SendAndWaitWithRetry(0, () =>
                        {
                            try
                            {
                                answer = ecu.Iso14229SendAndWait(timeout, 2, Iso14229Service.DiagnosticSessionControl, new[] { (byte)0x01 });
                            }catch  {
                            }
                            answer = null;
                            answer = ecu.Iso14229SendAndWait(2000, 0, Iso14229Service.ReadDataByLocalIdentifier, new[] { item});
                        
                        });

                        result = new byte[answer.Payload.Length];
                        Array.Copy(answer.Payload, 0, result, 0, answer.Payload.Length);
                    }
                    catch (Exception exp)
                    {
                        Logging.Log.DebugException("Error in Get14229IdBlock(). ", exp);
                        throw;
                    }
                }
                else
                {
                    // Other Iso14229 ECUs fetch the identification block only once per refresh.
                    // Session control 0x01 is tried first with its errors ignored, and the
                    // 1-second pause comes before the block read. Identifier 38 parses the block
                    // leniently, and every other ECU parses it strictly.
                    if (iso14229IdBlock == null)
                    {
                        try
                        {
                            App.TheTool.SendAndWaitWithRetry(0, () =>
                            {
                                Iso14229Packet answer = null;
                                try
                                {
                                    answer = ecu.Iso14229SendAndWait(timeout, 2, Iso14229Service.DiagnosticSessionControl, new[] { (byte)0x01 });
                                }catch  {
                                }
 
                            });

                            Thread.Sleep(1000);
                            iso14229IdBlock = null;
                            if (ecu.ECUDBIdentifier == 38)
                            {
                                iso14229IdBlock = Get14229IdBlock(false);
                            }
                            else
                            {
                                iso14229IdBlock = Get14229IdBlock(true);
                            }
                        }
                        catch (Exception exp)
                        {
                            Logging.Log.DebugException("Error in Iso14229 RequestECUId", exp);
                            throw;
                        }

                    }

                    // An item missing from the block gives an empty array rather than null.
                    // GetEcuIdItem then returns an empty string instead of throwing. A null block
                    // leaves result null.
                    if (iso14229IdBlock != null)
                    {
                        string ecuidString = null;
                        iso14229IdBlock.TryGetValue(item, out ecuidString);

                        if (ecuidString != null)
                        {
                            result = Encoding.ASCII.GetBytes(ecuidString);
                        }
                        else
                        {
                            result = Encoding.ASCII.GetBytes("");
                        }

                    }
                }
            }
            else if (EngineType.J1939 == ecu.EngineType)
            {
                // J1939 ECUs also cache the block. Here a missing item leaves result null, which
                // GetEcuIdItem turns into a TimeoutException.
                if (j1939IdBlock == null)
                {
                    try
                    {
                        j1939IdBlock = null;
                        j1939IdBlock = Get1939IdBlock(true);
                    }
                    catch (Exception exp)
                    {
                        Logging.Log.DebugException("Error in RequestECUId", exp);
                        throw;
                    }

                }

                if (j1939IdBlock != null)
                {
                    string ecuidString = null;
                    j1939IdBlock.TryGetValue(item, out ecuidString);

                    if (ecuidString != null)
                    {
                        result = Encoding.ASCII.GetBytes(ecuidString);
                    }
                }

            } // J1939
            else if (EngineType.KW2000 == ecu.EngineType)
            {
                try
                {
                    // Same pattern as Iso15765: the service reply, minus its first payload byte,
                    // becomes the result.
                    App.TheTool.SendAndWaitWithRetry(numRetries, () =>
                    {
                        Keyword2000Packet answer = null;
                        answer = ecu.Keyword2000SendAndWait(timeout, numRetries, PRIVIVAN.DNL2.Core.Protocols.Keyword2000.Service.ECUID, new[] { item });

                        if (answer != null)
                        {
                            result = new byte[answer.Payload.Length - 1];
                            Array.Copy(answer.Payload, 1, result, 0, answer.Payload.Length - 1);
                        }
                    });
                }
                catch (Exception exp)
                {
                    Logging.Log.DebugException("Error in KW2000 RequestECUId", exp);
                    throw;
                }
            }


            return result;
        }


        /// <summary>
        /// Fetches the whole identification block with ReadDataByIdentifier 0xF1 0xEF and parses it
        /// into item-id/text pairs. It returns null when there is no answer or the payload is
        /// shorter than 3 bytes. In strict mode a malformed entry throws; otherwise that entry is
        /// skipped.
        /// </summary>
        public Dictionary<byte, string> Get14229IdBlock(bool strict)
        {
            Iso14229Packet answer = null;


            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    // Identifier 3 waits 1 second before every attempt.
                    if (ecu.ECUDBIdentifier == 3)
                    {
                            Thread.Sleep(1000);
                    }
                    answer = ecu.Iso14229SendAndWait(2000, 2, Iso14229Service.ReadDataByIdentifier, new byte[]{ 0xf1, 0xef});
                });
            }
            catch (Exception exp)
            {
                Logging.Log.DebugException("Error in Get14229IdBlock(). ", exp);
                throw;
            }

            if (answer == null)
                return null;

            byte[] block = new byte[answer.Payload.Length];

            if (block.Length < 3)
            {
                return null;
            }

            Array.Copy(answer.Payload, 0, block, 0, answer.Payload.Length);

            Dictionary<byte, string> idblock = new Dictionary<byte, string>();
            // The text starts after the first two payload bytes.
            string blk = ExtensionMethods.ConvertByteArrayToString(block, 2, block.Length - 2);
            string blkhex = ExtensionMethods.ToHexString(block);

            // For identifiers 42 and 43 the text is split on '*' and each non-empty piece is
            // numbered from 0 in order. For example, "*A**B" gives 0 for "A" and 1 for "B".
            if (ecu.ECUDBIdentifier == 42 || ecu.ECUDBIdentifier == 43)  // special cases
            {
                string[] keys = blk.Split(new char[] { '*' });

                byte keycount = 0;

                foreach (string itm in keys)
                {
                    if (!string.IsNullOrEmpty(itm))
                        idblock.Add(keycount++, itm);

                }

            }
            else
            {
                // Otherwise each '|' entry starts with two hex digits for the key, and the rest is
                // the value. For example, "1FABC" maps 0x1F to "ABC". Entries shorter than 2
                // characters are skipped, a later duplicate key overwrites the earlier one, and a
                // bad hex key raises FormatException.
                foreach (string id in blk.Split(new char[] { '|' }))
                {
                    try
                    {
                        if (id.Length >= 2)
                        {
                            string ecuidhex = id.Substring(0, 2);
                            string ecuid = id.Substring(2, id.Length - 2);

                            byte ecuididhex = Convert.ToByte(ecuidhex, 16);

                            idblock[ecuididhex] = ecuid;
                        }
                    }
                    catch (Exception exp)
                    {
                        if (strict) // throw all exceptions if we are in strict mode
                            throw exp;

                        // carry on if we are not in strict mode
                    }
                }
            }
            return idblock;
        }

        /// <summary>
        /// Requests PGN 0xFEDA over J1939 with a 500 timeout and parses the answer into
        /// item-id/text pairs, using the same '|' entry format as the Iso14229 block. It returns
        /// null when no answer arrives.
        /// </summary>
        public Dictionary<byte, string> Get1939IdBlock(bool strict)
        {

            J1939Packet answer = null;

            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    answer = ecu.J1939SendAndWait(500, 0, J1939Engine.RequestPGN((byte)ecu.SourceAddress, (byte)ecu.DestinationAddress, 0xFEDA), 0xFEDA);
                });
            }
            catch (Exception exp)
            {
                Logging.Log.DebugException("Error in Get1939IdBlock(). ", exp);
                throw;
            }

            if (answer == null)
            {
                Logging.Log.Debug("Get1939IdBlock request failed.");
                return null;
            }
            else
            {
                Logging.Log.Debug("Get1939IdBlock request succeeded.");

            }


            byte[] block = new byte[answer.Payload.Length];

            Array.Copy(answer.Payload, 0, block, 0, answer.Payload.Length);

            // The text skips the first payload byte and is split on '*'. Only the second field
            // holds the entries.
            string[] splits = ExtensionMethods.ConvertByteArrayToString(block, 1, block.Length - 1).Split(new char[] { '*' });
            // For example, "X*0AVALUE|0BOTHER*" gives the field "0AVALUE|0BOTHER", which parses to
            // 0x0A for "VALUE" and 0x0B for "OTHER".
            string blk = splits[1];

            Dictionary<byte, string> idblock = new Dictionary<byte, string>();

            if (block == null || block.Length < 3)
            {
                return null;
            }

            foreach (string id in blk.Split(new char[] { '|' }))
            {
                try
                {

                    if (id.Length >= 2)
                    {

                        string ecuidhex = id.Substring(0, 2);
                        string ecuid = id.Substring(2, id.Length - 2);

                        byte ecuididhex = Convert.ToByte(ecuidhex, 16);

                        idblock[ecuididhex] = ecuid;
                    }

                }
                catch (Exception exp)
                {
                    if (strict) // throw all exceptions if we are in strict mode
                        throw exp;

                    // carry on if we are not in strict mode
                }

            }

            return idblock;
        }

        /// <summary>
        /// Sends TransferData with six 0xff bytes and formats the first two payload bytes as
        /// decimal numbers joined by a dot. For example, 3 and 12 give "3.12". A payload shorter
        /// than 2 bytes gives null.
        /// </summary>
        public string GetGaugeVersion()
        {
            Iso14229Packet answer = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    answer = ecu.Iso14229SendAndWait(2000, 0, Iso14229Service.TransferData, new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff });
                });
            }
            catch (Exception exp)
            {
                Logging.Log.DebugException("Error in GetGaugeVersion(). ", exp);
                throw;
            }

            if (answer == null)
                return null;

            byte[] block = new byte[answer.Payload.Length];

            if (block.Length < 2)
            {
                return null;
            }

            return answer.Payload[0] + "." + answer.Payload[1];
        }

        /// <summary>
        /// Sends the same request as GetGaugeVersion and formats payload bytes 2 to 4 as two-digit
        /// decimals joined by '/'. For example, 5, 7 and 21 give "05/07/21". A payload shorter than
        /// 5 bytes gives null.
        /// </summary>
        public string GetGaugeDate()
        {
            Iso14229Packet answer = null;
            try
            {
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    answer = ecu.Iso14229SendAndWait(2000, 0, Iso14229Service.TransferData, new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff });
                });
            }
            catch (Exception exp)
            {
                Logging.Log.DebugException("Error in GetGaugeVersion(). ", exp);
                throw;
            }

            if (answer == null)
                return null;

            byte[] block = new byte[answer.Payload.Length];

            if (block.Length < 5)
            {
                return null;
            }

            return answer.Payload[2].ToString("D2") + "/" + answer.Payload[3].ToString("D2") + "/" + answer.Payload[4].ToString("D2");
        }



        /// <summary>
        /// Returns the stored VIN when it is non-empty. Otherwise it runs a VIN-only pass, which
        /// sets the field as a side effect, and the result may still be null.
        /// </summary>
        public string LookForVIN()
        {

            if (VIN != null && VIN != string.Empty)
                return VIN;



            // Starting from null means that a pass which never reaches a VIN row returns null.
            VIN = null;
            this.GetECUIDList(true);

            return VIN;
        }
        /// <summary>
        /// Same as LookForVIN, but returns the model set by the VehicleModel row.
        /// </summary>
        public string LookForModelNumber()
        {
            if (Model != null && Model != string.Empty)
                return Model;

            Model = null;
            this.GetECUIDList(true);

            return Model;
        }

    } // class ECUID

} // namespace
