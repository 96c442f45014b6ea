using System.Configuration;
using DealerDiagnosticSystem;
using NLog;
using PRIVIVAN.Data;
using PRIVIVAN.DNL2.Core.EndPoints;
using Xunit;

namespace Tests.App
{
    public class StartupConfigurationTests
    {
        // App's start-up: the configuration read from the shipped app.config opens the shipped database
        // through DataLayer_DB3, and the DeviceType setting names the device's own USB end point.
        [Fact]
        public void ShippedConfigurationOpensTheDatabaseAndNamesTheEndPoint()
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(AppContext.BaseDirectory, "Shipped", "DealerDiagnosticSystem.exe.config") };
            var configuration = new DealerDiagnosticSystemConfiguration(ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None));

            var layer = DataLayer.Create<DataLayer_DB3>(LogManager.CreateNullLogger(), configuration.DatabaseConnectionString, null, "en-us", "English");

            Assert.Empty(layer.GetAllProductLines(0, "OBLEVIA"));
            Assert.Equal(typeof(ACDMEndPoint), configuration.EndPointType);
        }
    }
}
