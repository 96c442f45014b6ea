/*
 * Runs the start-up gate that decides whether the application may open a case, using callbacks
 * from background web-service workers. Loading starts an internet check whose result handler asks
 * for proxy credentials, sends unregistered installs to a login and registration dialog, or starts
 * an update check and an ID check. Update results stamp the last verification time and may launch
 * a downloader, then call Authenticate, which applies offline grace-period rules kept in the
 * stored system-info dictionary. Authenticate then either shows the case buttons or shuts the
 * application down. The handlers share the flags below and App.Instance.InternetEnabled, and wrap
 * UI work in Dispatcher.Invoke.
 */
namespace DealerDiagnosticSystem
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Text;
    using System.Windows;
    using System.Windows.Input;
    using DealerDiagnosticSystem.UI.Windows;

    /// <summary>
    /// Interaction logic for InitialWindow.xaml
    /// </summary>
    public partial class InitialWindow : Window
    {
        /// <summary>
        /// Created on load and again after proxy credentials are saved; its callbacks go to
        /// OnInternetAvailableResult or OnCheckInternetError.
        /// </summary>
        private CheckForInternetWorker _webproxycheck;
        /// <summary>
        /// Created by DoUpdateCheck; reports to OnUpdateAvailableResult or OnCheckUpdateError.
        /// </summary>
        private CheckForUpdateDealerWebServiceWorker _updater;
        /// <summary>
        /// Created by DoUpdateCheck alongside the update worker; its result can close the window on
        /// its own.
        /// </summary>
        private FentanexIdsWebServiceWorker _fentanexidsupdater;
        private CheckReflashAuthorizationDealerWebServiceWorker _initialLoginToRegister;
        /// <summary>
        /// Set once a downloader has been launched, so a later update error does not run
        /// Authenticate.
        /// </summary>
        private bool _updatingsoftware;
        /// <summary>
        /// Set by the Closing handler; ShowButtons tests it so a closing window is not shown again.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Set by the key handler; lets an unregistered start without internet skip the shutdown.
        /// </summary>
        private bool _bypass;
        private LogInDialogBox _logindlg;
        /// <summary>
        /// Cleared only when system info can neither be read nor created; registration paths then
        /// pass a synthesized "no update" result instead of contacting the update service.
        /// </summary>
        private bool _shouldCheckForUpdate = true;

        public InitialWindow()
        {
            // The theme is selected before InitializeComponent, and library and app set-up run
            // before the first log call.
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            PRIVIVAN.DNL2.Core.DNL.InitalizeLibrary();
            App.Instance.InitializeApp();
            Logging.Log.Debug("InitialWindow");
            Title = App.WindowTitle(Title);
            btnLastCase.Content = Properties.Resources.OpenLastCaseSelected;
            btnOpenNewCase.Content = Properties.Resources.OpenNewCase;
            // Only the waiting panel shows until the start-up checks finish; ShowButtons later
            // swaps it for the case buttons.
            stkWaiting.Visibility = Visibility.Visible;
            stkMessage.Visibility = Visibility.Collapsed;
            stkButtons.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Final gate, reached after the update check, after its failure, or directly when offline.
        /// It first writes the installed version into system info. Offline, it measures time since
        /// the last online verification and may block; when allowed it shows the what's-new text
        /// once after an update and calls ShowButtons, otherwise it shuts the application down.
        /// </summary>
        public void Authenticate()
        {
            Dictionary<string, string> sysInfo = SystemInfo.StoredSysInfo();
            sysInfo["SoftwareVersion"] = SystemInfo.SoftwareVersionInstalled();
            SystemInfo.UpdateSystemInfo(sysInfo);

            // Starts true; only the offline branch below can set it to false.
            bool allowed = true;
            if (!App.Instance.InternetEnabled)
            {
                try
                {
                    string lastVerified;
                    string countdownStart;
                    DateTime lastVerifiedTime;
                    DateTime countdownStartTime;
                    TimeSpan elapsed;
                    string lockoutLastChecked;
                    DateTime lockoutLastCheckedTime;

                    // The dictionary indexer throws on a missing key; a missing timestamp is
                    // seeded with the current time, so a first offline run starts with zero
                    // elapsed.
                    try
                    {
                        lastVerified = SystemInfo.StoredSysInfo()["SoftwareLastVerifiedDateTime"];
                    }
                    catch (Exception ex)
                    {
                        Logging.Log.DebugException("Error getting SoftwareLastVerifiedDateTime. " + ex.Message, ex);
                        Dictionary<string, string> info = SystemInfo.StoredSysInfo();
                        info["SoftwareLastVerifiedDateTime"] = DateTime.Now.ToString();
                        SystemInfo.UpdateSystemInfo(info);
                        lastVerified = info["SoftwareLastVerifiedDateTime"];
                    }

                    // A missing countdown key is seeded with an empty string, which the code below
                    // treats as "no countdown started".
                    try
                    {
                        countdownStart = SystemInfo.StoredSysInfo()["softwareStart5DayCountdownDateTime"];
                    }
                    catch (Exception ex)
                    {
                        Logging.Log.DebugException("Error getting softwareStart5DayCountdownDateTime. " + ex.Message, ex);
                        Dictionary<string, string> info = SystemInfo.StoredSysInfo();
                        info["softwareStart5DayCountdownDateTime"] = "";
                        SystemInfo.UpdateSystemInfo(info);
                        countdownStart = info["softwareStart5DayCountdownDateTime"];
                    }

                    // When parsing fails, TryParse leaves DateTime.MinValue, which makes the
                    // elapsed span very large.
                    DateTime.TryParse(lastVerified, out lastVerifiedTime);
                    elapsed = DateTime.Now - lastVerifiedTime;

                    // A negative span means the clock now reads earlier than the last
                    // verification, so the start is refused.
                    if (elapsed.TotalSeconds < 0d)
                    {
                        txtMessage.Text = Properties.Resources.InternetConnectionRequired;
                        allowed = false;
                        PRIVIVANMessageBox.Show(Properties.Resources.InternetConnectionRequired, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    }
                    else if (elapsed.Days > 30)
                    {
                        // Past 30 whole days offline, a five-day countdown begins; the first such
                        // run stamps its start, and later runs keep the stored value.
                        if (countdownStart.Equals(""))
                        {
                            Dictionary<string, string> info = SystemInfo.StoredSysInfo();
                            info["softwareStart5DayCountdownDateTime"] = DateTime.Now.ToString();
                            SystemInfo.UpdateSystemInfo(info);
                            countdownStart = info["softwareStart5DayCountdownDateTime"];
                        }

                        // Remaining days are 5 minus the whole days since the countdown began.
                        // Example: started 3 days 10 hours ago gives Days 3 and shows 2; started 4
                        // days ago shows 1; 5 or more days gives 0 or less and blocks.
                        DateTime.TryParse(countdownStart, out countdownStartTime);
                        TimeSpan countdownElapsed = DateTime.Now - countdownStartTime;
                        txtDaysSinceVerification.Visibility = Visibility.Visible;

                        // Exactly one day left uses the singular text; allowed keeps its initial
                        // true here.
                        if (5 - countdownElapsed.Days == 1)
                        {
                            txtDaysSinceVerification.Text = (5 - countdownElapsed.Days) + " " + Properties.Resources.DayToConnectToInternet;
                        }
                        else if (5 - countdownElapsed.Days < 1)
                        {
                            // Zero or fewer days left: the countdown has run out, so the start is
                            // refused.
                            txtDaysSinceVerification.Text = (5 - countdownElapsed.Days) + " " + Properties.Resources.DaysToConnectToInternet;
                            txtMessage.Text = Properties.Resources.InternetConnectionRequired;
                            allowed = false;
                            PRIVIVANMessageBox.Show(Properties.Resources.InternetConnectionRequired, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        }
                        else
                        {
                            txtDaysSinceVerification.Text = (5 - countdownElapsed.Days) + " " + Properties.Resources.DaysToConnectToInternet;
                            // A faded logo marks a run that is allowed only inside the countdown.
                            imgLogo.Opacity = 0.05;
                            allowed = true;
                        }
                    }
                    else if (elapsed.Days > 1)
                    {
                        // Between 2 and 30 whole days the count is shown and the start is still
                        // allowed. Example: 45 hours gives Days 1 and falls to the final branch
                        // with no notice.
                        txtDaysSinceVerification.Visibility = Visibility.Visible;
                        txtDaysSinceVerification.Text = Properties.Resources.DaysSinceVerification + ": " + elapsed.Days;
                        imgLogo.Opacity = 0.05;
                        allowed = true;
                    }
                    else
                    {
                        allowed = true;
                    }

                    try
                    {
                        // Both keys are read so that if either is missing the indexer throws and
                        // the catch seeds them together.
                        Dictionary<string, string> info = SystemInfo.StoredSysInfo();
                        lockoutLastChecked = info["SoftwareLockoutLastCheckedDateTime"];
                        string timeReversed = info["SoftwareLockoutTimeReversed"];
                    }
                    catch (Exception ex)
                    {
                        Logging.Log.DebugException("Error getting SoftwareLastVerifiedDateTime. " + ex.Message, ex);
                        Dictionary<string, string> info = SystemInfo.StoredSysInfo();
                        info["SoftwareLockoutLastCheckedDateTime"] = DateTime.Now.ToString();
                        info["SoftwareLockoutTimeReversed"] = "false";
                        SystemInfo.UpdateSystemInfo(info);
                        lockoutLastChecked = info["SoftwareLockoutLastCheckedDateTime"];
                    }

                    // The lockout check compares now with the time stamped on the previous offline
                    // run, not with the verification time.
                    DateTime.TryParse(lockoutLastChecked, out lockoutLastCheckedTime);
                    elapsed = DateTime.Now - lockoutLastCheckedTime;
                    // A clock more than one second behind the previous check stores the reversal
                    // flag as "true"; no offline path clears it, only a start with InternetEnabled
                    // true in the else branch below.
                    if (elapsed.TotalSeconds < -1d)
                    {
                        Dictionary<string, string> info = SystemInfo.StoredSysInfo();
                        info["SoftwareLockoutTimeReversed"] = "true";
                        SystemInfo.UpdateSystemInfo(info);
                    }

                    Dictionary<string, string> lockoutInfo = SystemInfo.StoredSysInfo();
                    // Once the flag is set, every offline start is refused and the countdown text
                    // is hidden.
                    if (lockoutInfo["SoftwareLockoutTimeReversed"].Equals("true"))
                    {
                        txtMessage.Text = Properties.Resources.InternetConnectionRequired;
                        txtDaysSinceVerification.Visibility = Visibility.Collapsed;
                        allowed = false;
                    }
                    // Restamped on every offline run, so the next run measures from this moment.
                    lockoutInfo["SoftwareLockoutLastCheckedDateTime"] = DateTime.Now.ToString();
                    SystemInfo.UpdateSystemInfo(lockoutInfo);
                }
                catch (Exception ex)
                {
                    // Any other failure in the offline checks refuses the start.
                    Logging.Log.DebugException("Error getting SoftwareLastVerifiedDateTime. " + ex.Message, ex);
                    txtMessage.Text = Properties.Resources.ErrorGettingVerificationTime;
                    allowed = false;
                }
            }
            else
            {
                // Online starts clear the reversal flag and restamp the check time.
                Dictionary<string, string> info = SystemInfo.StoredSysInfo();
                info["SoftwareLockoutTimeReversed"] = "false";
                info["SoftwareLockoutLastCheckedDateTime"] = DateTime.Now.ToString();
                SystemInfo.UpdateSystemInfo(info);
            }

            if (allowed)
            {
                // Shown once: the flag is cleared after the message, and an empty message skips
                // the box.
                if (App.Instance.UpdateJustOccurred)
                {
                    App.Log.Debug("Showing What's New");
                    if (!Properties.Resources.WhatsNewMessage.Equals(string.Empty))
                    {
                        PRIVIVANMessageBox.Show(Properties.Resources.WhatsNewMessage, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    }
                    App.Instance.UpdateJustOccurred = false;
                    App.Log.Debug("Done showing What's New");
                }
                ShowButtons();
                return;
            }

            // Reached only when not allowed.
            Dispatcher.Invoke(new Action(() =>
            {
                Application.Current.Shutdown();
            }));
        }

        /// <summary>
        /// Starts the whole start-up chain; everything after this is driven by the worker
        /// callbacks.
        /// </summary>
        private void InitialWindow_Loaded(object sender, RoutedEventArgs e)
        {
            lblStatus.Content = Properties.Resources.CheckingWebServerConnectivity;
            _webproxycheck = new CheckForInternetWorker(new OnErrorDel(OnCheckInternetError), new CheckForInternetWorker.OnResultDel(OnInternetAvailableResult));
        }

        /// <summary>
        /// Skips the choice screen when there is no last case and no offline notice is showing,
        /// opening a new case directly; otherwise shows the buttons, hiding "last case" when none
        /// is stored.
        /// </summary>
        private void ShowButtons()
        {
            if (_closing)
            {
                return;
            }

            // An offline notice keeps the buttons screen so the day count stays visible before a
            // case opens.
            if (Properties.Settings.Default.LastVehicleId.Equals("") && txtDaysSinceVerification.Visibility != Visibility.Visible)
            {
                OpenNewCase();
                return;
            }

            Dispatcher.Invoke(new Action(() =>
            {
                // Checked again inside the dispatched action as well.
                if (_closing)
                {
                    return;
                }
                // Exceptions while showing the buttons are ignored.
                try
                {
                    Show();
                    stkWaiting.Visibility = Visibility.Collapsed;
                    stkButtons.Visibility = Visibility.Visible;
                    if (Properties.Settings.Default.LastVehicleId.Equals(""))
                    {
                        btnLastCase.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        btnLastCase.Focus();
                    }
                }
                catch
                {
                }
            }));
        }

        /// <summary>
        /// Starts both workers together; their results arrive independently, so the ID check can
        /// close the window whatever the update result is.
        /// </summary>
        public void DoUpdateCheck()
        {
            lblStatus.Content = Properties.Resources.CheckingForUpdate;
            _updater = new CheckForUpdateDealerWebServiceWorker(new OnErrorDel(OnCheckUpdateError), new CheckForUpdateDealerWebServiceWorker.OnResultDel(OnUpdateAvailableResult));
            _fentanexidsupdater = new FentanexIdsWebServiceWorker(new OnErrorDel(OnFentanexIdsError), new FentanexIdsWebServiceWorker.OnResultDel(OnFentanexIdsResult));
        }

        /// <summary>
        /// Passed to each login dialog as its callback. It hides the login buttons, shows the
        /// spinner and records the user on App before the authorization worker reports to
        /// OnCheckAuthorizationResult.
        /// </summary>
        public void InitialLoginToRegister(string username, string password)
        {
            stkButtonsLogin.Visibility = Visibility.Collapsed;
            spinner.Visibility = Visibility.Visible;
            App.Instance.InitialLoginUser = username;
            _initialLoginToRegister = new CheckReflashAuthorizationDealerWebServiceWorker(username, password, new OnErrorDel(OnCheckAuthorizationError), new CheckReflashAuthorizationDealerWebServiceWorker.OnResultDel(OnCheckAuthorizationResult));
        }

        /// <summary>
        /// "OK" opens the registration dialog and then continues to the update check; any other
        /// non-null reply restores the login buttons for another try; a null reply or an exception
        /// shuts down.
        /// </summary>
        private void OnCheckAuthorizationResult(string response, string responsemsg)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    if (response != null)
                    {
                        if (response.Equals("OK"))
                        {
                            lblStatus.Content = Properties.Resources.Registering;
                            Logging.Log.Debug("registering");
                            RegisterDialogBox registerDialog = new RegisterDialogBox();
                            bool? result = registerDialog.ShowDialog();
                            // Only an explicit false result cancels registration and ends the
                            // application.
                            if (result == false)
                            {
                                Logging.Log.Debug("registering cancelled, shutting down");
                                Application.Current.Shutdown();
                                return;
                            }

                            if (_shouldCheckForUpdate)
                            {
                                Logging.Log.Debug("checking for update");
                                DoUpdateCheck();
                            }
                            else
                            {
                                Logging.Log.Debug("not checking for update");
                                // Empty strings are passed rather than null because
                                // OnUpdateAvailableResult calls Contains and Equals on those
                                // arguments; with updateavailable false the null URL is never read
                                // and the call goes straight to Authenticate.
                                OnUpdateAvailableResult(false, null, null, "", "", "");
                            }
                        }
                        else
                        {
                            PRIVIVANMessageBox.Show(Properties.Resources.LoginError, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            stkButtonsLogin.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        PRIVIVANMessageBox.Show(Properties.Resources.LoginError, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        Application.Current.Shutdown();
                    }
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("Could not get authorization from web service.", ex);
                    PRIVIVANMessageBox.Show(Properties.Resources.LoginError, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    Application.Current.Shutdown();
                }
            }));
        }

        /// <summary>
        /// Without a reachable authorization service registration cannot go on, so the user is told
        /// and the application exits.
        /// </summary>
        private void OnCheckAuthorizationError(string errmsg, Exception e)
        {
            try
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.InternetAccessRequiredToRegister, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    Application.Current.Shutdown();
                }));
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in OnCheckAuthorizationError.", ex);
            }
        }

        private void RegisterSoftware()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                lblStatus.Content = Properties.Resources.Registering;
                Logging.Log.Debug("registering");
                RegisterDialogBox registerDialog = new RegisterDialogBox();
                bool? result = registerDialog.ShowDialog();
                if (result == false)
                {
                    Logging.Log.Debug("registering cancelled, shutting down");
                    Application.Current.Shutdown();
                    return;
                }

                if (_shouldCheckForUpdate)
                {
                    Logging.Log.Debug("checking for update");
                    DoUpdateCheck();
                    return;
                }

                Logging.Log.Debug("not checking for update");
                OnUpdateAvailableResult(false, null, null, "", "", "");
            }));
        }

        /// <summary>
        /// Shows the failure text with the worker's message and runs the start-up gate.
        /// </summary>
        private void OnCheckInternetError(string errmsg, Exception e)
        {
            Logging.Log.Debug("OnCheckInternetError");
            try
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.InternetNotAvailable + " " + errmsg, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    Authenticate();
                }));
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in OnCheckInternetError.", ex);
            }
            App.Instance.InternetEnabled = false;
        }

        private void OnCheckUpdateError(string errmsg, Exception e)
        {
            // Set before the dispatched action so Authenticate applies the offline grace-period
            // rules.
            App.Instance.InternetEnabled = false;
            try
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    if (e != null)
                    {
                        Logging.Log.Debug("OnCheckUpdateError " + errmsg + ", " + e.Message);
                    }
                    else
                    {
                        Logging.Log.Debug("OnCheckUpdateError " + errmsg);
                    }

                    PRIVIVANMessageBox.Show(Properties.Resources.UpdateServerNotAvailable, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    // Once a download has started, the downloader owns the flow and the gate is
                    // not run.
                    if (_updatingsoftware)
                    {
                        return;
                    }
                    Authenticate();
                }));
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in OnCheckUpdateError.", ex);
            }
        }

        /// <summary>
        /// Errors from the ID check are only logged; the start continues through the update path.
        /// </summary>
        private void OnFentanexIdsError(string errmsg, Exception e)
        {
            try
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    if (e != null)
                    {
                        Logging.Log.Debug("OnFentanexIdsError " + errmsg + ", " + e.Message);
                        return;
                    }
                    Logging.Log.Debug("OnFentanexIdsError " + errmsg);
                }));
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in OnFentanexIdsError.", ex);
            }
        }

        /// <summary>
        /// Central branch point after the connectivity check. Proxy credential requests are handled
        /// first; then system info is read or created, and the result is sent to login, to the
        /// update check, or to Authenticate depending on connectivity and registration.
        /// </summary>
        private void OnInternetAvailableResult(bool internetavailable, bool needcredentials, string errstring)
        {
            Logging.Log.Debug("OnInternetAvailableResult");
            Dictionary<string, string> sysInfo;

            if (needcredentials)
            {
                Logging.Log.Debug("needcredentials");
                bool cancelled = false;
                // Key material read from the locker opened on the embedded image resource sets up
                // an AES 256-bit encryptor for the stored proxy credentials.
                using (BitLocker locker = BitLocker.Open(Properties.Resources.img, BitLocker.OpenOption.None))
                {
                    using (Encryptor enc = new Encryptor(Encryptor.Algorithm.AES, Encryptor.KeySizes.Bits256, Encoding.ASCII.GetString(locker.ReadValue(BitLocker.Slot.EncryptionPassword)), locker.ReadValue(BitLocker.Slot.EncryptionSalt)))
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            WebProxyCredentialsDialogBox credentialsDialog = new WebProxyCredentialsDialogBox();
                            string proxyUser = Properties.Settings.Default.ProxyUser;
                            string proxyPass = Properties.Settings.Default.ProxyPass;
                            // If decryption throws, the stored values are put in the dialog as
                            // they are.
                            try
                            {
                                credentialsDialog.txtUsername.Text = enc.Decrypt(proxyUser);
                                credentialsDialog.txtPassword.Password = enc.Decrypt(proxyPass);
                            }
                            catch
                            {
                                credentialsDialog.txtUsername.Text = proxyUser;
                                credentialsDialog.txtPassword.Password = proxyPass;
                            }

                            bool? result = credentialsDialog.ShowDialog();
                            if (result == false)
                            {
                                cancelled = true;
                                return;
                            }

                            // Confirmed credentials are encrypted, saved, and a fresh internet
                            // check is started with them.
                            Properties.Settings.Default["ProxyUser"] = enc.Encrypt(credentialsDialog.txtUsername.Text);
                            Properties.Settings.Default["ProxyPass"] = enc.Encrypt(credentialsDialog.txtPassword.Password);
                            Properties.Settings.Default.Save();
                            Logging.Log.Debug("retry");
                            _webproxycheck = new CheckForInternetWorker(new OnErrorDel(OnCheckInternetError), new CheckForInternetWorker.OnResultDel(OnInternetAvailableResult));
                        }));
                    }
                }

                // When the dialog was confirmed the retried worker takes over, so this call stops;
                // only a cancel falls through using the original result.
                if (!cancelled)
                {
                    return;
                }
            }

            _shouldCheckForUpdate = true;
            bool newsysinfo = false;
            sysInfo = null;
            try
            {
                // A read that throws leaves sysInfo null, which is treated as a new install.
                sysInfo = SystemInfo.StoredSysInfo();
            }
            catch
            {
            }

            if (sysInfo == null)
            {
                // New system info forces the registration path below even when Registered reports
                // true.
                newsysinfo = true;
                App.Log.Debug("No SystemInfo found.  Creating...");
                try
                {
                    SystemInfo.InitializeSystemInfo();
                }
                catch (Exception ex)
                {
                    App.Log.DebugException("Error getting system info.", ex);
                }

                try
                {
                    sysInfo = SystemInfo.StoredSysInfo();
                }
                catch
                {
                }

                if (sysInfo == null)
                {
                    _shouldCheckForUpdate = false;
                }
            }

            Logging.Log.Debug("internetavailable =" + internetavailable.ToString());
            if (internetavailable)
            {
                App.Instance.InternetEnabled = true;
                try
                {
                    Logging.Log.Debug("Current Software Version = " + SystemInfo.SoftwareVersionInstalled());
                    // The non-short-circuit | still calls Registered when newsysinfo is already
                    // true.
                    if (!SystemInfo.Registered() | newsysinfo)
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            stkWaiting.Visibility = Visibility.Collapsed;
                            stkButtonsLogin.Visibility = Visibility.Visible;
                            // The login dialog gets InitialLoginToRegister as its callback.
                            _logindlg = new LogInDialogBox(new Action<string, string>(InitialLoginToRegister), false);
                        }));
                    }
                    else if (_shouldCheckForUpdate)
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            Logging.Log.Debug("registered, checking for update");
                            DoUpdateCheck();
                        }));
                    }
                    else
                    {
                        Logging.Log.Debug("registered, not checking for update");
                        // System info could not be created, so the update service is skipped with
                        // a synthesized empty result.
                        OnUpdateAvailableResult(false, null, null, "", "", "");
                    }
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("Error checking registration.", ex);
                    Dispatcher.Invoke(new Action(() =>
                    {
                        MessageBox.Show("Error checking registration - " + ex.Message);
                        Application.Current.Shutdown();
                    }));
                }
            }
            else
            {
                Logging.Log.Debug("no internet available");
                App.Instance.InternetEnabled = false;
                Dispatcher.Invoke(new Action(() =>
                {
                    // Without internet, an unregistered or new install cannot go on unless the
                    // bypass flag is set; then this handler does nothing more.
                    if (!SystemInfo.Registered() | newsysinfo)
                    {
                        Logging.Log.Debug("not registered, quitting");
                        PRIVIVANMessageBox.Show(Properties.Resources.InternetNotAvailableProductNotRegistered, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        if (!_bypass)
                        {
                            Application.Current.Shutdown();
                            return;
                        }
                    }
                    else
                    {
                        Logging.Log.Debug("registered, ok to continue");
                        PRIVIVANMessageBox.Show(Properties.Resources.InternetNotAvailable, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        // A registered install without internet falls back to the offline
                        // grace-period rules.
                        Authenticate();
                    }
                }));
            }
        }

        /// <summary>
        /// Handles the update service reply. The first check ignores the reply when offline.
        /// eng_mode_off containing "true" deletes the feature-lock file and reloads it. An errortag
        /// containing "8" closes the window, and one equal to "7" asks for login again: "78"
        /// closes, "7" asks for login. Any other reply stamps verification, then offers or forces
        /// an update or continues to Authenticate.
        /// </summary>
        private void OnUpdateAvailableResult(bool updateavailable, string latestversion, string latestversionurl, string errortag, string eng_mode_off, string force_update)
        {
            Logging.Log.Debug("OnUpdateAvailableResult");
            if (!App.Instance.InternetEnabled)
            {
                Logging.Log.Debug("no internet.");
                return;
            }

            if (eng_mode_off.Contains("true"))
            {
                Logging.Log.Debug("Delete the featurelock file");
                try
                {
                    // Failures deleting or rereading the feature lock are logged and the rest of
                    // the reply is still handled.
                    File.Delete(App.Configuration.FeatureLockFile);
                    App.TheTool.ReadFeatureLock();
                }
                catch (Exception ex)
                {
                    Logging.Log.ErrorException("Failed to disable engineering mode. ", ex);
                }
            }

            if (errortag.Contains("8"))
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    stkWaiting.Visibility = Visibility.Collapsed;
                    Logging.Log.Debug("disallowed");
                    PRIVIVANMessageBox.Show(Properties.Resources.DisallowedMessage, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    Close();
                }));
                return;
            }

            if (errortag.Equals("7"))
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    stkWaiting.Visibility = Visibility.Collapsed;
                    stkButtonsLogin.Visibility = Visibility.Visible;
                    _logindlg = new LogInDialogBox(new Action<string, string>(InitialLoginToRegister), false);
                }));
                return;
            }

            try
            {
                Dictionary<string, string> sysInfo = SystemInfo.StoredSysInfo();
                // A successful reply restarts the offline window: verification is stamped now and
                // the countdown is cleared, so a later lapse past 30 days starts a fresh five
                // days.
                sysInfo["SoftwareLastVerifiedDateTime"] = DateTime.Now.ToString();
                sysInfo["softwareStart5DayCountdownDateTime"] = "";
                SystemInfo.UpdateSystemInfo(sysInfo);

                // An update flagged as available but with an empty URL takes the else branch and
                // continues as if no update exists.
                if (updateavailable && !latestversionurl.Equals(""))
                {
                    if (!latestversionurl.Equals(""))
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            stkWaiting.Visibility = Visibility.Collapsed;
                            // force_update equal to "1" downloads without asking; otherwise the
                            // user is asked and a decline continues to Authenticate.
                            if (force_update.Equals("1"))
                            {
                                Logging.Log.Debug("downloading update");
                                LaunchDownloader(latestversionurl, latestversion, true);
                                _updatingsoftware = true;
                                return;
                            }

                            if (PRIVIVANMessageBox.Show(Properties.Resources.NewVersionAvailable, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.No, false) == PRIVIVANMessageBox.PRIVIVANMessageBoxResult.Yes)
                            {
                                Logging.Log.Debug("downloading update");
                                LaunchDownloader(latestversionurl, latestversion, false);
                                _updatingsoftware = true;
                                return;
                            }

                            Logging.Log.Debug("declined update");
                            Authenticate();
                        }));
                    }
                }
                else
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        Logging.Log.Debug("no update available, continuing");
                        Authenticate();
                    }));
                }
            }
            catch (Exception ex)
            {
                // Problems reading or writing system info here do not block; the gate still runs.
                Logging.Log.DebugException("Error in OnUpdateAvailableResult", ex);
                Dispatcher.Invoke(new Action(() =>
                {
                    Logging.Log.Debug("error reading sysinfo in OnUpdateAvailableResult, continuing");
                    Authenticate();
                }));
            }
        }

        /// <summary>
        /// Any non-empty tag is shown to the user as the message text and closes the window; an
        /// empty tag lets the start continue through the update path.
        /// </summary>
        private void OnFentanexIdsResult(string errortag)
        {
            Logging.Log.Debug("OnFentanexIdsResult");
            if (!App.Instance.InternetEnabled)
            {
                Logging.Log.Debug("no internet.");
                return;
            }

            if (errortag.Length > 0)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    stkWaiting.Visibility = Visibility.Collapsed;
                    PRIVIVANMessageBox.Show(errortag, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    Close();
                }));
            }
        }

        /// <summary>
        /// Reuses an existing main window or creates one with id 0, then closes this window, which
        /// runs the Closing handler and closes App.TheTool.
        /// </summary>
        private void OpenNewCase()
        {
            if (App.TheMainWindow == null)
            {
                MainWindow mainWindow = new MainWindow(0);
                App.TheMainWindow = mainWindow;
                mainWindow.Show();
            }
            else
            {
                App.TheMainWindow.Show();
            }
            Close();
        }

        /// <summary>
        /// Shows a downloader window, given this window and the force flag, and starts its download
        /// and run.
        /// </summary>
        private void LaunchDownloader(string downloadurl, string version, bool force)
        {
            Logging.Log.Trace("Downloading " + downloadurl);
            DownloaderWindow downloader = new DownloaderWindow(downloadurl, version, this, force);
            downloader.Show();
            downloader.DownloadAndRun();
        }

        private void btnOpenNewCase_Click(object sender, RoutedEventArgs e)
        {
            OpenNewCase();
        }

        /// <summary>
        /// A dialog that is still visible is shown again; otherwise a new login dialog is created.
        /// </summary>
        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            if (_logindlg != null)
            {
                if (_logindlg.IsVisible)
                {
                    _logindlg.Show();
                    return;
                }
                _logindlg = new LogInDialogBox(new Action<string, string>(InitialLoginToRegister), false);
                return;
            }
            _logindlg = new LogInDialogBox(new Action<string, string>(InitialLoginToRegister), false);
        }

        /// <summary>
        /// The 2 key pressed with any modifier hides the login buttons, sets the bypass flag and
        /// shows the case buttons.
        /// </summary>
        private void KeyCheck(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.D2 && Keyboard.Modifiers != ModifierKeys.None)
            {
                stkButtonsLogin.Visibility = Visibility.Collapsed;
                _bypass = true;
                ShowButtons();
            }
        }

        private void btnLastCaseSelected_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int lastVehicleId;
                // A non-numeric stored id parses to 0, the same id a new case uses.
                int.TryParse(Properties.Settings.Default.LastVehicleId, out lastVehicleId);
                Logging.Log.Trace("Launching MainWindow with lastvehicleid=" + lastVehicleId.ToString());
                MainWindow mainWindow = new MainWindow(lastVehicleId);
                App.TheMainWindow = mainWindow;
                mainWindow.Show();
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error, could not open last case.");
                Logging.Log.DebugException("Error on InitialWindow.xaml.cs, btnLastCaseSelected_Click", ex);
                OpenNewCase();
            }
        }

        /// <summary>
        /// Sets _closing so later ShowButtons calls do nothing, then closes the tool; errors are
        /// shown and logged, and closing is not cancelled.
        /// </summary>
        private void InitialWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                _closing = true;
                App.TheTool.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error in InitialWindow_Closing", ex.Message);
                Logging.Log.DebugException("Error in InitialWindow_Closing", ex);
            }
        }
    }
}
