using System.Diagnostics;
using System.Reflection;
using PRIVIVAN.DNL2.Core.Devices;
using PRIVIVAN.DNL2.Core.EndPoints;

namespace Tests.Core
{
    /// <summary>
    /// Runs the device stand-in (stubs/DeviceStandIn, built with the tests) with Core/ecus.txt and
    /// connects SLDevice over SerialEndPoint to its pty the way the program does: the endPoints
    /// config section gives the line settings, the port name is the connection string.
    /// </summary>
    public sealed class DeviceStandInFixture : IDisposable
    {
        private readonly Process _standIn;
        private readonly List<string> _output = new List<string>();

        public string PortName { get; }

        public DeviceStandInFixture()
            : this(Path.Combine(AppContext.BaseDirectory, "Core", "ecus.txt"))
        {
        }

        /// <summary>Runs the stand-in with another ECU data file (same format as Core/ecus.txt).</summary>
        internal DeviceStandInFixture(string ecuDataFile)
        {
            string dll = typeof(DeviceStandInFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .First(a => a.Key == "DeviceStandIn").Value;
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            foreach (string arg in new[] { dll, ecuDataFile, "--until-stdin-closes" })
                start.ArgumentList.Add(arg);
            _standIn = Process.Start(start);
            PortName = _standIn.StandardOutput.ReadLine();
            new Thread(() =>
            {
                for (string line; (line = _standIn.StandardOutput.ReadLine()) != null;)
                    lock (_output) _output.Add(line);
            }) { IsBackground = true }.Start();
        }

        public string[] Output
        {
            get { lock (_output) return _output.ToArray(); }
        }

        public SLDevice<SerialEndPoint> Connect()
        {
            var args = EndPoint.GetEndPointConfiguration<SerialEndPoint>();
            var device = new SLDevice<SerialEndPoint>();
            device.Connect(EndPoint.QueryEndPointInfo(device.EndPointType, PortName, args));
            return device;
        }

        public void Dispose()
        {
            _standIn.StandardInput.Close();
            if (!_standIn.WaitForExit(3000))
                _standIn.Kill();
            _standIn.Dispose();
        }
    }
}
