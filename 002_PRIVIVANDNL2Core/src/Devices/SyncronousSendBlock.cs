using System;
using System.Threading;

namespace PRIVIVAN.DNL2.Core.Devices
{
    /// <summary>
    /// This is our block of data for a synchronous send.
    /// </summary>
    public class SyncronousSendBlock
    {
        /// <summary>
        /// Environment.TickCount at creation, compared with Timeout in milliseconds.
        /// </summary>
        public Int32 StartTime;
        public Int32 Timeout;
        public SLDeviceCommand Command;
        public AutoResetEvent Signal;
        public Exception TimeoutException;
        public SLDeviceData Response;

        /// <summary>
        /// Our constructor.
        /// </summary>
        /// <param name="timeout"></param>
        /// <param name="command"></param>
        public SyncronousSendBlock(int timeout, SLDeviceCommand command)
        {
            this.StartTime = Environment.TickCount;
            this.Timeout = timeout;
            this.Command = command;
            this.Signal = new AutoResetEvent(false);
            this.TimeoutException = null;
        }
    }
}
