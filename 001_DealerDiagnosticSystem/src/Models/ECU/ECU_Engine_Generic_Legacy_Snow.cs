using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols.Keyword2000;
using Service = PRIVIVAN.DNL2.Core.Protocols.Keyword2000.Service;
using Logging = DealerDiagnosticSystem.Logging;

namespace DealerDiagnosticSystem.Models.ECU
{
  /// <summary>
  /// Keyword 2000 engine ECU for older snowmobile units. Data items are read one local identifier
  /// at a time, and replies are cached briefly per address.
  /// </summary>
  public class ECU_Engine_Generic_Legacy_Snow : ECUBase, IDisposable
  {

    /// <summary>
    /// Zero retries means SendAndWaitWithRetry makes a single attempt wherever this constant is
    /// passed.
    /// </summary>
    public const int numRetries = 0;
    public const int timeout = 250;
    public static readonly bool ReflashSupported = false;
    public static readonly bool WriteDataSupported = false;

    public override Dictionary<String, String> ECUIDs
    {
        get { return _ecuid.GetECUIDList(false, -1); }
    }

    public override string TypeName { get; set; }

    class CachedLocalIdItem
    {
      public Keyword2000Packet packet;
      public int tickcount;

      public CachedLocalIdItem()
      {
      }
      public CachedLocalIdItem(Keyword2000Packet dataPacket, int timestamp)
      {
        packet = dataPacket;
        tickcount = timestamp;
      }
    }

    /// <summary>
    /// Keyed by local identifier address. Each entry holds the last reply and the
    /// Environment.TickCount when it was received.
    /// </summary>
    Dictionary<int, CachedLocalIdItem> readByLocalIdCache = new Dictionary<int, CachedLocalIdItem>(10);

    public ECU_Engine_Generic_Legacy_Snow(EngineType enginetype, int ecuDBIdentifier, int accessLevel, int srcaddr, int destaddr)
    {
      _ecuid = new ECUID(this);

      SourceAddress = srcaddr;
      DestinationAddress = destaddr;

      EngineType = enginetype;
      AccessLevel = accessLevel;
      ECUDBIdentifier = ecuDBIdentifier;
      _AllDataItems = new DataItemsCollection(ecuDBIdentifier, accessLevel);
      _TestDataItems = null;
      _FreezeFrameItems = new FreezeFrameItemsCollection(ecuDBIdentifier, accessLevel);
      _HistoricalDataItems = new HistoricalDataItemsCollection(ecuDBIdentifier, accessLevel);
      ECUState = ECUStateEnum.ecustateUnknown;
      DataUpdateSuspended = false;
      Description = App.TheDataLayer.GetECUApplicationDescription(ECUDBIdentifier);
      IconFilename = App.TheDataLayer.GetECUApplicationIconFilename(ECUDBIdentifier);

      // Column 7 of the ECU info row holds the id-table row used later by GetUniqueIdItem.
      _uniqueItemReqId = System.Convert.ToInt32(((object[])App.TheDataLayer.GetEcuInfo(ecuDBIdentifier))[7]);
      _ecuDbId = ecuDBIdentifier;
      _application = ECUApplicationEnum.ecuEngine;

      // Subscribes to the shared device, so this object receives every DataReceived event until
      // the handler is removed.
      Tool.Instance.Device.DataReceived += this.Device_DataReceived;
    }

    public override void InitializeECUProtocol()
    {
      try
      {
        _lastHeardFrom = Environment.TickCount;
        _activityTimer = new Timer(OnActivityTimer, null, ECU_ACTIVITY_CHECK_FREQ, ECU_ACTIVITY_CHECK_FREQ);

        // For legacy at this point, do not support ethernet comm
        Protocol = App.TheTool.Device.GetProtocolEngine<Keyword2000Engine>(
          new Keyword2000Engine.EngineStartup(SourceAddress, DestinationAddress, MessageFormat.NoAddressInformation));

        Keyword2000Packet.ConfigureDefault(MessageFormat.NoAddressInformation,
                                           SourceAddress, DestinationAddress);
        GetKeyword2000IdBlock(false);
      }
      catch (Exception ex)
      {
        // A NullReferenceException is treated as no communication and logged at debug level only.
        // Other errors are logged as errors, and none of them propagate.
        if (ex.GetType() == typeof(NullReferenceException))
        {
          Logging.Log.Debug("No comm ECU_Engine_Weldetor_Legacy_Snow.InitializeECUProtocol");
        }
        else
        {
          Logging.Log.ErrorException(
            "Error in InitializeECUProtocol() KW2000.", ex);
        }
      }
    }


