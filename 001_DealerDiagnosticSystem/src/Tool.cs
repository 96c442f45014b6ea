using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Devices;
using PRIVIVAN.DNL2.Core.EndPoints;

using DealerDiagnosticSystem.Models.ECU;
using DealerDiagnosticSystem.Models.Vehicle;
using System.Threading;
using Microsoft.Win32;
using System.Security.Cryptography;
using DealerDiagnosticSystem.Properties;

namespace DealerDiagnosticSystem
{ 
    /// <summary>
    /// This class provides the functionality for accessing and communicating
    /// using a "tool" device.  It is tailored for a specific tool device, and
    /// thus should be thought of more as a "wrapper" proviging a simpler
    /// interface to controlling a tool device.
    /// </summary>
    public class Tool
    {
        //
        // Public Data Structures
        //

        public class VehicleStateChangedEventArgs
        {
            public VehicleStateChangedEventArgs( Vehicle vehicle, Vehicle.VehicleStateChangedEventArgs e )
            {
                Vehicle = vehicle;
                Args = e;
            }

            public Vehicle Vehicle { get; set; }
            public Vehicle.VehicleStateChangedEventArgs Args { get; set; }
        }
        public enum DeviceConnectionStateChange
        {
            Connecting,
            Connected,
            ConnectionFailed,
            Disconnecting,
            Disconnected,
            DisconnectFailed,
            NoDevices,
            LoggingMode
        }

        public enum VehicleConnectionStateChange
        {
            Unknown,
            Connected,
            Disconnected
        }

        public enum LogMode
        {
            Reporting,
            Logging,
            Command
        }

        /// <summary>
        /// Tool access levels; the numbers are the vehicle release levels stored with them.
        /// </summary>
        public enum ACCESSLEVEL
        {
            RELEASE = 0,
            DEALER = 3
        }

        //
        // Events
        //

        /// <summary>
        /// A handler for connection status changes delegate
        /// </summary>
        /// <param name="reason"></param>
        public delegate void ConnectionStateChangedDelegate( DeviceConnectionStateChange reason, Exception e );
        /// <summary>
        /// A packet received delgate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void PacketReceivedDelegate( object sender, PacketReceivedEventArgs e );
        /// <summary>
        /// A firmware update state changed delegate
        /// </summary>
        public delegate void FirmwareUpdateStateChangedDelegate( UpdateFirmwareProgressArgs.UpdateStatus reason, Exception e );
        /// <summary>
        /// This event is fired when the status of the connection to the Tool,
        /// changes.  <see cref="DeviceConnectionStateChange" />
        /// </summary>
        public event ConnectionStateChangedDelegate DeviceConnectionStateChanged;
        /// <summary>
        /// This event is fired whenever an update to the ecu notification 
        /// handler occurs.
        /// </summary>
        public event ECUConnectionStateChangedDelegate ECUConnectionStateChanged;
        /// <summary>
        /// A packet received event handler
        /// </summary>
        public event PacketReceivedDelegate PacketReceived;
        /// <summary>
        /// feature lock changed
        /// </summary>
        public event EventHandler<EventArgs> FeatureLockChanged;
        /// <summary>
        /// vehicle State Changed
        /// </summary>
        public event VehicleStateChangedEventDelegate VehicleStateChanged;
        public delegate void VehicleStateChangedEventDelegate( object sender, VehicleStateChangedEventArgs e );
        /// <summary>
        /// Firmware Update State Changed
        /// </summary>
        public event FirmwareUpdateStateChangedDelegate FirmwareUpdateStateChanged;

        //
        // Public Members
        //
        public int AccessLevel { get { return _accesslevel; } set { _accesslevel = value; } }
        /// <summary>
        /// The database id value representing the currently connected vehicle.  Value can be used
        /// to query the ECU DB.
        /// </summary>
        public int CurrentVehicleId { get { return _currentVehicleId; } }
        public string PreviouslyConnectedVehicleId { get { return _prevConnectedVehicleId; } }

        /// <summary>
        /// The list of ECUs that are used in the operation of the tool.
        /// </summary>
        public ArrayList ECUs { get { return _ECUs; } }
        /// <summary>
        /// The Device represented as an <see cref="ISLDevice" />
        /// </summary>
        public ISLDevice Device { get { return _device; } }
        /// <summary>
        /// The System configuration for this tool
        /// </summary>
        public DealerDiagnosticSystemConfiguration Configuration { get { return _configuration; } }
        /// <summary>
        /// The current connection state
        /// </summary>
        public DeviceConnectionStateChange DeviceConnectionState { get { return _DeviceConnectionState; } private set { _DeviceConnectionState = value; } }
        /// <summary>
        /// The current connection state of the vehicle ECUs
        /// </summary>
        public VehicleConnectionStateChange VehicleConnectionState { get { return _VehicleConnectionState; } set { _VehicleConnectionState = value; } }
        /// <summary>
        /// The connection string used when connected
        /// </summary>
        public string CurrentConnectionString { get { return _currentConnectionString; } }
        /// <summary>
        /// Singleton instance of the tool
        /// </summary>
        public static Tool Instance { get { return _this ?? ( _this = new Tool() ); } }
        public FeatureLock FeatureLock { get { return _featureLock; } }
        /// <summary>
        /// authentication token
        /// </summary>
        public Authentication Authentication { get; private set; }
        /// <summary>
        /// Timestamp when Power Resumed. Default value if the system has not gone to sleep.
        /// </summary>
        public DateTime PowerResumeTime { get; private set; }
        public bool WatchingForNewECUReconnect { get { return _WatchingForNewECUReconnect; } set { _WatchingForNewECUReconnect = value; } }
        public Vehicle ConnectedVehicle { get { return _connectedVehicle; } }

        Dictionary<int, byte> _baudRateToDeviceMap = new Dictionary<int, byte>()
        {{576000, 2}, {115200, 10}, {4800, 240}};

        //
        // Private Members
        //
        private int _accesslevel;
        private int _numRetries;
        private ArrayList _ECUs;
        private int _currentVehicleId;
        private DealerDiagnosticSystemConfiguration _configuration;
        private ISLDevice _device;
        private Logging _logging;
        private string _currentConnectionString;
        private DeviceConnectionStateChange _DeviceConnectionState;
        private VehicleConnectionStateChange _VehicleConnectionState;
        private int _oldVehicleId = INVALID_VEHICLE;
        private object _syncLockConnect = new object();

        private static Tool _this;
        private FeatureLock _featureLock;
        private Vehicle _connectedVehicle;

        private string _prevConnectedVehicleId;

        private bool _WatchingForNewECUReconnect;

        private const int INVALID_VEHICLE = Int32.MinValue;

        /// <summary>
        /// Constructor. Initializes the object.
        /// </summary>
        private Tool()
        {
            // Set the singleton instance
            _this = this;

            // Initialize members
            _numRetries = 0;
            _ECUs = new ArrayList();
            _logging = new Logging();
            _configuration = new DealerDiagnosticSystemConfiguration( null );
            _WatchingForNewECUReconnect = false;
            PowerResumeTime = DateTime.MinValue;

            try
            {
                // The feature lock is read before Authentication exists, so a login during
                // construction cannot race with this first load.
                ReadFeatureLock();

                Authentication = new Authentication();
                Authentication.OnUserLogin += new EventHandler<EventArgs>( Authentication_OnUserLogin );

                // The device type is built at run time from the configured endpoint type. If any
                // step fails, the exception is only logged and _device stays null.
                Type deviceType = typeof( SLDevice<> ).MakeGenericType( _configuration.EndPointType );

                _device = Activator.CreateInstance( deviceType ) as ISLDevice;

                // Hook up the indication event
                _device.DataReceived += _device_PacketReceived;

                _DeviceConnectionState = DeviceConnectionStateChange.Disconnected;
            }
            catch( Exception e )
            {
                Logging.Log.ErrorException( "Tool instantiation, failed to set up device. ", e );
            }
        }

