using System;
using System.Collections.Generic;
using NLog;
using PRIVIVAN.Win32.NativeAPI;

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    /// <summary>
    /// These attributes name the static members that the endpoint framework looks up by string, so
    /// renaming StateChanged, GetDeviceLocations or GetEndPointInfo means changing the matching
    /// attribute too.
    /// </summary>
    [EndPoint.StateChangeEvent("StateChanged")]
    [EndPoint.QueryLocation("GetDeviceLocations")]
    [EndPoint.QueryEndPointInfo("GetEndPointInfo")]
    [EndPoint.ConfigSectionName("endPoints/BrivetiaBTUSBEndPoint")]
    public class BrivetiaBTUSBEndPoint : WinUSB
    {
        #region Fields and Properties        
        /// <summary>
        /// This is the device interface class this type enumerates and listens for. Each endpoint
        /// type in this folder has its own value, so device-change broadcasts can be told apart.
        /// </summary>
        private static readonly Guid _deviceClassGuid;
        private EndPointInfo _endPointInfo;
        /// <summary>
        /// The key is the connection string and the value is the live instance on it. The map is
        /// static and shared by every instance, so it is the one place a device-change broadcast
        /// can find the endpoint it concerns.
        /// </summary>
        private static IDictionary<string, IComEndPoint> _connectedDevices;
        #endregion
        
        #region Events
        /// <summary>
        /// This event is raised from the static device-change handler, so subscribers hear about
        /// every device of this class, not only ones that are connected.
        /// </summary>
        private static event EndPoint.EndPointStateChangeDelegate StateChanged;
        #endregion
        
        #region Constructors
        /// <summary>
        /// static constructor registers with system device change notifications.
        /// </summary>
        static BrivetiaBTUSBEndPoint()
        {
            _deviceClassGuid = new Guid("{854A97CA-99CE-41B7-A243-6012A95AF869}");
            _connectedDevices = new Dictionary<string, IComEndPoint>();

            // The handler is attached before listening starts, so the first broadcast after
            // ListenForDeviceChanged cannot arrive with no handler.
            WinUSB.DeviceChanged += new DeviceChangeDelegate(BrivetiaBTUSBEndPoint_DeviceChanged);

            WinUSB.ListenForDeviceChanged(_deviceClassGuid);
        }

        public BrivetiaBTUSBEndPoint() : base( _deviceClassGuid ) { }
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
            // This is stored before PostConnect runs, so PostConnect and a later Dispose both see
            // the current endpoint info.
            _endPointInfo = devInfo;
            
            //prelim second
            PostConnect(devInfo);

            // Registration comes last, so a failure in an earlier step leaves nothing in the map.
            // Add throws if the same connection string is already registered.
            _connectedDevices.Add( devInfo.ConnectionString, this );

            Log.GetLibLog().Debug("Connecting to endpoint [" + typeof(BrivetiaBTUSBEndPoint).ToString() + "]. EndPointInfo: " + devInfo.ToString());
        }

        /// <summary>
        /// Disconnect from the SmartCore.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();

            // Dispose removes the entry from the connected map while _endPointInfo still holds its
            // key. Clearing it first would leave the entry behind.
            Dispose();
            Log.GetLibLog().Debug("Disconnecting from endpoint [" + typeof(BrivetiaBTUSBEndPoint).ToString() + "]. EndPointInfo: " + _endPointInfo);
            _endPointInfo = null;
        }

        /// <summary>
        /// Removal is guarded, so calling this a second time, or without any Connect, does nothing
        /// to the map.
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
                // Lookup uses the lower-cased broadcast name. An instance is found only if it was
                // registered under a lower-case connection string.
                string alias = devInt.dbcc_name.ToLower();

                if( _connectedDevices.ContainsKey( alias ) )
                    endPoint = _connectedDevices[ alias ];

                // True means the class matches even when no instance is connected. In that case
                // the event still fires with a null instance, for example on device arrival.
                return true;
            }

            return false;
        }
        #endregion

        #region Private Methods
        private static void BrivetiaBTUSBEndPoint_DeviceChanged( EndPoint.EndPointStateChangeReason reason, User32.DEV_BROADCAST_DEVICEINTERFACE devInt )
        {
            //test if any of our instances are present on the given device
            IComEndPoint instance;
            if( DeviceMatch( devInt, out instance ) )
                OnStateChanged( typeof( BrivetiaBTUSBEndPoint), new EndPoint.EndPointStateChangeArg( reason, GetEndPointInfo( devInt.dbcc_name.ToString().ToLower(), new Dictionary<string,string>() ), instance ) );
        }

        private static void OnStateChanged( object sender, EndPoint.EndPointStateChangeArg e )
        {
            if( StateChanged != null )
                StateChanged( sender, e );
        }
        #endregion
    }
}