    public Dictionary<byte, string> GetKeyword2000IdBlock(bool strict)
    {
      Keyword2000Packet resp = null;
      try
      {
        // Try up to defaultRetries to get a valid response
        App.TheTool.SendAndWaitWithRetry(numRetries, () =>
        {
          // Identification request for id block 0x9A, with a 2000 ms timeout.
          resp = Keyword2000SendAndWait(2000, 2, Service.ECUID,
                                      new byte[] { 0x9A });
        });
      }
      catch (Exception ex)
      {
        Logging.Log.DebugException("Error in GetKeyword2000IdBlock(). ", ex);
      }
      // The reply is parsed only when it has at least 3 bytes, because the first two bytes are
      // skipped before the text is decoded.
      if (resp != null && resp.Payload.Length >= 3)
      {
        byte[] data = new byte[resp.Payload.Length];
        Array.Copy(resp.Payload, 0, data, 0, resp.Payload.Length);
        var idBlocks = new Dictionary<byte, string>();
        // The text is a '|' separated list. Each entry is two hex digits giving an id, followed by
        // its value; for example "1AXYZ" gives key 0x1A with value "XYZ".
        var ids = data.ConvertByteArrayToString(2, data.Length - 2).Split(new[] { '|' });
        foreach (var s in ids)
        {
          try
          {
            if (s.Length >= 2)
            {
              var pidStr = s.Substring(0, 2);
              var value = s.Substring(2, s.Length - 2);
              var pid = System.Convert.ToByte(pidStr, 16);
              // A repeated id makes Add throw; outside strict mode that entry is skipped and the
              // first value is kept.
              idBlocks.Add(pid, value);
            }
          }
          catch (Exception ex)
          {
            if (strict == true)
              throw ex;
          }
        }
        return idBlocks;
      }
      return null;
    }


    /// <summary>
    /// Return VIN from 15 byte ID Block
    /// </summary>
    public override string LookForVIN()
    {
      return _ecuid.LookForVIN();
    }

    /// <summary>
    /// Return model number from 15 byte ID block
    /// </summary>
    public override string LookForModelNumber()
    {
      return _ecuid.LookForModelNumber();
    }

    public override string CheckForNewValidECU()
    {
      return "INVALID";
    }

    public override bool RunOutputStateTest(int param1, int param2, int param3, int param4)
    {
      bool ret = false;
      try
      {
        Keyword2000Packet resp = Keyword2000SendAndWait(1000, 0, Service.IoControlByLocalId,
                                                             new byte[] { (byte)param1, (byte)param2, (byte)param3, (byte)param4, 0x00 });
        // Success is decided only by the first payload byte being zero. A null reply throws, is
        // logged, and returns false.
        if (resp.Payload[0] == 0)
        {
          return true;
        }
      }
      catch (Exception ex)
      {
        Logging.Log.ErrorException("Error in RunOutputStateTest()", ex);
        ret = false;
      }
      return ret;
    }


    public override bool SupportsHistoricalData()
    {
      if (HistoricalDataItems != null && HistoricalDataItems.Count > 0)
        return true;
      return false;
    }

    
    public override bool ClearTroubleCodes()
    {
      bool ret = false;
      try
      {
        // Returns true only when a reply arrived and no exception was thrown.
        ret = ClearKeyword2000Codes() != null;
      }
      catch (Exception ex)
      {
        Logging.Log.ErrorException("Error in ClearTroubleCodes()", ex);
        ret = false;
      }
      return ret;
    }


