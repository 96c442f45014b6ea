/*
 * Collects a dealer's contact details, validates them and submits them, together with the stored
 * system information, to a registration web-service worker. The owning dialog first fills the form
 * through SetDealerInfo; distributor records skip editing and are submitted at once with
 * DealerInfoReadOnly set. The OK button validates the fields and then calls StoreAndContinue,
 * which builds the shared _sysinfo dictionary, starts the worker and disables the form. The worker
 * reports back through OnRegisterError or OnRegisterResult, which switch to the UI thread. On
 * success they persist _sysinfo with the returned registration value and close the dialog;
 * otherwise they re-enable the form and show a status message.
 */
namespace DealerDiagnosticSystem
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System;
    using System.Threading;
    using mkLibrary.ThemeSelector;
    using DealerDiagnosticSystem.UI.Windows;
    using DealerDiagnosticSystem.Properties;
    using System.Windows.Threading;

    /// <summary>
    /// Page to enter dealer info.
    /// </summary>
    public partial class PageEnterDealerInfo : UserControl
    {
        /// <summary>
        /// Holds the worker created for the current submission; each OK press replaces it with a
        /// new one.
        /// </summary>
        private RegisterDealerWebServiceWorker _register;
        /// <summary>
        /// Built in StoreAndContinue and read again in OnRegisterResult, so the dictionary that
        /// gets persisted is exactly the one that was submitted.
        /// </summary>
        private Dictionary<string, string> _sysinfo;
        /// <summary>
        /// Owning dialog, used to go back to the dealer-number page and to close with a positive
        /// result.
        /// </summary>
        private RegisterDialogBox _window;

        /// <summary>
        /// Initializes a new instance of the <see cref="PageEnterDealerInfo" /> class.
        /// </summary>
        /// <param name="win">The window.</param>
        public PageEnterDealerInfo(RegisterDialogBox win)
        {
            // The window is stored before the theme and XAML are loaded; the button and result
            // handlers need it later.
            this._window = win;
            MkThemeSelector.SelectTheme(this);
            InitializeComponent();
        }

        /// <summary>
        /// Stores the and continue.
        /// </summary>
        private void StoreAndContinue(bool dealerInfoReadOnly = false)
        {
            // Starts from the stored system information, so entries this page does not edit are
            // carried into the submission unchanged.
            this._sysinfo = SystemInfo.StoredSysInfo();
            // The dealer number comes from the read-only label that SetDealerInfo filled, not from
            // an editable box.
            this._sysinfo["DealerNumber"] = this.lblDealerNumber.Content.ToString().Trim();
            this._sysinfo["DealerName"] = this.txtDealerName.Text.ToString().Trim();
            this._sysinfo["DealerAddress1"] = this.txtAddress1.Text.ToString().Trim();
            this._sysinfo["DealerAddress2"] = this.txtAddress2.Text.ToString().Trim();
            this._sysinfo["DealerCity"] = this.txtCity.Text.ToString().Trim();
            this._sysinfo["DealerState"] = this.txtState.Text.ToString().Trim();
            this._sysinfo["DealerCountry"] = this.txtCountry.Text.ToString().Trim();
            this._sysinfo["DealerZip"] = this.txtZip.Text.ToString().Trim();
            this._sysinfo["DealerPhone"] = this.txtPhone.Text.ToString().Trim();
            this._sysinfo["DealerEmail"] = this.txtEmail.Text.ToString().Trim();
            try
            {
                // If InitialLoginUser cannot be read or trimmed (for example it is null, so Trim
                // throws), the catch below stores an empty name instead of aborting the
                // submission.
                this._sysinfo["CatTrackerName"] = App.Instance.InitialLoginUser.Trim();
            }
            catch
            {
                this._sysinfo["CatTrackerName"] = "";
            }
            // bool.ToString gives "True" or "False", so the stored value is one of those two
            // strings.
            this._sysinfo["DealerInfoReadOnly"] = dealerInfoReadOnly.ToString();
            // The worker receives both callbacks and the assembled dictionary; the form stays
            // disabled until one of the callbacks calls FormEnable(true).
            this._register = new RegisterDealerWebServiceWorker(this.OnRegisterError, this.OnRegisterResult, this._sysinfo);
            this.tbStatus.Text = DealerDiagnosticSystem.Properties.Resources.Registering;
            this.FormEnable(false);
        }

        /// <summary>
        /// Sets the dealer info.
        /// </summary>
        /// <param name="dealerinfo">The dealerinfo.</param>
        public void SetDealerInfo(Dictionary<string, string> dealerinfo)
        {
            // Fields are filled only when the lookup reported no error or "Not Found"; any other
            // error leaves them as they were. The Error and Distributor entries are read outside
            // the try, so callers must supply both keys.
            if (dealerinfo["Error"].Equals("") || dealerinfo["Error"].Equals("Not Found"))
            {
                // If any expected key is missing, the lookup throws, and the catch clears the text
                // boxes. The dealer-number label and the status text keep whatever had already
                // been set.
                try
                {
                    this.lblDealerNumber.Content = dealerinfo["DealerNumber"];
                    this.txtDealerName.Text = dealerinfo["DealerName"];
                    this.txtAddress1.Text = dealerinfo["DealerAddress1"];
                    this.txtAddress2.Text = dealerinfo["DealerAddress2"];
                    this.txtCity.Text = dealerinfo["DealerCity"];
                    this.txtState.Text = dealerinfo["DealerState"];
                    this.txtCountry.Text = dealerinfo["DealerCountry"];
                    this.txtZip.Text = dealerinfo["DealerZip"];
                    this.txtPhone.Text = dealerinfo["DealerPhone"];
                    this.txtEmail.Text = dealerinfo["DealerEmail"];
                    this.tbStatus.Text = "";
                } catch (Exception) 
                {
                    this.txtDealerName.Text = "";
                    this.txtAddress1.Text = "";
                    this.txtAddress2.Text = "";
                    this.txtCity.Text = "";
                    this.txtState.Text = "";
                    this.txtCountry.Text = "";
                    this.txtZip.Text = "";
                    this.txtPhone.Text = "";
                    this.txtEmail.Text = "";

                }
            }

            // A value of "1" submits the record immediately as read-only, without waiting for the
            // user to press OK. Any other value hands the form back for editing.
            if (dealerinfo["Distributor"].Equals("1"))
            {
                this.StoreAndContinue(true);
            }
            else
            {
                this.FormEnable(true);
            }
        }

        /// <summary>
        /// Handles the IsVisibleChanged event of the PageEnterDealerInfo control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private void PageEnterDealerInfo_IsVisibleChanged(object sender,
            DependencyPropertyChangedEventArgs e)
        {
            // Only the transition to visible matters. Focusing at ContextIdle priority delays the
            // call until pending layout and render work has run, so the text box can accept focus.
            if ((bool)e.NewValue)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle,
                    new Action(() =>
                    {
                        this.txtDealerName.Focus();
                    })
                    );
            }

        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Lengths are measured before trimming. Dealer name, first address line and city need
            // at least 3 characters, so "AB" is rejected. State, zip, phone and email need at
            // least one. The second address line and country are optional. Only the first failing
            // field's message is shown.
            if (this.txtDealerName.Text.Length < 3)
            {
                this.tbStatus.Text = DealerDiagnosticSystem.Properties.Resources.MustEnterDealerName;
                e.Handled = true;
                return;
            }
            if (this.txtAddress1.Text.Length < 3)
            {
                this.tbStatus.Text = DealerDiagnosticSystem.Properties.Resources.MustEnterDealerAddress;
                e.Handled = true;
                return;
            }
            if (this.txtCity.Text.Length < 3)
            {
                this.tbStatus.Text = DealerDiagnosticSystem.Properties.Resources.MustEnterDealerCity;
                e.Handled = true;
                return;
            }
            if (this.txtState.Text.Length < 1)
            {
                this.tbStatus.Text = DealerDiagnosticSystem.Properties.Resources.MustEnterDealerState;
                e.Handled = true;
                return;
            }
            if (this.txtZip.Text.Length < 1)
            {
                this.tbStatus.Text = DealerDiagnosticSystem.Properties.Resources.MustEnterDealerZip;
                e.Handled = true;
                return;
            }
            if (this.txtPhone.Text.Length < 1)
            {
                this.tbStatus.Text = DealerDiagnosticSystem.Properties.Resources.MustEnterDealerPhone;
                e.Handled = true;
                return;
            }
            if (this.txtEmail.Text.Length < 1)
            {
                this.tbStatus.Text = DealerDiagnosticSystem.Properties.Resources.MustEnterDealerEmail;
                e.Handled = true;
                return;
            }
            this.StoreAndContinue();
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            // Navigates back without cancelling a submission already in progress; FormEnable never
            // disables this button.
            this._window.ShowDealerNumber();
        }

        /// <summary>
        /// Called when [register error].
        /// </summary>
        /// <param name="errmsg">The errmsg.</param>
        /// <param name="e">The e.</param>
        private void OnRegisterError(string errmsg, Exception e)
        {
            // Runs through Dispatcher.Invoke so it can be called from a thread other than the UI
            // thread.
            Logging.Log.Debug("PageEnterDealerInfo.OnRegisterError.");
            try
            {
                this.Dispatcher.Invoke(new Action(delegate
                {
                    // The detailed text, with the exception message appended when there is one,
                    // goes only to the log. The user sees a fixed resource message.
                    string em = (errmsg);
                    if (e != null)
                        em += " " + e.Message;
                    Logging.Log.Debug("Error " + em);
                    this.tbStatus.Text = DealerDiagnosticSystem.Properties.Resources.RegistrationServerNotAvailable;
                    this.FormEnable(true);
                }));
            }
            catch (Exception exc)
            {
                // Catches failures of the Invoke itself, so an error here is logged rather than
                // propagated back into the worker.
                Logging.Log.DebugException("Error in OnRegisterError.", exc);
            }
        }

        /// <summary>
        /// Called when [register result].
        /// </summary>
        /// <param name="registrationcomplete">if set to <c>true</c> [registrationcomplete].</param>
        /// <param name="respstring">The response string.</param>
        private void OnRegisterResult(bool registrationcomplete, string respstring)
        {
            if (registrationcomplete)
            {
                Logging.Log.Debug("PageEnterDealerInfo.OnRegisterResult registrationcomplete.");
                // only put in or update sysinfo if completely successful
                this._sysinfo["SoftwareRegistrationGUID"] = respstring;
                // The system information is written only on success, after the returned string has
                // been added under SoftwareRegistrationGUID.
                SystemInfo.UpdateSystemInfo(this._sysinfo);
                AutoResetEvent wait = new AutoResetEvent(false);
                // The event is never signalled, so this is a fixed two-second wait on the calling
                // thread before the UI update.
                wait.WaitOne(2000);
                this.Dispatcher.Invoke(new Action(delegate
                {
                    this.FormEnable(true);
                    try
                    {
                        // Setting DialogResult closes the dialog when it was shown modally.
                        // Otherwise WPF throws, and the empty catch ignores it.
                        this._window.DialogResult = true;
                    }
                    catch
                    {  // maybe register dialog problem
                    }
                }));
            }
            else  // This occurs when server refuses
            {
                Logging.Log.Debug("PageEnterDealerInfo.OnRegisterResult registration failed.");
                this.Dispatcher.Invoke(new Action(delegate
                {
                    this.FormEnable(true);
                    // The server's response string is appended to the localized failure text so
                    // the refusal reason is visible.
                    this.tbStatus.Text = DealerDiagnosticSystem.Properties.Resources.RegistrationFailed + " " + respstring;
                }));
            }
        }

        /// <summary>
        /// Forms the enable.
        /// </summary>
        /// <param name="enable">if set to <c>true</c> [enable].</param>
        private void FormEnable(bool enable)
        {
            // Toggles the spinner, the OK button and every input box together; the back button is
            // left untouched in both states.
            if (enable)
            {
                this.spinner.Visibility = Visibility.Hidden;
                this.btnOk.IsEnabled = true;
                this.txtDealerName.IsEnabled = true;
                this.txtAddress1.IsEnabled = true;
                this.txtAddress2.IsEnabled = true;
                this.txtCity.IsEnabled = true;
                this.txtState.IsEnabled = true;
                this.txtCountry.IsEnabled = true;
                this.txtZip.IsEnabled = true;
                this.txtPhone.IsEnabled = true;
                this.txtEmail.IsEnabled = true;
            }
            else
            {
                this.spinner.Visibility = Visibility.Visible;
                this.btnOk.IsEnabled = false;
                this.txtDealerName.IsEnabled = false;
                this.txtAddress1.IsEnabled = false;
                this.txtAddress2.IsEnabled = false;
                this.txtCity.IsEnabled = false;
                this.txtState.IsEnabled = false;
                this.txtCountry.IsEnabled = false;
                this.txtZip.IsEnabled = false;
                this.txtPhone.IsEnabled = false;
                this.txtEmail.IsEnabled = false;
            }
        }
    }
}
