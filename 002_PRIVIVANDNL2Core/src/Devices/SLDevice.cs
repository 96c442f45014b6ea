/*
 * Wraps one connection of type EndPoint and turns its raw byte stream into framed device packets.
 * Connect creates the end point and subscribes to it. Each DataAvailable event then drains whole
 * frames through Receive, wakes any blocked SendAndWait through the shared _syncBlock, and raises
 * DataReceived. Outgoing commands are framed by SLDeviceData.ToPacket, written to the end point
 * and echoed through DataSent. SendAndWait keeps a single pending request in _syncBlock, which the
 * receive path matches against the expected reply command. UpdateFirmware runs on a pool thread:
 * it sends the image in 512-byte offset-tagged blocks through SendAndWait and reports through a
 * progress callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using NLog;

namespace PRIVIVAN.DNL2.Core.Devices
{
    public partial class SLDevice<EndPoint> : ISLDevice, IComLink
        where EndPoint : IComEndPoint, new()
    {
        #region Public Events

        /// <summary>
        /// Raised through OnDataReceived once for each parsed frame, after a waiting SendAndWait
        /// has been released; exceptions thrown by handlers are swallowed.
        /// </summary>
        public event EventHandler<PacketReceivedEventArgs> DataReceived;
        public event EventHandler<PacketSentEventArgs> DataSent;
        /// <summary>
        /// Private; UpdateFirmware assigns it and so replaces whatever handlers it held before.
        /// </summary>
        private event EventHandler<UpdateFirmwareProgressArgs> UpdateFirmwareProgress;
        public event EventHandler<DeviceStateChangedArgs> DeviceStateChanged;

        #endregion

        #region Instance Variables

        /// <summary>
        /// Holds default(EndPoint) before the first Connect and after Disconnect.
        /// </summary>
        public EndPoint _endPoint;
        private bool _connected;
        private IProtocolEngine _activeEngine;
        /// <summary>
        /// The one outstanding synchronous request. SendAndWait sets it and clears it in its
        /// finally, and ReleaseBlockedSend reads it on the receive thread. A second SendAndWait
        /// started while one is waiting overwrites it.
        /// </summary>
        private SyncronousSendBlock _syncBlock;
        private DNL2.Core.EndPoints.EndPointInfo _connectedEndPointInfo;
        /// <summary>
        /// Set by FlushReceiveBuffers and consumed by the next Receive, which then discards any
        /// half-read header.
        /// </summary>
        private bool _clearDataBuffer;
        /// <summary>
        /// Header already taken from the end point whose body has not fully arrived; it lets a
        /// later Receive call resume the frame.
        /// </summary>
        private SLDeviceData.SLDeviceDataHeader _pendingHeader;
        /// <summary>
        /// Serialises Receive, because its header and body reads must not interleave between
        /// threads.
        /// </summary>
        private readonly object _receiveLock = new object();
        /// <summary>
        /// Serialises DataAvailable handling so that frames are released and raised one at a time,
        /// in arrival order.
        /// </summary>
        private readonly object _dispatchLock = new object();

        #endregion

        #region Instance Properties

        public bool Connected
        {
            get { return this._connected; }
        }

        public DNL2.Core.EndPoints.EndPointInfo ConnectedDeviceInfo
        {
            get { return this._connectedEndPointInfo; }
        }

        public IProtocolEngine ActiveEngine
        {
            get { return this._activeEngine; }
        }

        #endregion

        #region Constructors

        public SLDevice()
        {
            this._connected = false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// This method connects to a device, using the specified endpoint by type, name, and address.
        /// </summary>
        /// <param name="endPointInfo"></param>
        public void Connect(EndPoints.EndPointInfo endPointInfo)
        {
            // Reconnecting first tears down the old end point, so its handlers are removed before
            // a new instance is created.
            if (this.Connected)
                this.Disconnect();

            this._endPoint = new EndPoint();
            // Handlers are attached before Connect, so data or state changes raised while
            // connecting already reach this device.
            this._endPoint.DataAvailable += new EventHandler<EndPointDataAvailableEventArgs>(_endPoint_DataReceived);
            this._endPoint.DeviceStateChanged += new EventHandler<DeviceStateChangedArgs>(_endPoint_DeviceStateChanged);
            this._endPoint.Connect(endPointInfo);

            // These are only set once the end point's Connect has returned; if Connect throws,
            // Connected stays false.
            this._connectedEndPointInfo = endPointInfo;
            this._connected = true;
        }

        /// <summary>
        /// This method disconnects from the current device.
        /// </summary>
        public void Disconnect()
        {
            // The check is on _endPoint, not on _connected, so an end point whose Connect threw is
            // still unsubscribed and disposed.
            if (this._endPoint != null)
            {
                if (this._endPoint.Connected)
                    this._endPoint.Disconnect();
                // Handlers are detached before Dispose so that the disposed instance cannot call
                // back into this device.
                this._endPoint.DataAvailable -= _endPoint_DataReceived;
                this._endPoint.DeviceStateChanged -= _endPoint_DeviceStateChanged;
                this._endPoint.Dispose();

                this._connectedEndPointInfo = null;
                this._endPoint = default(EndPoint);
                
            }

            this._connected = false;
        }

        public EngineType GetProtocolEngine<EngineType>(IEngineStartup startup)
            where EngineType : class, IProtocolEngine, new()
        {
            // The engine receives this device as its IComLink; recording it as active is what
            // BuildProtocolPacket switches on.
            EngineType engine = new EngineType();
            engine.Initialize(this, startup);

            this._activeEngine = engine;

            return engine;
        }

        public void FlushReceiveBuffers()
        {
            // The flag is raised before the end point flushes, so a header read earlier is not
            // joined with bytes that arrive after the flush.
            _clearDataBuffer = true;
            _endPoint.FlushReceiveBuffers();
        }

        /// <summary>
        /// Runs action up to 1 + numRetries times and rethrows the last exception if every attempt
        /// fails. For example, numRetries 2 gives three attempts with a 150 ms pause after each
        /// failure, including the last one.
        /// </summary>
        public void SendAndWaitWithRetry(
            int numRetries, 
            Action action)
        {
            bool success = false;
            Exception capturedException = null;
            for (int i = 0; i < 1 + numRetries; i++)
            {
                try
                {
                    action();
                    success = true;

                    break;
                }
                catch (Exception ex)
                {
                    capturedException = ex;
                }

                if (!success && numRetries > 0)
                {
                    // Waiting on a fresh, unsignalled AutoResetEvent with a timeout works as a
                    // plain 150 ms delay.
                    AutoResetEvent waitEvent = new AutoResetEvent(false);
                    waitEvent.WaitOne(150);
                }
            }

            if (!success)
                throw capturedException;
        }

        /// <summary>
        /// Returns at once and does the work on a thread-pool thread. Outcomes are reported only
        /// through progress, which replaces any earlier handler and is followed by
        /// firmwareUpdateProgress, so stall handling is restored on any final status.
        /// </summary>
        public void UpdateFirmware(byte[] image, EventHandler<UpdateFirmwareProgressArgs> progress)
        {
            this.UpdateFirmwareProgress = progress;
            this.UpdateFirmwareProgress += new EventHandler<UpdateFirmwareProgressArgs>(firmwareUpdateProgress);

            ThreadPool.QueueUserWorkItem(new WaitCallback(callBack =>
                {
                    // Disable stall handling.
                    if(_endPoint.GetType() == typeof(EndPoints.ACDMEndPoint))
                    {
                        ((_endPoint as DNL2.Core.EndPoints.ACDMEndPoint)).PipeAutoClearStall = false;
                    }

                    // Invoke reflash.
                    try
                    {
                        // InvokeReflash gets three tries; a failure is ignored and the sequence
                        // goes on to the fixed 4 s pause and the data blocks.
                        this.SendAndWaitWithRetry(2, new Action(() =>
                        {
                            this.SendAndWait(SLDeviceCommand.InvokeReflash, new byte[] { }, 1000);
                        }));
                    }
                    catch
                    {
                        // Whatever...
                    }

                    // Sleep for 4 seconds.
                    Thread.Sleep(4000);

                    // Write all our data.
                    for (int i = 0; i < image.Length; i += 512)
                    {
                        // Progress is reported before each block as an integer percentage of the
                        // offset. For example, a 2048-byte image at i = 1024 reports 50.
                        this.OnUpdateFirmwareProgress(
                            this, 
                            new UpdateFirmwareProgressArgs(
                                UpdateFirmwareProgressArgs.UpdateStatus.InProgress,
                                (i * 100) / image.Length));

                        // Each block holds up to 512 image bytes after a 4-byte offset prefix. For
                        // example, a 1300-byte image at i = 1024 gives 276 + 4 = 280 bytes.
                        byte[] myDataBlock = new byte[Math.Min(image.Length - i, 512) + 4];
                        Array.Copy(image, i, myDataBlock, 4, myDataBlock.Length - 4);

                        // The image offset is stored big-endian; i = 1024 becomes 00 00 04 00.
                        myDataBlock[0] = (byte)(i >> 24);
                        myDataBlock[1] = (byte)((i & 0x00FF0000) >> 16);
                        myDataBlock[2] = (byte)((i & 0x0000FF00) >> 8);
                        myDataBlock[3] = (byte)(i & 0x000000FF);

                        try
                        {
                                // Each block must be answered within 1000 ms, and a 20 ms delay
                                // follows before the next block.
                                this.SendAndWait(SLDeviceCommand.WriteData, myDataBlock, 1000);
                                AutoResetEvent waiter = new AutoResetEvent(false);
                                waiter.WaitOne(20);
                        }
                        catch
                        {
                            // The first block that fails ends the update with FailedWrite at the
                            // current percentage, and DoneProgramming is not sent.
                            this.OnUpdateFirmwareProgress(
                                this,
                                new UpdateFirmwareProgressArgs(
                                    UpdateFirmwareProgressArgs.UpdateStatus.FailedWrite,
                                    (i * 100) / image.Length));

                            return;
                        }
                    }

                    // Send done packet.
                    try
                    {
                        // The completion command is sent only after every block succeeded; if it
                        // fails, FailedComplete is reported at 100.
                        this.SendAndWait(SLDeviceCommand.DoneProgramming, new byte[] { }, 1000);
                    }
                    catch
                    {
                        this.OnUpdateFirmwareProgress(
                            this,
                            new UpdateFirmwareProgressArgs(
                                UpdateFirmwareProgressArgs.UpdateStatus.FailedComplete,
                                100));

                        return;
                    }

                    this.OnUpdateFirmwareProgress(
                        this,
                        new UpdateFirmwareProgressArgs(
                            UpdateFirmwareProgressArgs.UpdateStatus.Successful,
                            100));
                }));

        }

        /// <summary>
        /// Any status other than InProgress is final, so this restores the PipeAutoClearStall
        /// setting that the worker cleared for ACDM end points.
        /// </summary>
        private void firmwareUpdateProgress(object sender, UpdateFirmwareProgressArgs args)
        {
            if (args.Status != UpdateFirmwareProgressArgs.UpdateStatus.InProgress)
            {
                // Re-enable stall handling.
                if (_endPoint.GetType() == typeof(EndPoints.ACDMEndPoint))
                {
                    ((_endPoint as DNL2.Core.EndPoints.ACDMEndPoint)).PipeAutoClearStall = true;
                }
            }
        }

        /// <summary>
        /// Relays end point state changes with this device as the sender.
        /// </summary>
        private void _endPoint_DeviceStateChanged(object sender, DeviceStateChangedArgs e)
        {
            if (this.DeviceStateChanged != null)
                this.DeviceStateChanged(this, e);
        }

        protected void OnUpdateFirmwareProgress(object sender, UpdateFirmwareProgressArgs e)
        {
            // The delegate is copied into a local so that an unsubscribe on another thread between
            // the null check and the call cannot leave it null.
            EventHandler<UpdateFirmwareProgressArgs> handler = this.UpdateFirmwareProgress;

            try
            {
                if (handler != null)
                    handler(sender, e);
            }
            catch
            {
                // Do not bubble the application level exceptions up.
            }
        }

        protected virtual void OnDataReceived(object sender, PacketReceivedEventArgs e)
        {
            EventHandler<PacketReceivedEventArgs> handler = this.DataReceived;

            try
            {
                if (handler != null)
                    handler(sender, e);
            }
            catch (Exception)
            {
                // Do not bubble the application level exceptions up.
            }
        }
        public Type EndPointType { get { return typeof(EndPoint); } }

        /// <summary>
        /// DataSent is raised only after the end point's Send returns; if Send throws, the
        /// exception propagates and no event fires.
        /// </summary>
        public void Send(
            IPacket data)
        {
            this._endPoint.Send(data.Packet);

            if (DataSent != null)
                DataSent(this, new PacketSentEventArgs(data));
        }

        public void Send(
            SLDeviceCommand command,
            byte flag,
            byte[] data)
        {
            // The framed bytes are split again below, 4 header bytes and the rest as body, to
            // build the SLDeviceData reported through DataSent.
            byte[] sl250 = SLDeviceData.ToPacket(command, flag, data);
            
            this._endPoint.Send(sl250);


            byte[] header = new byte[4];
            byte[] payload = new byte[sl250.Length - 4];

            Array.Copy(sl250, header, 4);
            Array.Copy(sl250, 4, payload, 0, sl250.Length - 4);

            IPacket packet = new SLDeviceData(new SLDeviceData.SLDeviceDataHeader(header), payload);

            if (DataSent != null)
                DataSent(this, new PacketSentEventArgs(packet));
        }

        /// <summary>
        /// Expects a reply whose command is the request plus 0x40, with byte wrap-around; for
        /// example, 0x10 expects 0x50. Every failure, including no reply, reaches the caller
        /// wrapped in an "Error sending packet" exception that holds the cause as inner exception.
        /// </summary>
        public SLDeviceData SendAndWait(
            SLDeviceCommand command,
            byte[] data,
            int timeout)
        {
            // Create our sync block.
            this._syncBlock = new SyncronousSendBlock(timeout, (SLDeviceCommand)((byte)command + 0x40));

            // _syncBlock is already in place before Send, so even an immediate reply on the
            // receive thread finds a block to match.
            try
            {
                // Send our packet off.
                this.Send(command, (byte)0, data);

                // ReleaseBlockedSend signals either with a Response or with TimeoutException set;
                // the second case is rethrown here.
                if (this._syncBlock.Signal.WaitOne(timeout, false))
                {
                    if (this._syncBlock.TimeoutException != null)
                        throw this._syncBlock.TimeoutException;

                    SLDeviceData response = this._syncBlock.Response;
                    this._syncBlock = null;
                    return response;
                }
                else
                {
                    throw new Exception("No response to packet: " + command.ToString() + " after " + timeout.ToString() + "ms");
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error sending packet: " + command.ToString(), e);
            }
            finally
            {
                // Clearing the block in finally means a late reply after a return or a throw finds
                // nothing to match and is only raised as DataReceived.
                this._syncBlock = null;
            }
        }

        /// <summary>
        /// Deprecated.
        /// </summary>
        /// <param name="data"></param>
        public void Send(
            byte flag,
            byte[] data)
        {
            // The engine-specific bytes are reframed: their first byte becomes the device command
            // and the rest becomes its data. For example, KW2000 data {10 01} builds {41 02 10
            // 01}, which is sent as command 0x41 with data {02 10 01}.
            byte[] protocolPacket = this.BuildProtocolPacket(data);
            byte[] sl250Command = new byte[protocolPacket.Length - 1];

            Array.Copy(protocolPacket, 1, sl250Command, 0, sl250Command.Length);
            byte[] sl250 = SLDeviceData.ToPacket((SLDeviceCommand)protocolPacket[0], flag, sl250Command);
            this._endPoint.Send(sl250);
            
            byte[] header = new byte[4];
            byte[] payload = new byte[sl250.Length - 4];

            Array.Copy(sl250, header, 4);
            Array.Copy(sl250, 4, payload, 0, sl250.Length - 4);

            IPacket packet = new SLDeviceData(new SLDeviceData.SLDeviceDataHeader(header), payload);

            if (DataSent != null)
                DataSent(this, new PacketSentEventArgs(packet));
        }

        /// <summary>
        /// Invokes the BuildProtocolPacket according to the engine.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public byte[] BuildProtocolPacket(byte[] data)
        {
            // CAN, Iso15765, J1939 and Iso14229 all share the CAN layout. Having no active engine,
            // or an engine type not listed here, throws a plain Exception.
            if (this._activeEngine != null)
            {
                if (this._activeEngine.EngineType == EngineType.CAN)
                    return BuildCANPacket(data);
                else if (this._activeEngine.EngineType == EngineType.Iso15765)
                    return BuildCANPacket(data);
                else if (this._activeEngine.EngineType == EngineType.J1939)
                    return BuildCANPacket(data);
                else if (this._activeEngine.EngineType == EngineType.Iso14229)
                    return BuildCANPacket(data);
                else if (this._activeEngine.EngineType == EngineType.KW2000)
                    return BuildKW2kPacket(data);
                else if (this._activeEngine.EngineType == EngineType.MSE)
                {
                    // MSE data starting with 0x4A is sent as the one-byte info packet, and any
                    // remaining bytes are dropped.
                    if ((data.Length >= 1) && (data[0] == 0x4A))
                    {
                        return BuildMSEInfoPacket();
                    }
                    else
                    {
                        return BuildMSEPacket(data);
                    }
                }
                else
                    throw new Exception("");
            }
            else
                throw new Exception("");
        }

        /// <summary>
        /// Builds a kw2k message for the sl250.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private byte[] BuildKW2kPacket(byte[] data)
        {
            // Layout is a lead byte, a length byte, then the data; the length is cast to byte, so
            // lengths above 255 wrap.
            byte[] protocolPacket = new byte[data.Length + 2];
            protocolPacket[0] = 0x41;
            protocolPacket[1] = (byte)data.Length;
            data.CopyTo(protocolPacket, 2);

            return protocolPacket;
        }

        private byte[] BuildMSEPacket(byte[] data)
        {
            // Layout is a lead byte followed by the data unchanged.
            byte[] protocolPacket = new byte[data.Length + 1];
            protocolPacket[0] = 0x48;
            data.CopyTo(protocolPacket, 1);

            return protocolPacket;
        }

        private byte[] BuildMSEInfoPacket()
        {
            byte[] protocolPacket = new byte[1];
            protocolPacket[0] = 0x4A;

            return protocolPacket;
        }

        /// <summary>
        /// Builds a CAN message for the sl250.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public byte[] BuildCANPacket(byte[] data)
        {
            // data[0] selects the layout: 0 means a 2-byte id in data[1..2] with payload from
            // data[3]; any other value means a 4-byte id in data[1..4] with payload from data[5].
            // Output is a lead byte, id bytes 1-4, a length byte at 5 and the payload from 6.
            // Empty data throws on data[0].
            byte[] protocolPacket;

            if(data[0] == 0)
            {
                byte cfg = (byte)0x00;
                byte bytes = 8;

                // For example, 11 input bytes (flag, two id bytes, eight payload) give 14 output
                // bytes. Bytes 3 and 4 are zero and the length byte is always 8 in this branch,
                // whatever the payload size.
                protocolPacket = new byte[data.Length - 3 + 6];
                protocolPacket[0] = 0x21;
                protocolPacket[1] = data[1];
                protocolPacket[2] = data[2];
                protocolPacket[3] = 0;
                protocolPacket[4] = 0;
                protocolPacket[5] = (byte)(bytes | cfg);
                Array.Copy(data, 3, protocolPacket, 6, data.Length - 3);
            }
            else
            {
                byte cfg = (byte)0x00;
                // The length byte is the payload count capped at 8: 13 input bytes give 8, and 8
                // input bytes give 3. The whole payload is still copied even past eight bytes;
                // only the length field is capped.
                int bytes = data.Length - 5;

                bytes = bytes > 8 ? 8 : bytes;

                protocolPacket = new byte[data.Length + 1];
                protocolPacket[0] = 0x21;
                protocolPacket[1] = data[1];
                protocolPacket[2] = data[2];
                protocolPacket[3] = data[3];
                protocolPacket[4] = data[4];
                protocolPacket[5] = (byte)(bytes | cfg);
                Array.Copy(data, 5, protocolPacket, 6, data.Length - 5);
            }

            return protocolPacket;

        }

        private void DispatcherThread()
        {


        }

        /// <summary>
        /// Takes the next whole frame out of the end point's receive buffer, or returns null when
        /// none has fully arrived yet. Bytes before a frame start (0xF_ high nibble) are skipped; a
        /// frame with a bad CRC is logged and dropped.
        /// </summary>
        public IPacket Receive()
        {
            lock (this._receiveLock)
            {
                if (this._clearDataBuffer)
                {
                    this._pendingHeader = null;
                    this._clearDataBuffer = false;
                }

                // The field is read once, so the loop keeps working on a single end point instance
                // even if Disconnect resets the field meanwhile.
                EndPoint endPoint = this._endPoint;
                while (endPoint != null)
                {
                    if (this._pendingHeader == null)
                    {
                        // Nothing is consumed until all four header bytes are present, so a header
                        // is always read in one piece.
                        if (endPoint.BytesAvailable < 4)
                            return null;

                        byte[] first = endPoint.Receive(1, 0);
                        // A byte whose high nibble is not F is dropped and the loop looks at the
                        // next one; for example, 0x12 is skipped and 0xF3 starts a header.
                        if ((first[0] & 0xF0) != 0xF0)
                            continue;

                        byte[] headerBytes = new byte[4];
                        headerBytes[0] = first[0];
                        Array.Copy(endPoint.Receive(3, 0), 0, headerBytes, 1, 3);
                        // The header is kept here so that, if its body is still short, the next
                        // call resumes after it instead of searching for a new start byte.
                        this._pendingHeader = new SLDeviceData.SLDeviceDataHeader(headerBytes);
                    }

                    // The body is followed by the two CRC bytes.
                    if (endPoint.BytesAvailable < this._pendingHeader.BodyLength + 2)
                        return null;

                    // Reads the body plus its two CRC bytes; for example, BodyLength 6 takes 8
                    // bytes.
                    byte[] body = endPoint.Receive(this._pendingHeader.BodyLength + 2, 0);
                    SLDeviceData.SLDeviceDataHeader header = this._pendingHeader;
                    // The pending header is cleared before parsing, so a frame that fails to parse
                    // is not tried again; the loop goes on with the following bytes.
                    this._pendingHeader = null;

                    try
                    {
                        return new SLDeviceData(header, body);
                    }
                    catch (Exception e)
                    {
                        Log.GetComLog().Error("Dropped device frame " + header.ToString() + Utility.ToHexString(body) + ": " + e.Message);
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Parses every whole frame now buffered by the end point, hands each to a blocked
        /// SendAndWait and raises DataReceived.
        /// </summary>
        private void _endPoint_DataReceived(object sender, EndPointDataAvailableEventArgs e)
        {
            // One event can drain several frames, and a later event may find none, because an
            // earlier call already took its bytes.
            lock (this._dispatchLock)
            {
                try
                {
                    IPacket packet;
                    while ((packet = this.Receive()) != null)
                    {
                        Log.GetComLog().Log(LogLevel.Trace, () => "EndPoint Rx: " + Utility.ToHexString(packet.Packet));
                        // The blocked SendAndWait is released before subscribers run. The cast
                        // holds because Receive only builds SLDeviceData.
                        this.ReleaseBlockedSend((SLDeviceData)packet);
                        this.OnDataReceived(this, new PacketReceivedEventArgs(packet));
                    }
                }
                catch (Exception ex)
                {
                    // Runs on a pool thread: an escaping exception would end the process.
                    Log.GetComLog().Error("Error parsing device data: " + ex.Message);
                }
            }
        }

        private void ReleaseBlockedSend(SLDeviceData packet)
        {
            // Takes a local copy because SendAndWait may clear the field on its own thread at any
            // time.
            SyncronousSendBlock block = this._syncBlock;


            if (block != null)
            {
                bool signal = true;

                // Once the block's timeout has passed without a matching response, any incoming
                // frame wakes the waiter with a timeout. For example, a block started at tick 5000
                // with timeout 1000 that receives a frame at tick 6200 gets the timeout.
                if(Environment.TickCount - block.StartTime > block.Timeout &&
                   block.Response == null)
                        block.TimeoutException = new Exception("GENERIC TIMEOUT");
                else
                {
                    // Before the timeout, only the expected reply command completes the wait;
                    // other frames leave the waiter blocked.
                    if (packet.Header.Command == block.Command)
                        block.Response = packet;
                    else
                        signal = false;

                }

                if(signal)
                    block.Signal.Set();
            }
        }

        public SLDeviceData SetHardwareMask(
            SLDeviceMask mask, 
            UInt32 value, 
            int timeout)
        {
            // Selector byte is 1 for RXM1 and 0 for any other mask.
            var n = (byte)0x00;

            if (mask == SLDeviceMask.RXM1)
                n = 0x01;

            // The value follows big-endian; 0x12345678 is sent as 12 34 56 78.
            return this.SendAndWait(SLDeviceCommand.SetMask, new byte[] { 
                  n, 
                  (byte)((value & 0xff000000) >> 24), 
                  (byte)((value & 0x00ff0000) >> 16), 
                  (byte)((value & 0x0000ff00) >> 8), 
                  (byte)((value & 0x000000ff)) }, timeout);
        }

        public SLDeviceData SetHardwareFilter(
            SLDeviceFilter filter, 
            UInt32 value,
            int timeout)
        {
            // Selector byte is 0 for RXF0 and RXF1 and 1 for any other filter; the value follows
            // big-endian, as in SetHardwareMask.
            byte n = (byte)0x01;

            if ((filter == SLDeviceFilter.RXF0) || (filter == SLDeviceFilter.RXF1))
                n = 0x00;


            return this.SendAndWait(SLDeviceCommand.SetFilter, new byte[] { n,
                  (byte)((value & 0xFF000000) >> 24), 
                  (byte)((value & 0x00FF0000) >> 16), 
                  (byte)((value & 0x0000FF00) >> 8), 
                  (byte)((value & 0x000000FF)) }, timeout);
        }

        #endregion
    }
}
