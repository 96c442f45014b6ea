/*
 * Drives a legacy gauge module over ISO 15765 on CAN. The constructor loads addresses,
 * descriptions and the unique-ID request row from the data layer and subscribes to the tool's
 * DataReceived event. InitializeECUProtocol must then be called to bind the protocol engine and
 * start the activity timer. Data items are read only as broadcast CAN frames, and requested items
 * throw. Model and part numbers live in EEPROM and are read and written one byte per request, with
 * every written byte read back and compared.
 */
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso15765;
using System;
using System.Collections.Generic;
using System.Threading;
namespace DealerDiagnosticSystem.Models.ECU
{
    using static DealerDiagnosticSystem.Logging;
    public class ECU_Gauge_Medallion_Legacy : ECUBase, IDisposable
    {
        /// <summary>
        /// Zero is passed both to the outer retry wrapper and to the inner send, so this one
        /// constant sets the retry count for every request in this class.
        /// </summary>
        public const int numRetries = 0;
        /// <summary>
        /// Milliseconds to wait for a broadcast data frame; the EEPROM reads and writes wait 1000
        /// ms instead.
        /// </summary>
        public const int timeout = 250;
        public static readonly bool ReflashSupported = false;
        public static readonly bool WriteDataSupported = true;

        public override Dictionary<string, string> ECUIDs
        {
            get
            {
                // Delegates to the ECUID helper created in the constructor.
                return _ecuid.GetECUIDList(false, -1);
            }
        }
        public override string TypeName
        {
            get;
            set;
        }

        public ECU_Gauge_Medallion_Legacy(EngineType enginetype, int ecuDBIdentifier, int accessLevel, int srcaddr, int destaddr)
        {
            _ecuid = new ECUID(this);

            // The bus is set to -1, a value outside the named values, and the protocol setup binds
            // to BusNumber.CAN1.
            _canbus = (BusNumber)(-1);
            SourceAddress = srcaddr;
            DestinationAddress = destaddr;
            EngineType = enginetype;
            AccessLevel = accessLevel;
            ECUDBIdentifier = ecuDBIdentifier;
            _AllDataItems = new DataItemsCollection(ecuDBIdentifier, accessLevel);

            _TestDataItems = null;

            ECUState = ECUStateEnum.ecustateUnknown;
            DataUpdateSuspended = false;
            Description = App.TheDataLayer.GetECUApplicationDescription(ECUDBIdentifier);
            IconFilename = App.TheDataLayer.GetECUApplicationIconFilename(ECUDBIdentifier);

            _canId = App.TheDataLayer.GetCanId(ecuDBIdentifier);
            // Field 7 of the ECU info row is the ID-row key that GetUniqueIdItem looks up later; a
            // value that can't be converted to an integer makes the constructor throw.
            _uniqueItemReqId = Convert.ToInt32(((object[])App.TheDataLayer.GetEcuInfo(ecuDBIdentifier))[7]);
            _ecuDbId = ecuDBIdentifier;

            _application = ECUApplicationEnum.ecuGauge;

            ((IComLink)Tool.Instance.Device).DataReceived += Device_DataReceived;

        }


        public override void InitializeECUProtocol()
        {
            try
            {
                // Binds to CAN1 with normal 11-bit addressing, using the source and destination
                // addresses set in the constructor.
                Protocol = ((IComLink)App.TheTool.Device).GetProtocolEngine<Iso15765Engine>((IEngineStartup)new Iso15765Engine.EngineStartup(this.SourceAddress, this.DestinationAddress, AddressFormat.Normal11bit, BusNumber.CAN1));
                Iso15765Packet.ConfigureDefault(AddressFormat.Normal11bit, this.SourceAddress, this.DestinationAddress);
            }
            catch (Exception ex)
            {
                // A NullReferenceException is treated as no communication and logged at debug
                // level; other errors are logged as errors. Neither is rethrown, so the activity
                // timer below still starts.
                if (ex.GetType() == typeof(NullReferenceException))
                {
                    Log.Debug("No comm ECU_Gauge_Medallion_Legacy.InitializeECUProtocol");
                }
                else
                {
                    Log.ErrorException("Error in InitializeECUProtocol() Iso15765.", ex);
                }
            }
            // Resets the last-heard time so the activity check measures from now;
            // ECU_ACTIVITY_CHECK_FREQ serves as both the first delay and the period.
            _lastHeardFrom = Environment.TickCount;
            _activityTimer = new Timer(OnActivityTimer, null, ECU_ACTIVITY_CHECK_FREQ, ECU_ACTIVITY_CHECK_FREQ);
        }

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
            // This ECU never reports itself as a new valid ECU.
            return "INVALID";
        }

