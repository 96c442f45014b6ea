using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Devices;
using PRIVIVAN.DNL2.Core.Protocols;
using Xunit;

namespace Tests.Core
{
    public class CANPacketTests
    {
        private static CANPacket Decode(byte flag, byte[] body)
        {
            return new CANPacket(new SLDeviceData(SLDeviceCommand.CANReply, flag, body));
        }

        [Fact]
        public void StandardAndExtendedIdsSurviveEncodingAndBusFollowsFlag()
        {
            byte[] data = { 1, 2, 3, 4, 5, 6, 7, 8 };

            CANPacket standard = Decode(0, CANPacket.ToPacket((short)0x7E8, data));
            Assert.Equal(0x7E8, standard.StandardId);
            Assert.Equal(BusNumber.CAN1, standard.Bus);
            Assert.Equal(data, standard.Payload);

            CANPacket extended = Decode(1, CANPacket.ToPacket(0x18DAF110, data));
            Assert.Equal(0x18DAF110, extended.ExtendedId);
            Assert.Equal(0, extended.StandardId);
            Assert.Equal(BusNumber.CAN2, extended.Bus);
        }
    }
}
