/*
 * Turns raw ECU identifier responses into display strings, with one public handler per display
 * format; every public handler takes (ECUID, field, datastart, datalength, numRetries, timeout)
 * and returns a string. Several handlers parse field as a hexadecimal identifier, fetch bytes
 * through ECUID.RequestECUId, cut out datalength bytes at datastart and decode them as ASCII, hex,
 * a date or a number. Most Fentanex gauge handlers first request diagnostic session 0x01 and pause
 * a second, then read a local identifier over ISO 14229; engine hours instead wait on a CAN
 * packet. FentanexSoftwareId combines two such reads into a key that the data layer resolves. The
 * class holds no fields, so no state is kept between calls.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using PRIVIVAN.DNL2;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using PRIVIVAN.DNL2.Core.Protocols.Iso15765;
using System.Runtime.CompilerServices;
using DealerDiagnosticSystem.Properties;
using System.Threading;


namespace DealerDiagnosticSystem.Models.ECU
{
    using static DealerDiagnosticSystem.Logging;
    /// <summary>
    /// This class holds all the handler functions for DIDs.
    /// </summary>
    public class ECUIDItemDisplayAs
    {
        /// <summary>
        /// Decodes a big-endian count of seconds since the Unix epoch from datalength bytes at
        /// datastart and shows it as a local long date and time. Only the first four copied bytes
        /// are read, so datalength must be at least 4 unless it is 0, which returns the whole
        /// response as ASCII. Request errors are logged and rethrown.
        /// </summary>
        public string ProgrammingDate(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {
            // field is a hex string without prefix; for example "F1" becomes 0xF1. A value above
            // FF or a non-hex character throws here, outside the try, so it is not logged.
            byte did = Convert.ToByte("0x" + field, 16);
            byte[] epromdata = new byte[datalength];
            uint thedate;
            try
            {
                byte[] bits = ecuid.RequestECUId(did, numRetries, timeout);
                if (datalength == 0)
                {
                    return System.Text.Encoding.ASCII.GetString(bits);
                }

                // A response shorter than datastart + datalength yields an empty string rather
                // than an exception.
                if (bits.Length >= datastart + datalength)
                {
                    System.Array.Copy(bits, datastart, epromdata, 0, datalength);
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                Log.ErrorException("Error in ProgrammingDate()", ex);
                throw;
            }
            // Big-endian assembly: bytes 00 00 00 3C give 60. The shift by 24 goes through int, so
            // a top byte of 0x80 or more gives a negative int that the uint cast restores.
            int i = ((epromdata[0] << 24) + (epromdata[1] << 16) + (epromdata[2] << 8) + epromdata[3]);
            // Takes Seconds since January 1, 1970 and converts it to current time
            thedate = (uint)i;
            thedate = (uint)i;
            // The epoch ticks plus seconds times 10,000,000 ticks per second give the instant, so
            // 60 seconds lands one minute past the epoch. The result has unspecified kind, which
            // ToLocalTime treats as UTC before shifting it to the machine's zone.
            DateTime dt = new DateTime(new DateTime(1970, 01, 01, 0, 0, 0).Ticks + new DateTime((long)(thedate * (long)10000000)).Ticks);
            dt = dt.ToLocalTime();

            return dt.ToLongDateString() + " " + dt.ToLongTimeString();
        }

        /// <summary>
        /// Returns the selected bytes through the ToHexString extension, or the whole response when
        /// datalength is 0. A null response, or one too short for datastart + datalength, gives an
        /// empty string.
        /// </summary>
        public string HexByte(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {
            byte did = Convert.ToByte("0x" + field, 16);
            byte[] epromdata = new byte[datalength];
            try
            {
                byte[] bits = ecuid.RequestECUId(did, numRetries, timeout);
                if (bits == null)
                {
                    return "";
                }
                if (datalength == 0)
                {
                    return bits.ToHexString();
                }

                if (bits.Length >= datastart + datalength)
                {
                    System.Array.Copy(bits, datastart, epromdata, 0, datalength);
                }
                else
                {
                    return "";
                }

            }
            catch (Exception ex)
            {
                Log.ErrorException("Error in HexByte()", ex);
                // With a debugger attached the exception is only logged and execution falls
                // through to format epromdata, which is then still all zeros or partly filled;
                // without one it is rethrown.
                if (!Debugger.IsAttached)
                {
                    throw;
                }
            }
            return epromdata.ToHexString();
        }

        /// <summary>
        /// Same slicing as HexByte, but the bytes are decoded as ASCII and surrounding whitespace
        /// is trimmed. Unlike HexByte, a null response returns null rather than an empty string.
        /// </summary>
        public string Text(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {
            byte did = Convert.ToByte("0x" + field, 16);
            byte[] epromdata = new byte[datalength];
            try
            {
                byte[] bits = ecuid.RequestECUId(did, numRetries, timeout);
                if (bits == null)
                {
                    return null;
                }
                if (datalength == 0)
                {
                    return System.Text.Encoding.ASCII.GetString(bits);
                }

                if (bits.Length >= datastart + datalength)
                {
                    System.Array.Copy(bits, datastart, epromdata, 0, datalength);
                }
                else
                {
                    return "";
                }

            }
            catch (Exception ex)
            {
                Log.ErrorException("Error in Text()", ex);
                if (!Debugger.IsAttached)
                {
                    throw;
                }
            }
            return System.Text.Encoding.ASCII.GetString(epromdata).Trim();
        }

        /// <summary>
        /// Extracts an eight-character ASCII calibration ID from a response that may carry trailing
        /// unprintable bytes. It scans the first datalength bytes from index 0, not from datastart,
        /// for the first byte outside printable ASCII 32 to 126, and chooses the eight bytes ending
        /// just before that byte.
        /// </summary>
        public string SynerjectCalibrationID(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {
            byte did = Convert.ToByte("0x" + field, 16);
            byte[] result = new byte[8]; // this is going to be a 8 byte value ie: 2.14.2.8

            try
            {
                byte[] bits = ecuid.RequestECUId(did, numRetries, timeout);

                if (datalength == 0)
                {
                    return System.Text.Encoding.ASCII.GetString(bits);
                }

                if (bits.Length >= datastart + datalength)
                {
                    // Find the first unprintable byte as things went bad after that
                    int foundbad = -1; // we didn't find a bad char yet
                    // The loop stops at the first unprintable byte; foundbad stays -1 when all
                    // datalength bytes print.
                    for (int i = 0; (foundbad < 0) && (i < datalength); i++)
                    {
                    	// These are the ASCII values for the printable characters
                    	if(bits[i] < 32 || bits[i] > 126)
                    	{
                    		foundbad = i;
                    	}
                    }
                    if(foundbad == -1)
                    {
                    	// All printable: the last eight of the first datalength bytes are taken
                    	// and the FingerprintFull resource text is appended. With datalength 20
                    	// this copies bytes 12 to 19; datalength must be at least 8 for the source
                    	// index to be valid.
                    	System.Array.Copy(bits, datalength - 8, result, 0, 8);
                    	return System.Text.Encoding.ASCII.GetString(result).Trim() + " " + Properties.Resources.FingerprintFull;
                    }
                    else
                    {
                    	// A bad byte at index 12 copies bytes 4 to 11. At index 7 or less only the
                    	// bytes before it are copied, so a bad byte at 3 leaves three characters
                    	// followed by five zero bytes, and one at 0 copies nothing.
                    	if(foundbad > 7)
                    	{
                    		System.Array.Copy(bits, foundbad - 8, result, 0, 8);
                    	}
                    	else
                    	{
                    		System.Array.Copy(bits, 0, result, 0, foundbad);
                    	}
                    }
                }
                else
                {
                    Logging.Log.Debug("Invalid, SynerjectCalibrationID " + field + " returned "+ System.Text.Encoding.ASCII.GetString(result).Trim());
                    return "";
                }

            }
            catch (Exception ex)
            {
                Log.ErrorException("Error in SynerjectCalibrationID " + field, ex);
                throw;
            }
            // Only the all-printable case returns early; both truncated cases arrive here and
            // return the decoded eight bytes trimmed, without the FingerprintFull suffix.
            string SynjID = System.Text.Encoding.ASCII.GetString(result);
            Logging.Log.Debug("SynerjectCalibrationID  " + field + " returned " + SynjID.Trim());
            return SynjID.Trim();
        }
        /// <summary>
        /// Takes the first eight response bytes as an ASCII part number, ignoring datastart and
        /// requiring only eight bytes whatever datalength is; datalength 0 still returns the whole
        /// response. Shorter responses give an empty string, and request errors are logged and
        /// rethrown.
        /// </summary>
        public string M3DCalibrationID(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {
            byte did = Convert.ToByte("0x" + field, 16);
            byte[] result = new byte[8]; // this is going to be a 8 byte part number
            try
            {
                byte[] bits = ecuid.RequestECUId(did, numRetries, timeout);
                if (datalength == 0)
                {
                    return System.Text.Encoding.ASCII.GetString(bits);
                }
                if (bits.Length >= 8)
                {
                    System.Array.Copy(bits, 0, result, 0, 8);
                }
                else
                {
                    Logging.Log.Debug("Invalid, M3DCalibrationID " + field + " returned " + System.Text.Encoding.ASCII.GetString(result).Trim());
                    return "";
                }
            }
            catch (Exception ex)
            {
                Log.ErrorException("Error in M3DCalibrationID " + field, ex);
                throw;
            }
            string M3DID = System.Text.Encoding.ASCII.GetString(result);
            Logging.Log.Debug("M3DCalibrationID  " + field + " returned " + M3DID.Trim());
            return M3DID.Trim();

        }

        /// <summary>
        /// Builds an ID from response bytes 2, 3 and 4 as two-digit uppercase hex, followed by byte
        /// 5 as a character only when it is above 32, so zero, space and control bytes are left
        /// off. Bytes 12 AB 03 41 at indexes 2 to 5 give "12AB03A". The response must hold at least
        /// six bytes.
        /// </summary>
        public string GetBinCalibrationId(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {
            byte did = Convert.ToByte("0x" + field, 16);

            byte[] bits;
            try
            {
                bits = ecuid.RequestECUId(did, numRetries, timeout);
            }
            catch (Exception ex)
            {
                Log.ErrorException("Error in GetBinCalibrationId " + field, ex);
                throw;
            }
            if (bits == null)
            {
                return "";
            }
            var sb = new StringBuilder();
            sb.Append(bits[2].ToString("X2"));
            sb.Append(bits[3].ToString("X2"));
            sb.Append(bits[4].ToString("X2"));
            //if the sixth byte is a character include it.  if it's null don't include it
            if (bits[5] > 32)
            {
                sb.Append(Encoding.ASCII.GetString(new[]{bits[5]}));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sends the ISO 15765 request for current powertrain diagnostic data with the parsed
        /// identifier and reads the first two payload bytes as a big-endian value scaled by 0.1:
        /// bytes 01 F4 give 500, shown as 50 in the current culture's number format. A null packet
        /// returns null; send errors are logged at debug level and rethrown.
        /// </summary>
        public string GetRawEngineHours(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {
            byte did = Convert.ToByte("0x" + field, 16);

            byte[] tmp = new byte[2];
            Iso15765Packet packet = null;
            try
            {
                packet = ecuid.ECU.Iso15765SendAndWait(timeout, numRetries, Iso15765Service.RequestCurrentPowertrainDiagnosticData, new byte[] { did });
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in Iso15765 GetRawEngineHours(). ", ex);
                throw;
            }

            if (packet == null)
            {
                return null;
            }
            Array.Copy(packet.Payload, 0, tmp, 0, tmp.Length);
            return (((float)(((UInt16)(tmp[0] << 8)) + tmp[1]) * .1f).ToString());
        }


        /// <summary>
        /// Slices datalength bytes at datastart and decodes them as ASCII without trimming. Unlike
        /// most handlers, any exception is logged and swallowed, and an empty string is returned.
        /// </summary>
        public string FentanexM3DPIN(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {
            byte did = Convert.ToByte("0x" + field, 16);
            byte[] epromdata = new byte[datalength];

            try
            {
                byte[] bits = ecuid.RequestECUId(did, numRetries, timeout);
                if (datalength == 0)
                {
                    return System.Text.Encoding.ASCII.GetString(bits);
                }

                if (bits.Length >= datastart + datalength)
                {
                    System.Array.Copy(bits, datastart, epromdata, 0, datalength);

                    return System.Text.Encoding.ASCII.GetString(epromdata);
                }
                else
                {
                    return "";
                }

            }
            catch (Exception ex)
            {
                Log.ErrorException("Error in FentanexM3DPIN()", ex);
                return "";
            }
        }

        /// <summary>
        /// Builds the key passed to the data layer: module 2 joins the two CRC strings directly,
        /// module 3 joins them with an underscore, and any other module passes an empty key. For
        /// example "A1" and "B2" give "A1B2" for module 2 and "A1_B2" for module 3.
        /// </summary>
        private string LookupSoftwareId(int moduleid, string appCrc, string calCrc)
        {
            string partial = "";

            if (moduleid == 2)
                partial = appCrc + calCrc;

            else if (moduleid == 3)
                partial = appCrc + "_" + calCrc;

            return App.TheDataLayer.FentanexSoftwareId(moduleid, partial);
        }
        /// <summary>
        /// Resolves a software ID from two CRC strings read from the ECU, with the reading strategy
        /// chosen by ECUDBIdentifier; identifiers other than 42 and 43 give an empty string. A
        /// missing CRC, or a lookup that finds nothing, is reported as "BOOTLOADER".
        /// </summary>
        public string FentanexSoftwareId(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {

            byte did = Convert.ToByte("0x" + field, 16);
            byte[] epromdata = new byte[datalength];
            String returns = "";

            try
            {
                if (ecuid.ECU.ECUDBIdentifier == 42)
                {
                    string calcrc = "";
                    string appcrc = "";
                    // Module 42 reads identifier 6 as the calibration CRC and identifier 4 as the
                    // application CRC, each decoded as ASCII; a null reply leaves its string
                    // empty.
                    byte[] calbits = ecuid.RequestECUId(6, numRetries, timeout);
                    byte[] appbits = ecuid.RequestECUId(4, numRetries, timeout);
                    
                    if(appbits != null)
                        appcrc = System.Text.Encoding.ASCII.GetString(appbits);
                    
                    if (calbits != null)
                        calcrc = System.Text.Encoding.ASCII.GetString(calbits);

                    // Missing App or CAL values indicate bootloader mode
                    if (calcrc.Equals("") || appcrc.Equals(""))
                        returns = "BOOTLOADER";

                    else
                    {
                        // Key order for module 2 is application then calibration.
                        returns = LookupSoftwareId(2, appcrc, calcrc);

                        if (returns.Length == 0)
                        {
                            returns = "BOOTLOADER";
                        }
                    }
                }
                else if (ecuid.ECU.ECUDBIdentifier == 43)
                {
                    string calcrc = "";
                    string appcrc = "";

                    // Module 43 reads gauge identifiers 3 and 4 through FentanexGaugeFirmwareID,
                    // each of which pauses a second after a successful session request; the
                    // null-coalescing makes null and empty replies both count as missing.
                    calcrc = FentanexGaugeFirmwareID(ecuid, "3", 0, 0, numRetries, timeout) ?? "";
                    appcrc = FentanexGaugeFirmwareID(ecuid, "4", 0, 0, numRetries, timeout) ?? "";


                    // Missing App or CAL values indicate bootloader mode
                    if (calcrc.Equals("") || appcrc.Equals(""))
                        returns = "BOOTLOADER";

                    else
                    {
                        // Here the calibration string comes first, so replies "1.2" and "3.4" form
                        // the key "1.2_3.4".
                        returns = LookupSoftwareId(3, calcrc, appcrc);

                        if (returns.Length == 0)
                        {
                            returns = "BOOTLOADER";
                        }
                    }
                }
                else
                {
                    returns = "";

                }

            }
            catch (Exception ex)
            {
                Log.ErrorException("Error in FentanexSoftwareId()", ex);
                // As in HexByte, an attached debugger keeps the exception from propagating, and
                // whatever returns already held is passed back.
                if (!Debugger.IsAttached)
                {
                    throw;
                }
            }
            return returns;
        }

        /// <summary>
        /// Reads a two-byte version from the gauge: after the session step,
        /// ReadDataByLocalIdentifier is sent for the parsed identifier and payload bytes 1 and 2
        /// are joined as decimal numbers, so bytes 02 0E give "2.14". A failed read returns an
        /// empty string and a null packet returns null.
        /// </summary>
        public string FentanexGaugeCalibrationID(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {

            byte did = Convert.ToByte("0x" + field, 16);

            byte[] tmp = new byte[2];
            Iso14229Packet packet = null;
            try
            {
                // Extended Diagnostics.
                packet = ecuid.ECU.Iso14229SendAndWait(timeout, 2, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x01 });
                // The session request above uses two retries whatever numRetries is. This event is
                // never signaled, so WaitOne always blocks the full 1000 ms, acting as a
                // one-second pause; if the session request throws, the pause is skipped and the
                // error swallowed, and the read below is still attempted.
                AutoResetEvent sleepy = new AutoResetEvent(false);
                sleepy.WaitOne(1000);
            }
            catch
            {
                //graceful failure
            }

             // The session reply is discarded; only the read's packet is decoded.
             packet = null;
             
            try
            {
                packet = ecuid.ECU.Iso14229SendAndWait(timeout, numRetries, Iso14229Service.ReadDataByLocalIdentifier, new byte[] { did });
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in FentanexGaugeCalibrationId(). ", ex);
                Log.Debug("Service 0x21(33) Request " + did);
                return "";
            }

            if (packet == null)
            {
                return null;
            }
            Array.Copy(packet.Payload, 1, tmp, 0, tmp.Length);

            return (Convert.ToString(tmp[0]) + "." + Convert.ToString(tmp[1]));
        }

        /// <summary>
        /// Same flow as FentanexGaugeCalibrationID, including its log text, and returns the same
        /// "x.y" decimal form; FentanexSoftwareId uses it for identifiers 3 and 4 of module 43.
        /// </summary>
        public string FentanexGaugeFirmwareID(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {

            byte did = Convert.ToByte("0x" + field, 16);

            byte[] tmp = new byte[2];
            Iso14229Packet packet = null;
            try
            {
                // Extended Diagnostics.
                packet = ecuid.ECU.Iso14229SendAndWait(timeout, 2, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x01 });
                AutoResetEvent sleepy = new AutoResetEvent(false);
                sleepy.WaitOne(1000);
            }
            catch
            {
                //graceful failure
            }

             packet = null;

            try
            {
                packet = ecuid.ECU.Iso14229SendAndWait(timeout, numRetries, Iso14229Service.ReadDataByLocalIdentifier, new byte[] { did });
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in FentanexGaugeCalibrationId(). ", ex);
                Log.Debug("Service 0x21(33) Request " + did);
                return "";
            }

            if (packet == null)
            {
                return null;
            }
            Array.Copy(packet.Payload, 1, tmp, 0, tmp.Length);

            return (Convert.ToString(tmp[0]) + "." + Convert.ToString(tmp[1]));
        }


        /// <summary>
        /// Reads a four-byte date from the gauge after the same session step. A failed read returns
        /// "BOOTLOADER" rather than an empty string, and a null packet returns null.
        /// </summary>
        public string FentanexGaugeProgrammingDate(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {
            byte did = Convert.ToByte("0x" + field, 16);

            byte[] tmp = new byte[4];
            Iso14229Packet packet = null;
            try
            {
                // Extended Diagnostics.
                packet = ecuid.ECU.Iso14229SendAndWait(timeout, 2, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x01 });
                AutoResetEvent sleepy = new AutoResetEvent(false);
                sleepy.WaitOne(1000);
            }
            catch
            {
                //graceful failure
            }

             packet = null;

            try
            {
                packet = ecuid.ECU.Iso14229SendAndWait(timeout, numRetries, Iso14229Service.ReadDataByLocalIdentifier, new byte[] { did });
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in FentanexGaugeProgrammingDate(). ", ex);
                Log.Debug("Service 0x21(33) Request " + did);
                return "BOOTLOADER";
            }

            if (packet == null)
            {
                return null;
            }
            // The four bytes after payload byte 0 form a little-endian integer, with tmp[0] least
            // significant.
            Array.Copy(packet.Payload, 1, tmp, 0, tmp.Length);

            // Date is packed as the decimal number MMDDYYYY
            int thedate = (tmp[3] << 24) + (tmp[2] << 16) + (tmp[1] << 8) + (tmp[0]);

            // Month is the value divided by 1,000,000, computed in float and truncated; day takes
            // the next two decimal digits and year the remaining four.
            int month = (int)((UInt32)thedate / 1000000f);
            int day = (int)((UInt32)thedate - month * 1000000) / 10000;
            int year = thedate - (month * 1000000 + day * 10000);
            // Fields out of range make the DateTime constructor throw, and since this is outside
            // any try the exception reaches the caller.
            DateTime dt = new DateTime(year, month, day);
            return dt.ToLongDateString();
        }
        /// <summary>
        /// Same read as FentanexGaugeProgrammingDate, but the little-endian value is decimal
        /// HHMMSS, so 143015 gives 14 hours, 30 minutes and 15 seconds.
        /// </summary>
        public string FentanexGaugeProgrammingTime(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {
            byte did = Convert.ToByte("0x" + field, 16);

            byte[] tmp = new byte[4];
            Iso14229Packet packet = null;
            try
            {
                        // Extended Diagnostics.
                packet = ecuid.ECU.Iso14229SendAndWait(timeout, 2, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x01 });
                AutoResetEvent sleepy = new AutoResetEvent(false);
                sleepy.WaitOne(1000);
            }
            catch
            {
                //graceful failure
            }

             packet = null;
             
            try
            {
                packet = ecuid.ECU.Iso14229SendAndWait(timeout, numRetries, Iso14229Service.ReadDataByLocalIdentifier, new byte[] { did });
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in FentanexGaugeProgrammingTime(). ", ex);
                Log.Debug("Service 0x21(33) Request " + did);
                return "BOOTLOADER";
            }

            if (packet == null)
            {
                return null;
            }
            Array.Copy(packet.Payload, 1, tmp, 0, tmp.Length);

            // Time is packed as the decimal number HHMMSS
            int theseconds = (tmp[3] << 24) + (tmp[2] << 16) + (tmp[1] << 8) + tmp[0];

            // convert time
            int hours = (int)((UInt32)theseconds / 10000);
            // Minutes strip the hours part and divide by 100, and seconds are what remains after
            // removing both: 143015 leaves 3015, giving 30 minutes and 15 seconds.
            int minutes = (int)((UInt32)theseconds - hours * 10000) / 100;
            int seconds = theseconds - (hours * 10000 + minutes * 100);

            // Adding the span to DateTime.MinValue only yields a value to format; ToLongTimeString
            // shows the time of day in the current culture.
            DateTime dt = DateTime.MinValue.Add(new TimeSpan(0, hours, minutes, seconds));
            return dt.ToLongTimeString();
        }
        /// <summary>
        /// Reads the odometer after the session step as a little-endian count of tenths of a mile
        /// from payload bytes 1 to 4, and shows it in miles or kilometres with two decimals.
        /// </summary>
        public string FentanexGaugeOdometer(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {
            byte did = Convert.ToByte("0x" + field, 16);

            byte[] tmp = new byte[4];
            Iso14229Packet packet = null;
            try
            {
                        // Extended Diagnostics.
                packet = ecuid.ECU.Iso14229SendAndWait(timeout, 2, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x01 });
                AutoResetEvent sleepy = new AutoResetEvent(false);
                sleepy.WaitOne(1000);
            }
            catch
            {
                //graceful failure
            }

             packet = null;
             
            try
            {
                packet = ecuid.ECU.Iso14229SendAndWait(timeout, numRetries, Iso14229Service.ReadDataByLocalIdentifier, new byte[] { did });
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in FentanexGaugeOdometer(). ", ex);
                Log.Debug("Service 0x21(33) Request " + did);
                return "BOOTLOADER";
            }

            if (packet == null)
            {
                return null;
            }
            Array.Copy(packet.Payload, 1, tmp, 0, tmp.Length);

            bool metric = true;
            // Units comes from the application settings; any value other than "metric", compared
            // after lowercasing, selects miles.
            string units = Settings.Default["Units"].ToString().ToLower();
            if (units != null && (!units.Equals("metric"))) metric = false;
            // Odometer is stored in tenths of a mile
            if (!metric)
            {
                // A raw value of 12345 gives "1234.50 mi".
                var miles = (UInt32)((tmp[3] << 24) + (tmp[2] << 16) + (tmp[1] << 8) + (tmp[0])) * .1;
                return (miles.ToString("0.00") + " mi");
            }
            else
            {
                // Kilometres apply 1.60934 to the miles, so a raw 12345 gives "1986.73 km".
                return ((UInt32)((tmp[3] << 24) + (tmp[2] << 16) + (tmp[1] << 8) + (tmp[0])) * .1 * 1.60934).ToString("0.00") + " km";
            }
        }
        /// <summary>
        /// Engine hours come from a CAN exchange rather than a diagnostic service: with 0x210 as
        /// the last argument, bytes 4 and 5 of the reply payload form a big-endian count of
        /// minutes. Bytes 01 2C give 300 minutes, shown as "5.00 hours". Send errors return an
        /// empty string and a null packet returns null.
        /// </summary>
        public string FentanexGaugeEngineHours(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {
            byte did = Convert.ToByte("0x" + field, 16);

            byte[] tmp = new byte[2];
            CANPacket packet = null;
            try
            {
                packet = ecuid.ECU.CANSendAndWait(timeout, numRetries, null, 0x210);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in FentanexGaugeEngineHours(). ", ex);
                Log.Debug("CAN source 0x210");
                return "";
            }

            if (packet == null)
            {
                return null;
            }
            Array.Copy(packet.Payload, 4, tmp, 0, tmp.Length);

            // Minutes converted to hours
            double hours = (UInt32)((tmp[0] << 8) + (tmp[1]));
            hours /= 60;
            return hours.ToString("0.00") + " hours";
        }


        /// <summary>
        /// Reads a block one byte per request: identifier did + i for each i from datastart up to
        /// but not including datalength, so datalength acts as an end index. With field "10",
        /// datastart 0 and datalength 4 it requests 0x10 to 0x13. Each reply must be exactly one
        /// byte or the result is empty; a null reply returns null.
        /// </summary>
        public string EpromBlock(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {
            byte did = Convert.ToByte("0x" + field, 16);
            byte[] epromdata = new byte[datalength];

            try
            {
                for (int i = datastart; i < datalength; i++)
                {
                    // The byte cast wraps, so identifiers past 0xFF start again at 0x00.
                    byte[] bits = ecuid.RequestECUId((byte)(did + i), numRetries, timeout);
                    if (bits == null) { return null; }
                    if (datalength == 0)
                    {
                        return System.Text.Encoding.ASCII.GetString(bits);
                    }

                    if (bits.Length == 1)
                    {
                        // Bytes land at i - datastart; with datastart above 0 the array still has
                        // datalength slots, and the trailing ones stay zero when decoded.
                        System.Array.Copy(bits, 0, epromdata, i - datastart, 1);
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorException("Error in EpromBlock()", ex);
                throw;
            }

            return System.Text.Encoding.ASCII.GetString(epromdata).Trim();
        }

        /// <summary>
        /// Both gauge handlers delegate to ECUID and take the shared parameters only to match the
        /// other handlers' signature.
        /// </summary>
        public String GaugeVersion(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {
            return ecuid.GetGaugeVersion();
        }
        public String GaugeDate(ECUID ecuid, string field, int datastart, int datalength, int numRetries, int timeout)
        {
            return ecuid.GetGaugeDate();
        }
    }
}
