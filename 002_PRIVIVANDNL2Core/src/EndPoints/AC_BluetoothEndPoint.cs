/*
 * Provides a serial-port-profile Bluetooth endpoint built on the InTheHand BluetoothClient.
 * Connect parses the connection string as a Bluetooth address, connects, takes the stream and
 * starts a receive thread. That thread reads up to 512 bytes at a time, passes each chunk to the
 * base buffer and raises OnDataAvailable with its own copy on the thread pool. Disconnect closes
 * the client, aborts and joins the thread, and swaps in a new client for the next Connect. Write
 * failures and the end of the receive loop both close the client, which Connected then reports.
 */
using System;
using System.IO;
using System.Collections.Generic;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System.Threading;
using static PRIVIVAN.DNL2.Core.EndPoints.EndPoint;
using PRIVIVAN.DNL2.Core.EndPoints;

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    [QueryLocation("GetDeviceLocations")]
    [QueryEndPointInfo("GetEndPointInfo")]
    [ConfigSectionName("endPoints/AC_BluetoothEndPoint")]
    [StateChangeEvent("StateChanged")]
    public class AC_BluetoothEndPoint : BaseEndPoint
    {
        private BluetoothClient client = new BluetoothClient();
        private Guid serviceClass = BluetoothService.SerialPort;
        private BluetoothEndPoint ep;
        private Stream ioStream;
        private Thread rxThread;
        
        private static event EndPointStateChangeDelegate StateChanged;

        public override bool Connected
        {
            get { return client.Connected; }
        }

        public override void Connect(EndPointInfo endPointInfo)
        {
            PreConnect(endPointInfo);

            // The connection string must be an address that BluetoothAddress.Parse accepts, in the
            // form GetDeviceLocations produces from DeviceAddress.ToString().
            ep = new BluetoothEndPoint(BluetoothAddress.Parse(endPointInfo.ConnectionString), serviceClass);
            client.Connect(ep);
            ioStream = client.GetStream();

            rxThread = new Thread(receive);
            rxThread.Start();
        }

        public override void Disconnect()
        {
            // rxThread is set only by Connect, so a Disconnect without a prior Connect does
            // nothing.
            if(rxThread!=null)
            {
                // The client is closed before the thread is aborted and joined, so a Read blocked
                // in receive is released.
                client.Close();
                rxThread.Abort();
                rxThread.Join();
                rxThread = null;
                client = new BluetoothClient();
            }
        }

        public override void FlushReceiveBuffers()
        {
            ioStream.Flush();
        }

        public override void Send(byte[] data)
        {
            try
            {
                ioStream.Write(data, 0, data.Length);
            }
            catch
            {
                // Any write error is swallowed; closing the client makes Connected return false.
                client.Close();
            }
        }
        public override void Send(byte[] data, int timeout)
        {
            Send(data);
        }

        public static EndPointInfo GetEndPointInfo(string location,Dictionary<string,string> args)
        {
            return new EndPointInfo(location,null);
        }

        public static IList<EndPointInfo> GetDeviceLocations()
        {
            IList<EndPointInfo> lList = new List<EndPointInfo>();
            BluetoothClient client = new BluetoothClient();
            IEnumerable<BluetoothDeviceInfo> info = client.DiscoverDevices();
            foreach(BluetoothDeviceInfo bdi in info)
            {
                lList.Add(new EndPointInfo(bdi.DeviceAddress.ToString(),bdi.DeviceName));
            }
            return lList;
        }

        private static void
            OnStateChanged(object sender,EndPointStateChangeArg e)
        {
            EndPointStateChangeDelegate esc = StateChanged;
            if (esc != null) esc(sender, e);
        }

        private void receive()
        {
            byte[] rxBuffer = new byte[512];
            ioStream.Flush();
            try
            {
                // The loop ends when the thread is put into a wait or sleep state, when Read returns
                // zero, or when Read or the handlers throw.
                while (Thread.CurrentThread.ThreadState != ThreadState.WaitSleepJoin)
                {
                    int count = ioStream.Read(rxBuffer,0,512);
                    if (count == 0)
                    {
                        client.Close();
                        break;
                    }
                    WriteToDataBuffer(rxBuffer,0,count);
                    // rxBuffer is overwritten by the next Read while the queued handler may not
                    // yet have run, so each event gets its own array.
                    byte[] data = new byte[count];
                    Array.Copy(rxBuffer,data,count);
                    System.Threading.ThreadPool.QueueUserWorkItem((object state) => 
                        OnDataAvailable(this,new EndPointDataAvailableEventArgs(data)));
                }
            }
            catch
            {
                // Any read or handler error closes the client and ends the thread.
                client.Close();
            }
        }
    }
}
