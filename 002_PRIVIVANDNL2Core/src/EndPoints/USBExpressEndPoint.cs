/*
 * Drives USBExpress API devices as a BaseEndPoint. EndPoint reaches the static GetDeviceLocations
 * and GetDeviceInfo through this class's attributes. GetDeviceLocations lists matching devices by
 * index, and GetDeviceInfo packs a location with a baud rate and LineControl mask. Connect opens a
 * device by index, applies those settings and starts a thread that blocks on overlapped reads,
 * stores each chunk and raises OnDataAvailable on the thread pool. Disconnect stops that thread
 * and closes the handle; Send writes synchronously. All instances share one lazily created API
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.AccessControl;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Runtime.InteropServices.ComTypes;
using PRIVIVAN.DNL2.Core.API.USBExpress;
using System.ComponentModel;
using PRIVIVAN.Win32.NativeAPI;
using NLog;
using PRIVIVAN.DNL2.Core.Config;

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    /// <summary>
    /// These method names must match the public static methods below, since EndPoint invokes them
    /// by reflection.
    /// </summary>
    [EndPoint.QueryEndPointInfoAttribute("GetDeviceInfo")]
    [EndPoint.QueryLocationAttribute("GetDeviceLocations")]
    [EndPoint.ConfigSectionNameAttribute("endPoints/USBExpressEndPoint")]
    public class USBExpressEndPoint : BaseEndPoint
    {
        /// <summary>
        /// Bit fields OR-ed into one value: stop bits in the low nibble, parity in the next, word
        /// size in the high byte (size shifted left 8, so 8 &lt;&lt; 8 = 2048). Parity Even, 8 data
        /// bits and 1 stop bit give 0x0020 | 0x0800 | 0 = 0x0820.
        /// </summary>
        [Flags]
        public enum LineControl : short
        {
            StopBits_1 = 0x0000,
            StopBits_1_5 = 0x0001,
            StopBits_2 = 0x0002,
            Parity_None = 0x0000,
            Parity_Odd = 0x0010,
            Parity_Even = 0x0020,
            Parity_Mark = 0x0030,
            Parity_Space = 0x0040,
            BitsPerWord_5 = 1280,
            BitsPerWord_6 = 1536,
            BitsPerWord_7 = 1792,
            BitsPerWord_8 = 2048,
        }

        /// <summary>
        /// Built by GetDeviceInfo, stored boxed in EndPointInfo.EndPointSpecific, and unboxed by
        /// Connect.
        /// </summary>
        private struct EndPointSpecificInfo
        {
            [PRIVIVANName("BaudRate")]
            public int BaudRate;
            [PRIVIVANName("LineControl")]
            public LineControl LineControl;

            public EndPointSpecificInfo(int baudRate, LineControl lineControl)
            {
                BaudRate = baudRate;
                LineControl = lineControl;
            }

            public static int BaudRateFromString(string value)
            {
                // Convert.ToInt32 throws FormatException on non-numeric text and returns 0 for
                // null.
                return Convert.ToInt32(value);
            }

            public static LineControl ParityStringToLineControl(string value)
            {
                // "None" maps to a zero member, the same value as Parity_None, so it sets no bits.
                // Any other text, including different letter case, throws ArgumentException.
                if (value == "Even") return LineControl.Parity_Even;
                else if (value == "Odd") return LineControl.Parity_Odd;
                else if (value == "Mark") return LineControl.Parity_Mark;
                else if (value == "None") return LineControl.StopBits_1;
                else if (value == "Space") return LineControl.Parity_Space;

                else throw new ArgumentException();
            }

            public static LineControl StopBitsStringToLineControl(string value)
            {
                // Only the exact texts "1", "1.5" and "2" are accepted.
                if (value == "1") return LineControl.StopBits_1;
                else if (value == "1.5") return LineControl.StopBits_1_5;
                else if (value == "2") return LineControl.StopBits_2;
                else throw new ArgumentException();
            }

            public static LineControl DataBitsStringToLineControl(string value)
            {
                if (value == "5") return LineControl.BitsPerWord_5;
                else if (value == "6") return LineControl.BitsPerWord_6;
                else if (value == "7") return LineControl.BitsPerWord_7;
                else if (value == "8") return LineControl.BitsPerWord_8;

                else throw new ArgumentException();
            }
        }

        /// <summary>
        /// One API object for the whole process, created on first use by ValidateAPI and shared by
        /// all instances and the static query methods.
        /// </summary>
        private static USBExpressAPI _api;
        private const string DEVICE_VID = "10c4";
        private const string DEVICE_PID = "ea61";
        /// <summary>
        /// Set by the read thread once it is running; Connect waits on it, so Connect does not
        /// return before the read loop has started.
        /// </summary>
        private AutoResetEvent _readThreadAvailable;
        /// <summary>
        /// Zero means not connected; Connected is derived solely from this.
        /// </summary>
        private IntPtr _devHandle = IntPtr.Zero;
        private Thread _recThread;
        /// <summary>
        /// Checked by the read loop only between reads, so a read blocked without a timeout keeps
        /// the thread alive until data arrives. Disconnect falls back to Abort in that case.
        /// </summary>
        private bool _killDeviceThread;

        public override bool Connected { get { return _devHandle != IntPtr.Zero; } }

        public override void Connect(EndPointInfo endPointInfo)
        {
            // EndPointSpecific must hold an EndPointSpecificInfo as built by GetDeviceInfo. The
            // null that GetDeviceLocations stores fails this unboxing.
            EndPointSpecificInfo endPointSpecific = (EndPointSpecificInfo)endPointInfo.EndPointSpecific;

            ValidateAPI();


            // Reconnecting first tears down any open handle and its read thread.
            if (_devHandle != IntPtr.Zero)
                Disconnect();

            base.PreConnect(endPointInfo);
            _killDeviceThread = false;
            _readThreadAvailable = new AutoResetEvent(false);

            // The connection string is the decimal device index produced by GetDeviceLocations.
            int devNum = Convert.ToInt32(endPointInfo.ConnectionString);

            USBExpressAPI.SI_Result res = _api.SI_Open(devNum, out _devHandle);
            if (res == USBExpressAPI.SI_Result.SI_SUCCESS)
            {
                res = _api.SI_SetBaudRate(_devHandle, endPointSpecific.BaudRate);
                // A failed baud-rate or line-control step closes the handle and zeroes it before
                // throwing, so Connected stays false and PostConnect is not reached.
                if (res == USBExpressAPI.SI_Result.SI_SUCCESS)
                {
                    res = _api.SI_SetLineControl(_devHandle, (short)endPointSpecific.LineControl);
                    if (res == USBExpressAPI.SI_Result.SI_SUCCESS)
                    {
                        _api.SI_FlushBuffers(_devHandle, 1, 1);
                        // The reader runs on its own thread; WaitOne returns once usb_ReadData has
                        // signalled _readThreadAvailable.
                        _recThread = new Thread(usb_ReadData);
                        _recThread.Start();
                        //Wait for thread to become available
                        _readThreadAvailable.WaitOne();
                    }
                    else
                    {
                        _api.SI_Close(_devHandle);
                        _devHandle = IntPtr.Zero;
                        throw new IOException("SI_SetLineControl failed with status: " + res.ToString() + ", LineControl: " + endPointSpecific.LineControl.ToString());
                    }
                }
                else
                {
                    _api.SI_Close(_devHandle);
                    _devHandle = IntPtr.Zero;
                    throw new IOException("SI_SetBaudRate failed with status: " + res.ToString() + ", BaudRate: " + endPointSpecific.BaudRate.ToString());
                }
            }
            else
                throw new IOException("SI_Open failed with status: " + res.ToString() + ", DeviceHandle: " + _devHandle.ToString());

            base.PostConnect(endPointInfo);
        }

        public override void Disconnect()
        {
            base.PreDisconnect();
            // The flag stops the loop only after its current read finishes. If the thread has not
            // ended within 1000 ms it is aborted and given another 1000 ms, and a further failure
            // is only logged.
            _killDeviceThread = true;
            if (_recThread != null && !_recThread.Join(1000))
            {
                Log.GetLibLog().Trace("USBExpress thread not responding to kill request. Thread will be aborted.");
                _recThread.Abort();
                if (!_recThread.Join(1000))
                    Log.GetLibLog().Error("Unable to terminate the USBExpress device thread.");
            }
            // The handle is closed and cleared whether or not the thread stopped.
            _api.SI_Close(_devHandle);
            _devHandle = IntPtr.Zero;
            
            base.PostDisconnect();
        }

        public override void Send(byte[] data)
        {
            ValidateAPI();
            // The array is pinned so the garbage collector cannot move it while SI_Write reads
            // from its address. The pin is released as soon as the call returns.
            GCHandle gch = GCHandle.Alloc(data, GCHandleType.Pinned);
            int bytesTx = 0;
            USBExpressAPI.SI_Result res = _api.SI_Write(_devHandle, new IntPtr(gch.AddrOfPinnedObject().ToInt32()), data.Length, out bytesTx, IntPtr.Zero);
            gch.Free();
            if (res != USBExpressAPI.SI_Result.SI_SUCCESS)
                throw new IOException("SI_Write failed sending " + data.Length.ToString() + " bytes of data with status: " + res.ToString());
            // The lambda defers the hex conversion, so it runs only when trace logging is enabled
            // for this logger.
            Log.GetComLog().Log(NLog.LogLevel.Trace, () => "EndPoint Tx: " + Utility.ToHexString(data));
        }

        public override void Send(byte[] data, int timeout)
        {
            ValidateAPI();
            GCHandle gch = GCHandle.Alloc(data, GCHandleType.Pinned);
            int bytesTx = 0;
            USBExpressAPI.SI_Result res = _api.SI_Write(_devHandle, new IntPtr(gch.AddrOfPinnedObject().ToInt32()), data.Length, out bytesTx, IntPtr.Zero);
            gch.Free();
            if (res != USBExpressAPI.SI_Result.SI_SUCCESS)
                throw new IOException("SI_Write failed sending " + data.Length.ToString() + " bytes of data with status: " + res.ToString());
            Log.GetComLog().Log(LogLevel.Trace, () => "EndPoint Tx: " + Utility.ToHexString(data));
        }

        public override void FlushReceiveBuffers()
        {
            // Also called on the read thread by CheckRxQueue. It flushes through the API and then
            // empties the base-class buffer that usb_ReadData fills.
            _api.SI_FlushBuffers(_devHandle, 0, 1);
            ClearDataBuffer();
        }

        public static List<EndPointInfo> GetDeviceLocations()
        {
            // Returns an empty list when no device matches; a failing device count throws instead.
            List<EndPointInfo> locations = new List<EndPointInfo>();
            ValidateAPI();
            int numDevs = 0;
            USBExpressAPI.SI_Result res = _api.SI_GetNumDevices(out numDevs);
            if (res == USBExpressAPI.SI_Result.SI_SUCCESS)
            {
                for (int i = 0; i < numDevs; i++)
                {
                    string vid = "";
                    string pid = "";
                    StringBuilder sbVid = new StringBuilder(1024);
                    // The option 3 and option 4 strings are lowercased and compared with
                    // DEVICE_VID and DEVICE_PID; only devices matching both are listed.
                    res = _api.SI_GetProductString(i, sbVid, 3);
                    vid = sbVid.ToString();
                    StringBuilder sbPid = new StringBuilder(1024);
                    res = _api.SI_GetProductString(i, sbPid, 4);
                    pid = sbPid.ToString();
                    if ((vid.ToLower() == DEVICE_VID) && (pid.ToLower() == DEVICE_PID))
                    {
                        StringBuilder description = new StringBuilder(1024);
                        res = _api.SI_GetProductString(i, description, 1);

                        // The connection string is the device's index in this enumeration, and no
                        // endpoint-specific data is attached. The option 1 string is only logged.
                        EndPointInfo epi = new EndPointInfo(i.ToString(), null);

                        locations.Add(epi);
                        Log.GetLibLog().Trace("PRIVIVAN USBExpress device discovered (" + i.ToString() + "):" + description.ToString());
                    }
                }

                return locations;
            }
            else
                throw new IOException("SI_GetNumDevices failed with status: " + res.ToString());
        }

        public static EndPointInfo GetDeviceInfo(string location, Dictionary<string, string> args)
        {
            // Missing keys leave the baud rate at 0 and the line control at zero. Each recognised
            // key ORs its bits in, so key order does not matter: Parity=Even, DataBits=8,
            // StopBits=2, BaudRate=115200 give 115200 and 0x0822.
            int baudRate = 0;
            LineControl lineControl = LineControl.StopBits_1;

            foreach (string key in args.Keys)
            {
                switch (key)
                {
                    case "Parity":
                        lineControl |= EndPointSpecificInfo.ParityStringToLineControl(args[key]);
                        break;
                    case "DataBits":
                        lineControl |= EndPointSpecificInfo.DataBitsStringToLineControl(args[key]);
                        break;
                    case "StopBits":
                        lineControl |= EndPointSpecificInfo.StopBitsStringToLineControl(args[key]);
                        break;
                    case "BaudRate":
                        baudRate = EndPointSpecificInfo.BaudRateFromString(args[key]);
                        break;
                    default:
                        // Unrecognised keys are logged and ignored. An invalid value for a known
                        // key throws from its converter and ends the method.
                        Log.GetLibLog().Info("Unknown parameter passed to USBExpressEndPoint.GetDeviceInfo: " + key + "=" + args[key]);
                        break;
                }
            }


            // The location is passed through unchanged as the connection string.
            return new EndPointInfo(location, new EndPointSpecificInfo(baudRate, lineControl));
        }

        private static void ValidateAPI()
        {
            // Creates the shared API object on first use; later calls reuse it.
            if (_api == null) _api = new USBExpressAPI();
        }

        private void usb_ReadData()
        {
            // Releases Connect, which waits on this event before returning.
            _readThreadAvailable.Set();

            while (!_killDeviceThread)
            {
                try
                {
                    // Blocks with no timeout for the first byte, asks how many more are queued,
                    // then reads exactly that many within 1500 ms. If one byte arrives and five
                    // more are queued, readBuf holds six bytes. If CheckRxQueue returns 0, buf2 is
                    // empty and only the first byte is delivered.
                    byte[] buf = ReadFromDevice(1, -1);
                    int bytesReady = CheckRxQueue();
                    byte[] buf2 = ReadFromDevice(bytesReady, 1500);
                    byte[] readBuf = new byte[buf.Length + buf2.Length];
                    Array.Copy(buf, readBuf, buf.Length);
                    Array.Copy(buf2, 0, readBuf, buf.Length, buf2.Length);

                    // The data is stored before the event is raised, so handlers can already read
                    // it from the buffer.
                    WriteToDataBuffer(readBuf);

                    //On another thread, notify about the new data
                    ThreadPool.QueueUserWorkItem((state) =>
                    {
                        OnDataAvailable(this, new EndPointDataAvailableEventArgs(readBuf));
                    });
                }
                catch (Exception e)
                {
                    // Any failure, including a timeout on the second read, is logged and the loop
                    // carries on. The ThreadAbortException from Disconnect's Abort is also logged
                    // here before the runtime rethrows it and ends the thread.
                    Log.GetLibLog().ErrorException("Error on USBExpressEndPoint thread", e);
                }
            }

            Log.GetLibLog().Trace("USBExpress device thread terminated.");
        }

        /// <summary>
        /// Reads exactly numberOfBytes using overlapped I/O, or throws. A timeout of -1 waits
        /// indefinitely; any other value bounds both each pending wait and the total time. A
        /// numberOfBytes of 0 skips the loop and returns an empty array.
        /// </summary>
        private byte[] ReadFromDevice(int numberOfBytes, int timeout)
        {
            ValidateAPI();
            int bytesToRead = numberOfBytes;
            int bytesToReadAsynch;
            ManualResetEvent mre = new ManualResetEvent(false);
            NativeOverlapped no = new NativeOverlapped();
            bool hasAddRef = false;
            // DangerousAddRef keeps the event's native handle alive while its raw value sits in
            // the NativeOverlapped. It is released after the loop.
            mre.SafeWaitHandle.DangerousAddRef(ref hasAddRef);
            no.EventHandle = mre.SafeWaitHandle.DangerousGetHandle();
            byte[] readBuf = new byte[numberOfBytes];
            // Pinned so the native read can fill it across pending operations. Each call targets
            // the base address offset by the bytes already read.
            GCHandle readGch = GCHandle.Alloc(readBuf, GCHandleType.Pinned);
            IntPtr lpBuffer = readGch.AddrOfPinnedObject();
            int bytesRead = 0;
            int startTick = Environment.TickCount;
            while (bytesRead != numberOfBytes)
            {
                USBExpressAPI.SI_Result res = _api.SI_Read(_devHandle, new IntPtr(lpBuffer.ToInt32() + bytesRead), readBuf.Length - bytesRead, out bytesToReadAsynch, ref no);
                if (res != USBExpressAPI.SI_Result.SI_SUCCESS)
                {
                    // A pending result means the read continues asynchronously. The code waits on
                    // the event, then GetOverlappedResult (with waiting) reports how many bytes
                    // were actually transferred.
                    if (res == USBExpressAPI.SI_Result.SI_IO_PENDING)
                    {
                        //Wait for the OS to signal that the read data is available.
                        if (mre.WaitOne(timeout))
                        {
                            uint numBytesTransferred;

                            if (!Kernel32.GetOverlappedResult(_devHandle, ref no, out numBytesTransferred, true))
                                throw new Win32Exception(Marshal.GetLastWin32Error().ToString());

                            bytesRead += (int)numBytesTransferred;
                        }
                        else
                        {
                            // On a wait timeout, the outstanding I/O on the handle is cancelled
                            // before TimeoutException is thrown.
                            if (!Kernel32.CancelIo(_devHandle))
                                throw new Win32Exception(Marshal.GetLastWin32Error().ToString());
                            throw new TimeoutException("Timeout waiting for asynchronous IO using SI_Read (timeout: " + timeout.ToString() + ", Bytes Read: " + bytesRead.ToString() + ")");
                        }
                    }
                    else if (res == USBExpressAPI.SI_Result.SI_SYSTEM_ERROR_CODE)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    else
                        throw new IOException("SI_Read failed with status: " + res.ToString());

                }
                else
                {
                    bytesRead += bytesToReadAsynch;
                }

                //Check for timeout
                if (timeout != -1)
                    if (Environment.TickCount - startTick > timeout)
                        throw new TimeoutException("Timeout waiting for data (Bytes To Read: " + numberOfBytes.ToString() + ", Bytes Read: " + bytesRead.ToString() + ")");
            }

            // Reached only when all requested bytes were read.
            mre.SafeWaitHandle.DangerousRelease();
            readGch.Free();
            return readBuf;
        }

        private int CheckRxQueue()
        {
            int bytesInQueue;
            int status;
            _api.SI_CheckRXQueue(_devHandle, out bytesInQueue, out status);
            // A status of 1 flushes the receive buffers and reports 0 bytes, so the caller
            // delivers only the byte it already read. Any other status returns the queued count.
            if (status == 1)
            {
                FlushReceiveBuffers();
                return 0;
            }
            else
                return bytesInQueue;
        }
    }
}
