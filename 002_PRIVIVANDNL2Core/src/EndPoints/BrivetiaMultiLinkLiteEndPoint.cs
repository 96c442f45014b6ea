using System;
using System.Collections.Generic;
using NLog;
using PRIVIVAN.Win32.NativeAPI;

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    /// <summary>
    /// The framework locates StateChanged, GetDeviceLocations and GetEndPointInfo by these names.
    /// Keep each attribute and its member name in step.
    /// </summary>
    [EndPoint.StateChangeEvent("StateChanged")]
    [EndPoint.QueryLocation("GetDeviceLocations")]
    [EndPoint.QueryEndPointInfo("GetEndPointInfo")]
    [EndPoint.ConfigSectionName("endPoints/BrivetiaMultiLinkLiteEndPoint")]
    public class BrivetiaMultiLinkLiteEndPoint : WinUSB
    {
        #region Fields and Properties        
        private static readonly Guid _deviceClassGuid;
        private EndPointInfo _endPointInfo;
        /// <summary>
        /// Static map from connection string to connected instance. It lets the static
        /// device-change handler pass the affected instance along with the event.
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
        static BrivetiaMultiLinkLiteEndPoint()
        {
            // The interface class GUID identifies this endpoint type. It must differ from the
            // other types, or their broadcasts and enumerations would mix.
            _deviceClassGuid = new Guid("{854A97CA-99CE-41B7-A243-6012A95AF868}");
            _connectedDevices = new Dictionary<string, IComEndPoint>();

            // Subscribing first means the handler is already in place when ListenForDeviceChanged
            // begins delivering broadcasts.
            WinUSB.DeviceChanged += new DeviceChangeDelegate(BrivetiaMultiLinkLiteEndPoint_DeviceChanged);

            WinUSB.ListenForDeviceChanged(_deviceClassGuid);
        }

        public BrivetiaMultiLinkLiteEndPoint() : base( _deviceClassGuid ) { }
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
            // Kept before PostConnect, so both PostConnect and Dispose see which device this
            // instance holds.
            _endPointInfo = devInfo;
            
            //prelim second
            PostConnect(devInfo);

            // Registered only once PreConnect, base.Connect and PostConnect have all returned. A
            // duplicate connection string makes Add throw.
            _connectedDevices.Add( devInfo.ConnectionString, this );

            Log.GetLibLog().Debug("Connecting to endpoint [" + typeof(BrivetiaMultiLinkLiteEndPoint).ToString() + "]. EndPointInfo: " + devInfo.ToString());
        }

        /// <summary>
        /// Disconnect from the SmartCore.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();

            // Dispose is called while _endPointInfo still holds the connection string, which is
            // the map key it removes. The field is cleared only afterwards.
            Dispose();
            Log.GetLibLog().Debug("Disconnecting from endpoint [" + typeof(BrivetiaMultiLinkLiteEndPoint).ToString() + "]. EndPointInfo: " + _endPointInfo);
            _endPointInfo = null;
        }

        /// <summary>
        /// Safe to repeat: the guard skips the removal when there is no endpoint info or no entry.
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
                // The broadcast name is lower-cased before lookup, so a connection string
                // registered with upper-case letters will not be found here.
                string alias = devInt.dbcc_name.ToLower();

                if( _connectedDevices.ContainsKey( alias ) )
                    endPoint = _connectedDevices[ alias ];

                // True on any class match, with endPoint left null when nothing is connected on
                // that device. State-change events can carry a null instance.
                return true;
            }

            return false;
        }
        #endregion

        #region Private Methods
        private static void BrivetiaMultiLinkLiteEndPoint_DeviceChanged( EndPoint.EndPointStateChangeReason reason, User32.DEV_BROADCAST_DEVICEINTERFACE devInt )
        {
            //test if any of our instances are present on the given device
            IComEndPoint instance;
            // Each endpoint type's handler receives every WinUSB change. This check keeps events
            // to this type's class only.
            if( DeviceMatch( devInt, out instance ) )
                OnStateChanged( typeof( BrivetiaMultiLinkLiteEndPoint), new EndPoint.EndPointStateChangeArg( reason, GetEndPointInfo( devInt.dbcc_name.ToString().ToLower(), new Dictionary<string,string>() ), instance ) );
        }

        private static void OnStateChanged( object sender, EndPoint.EndPointStateChangeArg e )
        {
            if( StateChanged != null )
                StateChanged( sender, e );
        }
        #endregion
    }
}
