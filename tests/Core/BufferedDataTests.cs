using PRIVIVAN.DNL2.Core.Data;
using Xunit;

namespace Tests.Core
{
    public class BufferedDataTests
    {
        [Fact]
        public void ReadAcrossBufferBoundaryWaitsForDataStillToCome()
        {
            var buffer = new BufferedData();
            buffer.Write(new byte[1000]);
            buffer.Read(1000);

            byte[] expected = new byte[100];
            for (int i = 0; i < expected.Length; i++) expected[i] = (byte)(i + 1);

            var reader = Task.Run(() => buffer.Read(100));
            buffer.Write(expected.Take(10).ToArray());
            Thread.Sleep(100);
            buffer.Write(expected.Skip(10).ToArray());

            Assert.True(reader.Wait(5000));
            Assert.Equal(expected, reader.Result);
        }

        [Fact]
        public void ReadSpanningThreeBuffersTakesEveryByte()
        {
            var buffer = new BufferedData();
            buffer.Write(new byte[1000]);
            buffer.Read(1000);

            byte[] expected = new byte[2100];
            for (int i = 0; i < expected.Length; i++) expected[i] = (byte)(i % 251);
            for (int at = 0; at < expected.Length; at += 1000)
                buffer.Write(expected.Skip(at).Take(1000).ToArray());

            Assert.Equal(expected, buffer.Read(2100));
        }

        [Fact]
        public void WriterMoreThanTheRingAheadOfTheReaderLosesNoBytes()
        {
            var buffer = new BufferedData();
            buffer.Write(new byte[1000]);
            buffer.Read(1000);

            byte[] expected = new byte[4000];
            for (int i = 0; i < expected.Length; i++) expected[i] = (byte)(i % 251);
            for (int at = 0; at < expected.Length; at += 1000)
                buffer.Write(expected.Skip(at).Take(1000).ToArray());

            Assert.Equal(4000, buffer.BytesAvailable);
            Assert.Equal(expected, buffer.Read(4000));
        }
    }
}
