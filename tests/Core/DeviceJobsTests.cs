using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Devices;
using PRIVIVAN.DNL2.Core.EndPoints;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using PRIVIVAN.DNL2.Core.Protocols.Iso15765;
using PRIVIVAN.DNL2.Core.Protocols.J1939;
using PRIVIVAN.DNL2.Core.Protocols.Keyword2000;
using PRIVIVAN.DNL2.Core.Protocols.MSE;
using Kwp = PRIVIVAN.DNL2.Core.Protocols.Keyword2000;
using Mse = PRIVIVAN.DNL2.Core.Protocols.MSE;
using Xunit;

namespace Tests.Core
{
    /// <summary>
    /// The 002 jobs through the real path: SLDevice over SerialEndPoint over the pty to the device
    /// stand-in, whose ECUs answer from Core/ecus.txt.
    /// </summary>
    public class DeviceJobsTests : IClassFixture<DeviceStandInFixture>
    {
        private readonly DeviceStandInFixture _fixture;

        public DeviceJobsTests(DeviceStandInFixture fixture)
        {
            _fixture = fixture;
        }

        private void WithDevice(Action<SLDevice<SerialEndPoint>> job)
        {
            var device = _fixture.Connect();
            try { job(device); }
            finally { device.Disconnect(); }
        }

        [Fact]
        public void ConnectsAndAnswersVersionLogModeMaskAndFilter()
        {
            WithDevice(device =>
            {
                SLDeviceData version = device.SendAndWait(SLDeviceCommand.ReportVersion, new byte[0], 1000);
                Assert.Equal(SLDeviceCommand.ReportVersionResponse, version.Header.Command);
                Assert.Equal(new byte[] { 1, 99, 99, 99 }, version.Payload.Take(4));

                Assert.Equal(0, device.SendAndWait(SLDeviceCommand.SetLogMode, new byte[] { 0 }, 1000).Payload[0]);

                var sent = new List<IPacket>();
                device.DataSent += (s, e) => sent.Add(e.Data);
                Assert.Equal(SLDeviceCommand.SetMaskResponse, device.SetHardwareMask(SLDeviceMask.RXM1, 0xFFFF0000, 1000).Header.Command);
                Assert.Equal(SLDeviceCommand.SetFilterResponse, device.SetHardwareFilter(SLDeviceFilter.RXF3, 0x12340000, 1000).Header.Command);
                Assert.Equal(new byte[] { 1, 0xFF, 0xFF, 0, 0 }, sent[0].Payload.Take(5));
                Assert.Equal(new byte[] { 3, 0x12, 0x34, 0, 0 }, sent[1].Payload.Take(5));
            });
        }

        [Fact]
        public void CanFrameIsSentAndTheReplyReceivedOnItsBus()
        {
            WithDevice(device =>
            {
                var engine = device.GetProtocolEngine<CANEngine>(null);
                engine.bus = BusNumber.CAN2;
                engine.PacketReceived += (s, e) => { };

                CANPacket reply = engine.SendAndWait(1000, 0, new CANPacket(BusNumber.CAN2, (short)0x123, new byte[] { 1, 2 }), 0x321);

                Assert.NotNull(reply);
                Assert.Equal(0x321, reply.StandardId);
                Assert.Equal(BusNumber.CAN2, reply.Bus);
                Assert.Equal(2, reply.DLC);
                Assert.Equal(new byte[] { 0xA1, 0xA2 }, reply.Payload.Take(2));
            });
        }

        [Fact]
        public void Iso15765RequestGetsMultiFrameReplyAndLongRequestsAreSegmented()
        {
            WithDevice(device =>
            {
                var engine = device.GetProtocolEngine<Iso15765Engine>(
                    new Iso15765Engine.EngineStartup(0x7E0, 0x7E8, PRIVIVAN.DNL2.Core.Protocols.Iso15765.AddressFormat.Normal11bit, BusNumber.CAN1));
                byte[] vin = System.Text.Encoding.ASCII.GetBytes("1FTFW1ET5DFC10312");

                Iso15765Packet reply = engine.SendAndWait(1000, 0, Iso15765Service.ReadDataByLocalId, 0x90);
                Assert.Equal(Iso15765Service.ReadDataByLocalIdResponse, reply.Service);
                Assert.Equal(new byte[] { 0x90 }.Concat(vin), reply.Payload);

                // Handed to the device whole, then cut into frames by the engine itself.
                byte[] write = new byte[] { 0x90 }.Concat(vin).ToArray();
                Assert.Equal(Iso15765Service.WriteDataByLocalIdResponse, engine.SendAndWait(1000, 0, Iso15765Service.WriteDataByLocalId, write).Service);
                engine.HandleMultiPacketSend = true;
                Assert.Equal(Iso15765Service.WriteDataByLocalIdResponse, engine.SendAndWait(1000, 0, Iso15765Service.WriteDataByLocalId, write).Service);
            });
        }