        /// <summary>
        /// Create the tool and the appropriate EndPoint type
        /// </summary>
        /// <returns></returns>
        static public Tool Create()
        {
            // The constructor assigns _this, so Instance returns the tool created most recently
            // here. These static subscriptions are added on every call to Create.
            Tool tool = new Tool();

            // Hook the endpoint change events
            EndPoint.EndPointStateChanged += EndPoint_EndPointStateChanged;
            EndPoint.ListenForStateChanges( tool.Configuration.EndPointType );

            // Hook the power state change events
            SystemEvents.PowerModeChanged += OnPowerModeChanged;

            return tool;
        }

        /// <summary>
        /// Recover from sleep.  There appears to be device issues when resuming from sleep without a disconnect/connect
        /// cycle
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static private void OnPowerModeChanged( object sender, PowerModeChangedEventArgs e )
        {
            Logging.Log.Debug( "OnPowerModeChanged to " + e.Mode.ToString() );

            // After resume the device is disconnected and reconnected. The saved vehicle ID is
            // kept so the vehicle can be reattached once the device is back.
            if( e.Mode == PowerModes.Resume )
            {
                Tool.Instance.PowerResumeTime = DateTime.Now;

                if( Tool.Instance.ConnectedVehicle != null )
                {
                    // Save the connected vehicle ID so we can reconnect to it after we are back online
                    Tool.Instance._oldVehicleId = Tool.Instance.ConnectedVehicle.AppId;
                }

                Logging.Log.Debug( "OnPowerModeChanged. trying to disconnect" );
                // Disconnect the existing connection and wait a little bit for the device to reset
                Tool.Instance.Disconnect();
                // This gives the device time to reset before the reconnect is queued.
                Thread.Sleep( 500 );

                if( Tool.Instance.DeviceConnectionState != DeviceConnectionStateChange.Connected )
                {
                    Logging.Log.Debug( "OnPowerModeChanged. trying to connect" );
                    // Recreate the connecton
                    Tool.Instance.TryToConnect();
                    // if we were connected to a vehicle before, try to reconnect
                    if( Tool.Instance._oldVehicleId != INVALID_VEHICLE )
                    {
                        Tool.Instance.ConnectToVehicle( Tool.Instance._oldVehicleId );
                    }
                }
            }
        }

        /// <summary>
        /// Notification of an endpoint add or remove.  If the endpoint deleted matches the one being
        /// used by the tool, then a disconnect is performed.  If a new endpoint matching the end
        /// point type then a connect operation is performed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static private void EndPoint_EndPointStateChanged( object sender, EndPoint.EndPointStateChangeArg e )
        {
            PRIVIVAN.DNL2.Core.Log.GetLibLog().Debug( "EndPoint state change: " + e.Reason.ToString() + ", " + e.EndPointInformation.ConnectionString );
            Logging.Log.Debug( "EndPoint state change: " + e.Reason.ToString() + ", " + e.EndPointInformation.ConnectionString );

            try
            {
                // Add event
                if( e.Reason == EndPoint.EndPointStateChangeReason.DeviceArrival )
                {
                    Logging.Log.Debug( "EndPoint Device Arrival" );

                    // An arrival while already connected is only logged, so plugging in a second
                    // interface does not switch the active one.
                    if( Tool.Instance.DeviceConnectionState != DeviceConnectionStateChange.Connected )
                    {
                        Logging.Log.Debug( "EndPoint Device Arrival. trying to connect" );

                        // The device doesnt know it is connected, so connect it
                        Tool.Instance.TryToConnect();

                        // if we were connected to a vehicle before, try to reconnect
                        if( Tool.Instance._oldVehicleId != INVALID_VEHICLE )
                        {
                            Tool.Instance.ConnectToVehicle( Tool.Instance._oldVehicleId );
                        }
                    }
                    else
                    {
                        Logging.Log.Debug( "EndPoint Device Arrival, already connected? Tool.Instance.DeviceConnectionState=" + Tool.Instance.DeviceConnectionState );
                    }
                }
                // Remove event
                else if( e.Reason == EndPoint.EndPointStateChangeReason.DeviceRemoval )
                {
                    // If the device removed is in use or could be in use
                    if( ( Tool.Instance.DeviceConnectionState == DeviceConnectionStateChange.Connected ) &&
                        ( e.EndPointInformation.ConnectionString == Tool.Instance.Device.ConnectedDeviceInfo.ConnectionString ) )
                    {
                        if( Tool.Instance.ConnectedVehicle != null )
                        {
                            // Save the connected vehicle ID so we can reconnect to a different vehicle ID device of the same type is found
                            Tool.Instance._oldVehicleId = Tool.Instance.ConnectedVehicle.AppId;
                        }

                        Logging.Log.Debug( "EndPoint Device Removal. trying to disconnect" );

                        Tool.Instance.Disconnect();
                    }
                    else
                    {
                        Logging.Log.Debug( "EndPoint Device Removal, already disconnected? Tool.Instance.DeviceConnectionState=" + Tool.Instance.DeviceConnectionState );
                    }

                    // NoDevices is raised whenever no interfaces remain, even if the removed one
                    // was not in use.
                    if( Tool.Instance.GetComLinkDevices().Count == 0 )
                        Tool.Instance.OnConnectionStateChanged( DeviceConnectionStateChange.NoDevices, null );
                }
            }
            catch( Exception exception )
            {
                PRIVIVAN.DNL2.Core.Log.GetLibLog().ErrorException( "Error during EndPoint state change.", exception );
                Logging.Log.ErrorException( "Error during EndPoint state change.", exception );
            }
        }

        public void ClearVehicle()
        {
            _currentVehicleId = -1;
            ClearECUs();
            DisconnectFromVehicle();
            // Calling with no argument restores the 500k setup on both buses.
            ConfigureCAN(); //restore default setting if we pass some appropriate value
        }

        private void OnConnectionStateChanged( DeviceConnectionStateChange reason, Exception e )
        {
            lock( _syncLockConnect )
            {
                // The state is updated and handlers are invoked while holding _syncLockConnect. A
                // handler that waits on another thread which needs this lock will therefore block.
                // Monitor locks are re-entrant, so calls made on the same thread are fine.
                _DeviceConnectionState = reason;

                if( DeviceConnectionStateChanged != null )
                {
                    DeviceConnectionStateChanged( reason, e );
                }
            }
        }

        private void Instance_ECUConnectionNotification( IECU ecu, string reasontag, Exception e )
        {
            if( ECUConnectionStateChanged != null )
            {
                ECUConnectionStateChanged( ecu, reasontag, e );
            }
        }

        /// <summary>
        /// Disconnect from the device and dispose of database data
        /// </summary>
        public void Close()
        {
            // Close releases the vehicle, reports Disconnected, then closes the device link
            // itself.
            ClearVehicle();
            Disconnect();
            Device.Disconnect();
        }

        /// <summary>
        /// Connect to the default device from the list.
        /// </summary>
        public void ConnectToDefaultDevice()
        {
            List<EndPointInfo> ComLinkDevices = GetComLinkDevices();

            if( ComLinkDevices.Count == 0 )
                throw new InvalidOperationException( "Cannot connect to default device because no devices exist" );

            // DefaultDeviceIndex is not range-checked against the device list; an index past the
            // end throws ArgumentOutOfRangeException.
            this.Connect( ComLinkDevices[Configuration.DefaultDeviceIndex].ConnectionString );
        }

        /// <summary>
        /// Connect using the connection string
        /// </summary>
        /// <param name="connectionString"></param>
        public void Connect( string connectionString )
        {
            bool connected = false;
            Exception lastException = null;

            // Notify the client that we are connecting
            OnConnectionStateChanged( DeviceConnectionStateChange.Connecting, null );

            // Retry twice to account for previous disconnect
            for( int i = 0; i < 2; i++ )
            {
                try
                {
                    ConnectHelper( connectionString );
                    connected = true;
                }
                catch( Exception e )
                {
                    // The device will not be accessable immediately after disconnect is called,
                    // so wait for an indeterminite amount of time before trying to connect again
                    Thread.Sleep( 125 );
                    lastException = e;
                    continue;
                }

                break;
            }

            if( !connected )
            {
                // If we failed to connect, raise the failure event
                OnConnectionStateChanged( DeviceConnectionStateChange.ConnectionFailed, lastException );
                throw lastException;
            }

            // Notify the client that we are connected
            OnConnectionStateChanged( DeviceConnectionStateChange.Connected, null );
        }