    /// <summary>
    /// No tests for this engine at this time
    /// </summary>
    protected override void GetTestInfo()
    {
    }

    
    /// <summary>
    /// Request trouble codes from the ECU
    /// </summary>
    public override List<TroubleCode> GetTroubleCodes()
    {
      try
      {
        Logging.Log.Debug("GetTroubleCodes()");
        Keyword2000Packet packet = ReadDtcInformation();
        Logging.Log.Debug("GetTroubleCodes() resp=" + packet);
        if (packet != null)
        {
          Logging.Log.Debug("GetTroubleCodes() resp not null, resp.length=" + packet.ToString().Length);
        }
        else
        {
          Logging.Log.Debug("GetTroubleCodes() resp is null");
        }
        // A null packet gives a null list, and it replaces the previous codes.
        if (packet == null || packet.Service != Service.NegativeAcknowlege)
          _TroubleCodes = parseCodes(packet);
      }
      catch (Exception ex)
      {
        Logging.Log.ErrorException("Error in GetTroubleCodes(). ", ex);
      }
      return _TroubleCodes;
    }

    private Keyword2000Packet ReadDtcInformation()
    {
      Keyword2000Packet resp = null;

      try
      {
        // Try up to defaultRetries to get a valid response
        App.TheTool.SendAndWaitWithRetry(2, () =>
        {
          // Up to two retries. Each attempt waits 1000 ms for the trouble codes read.
          resp = Keyword2000SendAndWait(1000, 0, Service.ReadDiagnosticTroubleCodesByStatus,
                                      new byte[] { 0x00, 0x00, 0x00 });
        });
      }
      catch (Exception ex)
      {
        Logging.Log.DebugException("Error in Keyword2000Engine ReadDtcInformation(). Exception ", ex);
      }
      
      // NAK code 0x78 means the ECU is still busy with the request. It is treated as a live
      // connection rather than as an error.
      if (resp != null && resp.Service == Service.NegativeAcknowlege)
      {
        if (resp.Service != Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
        {
          // The logged code comes from Packet[1], while the check above uses Payload[1], so the
          // two can be different bytes.
          string msg = "ReadDtcInformation was NAKed with code " + resp.Packet[1].ToString("X2");
          Logging.Log.Error("Error in Keyword2000Engine ReadDtcInformation(). " + msg);
          throw new Exception(msg);
        }
        else
        {
          ECUState = ECUStateEnum.ecustateConnected;
        }
      }
      Logging.Log.Debug("ReadDtcInformation resp="+resp);
      return resp;
    }

    private Keyword2000Packet ClearKeyword2000Codes()
    {
      Keyword2000Packet resp = null;
      try
      {
        // Try up to defaultRetries to get a valid response
        App.TheTool.SendAndWaitWithRetry(numRetries, () =>
        {
          resp = Keyword2000SendAndWait(2000, 0, Service.ClearDiagnosticInformation,
                                      new byte[] { 0x00, 0x00 });
        });
      }
      catch (Exception ex)
      {
        Logging.Log.DebugException("Error in ClearKeyword2000Codes(). ", ex);
      }
      if (resp != null)
      {
        if (resp.Service == Service.NegativeAcknowlege) // if we got a NAK in response to our request for DTC's
        {
          // Any NAK other than 0x78 aborts with an exception. A 0x78 NAK is returned to the caller
          // as is.
          if (resp.Service != Service.NegativeAcknowlege || resp.Payload[1] != 0x78)
          {
            string msg = "ReadDtcInformation was NAKed with code " + resp.Packet[1].ToString("X2");
            Logging.Log.Error("Error in Keyword2000Packet ClearDiagnosticInformation " + msg);
            throw new Exception(msg);
          }
        }
      }
      return resp;
    }

    
    /// <summary>
    /// Decode a list of trouble codes from a message packet returned by the ECU
    /// </summary>
    private List<TroubleCode> parseCodes(IPacket resp)
    {
      if (resp == null) return null;

      List<TroubleCode> tc = new List<TroubleCode>();
      {
        // Codes take 3 bytes each, starting after the first payload byte. A trailing group shorter
        // than 3 bytes is ignored; for example, a 7-byte payload yields codes at offsets 1 and 4.
        for (int i = 1; i <= resp.Payload.Length - 3; i += 3)
        {
          TroubleCode dtc = new TroubleCode(i, resp.Payload, this);
          tc.Add(dtc);
        }
      }
      return tc;
    }
    
    /// <summary>
    ///  Called to get a data item value.
    /// </summary>
    public override byte[] RequestDataItem(DataItemDescriptor item)
    {
      byte[] result = null;

      if (item.Broadcast)
        throw new Exception ("Broadcast items not supported for Keyword2000Engine");

      App.TheTool.SendAndWaitWithRetry(numRetries, () => { Keyword2000Packet resp = null;
            try
            {
                CachedLocalIdItem cachedLocalId;
                // Several data items can share one local identifier, so a reply younger than 100
                // ms is reused to avoid a second bus request.
                if (readByLocalIdCache.TryGetValue(item.Address, out cachedLocalId))
                {
                  //check if the cached value is not old - check if < 100msecs
                  //if old update the cache - read SID 21
                  if (Math.Abs(Environment.TickCount - cachedLocalId.tickcount) < 100)
                  {
                    resp = cachedLocalId.packet;
                  }
                  else {
                    resp = Keyword2000SendAndWait(timeout, 0, Service.ReadDataByLocalId,
                              new byte[] { (byte)item.Address });
                    if (resp != null)
                      readByLocalIdCache[item.Address] = new CachedLocalIdItem(resp, Environment.TickCount);
                  }
                }
                else {
                  resp = Keyword2000SendAndWait(timeout, 0, Service.ReadDataByLocalId,
                        new byte[] { (byte)item.Address });
                  if (resp != null)
                    readByLocalIdCache[item.Address] = new CachedLocalIdItem(resp, Environment.TickCount);
                }
            }
            catch (Exception ex)
            {
              Logging.Log.DebugException("Error in Keyword2000 RequestDataItem(). ", ex);
            }

          if (resp != null)
          {
            // The first payload byte echoes the requested identifier. A mismatch or a reply with
            // no data bytes is rejected, and the echo byte is stripped from the result.
            if (resp.Payload.Length < 2 || resp.Payload[0] != (byte)item.Address)
            {
              result = null; // invalid response (somehow isn't for the address we asked for)
            }
            else
            {
              result = new byte[resp.Payload.Length - 1];
              Array.Copy(resp.Payload, 1, result, 0, resp.Payload.Length - 1);
            }
          }
        });
      return result;
    }

    /// <summary>
    ///  Called to get a historical data item value.
    /// </summary>
    public override byte[] RequestHistoricalDataItem(HistoricalDataItem item)
    {
      byte[] result = null;
      if (item.Broadcast)
        throw new Exception("Broadcast items not supported for Keyword2000Engine");

      App.TheTool.SendAndWaitWithRetry(numRetries, () =>
      {
        Keyword2000Packet resp = null;
        try
        {
            CachedLocalIdItem cachedLocalId;
            // The same cache as live data is used, so live and historical items at the same
            // address share replies.
            if (readByLocalIdCache.TryGetValue(item.Address, out cachedLocalId))
            {
              //check if the cached value is not old - check if < 100msecs
              //if old update the cache - read SID 21
              if (Math.Abs(Environment.TickCount - cachedLocalId.tickcount) < 100)
              {
                resp = cachedLocalId.packet;
              }
              else
              {
                resp = Keyword2000SendAndWait(timeout, 0, Service.ReadDataByLocalId,
                          new byte[] { (byte)item.Address });
                if (resp != null)
                  readByLocalIdCache[item.Address] = new CachedLocalIdItem(resp, Environment.TickCount);
              }
            }
            else
            {
              resp = Keyword2000SendAndWait(timeout, 0, Service.ReadDataByLocalId,
                    new byte[] { (byte)item.Address });
              if (resp != null)
                readByLocalIdCache[item.Address] = new CachedLocalIdItem(resp, Environment.TickCount);
            }
        }
        catch (Exception ex)
        {
          Logging.Log.DebugException("Error in Keyword2000 RequestDataItem(). ", ex);
        }

        if (resp != null)
        {
          if (resp.Payload.Length < 2 || resp.Payload[0] != (byte)item.Address)
          {
            result = null; // invalid response (somehow isn't for the address we asked for)
          }
          else
          {
            result = new byte[resp.Payload.Length - 1];
            Array.Copy(resp.Payload, 1, result, 0, resp.Payload.Length - 1);
          }
        }
      });
      return result;
    }

    
    /// <summary>
    /// Retrieve the live data stream and fill in the corresponding DataItem values. 
    /// </summary>

    protected override void GetDataItemValues()
    {
      try
      {
        foreach (var item in _AllDataItems) // check each data item
        {
          if (item.Active) // if the data item is selected to be retrieved
          {
            // Items are polled only once their own Interval in milliseconds has passed since the
            // last update.
            var span = new TimeSpan(DateTime.Now.Ticks - item.LastUpdated.Ticks); // get the last time data item was retrieved
            if (span.TotalMilliseconds > item.Interval) // if its time to get an update...
            {
              // Get and convert the value for each data item based on its display function and conversion function
              // passing in the supported interface being used to communicate with the ECU
              Type t = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
              object da = Activator.CreateInstance(t);
              // An unknown or empty DisplayAsFunction falls back to a plain value read.
              MethodInfo m = t.GetMethod(item.DisplayAsFunction);
              if (m == null)
                m = t.GetMethod("GetDataItemValue");
              // throwException is false, so a failed read shows "--" and does not stop the loop.
              // An exception that still escapes is logged; the rest of the pass goes on.
              try
              {
                m.Invoke(da, new object[] { this, item, false } );
                // LastUpdated is stamped only after the read, so a slow read delays the item's next
                // poll.
                item.LastUpdated = DateTime.Now; // mark the update time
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
    /// For Historical Data items
    /// </summary>

    protected override void GetHistoricalDataItemValues()
    {
      try
      {
        foreach (var item in HistoricalDataItems) // check each data item
        {
          if (item.Active) // if the data item is selected to be retrieved
          {
            var span = new TimeSpan(DateTime.Now.Ticks - item.LastUpdated.Ticks); // get the last time data item was retrieved
            if (span.TotalMilliseconds > item.Interval) // if its time to get an update...
            {
              // Get and convert the value for each data item based on its display function and conversion function
              // passing in the supported interface being used to communicate with the ECU
              Type t = Type.GetType("DealerDiagnosticSystem.Models.ECU.HistoricalDataItemDisplayAs");
              object da = Activator.CreateInstance(t);
              MethodInfo m = t.GetMethod(item.DisplayAsFunction);
              if (m == null)
                m = t.GetMethod("GetDataItemValue");
              try
              {
                m.Invoke(da, new object[] { this, item, false } );
                item.LastUpdated = DateTime.Now; // mark the update time
              }
              catch (Exception iex)
              {
                Logging.Log.ErrorException("Error in GetHistoricalDataItemValues()", iex);
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        Logging.Log.ErrorException("Error in GetHistoricalDataItemValues()", ex);
      }
    }

    #region UNIQUE_ID

    protected override void SetUniqueId(String id)
    {
      _uniqueId =  id;
    }
    /// <summary>
    /// Get unique id item
    /// </summary>
    protected override String GetUniqueIdItem()
    {
      try
      {
        object[] row = App.TheDataLayer.GetEcuIdRow(_uniqueItemReqId);
        int start;
        if (!Int32.TryParse(row[5].ToString(), out start))
          throw new FormatException("Start field invalid for ID=" + _uniqueItemReqId);
        int length;
        if (!Int32.TryParse(row[2].ToString(), out length))
          throw new FormatException("DataLength field invalid for ID=" + _uniqueItemReqId);
        // Start is stored 1-based and converted to a 0-based offset. Zero or negative values are
        // clamped to 0.
        start = (start > 0) ? start - 1 : 0;
        return new ECUIDItemDisplayAs().Text(_ecuid, row[1].ToString(), start, length, 2, 300);
      }
      catch (Exception ex)
      {
        App.Log.ErrorException("Failed to get unique id item for ECU.", ex);
        return null;
      }
    }
    #endregion UNIQUE_ID
  }
}
