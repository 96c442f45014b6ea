/*
 * Asks the user for a dealer number and verifies it through a web-service worker before the dialog
 * moves on to the dealer-details page. The OK button or Enter key checks the entry's length, adds
 * the number to a copy of the stored system information and starts the worker, disabling the form.
 * The worker reports back through OnDealerNumberCheckError or OnDealerNumberCheckResult, which
 * switch to the UI thread. A completed check always hands the returned details to the dialog's
 * ShowDealerInfo; a failure re-enables the form with a message.
 */
namespace DealerDiagnosticSystem
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System;
    using System.Threading;
    using DealerDiagnosticSystem.UI.Windows;
    using mkLibrary.ThemeSelector;
    using DealerDiagnosticSystem.Properties;

    /// <summary>
    /// Page to enter dealer number.
    /// </summary>
    public partial class PageEnterDealerNumber : UserControl
    {
        /// <summary>
        /// Worker for the latest verification; each OK press replaces it.
        /// </summary>
        private VerifyDealerNumberDealerWebServiceWorker _verifydealer;
        /// <summary>
        /// Stored information plus the typed dealer number, passed to the worker.
        /// </summary>
        private Dictionary<string, string> _sysinfo;
        /// <summary>
        /// Owning dialog that switches to the dealer-details page.
        /// </summary>
        private DealerDiagnosticSystem.UI.Windows.RegisterDialogBox _window;

        /// <summary>
        /// Initializes a new instance of the <see cref="PageEnterDealerNumber" /> class.
        /// </summary>
        public PageEnterDealerNumber(RegisterDialogBox win)
        {
            MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            this._window = win;
            this.tbStatus.Text = "";
            // Starts with the form usable, the spinner hidden and no status text.
            this.FormEnable(true);
        }

        /// <summary>
        /// KeyEventArgs derives from RoutedEventArgs, so the key event can be passed straight to
        /// the click handler, which applies the same validation.
        /// </summary>
        private void EnterClicked(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.btnOk_Click(sender, e);
                e.Handled = true;
            }
        }


        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Numbers shorter than 4 characters, such as "123", are rejected before any request is
            // made. The length is measured before trimming.
            if (this.txtDealerNumber.Text.Length < 4)
            {
                this.tbStatus.Text = DealerDiagnosticSystem.Properties.Resources.MustEnterDealerNumber;
                e.Handled = true;
                return;
            }
            this._sysinfo = SystemInfo.StoredSysInfo();
            this._sysinfo["DealerNumber"] = this.txtDealerNumber.Text.ToString().Trim();
            // The worker receives both callbacks; the form stays disabled until one of them
            // re-enables it.
            this._verifydealer = new VerifyDealerNumberDealerWebServiceWorker(this.OnDealerNumberCheckError, this.OnDealerNumberCheckResult, this._sysinfo);
            this.tbStatus.Text = DealerDiagnosticSystem.Properties.Resources.VerifyingDealerNumber;
            this.FormEnable(false);
        }


        /// <summary>
        /// Called when [dealer number check error].
        /// </summary>
        /// <param name="errmsg">The errmsg.</param>
        /// <param name="e">The e.</param>
        private void OnDealerNumberCheckError(string errmsg, Exception e)
        {
            Logging.Log.Debug("PageEnterDealerNumber.OnDealerNumberCheckError.");
            try
            {
                // Dispatcher.Invoke moves the UI update onto the UI thread, because the callback
                // may run on another thread.
                this.Dispatcher.Invoke(new Action(delegate
                {
                    if (e != null)
                        this.tbStatus.Text = DealerDiagnosticSystem.Properties.Resources.DealerNumberCheckFailed;
                    else
                        this.tbStatus.Text = DealerDiagnosticSystem.Properties.Resources.DealerNumberCheckFailed;
                    this.FormEnable(true);
                }));
            }
            catch (Exception exc)
            {
                Logging.Log.DebugException("Error in OnDealerNumberCheckError.", exc);
            }
        }

        private void OnDealerNumberCheckResult(bool checkcomplete, Dictionary<string, string> dealerinfo)
        {
            if (checkcomplete)
            {
                Logging.Log.Debug("PageEnterDealerNumber.OnDealerNumberCheckResult checkcomplete.");
                // The event is never signalled, so this pauses the calling thread for two seconds
                // before the page is switched.
                AutoResetEvent wait = new AutoResetEvent(false);
                wait.WaitOne(2000);
                this.Dispatcher.Invoke(new Action(delegate
                    { 
                        this.tbStatus.Text = "";
                        // Overwrites whatever number the service returned with the trimmed text
                        // the user typed, which the details page then shows in its label.
                        dealerinfo["DealerNumber"] = this.txtDealerNumber.Text.ToString().Trim();
                        // "Not Found" still opens the details page so the user can enter the
                        // information; only the status text differs.
                        if (dealerinfo["Error"].Equals("Not Found"))
                        {
                            this.tbStatus.Text = DealerDiagnosticSystem.Properties.Resources.DealerNumberCheckNotFound;
                            this._window.ShowDealerInfo(dealerinfo);
                        }
                        else
                        {
                            this._window.ShowDealerInfo(dealerinfo);
                        }
                        this.FormEnable(true);
                    }));  
            }
            else  
            {
                Logging.Log.Debug("PageEnterDealerNumber.OnDealerNumberCheckResult check failed.");
                this.Dispatcher.Invoke(new Action(delegate
                {
                    this.FormEnable(true);
                    // The service's Error entry is appended to the failure message, so the
                    // dictionary must contain that key even when the check did not complete.
                    this.tbStatus.Text = DealerDiagnosticSystem.Properties.Resources.DealerNumberCheckFailed + " " + dealerinfo["Error"];
                }));
            }
        }

        /// <summary>
        /// Sets form fields disabled and waiting indicator
        /// </summary>
        /// <param name="enable">if set to <c>true</c> enables field.</param>
        private void FormEnable(bool enable)
        {
            // Only the number box, the OK button and the spinner are toggled; the page has no
            // other inputs.
            if (enable)
            {
                this.spinner.Visibility = Visibility.Hidden;
                this.btnOk.IsEnabled = true;
                this.txtDealerNumber.IsEnabled = true;
            }
            else
            {
                this.spinner.Visibility = Visibility.Visible;
                this.btnOk.IsEnabled = false;
                this.txtDealerNumber.IsEnabled = false;
            }
        }
    }
}
