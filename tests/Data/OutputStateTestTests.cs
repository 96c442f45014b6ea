using Xunit;

namespace Tests.Data
{
    public class OutputStateTestTests
    {
        [Fact]
        public void TestsOfAVehicleFollowAccessLevel()
        {
            using var db = new TestDatabase(TestDatabase.Sample);
            var layer = db.Layer;

            var test = Assert.Single(layer.GetTests(2, 1));
            Assert.Equal(new object[] { "Fan test", "Runs the fan", 1, "Keep clear" }, test);
            Assert.Equal(new[] { "Fan test", "T_PUMP" }, layer.GetTests(2, 3).Select(t => (string)t[0]));
            Assert.Empty(layer.GetTests(1, 3));
        }

        [Fact]
        public void EnabledCommandsOfATestAndTheirParameters()
        {
            using var db = new TestDatabase(TestDatabase.Sample);
            var layer = db.Layer;

            var commands = layer.GetAllTestCommands(1);
            Assert.Equal(2, commands.Count);
            Assert.Equal(new object[] { 2, "Fan on", 1, 2, 3, 4, 0 }, commands[0]);
            Assert.Equal(new object[] { 3, "CMD_LAMP", 9, 0, 0, 0, 1 }, commands[1]);
            Assert.Equal(new object[] { 5, 6, 7, 8 }, layer.GetOutputStateTestParams(2));
            Assert.All(layer.GetOutputStateTestParams(99), Assert.Null);
        }
    }
}