        /// <summary>
        /// Disconnect from the device
        /// </summary>
        public void Disconnect()
        {
            // Re-entrant with the lock held by TryToConnect and ConnectToVehicle on the same
            // thread. Only the vehicle is released here; the device link itself stays open until
            // Close calls Device.Disconnect.
            lock(_syncLockConnect)
            {
                try
                {
                    DisconnectFromVehicle();
                    OnConnectionStateChanged( DeviceConnectionStateChange.Disconnected, null );
                }
                catch( Exception e )
                {
                    OnConnectionStateChanged( DeviceConnectionStateChange.DisconnectFailed, e );
                }
            }
        }

        /// <summary>
        /// queries and returns a list of Endpoints of the device installed in the PC
        /// </summary>
        /// <returns></returns>
        public List<EndPointInfo> GetComLinkDevices()
        {
            List<EndPointInfo> epi = PRIVIVAN.DNL2.Core.EndPoints.EndPoint.QueryEndPointLocation( Configuration.EndPointType );

            return epi;
        }

        /// <summary>
        /// Returns report ID information that was queried from the device.
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> DeviceInfo()
        {
            Dictionary<string, string> info = new Dictionary<string, string>();

            // _numRetries is only ever set to 0 here, so this makes a single attempt.
            SendAndWaitWithRetry( _numRetries,
                () =>
                {
                    SLDeviceData data;
                    byte[] payload;

                    data = Device.SendAndWait( SLDeviceCommand.ReportId, new byte[0], 1000 );
                    // The first payload byte is dropped and the rest is hex-encoded. An empty
                    // payload gives a negative length, which throws and is treated like any other
                    // failed attempt.
                    payload = new byte[data.Payload.Length - 1];
                    Array.Copy( data.Payload, 1, payload, 0, data.Payload.Length - 1 );
                    info["ReportID"] = payload.ToHexString();

                    data = Device.SendAndWait( SLDeviceCommand.ReportInf, new byte[0], 1000 );
                    payload = new byte[data.Payload.Length - 1];
                    Array.Copy( data.Payload, 1, payload, 0, data.Payload.Length - 1 );
                    info["ReportInf"] = payload.ToHexString();
                } );

            return info;
        }

        /// <summary>
        /// Updates the device firmware.
        /// </summary>
        /// <param name="progress"></param>
        /// <returns></returns>
        public bool DeviceUpdate( string filename, EventHandler<UpdateFirmwareProgressArgs> progress )
        {
            lock( this )
            {
                bool retVal = true;

                // get image
                FileStream fs = File.OpenRead( filename );

                byte[] image = new byte[fs.Length];
                fs.Read( image, 0, (int)fs.Length );
                fs.Close();

                // The cast yields null unless the device was built for the ACDM endpoint type;
                // UpdateFirmware then throws NullReferenceException.
                SLDevice<ACDMEndPoint> d = this.Device as SLDevice<ACDMEndPoint>;

                _updatingFirmwareFromImage = false;

                d.UpdateFirmware( image, progress );

                return retVal;
            }
        }

        public bool DeviceUpdate( byte[] image, EventHandler<UpdateFirmwareProgressArgs> progress )
        {
            lock( this )
            {
                bool retVal = true;

                SLDevice<ACDMEndPoint> d = this.Device as SLDevice<ACDMEndPoint>;

                _updatingFirmwareFromImage = true;

                d.UpdateFirmware( image, progress );

                return retVal;
            }
        }

        public void SendAndWaitWithRetry( int numRetries, Action action )
        {
            bool success = false;
            Exception lastException = null;

            // try numRetries, and increase the delay between attempts
            for( int i = 0; i < numRetries + 1; i++ )
            {
                try
                {
                    // call the action provided
                    action();
                    success = true;
                }
                catch( Exception e )
                {
                    lastException = e;
                    continue;
                }
                finally
                {
                    // delay an indeterminite amount of time before retrying
                    // use autoreset event for pausing so that a context switch also occurs
                    // be sure to wait a little bit so that the device has a chance to process the request.
                    if( !success && numRetries > 0 )
                    {
                        new AutoResetEvent( false ).WaitOne( 150 ); // milliseconds
                    }
                }
                // This is reached only after a successful action; a failed attempt continues the
                // loop before getting here.
                break;
            }

            // re-throw the exception from the retried action here
            if( !success )
            {
                throw lastException;
            }
        }

        public void EnableFilterForCANID( int filterNumber, int standardCANID, int numRetries = 0, int timeout = 2000 )
        {
            // Filter numbers 0 and 2 are rejected. Any other value is sent, truncated to its low
            // byte.
            if( filterNumber == 0 || filterNumber == 2 )
                throw new ArgumentException( "Filter number is invalid" );

            SendAndWaitWithRetry( numRetries,
                () =>
                {
                    // Stale frames are flushed first so that the reply to this command is not
                    // confused with earlier traffic. The flush is repeated on every retry.
                    Device.FlushReceiveBuffers();
                    Device.SendAndWait(
                    SLDeviceCommand.SetFilter,
                    new byte[]
                    {
                        (byte) filterNumber,
                        (byte) ( ( standardCANID >> 3 ) & 0xFF ),
                        (byte) ( ( standardCANID ) & 0x07 ),
                    },
                    timeout
                    );
                } );
        }

        /// <summary>
        /// Returns report inf information that was queried from the device.
        /// </summary>
        /// <returns></returns>
        public bool ReportInf()
        {
            lock( this )
            {
                bool retVal = true;

                try
                {
                    // Only whether a reply arrived within 2 s is reported; the payload is
                    // discarded.
                    SLDeviceData data = Device.SendAndWait( SLDeviceCommand.ReportInf, new byte[0], 2000 );
                }
                catch( Exception )
                {
                    retVal = false;
                    return retVal;
                }

                return retVal;
            }
        }

        public byte[] ReportVersion()
        {
            byte[] payload = null;

            lock( this )
            {
                try
                {
                    SLDeviceData data = Device.SendAndWait( SLDeviceCommand.ReportVersion, new byte[0], 500 );
                    payload = data.Payload;
                }
                catch
                {
                }
            }

            return payload;
        }

        public byte[] ReadLogPages( uint pageNum, byte count )
        {
            lock( this )
            {
                try
                {
                    SLDeviceData data = Device.SendAndWait( SLDeviceCommand.ReadLogPages, new byte[5]
                    {
                        (byte)( ( pageNum >> 24 ) & 0xFF ),
                        (byte)( ( pageNum & 0x00FF0000 ) >> 16 ),
                        (byte)( ( pageNum & 0x0000FF00 ) >> 8 ),
                        (byte)( ( pageNum & 0x000000FF ) ),
                        count
                    }, 2000 );

                    // Only the first 512 bytes of the reply are returned. A shorter payload makes
                    // Array.Copy throw, and the caller then gets null.
                    byte[] pibList = new byte[512];

                    Array.Copy( data.Payload, pibList, pibList.Length );

                    return pibList;
                }
                catch (Exception e)
                {
                    Logging.Log.DebugException("ReadLogPages failed. ", e);
                }
            }
            return null;
        }

        public bool SetLogMode(LogMode mode)
        {
            lock (this)
            {
                try
                {
                    int tries = 0;
                    SLDeviceData data = null;
                    // Up to 10 attempts of 500 ms each are made. If every attempt throws, data
                    // stays null, the payload access below throws, and the outer catch returns
                    // false.
                    while(data == null && tries++ < 10)
                    {
                        try
                        {
                            data = Device.SendAndWait(SLDeviceCommand.SetLogMode, new byte[1] { (byte)mode }, 500);
                        }
                        catch (Exception e)
                        {
                            Logging.Log.DebugException("SetLogMode failed, retrying.", e);
                        }
                    }

                    Logging.Log.Debug("SetLogMode(" + mode + ")");
                    // A first payload byte of zero means the device accepted the mode.
                    return (data.Payload[0] == 0);
                }
                catch (Exception e)
                {
                    Logging.Log.DebugException("SetLogMode failed. ", e);
                }
            }
            return false;
        }

