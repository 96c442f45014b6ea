/*
 * Carries data over a Bluetooth serial-port connection. Connect parses the connection string as a
 * Bluetooth address, connects the client, takes its stream and starts a receive thread. That
 * thread reads chunks of up to 512 bytes into the base data buffer and raises OnDataAvailable on
 * the thread pool. Send writes straight to the same stream. A failed read or write raises the
 * static StateChanged event with DeviceRemoval and then calls Disconnect. The static
 * GetDeviceLocations and GetEndPointInfo are the methods named in the class attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using NLog;

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    [EndPoint.StateChangeEvent("StateChanged")]
    [EndPoint.QueryLocation("GetDeviceLocations")]
    [EndPoint.QueryEndPointInfo("GetEndPointInfo")]
    [EndPoint.ConfigSectionName("endPoints/BrivetiaBluetoothEndPoint")]
    public class BrivetiaBluetoothEndPoint : BaseEndPoint
    {
        #region Fields and Properties
        /// <summary>
        /// Reports the client socket's state, not whether the receive thread is still running.
        /// </summary>
        public override bool Connected { get { return client.Connected; } }

        /// <summary>
        /// Created with the instance, so each endpoint object owns exactly one client.
        /// </summary>
        BluetoothClient client = new BluetoothClient();
        Guid serviceClass = BluetoothService.SerialPort;
        BluetoothEndPoint ep;

        Stream ioStream;
        Thread rxThread;
        #endregion

        #region Events
        private static event EndPoint.EndPointStateChangeDelegate StateChanged;
        #endregion

        #region Public Methods
        public override void Connect( EndPointInfo endPointInfo )
        {
            PreConnect(endPointInfo);

            // The connection string must be text that BluetoothAddress.Parse accepts, or Connect
            // fails here before any connection attempt.
            ep = new BluetoothEndPoint( BluetoothAddress.Parse(endPointInfo.ConnectionString ), this.serviceClass );
            client.Connect( ep );
            ioStream = client.GetStream();

            // The thread starts only after ioStream is set, because receive reads from it at once.
            rxThread = new Thread( receive );
            rxThread.Start();
        }

        public override void Disconnect()
        {
            // The client is closed before the thread is aborted, and Join waits until the receive
            // thread has exited.
            client.Close();
            ioStream = null;

            if( rxThread != null )
            {
                rxThread.Abort();
                rxThread.Join();
                rxThread = null;
            }
        }

        public override void FlushReceiveBuffers()
        {
            ioStream.Flush();
        }

        public override void Send( byte[] data )
        {
            // Write errors are not rethrown. The caller learns of the failure only through
            // StateChanged and the disconnect that follows.
            try
            {
                ioStream.Write( data, 0, data.Length );
            }
            catch
            {
                // A failure while notifying or disconnecting is only logged, so Send never throws
                // from here.
                try
                {
                    Log.GetComLog().Log(LogLevel.Debug, () => "BrivetiaBluetoothEndPoint send failed, disconnecting.");
                    string address = ep.Address.ToString();

                    OnStateChanged(typeof(BrivetiaBluetoothEndPoint), new EndPoint.EndPointStateChangeArg(EndPoint.EndPointStateChangeReason.DeviceRemoval, GetEndPointInfo(address, new Dictionary<string, string>()), this));

                    Disconnect();
                }
                catch (Exception e)
                {
                    Log.GetComLog().Log(LogLevel.Debug, () => e.Message);
                }
            }
        }

        public override void Send( byte[] data, int timeout )
        {
            // The timeout is ignored; this behaves exactly like Send(data).
            Send( data );
        }
        #endregion

        #region Static Methods
        public static EndPointInfo GetEndPointInfo( string location, Dictionary<string, string> args )
        {
            return new EndPointInfo( location, null );
        }

        /// <summary>
        /// Each call creates its own client and blocks while discovery runs. On any exception the
        /// error is logged and whatever was collected is returned, possibly an empty list.
        /// </summary>
        public static IList<EndPointInfo> GetDeviceLocations()
        {
            List<EndPointInfo> endPoints = new List<EndPointInfo>();

            try
            {
                BluetoothClient cli = new BluetoothClient();
                IEnumerable<BluetoothDeviceInfo> devices = cli.DiscoverDevices();

                foreach( BluetoothDeviceInfo device in devices )
                    endPoints.Add( new EndPointInfo( device.DeviceAddress.ToString(), device.DeviceName ) );
            }
            catch( Exception e )
            {
                Log.GetComLog().Log(LogLevel.Debug, () => "BrivetiaBluetoothEndPoint GetDeviceLocations fail.");
                Log.GetComLog().Log(LogLevel.Debug, () => e.Message);
            }

            return endPoints;
        }
        #endregion

        #region Private Methods
        private static void OnStateChanged( object sender, EndPoint.EndPointStateChangeArg e )
        {
            if (StateChanged != null)
                StateChanged(sender, e);
        }
        
        private void receive()
        {
            // One buffer is reused for every read.
            byte[] buffer = new byte[512];
            
            ioStream.Flush();

            try
            {
                while( System.Threading.Thread.CurrentThread.ThreadState != System.Threading.ThreadState.WaitSleepJoin )
                {
                    int count = ioStream.Read(buffer, 0, 512);
                    
                    // A zero-byte read means the remote side ended the stream. Throwing sends it
                    // down the same removal path as a read error.
                    if( count == 0 )
                        throw new IOException("Remote side closed the stream.");
                    
                    base.WriteToDataBuffer(buffer, 0, count);
                    
                    // The copy is needed because the next Read overwrites buffer while the queued
                    // handler may not have run yet.
                    byte[] bufferCopy = new byte[ count ];
                    Array.Copy(buffer, bufferCopy, count);
                    
                    // Handlers run on pool threads, so two chunks can be delivered concurrently or
                    // out of order.
                    ThreadPool.QueueUserWorkItem((state) => {OnDataAvailable(this, new EndPointDataAvailableEventArgs(bufferCopy));});
                }
            }
            catch
            {
                // Mirrors the Send failure path: notify listeners of DeviceRemoval, then
                // disconnect, logging any error from either step.
                try
                {
                    Log.GetComLog().Log(LogLevel.Debug, () => "BrivetiaBluetoothEndPoint receive failed, disconnecting.");
                    string address = ep.Address.ToString();
                    
                    OnStateChanged(typeof(BrivetiaBluetoothEndPoint), new EndPoint.EndPointStateChangeArg(EndPoint.EndPointStateChangeReason.DeviceRemoval, GetEndPointInfo(address, new Dictionary<string, string>()), this));
                    
                    Disconnect();
                }
                catch (Exception e)
                {
                    Log.GetComLog().Log(LogLevel.Debug, () => e.Message);
                }
            }
        }
        #endregion
    }
}
