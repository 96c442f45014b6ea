/*
 * Talks to a gauge over ISO 14229 on CAN. The constructor loads settings from the data layer and
 * subscribes to incoming device packets. InitializeECUProtocol then binds the protocol engine, the
 * default packet addressing and the reflash helper. Every EPROM access is one byte per request
 * through gaugeReadEprom and gaugeWriteEprom, and the block writes, the part and model number
 * calls and the odometer read are all built on these. The odometer is kept as three copies that
 * are voted into one four-byte big-endian value, while trouble codes, VIN writes and the new-ECU
 * check return fixed answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using static DealerDiagnosticSystem.Logging;

namespace DealerDiagnosticSystem.Models.ECU
{
   /// <summary>
   /// The two static flags report reflash support and no data writes for this gauge, and they can
   /// be read without an instance.
   /// </summary>
   public class ECU_Gauge_Medallion_Pixel : ECUBase, IDisposable
   {
      #region Public static properties
      public static readonly bool ReflashSupported = true;
      public static readonly bool WriteDataSupported = false;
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
      /// <summary>
      /// Each read asks _ecuid for a fresh list, so nothing is cached here.
      /// </summary>
      public override Dictionary<string, string> ECUIDs
      {
         get { return _ecuid.GetECUIDList(false, -1); }
      }

      public override string TypeName { get; set; }
      #endregion

      #region Constructors
      /// <summary>
      /// Only stores settings and subscribes to device data, and no request goes to the gauge here.
      /// Column 7 of the ECU info row must be convertible to an int, or construction throws.
      /// </summary>
      public ECU_Gauge_Medallion_Pixel(EngineType enginetype, int ecuDBIdentifier, int accessLevel, int srcaddr, int destaddr)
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
            // _lastHeardFrom is reset before the activity timer starts, so the first check, after
            // ECU_ACTIVITY_CHECK_FREQ, measures from now and not from an old tick count.
            _lastHeardFrom = Environment.TickCount;
            _activityTimer = new Timer(OnActivityTimer, null, ECU_ACTIVITY_CHECK_FREQ, ECU_ACTIVITY_CHECK_FREQ);
            // Binds the engine to CAN1 with 11-bit normal addressing, and ConfigureDefault sets
            // the same format and addresses as the packet default.
            Protocol = App.TheTool.Device.GetProtocolEngine<Iso14229Engine>(new Iso14229Engine.EngineStartup(SourceAddress, DestinationAddress, AddressFormat.Normal11bit, BusNumber.CAN1));
            Iso14229Packet.ConfigureDefault(AddressFormat.Normal11bit, SourceAddress, DestinationAddress);
            // The reflash helper is created last, so it exists only if the engine setup above did
            // not throw.
            _Reflash = new PixelGaugeIsoReflash(this);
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
              // Reads local identifier 0xF1 0xEF with a 2000 ms wait, and the 2 is passed through
              // as it stands. A thrown error is logged and leaves p null, which returns null
              // below.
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
          // key followed by the value. For example, "0AABC123" gives key 0x0A with value "ABC123",
          // and "1F" gives key 0x1F with an empty value.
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
                      // Add throws on a repeated key, and Convert.ToByte throws on non-hex digits.
                      // Either failure drops just that entry, unless strict is set, in which case
                      // it is rethrown.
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
      /// <summary>
      /// Always answers "INVALID", and no request is made.
      /// </summary>
      public override string CheckForNewValidECU()
      {
         return "INVALID";
      }

       /// <summary>
       /// VIN writes are not supported for this gauge and always report failure.
       /// </summary>
       public override bool WriteVIN(string vin)
      {
         return false;
      }

      public override bool WriteModelNumber(string modelnumber)
      {
         // The model number lives at EPROM 0x1412 and is read back as 0x11 bytes. The string is
         // cut or padded with spaces to that length before it is written.
         byte[] data = modelnumber.PadRight(0x11).StringToByteArray();
         Array.Resize(ref data, 0x11);
         // Each byte is written and read back. A mismatch or timeout throws out of this method, so
         // true is returned only after every byte has been written and verified.
         gaugeWriteEpromBlock(0x1412, data);
         return true;
      }

      public override bool WritePartNumber(string gaugePartNumber)
      {
         // Uses the same scheme as the model number, with an 8-byte field at 0x1400: "AB12" gets
         // four trailing spaces, and anything past 8 bytes is cut by the Resize below.
         byte[] data = gaugePartNumber.PadRight(0x08).StringToByteArray();
         Array.Resize(ref data, 0x08);
         gaugeWriteEpromBlock(0x1400, data);
         return true;
      }

       public string ReadModelNumber()
       {
           // Reads the 0x11-byte field as 17 single-byte read requests, and a timeout on any of
           // them throws.
           return gaugeReadEpromBlock(0x1412, 0x11).ConvertByteArrayToString();
       }

      public string ReadPartNumber()
      {
          // Eight single-byte reads from 0x1400, and a timeout on any of them throws.
          return gaugeReadEpromBlock(0x1400, 0x08).ConvertByteArrayToString();
      }
      #endregion

      public override bool ClearTroubleCodes()
      {
         // Reports success without sending anything to the gauge, and GetTroubleCodes below
         // likewise returns an empty list.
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
            throw new ArgumentException("Medallion Pixel Gauge data item requests are not yet supported.");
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
            
            Logging.Log.Debug("Medallion Pixel odometer set_1 val="+odometer_1);
         }
         catch (Exception ex)
         {
            Logging.Log.DebugException("Could not read odometer set #1. ", ex);
            // A failed copy is marked with long.MaxValue, which no combined 32-bit value can
            // reach, so it stays distinct from any real reading.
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
            
            Logging.Log.Debug("Medallion Pixel odometer set_2 val="+odometer_2);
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
            
            Logging.Log.Debug("Medallion Pixel odometer set_3 val="+odometer_3);
         }
         catch (Exception ex)
         {
            Logging.Log.DebugException("Could not read odometer set #3. ", ex);
            odometer_3 = long.MaxValue;
         }

         long val = long.MaxValue;

         // A copy that equals another wins. Otherwise the strictly smallest wins, and when none is
         // strictly smallest the third copy is used. For example, 1000, 1200, 1000 gives 1000 by
         // this first test, and 900, 1000, 1100 gives 900.
         if (odometer_1 == odometer_2 || odometer_1 == odometer_3)
         {
            val = odometer_1;
         }
         else if (odometer_2 == odometer_3)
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
            val = odometer_3;
         }

         // When the vote ends on long.MaxValue, rawResp stays null and null is returned.
         if (val == long.MaxValue)
         {
            Logging.Log.Debug("No valid odometer value read, returning null");
         }
         else
         {
            // Packs the result big-endian, so 100000 becomes 00 01 86 A0, the same byte order the
            // copies were read in.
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
      /// An active item is refreshed once more than Interval ms have passed since LastUpdated. The
      /// refresh calls the DataItemDisplayAs method named by DisplayAsFunction through reflection,
      /// with GetDataItemValue as the fallback, passing this ECU, the item and false.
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

      #region Pixel Gauge specific functions

      private void gaugeWriteEpromBlock(UInt32 address, byte[] data)
      {
          // Writes data[i] to address + i, one verified byte at a time. A failure partway through
          // leaves the earlier bytes already written.
          for (UInt32 i = 0; i < data.Length; i++)
          {
              gaugeWriteEprom(address + i, data[i], true); 
          }
      }

      /// <summary>
      /// With validate set, the same address is read back, and a differing byte throws.
      /// </summary>
      private void gaugeWriteEprom(UInt32 address, byte value, bool validate)
      {
          gaugeWriteEprom(address, value);
          if (validate)
          {
              if (gaugeReadEprom(address) != value)
                  throw new Exception("Write Gauge Eprom failed readback validation.");
          }
      }

      private void gaugeWriteEprom(UInt32 address, byte value)
      {
          Iso14229Packet resp = null;
          App.TheTool.SendAndWaitWithRetry(numRetries,
              () =>
              {
                  // The payload is the address high byte, then the low byte, the value, and three
                  // 0xFF fill bytes. Only the low 16 bits of address are sent.
                  resp = Iso14229SendAndWait(1000, 0, Iso14229Service.WriteMemoryByAddress,
                      new byte[] { (byte)(address >> 8), (byte)(address & 0xFF), value, 0xFF, 0xFF, 0xFF });
              });
          // A null response throws, so callers never go on after an unanswered write.
          if (resp == null)
              throw new Exception("Write Gauge Eprom timed out.");
      }

      /// <summary>
      /// Reads a single byte from the gauge's EPROM memory via the read memory by address service. 
      /// </summary>
      /// <param name="address">The 16 bit location in EPROM from which to read the data.</param>
      /// <returns>The byte read from EPROM.</returns>
      private byte gaugeReadEprom(UInt32 address)
      {
          Iso14229Packet resp = null;
          App.TheTool.SendAndWaitWithRetry(numRetries, () => 
          {
             // The request holds the 16-bit address high byte first, followed by four 0xFF bytes.
             resp = Iso14229SendAndWait(1000, 0, Iso14229Service.ReadMemoryByAddress, new byte[] { (byte)(address >> 8), (byte)(address & 0xFF), 0xFF, 0xFF, 0xFF, 0xFF });
          });

          if (resp == null)
             throw new Exception("Read Gauge Eprom timed out.");

          // The value is taken from payload index 2 of the reply.
          return resp.Payload[2];
      }

      private byte[] gaugeReadEpromBlock(UInt32 address, UInt32 size)
      {
          // Reads size bytes starting at address, one request each. A timeout on any byte throws,
          // and the bytes already read are discarded.
          byte[] data = new byte[size];
          for (UInt32 i = 0; i < size; i++)
          {
              data[(int)i] = gaugeReadEprom(address + i);
          }
          return data;
      }

      #endregion
   }
}