        public bool InitLogFilesystem()
        {
            lock (this)
            {
                try
                {
                    SLDeviceData data = Device.SendAndWait(SLDeviceCommand.InitLogFS, new byte[0], 2000);
                    // A first payload byte of zero means the device accepted the command.
                    return (data.Payload[0] == 0);
                }
                catch (Exception e)
                {
                    Logging.Log.DebugException("InitLogFilesystem failed. ", e);
                }
            }
            return false;
        }

        public bool IsLoggingEnabled()
        {
            try
            {
                // The header page can only be read in Command mode. Every path leaves the device
                // in either Logging mode (header found) or Reporting mode.
                if (!App.TheTool.SetLogMode(LogMode.Command))
                    throw new Exception("Could not enter command mode.");

                byte[] headerPage = App.TheTool.ReadLogPages(0, 1);
                // A formatted log filesystem is recognised by the 12-character ASCII marker at the
                // start of page 0. A null page, meaning the read failed, counts as not enabled.
                if (headerPage != null && System.Text.Encoding.ASCII.GetString(headerPage, 0, 12).Equals("TRIPLOGSDISK"))
                {
                    App.TheTool.SetLogMode(LogMode.Logging); // leave it in logging mode if possible
                    return true;
                }
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("IsLoggingEnabled failed. ", e);
            }

            App.TheTool.SetLogMode(LogMode.Reporting);
            return false;
        }

        public bool EraseLogPages(byte howMany)
        {
            lock (this)
            {
                try
                {
                    SLDeviceData data = Device.SendAndWait(SLDeviceCommand.EraseLogPages, new byte[1] { howMany }, 2000);
                    return (data.Payload[0] == 0);
                }
                catch (Exception e)
                {
                    Logging.Log.DebugException("EraseLogPages failed. ", e);
                    // Unlike the other log commands, a failure here is rethrown to the caller
                    // after logging, rather than turned into false.
                    throw e;
                }
            }
        }

        /// <summary>
        /// Sends a command to the device and reports whether it was answered.
        /// </summary>
        /// <returns></returns>
        public bool TryDeviceReboot()
        {
            bool retVal = true;

            try
            {
                // This sends the ReportID command and returns true if it answered within 2 s.
                Device.SendAndWait( SLDeviceCommand.ReportId, new byte[0], 2000 );
            }
            catch( Exception )
            {
                retVal = false;
            }

            return retVal;
        }

        public IECU getECUFromId( int id )
        {
            IECU newecu = null;

            // vals[1] holds the protocol name and vals[2] and vals[3] the two numeric values
            // passed to the ECU. A value that fails to parse becomes 0.
            object[] vals = App.TheDataLayer.GetECUFromId( id );

            EngineType er;

            if( vals[1].Equals( "ISO15765" ) )
            {
                er = EngineType.Iso15765;
            }
            else if( vals[1].Equals( "ISO14229" ) )
            {
                er = EngineType.Iso14229;
            }
            else if( vals[1].Equals( "J1939" ) )
            {
                er = EngineType.J1939;
            }
            else if( vals[1].Equals( "KW2000" ) )
            {
                er = EngineType.KW2000;
            }
            else
            {
                // An unrecognised protocol name falls back to the enum's default value rather than
                // failing.
                er = default( EngineType );
            }

            // "N/A" means no ECU object is created and the method returns null.
            if( !vals[1].Equals( "N/A" ) )
            {
                int svalue;
                int.TryParse( vals[2].ToString(), out svalue );
                int rvalue;
                int.TryParse( vals[3].ToString(), out rvalue );


                // This mapping must stay in step with getECUTypeFromId. Several IDs share one
                // class (for example 2, 28 and 39, or 10 and 26). IDs that are not listed return
                // null.
                switch( id )
                {
                    case 1:
                        newecu = new ECU_Gauge_Medallion_ISO( er, id, this.AccessLevel, svalue, rvalue );
                        break;
                    case 2:
                        newecu = new ECU_Engine_Synerject_M3C( er, id, this.AccessLevel, svalue, rvalue );
                        break;
                    case 3:
                        newecu = new ECU_EPS_Globe_ISO_Gen1( er, id, this.AccessLevel, svalue, rvalue );
                        break;
                    case 4:
                        newecu = new ECU_EPS_Globe_J1939( er, id, this.AccessLevel, svalue, rvalue );
                        break;
                    case 5:
                        newecu = new ECU_Engine_Weldetor_2S_Snow( er, id, this.AccessLevel, svalue, rvalue );
                        break;
                    case 6:
                        newecu = new ECU_Gauge_Medallion_Legacy( er, id, this.AccessLevel, svalue, rvalue );
                        break;
                    case 7:
                        newecu = new ECU_Gauge_Medallion_Pixel( er, id, this.AccessLevel, svalue, rvalue );
                        break;
                    case 8:
                        newecu = new ECU_Engine_Synerject_M3D( er, id, this.AccessLevel, svalue, rvalue );
                        break;
                    case 9:
                        newecu = new ECU_EPS_Globe_ISO_Gen2( er, id, this.AccessLevel, svalue, rvalue );
                        break;
                    case 10:
                        // this is the ID for the powersports gauges (medallion has ecu id 26)
                        newecu = new ECU_Gauge_Medallion_Powersports( er, id, this.AccessLevel, svalue, rvalue );
                        break;

                    // Generic legacy snowmobile engines to support 11-22
                    //
                    case 11:
                    case 12:
                    case 13:
                    case 14:
                    case 15:
                    case 16:
                    case 17:
                    case 18:
                    case 19:
                    case 20:
                    case 21:
                    case 22:
                        newecu = new ECU_Engine_Generic_Legacy_Snow( er, id, this.AccessLevel, svalue, rvalue );
                        break;

                    case 23:
                        newecu = new ECU_Engine_Melvirix_Snow( er, id, this.AccessLevel, svalue, rvalue );
                        break;

                    case 25:
                        newecu = new ECU_EPS_Globe_ISO_Gen5( er, id, this.AccessLevel, svalue, rvalue );
                        break;

                    case 26: // medallion-ecu-27@2.3, medallion again new part number (193400325) needs to be detected separately and displayed the same as before
                        newecu = new ECU_Gauge_Medallion_Powersports( er, id, this.AccessLevel, svalue, rvalue );
                        break;

                    case 27: // On 5/10, we did a build where ECU changed from original 95661-16551FGE to 95661-44C51-FGE
                        newecu = new ECU_Engine_Synerject_M3D( er, id, this.AccessLevel, svalue, rvalue );
                        break;

                    case 28: // and on 6/11 ECU changed to final release 95661-44C55-FGE - e.g. used in FC150 after k56
                        newecu = new ECU_Engine_Synerject_M3C( er, id, this.AccessLevel, svalue, rvalue );
                        break;

                    case 29:
                        // kongsberg physically looks identical too...
                        newecu = new ECU_EPS_Kongsberg( er, id, this.AccessLevel, svalue, rvalue );
                        break;
                    
                    case 38:
                        // honeywell / GHSP uses a sensor module instead od handle bar sensors.
                        newecu = new ECU_Handlebar_Honeywell( er, id, this.AccessLevel, svalue, rvalue );
                        break;

                    case 39:
                        newecu = new ECU_Engine_Synerject_M3C(er, id, this.AccessLevel, svalue, rvalue);
                        break;
                    
                    case 41:
                        // renamed for 44 launch
                        newecu = new ECU_Engine_Fentanex_M3D(er, id, this.AccessLevel, svalue, rvalue);
                        break;

                    case 42: // newley added electrigon for K44 and 90766-18271
                        newecu = new ECU_EPS_Globe_Fentanex(er, id, this.AccessLevel, svalue, rvalue);
                        break;
                    
                    case 43: // newley added medallion/spectra gauge
                        newecu = new ECU_Gauge_Fentanex(er, id, this.AccessLevel, svalue, rvalue);
                        break;

                    case 44: // newley added for 44/45 launch
                        newecu = new ECU_Engine_Synerject_M3D_ETC(er, id, this.AccessLevel, svalue, rvalue);
                        break;

                    case 92:
                        newecu = new ECU_SCM_Medallion(er, id, this.AccessLevel, svalue, rvalue);
                        break;

                    default:
                        Logging.Log.Trace( "Unknown ECU id=" + id + ", not adding this ECU." );
                        break;
                }
            }

            return newecu;
        }

