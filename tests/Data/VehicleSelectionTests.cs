/*
 * Exercises the data layer's vehicle selection chain, from product line to model year, model and
 * vehicle id, plus the lookups keyed by vehicle id, ECU id and manufacturing number. The first
 * test loads its own five-row Vehicles script, so the release-level and brand filters can be seen:
 * vehicle 4 has release level 5 and vehicle 5 has brand X. The other tests use TestDatabase.Sample
 * and assert both found values and the null or zero given for unknown ids or unreadable fields.
 */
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

            // Release level 1 with brand B drops Snow (brand X), leaving the Road and Trail lines
            // sorted by name.
            Assert.Equal(new[] { "Road", "Trail" }, layer.GetAllProductLines(1, "B"));
            // Years come newest first. 2014 is absent because vehicle 4's release level 5 is above
            // the level 1 asked for, yet all three years appear at level 5 below, so a level
            // admits rows at or below it.
            Assert.Equal(new[] { "2013", "2012" }, layer.GetModelYears("Trail", 1, "B"));
            Assert.Equal(new[] { "2014", "2013", "2012" }, layer.GetAllModelYears(5, "B"));

            var models = layer.GetModels("Trail", "2013", 1, "B");
            Assert.Single(models);
            // A model row holds the description, then the vehicle id.
            Assert.Equal(new object[] { "Trail 600", 2 }, models[0]);
            // Empty line and year match every row. The descriptions come back by name, not by the
            // sort column, which would put Road 900 last.
            Assert.Equal(new[] { "Road 900", "Trail 500", "Trail 600" }, layer.GetModels("", "", 1, "B").Select(m => (string)m[0]));

            Assert.Equal(2, layer.GetVehicleId("Trail", "2013", "Trail 600", 1, "B"));
            // Vehicle 4 exists but is above release level 1, so its id reads as 0.
            Assert.Equal(0, layer.GetVehicleId("Trail", "2014", "Trail 700", 1, "B"));
        }

        [Fact]
        public void VehicleIdGivesItsRecordPrimaryEcuAndEcus()
        {
            using var db = new TestDatabase(TestDatabase.Sample);
            var layer = db.Layer;

            Assert.Equal("Trail 600", layer.GetModelFromVehicleId(2, 1));
            Assert.Equal("2013", layer.GetModelYearFromVehicleId(2, 1));
            Assert.Equal("Trail", layer.GetProductLineFromVehicleId(2, 1));
            Assert.Equal("http://127.0.0.1/trail6", layer.GetURLFromVehicleId(2, 1));
            Assert.Equal("trail6.png", layer.GetImagePathFromVehicleId(2, 1));
            Assert.Null(layer.GetModelFromVehicleId(3, 1));
            Assert.Equal(2, layer.GetPrimaryEcuId(2));
            Assert.Equal(1, layer.GetEnhancedAccessForVehicleId(2));

            // ECUs come ordered by application: the engine (2) before the gauge (3).
            var ecus = layer.GetECUsFromVehicleId(2);
            Assert.Equal(new long[] { 2, 3 }, ecus.Select(e => Convert.ToInt64(e[0])));
            // Numeric ECU fields come back boxed as long, so the expected row uses long literals
            // for object equality to hold.
            Assert.Equal(new object[] { 2L, "ISO15765", 241L, 16L, "M3C", 1L, 5L }, ecus[0]);
            // An id of -1 gives all three ECUs of the sample instead of filtering by vehicle.
            Assert.Equal(3, layer.GetECUsFromVehicleId(-1).Count);
            Assert.Equal("ISO14229", layer.GetECUFromId(3)[1]);
            Assert.Equal(5, Convert.ToInt32(layer.GetEcuInfo(2)[7]));
            // The CAN id is stored as hex text and parsed to a number; text that is not hex reads
            // as 0 in the last test.
            Assert.Equal(0x7E0, layer.GetCanId(2));
            Assert.Equal("Engine", layer.GetECUApplicationDescription(2));
            Assert.Equal("gauge.png", layer.GetECUApplicationIconFilename(3));
        }

        [Fact]
        public void ManufacturingNumberAndEpsCalibrationLookups()
        {
            using var db = new TestDatabase(TestDatabase.Sample);
            var layer = db.Layer;

            // A manufacturing number maps to both a vehicle id and a model number.
            Assert.Equal(2, layer.GetVehicleIdFromMfgNum("M100"));
            Assert.Equal("TR600", layer.GetModelNumberFromMfgNum("M100"));
            Assert.True(layer.IsAValidModelNumber("TR600"));
            Assert.False(layer.IsAValidModelNumber("TR999"));
            Assert.True(layer.IsACurrentEPSCalibration("AB12"));
            Assert.False(layer.IsACurrentEPSCalibration("FF00"));
        }

        [Fact]
        public void UnknownIdsAndUnreadableFieldsGiveNullOrZero()
        {
            using var db = new TestDatabase(TestDatabase.Sample);
            var layer = db.Layer;

            // An unknown vehicle gives null, not an empty list.
            Assert.Null(layer.GetECUsFromVehicleId(99));
            Assert.Null(layer.GetECUFromId(99));
            Assert.Null(layer.GetModelNumberFromMfgNum("none"));
            Assert.Equal(0, layer.GetVehicleIdFromMfgNum("none"));
            Assert.Equal(0, layer.GetPrimaryEcuId(1));   // PrimaryEcu NULL
            Assert.Equal(0, layer.GetCanId(4));          // CANId not hex
            Assert.Equal(0, layer.GetCanId(99));
        }
    }
}
