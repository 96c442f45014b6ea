/*
 * Checks how DataLogFile parses a log: an optional comment block between two delimiter lines, an
 * optional <display> line of item ids, a header of item ids, then sample lines of milliseconds,
 * item id and value. It also covers markers kept in the comment block and rewritten to disk,
 * cropping by a tick range into a new file, and the line reported for a bad sample.
 */
using DealerDiagnosticSystem;
using Xunit;

namespace Tests.Report
{
    public class DataLogFileTests
    {
        private const string Delim = "+++++++++++++++++++++++++++++++++++";

        private static string Write(params string[] lines)
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "log.clg");
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void OpensTheSamplesAfterTheCommentsAndDisplayLine()
        {
            var log = new DataLogFile(Write(Delim, "[00:00:01.000]start", "driver notes", Delim, "<display>4,0,x,17",
                "4,17", "1000,4,12.5,54.5", "2500,17,3,", "1500,4,13"));

            // Comment lines keep their order, and each ends with a newline.
            Assert.Equal("[00:00:01.000]start\ndriver notes\n", log.Comments);
            Assert.Equal(new[] { 4, 17 }, log.DisplayItems);
            Assert.Equal(4, log.DataLogLength);   // the header line counts too
            // For 1000,4,12.5,54.5 the English value is 54.5; for 2500,17,3, with its empty last
            // field it is 3.
            Assert.Equal(new[] { "54.5", "3", "13" }, log.DataLogItems.Select(i => i.EnglishValue));
            Assert.Equal(new[] { 4, 17, 4 }, log.DataLogItems.Select(i => i.DataItemId));
            // Times are milliseconds held as 100 ns ticks, so 1000 ms is 10,000,000 ticks. Min and
            // max follow the values, not the line order, since 2500 comes before 1500.
            Assert.Equal(1000 * 10000L, log.MinTicks);
            Assert.Equal(2500 * 10000L, log.MaxTicks);

            // A log without comment block starts with its header line.
            var bare = new DataLogFile(Write("4", "10,4,1"));
            // Without a comment block there are no comments and no display items.
            Assert.Equal(("", 0), (bare.Comments, bare.DisplayItems.Length));
            Assert.Equal("1", Assert.Single(bare.DataLogItems).DataValue);
        }

        [Fact]
        public void MarkersAreReplacedAtTheirLocationAndTheRewriteKeepsDisplayLineAndSamples()
        {
            string path = Write("4,17", "1000,4,1", "2000,17,2");
            var log = new DataLogFile(path);

            log.AddMarker("00:00:01.000", "first\nline");
            log.AddMarker("00:00:02.000", "second");
            // A marker at a time already used replaces the earlier text at that place.
            log.AddMarker("00:00:01.000", "replaced");
            Assert.Equal("[00:00:01.000]replaced\n[00:00:02.000]second\n", log.Comments);

            log.DisplayItems = new[] { 17 };
            log.RemoveMarker("00:00:02.000");
            // The rewritten file holds the comment block, the new display line, then the header
            // and samples unchanged.
            Assert.Equal(new[] { Delim, "[00:00:01.000]replaced", Delim, "<display>17", "4,17", "1000,4,1", "2000,17,2" }, File.ReadAllLines(path));
            Assert.Equal(new[] { 17 }, new DataLogFile(path).DisplayItems);
            // The rewrite leaves the samples loaded in memory.
            Assert.Equal(2, log.DataLogItems.Length);
        }

        [Fact]
        public void CropKeepsSamplesInTheRangeAndMarkersStrictlyInsideIt()
        {
            var log = new DataLogFile(Write(Delim, "[00:00:01.000]at start", "[00:00:01.500]inside", "[bad]kept", "note", Delim, "<display>4",
                "4,17,9", "500,4,1", "1000,4,2", "1500,17,3", "1600,9,4", "2000,4,5", "2500,4,6"));
            string cropped = Path.Combine(Directory.CreateTempSubdirectory().FullName, "cropped.clg");

            // For samples both ends of the 1000 to 2000 ms window are kept, but the marker at
            // exactly 1000 ms is dropped. A line whose time does not parse and a plain note are
            // kept.
            log.SaveCropped(new[] { 17, 4 }, 1000 * 10000L, 2000 * 10000L, cropped);

            // The header lists the ids asked for, in their order; the display line is copied as it was.
            Assert.Equal(new[] { Delim, "[00:00:01.500]inside", "[bad]kept", "note", Delim, "<display>4", "17,4",
                "1000,4,2,2", "1500,17,3,3", "2000,4,5,5" }, File.ReadAllLines(cropped).Where(l => l.Length > 0));
        }

        [Fact]
        public void ABadSampleLineIsNamedInTheError()
        {
            var e = Assert.Throws<Exception>(() => new DataLogFile(Write(Delim, "c", Delim, "4", "1000,4,1", "x,4,2")));
            // The bad sample is the sixth line of the file, so the number in the message counts
            // from zero.
            Assert.StartsWith("Line 5 :: ", e.Message);
        }
    }
}