        public System.Type getECUTypeFromId( int id )
        {
            // This mirrors the switch in getECUFromId. It returns null for unknown IDs without
            // consulting the database.
            switch( id )
            {
                case 1:
                    return typeof( ECU_Gauge_Medallion_ISO );
                case 2:
                    return typeof( ECU_Engine_Synerject_M3C );
                case 3:
                    return typeof( ECU_EPS_Globe_ISO_Gen1 );
                case 4:
                    return typeof( ECU_EPS_Globe_J1939 );
                case 5:
                    return typeof( ECU_Engine_Weldetor_2S_Snow );
                case 6:
                    return typeof( ECU_Gauge_Medallion_Legacy );
                case 7:
                    return typeof( ECU_Gauge_Medallion_Pixel );
                case 8:
                    return typeof( ECU_Engine_Synerject_M3D );
                case 9:
                    return typeof( ECU_EPS_Globe_ISO_Gen2 );
                case 10:
                    return typeof( ECU_Gauge_Medallion_Powersports );

                // Generic legacy snowmobile engines to support 11-22
                //
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                case 16:
                case 17:
                case 18:
                case 19:
                case 20:
                case 21:
                case 22:
                    return typeof( ECU_Engine_Generic_Legacy_Snow );

                case 23:
                    return typeof( ECU_Engine_Melvirix_Snow );

                case 25:
                    return typeof( ECU_EPS_Globe_ISO_Gen5 );

                case 26: // medallion-ecu-27@2.3, medallion again new part number (193400325) needs to be detected separately and displayed the same as before
                    return typeof( ECU_Gauge_Medallion_Powersports );

                case 27: // On 5/10, we did a build where ECU changed from original 95661-16551FGE to 95661-44C51-FGE
                    return typeof( ECU_Engine_Synerject_M3D );

                case 28: // and on 6/11 ECU changed to final release 95661-44C55-FGE - e.g. used in FC150 after k56
                    return typeof( ECU_Engine_Synerject_M3C );

                case 29:
                    // kongsberg physically looks identical too...
                    return typeof( ECU_EPS_Kongsberg );

                case 38:
                    return typeof( ECU_Handlebar_Honeywell );

                case 39:
                    return typeof( ECU_Engine_Synerject_M3C );

                case 41:
                    // renamed for 44 launch
                    return typeof(ECU_Engine_Fentanex_M3D);
                
                case 42:
                    return typeof(ECU_EPS_Globe_Fentanex);

                case 43:
                    return typeof(ECU_Gauge_Fentanex);

                case 44:
                    return typeof(ECU_Engine_Synerject_M3D_ETC);

                case 92:
                    return typeof(ECU_SCM_Medallion);
            }
            return null;
        }

        public void ConfigureCAN(bool fentanex = false)
        {
            try
            {
                if (fentanex)
                {
                    // Failures here are only logged, so connecting to the vehicle continues with
                    // whatever CAN setting the device already had.
                    Device.SendAndWait(SLDeviceCommand.ConfigCAN, new byte[] { 0x01, 0xB5, 0x01, 0x01 }, 250); // both buses to 250000
                    Logging.Log.Debug("Set CAN2 to 250k");
                }
                else
                {
                    Device.SendAndWait(SLDeviceCommand.ConfigCAN, new byte[] { 0x00, 0xAD, 0x02, 0x00 }, 250); // CAN1 to 500000
                    Logging.Log.Debug("Set CAN1 to 500k");
                    Device.SendAndWait(SLDeviceCommand.ConfigCAN, new byte[] { 0x00, 0xAD, 0x02, 0x01 }, 250); // CAN2 always 500000
                    Logging.Log.Debug("Set CAN2 to 500k");
                }
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("Could not configure CAN.", e);
            }
        }

        public void ConnectToVehicle(int selectedvehicleid = 0, string mfgnum = "", string modelnumber = null)
        {
            // The vehicle setup runs on the thread pool under _syncLockConnect, so it is
            // serialised with TryToConnect. The caller returns before any ECU exists.
            System.Threading.ThreadPool.QueueUserWorkItem( ( state ) =>
            {
                lock( _syncLockConnect )
                {
                    bool fentanex = false;

                    Logging.Log.Debug( "Connecting to vehicle id=" + selectedvehicleid + ", mfgnum=" + mfgnum );

                    // assume that the vinfromfile has set the correct vehicle Id for the currently identified vehicle via barcode, vin check or manual lookup
                    _currentVehicleId = selectedvehicleid;

                    // get the ECUs for the given vehicle and create the correct object types
                    var ecus = App.TheDataLayer.GetECUsFromVehicleId( _currentVehicleId );
                    if( ecus == null )
                    {
                        Logging.Log.Debug( "database ERROR, no ECUs found for vehicle " + _currentVehicleId );
                        return;
                    }

                    try
                    {
                        foreach( var ecu in ecus )
                        {
                            int t;

                            int.TryParse( ecu[0].ToString(), out t );
                            // Any of ECU IDs 41, 42 or 43 selects the other CAN setup for the
                            // whole vehicle, so the buses are configured before the first ECU is
                            // contacted.
                            if( t == 41 || t == 42 || t == 43 )
                            {
                                fentanex = true;
                                break;
                            }
                        }

                        ConfigureCAN( fentanex ); // initialize paddle can so we don't have the first ECU as a failure
                    }
                    catch(Exception e)
                    {
                        Logging.Log.DebugException("Error sending ConfigCAN.", e);
                    }

                    // clear out all existing ECUs
                    ClearECUs();

                    // now pull the ECUs for this vehicle
                    lock( this.ECUs )
                    {
                        foreach( var ecu in ecus )
                        {
                            int ecuId;
                            int.TryParse( ecu[0].ToString(), out ecuId );
                            Logging.Log.Debug( "Looking at ecu id " + ecuId );
                            // ECUs whose protocol column is "N/A" are skipped here; getECUFromId
                            // would return null for them anyway.
                            if( ecu[1].Equals( "N/A" ) ) // skip those marked N/A in this vehicle's ecu list
                            {
                                continue;
                            }

                            IECU newECU = getECUFromId( ecuId );

                            if( newECU != null )
                            {
                                Logging.Log.Debug( "Looking at newecu.ECUDBIdentifier " + newECU.ECUDBIdentifier );

                                // Work-around for EPS - yoiu can have more than one, which one will you find?
                                if( newECU.Application == ECUApplicationEnum.ecuPowerSteering )
                                {
                                    int possibleEPS = App.TheTool.FindEPS( newECU.ECUDBIdentifier );
                                    if( possibleEPS > 0 )
                                    {
                                        // Found one!!
                                        IECU gotIt = getECUFromId( possibleEPS );
                                        // ecu[4] is the TypeName used later as the dictionary key
                                        // for the Vehicle.
                                        gotIt.TypeName = ecu[4].ToString();
                                        this.ECUs.Add( gotIt );
                                    }

                                }
                                else
                                {
                                    newECU.TypeName = ecu[4].ToString();
                                    Logging.Log.Debug( "Adding ecu " + newECU.EngineType );
                                    this.ECUs.Add( newECU );
                                }
                            }
                            else
                            {
                                Logging.Log.Debug( "getECUFromId(" + ecuId + ") = null." );
                            }
                        }

                        // The old vehicle is released only after the new ECU list is built, and
                        // before the new Vehicle subscribes to state changes.
                        DisconnectFromVehicle();

                        // instantiate Vehicle Object
                        if( selectedvehicleid != -1 )
                        {
                            Logging.Log.Debug( "Instantiating new Vehicle" );
                            IDictionary<string, IECU> dictEcus = new Dictionary<string, IECU>();
                            foreach( IECU ecu in this.ECUs )
                            {
                                Logging.Log.Debug( "Initializing ecu " + ecu.EngineType );
                                // ECUs are keyed by TypeName from the database. Two ECUs with the
                                // same TypeName make Dictionary.Add throw, which escapes the
                                // thread-pool work item.
                                dictEcus.Add( ecu.TypeName, ecu );

                                ecu.ECUConnectionStateChanged += Instance_ECUConnectionNotification;
                                ecu.InitializeECUProtocol();
                            }

                            _connectedVehicle = new Vehicle( selectedvehicleid, dictEcus, mfgnum, modelnumber );
                            _connectedVehicle.VehicleStateChanged += _connectedVehicle_VehicleStateChanged;
                        }
                    }
                }
            } );
        }

