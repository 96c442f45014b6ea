using NLog;
using PRIVIVAN.Data;
using Xunit;

namespace Tests.Data
{
    public class ShippedDatabaseTests
    {
        // The database file that ships with 003, opened with the connection string 001's app.config names.
        [Fact]
        public void ShippedDatabaseOpensWithTheAppConfigConnectionString()
        {
            var layer = DataLayer.Create<DataLayer_DB3>(LogManager.CreateNullLogger(), "Data Source=|DataDirectory|/Database/DealerDiagnostic.db3;Version=3;FailIfMissing=True;", null, "en-US", "Metric");

            Assert.Empty(layer.GetAllProductLines(99, "B"));
        }
    }
}