        public override byte[] RequestDataItem(DataItemDescriptor item)
        {
            byte[] response = null;
            // For a broadcast item, the item's address goes to CANSendAndWait with no data. The
            // received payload is copied into a new array, and null is returned when no frame
            // arrives or the send throws.
            if (item.Broadcast)
            {
                CANPacket rs = null;
                try
                {
                    App.TheTool.SendAndWaitWithRetry(numRetries, () => //will retry timeout only (not null response)
                        {
                            rs = CANSendAndWait(timeout, numRetries, null, item.Address);//each retry tacked on extra timeout, so pass zero retries through
                        }
                    );
                }
                catch (Exception ex)
                {
                    Log.DebugException("Error in Iso15765 RequestDataItem() CAN packet. ", ex);
                }
                if (rs != null)
                {
                    response = new byte[rs.Payload.Length];
                    Array.Copy(rs.Payload, 0, response, 0, rs.Payload.Length);
                }
            }
            else
            {
                // Items that are not broadcast are rejected outright, because no request path
                // exists for them.
                throw new ArgumentException("Medallion Legacy Gauge does not support requested items.");
            }
            return response;
        }

        public override bool ClearTroubleCodes()
        {
            // No trouble codes are kept, so this reports success without sending anything.
            return true;
        }

        public override bool WriteModelNumber(String modelnumber)
        {
            // The model number starts at 0xBF and is read back as 17 bytes. The data is cut or
            // padded with spaces to exactly that length before it is written.
            byte[] data = modelnumber.PadRight(17).StringToByteArray();
            Array.Resize(ref data, 17);
            // Bytes are written and verified one at a time. If a timeout or readback mismatch
            // happens partway, the earlier bytes stay written and the exception escapes, so true
            // is returned only after all 17 bytes succeed.
            gaugeWriteEpromBlock(0xBF, data);
            return true;
        }

        public override bool WritePartNumber(String gaugePartNumber)
        {
            // The part number starts at 0xAC and is read back as 8 bytes. The data is cut or padded
            // with spaces to exactly that length before it is written.
            byte[] data = gaugePartNumber.PadRight(8).StringToByteArray();
            Array.Resize(ref data, 8);
            // As with the model number, a failure partway leaves the earlier bytes written and
            // throws.
            gaugeWriteEpromBlock(0xAC, data);
            return true;
        }

        public String ReadModelNumber()
        {
            // Takes 17 separate read requests, and a timeout on any one of them throws.
            return gaugeReadEpromBlock(0xBF, 17).ConvertByteArrayToString();
        }

        public String ReadPartNumber()
        {
            return gaugeReadEpromBlock(0xAC, 8).ConvertByteArrayToString();
        }


        protected override void GetTestInfo()
        {

        }

        public override List<TroubleCode> GetTroubleCodes()
        {
            return new List<TroubleCode>();
        }

