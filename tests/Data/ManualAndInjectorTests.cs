using Xunit;

namespace Tests.Data
{
    public class ManualAndInjectorTests
    {
        [Fact]
        public void ManualsTakeEnglishThenLocalizedSlots()
        {
            using (var db = new TestDatabase(TestDatabase.Sample))
            {
                Assert.Equal(new[] { "http://127.0.0.1/en1.pdf", "http://127.0.0.1/any2.pdf" }, db.Layer.GetManualsForVehicle(2, "owner"));
                Assert.Empty(db.Layer.GetManualsForVehicle(2, "service"));
            }
            using (var db = new TestDatabase(TestDatabase.Sample, "fr-CA"))
            {
                Assert.Equal(new[] { "http://127.0.0.1/fr1.pdf", "http://127.0.0.1/any2.pdf" }, db.Layer.GetManualsForVehicle(2, "owner"));
                // Vehicle 1 has only the French manual.
                Assert.Equal(new[] { "http://127.0.0.1/fr1.pdf" }, db.Layer.GetManualsForVehicle(1, "owner"));
            }
        }

        [Fact]
        public void ActiveInjectorGroupOfAVehicleAndItsPartNumbers()
        {
            using var db = new TestDatabase(TestDatabase.Sample);
            var layer = db.Layer;

            var group = Assert.Single(layer.InjectorGroupForVehicleId(2));
            Assert.Equal(13, group.Length);
            Assert.Equal("Ranges", group[2]);
            Assert.Equal(8, Convert.ToUInt16(group[12]));
            Assert.True(layer.InjectorPartNumberIsInGroup("PN1", "G1"));
            Assert.False(layer.InjectorPartNumberIsInGroup("PN2", "G1"));
        }

        [Fact]
        public void FentanexSoftwareIdIsReadAndReplaced()
        {
            using var db = new TestDatabase(TestDatabase.Sample);
            var layer = db.Layer;

            Assert.Equal("sw1.bin", layer.FentanexSoftwareId(3, "cal.hex"));
            Assert.True(layer.UpdateFentanexSoftwareId(3, "cal.hex", "sw2.bin"));
            Assert.Equal("sw2.bin", layer.FentanexSoftwareId(3, "cal.hex"));
            Assert.Equal("", layer.FentanexSoftwareId(4, "cal.hex"));
        }
    }
}