        public void DisconnectFromVehicle()
        {
            try
            {
                if( this._connectedVehicle != null )
                {
                    Logging.Log.Debug( "Disconnecting from vehicle: " + _connectedVehicle.UniqueVehicleId );
                    this._connectedVehicle.VehicleStateChanged -= _connectedVehicle_VehicleStateChanged;
                    this._connectedVehicle.Dispose();
                    this._connectedVehicle = null;
                    // Clearing the previous unique ID means the next connection is not compared
                    // against this vehicle.
                    _prevConnectedVehicleId = null;
                }
            }
            catch( Exception e )
            {
                Logging.Log.DebugException( "Caught exception in DisconnectFromVehicle()", e );
            }
        }

        public void TryToConnect()
        {
            // Run on a separate thread to avoid stalling the UI
            System.Threading.ThreadPool.QueueUserWorkItem( ( state ) =>
            {
                lock( _syncLockConnect )
                {
                    try
                    {
                        // Ignore this request if we are already connected
                        if( Tool.Instance.DeviceConnectionState == DeviceConnectionStateChange.Connected )
                            return;

                        Disconnect();

                        if( GetComLinkDevices().Count == 0 )
                            Tool.Instance.OnConnectionStateChanged( DeviceConnectionStateChange.NoDevices, null );
                        else
                            ConnectToDefaultDevice();
                    }
                    catch( Exception e )
                    {
                        Logging.Log.ErrorException( "Failed to connect.", e );
                        Disconnect();
                        // Any connect failure is reported as NoDevices after the ConnectionFailed
                        // that Connect has already raised, so listeners see both in that order.
                        Tool.Instance.OnConnectionStateChanged( DeviceConnectionStateChange.NoDevices, null );
                    }
                }
            } );
        }


        private void Connect( string connectionString, IDictionary<string, string> args )
        {
            EndPointInfo ep = PRIVIVAN.DNL2.Core.EndPoints.EndPoint.QueryEndPointInfo( Device.EndPointType, connectionString, args );

            _currentConnectionString = connectionString;
            Device.Connect( ep );
        }

        /// <summary>
        /// Connect to the device and run the post connect steps
        /// </summary>
        /// <param name="connectionString"></param>
        private void ConnectHelper( string connectionString )
        {
            // build an args and query list
            var args = PRIVIVAN.DNL2.Core.EndPoints.EndPoint.GetEndPointConfiguration( Configuration.EndPointType );

            // connect to the tool at the supported baud rate
            int originalBaudRate = Convert.ToInt32( args["BaudRate"] );
            // Only one baud rate is tried. The device is closed first because it may still be open
            // at another rate, and reopening at this rate overrides it.
            foreach( int baudRate in new int[] { 576000 } )
            {
                // force a disconnect here in case the device is already open at a different baud rate
                if( Device.Connected )
                {
                    Device.Disconnect();
                }

                // set the new baud rate and connect
                args["BaudRate"] = baudRate.ToString();
                Connect( connectionString, args );
            }

            // If the device did not report connected, this throws, and Connect retries or reports
            // ConnectionFailed.
            if( Device.Connected )
            {
                // set the baud rate back the way the user configured it once we are done
                args["BaudRate"] = originalBaudRate.ToString();

                DoPostConnect();
                return;
            }

            // Couldn't connect, so raise an exception
            throw new Exception( "Unable to communicate with the device using any of the configured baud rates" );
        }

        private void SetDeviceMasks()
        {
            SendAndWaitWithRetry( _numRetries,
                () =>
                {
                    Device.SendAndWait( SLDeviceCommand.SetMask, new byte[5]
                        {
                            0x00, // set the Rx mask for the can controller
                            0xFF, // 11-8 bits of the Id
                            0xFF, // 7-0 bits of the Id
                                    // This means all incoming CAN msgs are sent to the host
                            0x00, // unused
                            0x00, // unused
                        }, 2000 );

                    Device.SendAndWait( SLDeviceCommand.SetMask, new byte[5]
                        {
                            0x01, // set the Rx mask for the can controller
                            0xFF, // 11-8 bits of the Id
                            0xFF, // 7-0 bits of the Id
                                    // This means all incoming CAN msgs are sent to the host
                            0x00, //unused
                            0x00, //unused
                        }, 2000 );
                } );
        }

        private void DoPostConnect()
        {
            // The device is put into Reporting mode before the version query, so a device left in
            // Logging or Command mode still answers normal commands.
            SetLogMode(LogMode.Reporting);

            // initialize paddle can so we don't have the first ECU as a failure
            if( this._connectedVehicle != null ) // this only happens during init, while we have no communication the paddle is getting junk
            {
                Device.SendAndWait( SLDeviceCommand.ConfigCAN, new byte[3] { 0x00, 0xAD, 0x02 }, 250 ); // some devices time out here...
            }

            // Device is connected, now check the version
            CheckAndUpdateDeviceFirmware();
        }

        private bool _updatingFirmwareFromImage = false;
        private int _firmwareUpdateRetries = 0;

        public void CheckAndUpdateDeviceFirmware()
        {
            bool updateFirmware = false;

            // A null version means the device did not answer within 500 ms. In that case an update
            // is attempted only when a forced version is configured.
            byte[] versionInfo = ReportVersion();

            bool forceFirmwareUpdate = Properties.Settings.Default.DeviceForceVersion;
            // A forced update applies only at access level 1 or below; higher levels never force a
            // downgrade or reflash.
            if(App.TheTool.AccessLevel > 1)
            {
                forceFirmwareUpdate = false;
            }

            if( versionInfo == null )
            {
                Logging.Log.Debug( "Device Version: No response" );

                // if force update is enabled, then we need to try an firmware update
                if( forceFirmwareUpdate )
                {
                    updateFirmware = true;
                }
                else
                {
                    return;
                }
            }
            else if( versionInfo.Length < 4 && versionInfo[0] == 0xFA )
            {
                // If we didn't get 4 bytes for version, but we got 0xFA, then we are in bootloader
                // Update the firmware
                Logging.Log.Debug( "Device Version: None - Running in bootloader" );
                updateFirmware = true;
            }
            else
            {
                Logging.Log.Debug( "Device Version: App=" + versionInfo[0] + " Major=" + versionInfo[1] + " Minor=" + versionInfo[2] + " Build=" + versionInfo[3] );

                // Versions are compared field by field: major, then minor, then build. For
                // example, with configured 2.4.0, a device at 2.3.9 is updated, while a device at
                // 2.5.0 is updated only when forced.
                if( versionInfo[1] < Settings.Default.DeviceMajor )
                {
                    updateFirmware = true;
                }
                else if( versionInfo[1] == Settings.Default.DeviceMajor )
                {
                    if( versionInfo[2] < Settings.Default.DeviceMinor )
                    {
                        updateFirmware = true;
                    }
                    else if( versionInfo[2] == Settings.Default.DeviceMinor )
                    {
                        if( versionInfo[3] < Settings.Default.DeviceBuild )
                        {
                            updateFirmware = true;
                        }
                        else
                        {
                            if( forceFirmwareUpdate )
                            {
                                // Device build is newer but we are forcing an update. Update anyway :)
                                if( versionInfo[3] != Settings.Default.DeviceBuild )
                                {
                                    updateFirmware = true;
                                }
                            }
                        }
                    }
                    else // ( app.Settings.DeviceMinor < versionInfo[2] )
                    {
                        if( forceFirmwareUpdate )
                        {
                            // Device is newer but we are forcing an update. Update anyway :)
                            updateFirmware = true;
                        }
                    }
                }
                else // ( app.Settings.DeviceMajor < versionInfo[1] )
                {
                    if( forceFirmwareUpdate )
                    {
                        // Device is newer but we are forcing an update. Update anyway :)
                        updateFirmware = true;
                    }
                }
            }

            if( updateFirmware )
            {
                // Update the firmware
                Logging.Log.Debug( "Updating device to " + Settings.Default.DeviceMajor + "." + Settings.Default.DeviceMinor + "." + Settings.Default.DeviceBuild );

                _firmwareUpdateRetries = 0;
                // The embedded firmware resource is passed as an image, so
                // _updatingFirmwareFromImage is set and failures are retried.
                this.DeviceUpdate( Properties.Resources.ACDM_File, updateFirmwareProgress );
            }
            else if( versionInfo != null )
            {
                bool loggingEnabled = false;
                try
                {
                    loggingEnabled = App.TheTool.IsLoggingEnabled();
                }
                catch (Exception e)
                {
                    Logging.Log.DebugException("IsLoggingEnabled failed. ", e);
                }
                Logging.Log.Debug("LoggingEnabled=" + loggingEnabled);
                if (loggingEnabled)
                {
                    // LoggingMode is raised as a connection state, so it replaces Connected in
                    // DeviceConnectionState.
                    OnConnectionStateChanged(DeviceConnectionStateChange.LoggingMode, null);
                }
            }
        }

