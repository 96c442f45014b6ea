using System;
using System.Collections.Generic;
using NLog;
using PRIVIVAN.Win32.NativeAPI;

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    [EndPoint.StateChangeEvent("StateChanged")]
    [EndPoint.QueryLocation("GetDeviceLocations")]
    [EndPoint.QueryEndPointInfo("GetEndPointInfo")]
    [EndPoint.ConfigSectionName("endPoints/PRIVIVANMultiLinkEndPoint")]
    public class PRIVIVANMultiLinkEndPoint : WinUSB
    {
        #region Fields and Properties        
        private static readonly Guid _deviceClassGuid;
        private EndPointInfo _endPointInfo;
        /// <summary>
        /// This static map from connection string to live instance is shared by all instances. The
        /// device-change handler uses it to attach the affected endpoint to the event.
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
        static PRIVIVANMultiLinkEndPoint()
        {
            // This class GUID must stay distinct from the other endpoint types. Matching
            // broadcasts and enumerating devices both depend on it alone.
            _deviceClassGuid = new Guid("{854A97CA-99CE-41B7-A243-6012A95AF86A}");
            _connectedDevices = new Dictionary<string, IComEndPoint>();

            // The handler is subscribed before ListenForDeviceChanged, so no broadcast for this
            // class can be missed.
            WinUSB.DeviceChanged += new DeviceChangeDelegate(PRIVIVANMultiLinkEndPoint_DeviceChanged);

            WinUSB.ListenForDeviceChanged(_deviceClassGuid);
        }

        public PRIVIVANMultiLinkEndPoint() : base( _deviceClassGuid ) { }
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
            // Assigned before PostConnect and before registration, so Dispose can later find the
            // key to remove.
            _endPointInfo = devInfo;
            
            //prelim second
            PostConnect(devInfo);

            // Done after every connect step succeeds, so a failed connect never registers. Adding
            // a connection string that is already present throws.
            _connectedDevices.Add( devInfo.ConnectionString, this );

            Log.GetLibLog().Debug("Connecting to endpoint [" + typeof(PRIVIVANMultiLinkEndPoint).ToString() + "]. EndPointInfo: " + devInfo.ToString());
        }

        /// <summary>
        /// Disconnect from the SmartCore.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();

            // This runs before _endPointInfo is cleared, because Dispose needs that value to
            // locate and remove this instance's map entry.
            Dispose();
            Log.GetLibLog().Debug("Disconnecting from endpoint [" + typeof(PRIVIVANMultiLinkEndPoint).ToString() + "]. EndPointInfo: " + _endPointInfo);
            _endPointInfo = null;
        }

        /// <summary>
        /// The ContainsKey guard makes repeated calls and calls before Connect harmless to the
        /// shared map.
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
                // The key is lower-cased here, but Connect stores ConnectionString as given. Only
                // lower-case connection strings will be matched to an instance.
                string alias = devInt.dbcc_name.ToLower();

                if( _connectedDevices.ContainsKey( alias ) )
                    endPoint = _connectedDevices[ alias ];

                // A class match returns true whether or not an instance was found. Subscribers can
                // therefore receive a null instance, for example for a newly plugged device.
                return true;
            }

            return false;
        }
        #endregion

        #region Private Methods
        private static void PRIVIVANMultiLinkEndPoint_DeviceChanged( EndPoint.EndPointStateChangeReason reason, User32.DEV_BROADCAST_DEVICEINTERFACE devInt )
        {
            //test if any of our instances are present on the given device
            IComEndPoint instance;
            // Broadcasts for other device classes are filtered out here, since every endpoint
            // type's handler sees all WinUSB device changes.
            if( DeviceMatch( devInt, out instance ) )
                OnStateChanged( typeof( PRIVIVANMultiLinkEndPoint), new EndPoint.EndPointStateChangeArg( reason, GetEndPointInfo( devInt.dbcc_name.ToString().ToLower(), new Dictionary<string,string>() ), instance ) );
        }

        private static void OnStateChanged( object sender, EndPoint.EndPointStateChangeArg e )
        {
            if( StateChanged != null )
                StateChanged( sender, e );
        }
        #endregion
    }
}
