/*
 * Checks the data layer's trouble-code lookups against TestDatabase.Sample. The lookups covered
 * are the id of a code on an ECU, the code for a code number, descriptions, detail text,
 * conditions, recovery and URL for a vehicle. Each test opens its own database in a using, so it
 * is disposed when the test ends.
 */
using System.Resources;
using Xunit;

namespace Tests.Data
{
    public class TroubleCodeTests
    {
        private sealed class Strings : ResourceManager
        {
            public override string GetString(string name) => name == "InformationNotAvailable" ? "Not available" : null;
        }

        [Fact]
        public void IdAndCodeOfATroubleCode()
        {
            using var db = new TestDatabase(TestDatabase.Sample);
            var layer = db.Layer;

            Assert.Equal(1, layer.GetTroubleCodeId("P0123", 2));
            Assert.Equal(0, layer.GetTroubleCodeId("P0123", 3));   // not mapped to that ECU
            Assert.Equal("P0456", layer.GetTroubleCodeFromCodeNumber("1234"));
        }

        [Fact]
        public void DescriptionPrefersTheVehicleDetailThenTheCodesOwnTag()
        {
            using var db = new TestDatabase(TestDatabase.Sample);
            var layer = db.Layer;

            // For vehicle 2 the expected text has that vehicle's model appended after a comma,
            // while vehicle 1 gets the plain description.
            Assert.Equal("Throttle sensor high, Trail 600", layer.GetTroubleCodeDescription("P0123", 2, 2));
            Assert.Equal("Throttle sensor high", layer.GetTroubleCodeDescription("P0123", 2, 1));
            // Looked up by code number (CodeID); an untranslated tag comes back as the tag.
            Assert.Equal("TC_P0456", layer.GetTroubleCodeDescription("1234", 2, 1));
            // An unknown code gives null, not an empty string.
            Assert.Null(layer.GetTroubleCodeDescription("P0999", 2, 1));
        }

        [Fact]
        public void DetailsConditionsRecoveryAndUrlForTheVehicle()
        {
            using var db = new TestDatabase(TestDatabase.Sample, rm: new Strings());
            var layer = db.Layer;

            Assert.Equal("Check the wiring", layer.GetTroubleCodeDetailDescription(1, 2));
            // Vehicle 1 has no detail for this code, so the text comes from the injected Strings
            // manager.
            Assert.Equal("Not available", layer.GetTroubleCodeDetailDescription(1, 1));
            Assert.Equal("Key on", layer.GetConditionsDTC("P0123", 2));
            Assert.Equal("Replace sensor", layer.GetRecoveryDTC("P0123", 2));
            Assert.Equal("http://127.0.0.1/p0123", layer.GetURLDTC("P0123", 2));
            // Missing conditions come back as an empty string, not null, unlike the unknown
            // description above.
            Assert.Equal("", layer.GetConditionsDTC("P0123", 1));
        }
    }
}
