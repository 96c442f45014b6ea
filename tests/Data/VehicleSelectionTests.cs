using Xunit;

namespace Tests.Data
{
    public class VehicleSelectionTests
    {
        // Vehicles: Id, ModelYear, Line, Series, Description, ReleaseLevel, ImageFile, url, PrimaryEcu, Brand, sort, enhanced_access
        private const string Vehicles = @"
INSERT INTO Vehicles VALUES (1, '2012', 'Trail', 'S', 'Trail 500', 1, 'trail.png', 'http://127.0.0.1/trail', 2, 'B', 1, 0);
INSERT INTO Vehicles VALUES (2, '2013', 'Trail', 'S', 'Trail 600', 1, 'trail6.png', '', 2, 'B', 2, 1);
INSERT INTO Vehicles VALUES (3, '2013', 'Road', 'R', 'Road 900', 1, 'road.png', '', 3, 'B', 3, 0);
INSERT INTO Vehicles VALUES (4, '2014', 'Trail', 'S', 'Trail 700', 5, 'trail7.png', '', 2, 'B', 4, 0);
INSERT INTO Vehicles VALUES (5, '2013', 'Snow', 'N', 'Snow 800', 1, 'snow.png', '', 2, 'X', 5, 0);
";

        [Fact]
        public void ProductLinesModelYearsModelsAndVehicleIdFollowReleaseLevelAndBrand()
        {
            using var db = new TestDatabase(Vehicles);
            var layer = db.Layer;

            Assert.Equal(new[] { "Road", "Trail" }, layer.GetAllProductLines(1, "B"));
            Assert.Equal(new[] { "2013", "2012" }, layer.GetModelYears("Trail", 1, "B"));
            Assert.Equal(new[] { "2014", "2013", "2012" }, layer.GetAllModelYears(5, "B"));

            var models = layer.GetModels("Trail", "2013", 1, "B");
            Assert.Single(models);
            Assert.Equal(new object[] { "Trail 600", 2 }, models[0]);
            Assert.Equal(new[] { "Road 900", "Trail 500", "Trail 600" }, layer.GetModels("", "", 1, "B").Select(m => (string)m[0]));

            Assert.Equal(2, layer.GetVehicleId("Trail", "2013", "Trail 600", 1, "B"));
            Assert.Equal(0, layer.GetVehicleId("Trail", "2014", "Trail 700", 1, "B"));
        }
    }
}
