/*
 * Talks to a powersports gauge over ISO 14229 on CAN, with construction, initialization, data item
 * polling, unique-id lookup and three-copy odometer voting much like the Pixel gauge model.
 * Identity fields are written as WriteDataByLocalIdentifier records, not as EPROM bytes. Part
 * number, PIN and model number each go through a private helper that sends one record. The helper
 * sets ECUState to not connected on no reply, throws on a negative response, and returns the
 * reply, which the public wrapper turns into true or false. ResetSpeedLimitPIN sends a fixed
 * record and reports a negative response as false, and EPROM access here only reads the odometer
 * copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;

namespace DealerDiagnosticSystem.Models.ECU
{
    using static DealerDiagnosticSystem.Logging;
   /// <summary>
   /// WriteDataSupported is true here, and the write methods below send records to the gauge.
   /// </summary>
   public class ECU_Gauge_Medallion_Powersports : ECUBase, IDisposable
   {
      #region Public static properties
      public static readonly bool ReflashSupported = true;
      public static readonly bool WriteDataSupported = true;
      #endregion

      #region Public constants
      /// <summary>
      /// numRetries is passed to every SendAndWaitWithRetry call in this class, while timeout (ms)
      /// is used only for the broadcast CAN wait in RequestDataItem.
      /// </summary>
      public const int numRetries = 0;
      public const int timeout = 250;     
      #endregion

      #region Public properties
      public override Dictionary<string, string> ECUIDs
      {
         // Each read asks _ecuid for a fresh list, so nothing is cached here.
         get { return _ecuid.GetECUIDList(false, -1); }
      }

      public override string TypeName { get; set; }
      #endregion

      #region Constructors

      /// <summary>
      /// Only stores settings and subscribes to device data, and no request goes to the gauge here.
      /// Column 7 of the ECU info row must be convertible to an int, or construction throws.
      /// </summary>
      public ECU_Gauge_Medallion_Powersports(EngineType enginetype, int ecuDBIdentifier, int accessLevel, int srcaddr, int destaddr)
      {
         _ecuid = new ECUID(this);
         _canbus = BusNumber.Unknown;
         SourceAddress = srcaddr;
         DestinationAddress = destaddr;

         EngineType = enginetype;
         AccessLevel = accessLevel;
         ECUDBIdentifier = ecuDBIdentifier;
         _AllDataItems = new DataItemsCollection(ecuDBIdentifier, accessLevel);
         _TestDataItems = null; // lazy instantiation
         ECUState = ECUStateEnum.ecustateUnknown;
         DataUpdateSuspended = false;
         Description = App.TheDataLayer.GetECUApplicationDescription(ECUDBIdentifier);
         IconFilename = App.TheDataLayer.GetECUApplicationIconFilename(ECUDBIdentifier);
         _canId = App.TheDataLayer.GetCanId(ecuDBIdentifier);
         _uniqueItemReqId = Convert.ToInt32(App.TheDataLayer.GetEcuInfo(ecuDBIdentifier)[7]);
         _ecuDbId = ecuDBIdentifier;
         _application = ECUApplicationEnum.ecuGauge;
         // Subscribing in the constructor means Device_DataReceived gets device packets from this
         // point on, even before InitializeECUProtocol has run.
         Tool.Instance.Device.DataReceived += new EventHandler<PacketReceivedEventArgs>(Device_DataReceived);
      }
      #endregion
      
      #region Public methods

      public override void InitializeECUProtocol()
      {
         try
         {
            // _lastHeardFrom is reset before the activity timer starts, so the first activity
            // check measures from now.
            _lastHeardFrom = Environment.TickCount;
            _activityTimer = new Timer(OnActivityTimer, null, ECU_ACTIVITY_CHECK_FREQ, ECU_ACTIVITY_CHECK_FREQ);
            // Binds the engine to CAN1 with 11-bit normal addressing, and ConfigureDefault sets
            // the same format and addresses as the packet default.
            Protocol = App.TheTool.Device.GetProtocolEngine<Iso14229Engine>(new Iso14229Engine.EngineStartup(SourceAddress, DestinationAddress, AddressFormat.Normal11bit, BusNumber.CAN1));
            Iso14229Packet.ConfigureDefault(AddressFormat.Normal11bit, SourceAddress, DestinationAddress);
            // The reflash helper is created last, so it exists only if the engine setup above did
            // not throw.
            _Reflash = new PowersportsGaugeReflash(this);
         }
         catch (Exception ex)
         {
            // if no comm then we were probably unable to establish a connection with the ECU (probably the 
            // dealer is using this program with a device other than the 9900M5), so it's ok
            if (ex.GetType() == typeof(NullReferenceException))
               Logging.Log.Debug("No comm ECU_Gauge_Medallion_Pixel.InitializeECUProtocol");
            else
               Logging.Log.ErrorException("Error in InitializeECUProtocol() Iso14229.", ex);
         }
      }

       /// <summary>
       /// Returns a dictionary of local id to id value pairs from the Iso14229
       /// local ID table on the ECU, or null if the query fails. Compatible with Gauges only.
       /// </summary>
       /// <param name="strict">If true, throws exception if any portion of the parsing fails.</param>
       /// <returns>The dictionary of id value pairs if successful, else null.</returns>
      public Dictionary<byte, string> Get14229IdBlock(bool strict)
      {
          Iso14229Packet p = null;
          try
          {
              // Reads local identifier 0xF1 0xEF with a 2000 ms wait. A thrown error is logged and
              // leaves p null, which returns null below.
              App.TheTool.SendAndWaitWithRetry(numRetries, () => p = Iso14229SendAndWait(2000, 2, Iso14229Service.ReadDataByLocalIdentifier, new byte[] { 0xF1, 0xEF }));
          }
          catch (Exception ex)
          {
              Logging.Log.DebugException("Error in Get14229IdBlock(). ", ex);
          }
          // The parse skips the first two payload bytes, so a payload under 3 bytes has no text to
          // split.
          if ((p == null) || p.Payload.Length < 3)
          {
              return null;
          }
          byte[] response = new byte[p.Payload.Length];
          Array.Copy(p.Payload, 0, response, 0, p.Payload.Length);
          Dictionary<byte, string> ids = new Dictionary<byte, string>();
          // Text from payload byte 2 on is split on '|', and each entry is two hex digits for the
          // key followed by the value. For example, "0AABC123" gives key 0x0A with value "ABC123".
          string[] raw_ids = response.ConvertByteArrayToString(2, response.Length - 2).Split('|');
          foreach (string raw_id in raw_ids)
          {
              try
              {
                  // Entries shorter than two characters, such as the empty one after a trailing
                  // '|', are skipped without error.
                  if (raw_id.Length >= 2)
                  {
                      string value = raw_id.Substring(0, 2);
                      string id = raw_id.Substring(2, raw_id.Length - 2);
                      byte b = Convert.ToByte(value, 16);
                      // A repeated key or non-hex digits throw here. The entry is then dropped,
                      // unless strict is set, in which case it is rethrown.
                      ids.Add(b, id);
                  }
              }
              catch (Exception ex)
              {
                  if (strict)
                      throw ex;
              }
          }
          return ids;
      }
      
      #region Operations
      public override string LookForVIN()
      {
         return _ecuid.LookForVIN();
      }
      public override string LookForModelNumber()
      {
         return _ecuid.LookForModelNumber();
      }
      #endregion

      #region Shell and Operating Characteristics
      public override string CheckForNewValidECU()
      {
         // Always answers "INVALID", and no request is made.
         return "INVALID";
      }

      public override bool WritePartNumber(string pn)
      {
         // Returns true only when a reply came back. No reply gives false after the helper marks
         // the ECU not connected, and a negative response throws out of here instead of returning
         // false.
         Iso14229Packet resp = WritePartNumberPowersportsGauge(pn);
         return resp != null;
      }
      #endregion

      public override bool ResetSpeedLimitPIN()
      {
         // Sends payload 0x10 0x18 0x00 with a 1000 ms wait. Unlike the write helpers, it returns
         // false on a negative response instead of throwing, and it leaves ECUState unchanged.
         Iso14229Packet resp = null;
         App.TheTool.SendAndWaitWithRetry(numRetries, () =>
         {
            byte[] payload = new byte[] { 0x10, 0x18, 0x00 };
            resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByLocalIdentifier, payload);
         });

         // if NAK...
         if (resp == null)
            return false;
         else
         {
            if (resp.Service == Iso14229Service.NegativeAcknowlege)
            {
               // Byte 1 of the raw packet is logged as two hex digits, so 0x22 appears as "22".
               string message = "ResetSpeedLimitPIN was NAKed with code " + resp.Packet[1].ToString("X2");
               Log.Error("Error in ResetSpeedLimitPIN " + message);
               return false;
            }
         }
         return true;
      }

      public override bool WriteModelNumber(string modelnumber)
      {
         // Same contract as WritePartNumber: false on no reply, and an exception on a negative
         // response.
         Iso14229Packet resp = WriteModelNumberPowersportsGauge(modelnumber);
         return resp != null;
      }

      public override bool WritePIN(string pin)
      {
         // Same contract as WritePartNumber, with the PIN sent as ASCII text.
         Iso14229Packet resp = WritePinPowersportsGauge(pin);
         return resp != null;
      }

      public override bool ClearTroubleCodes()
      {
         // Reports success without sending anything to the gauge, and GetTroubleCodes below
         // returns an empty list.
         return true;
      }

      protected override void GetTestInfo()
      {
      }
      public override List<TroubleCode> GetTroubleCodes()
      {
         return new List<TroubleCode>();
      }

      /// <summary>
      /// Only broadcast items are handled. CANSendAndWait gets null as data and waits up to timeout
      /// ms for a frame at item.Address. The result is a copy of that frame's payload, or null on
      /// timeout or error, while non-broadcast items throw.
      /// </summary>
      public override byte[] RequestDataItem(DataItemDescriptor item)
      {
         byte[] rawResp = null;

         if (item.Broadcast)
         {
            CANPacket resp = null;
            try
            {
               App.TheTool.SendAndWaitWithRetry(numRetries, () => resp = CANSendAndWait(timeout, 0, null, item.Address));
            }
            catch (Exception ex)
            {
               // if no comm then we were probably unable to establish a connection with the ECU (probably the 
               // dealer is using this program with a device other than the 9900M5), so it's ok
               Logging.Log.DebugException("Error in Iso14229 RequestDataItem(). ", ex);
            }

            // if we received a response, store it off
            if (resp != null)
            {
               // Copies into a new array, so the returned bytes do not share the packet's buffer.
               rawResp = new byte[resp.Payload.Length];
               Array.Copy(resp.Payload, 0, rawResp, 0, resp.Payload.Length);
            }
         }
         else
         {
            throw new ArgumentException("Medallion Powersports Gauge data item requests are not yet supported.");
         }
         return rawResp;
      }
      
      public override byte[] RequestOdometerValue(DataItemDescriptor item)
      {
         byte[] rawResp = null;

         uint o1b3, o1b2, o1b1, o1b0;
         long odometer_1;
         try
         {
            // Copy 1 starts at 0x00, copy 2 at 0x43 and copy 3 at 0x86, and each is read byte by
            // byte, high byte first.
            o1b3 = gaugeReadEprom(0x0);
            o1b2 = gaugeReadEprom(0x1);
            o1b1 = gaugeReadEprom(0x2);
            o1b0 = gaugeReadEprom(0x3 + o1b2);
            
            // Bytes are combined high byte first: 0x00, 0x01, 0x86, 0xA0 give 0x000186A0, which is
            // 100000.
            odometer_1 = (uint)(o1b3 << 24);
            odometer_1 += (o1b2 << 16);
            odometer_1 += (o1b1 << 8);
            odometer_1 += o1b0;
            
            Logging.Log.Debug("Medallion Powersports odometer set_1 val="+odometer_1);
         }
         catch (Exception ex)
         {
            Logging.Log.DebugException("Could not read odometer set #1. ", ex);
            // long.MaxValue marks a failed copy, and no combined 32-bit value can reach it.
            odometer_1 = long.MaxValue;
         }

         uint o2b3, o2b2, o2b1, o2b0;
         long odometer_2;
         try
         {
            o2b3 = gaugeReadEprom(0x43);
            o2b2 = gaugeReadEprom(0x44);
            o2b1 = gaugeReadEprom(0x45);
            o2b0 = gaugeReadEprom(0x46 + o2b2);
            
            odometer_2 = (uint)(o2b3 << 24);
            odometer_2 += (o2b2 << 16);
            odometer_2 += (o2b1 << 8);
            odometer_2 += o2b0;
            
            Logging.Log.Debug("Medallion Powersports odometer set_2 val="+odometer_2);
         }
         catch (Exception ex)
         {
            Logging.Log.DebugException("Could not read odometer set #2. ", ex);
            odometer_2 = long.MaxValue;
         }

         uint o3b3, o3b2, o3b1, o3b0;
         long odometer_3;
         try
         {
            o3b3 = gaugeReadEprom(0x86);
            o3b2 = gaugeReadEprom(0x87);
            o3b1 = gaugeReadEprom(0x88);
            o3b0 = gaugeReadEprom(0x89 + o3b2);
            
            odometer_3 = (uint)(o3b3 << 24);
            odometer_3 += (o3b2 << 16);
            odometer_3 += (o3b1 << 8);
            odometer_3 += o3b0;
            
            Logging.Log.Debug("Medallion Powersports odometer set_3 val="+odometer_3);
         }
         catch (Exception ex)
         {
            Logging.Log.DebugException("Could not read odometer set #3. ", ex);
            odometer_3 = long.MaxValue;
         }

         long val = long.MaxValue;

         // Voting works like this: any two equal copies that were read win. If all three differ,
         // the smallest wins, so a copy that failed never beats one that was read. If all three
         // reads fail, val stays long.MaxValue.
         if ((odometer_1 == odometer_2 || odometer_1 == odometer_3) && odometer_1 != long.MaxValue)
         {
            val = odometer_1;
         }
         else if (odometer_2 == odometer_3 && odometer_2 != long.MaxValue)
         {
            val = odometer_2;
         }
         else if(odometer_1 < odometer_2 && odometer_1 < odometer_3)
         {
            val = odometer_1;
         }
         else if (odometer_2 < odometer_1 && odometer_2 < odometer_3)
         {
            val = odometer_2;
         }
         else
         {
            // If copies 1 and 2 failed and copy 3 read 5000, both equality tests fail on the
            // MaxValue check and neither strict test holds, so 5000 is taken here.
            val = odometer_3;
         }

         // When all three reads failed, val is still long.MaxValue and null is returned.
         if (val == long.MaxValue)
         {
            Logging.Log.Debug("No valid odometer value read, returning null");
         }
         else
         {
            // Packs the result big-endian, so 100000 becomes 00 01 86 A0.
            rawResp = new byte[4];
            rawResp[0] = (byte)((val >> 24) & 0xFF);
            rawResp[1] = (byte)((val >> 16) & 0xFF);
            rawResp[2] = (byte)((val >> 8) & 0xFF);
            rawResp[3] = (byte)(val & 0xFF);
         }
         return rawResp;
      }

      #region Dataitem communications

      /// <summary>
      /// Each active item is refreshed only after its Interval in ms has passed. The refresh calls
      /// the DataItemDisplayAs method named by DisplayAsFunction through reflection, falling back
      /// to GetDataItemValue when no method has that name. A failing item is logged and the
      /// rest of the pass goes on.
      /// </summary>
      protected override void GetDataItemValues()
      {
         try
         {
            foreach (DataItemDescriptor item in _AllDataItems)
            {
               if (item.Active)
               {
                  TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - item.LastUpdated.Ticks);
                  if (ts.TotalMilliseconds > item.Interval)
                  {
                     // The type and a new instance are resolved again for each item that is due.
                     Type type = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
                     object obj = Activator.CreateInstance(type);
                     
                     // if display as function isn't in the descriptor table, use the base method
                     System.Reflection.MethodInfo method = type.GetMethod(item.DisplayAsFunction);
                     if (method == null)
                        method = type.GetMethod("GetDataItemValue");
                     
                     // invoke method...
                     try
                     {
                        method.Invoke(obj, new Object[] { this, item, false });
                     
                        // LastUpdated moves only after a successful invoke, so a failing item is
                        // tried again on the next pass instead of waiting a full interval.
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
            // Errors outside the per-item try, such as CreateInstance throwing when the type name
            // does not resolve, end the whole pass here.
            Logging.Log.ErrorException("Error in GetDataItemValues()", ex);
         }
      }
      #endregion

      #region 14229 ID Handling
      protected override void SetUniqueId(string id)
      {
         _uniqueId = id;
      }

      protected override string GetUniqueIdItem()
      {
         string s = null;
         try
         {
            int start, datalength;
            // Column 5 of the row gives the start, column 2 the length, and column 1 is passed to
            // Text. Any failure is logged and leaves s null.
            object[] parms = App.TheDataLayer.GetEcuIdRow(_uniqueItemReqId);
            if (!int.TryParse(parms[5].ToString(), out start))
               throw new FormatException("Start field invalid for ID=" + _uniqueItemReqId);
            if (!int.TryParse(parms[2].ToString(), out datalength))
               throw new FormatException("DataLength field invalid for ID=" + _uniqueItemReqId);

            // Start is decremented and clamped at zero, so 5 gives 4, and 1 or 0 give 0.
            start = (--start > 0 ? start : 0);
            s = new ECUIDItemDisplayAs().Text(_ecuid, parms[1].ToString(), start, datalength, 2, 300);
         }
         catch (Exception ex)
         {
            App.Log.ErrorException("Failed to get unique id item for ECU.", ex);
         }
         return s;
         }

      #endregion
      
      #endregion

      #region Powersports Gauge specific functions

      /// <summary>
      /// The payload is 0x03, then a second byte that differs per helper (0x00 here, 0x02 for the
      /// model number, 0x01 for the PIN), then the text with no padding or length limit. For
      /// example, "AB12" sends 03 00 41 42 31 32.
      /// </summary>
      private Iso14229Packet WritePartNumberPowersportsGauge(string pn)
      {
         Iso14229Packet resp = null;
         App.TheTool.SendAndWaitWithRetry(numRetries,() =>
            {
               byte[] payload = new byte[2 + pn.Length];
               payload[0] = 0x03;
               payload[1] = 0x00;
               // Encoding.ASCII turns characters outside ASCII into '?', keeping one byte per
               // character, so the bytes fill the 2 + pn.Length buffer exactly.
               Encoding.ASCII.GetBytes(pn).CopyTo(payload, 2);
               resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByLocalIdentifier, payload);
            });

         // if NAK...
         if (resp == null)
            ECUState = ECUStateEnum.ecustateNotConnected;
         else
         {
            if (resp.Service == Iso14229Service.NegativeAcknowlege)
            {
               string message = "WritePartNumberPowersportsGauge was NAKed with code " + resp.Packet[1].ToString("X2");
               Log.Error("Error in WritePartNumberPowersportsGauge " + message);
               // The negative response is logged and thrown, so callers get an exception instead
               // of a returned packet.
               throw new Exception(message);
            }
            // Any reply that is not a negative response sets ECUState to connected.
            ECUState = ECUStateEnum.ecustateConnected;
         }

         return resp;
      }

      /// <summary>
      /// Uses the same exchange as the part number helper, with second byte 0x02 and the model
      /// number text.
      /// </summary>
      private Iso14229Packet WriteModelNumberPowersportsGauge(string val)
      {
         Iso14229Packet resp = null;
         App.TheTool.SendAndWaitWithRetry(numRetries, () =>
         {
            byte[] payload = new byte[2 + val.Length];
            payload[0] = 0x03;
            payload[1] = 0x02;
            Encoding.ASCII.GetBytes(val).CopyTo(payload, 2);
            resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByLocalIdentifier, payload);
         });

         // if NAK...
         if (resp == null)
            ECUState = ECUStateEnum.ecustateNotConnected;
         else
         {
            if (resp.Service == Iso14229Service.NegativeAcknowlege)
            {
               string message = "WriteModelNumberPowersportsGauge was NAKed with code " + resp.Packet[1].ToString("X2");
               Log.Error("Error in WriteModelNumberPowersportsGauge " + message);
               throw new Exception(message);
            }
            ECUState = ECUStateEnum.ecustateConnected;
         }

         return resp;
      }

      /// <summary>
      /// Uses the same exchange as the part number helper, with second byte 0x01 and the PIN text.
      /// </summary>
      private Iso14229Packet WritePinPowersportsGauge(string val)
      {
         Iso14229Packet resp = null;
         App.TheTool.SendAndWaitWithRetry(numRetries, () =>
         {
            byte[] payload = new byte[2 + val.Length];
            payload[0] = 0x03;
            payload[1] = 0x01;
            Encoding.ASCII.GetBytes(val).CopyTo(payload, 2);
            resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteDataByLocalIdentifier, payload);
         });

         // if NAK...
         if (resp == null)
            ECUState = ECUStateEnum.ecustateNotConnected;
         else
         {
            if (resp.Service == Iso14229Service.NegativeAcknowlege)
            {
               string message = "WritePinPowersportsGauge was NAKed with code " + resp.Packet[1].ToString("X2");
               Log.Error("Error in WritePinPowersportsGauge " + message);
               throw new Exception(message);
            }
            ECUState = ECUStateEnum.ecustateConnected;
         }

         return resp;
      }

      /// <summary>
      /// Reads a single byte from the powersports gauge's EPROM memory via the read memory by address service. 
      /// </summary>
      /// <param name="address">The 16 bit location in EPROM from which to read the data.</param>
      /// <returns>The byte read from EPROM.</returns>
      private byte gaugeReadEprom(UInt32 address)
      {
          Iso14229Packet resp = null;
          App.TheTool.SendAndWaitWithRetry(numRetries, () => 
          {
             // The request holds the 16-bit address high byte first, followed by four 0xFF bytes,
             // and a null reply throws below.
             resp = Iso14229SendAndWait(1000, 0, Iso14229Service.ReadMemoryByAddress, new byte[] { (byte)(address >> 8), (byte)(address & 0xFF), 0xFF, 0xFF, 0xFF, 0xFF });
          });

          if (resp == null)
             throw new Exception("Read Gauge Eprom timed out.");

          // The value is taken from payload index 2 of the reply.
          return resp.Payload[2];
      }

      #endregion
         }
}
