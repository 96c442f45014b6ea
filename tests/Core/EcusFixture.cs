using System.Reflection;
using DealerDiagnosticSystem.Models.ECU;
using PRIVIVAN.DNL2.Core.Devices;
using PRIVIVAN.DNL2.Core.EndPoints;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;

namespace Tests.Core
{
    /// <summary>
    /// The device stand-in over ECU answers that a test class writes (lines as in Core/ecus.txt), and
    /// an ECU that talks ISO 14229 to them through <see cref="EcuOnEngine"/>.
    /// </summary>
    public abstract class EcusFixture : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        private DeviceStandInFixture _device;

        protected void Start(IEnumerable<string> lines)
        {
            string file = Path.Combine(Folder, "ecus.txt");
            File.WriteAllLines(file, lines);
            _device = new DeviceStandInFixture(file);
        }

        /// <summary>Connects, runs the job on an ECU whose engine is started with <paramref name="startup"/>, disconnects.</summary>
        public T OnEcu<T>(Iso14229Engine.EngineStartup startup, Func<IECU, T> job)
        {
            SLDevice<SerialEndPoint> device = _device.Connect();
            try
            {
                IECU ecu = DispatchProxy.Create<IECU, EcuOnEngine>();
                ((EcuOnEngine)(object)ecu).Engine = device.GetProtocolEngine<Iso14229Engine>(startup);
                return job(ecu);
            }
            finally
            {
                device.Disconnect();
            }
        }

        public void Dispose() => _device.Dispose();
    }
}
