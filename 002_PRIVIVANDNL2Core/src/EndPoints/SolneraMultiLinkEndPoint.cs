using System;
using System.Collections.Generic;
using NLog;
using PRIVIVAN.Win32.NativeAPI;

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    /// <summary>
    /// The attribute strings name the static members the framework resolves at run time. Renaming a
    /// member needs the same change in its attribute.
    /// </summary>
    [EndPoint.StateChangeEvent("StateChanged")]
    [EndPoint.QueryLocation("GetDeviceLocations")]
    [EndPoint.QueryEndPointInfo("GetEndPointInfo")]
    [EndPoint.ConfigSectionName("endPoints/SolneraMultiLinkEndPoint")]
    public class SolneraMultiLinkEndPoint : WinUSB
    {
        #region Fields and Properties        
        private static readonly Guid _deviceClassGuid;
        private EndPointInfo _endPointInfo;
        /// <summary>
        /// Shared static map from connection string to live instance. The static broadcast handler
        /// finds the instance for an event through it.
        /// </summary>
        private static IDictionary<string, IComEndPoint> _connectedDevices;
        #endregion
        
        #region Events
        private static event EndPoint.EndPointStateChangeDelegate StateChanged;
        #endregion
        
        #region Constructors
        /// <summary>
        /// static constructor registers with system device change notifications.
        /// </summary>
        static SolneraMultiLinkEndPoint()
        {
            // Per-type interface class GUID used for enumeration and for filtering device
            // broadcasts. It must be unique among the endpoint types.
            _deviceClassGuid = new Guid("{854A97CA-99CE-41B7-A243-6012A95AF864}");
            _connectedDevices = new Dictionary<string, IComEndPoint>();

            // The handler is attached before listening begins, so early broadcasts are not
            // dropped.
            WinUSB.DeviceChanged += new DeviceChangeDelegate(SolneraMultiLinkEndPoint_DeviceChanged);

            WinUSB.ListenForDeviceChanged(_deviceClassGuid);
        }

        public SolneraMultiLinkEndPoint() : base( _deviceClassGuid ) { }
        #endregion

        #region Public Methods
        /// <summary>
        /// Connect to an endpoint. The endpoint is usually the PRIVIVAN MultiLink.
        /// </summary>
        /// <param name="devInfo">
        /// Stores information about the end point, including the end point location.
        /// For the EndPointInfo for a PRIVIVAN MultiLink the location string should be
        /// similar to \\?\usb#vid_04d8&pid_fc4a#0000c4011105#{854a97ca-99ce-41b7-a243-6012a95af869}.
        /// </param>
        public override void Connect( EndPointInfo devInfo )
        {
            //prelim first
            PreConnect(devInfo);

            //connect
            base.Connect( devInfo );
            // Stored before PostConnect, so the key that Dispose removes is set whenever
            // registration happens.
            _endPointInfo = devInfo;
            
            //prelim second
            PostConnect(devInfo);

            // Only reached after all connect steps succeed. Add throws on a connection string that
            // is already registered.
            _connectedDevices.Add( devInfo.ConnectionString, this );

            Log.GetLibLog().Debug("Connecting to endpoint [" + typeof(SolneraMultiLinkEndPoint).ToString() + "]. EndPointInfo: " + devInfo.ToString());
        }

        /// <summary>
        /// Disconnect from the SmartCore.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();

            // The order matters: Dispose needs _endPointInfo to remove the map entry, and only
            // afterwards is the field cleared.
            Dispose();
            Log.GetLibLog().Debug("Disconnecting from endpoint [" + typeof(SolneraMultiLinkEndPoint).ToString() + "]. EndPointInfo: " + _endPointInfo);
            _endPointInfo = null;
        }

        /// <summary>
        /// Guarded removal lets this run more than once, or without Connect, without throwing on
        /// the map.
        /// </summary>
        public override void Dispose()
        {
            //force out of existence by removing all other instances linking it to our AppDomain
            if( _endPointInfo != null && _connectedDevices.ContainsKey( _endPointInfo.ConnectionString ) )
                _connectedDevices.Remove( _endPointInfo.ConnectionString );

            base.Dispose();
        }

        /// <summary>
        /// Send some data to the connected SmartCore.
        /// </summary>
        /// <param name="data">The data to be sent.</param>
        public override void Send( byte[] data )
        {
            base.Send( data );
            Log.GetComLog().Log( LogLevel.Trace, () => "EndPoint Tx: " + Utility.ToHexString( data ) );
        }
        
        public override void Send( byte[] data, int timeout )
        {
            base.Send( data );
        }
        
        public override void FlushReceiveBuffers()
        {
            //NOOP
        }
        #endregion
        
        #region Static Methods (get end points, device integrity)
        public static IList<EndPointInfo> GetDeviceLocations()
        {
            return WinUSB.GetAvailableEndPoints( _deviceClassGuid );
        }

        public static EndPointInfo GetEndPointInfo( string location, Dictionary<string, string> args )
        {
            return new EndPointInfo( location, null );
        }
        
        private static bool DeviceMatch( User32.DEV_BROADCAST_DEVICEINTERFACE devInt, out IComEndPoint endPoint )
        {
            endPoint = null;
            if( devInt.dbcc_classguid == _deviceClassGuid )
            {
                // Lookup is by lower-cased broadcast name. Instances registered under mixed-case
                // connection strings are not matched.
                string alias = devInt.dbcc_name.ToLower();

                if( _connectedDevices.ContainsKey( alias ) )
                    endPoint = _connectedDevices[ alias ];

                // The class match alone yields true. The instance stays null when no connected
                // endpoint has that name, for example on arrival.
                return true;
            }

            return false;
        }
        #endregion

        #region Private Methods
        private static void SolneraMultiLinkEndPoint_DeviceChanged( EndPoint.EndPointStateChangeReason reason, User32.DEV_BROADCAST_DEVICEINTERFACE devInt )
        {
            //test if any of our instances are present on the given device
            IComEndPoint instance;
            // This filters out broadcasts for other classes, because all endpoint types share the
            // WinUSB DeviceChanged event.
            if( DeviceMatch( devInt, out instance ) )
                OnStateChanged( typeof( SolneraMultiLinkEndPoint), new EndPoint.EndPointStateChangeArg( reason, GetEndPointInfo( devInt.dbcc_name.ToString().ToLower(), new Dictionary<string,string>() ), instance ) );
        }

        private static void OnStateChanged( object sender, EndPoint.EndPointStateChangeArg e )
        {
            if( StateChanged != null )
                StateChanged( sender, e );
        }
        #endregion
    }
}
