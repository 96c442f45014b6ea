/*
 * Runs the device's protocol jobs against the simulated device from the class fixture. Each test
 * connects through WithDevice, builds a protocol engine for one bus and addressing scheme, sends
 * requests with SendAndWait and checks the simulated ECUs' replies. Negative replies surface as
 * exceptions, and a wait nobody answers gives null. WithDevice disconnects after every job,
 * including one whose assertion throws. One Keyword2000 test only builds a packet and needs no
 * device.
 */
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
        /// <summary>
        /// xUnit creates one fixture for all tests of this class; its Connect and Output are what
        /// the tests use.
        /// </summary>
        private readonly DeviceStandInFixture _fixture;

        public DeviceJobsTests(DeviceStandInFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Each job gets its own connection, and the finally block disconnects even when an
        /// assertion in the job throws.
        /// </summary>
        private void WithDevice(Action<SLDevice<SerialEndPoint>> job)
        {
            var device = _fixture.Connect();
            try { job(device); }
            finally { device.Disconnect(); }
        }

        [Fact]
        public void SerialDeviceConnectsAfterListeningForStateChangesAndReportsItsVersion()
        {
            // As Tool.Create, then Tool.Connect (through the fixture's QueryEndPointInfo) do.
            EndPoint.ListenForStateChanges(typeof(SerialEndPoint));

            WithDevice(device =>
            {
                SLDeviceData version = device.SendAndWait(SLDeviceCommand.ReportVersion, new byte[0], 1000);
                Assert.Equal(SLDeviceCommand.ReportVersionResponse, version.Header.Command);
                Assert.Equal(new byte[] { 2, 1, 0, 7 }, version.Payload.Take(4));
            });
        }

        [Fact]
        public void ListenOnlyWaitHearsARawCanFrameOnItsBus()
        {
            WithDevice(device =>
            {
                // ECUBase.CANSendAndWait listens through the ECU's own engine with no request.
                CANEngine engine = device.GetProtocolEngine<Iso15765Engine>(
                    new Iso15765Engine.EngineStartup(0x7E0, 0x7E8, PRIVIVAN.DNL2.Core.Protocols.Iso15765.AddressFormat.Normal11bit, BusNumber.CAN2));
                // With a null request the engine only waits for id 0x321. It runs on its own task
                // so it is already listening before any trigger frame goes out.
                var heard = Task.Run(() => engine.SendAndWait(1000, 0, null, 0x321));

                // The simulated ECU sends frame 321 after each frame 123 on CAN2.
                while (!heard.Wait(100))
                    engine.Send(new CANPacket(BusNumber.CAN2, (short)0x123, new byte[] { 1, 2 }));

                CANPacket reply = heard.Result;
                Assert.NotNull(reply);
                Assert.Equal(0x321, reply.StandardId);
                Assert.Equal(BusNumber.CAN2, reply.Bus);
                Assert.Equal(2, reply.DLC);
                Assert.Equal(new byte[] { 0xA1, 0xA2 }, reply.Payload.Take(2));
            });
        }

        [Fact]
        public void CanWaitWithNoPacketReceivedSubscriberHearsTheReply()
        {
            WithDevice(device =>
            {
                // With no startup data the engine's bus is set directly to CAN2, the bus on which
                // the simulated ECU answers frame 0x123.
                var engine = device.GetProtocolEngine<CANEngine>(null);
                engine.bus = BusNumber.CAN2;

                CANPacket reply = engine.SendAndWait(1000, 0, new CANPacket(BusNumber.CAN2, (short)0x123, new byte[] { 1, 2 }), 0x321);

                Assert.NotNull(reply);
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
                // The reply is service byte, 0x90 and 17 VIN bytes: 19 bytes. A single ISO 15765
                // frame with normal addressing holds at most 7, so the reply must arrive as a
                // first frame plus consecutive frames.
                byte[] vin = System.Text.Encoding.ASCII.GetBytes("1FTFW1ET5DFC10312");

                Iso15765Packet reply = engine.SendAndWait(1000, 0, Iso15765Service.ReadDataByLocalId, 0x90);
                Assert.Equal(Iso15765Service.ReadDataByLocalIdResponse, reply.Service);
                Assert.Equal(new byte[] { 0x90 }.Concat(vin), reply.Payload);

                // Handed to the device whole, then cut into frames by the engine itself.
                byte[] write = new byte[] { 0x90 }.Concat(vin).ToArray();
                Assert.Equal(Iso15765Service.WriteDataByLocalIdResponse, engine.SendAndWait(1000, 0, Iso15765Service.WriteDataByLocalId, write).Service);
            });
        }

        [Fact]
        public void Iso15765On29BitIdsGetsMultiFrameReply()
        {
            WithDevice(device =>
            {
                // As ECU_Engine_Synerject_M3D starts its engine.
                var engine = device.GetProtocolEngine<Iso15765Engine>(
                    new Iso15765Engine.EngineStartup(0x18DA10F1, 0x18DAF110, PRIVIVAN.DNL2.Core.Protocols.Iso15765.AddressFormat.Extended29bit, BusNumber.CAN2));

                Iso15765Packet reply = engine.SendAndWait(1000, 0, Iso15765Service.ReadDataByLocalId, 0x90);

                Assert.Equal(Iso15765Service.ReadDataByLocalIdResponse, reply.Service);
                Assert.Equal(new byte[] { 0x90 }.Concat(System.Text.Encoding.ASCII.GetBytes("1FTFW1ET5DFC10312")), reply.Payload);
            });
        }

        [Fact]
        public void Iso14229PositiveNegativeAndPendingReplies()
        {
            WithDevice(device =>
            {
                var engine = device.GetProtocolEngine<Iso14229Engine>(
                    new Iso14229Engine.EngineStartup(0x7E1, 0x7E9, PRIVIVAN.DNL2.Core.Protocols.Iso14229.AddressFormat.Normal11bit, BusNumber.CAN1));

                // The positive reply service is 0x10 + 0x40 = 0x50. Its payload echoes session
                // 0x03, then two 16-bit timing values: 0x0032 = 50 and 0x01F4 = 500.
                Iso14229Packet session = engine.SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, 0x03);
                Assert.Equal((Iso14229Service)0x50, session.Service);
                Assert.Equal(new byte[] { 0x03, 0x00, 0x32, 0x01, 0xF4 }, session.Payload);

                // A negative reply is not returned as a packet; the engine throws NackException
                // carrying the reason code.
                var nack = Assert.Throws<PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException>(() => engine.SendAndWait(1000, 0, Iso14229Service.SecurityAccess, 0x01));
                Assert.Equal(PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException.NackReason.SecurityAccessDenied_Required, nack.Reason);

                // Only the final positive reply is returned to the caller, with service 0x31 +
                // 0x40 = 0x71.
                Iso14229Packet routine = engine.SendAndWait(1000, 0, Iso14229Service.RoutineControl, 0x01, 0xFF, 0x00);
                Assert.Equal((Iso14229Service)0x71, routine.Service);
            });
        }

        [Fact]
        public void Iso14229On29BitIdsGetsMultiFrameReply()
        {
            WithDevice(device =>
            {
                // As ECU_EPS_Kongsberg and ECU_EPS_Globe_ISO_Gen5 start their engine.
                var engine = device.GetProtocolEngine<Iso14229Engine>(
                    new Iso14229Engine.EngineStartup(0x18DA30F1, 0x18DAF130, PRIVIVAN.DNL2.Core.Protocols.Iso14229.AddressFormat.Extended29bit, BusNumber.Unknown));

                // DID F190 is echoed ahead of the 17 VIN bytes. With the service byte that makes
                // 20 bytes, which is a multi-frame reply.
                Iso14229Packet reply = engine.SendAndWait(1000, 0, Iso14229Service.ReadDataByIdentifier, 0xF1, 0x90);

                Assert.Equal(Iso14229Service.ReadDataByIdentifierResponse, reply.Service);
                Assert.Equal(new byte[] { 0xF1, 0x90 }.Concat(System.Text.Encoding.ASCII.GetBytes("1FTFW1ET5DFC10312")), reply.Payload);
            });
        }

        [Fact]
        public void J1939RequestPgnGetsTheParameterGroup()
        {
            WithDevice(device =>
            {
                var engine = device.GetProtocolEngine<J1939Engine>(new J1939Engine.EngineStartup(0xF9, BusNumber.CAN1));

                // The engine's own address 0xF9 asks address 0x00 for PGN FEE5. The 8-byte answer
                // fits one frame and must come from source address 0x00.
                J1939Packet reply = engine.SendAndWait(1000, 0, J1939Engine.RequestPGN(0xF9, 0x00, 0xFEE5), 0xFEE5);

                Assert.NotNull(reply);
                Assert.Equal(0x00, reply.SA);
                Assert.Equal(new byte[] { 0x10, 0x27, 0x00, 0x00, 0x20, 0x4E, 0x00, 0x00 }, reply.Payload);
            });
        }

        [Fact]
        public void J1939ClaimedAddressIsKeptAgainstAClaimWithAHigherName()
        {
            WithDevice(device =>
            {
                var engine = device.GetProtocolEngine<J1939Engine>(new J1939Engine.EngineStartup(0xF9, BusNumber.CAN1));
                // Our NAME is the value 1. The other node's NAME has its most significant byte set
                // to 1, which is 0x0100000000000000, so it is larger.
                engine.ClaimAddress(0xF9, new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 });

                // Another node claims F9 with NAME bytes 00 .. 00 01; the last byte is the most
                // significant, so its NAME is higher than ours and we keep the address.
                Assert.NotNull(engine.SendAndWait(1000, 0, J1939Engine.RequestPGN(0xF9, 0xFF, 0xEE00), 0xEEFF));
                Assert.Equal(0xF9, engine.ClaimedAddress);
            });
        }

        [Fact]
        public void J1939BroadcastIsReceivedAfterAnUnfinishedOneFromTheSameEcu()
        {
            WithDevice(device =>
            {
                var engine = device.GetProtocolEngine<J1939Engine>(new J1939Engine.EngineStartup(0xF9, BusNumber.CAN1));

                // The ECU announces FEE4 in 2 packets but sends only the first one.
                Assert.Null(engine.SendAndWait(2000, 0, J1939Engine.RequestPGN(0xF9, 0x00, 0xFEE4), 0xFEE4));

                // FEE3 carries 14 bytes, more than one 8-byte frame holds, so it arrives in two
                // 7-byte data packets. It must be assembled even though the earlier FEE4 transfer
                // from the same ECU never finished.
                J1939Packet reply = engine.SendAndWait(1000, 0, J1939Engine.RequestPGN(0xF9, 0x00, 0xFEE3), 0xFEE3);
                Assert.NotNull(reply);
                Assert.Equal(new byte[] { 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x29, 0x2A, 0x2B, 0x2C, 0x2D, 0x2E }, reply.Payload);
            });
        }

        [Fact]
        public void J1939BroadcastOfALongMessageAnnouncesItsWholePgn()
        {
            WithDevice(device =>
            {
                var engine = device.GetProtocolEngine<J1939Engine>(new J1939Engine.EngineStartup(0xF9, BusNumber.CAN1));
                // Fourteen bytes exceed one frame, so the engine sends an announcement and then
                // data packets. The ECU checks that the announcement names the full PGN FEFF.
                var message = new J1939Packet(0xF9, 0xFEFF, Enumerable.Range(1, 14).Select(i => (byte)i).ToArray()) { Priority = 7 };

                // The ECU answers with FEE2 only to the announcement naming PGN FEFF.
                Assert.NotNull(engine.SendAndWait(1000, 0, message, 0xFEE2));
            });
        }

        [Fact]
        public void Keyword2000RequestWith63DataBytesHasALengthByte()
        {
            // Service plus 63 data bytes make 64, too many for the 6 length bits of the format byte.
            byte[] frame = new Keyword2000Packet(Kwp.Service.ECUID, new byte[63]).Packet;
            // The format byte's length bits hold 0, so the length 64 moves to the next byte,
            // followed by service 0x1A.
            Assert.Equal(new byte[] { 0x00, 64, 0x1A }, frame.Take(3));
        }

        [Fact]
        public void Keyword2000PositiveNegativeAndPendingReplies()
        {
            WithDevice(device =>
            {
                var engine = device.GetProtocolEngine<Keyword2000Engine>(
                    new Keyword2000Engine.EngineStartup(0xF1, 0x10, Kwp.MessageFormat.NoAddressInformation));
                var sent = new List<IPacket>();
                // PacketSent records every packet the engine sends, so Assert.Single below proves
                // the request went out exactly once.
                engine.PacketSent += (s, e) => sent.Add(e.Data);

                Keyword2000Packet id = engine.SendAndWait(1000, 0, Kwp.Service.ECUID, 0x90);
                // The positive reply service is 0x1A + 0x40 = 0x5A.
                Assert.Equal((Kwp.Service)0x5A, id.Service);
                Assert.Equal(Kwp.Service.ECUID, ((Keyword2000Packet)Assert.Single(sent)).Service);
                Assert.Equal(new byte[] { 0x90, 0x4B, 0x57, 0x50 }, id.Payload);

                // As with Iso14229, a negative reply becomes an exception whose Reason holds the
                // reply's code.
                var nack = Assert.Throws<Kwp.Kw2000NackException>(() => engine.SendAndWait(1000, 0, Kwp.Service.RequestSecuritySeed, 0x01));
                Assert.Equal((Kwp.Kw2000NackException.NackReason)0x12, nack.Reason);

                Keyword2000Packet routine = engine.SendAndWait(1000, 0, Kwp.Service.StartRoutineByLocalId, 0x01);
                Assert.Equal(Kwp.Service.StartRoutineByLocalIdResponse, routine.Service);
            });
        }

        [Fact]
        public void MseRequestRefusalPendingReplyAndInfo()
        {
            WithDevice(device =>
            {
                var engine = device.GetProtocolEngine<MSEEngine>(
                    new MSEEngine.EngineStartup(0xF1, 0x10, Mse.MessageFormat.NoAddressInformation));
                var sent = new List<IPacket>();
                engine.PacketSent += (s, e) => sent.Add(e.Data);

                MSEPacket reply = engine.SendAndWait(1000, 0, Mse.Service.ReadDataByLocalId, 0x01);
                Assert.Equal(Mse.Service.ReadDataByLocalIdResponse, reply.Service);
                Assert.Equal(Mse.Service.ReadDataByLocalId, ((MSEPacket)Assert.Single(sent)).Service);

                // The MSE engine has its own Kw2000NackException type in its own namespace,
                // distinct from the Keyword2000 one.
                var nack = Assert.Throws<Mse.Kw2000NackException>(() => engine.SendAndWait(1000, 0, Mse.Service.RequestSecuritySeed, 0x05));
                Assert.Equal((Mse.Kw2000NackException.NackReason)0x35, nack.Reason);

                MSEPacket routine = engine.SendAndWait(1000, 0, Mse.Service.StartRoutineByLocalId, 0x01);
                Assert.Equal(Mse.Service.StartRoutineByLocalIdResponse, routine.Service);

                // Service 0x4A is sent with no data bytes, and only the last three payload bytes
                // are checked.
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
                // The byte cast wraps, so the 1300-byte image repeats 0 to 255.
                byte[] image = Enumerable.Range(0, 1300).Select(i => (byte)i).ToArray();

                device.UpdateFirmware(image, (s, e) =>
                {
                    // The callback can run on another thread, hence the lock. The event is set on
                    // the first report that is no longer InProgress.
                    lock (statuses) statuses.Add(e);
                    if (e.Status != UpdateFirmwareProgressArgs.UpdateStatus.InProgress) done.Set();
                });

                Assert.True(done.Wait(15000));
                // The list must hold exactly these four reports, so an extra or repeated progress
                // report fails the test.
                Assert.Equal(new[] { 0, 39, 78, 100 }, statuses.Select(e => e.PercentComplete));
                Assert.Equal(UpdateFirmwareProgressArgs.UpdateStatus.Successful, statuses.Last().Status);
                // The simulated device's log line can appear after the final callback, so the
                // output is polled for up to 2000 ms.
                Assert.True(SpinWait.SpinUntil(() => _fixture.Output.Contains("firmware image received: 1300 bytes"), 2000));
            });
        }
    }
}
