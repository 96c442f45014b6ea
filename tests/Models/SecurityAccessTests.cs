using System.Reflection;
using DealerDiagnosticSystem;
using DealerDiagnosticSystem.Models.ECU;
using PRIVIVAN.DNL2.Core.Devices;
using PRIVIVAN.DNL2.Core.EndPoints;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using Tests.Core;
using Xunit;

namespace Tests.Models
{
    /// <summary>
    /// The Kongsberg EPS security access against simulated ECUs of the device stand-in: seed at the
    /// level's sub-function, the family's key (EPSKongsbergReflash.makeVal) at the next.
    /// </summary>
    public class SecurityAccessTests : IClassFixture<SecurityAccessTests.EcusFixture>
    {
        private const int Locked = 0x7E4, Refusing = 0x7E6;
        private const uint Seed = 0x12345678;
        private readonly EcusFixture _fixture;

        public SecurityAccessTests(EcusFixture fixture)
        {
            _fixture = fixture;
        }

        public sealed class EcusFixture : IDisposable
        {
            public readonly DeviceStandInFixture Device;

            public EcusFixture()
            {
                uint key = (uint)typeof(EPSKongsbergReflash).GetMethod("makeVal", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { Seed, (byte)1 });
                string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ecus.txt");
                File.WriteAllLines(file, new[]
                {
                    $"isotp 0 {Locked:X3} 27 01 -> {Locked + 8:X3} 67 01 {Hex(Seed)}",
                    $"isotp 0 {Locked:X3} 27 02 {Hex(key)} -> {Locked + 8:X3} 67 02",
                    $"isotp 0 {Refusing:X3} 27 01 -> {Refusing + 8:X3} 7F 27 33",
                });
                Device = new DeviceStandInFixture(file);
            }

            private static string Hex(uint v) => $"{v >> 24:X2} {(v >> 16) & 0xFF:X2} {(v >> 8) & 0xFF:X2} {v & 0xFF:X2}";

            public void Dispose() => Device.Dispose();
        }

        private List<byte[]> Unlock(int ecuId)
        {
            SLDevice<SerialEndPoint> device = _fixture.Device.Connect();
            try
            {
                IECU ecu = DispatchProxy.Create<IECU, EcuOnEngine>();
                var proxy = (EcuOnEngine)(object)ecu;
                proxy.Engine = device.GetProtocolEngine<Iso14229Engine>(new Iso14229Engine.EngineStartup(
                    ecuId, ecuId + 8, PRIVIVAN.DNL2.Core.Protocols.Iso14229.AddressFormat.Normal11bit, BusNumber.CAN1));
                new KongsbergSecurity(ecu, false).securityAccess(KongsbergSecurity.SecurityAccessLevel.Customer1);
                return proxy.Sent;
            }
            finally
            {
                device.Disconnect();
            }
        }

        [Fact]
        public void SeedIsAnsweredWithTheFamilysKey()
        {
            List<byte[]> sent = Unlock(Locked);
            Assert.Equal(2, sent.Count);
            Assert.Equal(new byte[] { 0x01 }, sent[0]);
            Assert.Equal(0x02, sent[1][0]);
            Assert.Equal(5, sent[1].Length);
        }

        [Fact]
        public void RefusedSeedRequestThrows()
        {
            var nack = Assert.Throws<NackException>(() => Unlock(Refusing));
            Assert.Equal(NackException.NackReason.SecurityAccessDenied_Required, nack.Reason);
        }
    }
}
