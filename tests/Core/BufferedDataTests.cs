/*
 * Checks that BufferedData returns every written byte, in order. A Read for more bytes than are
 * present blocks until the rest is written. A read that spans several writes, or a writer far
 * ahead of the reader, still loses nothing.
 */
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
            // Writing and reading 1000 bytes first moves the read and write positions away from
            // the start, so the data that follows begins mid-buffer.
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

        [Theory]
        [InlineData(2100)]   // one read spans three buffers
        [InlineData(4000)]   // the writer gets more than the 3072-byte ring ahead of the reader
        public void LongReadsAndAWriterAheadOfTheReaderLoseNoBytes(int count)
        {
            var buffer = new BufferedData();
            buffer.Write(new byte[1000]);
            buffer.Read(1000);

            byte[] expected = new byte[count];
            // The period of 251 does not divide the 1000-byte chunk size, so any dropped or
            // repeated byte shifts every later value and the comparison fails. For example, the
            // second chunk starts at 1000 % 251 = 247.
            for (int i = 0; i < expected.Length; i++) expected[i] = (byte)(i % 251);
            for (int at = 0; at < expected.Length; at += 1000)
                buffer.Write(expected.Skip(at).Take(1000).ToArray());

            Assert.Equal(count, buffer.BytesAvailable);
            Assert.Equal(expected, buffer.Read(count));
        }
    }
}
