using System.Configuration;
using System.Reflection;
using System.Xml.Linq;
using DealerDiagnosticSystem;
using NLog;
using PRIVIVAN.Data;
using PRIVIVAN.DNL2.Core.EndPoints;
using Xunit;

namespace Tests.App
{
    // What App's constructor and Tool read at start, read as they read it (ConfigurationManager and the
    // Settings class) from the shipped app.config, which stands in for this process's config file
    // during each test.
    public class StartupConfigurationTests : IDisposable
    {
        private static readonly DealerDiagnosticSystem.Properties.Settings Settings = DealerDiagnosticSystem.Properties.Settings.Default;
        private readonly string _configFile = Path.Combine(Path.GetTempPath(), "shipped-" + Guid.NewGuid().ToString("N") + ".config");

        public StartupConfigurationTests()
        {
            // .NET Framework's machine.config declares system.serviceModel; this runtime's does not.
            XDocument shipped = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Shipped", "DealerDiagnosticSystem.exe.config"));
            shipped.Root.Element("configSections").AddFirst(new XElement("section", new XAttribute("name", "system.serviceModel"), new XAttribute("type", typeof(IgnoreSection).AssemblyQualifiedName)));
            shipped.Save(_configFile);
            UseConfigFile(_configFile);
        }

        public void Dispose()
        {
            UseConfigFile(null);
            File.Delete(_configFile);
        }

        // ConfigurationManager reads the process's config file once (APP_CONFIG_FILE names it); its
        // caches are cleared so that the next read takes the file named here.
        private static void UseConfigFile(string path)
        {
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", path);
            typeof(ConfigurationManager).GetField("s_initState", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigPaths")
                .GetField("s_current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Settings.Reload();
        }

        private static IDataLayer StartDataLayer(DealerDiagnosticSystemConfiguration configuration)
        {
            return DataLayer.Create<DataLayer_DB3>(LogManager.CreateNullLogger(), configuration.DatabaseConnectionString, null, Settings.UICulture, Settings.Units);
        }

        // App's constructor opens the shipped database through the connection string; Tool builds its
        // device from DeviceType and connects with that end point's BaudRate from the endPoints section.
        [Fact]
        public void ShippedConfigurationOpensTheDatabaseAndGivesTheEndPointItsSettings()
        {
            var configuration = new DealerDiagnosticSystemConfiguration(null);

            Assert.Empty(StartDataLayer(configuration).GetAllProductLines(0, "OBLEVIA"));
            var args = EndPoint.GetEndPointConfiguration(configuration.EndPointType);
            Assert.True(Convert.ToInt32(args["BaudRate"]) > 0);
        }

        // The data layer App creates with the shipped UICulture setting ("en-us") answers the language
        // table as the table is named.
        [Fact]
        public void DataLayerLanguageIsTheShippedUiCultureTable()
        {
            Assert.Equal("en-US", StartDataLayer(new DealerDiagnosticSystemConfiguration(null)).GetLanguage());
        }
    }
}
