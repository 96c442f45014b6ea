using System;
using System.Collections.Generic;
using NLog;
using PRIVIVAN.Win32.NativeAPI;

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    /// <summary>
    /// Attribute strings must match the static members the framework looks up by name.
    /// </summary>
    [EndPoint.StateChangeEvent("StateChanged")]
    [EndPoint.QueryLocation("GetDeviceLocations")]
    [EndPoint.QueryEndPointInfo("GetEndPointInfo")]
    [EndPoint.ConfigSectionName("endPoints/CUVDMEndPoint")]
    public class CUVDMEndPoint : WinUSB
    {
        #region Fields and Properties        
        private static readonly Guid _deviceClassGuid;
        private EndPointInfo _endPointInfo;
        /// <summary>
        /// Static map keyed by connection string. The static handler uses it to pair a device
        /// broadcast with the connected instance.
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
        static CUVDMEndPoint()
        {
            // Guid parsing ignores case, so lower-casing the string yields the same GUID value.
            _deviceClassGuid = new Guid("{854A97CA-99CE-41B7-A243-6012A95AF866}".ToLower());
            _connectedDevices = new Dictionary<string, IComEndPoint>();

            // Handler first, then listening, so no broadcast for this class arrives unhandled.
            WinUSB.DeviceChanged += new DeviceChangeDelegate(CUVDMEndPoint_DeviceChanged);

            WinUSB.ListenForDeviceChanged(_deviceClassGuid);
        }

        public CUVDMEndPoint() : base( _deviceClassGuid ) { }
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
            // Set before PostConnect and before registration, so Dispose can remove the entry by
            // this key.
            _endPointInfo = devInfo;
            
            //prelim second
            PostConnect(devInfo);

            // Registered last, so a failed connect leaves the map untouched. A duplicate
            // connection string makes Add throw.
            _connectedDevices.Add( devInfo.ConnectionString, this );

            Log.GetLibLog().Debug("Connecting to endpoint [" + typeof(CUVDMEndPoint).ToString() + "]. EndPointInfo: " + devInfo.ToString());
        }

        /// <summary>
        /// Disconnect from the SmartCore.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();

            // Dispose must see _endPointInfo to remove its map entry, so clearing the field waits
            // until after it.
            Dispose();
            Log.GetLibLog().Debug("Disconnecting from endpoint [" + typeof(CUVDMEndPoint).ToString() + "]. EndPointInfo: " + _endPointInfo);
            _endPointInfo = null;
        }

        /// <summary>
        /// The guard lets Dispose be called repeatedly or before Connect without a map error.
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
                // Lower-cased for lookup. Only lower-case registered connection strings match an
                // instance.
                string alias = devInt.dbcc_name.ToLower();

                if( _connectedDevices.ContainsKey( alias ) )
                    endPoint = _connectedDevices[ alias ];

                // Returns true for any class match. The event then carries a null instance when no
                // endpoint is connected on that name.
                return true;
            }

            return false;
        }
        #endregion

        #region Private Methods
        private static void CUVDMEndPoint_DeviceChanged( EndPoint.EndPointStateChangeReason reason, User32.DEV_BROADCAST_DEVICEINTERFACE devInt )
        {
            //test if any of our instances are present on the given device
            IComEndPoint instance;
            // Every endpoint type gets all WinUSB broadcasts, so this limits events to this class.
            if( DeviceMatch( devInt, out instance ) )
                OnStateChanged( typeof( CUVDMEndPoint), new EndPoint.EndPointStateChangeArg( reason, GetEndPointInfo( devInt.dbcc_name.ToString().ToLower(), new Dictionary<string,string>() ), instance ) );
        }

        private static void OnStateChanged( object sender, EndPoint.EndPointStateChangeArg e )
        {
            if( StateChanged != null )
                StateChanged( sender, e );
        }
        #endregion
    }
}