        [Fact]
        public void Iso14229PositiveNegativeAndPendingReplies()
        {
            WithDevice(device =>
            {
                var engine = device.GetProtocolEngine<Iso14229Engine>(
                    new Iso14229Engine.EngineStartup(0x7E1, 0x7E9, PRIVIVAN.DNL2.Core.Protocols.Iso14229.AddressFormat.Normal11bit, BusNumber.CAN1));

                Iso14229Packet session = engine.SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, 0x03);
                Assert.Equal((Iso14229Service)0x50, session.Service);
                Assert.Equal(new byte[] { 0x03, 0x00, 0x32, 0x01, 0xF4 }, session.Payload);

                var nack = Assert.Throws<PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException>(() => engine.SendAndWait(1000, 0, Iso14229Service.SecurityAccess, 0x01));
                Assert.Equal(PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException.NackReason.SecurityAccessDenied_Required, nack.Reason);

                Iso14229Packet routine = engine.SendAndWait(1000, 0, Iso14229Service.RoutineControl, 0x01, 0xFF, 0x00);
                Assert.Equal((Iso14229Service)0x71, routine.Service);
            });
        }

        [Fact]
        public void J1939RequestPgnGetsTheParameterGroup()
        {
            WithDevice(device =>
            {
                var engine = device.GetProtocolEngine<J1939Engine>(new J1939Engine.EngineStartup(0xF9, BusNumber.CAN1));

                J1939Packet reply = engine.SendAndWait(1000, 0, J1939Engine.RequestPGN(0xF9, 0x00, 0xFEE5), 0xFEE5);

                Assert.NotNull(reply);
                Assert.Equal(0x00, reply.SA);
                Assert.Equal(new byte[] { 0x10, 0x27, 0x00, 0x00, 0x20, 0x4E, 0x00, 0x00 }, reply.Payload);
            });
        }

        [Fact]
        public void Keyword2000PositiveNegativeAndPendingReplies()
        {
            WithDevice(device =>
            {
                var engine = device.GetProtocolEngine<Keyword2000Engine>(
                    new Keyword2000Engine.EngineStartup(0xF1, 0x10, Kwp.MessageFormat.PhysicalAddressing));

                Keyword2000Packet id = engine.SendAndWait(1000, 0, Kwp.Service.ECUID, 0x90);
                Assert.Equal((Kwp.Service)0x5A, id.Service);
                Assert.Equal(new byte[] { 0x90, 0x4B, 0x57, 0x50 }, id.Payload);
                Assert.Equal(0xF1, id.TargetAddress);

                var nack = Assert.Throws<Kwp.Kw2000NackException>(() => engine.SendAndWait(1000, 0, Kwp.Service.RequestSecuritySeed, 0x01));
                Assert.Equal((Kwp.Kw2000NackException.NackReason)0x12, nack.Reason);

                Keyword2000Packet routine = engine.SendAndWait(1000, 0, Kwp.Service.StartRoutineByLocalId, 0x01);
                Assert.Equal(Kwp.Service.StartRoutineByLocalIdResponse, routine.Service);
            });
        }

        [Fact]
        public void MseRequestPendingReplyAndInfo()
        {
            WithDevice(device =>
            {
                var engine = device.GetProtocolEngine<MSEEngine>(
                    new MSEEngine.EngineStartup(0xF1, 0x10, Mse.MessageFormat.NoAddressInformation));

                MSEPacket reply = engine.SendAndWait(1000, 0, Mse.Service.ReadDataByLocalId, 0x01);
                Assert.Equal(Mse.Service.ReadDataByLocalIdResponse, reply.Service);

                MSEPacket routine = engine.SendAndWait(1000, 0, Mse.Service.StartRoutineByLocalId, 0x01);
                Assert.Equal(Mse.Service.StartRoutineByLocalIdResponse, routine.Service);

                MSEPacket info = engine.SendAndWait(1000, 0, (Mse.Service)0x4A);
                Assert.Equal(new byte[] { 0x02, 0x10, 0x05 }, info.Payload.Skip(info.Payload.Length - 3));
            });
        }

        [Fact]
        public void FirmwareUpdateRunsToSuccessful()
        {
            WithDevice(device =>
            {
                var statuses = new List<UpdateFirmwareProgressArgs>();
                var done = new ManualResetEventSlim();
                byte[] image = Enumerable.Range(0, 1300).Select(i => (byte)i).ToArray();

                device.UpdateFirmware(image, (s, e) =>
                {
                    lock (statuses) statuses.Add(e);
                    if (e.Status != UpdateFirmwareProgressArgs.UpdateStatus.InProgress) done.Set();
                });

                Assert.True(done.Wait(15000));
                Assert.Equal(new[] { 0, 39, 78, 100 }, statuses.Select(e => e.PercentComplete));
                Assert.Equal(UpdateFirmwareProgressArgs.UpdateStatus.Successful, statuses.Last().Status);
                Assert.True(SpinWait.SpinUntil(() => _fixture.Output.Contains("firmware image received: 1300 bytes"), 2000));
            });
        }
    }
}
