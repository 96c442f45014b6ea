using System;
using System.Collections.Generic;
using NLog;
using PRIVIVAN.Win32.NativeAPI;

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    /// <summary>
    /// These names tie the framework to the static members below. Keep the strings and the member
    /// names in step.
    /// </summary>
    [EndPoint.QueryEndPointInfo("GetEndPointInfo")]
    [EndPoint.QueryLocation("GetDeviceLocations")]
    [EndPoint.StateChangeEvent("StateChanged")]
    [EndPoint.ConfigSectionName("endPoints/YDMEndPoint")]
    public class YDMEndPoint : WinUSB
    {
        #region Fields and Properties
        private static readonly Guid _deviceClassGuid;
        private EndPointInfo _endPointInfo;
        /// <summary>
        /// Static map from connection string to connected instance. It is used to attach the
        /// instance to device-change events.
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
        static YDMEndPoint()
        {
            // Guid parsing is case-insensitive, so lower-casing does not change the value. The
            // GUID must be unique among the endpoint types.
            _deviceClassGuid = new Guid("{854A97CA-99CE-41B7-A243-6012A95AF863}".ToLower());
            _connectedDevices = new Dictionary<string, IComEndPoint>();

            // Subscribed before listening, so the first broadcast already has a handler.
            WinUSB.DeviceChanged += new DeviceChangeDelegate(YDMEndPoint_DeviceChanged);

            WinUSB.ListenForDeviceChanged(_deviceClassGuid);
        }

        public YDMEndPoint() : base( _deviceClassGuid ) { }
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
            // Kept before PostConnect and registration, so Dispose has the key it needs.
            _endPointInfo = devInfo;
            
            //prelim second
            PostConnect(devInfo);

            // Only reached when every connect step succeeded. Add throws if the connection string
            // is already present.
            _connectedDevices.Add( devInfo.ConnectionString, this );

            Log.GetLibLog().Debug("Connecting to endpoint [" + typeof(YDMEndPoint).ToString() + "]. EndPointInfo: " + devInfo.ToString());        
        }

        /// <summary>
        /// Disconnect from the SmartCore.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();

            // Dispose uses _endPointInfo to drop the map entry, so this field is cleared only
            // after it.
            Dispose();
            Log.GetLibLog().Debug("Disconnecting from endpoint [" + typeof(YDMEndPoint).ToString() + "]. EndPointInfo: " + _endPointInfo);
            _endPointInfo = null;
        }

        /// <summary>
        /// The guard makes repeat calls and calls without Connect leave the map unchanged.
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
                // Lookup is by lower-case name, so only lower-case registered connection strings
                // resolve to an instance.
                string alias = devInt.dbcc_name.ToLower();

                if( _connectedDevices.ContainsKey( alias ) )
                    endPoint = _connectedDevices[ alias ];

                // True on class match even with no instance, so events may carry a null instance.
                return true;
            }

            return false;
        }
        #endregion

        #region Private Methods
        private static void YDMEndPoint_DeviceChanged( EndPoint.EndPointStateChangeReason reason, User32.DEV_BROADCAST_DEVICEINTERFACE devInt )
        {
            //test if any of our instances are present on the given device
            IComEndPoint instance;
            // All endpoint types receive every WinUSB change. Only this class's broadcasts raise
            // this type's event.
            if( DeviceMatch( devInt, out instance ) )
                OnStateChanged( typeof( YDMEndPoint ), new EndPoint.EndPointStateChangeArg( reason, GetEndPointInfo( devInt.dbcc_name.ToString().ToLower(), new Dictionary<string, string>() ), instance ) );
        }

        private static void OnStateChanged( object sender, EndPoint.EndPointStateChangeArg e )
        {
            if( StateChanged != null )
                StateChanged( sender, e );
        }
        #endregion
    }
}
