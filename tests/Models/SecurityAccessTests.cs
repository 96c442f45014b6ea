using System.Reflection;
using DealerDiagnosticSystem;
using DealerDiagnosticSystem.Models.ECU;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using Tests.Core;
using Xunit;

namespace Tests.Models
{
    /// <summary>
    /// The Kongsberg EPS security access against a simulated ECU of the device stand-in, on 29-bit ids
    /// as ECU_EPS_Kongsberg starts its engine: the seed is asked at the level's sub-function and a
    /// key sent at the next. The key's value is not checked here.
    /// </summary>
    public class SecurityAccessTests : IClassFixture<SecurityAccessTests.Ecus>
    {
        private const int Request = 0x18DA30F1, Reply = 0x18DAF130;
        private readonly Ecus _fixture;

        public SecurityAccessTests(Ecus fixture)
        {
            _fixture = fixture;
        }

        public sealed class Ecus : EcusFixture
        {
            public Ecus()
            {
                // The stand-in answers only an exact request, so the key request it accepts is made
                // with the family's own key function.
                uint key = (uint)typeof(EPSKongsbergReflash).GetMethod("makeVal", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { 0x12345678u, (byte)1 });
                Start(new[]
                {
                    $"isotp 1 {Request:X} 27 01 -> {Reply:X} 67 01 12 34 56 78",
                    $"isotp 1 {Request:X} 27 02 {key >> 24:X2} {(key >> 16) & 0xFF:X2} {(key >> 8) & 0xFF:X2} {key & 0xFF:X2} -> {Reply:X} 67 02",
                });
            }
        }

        [Fact]
        public void SeedIsAskedAtTheLevelAndTheKeySentAtTheNext()
        {
            List<byte[]> sent = _fixture.OnEcu(
                new Iso14229Engine.EngineStartup(Request, Reply, AddressFormat.Extended29bit, BusNumber.Unknown), ecu =>
                {
                    new KongsbergSecurity(ecu, false).securityAccess(KongsbergSecurity.SecurityAccessLevel.Customer1);
                    return ((EcuOnEngine)(object)ecu).Sent;
                });

            Assert.Equal(2, sent.Count);
            Assert.Equal(new byte[] { 0x01 }, sent[0]);
            Assert.Equal(0x02, sent[1][0]);
            Assert.Equal(5, sent[1].Length);
        }
    }
}
