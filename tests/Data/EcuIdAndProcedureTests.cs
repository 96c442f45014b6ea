using Xunit;

namespace Tests.Data
{
    public class EcuIdAndProcedureTests
    {
        [Fact]
        public void EcuIdItemsFollowAccessLevel()
        {
            using var db = new TestDatabase(TestDatabase.Sample);
            var layer = db.Layer;

            var items = layer.GetAllECUIDItems(2, 1);
            Assert.Equal(new[] { "VIN", "VehicleModel" }, items.Select(i => i[4].ToString()));
            Assert.Equal(new object[] { "Vehicle id", "F190", 17L, "ASCII", "VIN", 1L, 0L, 0L }, items[0]);
            Assert.Equal(3, layer.GetAllECUIDItems(2, 0).Count);   // 0: no level filter
            Assert.Equal(2, layer.GetVINAndModelNumberECUIDItems(2, 0).Count);
            Assert.Equal(new object[] { 6L, "F187", 10L, "ASCII", "PartNumber", 3L, 1L, 1L }, layer.GetEcuIdRow(6));
        }

        [Fact]
        public void EcuIdFieldIsLookedUpForTheGivenEcu()
        {
            // The gauge ECU 3 has its own VIN item besides the engine ECU 2's.
            using var db = new TestDatabase(TestDatabase.Sample + @"
INSERT INTO ECUIDItems VALUES (8,'F1A0',20,'HEX','VIN',1,0,0,1,1);
INSERT INTO ECUsMapToECUIDItems VALUES (3,8);");
            var layer = db.Layer;

            Assert.Equal("F190", layer.GetEcuIdFieldIndex(2, "VIN"));
            Assert.Equal("F1A0", layer.GetEcuIdFieldIndex(3, "VIN"));
            Assert.Equal(20, layer.GetEcuIdDataLength(3, "VIN"));
            Assert.Equal("HEX", layer.GetEcuIdDisplayAsFunction(3, "VIN"));
        }

        [Fact]
        public void VehicleGroupsAndProcedureSupport()
        {
            using var db = new TestDatabase(TestDatabase.Sample);
            var layer = db.Layer;

            Assert.Equal(new[] { 4, 7 }, layer.VehicleShouldBeInGroups(2));
            Assert.Equal(new[] { 7 }, layer.VehicleIsInGroups(2, "VehicleModel", "TR600"));
            Assert.True(layer.VehicleHasProcedureMapping(2, "ECUReplacement"));
            Assert.False(layer.VehicleSupportsProcedure(2, "ECUReplacement"));
            Assert.True(layer.VehicleSupportsProcedure(2, "InjectorReplacement"));
            Assert.False(layer.VehicleHasProcedureMapping(1, "InjectorReplacement"));
        }
    }
}
