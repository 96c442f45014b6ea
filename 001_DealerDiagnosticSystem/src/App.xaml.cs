/*
 * Starts the WPF application and keeps process-wide state in static fields that the rest of the
 * program reads through static accessors. Main runs the application only when the single-instance
 * check succeeds. The constructor then hooks the unhandled-exception handler, sets up logging and
 * settings, applies cultures, loads configuration, creates the data layer, restores the last case,
 * builds the log upload client and protects configuration sections, in that order. InitializeApp
 * must be called later to create the Tool. Hotkeys are created on activation, guarded so each is
 * made at most once, and disposed on exit.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Input;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Reflection;
using System.Resources;
using System.Collections.Generic;
using System.Xml.Serialization;

using PRIVIVAN;
using NLog;
using PRIVIVAN.Data;

using System.Security.Cryptography;
using System.Security;
using System.Runtime.Serialization.Json;
using System.Collections;
using DealerDiagnosticSystem.DebugLogUploadServiceReference;
using System.ServiceModel;
using System.Linq;
using DealerDiagnosticSystem.UI.Windows;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, Microsoft.Shell.ISingleInstanceApp
    {
        /// <summary>
        /// Plain stored value; nothing in this class reads it, so its meaning comes from the
        /// callers that set it.
        /// </summary>
        private string _initialLoginUser = null;
        public string InitialLoginUser
        {
            get { return _initialLoginUser; }
            set { _initialLoginUser = value; }
        }
        /// <summary>
        /// Identity string passed to the single-instance check in Main; it has to stay the same
        /// between launches for one launch to recognise another.
        /// </summary>
        private const string Unique = "DealerDiagnosticSystem-5f3fcb44-7d2e-4f05-8d1c-ede702f0e9d6";

        /// <summary>
        /// Static shortcut to the shared logger, so other code can write App.Log instead of going
        /// through Logging.
        /// </summary>
        public static NLog.Logger Log
        {
            get
            {
                return Logging.Log;
            }
        }
        /// <summary>
        /// Starts as true, so the network is treated as available until something sets it to false.
        /// </summary>
        private bool _internetEnabled = true;

        public bool InternetEnabled
        {
            get { return _internetEnabled; }
            set
            {
                // The flag is stored before the window is touched, so it is kept even during
                // startup when TheMainWindow is still null.
                _internetEnabled = value;
                if (TheMainWindow != null)
                {
                    // Only the false case touches the window; setting true does not change the
                    // icon's visibility here.
                    if (!_internetEnabled)  // if no internet connection, set the no internet flag on the main window.
                    {
                        TheMainWindow.imgInternetConnection.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        private bool _suspendCommChecks = false;
        private bool _inGuidedDiagnostics = false;

        public bool SuspendCommChecks
        {
            get { return _suspendCommChecks; }
            // Every change is logged at debug level, so the debug log shows when communication
            // checks were paused and resumed.
            set { _suspendCommChecks = value; Logging.Log.Debug("Suspend Comm Checks " + value); }
        }

        public bool InGuidedDiagnostics
        {
            get { return _inGuidedDiagnostics; }
            set { _inGuidedDiagnostics = value; }
        }

        // required
        private static DealerDiagnosticSystemConfiguration _configuration;
        /// <summary>
        /// Static fields behind the accessors below; all of them except _tool are filled by the
        /// constructor, and _tool is filled by InitializeApp.
        /// </summary>
        private static IDataLayer _dataLayer;
        private Logging _logging;
        private static MainWindow _mainWindow;
        private static Tool _tool;
        private static App _this;
        private static CaseInformationStore _caseinfo;
        private static LogUploadPortTypeClient _logUploadService;
        private static string _gd_productname;

        /// <summary>
        /// Non-null while a bug report dialog exists; the submit-log hotkey creates it only when
        /// this is null, and ClearBugReportDialogBox resets it.
        /// </summary>
        BugReportDialogBox _bugreportdialogbox = null;

        /// <summary>
        /// Null until InitializeApp runs Tool.Create, so code that runs during construction cannot
        /// use it.
        /// </summary>
        public static Tool TheTool
        {
            get { return _tool; }
            set { _tool = value; }
        }

        /// <summary>
        /// Returns the same field as Configuration below; both are set once in the constructor.
        /// </summary>
        public static DealerDiagnosticSystemConfiguration TheConfig
        {
            get { return _configuration; }
        }

        public static MainWindow TheMainWindow
        {
            get { return _mainWindow; }
            set { _mainWindow = value; }
        }

        /// <summary>
        /// Set to the single App object at the start of the constructor; null before then.
        /// </summary>
        public static App Instance
        {
            get
            {
                return _this;
            }
        }

        public static IDataLayer TheDataLayer
        {
            get { return _dataLayer; }
        }

        /// <summary>
        /// Never null once the constructor has run: it holds either the store read from
        /// LastCase.xml or a new empty one.
        /// </summary>
        public static CaseInformationStore TheLastCase
        {
            get { return _caseinfo; }
        }

        public static LogUploadPortTypeClient TheLogUploadService
        {
            get { return _logUploadService; }
        }

        public static string GDProductName
        {
            // Filled at the start of EncryptAppSettings, so it is set by the end of the
            // constructor.
            get { return _gd_productname; }
        }

        /// <summary>
        /// Resolves to %LOCALAPPDATA%\PRIVIVAN\DealerDiagnosticSystem, the same folder that holds the
        /// version file used by UpdateJustOccurred.
        /// </summary>
        public string UserDataPath()
        {
            string productname = "";

            // The empty value above is always replaced here, so the result is fixed to the same
            // product folder.
            productname = "DealerDiagnosticSystem";

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIVIVAN", productname);
        }

        /// <summary>
        /// Getter compares the installed version with the version file; setting true deletes the
        /// file so the next read reports true, and setting false writes the current version so the
        /// next read reports false until the installed version changes.
        /// </summary>
        public bool UpdateJustOccurred
        {
            get
            {
                bool justUpdated = false;

                // Same folder as UserDataPath, built by string concatenation rather than
                // Path.Combine.
                string pathtoversionfile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).ToString() +
                    "\\PRIVIVAN\\DealerDiagnosticSystem\\version";

                string currentversion = SystemInfo.SoftwareVersionInstalled();
                Log.Debug("currentversion = " + currentversion);
                try
                {
                    // A missing file counts as an update, so a first run with no version file
                    // reports true.
                    if (!File.Exists(pathtoversionfile))
                    {
                        Log.Debug(pathtoversionfile + " does not exist.");
                        justUpdated = true;
                    }
                    else
                    {

                        // Every line is collected and then trimmed, so the newline that WriteLine
                        // adds in the setter does not break the comparison; a file with several
                        // lines keeps its inner line breaks and would not match.
                        StringBuilder sb = new StringBuilder();
                        string oldversion;
                        // Open the file to read from.
                        using (StreamReader sr = new StreamReader(pathtoversionfile))
                        {
                            string s;
                            while ((s = sr.ReadLine()) != null)
                            {
                                sb.AppendLine(s);
                            }
                        }

                        oldversion = sb.ToString().Trim();
                        Log.Debug("oldversion = " + oldversion);
                        // Exact, case-sensitive comparison: if the file holds version A and the
                        // installed version is B, any difference at all gives true.
                        if (!currentversion.Equals(oldversion))
                        {
                            justUpdated = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A read failure leaves justUpdated false, so an unreadable file is reported
                    // as no update.
                    Log.DebugException("Could not access " + pathtoversionfile, e);
                }


                Log.Debug("UpdateJustOccurred = " + justUpdated.ToString());

                return justUpdated;
            }

            set
            {
                if (value)
                {
                    Log.Debug("Set UpdateJustOccured true");
                    string pathtoversionfile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).ToString() +
                    "\\PRIVIVAN\\DealerDiagnosticSystem\\version";

                    try
                    {
                        // Deleting makes the getter's missing-file branch report true on the next
                        // read; a failure is only logged.
                        File.Delete(pathtoversionfile);
                    }
                    catch (Exception e)
                    {
                        Log.DebugException("Could not access " + pathtoversionfile, e);
                    }

                }
                else
                {
                    Log.Debug("Set UpdateJustOccured false");

                    string currentversion = SystemInfo.SoftwareVersionInstalled();
                    Log.Debug("currentversion = " + currentversion);
                    string pathtoversionfile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).ToString() +
                    "\\PRIVIVAN\\DealerDiagnosticSystem\\version";

                    try
                    {

                        // StreamWriter replaces the file's contents; if the folder does not exist
                        // the constructor throws, the failure is logged, and the getter keeps
                        // reporting true.
                        using (StreamWriter sw = new StreamWriter(pathtoversionfile))
                        {
                            sw.WriteLine(currentversion);
                           Log.Debug("wrote currentversion = " + currentversion);
                        }

                    }
                    catch (Exception e)
                    {
                        Log.DebugException("Could not access " + pathtoversionfile, e);
                    }

                    Log.Debug("UpdateJustOccurred = false");
                }

            }
        }

        public static bool IsDesignTime
        {
            get
            {
                // True while a visual designer hosts the code rather than a running process.
                return LicenseManager.UsageMode == LicenseUsageMode.Designtime;
            }
        }

        public static DealerDiagnosticSystemConfiguration Configuration
        {
            get
            {
                return _configuration;
            }
        }

        // code is just to support MCW string names.  In our world, the brand is always "OBLEVIA"
        public static string Brand
        {
            get
            {
                return "OBLEVIA";
            }
        }

        /// <summary>
        /// Appends the localized product name and installed version to the given title, for example
        /// "Settings" becomes "Settings &lt;product name&gt; (Ver. &lt;installed version&gt;)".
        /// </summary>
        public static string WindowTitle(string title)
        {
            string windowtitle = title;

            windowtitle += " " + Application.Current.Resources["DealerDiagnosticSystem"] + " (Ver. " + SystemInfo.SoftwareVersionInstalled() + ")";

            return windowtitle;
        }

        /// <summary>
        /// WPF needs a single-threaded apartment on the UI thread, hence STAThread on the entry
        /// point.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Only the first instance builds and runs the App; a later launch falls through and
            // returns at once.
            if (Microsoft.Shell.SingleInstance<App>.InitializeAsFirstInstance(Unique))
            {
                var application = new App();

                application.InitializeComponent();
                // Run blocks until the application shuts down, so Cleanup runs only after exit.
                application.Run();
 
                // Allow single instance code to perform cleanup operations
                Microsoft.Shell.SingleInstance<App>.Cleanup();
            }
        }


        //**************************************************************
        // App()
        //**************************************************************
        // 
        // The App constructor must not do much.  
        //
        //**************************************************************
        public App()
        {
            // Hooked before anything else so that exceptions thrown later in startup still reach
            // the handler.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // set a singleton to teh current instance
            _this = this;

            // application initialization
            _logging = new Logging();
            // Gives the logger a factory that builds an upload worker for a given payload; nothing
            // is uploaded at this point.
            Logging.LogUploader = data => new DebugLogUploadWebServiceWorker(null, null, data);

            // Upgrade user settings if upgrade flag is set //
            if (DealerDiagnosticSystem.Properties.Settings.Default.CallUpgrade)
            {
                // Copies user settings kept from the previously installed build into the current
                // ones, then clears the flag so the copy happens only once.
                DealerDiagnosticSystem.Properties.Settings.Default.Upgrade();
                DealerDiagnosticSystem.Properties.Settings.Default.CallUpgrade = false;
            }

            // set up culture-specific stuff
            InitializeCultures();

            // load config 
            _configuration = new DealerDiagnosticSystemConfiguration(null);

            // create the data layer
            System.Resources.ResourceManager rm = new System.Resources.ResourceManager("DealerDiagnosticSystem.Properties.Resources", System.Reflection.Assembly.GetExecutingAssembly());
			// Creates the database-backed data layer with the logger, connection string, this
			// assembly's resources, and the saved UI culture and units.
			_dataLayer = PRIVIVAN.Data.DataLayer.Create<PRIVIVAN.Data.DataLayer_DB3>(Logging.Log, _configuration.DatabaseConnectionString, rm,
                    DealerDiagnosticSystem.Properties.Settings.Default.UICulture, DealerDiagnosticSystem.Properties.Settings.Default.Units);

            string caseinfofile = Path.Combine(TheConfig.UserDataPath, "LastCase.xml");

            if (File.Exists(caseinfofile))
            {
                try
                {
                    // Any failure while reading or deserializing, such as malformed XML, is caught
                    // below and replaced with an empty store, so a bad file never stops startup.
                    _caseinfo = new StreamReader(caseinfofile).ReadToEnd().Deserialize<CaseInformationStore>();
                }
                catch
                {
                    _caseinfo = new CaseInformationStore();
                }
            }
            else
            {
                _caseinfo = new CaseInformationStore();
            }

            // Created here so SetWebServicesProxyCredentialType and TheLogUploadService have a
            // client to work with.
            _logUploadService = new LogUploadPortTypeClient();

            // Runs last; if protecting the sections fails, it shows the error and shuts the
            // application down.
            EncryptAppSettings();
        }

        /// <summary>
        /// Kept out of the constructor, which is meant to stay small; TheTool stays null until this
        /// is called.
        /// </summary>
        public void InitializeApp()
        {
            // load up the Tool
            _tool = Tool.Create();
        }

        public void SetWebServicesProxyCredentialType(HttpProxyCredentialType usetype)
        {
            // fix for connection failure caused by security update
            (_logUploadService.Endpoint.Binding as BasicHttpBinding).Security.Transport.ProxyCredentialType = usetype;
        }

        #region Vista-specific

        /// <summary>
        /// On Vista, we get an Application_Startup call AFTER an Application_Activated call 
        /// if we are starting for the first time (i.e. not listening in the OnStartup method).
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Activation can happen many times, but RegisterHotKeys only creates the keys that are
            // still null.
            RegisterHotKeys();
        }

#endregion
        #region Handle HotKeys

        /// <summary>
        /// Each field stays null until its key registers successfully, and RegisterHotKeys tests
        /// these fields to avoid registering twice.
        /// </summary>
        private HotKey _changeDealerNumberHotKey;
        private HotKey _toggleCommLogHotKey;
        private HotKey _toggleEngineeringLogHotKey;
        private HotKey _submitLogHotKey;
        private HotKey _disableEngineeringLogHotKey;
        private HotKey _showExtendedFeaturesTabHotKey;
        /// <summary>
        /// All keys are Ctrl+Shift combinations registered for the UI thread, so they outlive the
        /// window given (InitialWindow at the first activation): R dealer number, Z submit log,
        /// C comm log, E engineering toggle, F disable engineering, X extended features. Each key
        /// fails independently, and a failure is only logged.
        /// </summary>
        private void RegisterHotKeys()
        {
			// Because a failed key stays null, it is tried again at the next activation.
			if (_changeDealerNumberHotKey == null)
			{
				try
				{
					_changeDealerNumberHotKey = new HotKey(ModifierKeys.Control | ModifierKeys.Shift, Key.R, Application.Current.MainWindow);
					_changeDealerNumberHotKey.HotKeyPressed += OnChangeDealerNumberHotKeyPressed;
				}
				catch (Exception e)
				{
					Logging.Log.ErrorException("Hotkey registration error. ", e);
				}
			}
            if (_submitLogHotKey == null)
            {
                try
                {
                    _submitLogHotKey = new HotKey(ModifierKeys.Control | ModifierKeys.Shift, Key.Z, Application.Current.MainWindow);
                    _submitLogHotKey.HotKeyPressed += OnSubmitLogHotKeyPressed;
                }
                catch (Exception e)
                {
                    Logging.Log.ErrorException("Hotkey registration error. ", e);
                }
            }
            if (_toggleCommLogHotKey == null)
            {
                try
                {
                    _toggleCommLogHotKey = new HotKey(ModifierKeys.Control | ModifierKeys.Shift, Key.C, Application.Current.MainWindow);
                    _toggleCommLogHotKey.HotKeyPressed += OnToggleCommLogHotKeyPressed;
                }
                catch (Exception e)
                {
                    Logging.Log.ErrorException("Hotkey registration error. ", e);
                }
            }
            if (_toggleEngineeringLogHotKey == null)
            {
                try
                {
                    _toggleEngineeringLogHotKey = new HotKey(ModifierKeys.Control | ModifierKeys.Shift, Key.E, Application.Current.MainWindow);
                    _toggleEngineeringLogHotKey.HotKeyPressed += OnToggleEngineeringHotKeyPressed;
                }
                catch (Exception e)
                {
                    Logging.Log.ErrorException("Hotkey registration error. ", e);
                }
            }
            if (_disableEngineeringLogHotKey == null)
            {
                try
                {
                    _disableEngineeringLogHotKey = new HotKey(ModifierKeys.Control | ModifierKeys.Shift, Key.F, Application.Current.MainWindow);
                    _disableEngineeringLogHotKey.HotKeyPressed += OnDisableEngineeringHotKeyPressed;
                }
                catch (Exception e)
                {
                    Logging.Log.ErrorException("Hotkey registration error. ", e);
                }
            }
            if (_showExtendedFeaturesTabHotKey == null)
            {
                try
                {
                    _showExtendedFeaturesTabHotKey = new HotKey(ModifierKeys.Control | ModifierKeys.Shift, Key.X, Application.Current.MainWindow);
                    _showExtendedFeaturesTabHotKey.HotKeyPressed += OnShowExtendedFeaturesHotKeyPressed;
                }
                catch (Exception e)
                {
                    Logging.Log.ErrorException("Hotkey registration error. ", e);
                }
            }
        }

        /// <summary>
        /// Each handler is detached before its key is disposed; each key is handled on its own, so
        /// one failure does not stop the others. The fields are not reset to null.
        /// </summary>
        private void UnregisterHotKeys()
        {
            if (_changeDealerNumberHotKey != null)
            {
                try
                {
                    _changeDealerNumberHotKey.HotKeyPressed -= OnChangeDealerNumberHotKeyPressed;
                    _changeDealerNumberHotKey.Dispose();
                }
                catch (Exception e)
                {
                    Logging.Log.ErrorException("Hotkey unregistration error. ", e);
                }
            }
            if (_submitLogHotKey != null)
            {
                try
                {
                    _submitLogHotKey.HotKeyPressed -= OnSubmitLogHotKeyPressed;
                    _submitLogHotKey.Dispose();
                }
                catch (Exception e)
                {
                    Logging.Log.ErrorException("Hotkey unregistration error. ", e);
                }
            }
            if (_toggleCommLogHotKey != null)
            {
                try
                {
                    _toggleCommLogHotKey.HotKeyPressed -= OnToggleCommLogHotKeyPressed;
                    _toggleCommLogHotKey.Dispose();
                }
                catch (Exception e)
                {
                    Logging.Log.ErrorException("Hotkey unregistration error. ", e);
                }
            }
            if (_toggleEngineeringLogHotKey != null)
            {
                try
                {
                    _toggleEngineeringLogHotKey.HotKeyPressed -= OnToggleEngineeringHotKeyPressed;
                    _toggleEngineeringLogHotKey.Dispose();
                }
                catch (Exception e)
                {
                    Logging.Log.ErrorException("Hotkey unregistration error. ", e);
                }
            }
            if (_disableEngineeringLogHotKey != null)
            {
                try
                {
                    _disableEngineeringLogHotKey.HotKeyPressed -= OnDisableEngineeringHotKeyPressed;
                    _disableEngineeringLogHotKey.Dispose();
                }
                catch (Exception e)
                {
                    Logging.Log.ErrorException("Hotkey unregistration error. ", e);
                }
            }
            if (_showExtendedFeaturesTabHotKey != null)
            {
                try
                {
                    _showExtendedFeaturesTabHotKey.HotKeyPressed -= OnShowExtendedFeaturesHotKeyPressed;
                    _showExtendedFeaturesTabHotKey.Dispose();
                }
                catch (Exception e)
                {
                    Logging.Log.ErrorException("Hotkey unregistration error. ", e);
                }
            }
        }

        private void OnSubmitLogHotKeyPressed(HotKey hotKey)
        {
            // While the field is set, pressing the key again does nothing, so at most one bug
            // report dialog exists until ClearBugReportDialogBox runs.
            if (_bugreportdialogbox == null)
            {
                _bugreportdialogbox = new BugReportDialogBox();
            }
        }

		private void OnChangeDealerNumberHotKeyPressed(HotKey hotKey)
		{
			// Acts only when internet is enabled and the main window is showing; the main window
			// is hidden while the modal register dialog is open and shown again once it closes.
			if (Instance.InternetEnabled && TheMainWindow != null && TheMainWindow.IsVisible)
			{
				TheMainWindow.Hide();
				DealerDiagnosticSystem.UI.Windows.RegisterDialogBox rg = new DealerDiagnosticSystem.UI.Windows.RegisterDialogBox();
				rg.ShowDialog();
				TheMainWindow.Show();
			}
		}

        // Called by bug report class if user clicks 'close' button
        public void ClearBugReportDialogBox()
        {
            // Resetting the field lets the submit-log hotkey create a new dialog the next time it
            // is pressed.
            _bugreportdialogbox = null;
        }

        private void OnToggleCommLogHotKeyPressed(HotKey hotKey)
        {
            // Switches debug logging to the opposite state and tells the main window, when there
            // is one, so its display matches.
            if (Logging.DebugLogEnabled)
            {
                Logging.StopDebugLogging();
                if (TheMainWindow != null)
                {
                    TheMainWindow.StoppedCommLog();
                }
            }
            else
            {
                Logging.StartDebugLogging();
                if (TheMainWindow != null)
                {
                    TheMainWindow.StartedCommLog();
                }
            }
        }

        private void OnDisableEngineeringHotKeyPressed(HotKey hotKey)
        {
            try
            {
                if (TheMainWindow != null)
                {
                    // The UI is collapsed before the file is deleted, so the engineering view is
                    // hidden even if the delete fails; any error is only logged.
                    TheMainWindow.EngineeringModeVisible = Visibility.Collapsed;
                }
                File.Delete(Configuration.FeatureLockFile);
            }
            catch (Exception e)
            {
                Logging.Log.ErrorException("Failed to disable engineering mode. ", e);
            }
        }



        private void OnToggleEngineeringHotKeyPressed(HotKey hotKey)
        {
            // Toggles only when FeatureLock reports "engineering" as not locked; otherwise the key
            // does nothing.
            if (!FeatureLock.IsLocked("engineering"))
            {
                if (TheMainWindow != null)
                {
                    if (TheMainWindow.EngineeringModeVisible == Visibility.Collapsed)
                    {
                        TheMainWindow.EngineeringModeVisible = Visibility.Visible;
                    }
                    else
                    {
                        TheMainWindow.EngineeringModeVisible = Visibility.Collapsed;
                    }
                }
            }
        }

        private void OnShowExtendedFeaturesHotKeyPressed(HotKey hotKey)
        {
            if (TheMainWindow != null)
            {
                // Does nothing before the main window exists.
                TheMainWindow.ShowExtendedFeatures();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            // Runs after the base exit handling and disposes every hotkey that was created.
            UnregisterHotKeys();
        }

        #endregion

        /// <summary>
        /// An empty Culture leaves the operating system setting in place; an empty UICulture is
        /// replaced with "en-us", saved, and applied.
        /// </summary>
        private static void InitializeCultures()
        {
            //if a Culture isn't set, leave the attribute out, otherwise it -WILL- override the OS setting
            if (!String.IsNullOrEmpty(DealerDiagnosticSystem.Properties.Settings.Default.Culture))
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(DealerDiagnosticSystem.Properties.Settings.Default.Culture);
            }
            if (!String.IsNullOrEmpty(DealerDiagnosticSystem.Properties.Settings.Default.UICulture))
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(DealerDiagnosticSystem.Properties.Settings.Default.UICulture);
            }
            else
            {
				DealerDiagnosticSystem.Properties.Settings.Default["UICulture"] = "en-us";
				// Saving means the next run finds a UI culture, and the data layer created in the
				// constructor receives a non-empty value.
				DealerDiagnosticSystem.Properties.Settings.Default.Save();
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-us");
            }

            // the following are ALWAYS the same - it is simple enough to hammer them in.
            FrameworkElement.LanguageProperty.OverrideMetadata (
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag)));
        }

        // encryption settings
        private static void EncryptAppSettings()
        {
            try
            {
                // we don't know products at compile time, so set the string up here...
				_gd_productname = "CATTII";

                // Opens the settings file of this program's own executable.
                var configfile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // Protects both the application settings section and the connection strings in the
                // executable's own configuration file with the Windows data protection provider,
                // then saves the file.
                var section = configfile.GetSection(@"applicationSettings/DealerDiagnosticSystem.Properties.Settings");            
                // Each section is protected only if it is not protected already, so repeated
                // launches do not protect it again.
                if (!section.SectionInformation.IsProtected)
                {
                    section.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
                }
                if (!configfile.ConnectionStrings.SectionInformation.IsProtected)
                {
                    configfile.ConnectionStrings.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
                }
                // Save writes to the executable's configuration file, so a lack of write access
                // lands in the catch below.
                configfile.Save();
            }
            catch (Exception ex)
            {
                // Any failure here shows the message and shuts down, even though the rest of
                // startup succeeded.
                MessageBox.Show(ex.Message);
                Application.Current.Shutdown();
            }
        }
		
        // try to handle uncaught exceptions
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
			// Logs the exception, submits the log directory, tells the user, and shuts down; this
			// runs for any exception that no other code caught.
			Logging.Log.ErrorException("Application_UnhandledException", e.ExceptionObject as Exception);
			Exception ex = (Exception)e.ExceptionObject;

			Logging.SubmitLogDir(true);

			MessageBox.Show("The Application Must Close.");
			Application.Current.Shutdown();
        }

        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // Receives the arguments of a later launch; they are ignored and true is returned.
            return true;
        }
    }
}
