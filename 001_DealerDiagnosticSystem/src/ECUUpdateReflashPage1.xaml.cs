/*
 * Reflashes the controller's unit in stages. Start saves the file and calibration names on the
 * controller and opens a log-in dialog. The credentials go to
 * CheckReflashAuthorizationDealerWebServiceWorker, and only an "OK" response starts DoReflash.
 * DoReflash hooks the unit's Error and Progress events, loads the image, sets the calibration and
 * begins the flash with communication checks suspended; EndReflash undoes each of these. Callbacks
 * from the worker and the reflash go through the page's dispatcher before touching controls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DealerDiagnosticSystem.UI.Windows;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Reflashes the controller's unit with a file chosen here, once the dealer web service has
    /// authorized the user's log-in (the same check as an ECU update). Shown after the report of
    /// the enhanced reflash, and by the Reflash page for its unit (then the controller has no page).
    /// </summary>
    public partial class ECUUpdateReflashPage1 : UserControl
    {
        private ECUUpdateReflashController _ecuUpdateReflashController;
        private CheckReflashAuthorizationDealerWebServiceWorker _checkReflashAuthorization;
        private bool _reflashing;

        public bool ReflashInProgress
        {
            get { return _reflashing; }
        }

        public ECUUpdateReflashPage1(ECUUpdateReflashController ecuUpdateReflashController)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();

            _ecuUpdateReflashController = ecuUpdateReflashController;
            _ecuUpdateReflashController.setProcedureState(1);
            lblECU.Content = _ecuUpdateReflashController.SelectedECU.ToString();
            txtReflashFilename.Text = _ecuUpdateReflashController.ReflashFilename;
            // A calibration name already kept on the controller takes precedence; otherwise the
            // unit's own Reflash.CalName is shown.
            txtCalName.Text = _ecuUpdateReflashController.CalName ?? _ecuUpdateReflashController.SelectedECU.Reflash.CalName;
            // Start needs a file name, so a name saved on the controller enables it as soon as the
            // page is built.
            btnStart.IsEnabled = !String.IsNullOrEmpty(txtReflashFilename.Text);
        }

        private void btnSelectFile_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            // ShowDialog returns bool?, so comparing with true excludes both a cancelled dialog
            // (false) and null.
            if (dialog.ShowDialog() == true)
            {
                txtReflashFilename.Text = dialog.FileName;
                btnStart.IsEnabled = true;
            }
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // While a flash runs, further clicks do nothing.
            if (_reflashing)
                return;
            _ecuUpdateReflashController.ReflashFilename = txtReflashFilename.Text;
            // The trimmed text replaces any earlier calibration name, even when it is empty.
            _ecuUpdateReflashController.CalName = txtCalName.Text.Trim();
            // The dialog is given AuthorizeReflash as the callback for the entered credentials;
            // the dialog instance itself is not kept.
            new LogInDialogBox(AuthorizeReflash, true);
        }

        private void AuthorizeReflash(string username, string password)
        {
            EnablePage(false);
            txtStep.Text = Properties.Resources.PleaseWait;
            // The worker starts the check as it is built; its error and result callbacks decide
            // whether the flash begins.
            _checkReflashAuthorization = new CheckReflashAuthorizationDealerWebServiceWorker(username, password, OnCheckAuthorizationError, OnCheckAuthorizationResult);
        }

        private void OnCheckAuthorizationError(string errmsg, Exception e)
        {
            // The service's message goes only to the log, while the user sees the generic
            // unavailable text; the page is re-enabled so Start can be tried again.
            Logging.Log.DebugException("Could not get authorization from web service. " + errmsg, e);
            this.Dispatcher.Invoke(new Action(() =>
            {
                txtStep.Text = "";
                EnablePage(true);
                PRIVIVANMessageBox.Show(Properties.Resources.ReflashAuthorizationServiceUnavailable, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }));
        }

        private void OnCheckAuthorizationResult(string response, string responsemsg)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Anything but exactly "OK", including null, counts as a failed log-in; the
                // comparison is case-sensitive, so "ok" also fails.
                if (response == null || !response.Equals("OK"))
                {
                    txtStep.Text = "";
                    EnablePage(true);
                    PRIVIVANMessageBox.Show(Properties.Resources.LoginError, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    return;
                }
                // The connection warning is shown first, and then DoReflash begins the flash.
                PRIVIVANMessageBox.Show(Properties.Resources.ReflashConnectionWarning, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                DoReflash();
            }));
        }

        private void DoReflash()
        {
            IReflash reflash = _ecuUpdateReflashController.SelectedECU.Reflash;
            // EndReflash detaches both handlers, so each start must be matched by one EndReflash,
            // or the handlers would stay attached to the unit's Reflash for the next flash.
            reflash.Error += Reflash_Error;
            reflash.Progress += Reflash_Progress;
            try
            {
                reflash.LoadImgFile(_ecuUpdateReflashController.ReflashFilename, FlashType.AppAndCal);
                reflash.SetFlashImage(_ecuUpdateReflashController.CalName, "");
                // The flag and the comm-check suspension are set only after the image is loaded
                // and the calibration set, so a bad file fails before they change; EndReflash in
                // the catch clears them either way.
                _reflashing = true;
                App.Instance.SuspendCommChecks = true;
                txtStep.Text = Properties.Resources.Reflashing;
                reflash.BeginFlash();
            }
            catch (Exception e)
            {
                Logging.Log.DebugException("reflash could not start.", e);
                // Any exception from loading, setting the image or BeginFlash is logged, the
                // handlers and flags are undone, and its message is added to the user's error.
                EndReflash();
                PRIVIVANMessageBox.Show(Properties.Resources.ReflashCouldNotStart + " " + e.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void EndReflash()
        {
            IReflash reflash = _ecuUpdateReflashController.SelectedECU.Reflash;
            reflash.Error -= Reflash_Error;
            reflash.Progress -= Reflash_Progress;
            _reflashing = false;
            App.Instance.SuspendCommChecks = false;
            EnablePage(true);
        }

        private void Reflash_Progress(flashState state, float stateProgress, float overallProgress)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                // The state percent is truncated by the int cast while the overall label rounds
                // with F0; for example 99.7 shows as "99%" for the state and "100%" overall.
                lblReflashStatus.Content = state.ToString() + ": " + ((int)stateProgress).ToString() + "%";
                lblOverallProgress.Content = overallProgress.ToString("F0") + "%";
                prgReflash.Value = (int)overallProgress;
                // Done and Error are the only states that end the reflash and re-enable the page;
                // every other state only updates the display.
                if (state == flashState.Done)
                {
                    txtStep.Text = Properties.Resources.ReflashComplete;
                    EndReflash();
                }
                else if (state == flashState.Error)
                {
                    txtStep.Text = Properties.Resources.ReflashFailed;
                    EndReflash();
                    PRIVIVANMessageBox.Show(Properties.Resources.ReflashFailed, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }));
        }

        private void Reflash_Error(Exception ex, string addMessage)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                // The page text includes the extra message, but the message box shows only the
                // exception text.
                txtStep.Text = Properties.Resources.ReflashFailed + " " + ex.Message + " " + addMessage;
                EndReflash();
                PRIVIVANMessageBox.Show(Properties.Resources.ReflashFailed + " " + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }));
        }

        private void EnablePage(bool enable)
        {
            // Start stays disabled without a file name even when the rest of the page is enabled.
            btnStart.IsEnabled = enable && !String.IsNullOrEmpty(txtReflashFilename.Text);
            btnSelectFile.IsEnabled = enable;
            btnDone.IsEnabled = enable;
            txtCalName.IsEnabled = enable;
            // Locks the main window's button stack together with this page while the check or
            // flash runs.
            App.TheMainWindow.stkButtons.IsEnabled = enable;
            this.Cursor = enable ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.Wait;
        }

        /// <summary>
        /// Back to the first page of the enhanced reflash; on the Reflash page it only clears this one.
        /// </summary>
        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            if (_ecuUpdateReflashController.Page != null)
            {
                _ecuUpdateReflashController.Page.ResetPage();
            }
            else
            {
                ((Grid)this.Parent).Children.Remove(this);
            }
        }
    }
}
