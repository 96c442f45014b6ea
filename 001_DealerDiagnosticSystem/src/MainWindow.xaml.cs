/*
 * Runs the main window of the diagnostic tool. A left-hand button panel puts one page at a time
 * into mainContainer, and status icons show whether the device, the vehicle and each ECU are
 * connected. Each button handler first calls ViewChanged, which stops the background work of every
 * page created so far, empties the container and resets the button styles; the handler then
 * creates its page on first use, starts it and adds it. Device, ECU and packet events from
 * App.TheTool are marshalled onto the UI thread. A dispatcher timer marks the vehicle disconnected
 * when no packet arrives within CommCheckTimeout. Button enablement is recomputed from feature
 * locks, access level and internet availability.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PRIVIVAN.DNL2.Core;
using DealerDiagnosticSystem.Models.ECU;
using DealerDiagnosticSystem.Properties;
using DealerDiagnosticSystem.UI.Windows;


namespace DealerDiagnosticSystem {
    public partial class MainWindow : Window {
        /// <summary>
        /// Each page is created on the first click of its button and reused afterwards, so any of
        /// these except _pageIdentify may still be null; every use checks for that. _pageIdentify
        /// is built in the constructor and is never recreated. _pageSystemSetup is set back to null
        /// by ViewChanged, so it is non-null only while the setup page is the current view.
        /// </summary>
        private PageIdentify _pageIdentify;
        private PageTroubleCodes _pageTroubleCodes;
        private PageSensorData _pageSensorData;
        private PageTests _pageTests;
        private PageProcedures _pageProcedures;
        private PageECUUpdate _pageECUUpdate;
        private PageServiceInfo _pageServiceInfo;
        private PageSystemSetup _pageSystemSetup;
        private PageRawData _pageRawData;
        private PageReflash _pageReflash;
        private PageWriteData _pageWriteData;
        private PageReport _pageReport;
        private PageLogs _pageLogs;
        /// <summary>
        /// Backs EngineeringModeVisible. Because it is a dependency property, markup can bind to
        /// it, and changes are stored through GetValue and SetValue rather than in a plain field.
        /// </summary>
        readonly private static DependencyProperty EngineeringModeVisibleProperty = DependencyProperty.Register("EngineeringModeVisible", typeof(Visibility), typeof(MainWindow));

        /// <summary>
        /// LastCommTime holds the DateTime ticks of the last received packet, in 100 ns units.
        /// CommCheckTimeout is in milliseconds and serves as both the timer interval and the
        /// silence threshold tested in CommCheck.
        /// </summary>
        private long LastCommTime = 0, CommCheckTimeout = 3000; // 3 second timeout.
        /// <summary>
        /// When true, tool_ECUConnectionStateChanged drops ECU state changes, so the indicators
        /// stay as they are. ViewChanged resets it to false on every page switch, so a page that
        /// wants it set must set it after it has been shown.
        /// </summary>
        private bool _suppressECUConnectionMsgs;
        /*
         * PUBLIC PROPERTIES
         */
        public PageIdentify pageIdentify { get { return _pageIdentify; } }

        public PageECUUpdate pageECUUpdate { get { return _pageECUUpdate; } }

        public PageSensorData Page_SensorData { get { return _pageSensorData; } }
        
        public PageTroubleCodes pageTroubleCodes { get { return _pageTroubleCodes; } }

        public PageServiceInfo pageServiceInfo { get { return _pageServiceInfo; } }

        /// <summary>
        /// Lets other code mute ECU indicator updates. The value lasts only until the next call to
        /// ViewChanged.
        /// </summary>
        public bool SuppressECUConnectionMsgs {
            get { return _suppressECUConnectionMsgs; }
            set { _suppressECUConnectionMsgs = value; }
        }

        /// <summary>
        /// The setter goes through Dispatcher.Invoke so that it can be called from non-UI threads,
        /// because SetValue on a dependency property must run on the owning thread.
        /// Instance_FeatureLockChanged sets it to Collapsed while the "engineering" feature is
        /// locked and to Visible otherwise.
        /// </summary>
        public Visibility EngineeringModeVisible {
            get { return (Visibility)GetValue(EngineeringModeVisibleProperty); }
            set { Dispatcher.Invoke(new Action(() => { SetValue(EngineeringModeVisibleProperty, value); })); }
        }

        /// <summary>
        /// These two properties report the state last drawn by ShowGaugeConnected and
        /// ShowHandlebarConnected. They do not query the ECUs. NoVehicleSelected changes the icons
        /// without touching these flags.
        /// </summary>
        public bool GaugeConnected { get { return _showingGaugeConnected; } }

        public bool HandlebarConnected { get { return _showingHandlebarConnected; } }

        /// <summary>
        /// Set by ECUUpdateRequired and cleared by NoVehicleSelected.
        /// </summary>
        public bool ECUUpdateIsRequired { get { return _ECUUpdateRequired; } }
        /// <summary>
        /// Constructor for Main window
        /// </summary>
        public MainWindow(int lastvehicleid = 0) {
            // The constructor runs in a fixed order: theme, then a check of the stored window
            // geometry, then the XAML, then feature flags, the initial page, tool event
            // subscriptions and the comm timer. Controls such as stkButtons exist only after
            // InitializeComponent, which is why that call sits in the finally block ahead of
            // everything that touches the UI.
            Logging.Log.Debug("MainWindow");

            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            // The three conversions only check that the saved Width, Left and Top strings parse as
            // integers; the results are discarded. If any of them fails, all three are reset to
            // fixed defaults and saved. InitializeComponent runs in either case.
            try {
                Convert.ToInt32(Settings.Default.Width.ToString());
                Convert.ToInt32(Settings.Default.Left.ToString());
                Convert.ToInt32(Settings.Default.Top.ToString());
            }
            catch (Exception ex) {
                Logging.Log.DebugException("Error setting window dims ", ex);
                Settings.Default.Width = "1014";
                Settings.Default.Left = "10"; 
                Settings.Default.Top = "10";
                Settings.Default.Save();
            }
            finally { 
                InitializeComponent();
            }
 
            // disableFeatures sets the access level to RELEASE and hides the buttons whose
            // features are switched off in the settings. The feature-lock handler is then
            // subscribed and also called once directly, so the current lock state applies at
            // startup. On that first call _initialFeatureLoad is still true, so the handler does
            // not reopen the identify page.
            disableFeatures();
            Tool.Instance.FeatureLockChanged += new EventHandler<EventArgs>(Instance_FeatureLockChanged);
            Instance_FeatureLockChanged(this, EventArgs.Empty);

            /** SET TOP-LEVEL WINDOW ATTRIBUTES **/
            ContentRendered += MainWindow_ContentRendered;
            // The window title is rebuilt from the title declared in the markup.
            Title = App.WindowTitle(Title);

            /** INSTANTIATE AND CONFIGURE MAIN PAGE-VIEWS **/
            LastCommTime = DateTime.Now.Ticks;

            // A positive id is kept so that MainWindow_ContentRendered and the first Connected
            // event can restore that vehicle. With no id, the indicators are reset to the
            // no-vehicle state. The pages do not exist yet at that point, so the page resets
            // inside NoVehicleSelected are skipped.
            if (lastvehicleid > 0) {
                _lastvehicleid = lastvehicleid;
            }
            else {
                NoVehicleSelected();
            }
            // The identify page is the first view shown, and it receives the remembered vehicle
            // id, which may be 0.
            _pageIdentify = new PageIdentify(lastvehicleid);
            mainContainer.Children.Add(_pageIdentify);
            Logging.Log.Debug("PageIdentify");
            
            // These tool events may arrive on other threads. Both handlers post their UI work with
            // Dispatcher.BeginInvoke.
            App.TheTool.DeviceConnectionStateChanged += tool_DeviceConnectionStateChanged;
            App.TheTool.FirmwareUpdateStateChanged += tool_FirmwareUpdateStateChanged;

            // The timer is not started here. It starts on a device Connected event and stops on
            // Disconnected, and it ticks every CommCheckTimeout milliseconds (3000).
            _commCheckTimer = new DispatcherTimer();
            _commCheckTimer.Tick += CommCheck;
            _commCheckTimer.Interval = new TimeSpan(0, 0, 0, 0, (int)CommCheckTimeout);
            _suppressECUConnectionMsgs = false;

            /** SHOW START-UP DEVICE AND VEHICLE CONNECTION STATUSES **/
            ShowDeviceConnected(false);

            // When the machine is offline and "enhanced_access" is locked, ECU update is disabled
            // from the start. EnableButtons applies the same rule later.
            if (!App.Instance.InternetEnabled && FeatureLock.IsLocked("enhanced_access")) {
                btnECUUpdate.IsEnabled = false;
            }
            // These are the resource keys of the two storyboards used by btnButtonHide_Click to
            // collapse and restore the button panel.
            _hideButtons = "HideButtons";
            _showButtons = "ShowButtons";
        }

        /// <summary>
        /// Forwards a settings change to the sensor data page, but only if that page has been
        /// created.
        /// </summary>
        public void ChangedSettings()
        {
            if (_pageSensorData != null)
            {
                _pageSensorData.ChangedSettings();
            }
        }

        public void WrongVehicleConnected()
        {
            // Only children that are Buttons are touched; other controls in the panel are skipped
            // by the `as Control` / `is Button` test. At dealer access level every button is
            // enabled. Otherwise only Identify, Debug, Reflash, Write Data and System Setup remain
            // usable, and every other button is disabled.
            foreach (var element in stkButtons.Children)
            {
                Control c = element as Control;
                if (c is Button)
                {

                    Button btn = (Button)element;
                    // Handle elements
                    if (App.TheTool.AccessLevel == (int)Tool.ACCESSLEVEL.DEALER)
                    {
                        btn.IsEnabled = true;
                        continue;
                    }

                    if (btn.Equals(btnIdentify))
                        btn.IsEnabled = true;
                    else if (btn.Equals(btnDebug))
                        btn.IsEnabled = true;
                    else if (btn.Equals(btnReflash))
                        btn.IsEnabled = true;
                    else if (btn.Equals(btnWriteData))
                        btn.IsEnabled = true;
                    else if (btn.Equals(btnSystemSetup))
                        btn.IsEnabled = true;
                    else
                        btn.IsEnabled = false;

                }
            }
        }

        private bool _ECUUpdateRequired = false;

        /// <summary>
        /// When an update is required and "engineering" is unlocked, every button is enabled. When
        /// an update is required and "engineering" is locked, only Identify, ECU Update, System
        /// Setup, Debug, Reflash, Write Data and Report stay enabled. When no update is required,
        /// the panel falls back to EnableButtons(true, false), which applies the normal rules.
        /// </summary>
        public void ECUUpdateRequired(bool updaterequired)
        {
            _ECUUpdateRequired = updaterequired;
            if (_ECUUpdateRequired)
            {
                if (!FeatureLock.IsLocked("engineering"))
                {
                    // Enable all button2s
                    foreach (var element in stkButtons.Children)
                    {
                        Control c = element as Control;
                        if (c is Button)
                        {
                            ((Button)element).IsEnabled = true;
                        }

                    }
                }
                else
                {
                    foreach (var element in stkButtons.Children)
                    {
                        Control c = element as Control;
                        if (c is Button)
                        {
                            Button btn = (Button)element;
                            // Handle elements
                            if (btn.Equals(btnIdentify))
                                btn.IsEnabled = true;
                            else if (btn.Equals(btnECUUpdate))
                                btn.IsEnabled = true;
                            else if (btn.Equals(btnSystemSetup))
                                btn.IsEnabled = true;
                            else if (btn.Equals(btnDebug))
                                btn.IsEnabled = true;
                            else if (btn.Equals(btnReflash))
                                btn.IsEnabled = true;
                            else if (btn.Equals(btnWriteData))
                                btn.IsEnabled = true;
                            else if (btn.Equals(btnReport))
                                btn.IsEnabled = true;
                            else
                                btn.IsEnabled = false;
                        }
                    }
                }
            }
            else
            {
                EnableButtons(true, false);
            }
        }

        public void EnableButtons(bool enable = true, bool deviceLoggingEnabled = false) {
            // A request to disable is ignored when no device is connected and no vehicle id was
            // remembered, so the buttons keep their current state in that case. Enabling always
            // proceeds.
            if (!enable && App.TheTool.DeviceConnectionState == Tool.DeviceConnectionStateChange.Disconnected && _lastvehicleid <= 0)
                return;
            
            foreach (var element in stkButtons.Children)
            {
                Control c = element as Control;
                if (c is Button) {
                    Button btn = (Button)element; 
                    // Handle elements
                    if (!App.Instance.InternetEnabled)
                    {                        
                        // Because && binds tighter than ||, this reads as (ECU update and
                        // enhanced_access locked) or service info. Offline, service info is
                        // therefore always disabled, while ECU update is disabled only when the
                        // lock is on. For example, offline with the lock off, ECU update follows
                        // `enable` but service info is still off.
                        if (btn == btnECUUpdate && FeatureLock.IsLocked("enhanced_access") ||
                            btn == btnServiceInfo)
                        {
                            btn.IsEnabled = false;
                            continue;
                        }
                    }
                    btn.IsEnabled = enable;
                }
            }

            // When enabling, the Tests button overrides the loop above: it is enabled only if the
            // tool reports an engine ECU.
            if (enable)
            {
                if (App.TheTool.EngineECU() != null)
                {
                    App.TheMainWindow.btnTests.IsEnabled = true;
                }
                else
                {
                    App.TheMainWindow.btnTests.IsEnabled = false;
                }
            }

            if (enable) {
                // In a logging session the window switches to logging mode. The eight listed
                // buttons, which all need a live vehicle, are then disabled, and the other buttons
                // keep the state set above.
                if (deviceLoggingEnabled) {
                    // this is a logging session... need special features enabled on button panel on right side
                    ShowLoggingMode(true);
                    foreach (var element in stkButtons.Children)
                    {
                        Control c = element as Control;
                        if (c is Button)
                        {
                            Button btn = (Button)element; 
                            // Handle elements

                            // disable below...
                            if (btn == btnECUUpdate || 
                                btn == btnServiceInfo || 
                                btn == btnTroubleCodes || 
                                btn == btnIdentify || 
                                btn == btnProcedures || 
                                btn == btnReflash || 
                                btn == btnSensorData || 
                                btn == btnWriteData)
                            {
                                btn.IsEnabled = false;
                            }
                        }
                    }
                }
            }
        }

        public void NoDevices() {
            // Posted with BeginInvoke, so it can be called from any thread. It sets only the
            // device icon and tooltip. Unlike ShowDeviceConnected(false), it leaves
            // _showingDeviceConnected and the vehicle icon unchanged.
            App.TheMainWindow.Dispatcher.BeginInvoke(new Action(() => {
                
                ImageSource source = new BitmapImage(new Uri(@"../../UI/Images/ObleVia/nousbwhite.png", UriKind.Relative));
                imgDeviceConnection.Source = source;
                imgDeviceConnection.ToolTip = Properties.Resources.NoDevices;
            }));
                        
        }

        public void NoVehicleSelected() {
            // Touches controls directly, so it must run on the UI thread. It clears the ECU-update
            // flag, hides the ECU indicator strip and draws all four ECU icons as not connected
            // without updating the _showing* flags. It then resets any pages that have been
            // created and re-enables every button.
            toolStripStatusLabelMessage.Content = Properties.Resources.NoVehicleSelected;
            _ECUUpdateRequired = false;
            stkECUIndicators.Visibility = Visibility.Hidden;
            ImageSource source = new BitmapImage(new Uri(@"../../UI/Images/ObleVia/noheat_64white.png", UriKind.Relative));
            imgHandlebarConnection.Source = source;
            imgHandlebarConnection.ToolTip = Properties.Resources.HandlebarNotConnected;
            source = new BitmapImage(new Uri(@"../../UI/Images/ObleVia/nogaugewhite.png", UriKind.Relative));
            imgGaugeConnection.Source = source;
            imgGaugeConnection.ToolTip = Properties.Resources.GaugeNotConnected;
            source = new BitmapImage(new Uri(@"../../UI/Images/ObleVia/noenginewhite.png", UriKind.Relative));
            imgEngineConnection.Source = source;
            imgEngineConnection.ToolTip = Properties.Resources.EngineECUNotConnected;
            source = new BitmapImage(new Uri(@"../../UI/Images/ObleVia/nosteeringwhite.png", UriKind.Relative));
            imgEPSConnection.Source = source;
            imgEPSConnection.ToolTip = Properties.Resources.EPSNotConnected;

            if (_pageTroubleCodes != null) {
                _pageTroubleCodes.ResetPage();
            }

            if (_pageSensorData != null) {
                _pageSensorData.ResetPage();
            }

            if (_pageTests != null) {
                _pageTests.ResetPage();
            }

            if (_pageECUUpdate != null) {
                _pageECUUpdate.ResetPage();
            }

            if (_pageProcedures != null) {
                _pageProcedures.ResetPage();
            }

            foreach (var element in stkButtons.Children)
            {
                Control c = element as Control;
                if (c is Button)
                {
                    ((Button)element).IsEnabled = true;
                }
            }
        }

        public void setVehicleDescription(string vehicledescription) {
            toolStripStatusLabelMessage.Content = vehicledescription;
        }

        public void VehicleSelected(string vehicledescription) {
            /* See if we have to show ECUConnection stuff */

            imgEngineConnection.Visibility = Visibility.Collapsed;
            imgEPSConnection.Visibility = Visibility.Collapsed;
            imgGaugeConnection.Visibility = Visibility.Collapsed;
            imgHandlebarConnection.Visibility = Visibility.Collapsed;


            foreach (IECU ecu in App.TheTool.ECUs) {
                if (ecu != null)
                {
                    if (ecu.Application == ECUApplicationEnum.ecuEngine)
                    {
                        imgEngineConnection.Visibility = Visibility.Visible;
                    }
                    if (ecu.Application == ECUApplicationEnum.ecuPowerSteering)
                    {
                        imgEPSConnection.Visibility = Visibility.Visible;
                    }
                    if (ecu.Application == ECUApplicationEnum.ecuGauge)
                    {
                        imgGaugeConnection.Visibility = Visibility.Visible;
                    }
                    if (ecu.Application == ECUApplicationEnum.ecuHandlebar)
                    {
                        imgHandlebarConnection.Visibility = Visibility.Visible;
                    }
                }
            }

            stkECUIndicators.Visibility = Visibility.Visible;
            setVehicleDescription(vehicledescription);
        }

        public void ClearVehicle() {
            // Uses Invoke rather than BeginInvoke, so the caller waits until the identify page has
            // been blanked.
            Dispatcher.Invoke(new Action(() => {
                // clear identify page...
                _pageIdentify.BlankVehicle();
            }));
        }

        public void RestartDisplayUpdate(){
            // Restarts periodic updates only for whichever of these three pages is currently in
            // mainContainer. Pages that are not being shown stay stopped, as ViewChanged left
            // them.
            Dispatcher.Invoke(new Action(() => {
                // Start the Sensor Data Page again...
                if (mainContainer.Children.Contains(_pageSensorData)) {
                    _pageSensorData.StartUpdateData();
                }

                //Start the Trouble Codes page again...
                if (mainContainer.Children.Contains(_pageTroubleCodes)) {
                    _pageTroubleCodes.StartUpdateTroubleCodes();
                }

                //Start the Tests page again...
                if (mainContainer.Children.Contains(_pageTests)) {
                    _pageTests.StartUpdateTestInfo();
                }
            }));
        }

        public void ShowExtendedFeatures()
        {
            // Toggles the login tab of the setup page. ViewChanged clears _pageSystemSetup, so
            // this has an effect only while the setup page is the current view.
            Dispatcher.Invoke(new Action(() =>
                {
                    if (_pageSystemSetup != null)
                    {
                        if (_pageSystemSetup.tabLogIn.IsVisible)
                            _pageSystemSetup.tabLogIn.Visibility = Visibility.Collapsed;
                        else
                            _pageSystemSetup.tabLogIn.Visibility = Visibility.Visible;
                    }
                }));
        }

        public void StartedCommLog() {
            // Runs synchronously on the UI thread, so it can be called from a logging thread.
            Dispatcher.Invoke(new Action(() => {
                txtLogging.Text = "Logging...";
            }));
        }

        public void StoppedCommLog()
        {
            // Shows the message, then clears it three seconds later. A pool thread does the
            // waiting so that the UI thread is not blocked. The clear is marshalled back with
            // Invoke and also wipes any other text written to txtLogging within those three
            // seconds.
            Dispatcher.Invoke(new Action(() => {
                txtLogging.Text = "Submitted Log.";
            }));
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(
                delegate(object state)
                {
                    System.Threading.Thread.Sleep(3000);
                    Dispatcher.Invoke(new Action(() =>
                    {
                        txtLogging.Text = "";
                    }));
                }));
        }

        public void SubmittedLog() {
            // Follows the same show-then-clear-after-three-seconds pattern as StoppedCommLog.
            Dispatcher.Invoke(new Action(() => {
                txtLogging.Text = "Submitted Log.";
            }));
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(
                delegate(object state)
                {
                    System.Threading.Thread.Sleep(3000);
                    Dispatcher.Invoke(new Action(() =>
                    {
                        txtLogging.Text = "";
                    }));
                }));
        }

        private void disableFeatures() {
            // Starts at RELEASE access. Instance_FeatureLockChanged, called right after this in
            // the constructor, may raise it to DEALER.
            int accessLevel = (int)Tool.ACCESSLEVEL.RELEASE;

            // These settings enable/disable the top-level features of the software, which are the main options
            // on the left side of the screen.
            App.TheTool.AccessLevel = accessLevel;
            
            // A feature switched off in the settings collapses its button. The button stays in
            // stkButtons, so the enable loops elsewhere still set its IsEnabled, but the button is
            // not displayed.
            if (!Settings.Default.TestsFeatureEnabled) {
                btnTests.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (!Settings.Default.ProceduresFeatureEnabled) {
                btnProcedures.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (!Settings.Default.ECUUpdateFeatureEnabled) {
                btnECUUpdate.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (!Settings.Default.ServiceInfoFeatureEnabled) {
                btnServiceInfo.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (!Settings.Default.HelpFeatureEnabled) {
                btnHelp.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (!Settings.Default.ReportFeatureEnabled) {
                btnReport.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (!Settings.Default.RawDataEnabled) {
                btnDebug.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (!Settings.Default.ReflashEnabled) {
                btnReflash.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void ViewChanged() {
            // Every page switch and the window close call this before adding anything to
            // mainContainer. It stops the background work of each page created so far and cancels
            // the ECU update page. It drops the setup page so the next visit builds a new one, and
            // it clears the ECU-message suppression and guided-diagnostics flags. It then empties
            // the container and gives every button the unpressed style, leaving the caller to
            // apply the pressed style to its own button.
            if (_pageProcedures != null) {
                _pageProcedures.StopProcedures();
            }

            if (_pageTests != null) {
                _pageTests.StopUpdateTestInfo();
            }

            if (_pageTroubleCodes != null) {
                _pageTroubleCodes.StopUpdateTroubleCodes();
            }

            if (_pageSensorData != null) {
                _pageSensorData.StopUpdateData();
            }

            if (_pageIdentify != null) {
                _pageIdentify.StopECUID();
            }

            if (_pageRawData != null) {
                _pageRawData.StopUpdate();
            }

            if (_pageReflash != null) {
                _pageReflash.StopECUID();
            }

            if (_pageECUUpdate != null) {
                _pageECUUpdate.Cancel();
            }
            if (_pageServiceInfo != null)
            {
                _pageServiceInfo.StopPage();
            }
            if (_pageReport != null)
            {
                _pageReport.StopReport();
            }
            if (_pageLogs != null)
            {
                _pageLogs.StopLogs();
            }

            _pageSystemSetup = null;
            _suppressECUConnectionMsgs = false;
            App.Instance.InGuidedDiagnostics = false;

            mainContainer.Children.Clear();
            foreach (var element in stkButtons.Children)
            {
                Control c = element as Control;
                if (c is Button) 
                { 
                    ((Button)element).Style = (Style)FindResource("mainButtonStyle");
                }
            } 
        }

        private void btnReport_Click(object sender, RoutedEventArgs e)
        {
            // Every page handler follows this order: ViewChanged, pressed style on its own button,
            // create the page on first use, start it, add it to the container. The report page is
            // started before it is added.
            ViewChanged();
            btnReport.Style = (Style)FindResource("pressedMainButtonStyle");

            if (_pageReport == null)
            {
                _pageReport = new PageReport();
            }
            _pageReport.StartReport();
            mainContainer.Children.Add(_pageReport);
            Logging.Log.Debug("PageReport");
        }

        private void btnLogs_Click(object sender, RoutedEventArgs e)
        {
            // A logging-mode device event also calls this handler directly, to show the logs page.
            ViewChanged();
            btnLogs.Style = (Style)FindResource("pressedMainButtonStyle");

            if (_pageLogs == null)
            {
                _pageLogs = new PageLogs();
            }
            _pageLogs.StartLogs();
            mainContainer.Children.Add(_pageLogs);
            Logging.Log.Debug("PageLogs");
        }

        private void btnTroubleCodes_Click(object sender, RoutedEventArgs e) {
            ViewChanged();
            btnTroubleCodes.Style = (Style)FindResource("pressedMainButtonStyle");

            // The same page instance is reused, so trouble codes restart from whatever state
            // StopUpdateTroubleCodes left behind.
            if (_pageTroubleCodes == null) {
                _pageTroubleCodes = new PageTroubleCodes();
            }
            _pageTroubleCodes.StartUpdateTroubleCodes();
            mainContainer.Children.Add(_pageTroubleCodes);
            Logging.Log.Debug("PageTroubleCodes");
        }

        /// <summary>
        /// Is the class in the process of updating the ECU when main window requests switch to 
        /// another view during ECU update it returns true.
        /// </summary>
        public bool UpdateInProgress() {
            // btnIdentify_Click consults this before leaving the current view. It is true only
            // while the ECU update page exists and reports an update running.
            if (_pageECUUpdate != null && _pageECUUpdate.UpdateInProgress) {
                return (true);
            }
            else {
                return (false);
            }
        }

        public void OpenIdentifyPage( bool enable = false) {
            // Wrapped in Invoke so that it can be called from other threads. Unlike the button
            // handlers, it reuses the one identify page created in the constructor. If no vehicle
            // is selected (id below 1), the page is told so. Passing true enables the page. The
            // VIN button is enabled only when online, and the first tab is selected every time.
            Dispatcher.Invoke(new Action(() => {
                ViewChanged();
                btnIdentify.Style = (Style)FindResource("pressedMainButtonStyle");
                mainContainer.Children.Add(_pageIdentify);
                if (App.TheTool.CurrentVehicleId < 1)
                    _pageIdentify.NoVehicleSelected();
                if (enable)
                    _pageIdentify.EnablePage(true);
                if (!App.Instance.InternetEnabled)
                    _pageIdentify.btnContinueWithVIN.IsEnabled = false;
                else
                    _pageIdentify.btnContinueWithVIN.IsEnabled = true;
                _pageIdentify.tcIdentify.SelectedIndex = 0;
                Logging.Log.Debug("PageIdentify");
            }));
        }

        private void btnIdentify_Click(object sender, RoutedEventArgs e) {
            // Clicking Identify does nothing while an ECU update is running, which keeps the
            // update page in view.
            if (UpdateInProgress()) {
                return;
            }
            OpenIdentifyPage(false);
        }

        private void btnSensorData_Click(object sender, RoutedEventArgs e) {
            // The sensor data page is created on the first visit and restarted on each later
            // visit. ChangedSettings can reach it only after it exists.
            ViewChanged();
            btnSensorData.Style = (Style)FindResource("pressedMainButtonStyle");


            if (_pageSensorData == null) {
                _pageSensorData = new PageSensorData();
            }
            _pageSensorData.StartUpdateData();
            mainContainer.Children.Add(_pageSensorData);
            Logging.Log.Debug("PageSensorData");
        }

        private void btnTests_Click(object sender, RoutedEventArgs e) {
            ViewChanged();
            btnTests.Style = (Style)FindResource("pressedMainButtonStyle");

            if (_pageTests == null) {
                _pageTests = new PageTests();
            }
            _pageTests.StartUpdateTestInfo();
            mainContainer.Children.Add(_pageTests);
            // Stored tests are cleared after starting when no vehicle is selected (id below 1).
            if (App.TheTool.CurrentVehicleId < 1) {
                _pageTests.ClearTests();
            }
            Logging.Log.Debug("PageTests");
        }

        private void btnProcedures_Click(object sender, RoutedEventArgs e) {
            ViewChanged();
            btnProcedures.Style = (Style)FindResource("pressedMainButtonStyle");
            // The procedures page is started before it is shown, and ViewChanged calls
            // StopProcedures when the user leaves it.
            if (_pageProcedures == null) {
                _pageProcedures = new PageProcedures();
            }
            _pageProcedures.StartProcedures();
            mainContainer.Children.Add(_pageProcedures);
            Logging.Log.Debug("PageProcedures");
        }

        private void btnECUUpdate_Click(object sender, RoutedEventArgs e) {
            ViewChanged();
            btnECUUpdate.Style = (Style)FindResource("pressedMainButtonStyle");

            // Unlike most pages, this one is added to the container before InitializePageECUUpdate
            // runs. ViewChanged calls Cancel on it when the user leaves.
            if (_pageECUUpdate == null) {
                _pageECUUpdate = new PageECUUpdate();
            }
            mainContainer.Children.Add(_pageECUUpdate);
            _pageECUUpdate.InitializePageECUUpdate();
            Logging.Log.Debug("PageECUUpdate");
        }

        private void btnServiceInfo_Click(object sender, RoutedEventArgs e)
        {
            ViewChanged();
            btnServiceInfo.Style = (Style)FindResource("pressedMainButtonStyle");

            // A newly created service info page gets no StartPage call; only later visits call it,
            // after ViewChanged has stopped the page. Guided-diagnostics mode is switched on last,
            // and the next ViewChanged clears it.
            if (_pageServiceInfo == null)
            {
                _pageServiceInfo = new PageServiceInfo();
            }
            else
            {
                _pageServiceInfo.StartPage();
            }
            mainContainer.Children.Add(_pageServiceInfo);
            Logging.Log.Debug("PageServiceInfo");
            App.Instance.InGuidedDiagnostics = true;
        }

        private void btnDebug_Click(object sender, RoutedEventArgs e) {
            ViewChanged();
            btnDebug.Style = (Style)FindResource("pressedMainButtonStyle");

            // The raw data page is started before it is shown, and ViewChanged stops it on the
            // next switch.
            if (_pageRawData == null) {
                _pageRawData = new PageRawData();
            }
            _pageRawData.StartUpdate();
            mainContainer.Children.Add(_pageRawData);
            Logging.Log.Debug("PageRawData");
        }

        private void btnReflash_Click(object sender, RoutedEventArgs e) {
            ViewChanged();
            btnReflash.Style = (Style)FindResource("pressedMainButtonStyle");

            // The reflash page is created on the first visit and restarted on later visits.
            // ViewChanged stops it through StopECUID.
            if (_pageReflash == null) {
                _pageReflash = new PageReflash();
            }
            _pageReflash.StartUpdate();
            mainContainer.Children.Add(_pageReflash);
            Logging.Log.Debug("PageReflash");
        }

        private void btnSystemSetup_Click(object sender, RoutedEventArgs e) {
            ViewChanged();
            btnSystemSetup.Style = (Style)FindResource("pressedMainButtonStyle");

            // Because ViewChanged always nulls _pageSystemSetup, this check is always true and the
            // setup page is rebuilt on every visit. While the page is shown, ECU state changes and
            // the vehicle-disconnect reset leave the indicators alone.
            if (_pageSystemSetup == null) {
                _pageSystemSetup = new PageSystemSetup();
            }
            mainContainer.Children.Add(_pageSystemSetup);
            Logging.Log.Debug("PageSystemSetup");
        }

        private void btnWriteData_Click(object sender, RoutedEventArgs e) {
            ViewChanged();
            btnWriteData.Style = (Style)FindResource("pressedMainButtonStyle");

            // The write data page is started before it is shown. ViewChanged does not stop it when
            // the user leaves.
            if (_pageWriteData == null) {
                _pageWriteData = new PageWriteData();
            }
            _pageWriteData.StartUpdate();
            mainContainer.Children.Add(_pageWriteData);
            Logging.Log.Debug("PageWriteData");
        }

        /// <summary>
        /// Remembers the panel width before it is hidden, so that the show storyboard can animate
        /// back to it. A width below 0.1 counts as hidden. In both directions, the first key frame
        /// of the storyboard's first animation is set to this width before Begin. For example, a
        /// 180-wide panel stores 180, and the next click restores it to 180.
        /// </summary>
        double _mainButtonWidth = 0;
        private void btnButtonHide_Click(object sender, RoutedEventArgs e) {
            Storyboard sb;

            if (stkButtons.Width < .1) {
                sb = (Storyboard)FindResource(_showButtons);
                ((DoubleAnimationUsingKeyFrames)(sb.Children[0])).KeyFrames[0].Value = _mainButtonWidth;
            } else {
                _mainButtonWidth = stkButtons.ActualWidth;
                sb = (Storyboard)FindResource(_hideButtons);
                ((DoubleAnimationUsingKeyFrames)(sb.Children[0])).KeyFrames[0].Value = _mainButtonWidth;
            }
            sb.Begin(this, true);
        }

        private void tool_FirmwareUpdateStateChanged(UpdateFirmwareProgressArgs.UpdateStatus reason, Exception e) {
            // While firmware is being written, the whole window is disabled, which also makes
            // MainWindow_Closing refuse to close. It is re-enabled on success or on any of the
            // three failure statuses, and failure also shows a message. Any other status leaves
            // IsEnabled unchanged.
            if (reason == UpdateFirmwareProgressArgs.UpdateStatus.InProgress) {
                this.Dispatcher.BeginInvoke(new Action(() => {
                    this.IsEnabled = false;
                }));
            }
            else if (reason == UpdateFirmwareProgressArgs.UpdateStatus.Successful) {
                Logging.Log.Debug("Firmware update complete.");
                this.Dispatcher.BeginInvoke(new Action(() => {
                    this.IsEnabled = true;
                }));
            }
            else if (reason == UpdateFirmwareProgressArgs.UpdateStatus.FailedWrite || 
                reason == UpdateFirmwareProgressArgs.UpdateStatus.FailedInit || 
                reason == UpdateFirmwareProgressArgs.UpdateStatus.FailedComplete) {
                Logging.Log.Debug("Firmware update failed.");
                this.Dispatcher.BeginInvoke(new Action(() => {
                    this.IsEnabled = true;
                    PRIVIVANMessageBox.Show(Properties.Resources.FirmwareUpdateFailed, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false); 
                }));
            }
        }

        private void tool_DeviceConnectionStateChanged(Tool.DeviceConnectionStateChange reason, Exception e) {
            // All handling runs on the UI thread. NoDevices and ConnectionFailed only redraw the
            // device and vehicle icons. Disconnected also removes the ECU and packet handlers and
            // stops the comm timer. LoggingMode puts the button panel into logging mode and
            // switches to the logs page.
            Dispatcher.BeginInvoke(new Action(() => 
            {
                try
                {
                    // If the resource manager cannot be built, a message box reports the error and
                    // this connection event is dropped.
                    ResourceManager resourceManager = new ResourceManager("DealerDiagnosticSystem.Properties.Resources", Assembly.GetExecutingAssembly());
                }
                catch (Exception ee)
                {
                    System.Windows.MessageBox.Show("Error in tool_DeviceConnectionStateChanged, " + ee.Message);
                    return;
                }


                if (reason == Tool.DeviceConnectionStateChange.Connected) {
                    ShowDeviceConnected(true);

                    // This runs only once: on the first Connected event after the window rendered,
                    // a remembered vehicle gets its dropdowns restored and its ECU indicators
                    // shown.
                    if (_initialLoadConnectionWait)
                    {
                        _initialLoadConnectionWait = false;
                        if (_lastvehicleid != 0 && _pageIdentify != null)
                        {
                            _pageIdentify.SetDropdownsForSelectedVehicleId();
                            VehicleSelected(_pageIdentify.getVehicleDescription());            
                        }
                    }

                    // The Disconnected branch below removes these handlers again.
                    App.TheTool.ECUConnectionStateChanged += tool_ECUConnectionStateChanged;
                    App.TheTool.PacketReceived += tool_PacketReceived;

                    // LastCommTime is reset before the timer starts. Otherwise the first tick
                    // would measure from a packet received before this connection, possibly more
                    // than three seconds ago, and mark the vehicle disconnected at once.
                    LastCommTime = DateTime.Now.Ticks;
                    _commCheckTimer.Start();                    
                    
                }
                else if (reason == Tool.DeviceConnectionStateChange.NoDevices) {
                    ShowDeviceConnected(false);
                }
                else if (reason == Tool.DeviceConnectionStateChange.Disconnected) {
                    //unreg the event handlers.
                    App.TheTool.ECUConnectionStateChanged -= tool_ECUConnectionStateChanged;
                    App.TheTool.PacketReceived -= tool_PacketReceived;

                    _commCheckTimer.Stop();
                    ShowDeviceConnected(false);
                }
                else if (reason == Tool.DeviceConnectionStateChange.ConnectionFailed) {
                    ShowDeviceConnected(false);
                }
                else if (reason == Tool.DeviceConnectionStateChange.LoggingMode) {
                    ShowLoggingMode(true);
                    EnableButtons(true, true);
                    btnLogs_Click(this, new RoutedEventArgs());         
                }
            }));
        }

        /// <summary>
        /// Set true by MainWindow_ContentRendered and cleared by the first Connected event that
        /// follows.
        /// </summary>
        private bool _initialLoadConnectionWait = false;

        /// <summary>
        /// These flags mirror what the icons currently show. tool_PacketReceived reads the device
        /// and vehicle flags to avoid redrawing icons that are already correct.
        /// </summary>
        private bool _showingDeviceConnected = false;
        private bool _showingVehicleConnected = false;
        private bool _showingEngineConnected = false;
        private bool _showingEpsConnected = false;
        private bool _showingGaugeConnected = false;
        private bool _showingHandlebarConnected = false;

        DispatcherTimer _commCheckTimer;

        /// <summary>
        /// Ticks at which a packet was last inspected for vehicle status. It starts at 0, so the
        /// first packet is always inspected.
        /// </summary>
        long LastStatusUpdate = 0;

        private void tool_PacketReceived(object sender, PacketReceivedEventArgs e)
        {
            // This runs on whatever thread raises PacketReceived. Every packet refreshes
            // LastCommTime for CommCheck, but inspection happens at most once per second, since
            // 10,000,000 ticks of 100 ns make one second. For example, with packets at 0.0 s, 0.4
            // s and 1.2 s, the first and third are inspected and the second only updates
            // LastCommTime.
            long currticks = DateTime.Now.Ticks;

            // TRICKY!!!
            // This could have a significantly negative performance impact if not handled right!
            if (currticks - LastStatusUpdate > 10000000) // how many ticks per second (ticks per millisecond are * 10,000)
            {
                byte[] tmp = e.Data.Packet;

                // A packet marks the vehicle connected when the byte at index 1 or the byte at
                // index 3 has the tested value. The icons are redrawn on the UI thread only where
                // their flags show them disconnected.
                if (tmp[1] == 13 ||
                    tmp[3] == 129)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!_showingVehicleConnected)
                            ShowVehicleConnected(true);

                        if (!_showingDeviceConnected)
                            ShowDeviceConnected(true);
                    }));
                    // The tool's vehicle state is set here on the packet thread, without waiting
                    // for the posted UI update.
                    App.TheTool.VehicleConnectionState = Tool.VehicleConnectionStateChange.Connected;
                }
                LastStatusUpdate = currticks;
            }

            LastCommTime = currticks;
            
        }

        private void CommCheck(object sender, EventArgs e)
        {
            // Runs on the UI thread every CommCheckTimeout milliseconds. For example, with the
            // last packet 3.5 s ago, 3500 >= 3000, so the vehicle is marked disconnected and
            // ShowVehicleConnected(false) also resets the ECU icons. Because the tick period
            // equals the threshold, silence is noticed between three and about six seconds after
            // the last packet.
            TimeSpan diff = new TimeSpan(DateTime.Now.Ticks - LastCommTime);

            if (diff.TotalMilliseconds >= CommCheckTimeout)
            {
                ShowVehicleConnected(false);
                App.TheTool.VehicleConnectionState = Tool.VehicleConnectionStateChange.Disconnected;
            }
        }

        private void tool_ECUConnectionStateChanged(IECU ecu, string reasontag, Exception e) 
        {
            // The ECU state is read on the raising thread, before marshalling, so the icon
            // reflects the state at the time of the event rather than when the dispatcher runs.
            ECUStateEnum newstate = ecu.ECUState;
            Logging.Log.Debug("ECU State Change: " + ecu.Description + " : state = " + newstate);
            Dispatcher.BeginInvoke(new Action(() => 
            {
                // While System Setup is showing, ECU state changes are ignored so that page's own ECU
                // work leaves the indicators alone. The page collection is read here, on the UI thread
                // that owns it.
                if (_pageSystemSetup != null)
                {
                    // The setup page collection is checked first and the suppression flag second;
                    // either one drops the event. Only ecustateConnected draws an icon as
                    // connected, and every other state draws it as not connected. ECUs of other
                    // applications change nothing.
                    if (mainContainer.Children.Contains(_pageSystemSetup))
                    {
                        return;
                    }

                }
                if (_suppressECUConnectionMsgs)
                {
                    return;
                }
                if (ecu.Application == ECUApplicationEnum.ecuEngine)
                {

                    if (newstate == ECUStateEnum.ecustateConnected)
                    {
                        ShowEngineConnected(true);
                    }
                    else
                    {
                        ShowEngineConnected(false);
                    }


                }
                if (ecu.Application == ECUApplicationEnum.ecuPowerSteering)
                {
                    if (newstate == ECUStateEnum.ecustateConnected)
                    {
                        ShowEPSConnected(true);
                    }
                    else
                    {
                        ShowEPSConnected(false);
                    }
                }
                if (ecu.Application == ECUApplicationEnum.ecuGauge)
                {
                    if (newstate == ECUStateEnum.ecustateConnected)
                    {
                        ShowGaugeConnected(true);
                    }
                    else
                    {
                        ShowGaugeConnected(false);
                    }
                }
                if (ecu.Application == ECUApplicationEnum.ecuHandlebar)
                {
                    if (newstate == ECUStateEnum.ecustateConnected)
                    {
                        ShowHandlebarConnected(true);
                    }
                    else
                    {
                        ShowHandlebarConnected(false);
                    }
                }
            }));
        }


        private void ShowDeviceConnected(bool connected) {
            // Drawing the device as disconnected also draws the vehicle as disconnected, which in
            // turn may reset the ECU icons.
            if (connected) {
                ImageSource source = new BitmapImage(new Uri(@"../../UI/Images/ObleVia/usbwhite.png", UriKind.Relative));
                imgDeviceConnection.Source = source;
                imgDeviceConnection.ToolTip = Properties.Resources.DeviceConnected;
            }
            else {
                ImageSource source = new BitmapImage(new Uri(@"../../UI/Images/ObleVia/nousbwhite.png", UriKind.Relative));
                imgDeviceConnection.Source = source;
                imgDeviceConnection.ToolTip = Properties.Resources.NoDevices;
                ShowVehicleConnected(false);
            }

            _showingDeviceConnected = connected;
        }

        public void ShowLoggingMode(bool loggingmodeenabled)
        {
            // Disabling logging mode blanks the status text; it does not restore the vehicle
            // description.
            if (loggingmodeenabled)
                toolStripStatusLabelMessage.Content = Properties.Resources.LoggingModeEnabled;
            else
                toolStripStatusLabelMessage.Content = "";
        }

        private void ShowVehicleConnected(bool connected) {
            if (connected) {
                // The vehicle image depends on the product line chosen on the identify page: the
                // snow image when its text matches the Snow resource ignoring case, otherwise the
                // other image. With nothing selected, the image is left as it was and only the
                // tooltip changes.
                if (pageIdentify.cmbProductLine.SelectedItem != null)
                {
                    string uri = "";
                    if (((PRIVIVANListBoxItem)pageIdentify.cmbProductLine.SelectedItem).Content.ToString().ToUpper().Equals(Properties.Resources.Snow.ToString().ToUpper()))
                    {
                        uri = @"../../UI/Images/ObleVia/snowwhite.png";
                    }
                    else
                    {
                        uri = @"../../UI/Images/ObleVia/atvwhite.png";
                    }
                   
                    ImageSource source = new BitmapImage(new Uri(uri, UriKind.Relative));
                    imgVehicleConnection.Source = source;
                }
                imgVehicleConnection.ToolTip = Properties.Resources.VehicleConnected;
                // When a vehicle is connected and any listed ECU has DB identifier 41, the engine
                // icon is drawn as connected. The first match ends the search.
                if (App.TheTool.ConnectedVehicle != null)
                {
                    lock (this)
                    {
                        foreach (IECU ecu in App.TheTool.ECUs)
                        {
                            if (ecu.ECUDBIdentifier == 41)
                            {
                                ShowEngineConnected(true);
                                break;
                            }
                        }
                    }
                }
            }
            else {
                if (pageIdentify.cmbProductLine.SelectedItem != null)
                {
                    string uri = "";
                    if (((PRIVIVANListBoxItem)pageIdentify.cmbProductLine.SelectedItem).Content.ToString().ToUpper().Equals(Properties.Resources.Snow.ToString().ToUpper()))
                    {
                        uri = @"../../UI/Images/ObleVia/nosnowwhite.png";
                    }
                    else
                    {
                        uri = @"../../UI/Images/ObleVia/noatvwhite.png";
                    }

                    ImageSource source = new BitmapImage(new Uri(uri, UriKind.Relative));
                    imgVehicleConnection.Source = source;
                }
                imgVehicleConnection.ToolTip = Properties.Resources.NoVehicleData;
                // While the setup page is the current view, the four ECU icons are left untouched,
                // in line with the filter in tool_ECUConnectionStateChanged. In all other cases
                // they are all drawn as not connected.
                if (_pageSystemSetup != null) {
                    if (!mainContainer.Children.Contains(_pageSystemSetup))
                    {
                        ShowEngineConnected(false);
                        ShowEPSConnected(false);
                        ShowGaugeConnected(false);
                        ShowHandlebarConnected(false);
                    }
                } else {
                    ShowEngineConnected(false);
                    ShowEPSConnected(false);
                    ShowGaugeConnected(false);
                    ShowHandlebarConnected(false);
                }
            }

            _showingVehicleConnected = connected;
        }

        private void ShowEngineConnected(bool connected) {
            // Each Show*Connected method sets the icon image, its tooltip and the matching
            // _showing* flag. None of them marshals to the dispatcher, so callers must already be
            // on the UI thread.
            if (!connected) {
                ImageSource source = new BitmapImage(new Uri(@"../../UI/Images/ObleVia/noenginewhite.png", UriKind.Relative));
                imgEngineConnection.Source = source;
                imgEngineConnection.ToolTip = Properties.Resources.EngineECUNotConnected;
            }
            else {
                ImageSource source = new BitmapImage(new Uri(@"../../UI/Images/ObleVia/enginewhite.png", UriKind.Relative));
                imgEngineConnection.Source = source;
                imgEngineConnection.ToolTip = Properties.Resources.EngineECUConnected;
            }

            _showingEngineConnected = connected;
        }

        private void ShowEPSConnected(bool connected) {
            // Sets the power steering icon and its flag, in the same way as the engine indicator.
            if (!connected) {
                ImageSource source = new BitmapImage(new Uri(@"../../UI/Images/ObleVia/nosteeringwhite.png", UriKind.Relative));
                imgEPSConnection.Source = source;
                imgEPSConnection.ToolTip = Properties.Resources.EPSNotConnected;
            }
            else {
                ImageSource source = new BitmapImage(new Uri(@"../../UI/Images/ObleVia/steeringwhite.png", UriKind.Relative));
                imgEPSConnection.Source = source;
                imgEPSConnection.ToolTip =Properties.Resources.EPSConnected;
            }

            _showingEpsConnected = connected;
        }
        private void ShowGaugeConnected(bool connected) { 
            // Writes _showingGaugeConnected, which the GaugeConnected property reports.
            if ( !connected ) {
                ImageSource source = new BitmapImage(new Uri(@"../../UI/Images/ObleVia/nogaugewhite.png", UriKind.Relative));
                imgGaugeConnection.Source = source;
                imgGaugeConnection.ToolTip = Properties.Resources.GaugeNotConnected;
            }
            else {
                ImageSource source = new BitmapImage(new Uri(@"../../UI/Images/ObleVia/gaugewhite.png", UriKind.Relative));
                imgGaugeConnection.Source = source;
                imgGaugeConnection.ToolTip = Properties.Resources.GaugeConnected;
            }

            _showingGaugeConnected = connected;
        }
        private void ShowHandlebarConnected(bool connected) {
            // Writes _showingHandlebarConnected, which the HandlebarConnected property reports.
            if ( !connected ) {
                ImageSource source = new BitmapImage(new Uri(@"../../UI/Images/ObleVia/noheat_64white.png", UriKind.Relative));
                imgHandlebarConnection.Source = source;
                imgHandlebarConnection.ToolTip = Properties.Resources.HandlebarNotConnected;
            }
            else {
                ImageSource source = new BitmapImage(new Uri(@"../../UI/Images/ObleVia/heat_64white.png", UriKind.Relative));
                imgHandlebarConnection.Source = source;
                imgHandlebarConnection.ToolTip = Properties.Resources.HandlebarConnected;
                
            }

            _showingHandlebarConnected = connected;
        }

        protected void MainWindow_ContentRendered(object sender, EventArgs e) {
            // The minimum width is the panel width plus 655. For example, a 200-wide panel gives a
            // MinWidth of 855.
            MinWidth = stkButtons.ActualWidth + 640 + 15;

            // This flag is raised before TryToConnect, so the Connected event that the connection
            // attempt produces can restore the remembered vehicle.
            _initialLoadConnectionWait = true;

            if (_lastvehicleid > 0 && _pageIdentify != null)
            {
                _pageIdentify.SetDropdownsForSelectedVehicleId();
                // When online, the identify page is shown disabled while the remembered vehicle is
                // restored.
                if (App.Instance.InternetEnabled == true)
                {
                    _pageIdentify.EnablePage(false);
                }
            }

            if( !App.Instance.InternetEnabled )
                imgInternetConnection.Visibility = System.Windows.Visibility.Visible;
            else
                imgInternetConnection.Visibility = System.Windows.Visibility.Collapsed;

            // The device connection is attempted only after the window content has rendered. Its
            // events then arrive through tool_DeviceConnectionStateChanged.
            App.TheTool.TryToConnect();

            // Software-only rendering has to be set on the window's HwndSource, which exists once
            // the content has rendered.
            if (Settings.Default.ForceSoftwareRendering.Equals(true))
            {
                var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                source.CompositionTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            }

        }

        private void MainWindow_Closing(object sender, CancelEventArgs e) {
            // A disabled window, as during a firmware write, refuses to close and shows a warning.
            if (!IsEnabled) {
                PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.DontInterrupt, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                e.Cancel = true;
                return;
            }
           
            try {

                // Pages are stopped first. When a vehicle is selected, the customer fields shown
                // on the identify page are copied into the last case and committed, and the
                // vehicle id is saved for the next start. The settings are saved either way, then
                // every other loaded window is closed.
                ViewChanged();
                if (App.TheTool.CurrentVehicleId > 0) {
                    if (App.TheLastCase != null) {
                        if (_pageIdentify != null)
                        {
                            App.TheLastCase["customerfirstname"] = _pageIdentify.lblCustomerFirstName.Content.ToString().Trim();
                            App.TheLastCase["customerlastname"] = _pageIdentify.lblCustomerLastName.Content.ToString().Trim();
                            App.TheLastCase["customeraddress"] = _pageIdentify.lblCustomerAddress.Content.ToString().Trim();
                            App.TheLastCase["customercity"] = _pageIdentify.lblCustomerCity.Content.ToString().Trim();
                            App.TheLastCase["customerstate"] = _pageIdentify.lblCustomerState.Content.ToString().Trim();
                            App.TheLastCase["customerzip"] = _pageIdentify.lblCustomerZip.Content.ToString().Trim();
                            App.TheLastCase["customercountry"] = _pageIdentify.lblCustomerCountry.Content.ToString().Trim();
                        }

                        App.TheLastCase.Commit();
                    }
                    Settings.Default.LastVehicleId = App.TheTool.CurrentVehicleId.ToString();
                }

                Settings.Default.Save();

                foreach (Window w in Application.Current.Windows) {
                    if (w != this && w.IsLoaded) {
                        w.Close();
                    }
                }

                //UI thread is waiting for all windows to close.  This thread is
                //responsible for closing the device.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate { 
                    // Because this runs on a pool thread, an exception from closing the tool is
                    // logged here rather than reaching the UI.
                    try {
                        App.TheTool.Close();
                    } catch(Exception ex) {
                        Logging.Log.ErrorException("Failed to close the tool.", ex );
                    }
                });
                Logging.Log.Debug("MainWindow closing normally." );

            }
            catch (Exception ex) {
                // Any failure during close is reported, logged, and ends the application through
                // Shutdown.
                MessageBox.Show("Error in MainWindow_Closing", ex.Message);
                Logging.Log.DebugException("Error in MainWindow_Closing", ex);
                Application.Current.Shutdown();

            }
        }

        private void Instance_FeatureLockChanged(object sender, EventArgs e) {
            // When "engineering" is locked, the access level is RELEASE and the stored release
            // level is "0". When it is unlocked, the access level is DEALER and the release level
            // is "3". The stored system info is read, changed and written back each time.
            bool engineering_mode = FeatureLock.IsLocked("engineering");

            EngineeringModeVisible = engineering_mode ? Visibility.Collapsed : Visibility.Visible;

            /** LOCK THE UNPAID FEATURES **/
            if (!engineering_mode)
            {
                App.TheTool.AccessLevel = (int)Tool.ACCESSLEVEL.DEALER;
                Dictionary<string, string> info = SystemInfo.StoredSysInfo();
                info["VehicleReleaseLevel"] = "3";
                SystemInfo.UpdateSystemInfo(info);
                                
            }
            else
            {
                App.TheTool.AccessLevel = (int)Tool.ACCESSLEVEL.RELEASE;
                Dictionary<string, string> info = SystemInfo.StoredSysInfo();
                info["VehicleReleaseLevel"] = "0";
                SystemInfo.UpdateSystemInfo(info);
                
            }

            // After the first call, every lock change blanks the vehicle and reopens the identify
            // page with the page enabled. The reopen is queued because the lock event may come
            // from another thread.
            if (!_initialFeatureLoad)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _pageIdentify.BlankVehicle();
                    OpenIdentifyPage(true);
                }));
            }
           

            _initialFeatureLoad = false;
        }

        /// <summary>
        /// True only during the constructor's direct call to Instance_FeatureLockChanged.
        /// </summary>
        private bool _initialFeatureLoad = true;

        /// <summary>
        /// The vehicle id handed to the constructor, or 0 when none was given. EnableButtons and
        /// the vehicle-restore paths read it.
        /// </summary>
        int _lastvehicleid;
        string _showButtons;
        string _hideButtons;
    }
}