        /// <summary>
        /// get the associated ECU object from the list of loaded ECUs
        /// </summary>
        /// <returns></returns>
        public IECU EngineECU()
        {
            IECU newecu = null;

            // CurrentVehicleId is -1 after ClearVehicle and 0 before any vehicle, so both return
            // null here.
            if( this.CurrentVehicleId > 0 )
            {
                lock( ECUs )
                {
                    // If more than one engine ECU is loaded, the last one in the list wins. Its
                    // protocol is initialised on first access.
                    foreach( var ecu in this.ECUs )
                    {
                        if( ( (IECU)ecu ).Application == ECUApplicationEnum.ecuEngine )
                        {
                            newecu = (IECU) ecu;
                            if( newecu.Protocol == null )
                            {
                                newecu.InitializeECUProtocol();
                            }
                        }
                    }
                }
            }

            return newecu;
        }

        /// <summary>
        /// get the associated ECU object from the list of loaded ECUs
        /// </summary>
        /// <returns></returns>
        public IECU GaugeECU()
        {
            IECU newecu = null;

            if( this.CurrentVehicleId > 0 )
            {
                lock( this.ECUs )
                {
                    // If more than one gauge ECU is loaded, the last one in the list wins.
                    foreach( var ecu in this.ECUs )
                    {
                        if( ( (IECU)ecu ).Application == ECUApplicationEnum.ecuGauge )
                        {
                            newecu = (IECU) ecu;
                            if( newecu.Protocol == null )
                            {
                                newecu.InitializeECUProtocol();
                            }
                        }
                    }
                }
            }

            return newecu;
        }

        /// <summary>
        /// Asks the loaded engine ECU whether a new valid ECU is present.
        /// </summary>
        /// <returns></returns>
        public string CheckForNewValidEngineECU()
        {
            // The string "INVALID" is returned when no engine ECU is loaded.
            string detectedVin = "INVALID";

            IECU engine = this.EngineECU();

            if( engine != null )
            {
                detectedVin = engine.CheckForNewValidECU();
            }

            return detectedVin;
        }

        /// <summary>
        /// Steering Control Modules (SCM) need to be located because some vehicles
        /// use them, and they use differenct protocols and different memory locations
        /// BUT each vehicle only has one, so we have to identify where we found it!
        /// First attempt will be as ISO gen1, then gen2, then j1939, and return the
        /// ECU ID that is found to be working
        /// </summary>
        /// <returns></returns>
        public int FindEPS(int expectedEpsId)
        {
            int foundId = 0;

            Logging.Log.Debug( "FindEPS expected " + expectedEpsId );

            // IDs 29 and 42 are returned without probing.
            if (expectedEpsId == 29)
                return 29;

            if ( expectedEpsId == 42 )
                return 42;

            // An expected ID of 4 probes J1939 first, with a 150 ms pause after disposing.
            // Otherwise Gen1 is probed first. Either way, the remaining order is Gen2, Gen5, J1939
            // and Gen1 once more.
            if( expectedEpsId == 4 )
            {
                // EPS is expected to be a J1939 - try that first as it will take a couple attempts
                var trySCM = new ECU_EPS_Globe_J1939( EngineType.J1939, 0x04, this.AccessLevel, 0x0F9, 0x013 );
                trySCM.InitializeECUProtocol();

                if( trySCM.IdentityVerified() == true )
                {
                    foundId = 0x04;
                }

                trySCM.Dispose();

                new AutoResetEvent( false ).WaitOne( 150 ); // milliseconds

                if( foundId > 0 )
                {
                    Logging.Log.Debug( "FindEPS found " + foundId );
                    return foundId;
                }
            }
            else
            {
                // look for Gen 1 SCM - 03 (1536/1552)
                var trySCM = new ECU_EPS_Globe_ISO_Gen1( EngineType.Iso14229, 0x03, this.AccessLevel, 1536, 1552 );
                trySCM.InitializeECUProtocol();

                if( trySCM.IdentityVerified() == true )
                {
                    foundId = 0x03;
                }

                trySCM.Dispose();

                if( foundId > 0 )
                {
                    Logging.Log.Debug( "FindEPS found " + foundId );
                    return foundId;
                }
            }

            // look for Gen 2 SCM - 09 (1536/1552)
            var trySCM2 = new ECU_EPS_Globe_ISO_Gen2( EngineType.Iso14229, 0x09, this.AccessLevel, 1536, 1552 );
            trySCM2.InitializeECUProtocol();
            
            if (trySCM2.IdentityVerified() == true)
            {
                foundId = 0x09;
            }

            trySCM2.Dispose();

            if( foundId > 0 )
            {
                Logging.Log.Debug( "FindEPS found " + foundId );
                return foundId;
            }

            // look for Gen 5 SCM - 25 (1536/1552) (new for 2012 X1016 models using the production NRE which should have the same IDs as gen 2 while in bootloader - we lose the change to detect application mode)
            var trySCMGen5 = new ECU_EPS_Globe_ISO_Gen5( EngineType.Iso14229, 0x19, this.AccessLevel, 1536, 1552 );
            trySCMGen5.InitializeECUProtocol();

            if ( trySCMGen5.IdentityVerified() == true )
            {
                foundId = 0x19;
            }

            trySCMGen5.Dispose();

            if ( foundId > 0 )
            {
                Logging.Log.Debug( "FindEPS found " + foundId );
                return foundId;
            }

            // look for J1939 SCM - 04 (249/19)
            var trySCM3 = new ECU_EPS_Globe_J1939( EngineType.J1939, 0x04, this.AccessLevel, 0x0F9, 0x013 );
            trySCM3.InitializeECUProtocol();
            
            if (trySCM3.IdentityVerified() == true)
            {
                foundId = 0x04;
            }

            trySCM3.Dispose();

            if( foundId > 0 )
            {
                Logging.Log.Debug( "FindEPS found " + foundId );
                return foundId;
            }

            // if none of the ones we try work, try gen 1 again
            var trySCM5 = new ECU_EPS_Globe_ISO_Gen1( EngineType.Iso14229, 0x03, this.AccessLevel, 1536, 1552 );
            trySCM5.InitializeECUProtocol();

            if( trySCM5.IdentityVerified() == true )
            {
                foundId = 0x03;
            }

            trySCM5.Dispose();

            if( foundId > 0 )
            {
                Logging.Log.Debug( "FindEPS found " + foundId );
                return foundId;
            }

            // If nothing answers, the expected ID is returned unchanged, so callers cannot tell a
            // confirmed match from a fallback.
            return expectedEpsId;
        }

