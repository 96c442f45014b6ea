using System;
using System.Configuration;
using System.IO;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// The program's configuration: the database connection string (app.config connectionStrings),
    /// the user data folder, the feature lock file in it, and the device end point type and index
    /// from the user settings.
    /// </summary>
    public class DealerDiagnosticSystemConfiguration
    {
        public const string DatabaseConnectionStringName = "DealerDiagnosticDatabase";

        private string _databaseConnectionString;

        /// <summary>
        /// config: App passes null; the connection string is read from the program's own config file.
        /// </summary>
        public DealerDiagnosticSystemConfiguration(object config)
        {
            _databaseConnectionString = ConfigurationManager.ConnectionStrings[DatabaseConnectionStringName].ConnectionString;
        }

        public string DatabaseConnectionString
        {
            get { return _databaseConnectionString; }
        }

        /// <summary>
        /// %LOCALAPPDATA%\PRIVIVAN\DealerDiagnosticSystem, the folder of App.UserDataPath().
        /// </summary>
        public string UserDataPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIVIVAN", "DealerDiagnosticSystem"); }
        }

        public string FeatureLockFile
        {
            get { return Path.Combine(UserDataPath, "FeatureLock.dat"); }
        }

        /// <summary>
        /// The end point type named by the DeviceType setting ("type, assembly").
        /// </summary>
        public Type EndPointType
        {
            get { return Type.GetType(Properties.Settings.Default["DeviceType"].ToString(), true); }
        }

        public int DefaultDeviceIndex
        {
            get { return Properties.Settings.Default.DefaultDeviceIndex; }
        }
    }
}
