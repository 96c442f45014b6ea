/*
 * Runs the last step of an ECU replacement. It asks the dealer web service for reflash
 * authorization, downloads the calibration file unless a local copy exists, decrypts it to a temp
 * file, registers the reflash start, flashes the engine ECU and reports the result back. Each step
 * starts from the callback of the step before: authorization result, download, decrypt,
 * begin-reflash result, DoReflash, flash progress events, end-reflash result. The fields carry
 * state between these callbacks. The callbacks can arrive off the UI thread, so screen updates go
 * through Dispatcher.Invoke. Most failure paths re-enable the host page and add a new
 * ECUReplacementPage0 to the parent Grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.ServiceModel;
using System.IO;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Downloads the new ECU software
    /// </summary>
    public partial class ECUReplacementPage3 : UserControl
    {
        /// <summary>
        /// Signature matches the reflash progress handler so one method can serve both the flash
        /// library's events and the error report from Reflash_Error.
        /// </summary>
        private delegate void SetProgressDel(flashState state, float stateProgress, float overallProgress);
        /// <summary>
        /// The constructor adds ReflashProgress to this delegate, and Reflash_Progress invokes it
        /// on the UI thread. Until that subscription exists the field is null, so invoking it
        /// earlier would throw.
        /// </summary>
        private ECUReplacementPage3.SetProgressDel SetProgress;

        /// <summary>
        /// The host page. Its AbortTests event removes this page, and EnablePage(false) or
        /// EnablePage(true) locks or unlocks it around the web service and flash steps.
        /// </summary>
        private PageTests _pageTests;
        private ECUReplacementController _ecuReplacementController;
        /// <summary>
        /// Each of the three web service workers is created inside a callback, reports back through
        /// an error delegate and a result delegate, and is disposed in Cancel or at the end of its
        /// result handler.
        /// </summary>
        private CheckReflashAuthorizationDealerWebServiceWorker _checkReflashAuthorization;
        private BeginReflashDealerWebServiceWorker _beginReflash;
        private EndReflashDealerWebServiceWorker _endReflash;
        /// <summary>
        /// This is set only when the authorization response is "OK". DownloadSelectedFile does
        /// nothing while it is false.
        /// </summary>
        private bool _authorized;
        /// <summary>
        /// AbortTest and btnAbort_Click set this flag. The callbacks check it and skip their work
        /// once it is set. StartUpdate and OnEndReflashResult clear it.
        /// </summary>
        private bool _aborted;
        private Downloader _downloader;
        /// <summary>
        /// Local path of the encrypted file under UserDataPath\ECUFiles. The file is kept after
        /// use, and a later run reuses it instead of downloading again.
        /// </summary>
        private string _fullpath;
        /// <summary>
        /// Temp file that holds the decrypted image. DecryptFile writes it and DoReflash loads it
        /// into the flash engine.
        /// </summary>
        private string _destpath;
        /// <summary>
        /// Environment.TickCount taken when DoReflash starts. Reflash_Progress subtracts it to log
        /// how long the flash took.
        /// </summary>
        private int _reflashStartTime;
        /// <summary>
        /// Counts the Done and Error events seen since the last Cancel.
        /// </summary>
        private int _cycleCount;
        /// <summary>
        /// The message text that comes with an "OK" authorization response. It is sent as
        /// session_guid in both the begin-reflash call and the end-reflash call.
        /// </summary>
        private string _sessionguid;
        /// <summary>
        /// Captured once at construction from App.TheTool.EngineECU(). Every flash call and event
        /// subscription in this page goes through its Reflash object.
        /// </summary>
        private DealerDiagnosticSystem.Models.ECU.IECU _selectedECU;

        /// <summary>
        /// constructor
        /// </summary>
        public ECUReplacementPage3(ECUReplacementController ecuReplacementController, PageTests pagetests, string username, string password)
        {
            // The theme is selected before InitializeComponent, so the named controls do not exist
            // yet at this point.
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            _pageTests = pagetests;
            // When the host page raises AbortTests, AbortTest sets the abort flag and removes this
            // page from its parent Grid.
            _pageTests.AbortTests += new PageTests.AbortDel(AbortTest);
            _aborted = false;

            _ecuReplacementController = ecuReplacementController;
            _selectedECU = App.TheTool.EngineECU();

            // This must come before any flash event can arrive, because Reflash_Progress invokes
            // SetProgress without a null check.
            SetProgress += new SetProgressDel(ReflashProgress);

            // On a new instance every worker field is still null, so this only resets the fields
            // and the display and re-enables the host page.
            Cancel();
            // The authorization request goes out as soon as the page is built. No user action is
            // needed to start it.
            StartUpdate(username, password);
        }

        /// <summary>
        /// requests reflash authorization from the dealer web service
        /// </summary>
        /// <param name="username">dealer user name</param>
        /// <param name="password">dealer password</param>
        public void StartUpdate(string username, string password)
        {
            // Start tests here
            this.txtDescription.Text = Properties.Resources.UpdatingNewECU;
            // The spinner and the overlay cover the page while authorization is pending. The
            // finally-style code at the end of OnCheckAuthorizationResult hides them again.
            spinner.Visibility = Visibility.Visible;
            rectNoData.Visibility = Visibility.Visible;
            lblNoData.Content = Properties.Resources.PleaseWait;
            lblNoData.Visibility = Visibility.Visible;
            // Clears any earlier abort, so the callbacks of this new request are not skipped.
            _aborted = false;
            // No separate start call is made here. The worker reports back only through the two
            // delegates: OnCheckECUUpdateError on failure and OnCheckAuthorizationResult with the
            // reply.
            _checkReflashAuthorization = new CheckReflashAuthorizationDealerWebServiceWorker(username, password, new OnErrorDel(this.OnCheckECUUpdateError), new CheckReflashAuthorizationDealerWebServiceWorker.OnResultDel(this.OnCheckAuthorizationResult));
        }

        public void AbortTest()
        {
            // The flag is set before unsubscribing and removing the page, so callbacks that are
            // still in flight skip their work when they check _aborted.
            _aborted = true;
            // Removal works with a fresh delegate instance because delegates compare equal when
            // their target and method match. The next line needs Parent to be a Grid, or the cast
            // throws.
            _pageTests.AbortTests -= new PageTests.AbortDel(AbortTest);

            ((Grid)Parent).Children.Remove(this);
        }

        /// <summary>
        /// Resets the page to its idle state. It disposes the workers and the downloader that
        /// exist, clears the paths, the session and the counters, and hides the progress area and
        /// the overlay.
        /// </summary>
        private void Cancel()
        {
            if (_checkReflashAuthorization != null)
                _checkReflashAuthorization.Dispose();
            if (_downloader != null)
            {
                // A failure while disposing the downloader is shown and logged, and the reset
                // carries on with the remaining workers.
                try
                {
                    _downloader.Dispose();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error in Downloader_Closing", ex.Message);
                    Logging.Log.DebugException("Error in Downloader_Closing", ex);
                }
            }

            if (_beginReflash != null)
                _beginReflash.Dispose();
            if (_endReflash != null)
                _endReflash.Dispose();
            txtStep.Text = "";
            _authorized = false;
            _fullpath = "";
            _destpath = "";
            _sessionguid = "";
            stkProgress.Visibility = Visibility.Collapsed;
            prgReflash.Value = 0;
            _reflashStartTime = 0;
            _cycleCount = 0;
            this.txtDescription.Text = "";
            spinner.Visibility = Visibility.Collapsed;
            rectNoData.Visibility = Visibility.Collapsed;
            lblNoData.Visibility = Visibility.Collapsed;
            // The reset leaves the host page unlocked.
            _pageTests.EnablePage(true);
        }

        /// <summary>
        /// Called by the authorization worker when its request fails. Nothing happens once the page
        /// has been aborted.
        /// </summary>
        private void OnCheckECUUpdateError(string errmsg, Exception e)
        {
            try
            {
                if (!_aborted)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (e != null)
                        {
                            // The exact type is compared, so a subclass of
                            // EndpointNotFoundException takes the else branch instead.
                            if (e.GetType() == typeof(EndpointNotFoundException))
                            {
                                // An unreachable endpoint marks the internet as unavailable,
                                // resumes comm checks and, after page 0 is added, opens the
                                // identify page. The other two branches only show the message and
                                // return to page 0.
                                App.Instance.SuspendCommChecks = false;
                                App.Instance.InternetEnabled = false;
                                UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ServerNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                                _pageTests.EnablePage(true);

                                ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                                App.TheMainWindow.OpenIdentifyPage(true);
                            }
                            else
                            {
                                UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ServerNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                                _pageTests.EnablePage(true);

                                ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                            }
                        }
                        else
                        {
                            UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ServerNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            _pageTests.EnablePage(true);

                            ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                // Reached when something inside the dispatcher block throws. The fallback shows
                // the same server message and page 0 outside the dispatcher block.
                Logging.Log.DebugException("Error in OnCheckECUUpdateError.", ex);
                UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ServerNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                _pageTests.EnablePage(true);
                ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
            }
        }

        /// <summary>
        /// Handles the authorization reply on the UI thread. For "OK", responsemsg is the session
        /// id. For any other response it is the reason shown to the user. A null response changes
        /// nothing except hiding the overlay at the end.
        /// </summary>
        private void OnCheckAuthorizationResult(string response, string responsemsg)
        {
            if (!_aborted)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        if (response != null)
                        {
                            // The comparison is ordinal and case-sensitive, so "ok" is treated as
                            // a refusal.
                            if (response.Equals("OK"))
                            {
                                _sessionguid = responsemsg;

                                _authorized = true;
                                // The host page stays locked through the download, the decryption
                                // and the begin-reflash request.
                                _pageTests.EnablePage(false);
                                // disregard this warning as we cannot block comms checks
                                UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ReflashConnectionWarning, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                                // This runs on the UI thread inside the dispatcher call. It either
                                // starts a background download or, when a cached file exists,
                                // decrypts synchronously here.
                                DownloadSelectedFile();
                            }
                            else
                            {
                                // A refusal goes back to ECUReplacementPage2 with the same
                                // controller, not to page 0, so the user can try other
                                // credentials.
                                UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.LoginError + "\n" + responsemsg, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                                _pageTests.EnablePage(true);
                                ((Grid)this.Parent).Children.Add(new ECUReplacementPage2(_ecuReplacementController, _pageTests));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Log.DebugException("Could not get authorization from web service.", ex);
                        UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ReflashAuthorizationServiceUnavailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        _pageTests.EnablePage(true);
                        ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                    }
                    // The overlay is hidden whatever the outcome, including after the catch.
                    spinner.Visibility = Visibility.Collapsed;
                    rectNoData.Visibility = Visibility.Collapsed;
                    lblNoData.Visibility = Visibility.Collapsed;
                }));
            }
        }

        /// <summary>
        /// display what file we are working on
        /// </summary>
        private void DownloadSelectedFile()
        {
            if (_authorized)
            {
                // The trailing separator makes GetDirectoryName return the ECUFiles folder itself.
                // For example, X\ECUFiles\ gives X\ECUFiles, so that is the folder created when it
                // is missing.
                string localfilepath = System.IO.Path.Combine(App.TheConfig.UserDataPath, "ECUFiles\\");

                // local folder does not exist
                if (!Directory.Exists(System.IO.Path.GetDirectoryName(localfilepath)))
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(localfilepath));
                string filename = _ecuReplacementController.ReflashFilename;
                // The check is case-insensitive, so cal.MOT gives ".mot" and becomes cal.bin.
                // ChangeExtension supplies the dot. Any other extension keeps its name unchanged.
                string ext = System.IO.Path.GetExtension(filename).ToLower();
                if (ext.Equals(".mot") || ext.Equals(".kds"))  // Serial or BIT3 file
                {
                    filename = System.IO.Path.ChangeExtension(filename, "bin");
                }
                // Plain concatenation is correct here only because localfilepath already ends with
                // a separator.
                _fullpath = localfilepath + filename;

                // Any existing file with this name is reused as it is. No size or content check is
                // made before decryption.
                if (!File.Exists(_fullpath))
                {
                    stkProgress.Visibility = Visibility.Visible;
                    lblOverallProgress.Content = "";
                    lblReflashStatus.Content = "";
                    // The ECUFilesLocation setting is joined by plain concatenation, so it has to
                    // end with a slash for the URL to be well formed.
                    string srcpath = DealerDiagnosticSystem.Properties.Settings.Default.ECUFilesLocation + "ECUFiles/" + filename;
                    // The downloader writes to _fullpath and reports through three callbacks:
                    // progress, error, and success. Success leads on to DecryptFile.
                    _downloader = new Downloader(srcpath, _fullpath, new Downloader.SetProgressDel(DownloadProgress), new Downloader.OnDownloadErrorDel(OnDownloadError), new Downloader.OnDownloadSuccessDel(OnDownloadSuccess));
                    _downloader.Start();
                }
                else
                {
                    DecryptFile(_fullpath);
                }
            }
        }

        /// <summary>
        /// Called from the downloader's thread. It logs first, then updates the step text and the
        /// bar through the dispatcher.
        /// </summary>
        private void DownloadProgress(Downloader.DownloadState state, float stateProgress)
        {
            Logging.Log.Debug(state.ToString() + ": " + stateProgress.ToString("F0") + "%");
            this.Dispatcher.Invoke(new Action(() =>
            {
                switch (state)
                {
                    case Downloader.DownloadState.InProgress:
                        txtStep.Text = Properties.Resources.DownloadingUpdate;
                        break;
                    case Downloader.DownloadState.Error:
                        txtStep.Text = Properties.Resources.DownloadFailed;
                        break;
                    case Downloader.DownloadState.Done:
                        txtStep.Text = Properties.Resources.DownloadComplete;
                        break;
                }
                // The float is truncated, not rounded, so 99.7 shows as "99%" and sets the bar to
                // 99.
                lblReflashStatus.Content = ((int)stateProgress).ToString() + "%";
                prgReflash.Value = (int)stateProgress;
            }));
        }

        private void OnDownloadError(Downloader sender, Exception e)
        {
            try
            {
                // Comm checks are resumed right away, before the UI shows the error.
                App.Instance.SuspendCommChecks = false;
                // The partial file is deleted so that the File.Exists check in
                // DownloadSelectedFile does not treat it as a cached copy next time.
                File.Delete(_downloader.DestPath);  // remove temp file on error
                this.Dispatcher.Invoke(new Action(() =>
                {
                    txtStep.Text = Properties.Resources.DownloadFailed;
                    if (e != null)
                    {
                        // The failure is told apart by its message text. A message such as "The
                        // remote server returned an error: (404) Not Found." means the calibration
                        // file is missing on the server. Any other exception is treated as the
                        // server being offline and disables the internet flag.
                        if (e.Message.Contains("(404"))
                        {
                            UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.CalFileNotFound, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            _pageTests.EnablePage(true);
                            ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                        }
                        else 
                        {
                            App.Instance.InternetEnabled = false;
                            UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ServerNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            _pageTests.EnablePage(true);
                            ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                            App.TheMainWindow.OpenIdentifyPage(true);
                        }
                    }
                    else
                    {
                        // A null exception gets a separate update-server message and does not
                        // change the internet flag.
                        UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.UpdateServerNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        _pageTests.EnablePage(true);
                        ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                    }
                }));
            }
            catch (Exception ex2)
            {
                Logging.Log.DebugException("Error in OnDownloadError.", ex2);
                _pageTests.EnablePage(true);
                ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
            }
        }

        /// <summary>
        /// Runs on the downloader's callback thread, so DecryptFile and the begin-reflash request
        /// start from there too.
        /// </summary>
        private void OnDownloadSuccess()
        {
            try
            {
                // DecryptFile catches its own errors. This handler only sees exceptions that
                // escape it, for example from its dispatcher call.
                DecryptFile(_fullpath);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in OnDownloadSuccess.", ex);
                this.Dispatcher.Invoke(new Action(() =>
                {
                    txtStep.Text = Properties.Resources.FileDecryptionFailed;
                    UI.Windows.PRIVIVANMessageBox.Show(ex.Message, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    _pageTests.EnablePage(true);
                    ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                }));
            }
        }

        /// <summary>
        /// Does nothing after an abort. Otherwise it decrypts the file into a new temp file, then
        /// sends the begin-reflash request with the vehicle and session details.
        /// </summary>
        private void DecryptFile(string fullpath)
        {
            if (!_aborted)
            {
                try
                {
                    BitLocker bitlocker = BitLocker.Open(Properties.Resources.img, BitLocker.OpenOption.None);
                    // The AES-256 password is read as bytes from the resource container and turned
                    // into text with ASCII. The salt is passed as raw bytes.
                    Encryptor encryptor = new Encryptor(Encryptor.Algorithm.AES, Encryptor.KeySizes.Bits256, Encoding.ASCII.GetString(bitlocker.ReadValue(BitLocker.Slot.EncryptionPassword)), bitlocker.ReadValue(BitLocker.Slot.EncryptionSalt));
                    // GetTempPath ends with a separator, and the random name keeps separate runs
                    // from writing to the same file. The encrypted copy at fullpath stays where it
                    // is.
                    _destpath = System.IO.Path.GetTempPath() + System.IO.Path.GetRandomFileName();
                    encryptor.DecryptFile(fullpath, _destpath);

                    //Begin reflash authorization
                    Dictionary<string, string> parms = new Dictionary<string, string>();
                    // Building the parameters happens inside the same try block, so a missing VIN
                    // entry or a registration failure also ends in the "decryption failed" message
                    // below.
                    parms.Add("vin", App.TheLastCase["VIN"].ToString());	// VIN from module
                    parms.Add("vehicleid", App.TheTool.CurrentVehicleId.ToString());  // VehicleId Guid from web service
                    parms.Add("mfgnum", "");
                    parms.Add("reflashfilesid", "0"); // no longer using this, just pass it for now to keep the same parms across all webservice calls				
                    parms.Add("ecuid", _selectedECU.ECUDBIdentifier.ToString());
                    parms.Add("oldcalibrationid", "BLANK");
                    parms.Add("registration_guid", SystemInfo.SoftwareRegistrationGUID()); // software registration GUID
                    parms.Add("session_guid", _sessionguid); // web service session guid
                    // The begin-reflash result goes to OnBeginReflashResult, which starts the
                    // actual flash only when the service reports success.
                    _beginReflash = new BeginReflashDealerWebServiceWorker(parms, new OnErrorDel(this.OnBeginReflashError), new OnResultDel(this.OnBeginReflashResult));
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("Could not decrypt file.", ex);
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        txtStep.Text = Properties.Resources.FileDecryptionFailed;
                        UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.Error + "  " + ex.Message, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        _pageTests.EnablePage(true);
                        ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                    }));
                }
            }
        }

        /// <summary>
        /// Handles a failed begin-reflash request. An unreachable endpoint also disables the
        /// internet flag and opens the identify page, as in the authorization error handler.
        /// </summary>
        private void OnBeginReflashError(string msg, Exception e)
        {
            if (!_aborted)
            {
                try
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        txtStep.Text = Properties.Resources.ReflashFailed;
                        if (e != null)
                        {
                            // The error text is filled only in the endpoint branch. Elsewhere the
                            // message is ReflashFailed followed by a space.
                            string error = "";
                            if (e.GetType() == typeof(EndpointNotFoundException))
                            {
                                error = Properties.Resources.ServerNotAvailable;
                                App.Instance.SuspendCommChecks = false;
                                App.Instance.InternetEnabled = false;
                                UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ReflashFailed + " " + error, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                                _pageTests.EnablePage(true);

                                ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                                App.TheMainWindow.OpenIdentifyPage(true);
                            }
                            else
                            {
                                UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ReflashFailed + " " + error, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                                _pageTests.EnablePage(true);

                                ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                            }
                        }
                        else
                        {
                            UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ReflashFailed, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            _pageTests.EnablePage(true);

                            ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // Exceptions here are only logged. No page is restored.
                    Logging.Log.DebugException("Error in OnBeginReflashError.", ex);
                }
            }
        }

        /// <summary>
        /// Runs on the worker's thread. When the internet flag is off, the whole body is skipped
        /// and only the worker is disposed.
        /// </summary>
        private void OnBeginReflashResult(bool complete, string errstring)
        {
            if (App.Instance.InternetEnabled)
            {
                if (!_aborted)
                {
                    try
                    {
                        // DoReflash runs on this worker thread, not through the dispatcher. It
                        // sends its own UI updates through Dispatcher.Invoke.
                        if (complete)
                        {
                            // initial connection was established with authorized access
                            // check to see if we can access the site
                            DoReflash();
                        }
                        else
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                txtStep.Text = Properties.Resources.ReflashFailed;
                                UI.Windows.PRIVIVANMessageBox.Show(errstring, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                                ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Log.DebugException("Error in OnBeginReflashResult.", ex);
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            txtStep.Text = Properties.Resources.ReflashFailed;
                            UI.Windows.PRIVIVANMessageBox.Show(ex.Message, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                        }));
                    }
                }
                // The host page is re-enabled after either branch, including after a flash has
                // started.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    _pageTests.EnablePage(true);
                }));
            }
            // The worker is disposed on every path through this method, including when the
            // internet flag is off.
            _beginReflash.Dispose();
        }

        /// <summary>
        /// Attaches the flash event handlers, then either starts a flash or, if one is already
        /// running, aborts it. A second call while a flash is active therefore stops that flash.
        /// </summary>
        private void DoReflash()
        {
            // The handlers are attached before BeginFlash, so the first progress or error event is
            // not missed.
            _selectedECU.Reflash.Error += new ErrorHandler(Reflash_Error);
            _selectedECU.Reflash.Progress += new ProgressHandler(Reflash_Progress);
            _reflashStartTime = Environment.TickCount;

            if (!_selectedECU.Reflash.FlashInProgress)
            {
                // start reflash
                try
                {
                    // 11 April 2012
                    // This if block is needed since the ECM EMS need to stop broadcasting when reflashing TPC
                    if (_selectedECU.ECUDBIdentifier == 41 || _selectedECU.ECUDBIdentifier == 43) //EMS and ECM
                    {
                        // Locked because other threads go through the same ECU list. Units 42 are
                        // told to stop broadcasting while unit 41 or 43 is flashed.
                        // Reflash_Progress starts them again on Done or Error, the catch below when
                        // the flash does not start, btnAbort_Click on abort.
                        lock (App.TheTool.ECUs)
                        {
                            // Null entries in the list are skipped. Only units with identifier 42
                            // receive StopBroadcast.
                            foreach (DealerDiagnosticSystem.Models.ECU.IECU ecu in App.TheTool.ECUs)
                            {
                                if (ecu != null)
                                    if (ecu.ECUDBIdentifier == 42)  // TPC
                                        ecu.StopBroadcast();
                            }
                        }
                    }

                    // The order matters: first the decrypted image is loaded as calibration-only,
                    // then the image is named from the controller's CalName, and only then does
                    // BeginFlash start the run.
                    _selectedECU.Reflash.LoadImgFile(_destpath, FlashType.CalOnly);  // bytebuffer is decrypted
                    _selectedECU.Reflash.SetFlashImage(_ecuReplacementController.CalName, "");
                    _selectedECU.Reflash.BeginFlash();	// start timeout and status reporting
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        _pageTests.EnablePage(true);
                        stkProgress.Visibility = Visibility.Visible;
                        txtStep.Text = Properties.Resources.Reflashing;
                        // Comm checks stay suspended for the whole flash. The error, abort and
                        // end-reflash failure paths set this back to false.
                        App.Instance.SuspendCommChecks = true;
                    }));
                }
                catch (Exception ex)
                {
                    // No flash runs, so the handlers are detached and the TPC units broadcast again.
                    _selectedECU.Reflash.Error -= new ErrorHandler(Reflash_Error);
                    _selectedECU.Reflash.Progress -= new ProgressHandler(Reflash_Progress);
                    StartTPCBroadcasts();
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ReflashCouldNotStart + " " + ex.Message, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        _pageTests.EnablePage(true);
                        App.Instance.SuspendCommChecks = false;
                    }));
                    Logging.Log.DebugException("reflash could not start.", ex);
                }
            }
            else
            {
                // A flash that is already running is aborted, and the handlers are detached.
                // Unlike the abort button, this path does not restart the TPC broadcasts.
                _selectedECU.Reflash.AbortFlash();
                _selectedECU.Reflash.Error -= new ErrorHandler(Reflash_Error);
                _selectedECU.Reflash.Progress -= new ProgressHandler(Reflash_Progress);
                this.Dispatcher.Invoke(new Action(() =>
                {
                    txtStep.Text = Properties.Resources.Abort;
                    _pageTests.EnablePage(true);
                    App.Instance.SuspendCommChecks = false;
                }));
            }
        }

        /// <summary>
        /// Starts the TPC units (42) broadcasting again after unit 41 or 43 was flashed, or when its
        /// flash ends without a Done or Error event.
        /// </summary>
        private void StartTPCBroadcasts()
        {
            // 11 April 2012
            // This if block is needed since the ECM EMS need to stop broadcasting when reflashing TPC
            if (_selectedECU.ECUDBIdentifier == 41 || _selectedECU.ECUDBIdentifier == 43) //EMS and ECM
            {
                // The same lock as in DoReflash, so the stop pass and the start pass over the ECU
                // list cannot overlap. For other ECU identifiers the method does nothing.
                lock (App.TheTool.ECUs)
                {
                    foreach (DealerDiagnosticSystem.Models.ECU.IECU ecu in App.TheTool.ECUs)
                    {
                        if (ecu != null)
                            if (ecu.ECUDBIdentifier == 42)  // TPC
                                ecu.StartBroadcast();
                    }
                }
            }
        }

        /// <summary>
        /// Called by the flash engine, and by Reflash_Error. Done and Error are both treated as the
        /// end of the flash: broadcasts resume and the duration is logged before the display
        /// updates.
        /// </summary>
        private void Reflash_Progress(flashState state, float stateProgress, float overallProgress)
        {
            if (state == flashState.Done || state == flashState.Error)
            {
                StartTPCBroadcasts();
                    
                // For example, a start value of 1000 and a current value of 61000 log "Flash took
                // 60000ms".
                Logging.Log.Debug("Flash took " + Math.Abs(Environment.TickCount - _reflashStartTime) + "ms");
                _cycleCount++;
            }

            // SetProgress runs ReflashProgress on the UI thread, and ReflashProgress makes the
            // end-reflash call for Done and Error.
            this.Dispatcher.Invoke(new Action(() =>
            {
                SetProgress(state, stateProgress, overallProgress);
            }));
        }

        /// <summary>
        /// Runs the error handling on the UI thread. The nested dispatcher calls in
        /// Reflash_Progress and ReflashProgress then run inline, because WPF runs Invoke
        /// synchronously when it is called from the dispatcher's own thread.
        /// </summary>
        private void Reflash_Error(Exception ex, string addMessage)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                App.Instance.SuspendCommChecks = false;
                // A value of 100/100 fills the bar. Through Reflash_Progress the Error state starts
                // the TPC broadcasts again and makes ReflashProgress send the end-reflash call with
                // "FAILED".
                Reflash_Progress(flashState.Error, 100f, 100f);
                // The message box appears after the end-reflash request has already been sent.
                UI.Windows.PRIVIVANMessageBox.Show(ex.Message + " Reflash Failed", UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }));
        }

        /// <summary>
        /// display device's reflash status bar
        /// </summary>
        /// <param name="state"></param>
        /// <param name="stateProgress"></param>
        /// <param name="overallProgress"></param>
        private void ReflashProgress(flashState state, float stateProgress, float overallProgress)
        {
            // Called from Reflash_Progress, also for Reflash_Error, on the UI thread. On Done or
            // Error it reports the final state to the web service.
            Logging.Log.Debug(state.ToString() + ": " + stateProgress.ToString("F0") + "%  Overall: " + overallProgress.ToString("F0") + "%");

            // The overall figure is rounded for the label but truncated for the bar. For example,
            // 42.6 shows "43%" while the bar is set to 42.
            this.Dispatcher.Invoke(new Action(() =>
            {
                lblReflashStatus.Content = state.ToString() + ": " + ((int)stateProgress).ToString() + "%";
                lblOverallProgress.Content = overallProgress.ToString("F0") + "%";
                prgReflash.Value = (int)overallProgress;
                switch (state)
                {
                    case flashState.Done:
                        txtStep.Text = Properties.Resources.ReflashComplete;
                        break;
                    case flashState.Error:
                        txtStep.Text = Properties.Resources.ReflashFailed;
                        break;
                    default:
                        txtStep.Text = Properties.Resources.ReprogrammingInProgress;
                        break;
                }
            }));
            // end connection with authorization entry
            if (state == flashState.Done || state == flashState.Error)
            {
                // For the state value, _aborted takes precedence, then Done, then Error. Only Done
                // and Error reach this block.
                Dictionary<string, string> parms = new Dictionary<string, string>();
                parms.Add("vin", App.TheLastCase["VIN"].ToString());	// VIN from module
                if (_aborted)
                    parms.Add("state", "ABORTED");
                else if (state == flashState.Done)
                    parms.Add("state", "COMPLETED");
                else if (state == flashState.Error)
                    parms.Add("state", "FAILED");
                parms.Add("registration_guid", SystemInfo.SoftwareRegistrationGUID()); // software registration GUID
                parms.Add("reflashfilesid", "0"); // no longer using this, just pass it for now to keep the same parms across all webservice calls				
                parms.Add("session_guid", _sessionguid); // web service session guid
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // The host page stays locked until OnEndReflashResult or OnEndReflashError
                    // unlocks it or moves to another page.
                    _pageTests.EnablePage(false);
                }));
                // The end-reflash reply goes to OnEndReflashResult, which chooses between page 4
                // and page 0.
                _endReflash = new EndReflashDealerWebServiceWorker(parms, new OnErrorDel(this.OnEndReflashError), new OnResultDel(this.OnEndReflashResult));
            }
            // On Done the handlers stay attached. Only Error, abort and a flash that does not start
            // detach them.
            if (state == flashState.Error && _selectedECU != null)
            {
                // Detaching uses fresh delegate instances, which match the ones attached in
                // DoReflash by target and method.
                _selectedECU.Reflash.Error -= new ErrorHandler(Reflash_Error);
                _selectedECU.Reflash.Progress -= new ProgressHandler(Reflash_Progress);
            }
        }

        /// <summary>
        /// Sets _aborted but sends no end-reflash call itself. Because the handlers are detached
        /// here, a later Done or Error event no longer reaches this page, so the comm checks and
        /// the TPC broadcasts are resumed here.
        /// </summary>
        private void btnAbort_Click(object sender, RoutedEventArgs e)
        {
            // abort processing
            _selectedECU.Reflash.AbortFlash();
            // The handlers are detached right after AbortFlash, so later flash events do not
            // update this page or send the end-reflash call.
            _selectedECU.Reflash.Error -= new ErrorHandler(Reflash_Error);
            _selectedECU.Reflash.Progress -= new ProgressHandler(Reflash_Progress);
            // Resumes the TPC units here, because no Done or Error event will reach
            // Reflash_Progress to do it.
            StartTPCBroadcasts();
            // The flag stays set until OnEndReflashResult clears it. Until then the pending
            // callbacks skip their work.
            _aborted = true;
            // end display
            stkProgress.Visibility = Visibility.Collapsed;
            txtStep.Text = Properties.Resources.Abort;
            lblReflashStatus.Content = "";
            lblOverallProgress.Content = "";
            prgReflash.Value = 0;
            _pageTests.EnablePage(true);
            App.Instance.SuspendCommChecks = false;
        }

        /// <summary>
        /// Handles a failed end-reflash request. Comm checks resume in every branch, and an
        /// unreachable endpoint also disables the internet flag and opens the identify page.
        /// </summary>
        private void OnEndReflashError(string msg, Exception e)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    App.Instance.SuspendCommChecks = false;
                    txtStep.Text = Properties.Resources.ReflashFailed;
                    if (e != null)
                    {
                        // As in OnBeginReflashError, the error text is filled only for an
                        // unreachable endpoint.
                        string error = "";
                        if (e.GetType() == typeof(EndpointNotFoundException))
                        {
                            error = Properties.Resources.ServerNotAvailable;
                            App.Instance.InternetEnabled = false;
                            UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ReflashFailed + " " + error, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            _pageTests.EnablePage(true);

                            ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                            App.TheMainWindow.OpenIdentifyPage(true);
                        }
                        else
                        {
                            UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ReflashFailed + " " + error, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            _pageTests.EnablePage(true);

                            ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                        }
                    }
                    else
                    {
                        UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ReflashFailed, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        _pageTests.EnablePage(true);

                        ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                    }
                }));
            }
            catch (Exception ex)
            {
                // Comm checks are resumed here as well, so a failure inside the dispatcher block
                // does not leave them suspended.
                App.Instance.SuspendCommChecks = false;
                Logging.Log.DebugException("Error in OnBeginReflashError.", ex);
            }
        }

        /// <summary>
        /// Handles the end-reflash reply. It moves to page 4 only when the service confirms and the
        /// run was not aborted. The cleanup at the end runs whatever the internet flag says.
        /// </summary>
        private void OnEndReflashResult(bool complete, string errstring)
        {
            if (App.Instance.InternetEnabled)
            {
                try
                {
                    // An aborted run, or a reply that does not confirm success, goes to page 0 and
                    // not to page 4.
                    if (complete && !_aborted)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            // The main window's update-required status is cleared only on this
                            // success path.
                            App.TheMainWindow.ECUUpdateRequired(false);   // flash complete, clear ECU required status in main ui
                            // Parent is null once AbortTest has removed this page, so the next
                            // page is added only while this page is still in its Grid.
                            if(this.Parent!= null)
                                ((Grid)this.Parent).Children.Add(new ECUReplacementPage4(_ecuReplacementController, _pageTests));
                        }));
                    }
                    else
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            App.Instance.SuspendCommChecks = false;
                            txtStep.Text = Properties.Resources.ReflashFailed;
                            _pageTests.EnablePage(true);
                            if (this.Parent != null)
                                ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                        }));
                    }
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("Error in OnEndReflashResult.", ex);
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        App.Instance.SuspendCommChecks = false;
                        txtStep.Text = Properties.Resources.ReflashFailed;
                        UI.Windows.PRIVIVANMessageBox.Show(ex.Message, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        _pageTests.EnablePage(true);
                        if (this.Parent != null)
                            ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                    }));
                }
            }

            // ECUIDFetched is cleared on the engine ECU whatever the outcome, including when the
            // internet flag is off.
            _selectedECU.ECUIDFetched = false;
            // The abort flag is cleared here, so a run started later is not treated as aborted.
            _aborted = false;
            // The end-reflash worker is disposed on every path through this method.
            _endReflash.Dispose();
        }
    }
}
