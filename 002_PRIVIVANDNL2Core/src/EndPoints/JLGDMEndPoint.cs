/*
 * Provides a WinUSB endpoint for the device class given by its GUID field. Connected instances are
 * registered in a static dictionary keyed by connection string. The class-wide device-change
 * handler, hooked in the static constructor, looks the changed device up there and forwards the
 * reason, a location and any matching instance to subscribers of the static StateChanged event.
 * Connect runs PreConnect, the WinUSB connect and PostConnect before registering; Disconnect
 * closes the device and then Dispose removes the entry. Outgoing data is sent by the base class
 * and traced in hex.
 */
using System;
using System.Collections.Generic;

using NLog;
using PRIVIVAN.Win32.NativeAPI;
using PRIVIVAN.DNL2.Core;
using static PRIVIVAN.DNL2.Core.EndPoints.EndPoint;
using PRIVIVAN.DNL2.Core.EndPoints;

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    [StateChangeEvent("StateChanged")]
    [QueryLocation("GetDeviceLocations")]
    [QueryEndPointInfo("GetEndPointInfo")]
    [ConfigSectionName("endPoints/JLGDMEndPoint")]
    public class JLGDMEndPoint : WinUSB
    {
        private static readonly Guid _deviceClassGuid = new Guid("{854A97CA-99CE-41B7-A243-6012A95AF867}".ToLower());
        private EndPointInfo _endPointInfo;
        private static IDictionary<string, IComEndPoint> _connectedDevices = new Dictionary<string, IComEndPoint>();
        private static event
            EndPointStateChangeDelegate
            StateChanged;
        static JLGDMEndPoint()
        {
            WinUSB.DeviceChanged += JLGDMEndPoint_DeviceChanged;
            WinUSB.ListenForDeviceChanged(_deviceClassGuid);
        }
        
        public JLGDMEndPoint()
            : base(_deviceClassGuid)
        {
            
        }

        public override void Connect(EndPointInfo devInfo)
        {
            PreConnect(devInfo);

            base.Connect(devInfo);

            _endPointInfo = devInfo;
            
            PostConnect(devInfo);
            // Registering last means a failed connect leaves no entry; a second Add with the same
            // key throws ArgumentException.
            _connectedDevices.Add(devInfo.ConnectionString,this);
            Log.GetLibLog().Debug("Connecting to endpoint [" + typeof(JLGDMEndPoint).ToString() + "]. EndPointInfo: " + devInfo.ToString());
        }
        public override void Disconnect()
        {
            base.Disconnect();

            // Runs before _endPointInfo is nulled, since Dispose finds the entry by its connection
            // string.
            Dispose();

            Log.GetLibLog().Debug("Disconnecting from endpoint [" + typeof(JLGDMEndPoint).ToString() + "]. EndPointInfo: " + _endPointInfo);
            _endPointInfo = null;
        }
        public override void Dispose()
        {
            // A Dispose after Disconnect finds _endPointInfo null and skips the lookup.
            if (_endPointInfo != null && _connectedDevices.ContainsKey(_endPointInfo.ConnectionString))
                _connectedDevices.Remove(_endPointInfo.ConnectionString);

            base.Dispose();
        }
        public override void Send(byte[] data)
        {
            base.Send(data);
            Log.GetComLog().Log(LogLevel.Trace,()=>"EndPoint Tx: " + Utility.ToHexString(data));
        }
        public override void Send(byte[] data, int timeout)
        {
            // Ignores the timeout and, unlike the single-argument overload, logs nothing.
            base.Send(data);
        }
        public override void FlushReceiveBuffers()
        {
        }


        public static IList<EndPointInfo> GetDeviceLocations()
        {
            return WinUSB.GetAvailableEndPoints(_deviceClassGuid);
        }

        public static EndPointInfo GetEndPointInfo(string location,Dictionary<string,string> args)
        {
            return new EndPointInfo(location,null);
        }

        private static bool DeviceMatch
            (User32.DEV_BROADCAST_DEVICEINTERFACE devInt,
            out IComEndPoint endPoint)
        {
            endPoint = null;
            if (devInt.dbcc_classguid == _deviceClassGuid)
            {
                String devPath = devInt.dbcc_name.ToLower();
                // The lookup uses the lowercased interface path, so an entry is found only if its
                // connection string is lower case.
                if (_connectedDevices.ContainsKey(devPath))
                    endPoint = _connectedDevices[devPath];            
                
                // Returns true whenever the class GUID matches, registered or not; endPoint stays
                // null for a device with no entry.
                return true;
            }
            
            return false;
        }

        private static void JLGDMEndPoint_DeviceChanged
            (EndPointStateChangeReason reason, User32.DEV_BROADCAST_DEVICEINTERFACE devInt)
        {
            IComEndPoint cep;
            if (DeviceMatch(devInt,out cep))
            {
                // The event's location is the lowercased interface path, wrapped by
                // GetEndPointInfo with an empty argument dictionary.
                OnStateChanged(typeof(JLGDMEndPoint), new EndPointStateChangeArg(reason,GetEndPointInfo(devInt.dbcc_name.ToString().ToLower(),new Dictionary<string, string>()),cep));
            }
        }

        private static void OnStateChanged(object sender,EndPointStateChangeArg e)
        {
            EndPointStateChangeDelegate esc = StateChanged;
            if (esc!=null) esc(sender, e);
        }
        

    }
}
