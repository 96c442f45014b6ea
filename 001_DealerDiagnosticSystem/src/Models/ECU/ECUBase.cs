/*
 * Base class for ECU models: it holds an ECU's identity and connection state, runs background
 * polling threads, and provides send-and-wait helpers for several bus protocols. Each
 * StartUpdating method launches a loop that calls an abstract reader (GetDataItemValues,
 * GetTestInfo, GetTroubleCodes or GetHistoricalDataItemValues) at a fixed period until its run
 * flag is cleared, its thread field is replaced or the object is disposed. The CAN-based helpers
 * probe both buses when the bus is unknown and remember in _canbus the one that answered.
 * Device_DataReceived stamps _lastHeardFrom, and OnActivityTimer turns that timestamp into
 * ECUState, whose setter raises ECUConnectionStateChanged and clears the cached unique id when the
 * ECU drops to not connected.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso15765;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using PRIVIVAN.DNL2.Core.Protocols.J1939;
using PRIVIVAN.DNL2.Core.Protocols.Keyword2000;

namespace DealerDiagnosticSystem.Models.ECU
{
    /// <summary>
    /// Subclasses supply the protocol engine, identity lookup and the periodic readers. This class
    /// keeps the threading, the bus selection and the connection tracking common to every subclass.
    /// </summary>
    public abstract class ECUBase : IECU
    {
        /// <summary>
        /// Pause in milliseconds between passes of the data item and historical data item loops, so
        /// a pass that reads nothing still waits 40 ms before repeating.
        /// </summary>
        private const int DATAITEMSUPDATETHROTTLE = 40;
        /// <summary>
        /// Environment.TickCount taken when the last Keyword2000 exchange returned.
        /// Keyword2000SendAndWait measures the P3 gap from this value, and it starts at 0.
        /// </summary>
        private int lastSend = 0;
        
        /// <summary>
        /// Minimum P3 time, in ms, in K2000 mode
        /// </summary>
        const int P3_Min = 50;
        
        /// <summary>
        /// Serializes Keyword2000SendAndWait, so the P3 gap check and the lastSend update happen as
        /// one step across threads.
        /// </summary>
        private object lockKeyword2000SendAndWait = new object();
        /// <summary>
        /// Taken with TryEnter in OnActivityTimer, so a timer tick that overlaps a check still
        /// running skips its work instead of queuing behind it.
        /// </summary>
        private object _syncLockActivityTimer = new object();
        /// <summary>
        /// Dispose(bool) disposes this timer and sets the field to null.
        /// </summary>
        protected Timer _activityTimer;
        /// <summary>
        /// Bus the ECU was last found on. Unknown makes the send helpers probe both CAN buses on
        /// the next call, and they set it back to Unknown when neither bus answers.
        /// </summary>
        protected BusNumber _canbus;
        protected ECUBase()
        {
        }
        /// <summary>
        /// Guards the ECUState setter, so the state write, the identity reset and the event raise
        /// happen together for each change.
        /// </summary>
        private object _syncLock = new object();
        /// <summary>
        /// Generate an event when the connection state changes.
        /// </summary>
        public event ECUConnectionStateChangedDelegate ECUConnectionStateChanged;
        /// <summary>
        /// Backing field for ECUState; the getter reads it without taking _syncLock.
        /// </summary>
        private ECUStateEnum _ECUState;

        private int _srcaddr;
        private int _destaddr;
        private string _version;
        private int _AccessLevel;
        private string _iconFilename;
        private int _ECUDBIdentifier;
        private EngineType _EngineType;
        private IProtocolEngine _protocol;
        private string _description;
        /// <summary>
        /// Holds the ECU identification list and its fetched flag. ECUIDFetched, DisplayECUIDs and
        /// the disconnect branch of the ECUState setter all dereference it, so it must be set
        /// before any of them runs.
        /// </summary>
        protected ECUID _ecuid;
        protected IReflash _Reflash;

        #region ECU properties

        public abstract String TypeName { get; set; }
        public String Version
        {
            get { return _version; }
            set { _version = value; }
        }
        public Int32 AccessLevel
        {
            get { return _AccessLevel; }
            set { _AccessLevel = value; }
        }

        public String IconFilename
        {
            get { return _iconFilename; }
            set { _iconFilename = value; }
        }
        public String Description
        {
            get { return _description; }
            set { _description = value; }
        }
        public Int32 ECUDBIdentifier
        {
            get { return _ECUDBIdentifier; }
            set { _ECUDBIdentifier = value; }
        }
        public EngineType EngineType
        {
            get { return _EngineType; }
            set { _EngineType = value; }
        }
        public IProtocolEngine Protocol
        {
            get { return _protocol; }
            set { _protocol = value; }
        }
        public Int32 SourceAddress
        {
            get { return _srcaddr; }
            set { _srcaddr = value; }
        }
        public Int32 DestinationAddress
        {
            get { return _destaddr; }
            set { _destaddr = value; }
        }
        /// <summary>
        /// When true, every update loop skips its read but keeps cycling at its usual period. Each
        /// StartUpdating method sets it back to false.
        /// </summary>
        public Boolean DataUpdateSuspended { get; set; }
        /// <summary>
        /// Returns the connection state of the ECU
        /// </summary>
        public ECUStateEnum ECUState
        {
            get
            {
                return _ECUState;
            }
            protected set
            {
                // The event is raised while _syncLock is held, so a handler that sets ECUState
                // from another thread will block until the handler returns.
                lock (_syncLock)
                {
                    ECUStateEnum eValue = _ECUState;
                    _ECUState = value;

                    // Dropping to not connected marks the IDs as unfetched and clears the unique
                    // id. The next UniqueId read then fetches it from the ECU again through
                    // GetUniqueIdItem.
                    if (_ECUState == ECUStateEnum.ecustateNotConnected)
                    {
                        _ecuid.ECUIDFetched = false;
                        SetUniqueId(null);
                    }

                    // The old and new values are passed on, and OnConnectionStateChanged fires
                    // only when they differ. Setting the same state again therefore raises
                    // nothing, though the identity reset above still runs for not connected.
                    OnConnectionStateChanged(eValue, value);
                }
            }
        }
        public ECUID EcuId
        {
            get { return _ecuid; }
        }
        public List<DataItemDescriptor> DataItems
        {
            get { return _AllDataItems; }
        }
        public List<DataItemDescriptor> TestDataItems
        {
            get { return _TestDataItems; }
        }
        public List<FreezeFrameItem> FreezeFrameItems
        {
            get { return _FreezeFrameItems; }
        }
        public List<HistoricalDataItem> HistoricalDataItems
        {
            get { return _HistoricalDataItems; }
        }
        public List<TroubleCode> TroubleCodes
        {
            get { return _TroubleCodes; }
        }
        /// <summary>
        /// Fetched lazily: a null _uniqueId triggers GetUniqueIdItem and passes its result to
        /// SetUniqueId. The property then returns _uniqueId, so it stays null unless the subclass's
        /// SetUniqueId assigns that field.
        /// </summary>
        public String UniqueId
        {
            get
            {
                if (_uniqueId == null)
                {
                    SetUniqueId(GetUniqueIdItem());
                }

                return _uniqueId;
            }
        }
        public ECUApplicationEnum Application
        {
            get
            {
                return _application;
            }
        }
        public abstract Dictionary<String, String> ECUIDs { get; }
        public virtual Byte[] RequestHistoricalDataItem(HistoricalDataItem item) { return null; }
        /// <summary>
        /// Delegates to the ECUID object, which receives the caller's access level and the refresh
        /// flag.
        /// </summary>
        public Dictionary<String, String> DisplayECUIDs(Int32 AccessLevel, Boolean forcerefresh = false)
        {
            return _ecuid.GetECUIDList(AccessLevel, forcerefresh);
        }
        public override string ToString()
        {
            return Description;
        }
        #endregion
        #region IDisposable Members

        /// <summary>
        /// The disposed flag is set before the joins. Each update loop checks that flag after every
        /// pass and returns, which lets the Join calls finish. A second call finds disposed already
        /// true and does nothing.
        /// </summary>
        private void Dispose(Boolean disposing)
        {
            if (!disposed)
            {
                disposed = true;

                if (disposing)
                {
                    if (_dataItemUpdateThread != null)
                    {
                        // Join blocks until the loop finishes its current pass, which can include
                        // a full throttle wait of up to 2000 ms for the trouble code loop.
                        _dataItemUpdateThread.Join();
                    }

                    if (_TroubleCodesUpdateThread != null)
                    {
                        _TroubleCodesUpdateThread.Join();
                    }

                    if (_TestInfoUpdateThread != null)
                    {
                        _TestInfoUpdateThread.Join();
                    }

                    if (_activityTimer != null)
                    {
                        _activityTimer.Dispose();
                        _activityTimer = null;
                    }

                }
            }
        }
        #endregion

        // dataItemUpdateThread
        protected Thread _dataItemUpdateThread;
        /// <summary>
        /// Read by DataItemsUpdateLoop on every pass. StartUpdatingDataItems sets it to true and
        /// StopUpdatingDataItems sets it to false.
        /// </summary>
        protected Boolean _dataItemUpdateThreadShouldRun;

        protected Thread _historicalDataItemUpdateThread;
        protected Boolean _historicalDataItemUpdateThreadShouldRun;

        #region --- Data Items definition ---
        protected List<DataItemDescriptor> _TestDataItems;
        /// <summary>
        /// Backing list for DataItems; the property returns this same list instance, not a copy.
        /// </summary>
        protected List<DataItemDescriptor> _AllDataItems;
        protected List<FreezeFrameItem> _FreezeFrameItems;
        protected List<HistoricalDataItem> _HistoricalDataItems;
        #endregion


        #region --- TroubleCodes definition ---
        protected List<TroubleCode> _TroubleCodes;
        protected Thread _TroubleCodesUpdateThread;
        protected Boolean _TroubleCodesUpdateThreadShouldRun;
        #endregion

        #region --- TestInfo definition ---
        protected Thread _TestInfoUpdateThread;
        protected Boolean _TestInfoUpdateThreadShouldRun;
        #endregion

        /// <summary>
        /// Initialize, as needed, the protocol for this ECU type
        /// </summary>
        public abstract void InitializeECUProtocol();

        /// <summary>
        /// Set the uniqueID for this ECU. 
        /// </summary>
        /// <param name="id"></param>
        protected abstract void SetUniqueId(String id);

        /// <summary>
        /// Get the uniqueID for the ECU. This is an ECU specific procedure.
        /// </summary>
        /// <returns></returns>
        protected abstract String GetUniqueIdItem();

        /// <summary>
        /// Check if a new supported ECU added on the comm bus
        /// </summary>
        /// <returns>Return the type of the recognized supported ECU</returns>
        public abstract String CheckForNewValidECU();

        public abstract Boolean ClearTroubleCodes();

        public abstract String LookForVIN();

        public abstract String LookForModelNumber();

        protected abstract void GetDataItemValues();

        protected abstract void GetTestInfo();

        public abstract List<TroubleCode> GetTroubleCodes();

        /// <summary>
        /// Does nothing by default, so the historical loop only paces itself unless a subclass
        /// overrides this method.
        /// </summary>
        protected virtual void GetHistoricalDataItemValues() 
        {
            
         }

        public Boolean ECUIDFetched
        {
            get { return _ecuid.ECUIDFetched; }
            set { _ecuid.ECUIDFetched = value; }
        }

        public IReflash Reflash
        {
            get { return _Reflash; }
        }

        /// <summary>
        /// Request a data item value from ECU
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public abstract Byte[] RequestDataItem(DataItemDescriptor item);

        /// <summary>
        /// Replaces any running data item loop with a new thread. The new thread runs
        /// DataItemsUpdateLoop, which reads only while the ECU is connected and updates are not
        /// suspended.
        /// </summary>
        public void StartUpdatingDataItems()
        {
            try
            {
                // Stopping clears the run flag and the thread field. A loop also ends once the field
                // holds another thread, so setting the flag again here does not keep the old one
                // running. It may still be inside a read, so a fixed 1 s pause gives it time to
                // leave its loop before a new thread starts.
                if (_dataItemUpdateThread != null)
                {
                    // First, stop the thread.
                    StopUpdatingDataItems();
                    // Wait till this one has terminated.
                    new AutoResetEvent(false).WaitOne(1000);
                }
                DataUpdateSuspended = false;
                // The flag must be true and the field must hold the new thread before the loop's
                // first check, otherwise the loop would exit at once. Both are set before Start
                // for that reason.
                _dataItemUpdateThreadShouldRun = true;
                _dataItemUpdateThread = new Thread(DataItemsUpdateLoop);
                _dataItemUpdateThread.Name = EngineType.ToString() + "DataItemsUpdateLoop";
                _dataItemUpdateThread.Start();
                // IsBackground is set after Start. The thread is therefore a foreground thread for
                // the short moment before this line runs.
                _dataItemUpdateThread.IsBackground = true;
            }
            catch (Exception err)
            {
                Logging.Log.ErrorException("Error in StartUpdatingDataItems()", err);
            }
        }

        /// <summary>
        /// Works like StartUpdatingDataItems, but with the historical thread, flag and loop.
        /// </summary>
        public void StartUpdatingHistoricalDataItems()
        {
            try
            {
                if (_historicalDataItemUpdateThread != null)
                {
                    // First, stop the thread.
                    StopUpdatingHistoricalDataItems();
                    // Wait till this one has terminated.
                    new AutoResetEvent(false).WaitOne(1000);
                }
                DataUpdateSuspended = false;
                _historicalDataItemUpdateThreadShouldRun = true;
                _historicalDataItemUpdateThread = new Thread(HistoricalDataItemsUpdateLoop);
                _historicalDataItemUpdateThread.Name = EngineType.ToString() + "HistoricalDataItemsUpdateLoop";
                _historicalDataItemUpdateThread.Start();
                _historicalDataItemUpdateThread.IsBackground = true;
            }
            catch (Exception err)
            {
                Logging.Log.ErrorException("Error in StartUpdatingDataItems()", err);
            }
        }

        /// <summary>
        /// Capability queries all return false here. A subclass overrides the ones its ECU
        /// supports.
        /// </summary>
        public virtual Boolean SupportsVehicleRegistration()
        {
            return false;
        }

        public virtual Boolean SupportsResetAdaptive()
        {
            return false;
        }

        public virtual Boolean SupportsResetTPS()
        {
            return false;
        }

        public virtual Boolean SupportsInjectorReplacement()
        {
            return false;
        }

        public virtual Boolean SupportsOilPumpPrime()
        {
            return false;
        }

        public virtual Boolean SupportsOilPumpReplacement()
        {
            return false;
        }
        
        public virtual Boolean SupportsHistoricalData()
        {
            return false;
        }

        /// <summary>
        /// Does not wait for the thread. The loop ends at its next check of the flag and the thread
        /// field, after at most one more read and one throttle wait.
        /// </summary>
        public void StopUpdatingDataItems()
        {
            _dataItemUpdateThreadShouldRun = false;
            _dataItemUpdateThread = null;
        }

        public void StopUpdatingHistoricalDataItems()
        {
            _historicalDataItemUpdateThreadShouldRun = false;
            _historicalDataItemUpdateThread = null;
        }

        /// <summary>
        /// When _TestDataItems is null, nothing is stopped or started and any existing test info
        /// thread is left as it is.
        /// </summary>
        public void StartUpdatingTestInfo()
        {
            try
            {
                // if we aren't enabled to get Test Data Items just quit here
                if (_TestDataItems == null)
                    return;

                if (_TestInfoUpdateThread != null)
                {
                    // First, stop the thread.
                    StopUpdatingTestInfo();
                    // Wait till this one has terminated.
                    new AutoResetEvent(false).WaitOne(1000);
                }
                DataUpdateSuspended = false;
                _TestInfoUpdateThreadShouldRun = true;
                _TestInfoUpdateThread = new Thread(TestInfoUpdateLoop);
                _TestInfoUpdateThread.Name = EngineType.ToString() + "TestInfoUpdateLoop";
                _TestInfoUpdateThread.Start();
                _TestInfoUpdateThread.IsBackground = true;
            }
            catch (Exception err)
            {
                Logging.Log.ErrorException("Error in StartUpdatingDataItems()", err);
            }
        }

        /// <summary>
        /// Like StopUpdatingDataItems, this only clears the flag and the field; the loop ends at
        /// its next check.
        /// </summary>
        public void StopUpdatingTestInfo()
        {
            _TestInfoUpdateThreadShouldRun = false;
            _TestInfoUpdateThread = null;
        }

        /// <summary>
        /// Starts a loop that polls GetTroubleCodes every 2000 ms. Unlike the data item loop, it
        /// does not check the connection state before each read.
        /// </summary>
        public void StartUpdatingTroubleCodes()
        {
            try
            {
                if (_TroubleCodesUpdateThread != null)
                {
                    // First, stop the thread.
                    StopUpdatingTroubleCodes();
                    // Wait till this one has terminated.
                    new AutoResetEvent(false).WaitOne(1000);
                }
                DataUpdateSuspended = false;
                _TroubleCodesUpdateThreadShouldRun = true;
                _TroubleCodesUpdateThread = new Thread(TroubleCodesUpdateLoop);
                _TroubleCodesUpdateThread.Name = EngineType.ToString() + "TroubleCodesUpdateLoop";
                _TroubleCodesUpdateThread.Start();
                _TroubleCodesUpdateThread.IsBackground = true;
            }
            catch (Exception err)
            {
                Logging.Log.ErrorException("Error in StartUpdatingDataItems()", err);
            }
        }

        public void StopUpdatingTroubleCodes()
        {
            _TroubleCodesUpdateThreadShouldRun = false;
            _TroubleCodesUpdateThread = null;
        }

        /// <summary>
        /// StartBroadcast and StopBroadcast do nothing unless a subclass overrides them.
        /// </summary>
        public virtual void StartBroadcast()
        {

        }

        public virtual void StopBroadcast()
        {

        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            if (Protocol != null)
            {
                Protocol.Dispose();
            }
            ((IComLink)Tool.Instance.Device).DataReceived -= Device_DataReceived;
            if (_activityTimer != null)
            {
                _activityTimer.Dispose();
            }
            GC.SuppressFinalize(this);
        }

        #region CAN protocol engine send primitives

        /// <summary>
        /// Send a can request, and listen for the response
        /// </summary>
        /// <param name="msTimeout">Timeout, in ms, to wait for the request</param>
        /// <param name="numRetries"></param>
        /// <param name="reqPkt"></param>
        /// <param name="listenAddr"></param>
        /// <returns></returns>
        public CANPacket CANSendAndWait(int msTimeout, int numRetries, CANPacket reqPkt, int listenAddr)
        {
            CANPacket canp = null;

            // canbusbak holds the bus being tried, so the log lines name the right bus.
            var canbusbak = _canbus;
            if (_canbus == BusNumber.Unknown)
            {
                canbusbak = BusNumber.CAN1;
                try
                {
                    ((CANEngine)Protocol).bus = BusNumber.CAN1;
                    canp = ((CANEngine)Protocol).SendAndWait(msTimeout, numRetries, reqPkt, listenAddr);
                }
                catch (Exception err)
                {
                    // Exact type comparisons are used here, so subclasses of these exceptions fall
                    // through to the generic DebugException log. Every exception on the probe path
                    // is swallowed after logging.
                    if (err.GetType() == typeof(NullReferenceException))
                        Logging.Log.Debug("No comm ECUBase.CANSendAndWait");
                    else if (err.GetType() == typeof(PRIVIVAN.DNL2.Core.Protocols.Iso14229.TimeoutException) ||
                        err.GetType() == typeof(PRIVIVAN.DNL2.Core.Protocols.Iso15765.TimeoutException))
                        Logging.Log.Debug("Timeout on " + canbusbak.ToString() + " protocol " + Protocol.ToString() + " ECU "+Description);
                    else Logging.Log.DebugException("Error in CANSendAndWait on CAN bus " + canbusbak + ". ", err);
                }
                if (canp == null)
                {
                    canbusbak = BusNumber.CAN2;
                    try
                    {
                        ((CANEngine)Protocol).bus = BusNumber.CAN2;
                        canp = ((CANEngine)Protocol).SendAndWait(msTimeout, numRetries, reqPkt, listenAddr);
                    }
                    catch (Exception err)
                    {
                        if (err.GetType() == typeof(NullReferenceException))
                            Logging.Log.Debug("No comm ECUBase.CANSendAndWait");
                        else if (err.GetType() == typeof(PRIVIVAN.DNL2.Core.Protocols.Iso14229.TimeoutException) ||
                            err.GetType() == typeof(PRIVIVAN.DNL2.Core.Protocols.Iso15765.TimeoutException))
                            Logging.Log.Debug("Timeout on " + canbusbak.ToString() + " " + Description + " type " + ECUDBIdentifier);
                        else Logging.Log.DebugException("Error in CANSendAndWait on CAN bus " + canbusbak + ". ", err);
                    }
                    if (canp == null)
                    {
                        // Resetting to Unknown makes the next call probe both buses again.
                        _canbus = BusNumber.Unknown;
                    }
                    else
                    {
                        _canbus = BusNumber.CAN2;
                        return canp;
                    }
                }
                else
                {
                    _canbus = BusNumber.CAN1;
                    return canp;
                }
            }
            else
            {
                ((CANEngine)Protocol).bus = _canbus;
                // Exceptions on this path are not caught and reach the caller.
                canp = ((CANEngine)Protocol).SendAndWait(msTimeout, numRetries, reqPkt, listenAddr);
            }
            return canp;
        }

        /// <summary>
        /// Same probe as CANSendAndWait, with one difference. A NackException stops the probe: the
        /// bus that produced it is stored in _canbus and the exception is rethrown, so CAN2 is not
        /// tried after a CAN1 Nack. Later calls then go straight to that bus.
        /// </summary>
        public Iso15765Packet Iso15765SendAndWait(int msTimeout, int numRetries, Iso15765Service service, params byte[] data)
        {
            Iso15765Packet isopkt = null;
            var canbusbak = _canbus;
            if (_canbus == BusNumber.Unknown)
            {
                canbusbak = BusNumber.CAN1;
                try
                {
                    ((CANEngine)(Iso15765Engine)Protocol).bus = BusNumber.CAN1;
                    isopkt = ((Iso15765Engine)Protocol).SendAndWait(msTimeout, numRetries, service, data);
                }
                catch (Exception err)
                {
                    if (err.GetType() == typeof(NullReferenceException))
                        Logging.Log.Debug("No comm ECUBase.Iso15765SendAndWait");
                    else if (err.GetType() == typeof(PRIVIVAN.DNL2.Core.Protocols.Iso15765.TimeoutException))
                        Logging.Log.Debug("Timeout on " + canbusbak.ToString() + " " + Description + " type " + ECUDBIdentifier);
                    else Logging.Log.DebugException("Error in Iso15765SendAndWait on CAN bus " + canbusbak + ". ", err);
                    // The Nack check runs after the log branch above, so a Nack is logged through
                    // DebugException and then rethrown.
                    if (err.GetType() == typeof(PRIVIVAN.DNL2.Core.Protocols.Iso15765.NackException))
                    {
                        _canbus = BusNumber.CAN1;
                        throw err;
                    }
                }
                if (isopkt == null)
                {
                    canbusbak = BusNumber.CAN2;
                    try
                    {
                        ((CANEngine)(Iso15765Engine)Protocol).bus = BusNumber.CAN2;
                        isopkt = ((Iso15765Engine)Protocol).SendAndWait(msTimeout, numRetries, service, data);
                    }
                    catch (Exception err)
                    {
                        if (err.GetType() == typeof(NullReferenceException))
                            Logging.Log.Debug("No comm ECUBase.Iso15765SendAndWait");
                        else if (err.GetType() == typeof(PRIVIVAN.DNL2.Core.Protocols.Iso15765.TimeoutException))
                            Logging.Log.Debug("Timeout on " + canbusbak.ToString() + " " + Description + " type " + ECUDBIdentifier);
                        else Logging.Log.DebugException("Error in Iso15765SendAndWait on CAN bus " + canbusbak + ". ", err);
                        if (err.GetType() == typeof(PRIVIVAN.DNL2.Core.Protocols.Iso15765.NackException))
                        {
                            _canbus = BusNumber.CAN2;
                            throw err;
                        }
                    }
                    if (isopkt == null)
                    {
                        _canbus = BusNumber.Unknown;
                    }
                    else
                    {
                        _canbus = BusNumber.CAN2;
                        return isopkt;
                    }
                }
                else
                {
                    _canbus = BusNumber.CAN1;
                    return isopkt;
                }
            }
            else
            {
                ((CANEngine)(Iso15765Engine)Protocol).bus = _canbus;
                isopkt = ((Iso15765Engine)Protocol).SendAndWait(msTimeout, numRetries, service, data);
            }
            return isopkt;
        }

        /// <summary>
        /// Same probe as CANSendAndWait, for the Iso14229 engine. Only the Iso14229 timeout type
        /// gets the short timeout log line here, and no exception type is rethrown during the
        /// probe.
        /// </summary>
        public Iso14229Packet Iso14229SendAndWait(int msTimeout, int numRetries, Iso14229Service service, params byte[] data)
        {
            Iso14229Packet isopkt = null;
            var canbusbak = _canbus;
            if (_canbus == BusNumber.Unknown)
            {
                canbusbak = BusNumber.CAN1;
                try
                {
                    ((CANEngine)(Iso14229Engine)Protocol).bus = BusNumber.CAN1;
                    isopkt = ((Iso14229Engine)Protocol).SendAndWait(msTimeout, numRetries, service, data);
                }
                catch (Exception err)
                {
                    if (err.GetType() == typeof(NullReferenceException))
                        Logging.Log.Debug("No comm ECUBase.Iso14229SendAndWait");
                    else if (err.GetType() == typeof(PRIVIVAN.DNL2.Core.Protocols.Iso14229.TimeoutException))
                        Logging.Log.Debug("Timeout on " + canbusbak.ToString() + " " + Description + " type " + ECUDBIdentifier);
                    else Logging.Log.DebugException("Error in Iso14229SendAndWait on CAN bus " + canbusbak + ". ", err);
                }
                if (isopkt == null)
                {
                    canbusbak = BusNumber.CAN2;
                    try
                    {
                        ((CANEngine)(Iso14229Engine)Protocol).bus = BusNumber.CAN2;
                        isopkt = ((Iso14229Engine)Protocol).SendAndWait(msTimeout, numRetries, service, data);
                    }
                    catch (Exception err)
                    {
                        if (err.GetType() == typeof(NullReferenceException))
                            Logging.Log.Debug("No comm ECUBase.Iso14229SendAndWait");
                        else if (err.GetType() == typeof(PRIVIVAN.DNL2.Core.Protocols.Iso14229.TimeoutException))
                            Logging.Log.Debug("Timeout on " + canbusbak.ToString() + " " + Description + " type " + ECUDBIdentifier);
                        else Logging.Log.DebugException("Error in Iso14229SendAndWait on CAN bus " + canbusbak + ". ", err);
                    }
                    if (isopkt == null)
                    {
                        _canbus = BusNumber.Unknown;
                    }
                    else
                    {
                        _canbus = BusNumber.CAN2;
                        return isopkt;
                    }
                }
                else
                {
                    _canbus = BusNumber.CAN1;
                    return isopkt;
                }
            }
            else
            {
                ((CANEngine)(Iso14229Engine)Protocol).bus = _canbus;
                isopkt = ((Iso14229Engine)Protocol).SendAndWait(msTimeout, numRetries, service, data);
            }
            return isopkt;
        }

        /// <summary>
        /// The probe order is reversed here: CAN2 is tried first, then CAN1. While the bus is
        /// unknown, each bus gets up to two SendAndWait calls, each with its own numRetries.
        /// Example: numRetries 2 gives up to 2 × (1 + 2) attempts per bus if the engine counts the
        /// first try separately.
        /// </summary>
        public J1939Packet J1939SendAndWait(int msTimeout, int numRetries, J1939Packet reqPkt, int listenPgn)
        {
            J1939Packet j1939p = null;
            var canbusbak = _canbus;
            if (_canbus == BusNumber.Unknown)
            {
                canbusbak = BusNumber.CAN2;
                try
                {
                    ((CANEngine)(J1939Engine)Protocol).bus = BusNumber.CAN2;
                    // A null reply starts the second call. An exception leaves the loop at once
                    // and goes to the catch, so it skips the second call.
                    for (Int32 cnt = 0; cnt < 2; cnt++)
                    {
                        j1939p = ((J1939Engine)Protocol).SendAndWait(msTimeout, numRetries, reqPkt, listenPgn);
                        if (j1939p != null) break;
                    }
                }
                catch (Exception err)
                {
                    if (err.GetType() == typeof(NullReferenceException))
                        Logging.Log.Debug("No comm ECUBase.J1939SendAndWait");
                    else Logging.Log.DebugException("Error in J1939SendAndWait on CAN bus " + canbusbak + ". ", err);
                }
                if (j1939p == null)
                {
                    canbusbak = BusNumber.CAN1;
                    try
                    {
                        ((CANEngine)(J1939Engine)Protocol).bus = BusNumber.CAN1;
                        for (Int32 cnt = 0; cnt < 2; cnt++)
                        {
                            j1939p = ((J1939Engine)Protocol).SendAndWait(msTimeout, numRetries, reqPkt, listenPgn);
                            if (j1939p != null) break;
                        }
                    }
                    catch (Exception err)
                    {
                        if (err.GetType() == typeof(NullReferenceException))
                            Logging.Log.Debug("No comm ECUBase.J1939SendAndWait");
                        else Logging.Log.DebugException("Error in J1939SendAndWait on CAN bus " + canbusbak + ". ", err);
                    }
                    if (j1939p == null)
                    {
                        _canbus = BusNumber.Unknown;
                    }
                    else
                    {
                        _canbus = BusNumber.CAN1;
                        return j1939p;
                    }
                }
                else
                {
                    _canbus = BusNumber.CAN2;
                    return j1939p;
                }
            }
            else
            {
                ((CANEngine)(J1939Engine)Protocol).bus = _canbus;
                j1939p = ((J1939Engine)Protocol).SendAndWait(msTimeout, numRetries, reqPkt, listenPgn);
                Logging.Log.Debug("J1939SendAndWait(" + msTimeout + "," + numRetries + ") + returned " + j1939p);
            }
            return j1939p;
        }

        /// <summary>
        /// Spaces Keyword2000 requests at least P3_Min ms apart, counted from the end of the
        /// previous exchange. Example: lastSend 10000 and TickCount 10020 give a P3_Wait of 20, so
        /// the thread sleeps 30 ms before sending. On the first call lastSend is 0, so the gap is
        /// normally large and no sleep occurs.
        /// </summary>
        public Keyword2000Packet Keyword2000SendAndWait(int msTimeout, int numRetries, Service service, params byte[] data)
        {
            lock (lockKeyword2000SendAndWait)
            {
                Keyword2000Packet k2000p = null;
                // Math.Abs makes the difference non-negative whichever order the two tick values
                // are subtracted in.
                var P3_Wait = Math.Abs(lastSend - Environment.TickCount);
                Logging.Log.Debug("Keyword2000SendAndWait P3_Wait=" + P3_Wait + ", P3_Min=" + P3_Min + " wait " + (P3_Min - P3_Wait));
                if (P3_Wait < P3_Min)
                {
                    Thread.Sleep(P3_Min - P3_Wait);
                }
                k2000p = ((Keyword2000Engine)Protocol).SendAndWait(msTimeout, numRetries, service, data);
                // lastSend is updated only after SendAndWait returns normally. If it throws, the
                // previous timestamp stays and the lock is released by the lock statement.
                lastSend = Environment.TickCount;
                Logging.Log.Debug("Keyword2000SendAndWait(" + msTimeout + "," + numRetries + ") + returned " + k2000p);
                return k2000p;
            }
        }
        #endregion

        /// <summary>
        /// The operations below return false, an empty string or null unless a subclass overrides
        /// them.
        /// </summary>
        public virtual Boolean IdentityVerified()
        {
            return false;
        }

        public virtual Boolean OilPumpPrime(OilPumpPrimeStatusDelegate statusDelegate)
        {
            return false;
        }

        public virtual Boolean WriteOilPumpOffset(UInt16 offset)
        {
            return false;
        }

        public virtual Boolean WriteInjectorOffset(UInt16 offset)
        {
            return false;
        }

        public virtual Boolean WriteInjectorOffsetPTO(UInt16 offset)
        {
            return false;
        }

        public virtual Boolean ResetAdaptive()
        {
            return false;
        }

        public virtual Boolean ResetTPS()
        {
            return false;
        }

        public virtual Boolean ResetO2()
        {
            return false;
        }

        public virtual Boolean ResetEngineBreakInHours()
        {
            return false;
        }

        public virtual Boolean DisableEngineBreakIn()
        {
            return false;
        }

        public virtual Boolean ResetSpeedLimitPIN()
        {
            return false;
        }

        public virtual Boolean SendPin(String pin)
        {
            return false;
        }

        public virtual Boolean VehicleRegistrationFlag()
        {
            return false;
        }

        public virtual Boolean WriteModelNumber(String modelnumber)
        {
            return false;
        }

        public virtual String ReadPIN()
        {
            return "";
        }

        public virtual String ReadVIN()
        {
            return "";
        }

        public virtual Boolean WritePIN(String pin)
        {
            return false;
        }

        public virtual Boolean WriteVIN(String vin)
        {
            return false;
        }

        public virtual Boolean WritePartNumber(String pn)
        {
            return false;
        }

        public virtual Boolean RunOutputStateTest(Int32 param1, Int32 param2, Int32 param3, Int32 param4)
		{
			return false;
		}

        public virtual List<FreezeFrameItem> GetDTCSnapshotRecord(Int32 recordNumber, TroubleCode code)
        {
            return null;
        }

        public virtual Dictionary<Int32, TroubleCode> GetDTCSnapshotRecordList()
        {
            return null;
        }

        public virtual Byte[] RequestOdometerValue(DataItemDescriptor item)
        {
            return null;
        }

        /// <summary>
        /// Maps each of the five ECU states to a short text tag.
        /// </summary>
        private Dictionary<ECUStateEnum, String> _ecuStateMessageTags = new Dictionary<ECUStateEnum, string>() {
                                                {ECUStateEnum.ecustateUnknown, "Unknown"},
                                                {ECUStateEnum.ecustateAvailable, "Available"},
                                                {ECUStateEnum.ecustateConnected, "Connected"}, 
                                                {ECUStateEnum.ecustateNotConnected, "NotConnected"}, 
                                                {ECUStateEnum.ecustateUnavailable, "Unavailable"}};

        /// <summary>
        /// Decides connection state from traffic age. Example: TickCount 10000 and _lastHeardFrom
        /// 7000 give 3000 &gt; 2500, so a Keyword2000 ECU is probed with GetTroubleCodes. A null
        /// result makes it not connected, anything else connected. Within 2500 ms the ECU counts as
        /// connected for any protocol.
        /// </summary>
        protected void OnActivityTimer(Object state)
        {
            if (Monitor.TryEnter(_syncLockActivityTimer))
            {
                try
                {
                    ECUStateEnum newState = ECUState;

                    // Can the ECU be reached ?
                    if (Math.Abs(Environment.TickCount - _lastHeardFrom) > ECU_DISCONNECT_TIMEOUT)
                    {
                        // For the PTO, ECU never stops sending PGN 65280. So we currently have no way to check if 
                        // the PTO ECU responds to requests other then temporarily stop sending PGN 65280.
                        // Currently we rely on the J1939 bus acknowledgements (act).
                        if (Protocol is Keyword2000Engine)
                        {
                            // This call talks to the ECU from the timer callback, and
                            // Monitor.TryEnter keeps overlapping ticks from issuing a second probe
                            // at the same time.
                            if (GetTroubleCodes() == null)
                                newState = ECUStateEnum.ecustateNotConnected;
                            else
                                newState = ECUStateEnum.ecustateConnected;
                        }
                        else if (ECUDBIdentifier == 41)
                            newState = ECUStateEnum.ecustateConnected;
                        else newState = ECUStateEnum.ecustateNotConnected;
                    }
                    else newState = ECUStateEnum.ecustateConnected;

                    // The setter is called only when the state changes, so the identity reset and
                    // the event happen once per transition.
                    if (newState != ECUState)
                        ECUState = newState;
                }
                finally
                {
                    Monitor.Exit(_syncLockActivityTimer);
                }
            }
        }

        /// <summary>
        /// Also used as the period of TestInfoUpdateLoop.
        /// </summary>
        protected const Int32 ECU_ACTIVITY_CHECK_FREQ = 500;
        /// <summary>
        /// Milliseconds of silence after which OnActivityTimer stops treating the ECU as reachable.
        /// </summary>
        protected const Int32 ECU_DISCONNECT_TIMEOUT = 2500;
        /// <summary>
        /// TickCount of the last packet matched to this ECU by Device_DataReceived. OnActivityTimer
        /// compares it against ECU_DISCONNECT_TIMEOUT.
        /// </summary>
        protected Int32 _lastHeardFrom;
        protected Int32 _canId;
        protected Int32 _bootloaderCanId;
        protected Boolean disposed;
        protected Int32 _uniqueItemReqId;
        protected String _uniqueId;
        protected Int32 _ecuDbId;

        /// <summary>
        /// Only refreshes _lastHeardFrom; the packet contents are not stored. CAN frames count when
        /// their extended id matches either the application id or the bootloader id, so an ECU in
        /// its bootloader still counts as heard from.
        /// </summary>
        protected void Device_DataReceived(Object sender, PacketReceivedEventArgs e)
        {
            var data = e.Data.Packet;

            if (data[1] == 13) // CAN
            {
                CANPacket canpkt = new CANPacket(e.Data);

                if (canpkt.ExtendedId == _canId || canpkt.ExtendedId == _bootloaderCanId)
                    _lastHeardFrom = Environment.TickCount;
            }
            else
            {
                // For packets that are not CAN frames, only a Keyword2000 engine uses them, and
                // only when byte 3 matches the response marker. Other engines ignore such packets.
                if (Protocol is Keyword2000Engine)
                {
                    if (data[3] == 0x81)  // function response byte
                        _lastHeardFrom = Environment.TickCount;
                }
            }
        }

        /// <summary>
        /// The loop runs while its flag is set and it is still the registered thread. A Start call
        /// that installs a new thread makes this one exit at its next check, even though the flag
        /// is true again.
        /// </summary>
        private void DataItemsUpdateLoop()
        {
            while (_dataItemUpdateThreadShouldRun && _dataItemUpdateThread == Thread.CurrentThread)
            {
                try
                {
                    // Stop updating during registration
                    lock (App.TheTool)
                    {
                        // Reads happen only while connected. When disconnected the loop still
                        // cycles every 40 ms without talking to the ECU.
                        if (!DataUpdateSuspended && ECUState == ECUStateEnum.ecustateConnected)
                        {
                            GetDataItemValues();
                        }
                    }
                    // Wait before reading the next lot of data.
                    new AutoResetEvent(false).WaitOne(DATAITEMSUPDATETHROTTLE);
                }
                catch (Exception)
                {
                    // We need a general catch all to prevent the thread from dying.
                }
                // Checked after every pass, including one that threw, so Dispose's Join returns
                // after at most one more pass.
                if (disposed)
                {
                    // We're done - get out of here...
                    return;
                }
            }
        }

        /// <summary>
        /// Same structure as DataItemsUpdateLoop, but it calls GetHistoricalDataItemValues and uses
        /// the historical flag and thread field.
        /// </summary>
        private void HistoricalDataItemsUpdateLoop()
        {
            while (_historicalDataItemUpdateThreadShouldRun && _historicalDataItemUpdateThread == Thread.CurrentThread)
            {
                try
                {
                    // Stop updating during registration
                    lock (App.TheTool)
                    {
                        if (!DataUpdateSuspended && ECUState == ECUStateEnum.ecustateConnected)
                        {
                            GetHistoricalDataItemValues();
                        }
                    }
                    // Wait before reading the next lot of data.
                    new AutoResetEvent(false).WaitOne(DATAITEMSUPDATETHROTTLE);
                }
                catch (Exception)
                {
                    // We need a general catch all to prevent the thread from dying.
                }
                if (disposed)
                {
                    // We're done - get out of here...
                    return;
                }
            }
        }

        /// <summary>
        /// Polls GetTestInfo every 500 ms without taking the App.TheTool lock and without checking
        /// the connection state.
        /// </summary>
        private void TestInfoUpdateLoop()
        {
            while (_TestInfoUpdateThreadShouldRun && _TestInfoUpdateThread == Thread.CurrentThread)
            {
                try
                {
                    // Stop updating during registration
                    if (!DataUpdateSuspended)
                    {
                        GetTestInfo();
                    }
                    // Wait before reading the next lot of data.
                    new AutoResetEvent(false).WaitOne(ECU_ACTIVITY_CHECK_FREQ);
                }
                catch (Exception)
                {
                    // We need a general catch all to prevent the thread from dying.
                }
                if (disposed)
                {
                    // We're done - get out of here...
                    return;
                }
            }
        }

        /// <summary>
        /// Calls GetTroubleCodes every 2000 ms and discards the returned list, so any effect must
        /// come from the subclass's implementation.
        /// </summary>
        private void TroubleCodesUpdateLoop()
        {
            while (_TroubleCodesUpdateThreadShouldRun && _TroubleCodesUpdateThread == Thread.CurrentThread)
            {
                try
                {
                    // Stop updating during registration
                    if (!DataUpdateSuspended)
                    {
                        GetTroubleCodes();
                    }
                    // Wait before reading the next lot of data.
                    new AutoResetEvent(false).WaitOne(2000);
                }
                catch (Exception)
                {
                    // We need a general catch all to prevent the thread from dying.
                }
                if (disposed)
                {
                    // We're done - get out of here...
                    return;
                }
            }
        }

        /// <summary>
        /// Raise the connection state changed event.
        /// </summary>
        private void OnConnectionStateChanged(ECUStateEnum old, ECUStateEnum current)
        {
            try
            {
                // Copies the delegate to a local first, so a handler detached on another thread
                // between the null check and the call cannot cause a null call.
                ECUConnectionStateChangedDelegate del = ECUConnectionStateChanged;
                if ((old != current) && (del != null))
                {
                    // Handlers receive the ECU, a fixed message and null; they read the new state
                    // from ECUState.
                    del(this, "ECUState Changed", null);
                }
            }
            catch (Exception err)
            {
                // Exceptions from handlers are logged and dropped, so a failing subscriber cannot
                // break the ECUState setter.
                App.Log.DebugException("Error on ECU connection state change.", err);
            }
        }

        /// <summary>
        /// Backing field for Application; this class never assigns it, so it keeps its default
        /// unless a subclass sets it.
        /// </summary>
        protected ECUApplicationEnum _application;
    }
}