        /// <summary>
        /// This function tries to determine the VIN by querying different types of ECUs in the given vehicle.
        /// Currently, Synerject, Kokusen, and Mitsubishu engines are checked in that order. The first
        /// VIN found is returned, otherwise an empty string.
        /// </summary>
        /// <returns></returns>
        public string TryVIN()
        {
            Logging.Log.Debug( "TryVIN" );

            string vin = null;

            // Engines are probed in a fixed order, each disposed before the next. A null or empty
            // VIN moves on to the next engine, and an empty string means none answered.
            var synerject = new ECU_Engine_Synerject_M3C( EngineType.Iso15765, 0x02, this.AccessLevel, 1280, 1296 );
            synerject.InitializeECUProtocol();
            vin = synerject.LookForVIN();
            synerject.Dispose();

            if( vin != null )
            {
                Logging.Log.Debug( "M3C LookForVIN returned " + vin );
                if( vin != String.Empty )
                    return vin;
            }
            else
            {
                Logging.Log.Debug( "M3C LookForVIN returned null" );
            }

            var kokusen = new ECU_Engine_Weldetor_2S_Snow( EngineType.Iso14229, 0x005, this.AccessLevel, 1312, 1328 );
            kokusen.InitializeECUProtocol();
            vin = kokusen.LookForVIN();
            kokusen.Dispose();

            if( vin != null )
            {
                Logging.Log.Debug( "Weldetor LookForVIN returned " + vin );
                if( vin != String.Empty )
                    return vin;
            }
            else
            {
                Logging.Log.Debug( "Weldetor LookForVIN returned null" );
            }

            var melvirix = new ECU_Engine_Melvirix_Snow( EngineType.Iso14229, 0x005, this.AccessLevel, 1344, 1360 );
            melvirix.InitializeECUProtocol();
            vin = melvirix.LookForVIN();
            melvirix.Dispose();

            if( vin != null )
            {
                Logging.Log.Debug( "Mitusbishi LookForVIN returned " + vin );
                if( vin != String.Empty )
                    return vin;
            }
            else
            {
                Logging.Log.Debug( "Mitusbishi LookForVIN returned null" );
            }

            return "";
        }


        //
        // Private methods
        //

        private void _device_PacketReceived( object sender, PacketReceivedEventArgs e )
        {
            if( PacketReceived != null )
            {
                PacketReceived( sender, e );
            }
        }

        private void ClearECUs()
        {
            // Handlers are detached before each ECU is disposed, so disposal cannot raise
            // ECUConnectionStateChanged.
            lock( ECUs )
            {
                foreach( IECU ecu in this.ECUs )
                {
                    ecu.ECUConnectionStateChanged -= Instance_ECUConnectionNotification;
                    ecu.Dispose();
                }
                ECUs.Clear();
            }
        }

        private void updateFirmwareProgress( object sender, UpdateFirmwareProgressArgs args )
        { 
            Logging.Log.Debug( "Update Device Firmware: " + args.Status + " - " + args.PercentComplete + "%" );

            // The default status value counts as neither failure nor success. Only statuses other
            // than the default and Succeeded are treated as failures.
            if( args.Status != default( UpdateFirmwareProgressArgs.UpdateStatus ) && 
                args.Status != UpdateFirmwareProgressArgs.UpdateStatus.Successful )
            {
                Logging.Log.Debug( "Firmware update failed." );

                // Only updates started from an in-memory image are retried; the file-based
                // overload clears this flag, so a failed update from a file is reported at once.
                // The counter is reset before each fresh update, and the post-increment test
                // allows four retries, so there are at most five attempts in all.
                if( _updatingFirmwareFromImage )
                {
                    // retry the update a few times if it fails
                    if( _firmwareUpdateRetries++ < 4 )
                    {
                        Logging.Log.Debug( "Firmware update retry " + _firmwareUpdateRetries );
                        // The retry re-enters DeviceUpdate from inside the progress callback and
                        // returns before FirmwareUpdateStateChanged is raised, so listeners see
                        // only the final outcome of the retry chain.
                        this.DeviceUpdate( Properties.Resources.ACDM_File, updateFirmwareProgress );
                        return;
                    }
                }
            }
            else if( args.Status == UpdateFirmwareProgressArgs.UpdateStatus.Successful )
            {
                Logging.Log.Debug( "Firmware update successful." );
            }

            if( FirmwareUpdateStateChanged != null )
            {
                FirmwareUpdateStateChanged( args.Status, null );
            }
        }

        public void ReadFeatureLock()
        {
            try
            {
                // A missing or unparsable expiry in the stored system info falls into the
                // ArgumentNullException or FormatException branches, which give an empty lock. An
                // expired lock also deletes its file.
                DateTime expiration = DateTime.Parse(SystemInfo.StoredSysInfo()["FeatureLockExpirationDateTime"]);
                DateTime timePassed = DateTime.Now;

                if (expiration > timePassed)
                {

                    _featureLock = DealerDiagnosticSystem.FeatureLock.LoadFromFile(App.Configuration.FeatureLockFile);

                }
                else
                {
                    File.Delete( App.Configuration.FeatureLockFile );
                    _featureLock = new FeatureLock();
                }
            }
            catch (FileNotFoundException)
            {
                // File not found, ignore it
            }
            catch( ArgumentNullException )
            {
                _featureLock = new FeatureLock();
            }
            catch( FormatException )
            {
                _featureLock = new FeatureLock();
            }
            catch( Exception e )
            {
                _featureLock = new FeatureLock();
                Logging.Log.ErrorException("Failed to load feature lock " + App.Configuration.FeatureLockFile, e );
            }

            // The event fires on every path, including failures, so listeners always re-read
            // FeatureLock.
            OnFeatureLockChanged();
        }

        void OnFeatureLockChanged()
        {
            EventHandler<EventArgs> handler = FeatureLockChanged;
            if(handler != null)
            {
                handler( this, EventArgs.Empty );
            }
        }

        void Authentication_OnUserLogin( object sender, EventArgs e )
        {
            try
            {
                // Only logins reported with exactly EventArgs.Empty fetch a new lock; other
                // argument objects are ignored.
                if( e.Equals( EventArgs.Empty ) )
                {
                    string sotoken = this.Authentication.RequestFeatureLock();

                    if( sotoken != null )
                    {
                        // The new lock is saved to the configuration file, then ReadFeatureLock
                        // reloads it through the expiry check. That reload can replace it with an
                        // empty lock if the stored expiry has passed.
                        _featureLock = DealerDiagnosticSystem.FeatureLock.CreateNew( sotoken, Configuration.FeatureLockFile );
                        ReadFeatureLock();
                    }
                }
            }
            catch( Exception exception )
            {
                Logging.Log.ErrorException( "", exception );
            }
        }

        void _connectedVehicle_VehicleStateChanged(object sender, Vehicle.VehicleStateChangedEventArgs e)
        {
            bool disconnect_required = false;
            App.Log.Debug("Tool._connectedVehicle_VehicleStateChanged - Vehicle[" + _connectedVehicle.AppId + "]: " + e.OldState + " ==> " + e.NewState + " {Reason:" + e.Reason + "}");

            // Update connection state
            if( e.NewState == Vehicle.VehicleState.Disconnected )
            {
                // Data updates are suspended on every ECU while the vehicle is disconnected.
                lock( ECUs )
                {
                    foreach(IECU ecu in ECUs)
                        ecu.DataUpdateSuspended = true;
                }
            }
            else if(e.NewState == Vehicle.VehicleState.Connected)
            {
                // Check if we are connected to a new vehicle
                if (((_prevConnectedVehicleId != null) && (_prevConnectedVehicleId != _connectedVehicle.UniqueVehicleId)) || (_connectedVehicle.UniqueVehicleId == null))
                {
                    disconnect_required = true;
                }
                else
                {
                    _prevConnectedVehicleId = _connectedVehicle.UniqueVehicleId;
                }
            }
            else if( e.NewState == Vehicle.VehicleState.WrongVehicle && e.OldState == Vehicle.VehicleState.Connected)
            {
                disconnect_required = true;
            }

            if (VehicleStateChanged != null)
            {
                VehicleStateChanged(this, new VehicleStateChangedEventArgs(_connectedVehicle, e));
            }

            // Listeners are notified first, with the vehicle still attached, before any
            // disconnect.
            if( disconnect_required == true )
            {
                // Disconnect if not the same vehicle or we couldn't determine the vehicle
                DisconnectFromVehicle();
            }
        }
    }
}
