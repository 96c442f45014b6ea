using Xunit;

namespace Tests.Data
{
    public class LanguageTests
    {
        [Fact]
        public void TagsResolveInTheUiLanguageAndFallBackWhenUntranslated()
        {
            using (var db = new TestDatabase(TestDatabase.Sample))
            {
                Assert.Equal("Engine speed", db.Layer.GetDescriptionByTagName("RPM", "RPM"));
                Assert.Equal("NOPE", db.Layer.GetDescriptionByTagName("NOPE", "NOPE"));
            }
            using (var db = new TestDatabase(TestDatabase.Sample, "fr-CA"))
            {
                Assert.Equal("Moteur", db.Layer.GetECUApplicationDescription(2));
                Assert.Equal("APP_GAUGE", db.Layer.GetECUApplicationDescription(3));
            }
            using (var db = new TestDatabase(TestDatabase.Sample, "de-DE"))
            {
                Assert.Equal("en-US", db.Layer.GetLanguageTableName());
            }
        }
    }
}