        protected override void GetDataItemValues()
        {
            try
            {
                foreach (DataItemDescriptor item in this._AllDataItems)
                {
                    if (item.Active)
                    {
                        // The item is refreshed only when more than Interval milliseconds have
                        // passed since its last update. LastUpdated is set only after a successful
                        // invoke, so an item that fails is tried again on the next pass.
                        TimeSpan delta = new TimeSpan(DateTime.Now.Ticks - item.LastUpdated.Ticks);
                        if (delta.TotalMilliseconds > item.Interval)
                        {
                            // Resolves DataItemDisplayAs by name and creates a new instance for
                            // each item that is due. The method named by DisplayAsFunction is
                            // used, with GetDataItemValue as the fallback, and it is called with
                            // this ECU, the item and false.
                            Type displayType = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
                            object obj = Activator.CreateInstance(displayType);
                            System.Reflection.MethodInfo methodInfo = displayType.GetMethod(item.DisplayAsFunction);
                            if (methodInfo == null)
                            {
                                methodInfo = displayType.GetMethod("GetDataItemValue");
                            }
                            // A failing item is logged; the rest of the pass goes on.
                            try
                            {
                                methodInfo.Invoke(obj, new object[] { this, item, false });
                                item.LastUpdated = DateTime.Now;
                            }
                            catch (Exception iex)
                            {
                                Log.ErrorException("Error in GetDataItemValues()", iex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorException("Error in GetDataItemValues()", ex);
            }
        }

        protected override void SetUniqueId(String id)
        {
            _uniqueId = id;
        }

        protected override String GetUniqueIdItem()
        {
            try
            {
                object[] reqid_row = App.TheDataLayer.GetEcuIdRow(_uniqueItemReqId);

                int start;
                // The ID row supplies the start from field 5, the length from field 2, and the
                // value passed to Text from field 1.
                if (!int.TryParse(reqid_row[5].ToString(), out start))
                {
                    throw new FormatException("Start field invalid for ID=" + _uniqueItemReqId);
                }

                int resultslen;
                if (!int.TryParse(reqid_row[2].ToString(), out resultslen))
                {
                    throw new FormatException("DataLength field invalid for ID=" + _uniqueItemReqId);
                }

                //uniqueid is 1-based, payload offset is 0, so we "normalize" our uniqueid start
                start = start > 0 ? start - 1 : 0;

                string result;
                result = new ECUIDItemDisplayAs().Text(this._ecuid, reqid_row[1].ToString(), start, resultslen, 2, 300);

                return result;
            }
            catch (Exception e)
            {
                App.Log.ErrorException("Failed to get unique id item for ECU.", e);
            }
            // Any failure, including a bad row field, is logged and gives null.
            return null;
        }

        private void gaugeWriteEpromBlock(uint address, byte[] data)
        {
            // Writes to consecutive addresses; for example, an 8-byte part number at 0xAC covers
            // 0xAC through 0xB3.
            for (uint i = 0; i < data.Length; i++)
            {
                gaugeWriteEprom(address + i, data[i], true);
            }
        }

        private void gaugeWriteEprom(uint address, byte value, bool validate)
        {
            gaugeWriteEprom(address, value);
            // With validate set, the byte is read back right after the write, and a mismatch
            // throws.
            if (validate == true && gaugeReadEprom(address) != value)
            {
                throw new Exception("Write Gauge Eprom failed readback validation.");
            }
        }

        private void gaugeWriteEprom(uint address, byte value)
        {
            Iso15765Packet resp = null;
            App.TheTool.SendAndWaitWithRetry(numRetries, () => //will retry timeout only (not null response)
                {
                    // The request carries the high and low address bytes, the value, and three
                    // 0xFF fill bytes. Only the low 16 bits of the address are sent.
                    resp = Iso15765SendAndWait(1000, numRetries, Iso15765Service.WriteMemoryByAddress, new byte[] { (byte)(address >> 8), (byte)(address & 0xFF), value, 0xFF, 0xFF, 0xFF });//each retry tacked on extra timeout, so pass zero retries through
                });
            // A null response after the wrapper means no reply came, and this is raised as an
            // exception rather than ignored.
            if (resp == null)
            {
                throw new Exception("Write Gauge Eprom timed out.");
            }
        }

        private Byte gaugeReadEprom(uint address)
        {
            Iso15765Packet resp = null;
            App.TheTool.SendAndWaitWithRetry(numRetries, () => //will retry timeout only (not null response)
                {
                    // Same layout as the write request, with 0xFF in the value position.
                    resp = Iso15765SendAndWait(1000, numRetries, Iso15765Service.ReadMemoryByAddress, new byte[] { (byte)(address >> 8), (byte)(address & 0xFF), 0xFF, 0xFF, 0xFF, 0xFF });//each retry tacked on extra timeout, so pass zero retries through
                });
            if (resp == null)
            {
                throw new Exception("Read Gauge Eprom timed out.");
            }

            // The stored byte is taken from payload index 2.
            return resp.Payload[2];
        }

        private Byte[] gaugeReadEpromBlock(uint address, uint size)
        {
            Byte[] data = new Byte[size];
            for (uint i = 0; i < size; i++)
            {
                // One round trip per byte, each waiting up to 1000 ms, so a 17-byte read can take
                // up to 17 seconds when the gauge is slow.
                data[i] = gaugeReadEprom(address + i);
            }

            return data;
        }
    }
}
