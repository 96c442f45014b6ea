/*
 * Writes the oil pump offset to the vehicle and then reports the replacement to a web service,
 * showing the outcome in txtResult. All the work starts in the constructor: with no connected
 * vehicle it fails at once; otherwise it shows a busy overlay, calls Write on the transaction and,
 * only if that returns true, creates a PartReplacementWebServiceWorker with the VIN and both
 * codes. The worker's result and error callbacks then set the final text and clear the overlay.
 */
using System;
using DealerDiagnosticSystem.Models;
using DealerDiagnosticSystem.Models.ECU;
using DealerDiagnosticSystem.UI.Windows;
using System.Windows;
using System.Windows.Controls;

namespace DealerDiagnosticSystem
{
    public partial class OilPumpReplacementPage2 : UserControl
    {
        private PageProcedures _page;
        private OilPumpOffsetWriteTransaction data;

        /// <summary>
        /// Stores the worker created after a successful write; nothing in this class reads it
        /// afterwards.
        /// </summary>
        private PartReplacementWebServiceWorker _partReplacement;

        public OilPumpReplacementPage2(PageProcedures page, OilPumpOffsetWriteTransaction offsetData, string lineA, string lineB, string vin)
        {
            bool success = false;

            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            // This check runs before _page and data are assigned, so on this path both fields stay
            // null.
            if (App.TheTool.ConnectedVehicle == null)
            {
                txtResult.Text = Properties.Resources.OilPumpReplacementFail;
                Logging.Log.Debug("ConnectedVehicle null");
                return;
            }

            // The spinner and overlay stay visible until a server callback hides them. On a failed
            // write they are hidden here.
            txtResult.Text = Properties.Resources.PleaseWait;

            spinner.Visibility = Visibility.Visible;

            rectNoData.Visibility = Visibility.Visible;
            lblNoData.Content = Properties.Resources.PleaseWait;
            lblNoData.Visibility = Visibility.Visible;

            _page = page;
            data = offsetData;
            
            // An exception from Write is swallowed and treated the same as a false result.
            try
            {
                success = data.Write();
            }

            catch
            {

            }
            if (success == true)
            {
               // Only the VIN and the two codes are passed; every other string argument is empty.
               _partReplacement = new PartReplacementWebServiceWorker(OnPartReplacementError, OnPartReplacementResult, vin, "", "", "", "", "", "", lineA, lineB, "");
                return;
            }

            // Reached only when the write returned false or threw; the overlay shown above is
            // removed.
            spinner.Visibility = Visibility.Hidden;
            rectNoData.Visibility = Visibility.Hidden;
            lblNoData.Visibility = Visibility.Hidden;
            txtResult.Text = Properties.Resources.OilPumpReplacementFail;
            return;      
        }

        /// <summary>
        /// Called with the server reply, which may be off the UI thread, so all control access goes
        /// through the Dispatcher. The reply is shown even when InternetEnabled is false, because
        /// the service has answered.
        /// </summary>
        private void OnPartReplacementResult(string response, string errmsg)
        {

            Dispatcher.Invoke((Action)(() =>
            {
                try
                {
                    // A null response leaves txtResult on the wait text, though the overlay is
                    // still hidden below.
                    if (response != null)
                    {
                        if (response.Equals("OK"))
                        {
                            txtResult.Text = Properties.Resources.OilPumpReplacementSuccess;
                        }
                        else
                        {
                            txtResult.Text = Properties.Resources.OilPumpReplacementFail;
                            Logging.Log.Debug("PartReplacement web service failed with " + response + ", " + errmsg);

                            PRIVIVANMessageBox.Show(Properties.Resources.PartReplacementWebServiceFailure, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("PartReplacement web service failed.", ex);
                    PRIVIVANMessageBox.Show(Properties.Resources.PartReplacementWebServiceFailure, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }

                // Runs after the try and the catch alike, so the overlay is cleared once a result
                // has been handled.
                spinner.Visibility = Visibility.Hidden;

                rectNoData.Visibility = Visibility.Hidden;
                lblNoData.Visibility = Visibility.Hidden;
            }));

        }

        /// <summary>
        /// Error callback from the worker; like the result callback it updates controls through the
        /// Dispatcher, and an exception raised there is logged.
        /// </summary>
        private void OnPartReplacementError(string errmsg, Exception e)
        {
            try
            {
                Dispatcher.Invoke((Action)(() =>
                {
                    if (e != null)
                    {
                        // The type is compared exactly, so a subclass of EndpointNotFoundException
                        // takes the other branch. This branch leaves the overlay visible, since
                        // the page is replaced by the identify page.
                        if (e.GetType() == typeof(System.ServiceModel.EndpointNotFoundException))
                        {
                            txtResult.Text = Properties.Resources.OilPumpReplacementFail;
                            // Marks the tool offline, then returns to the identify page.
                            App.Instance.InternetEnabled = false;
                            PRIVIVANMessageBox.Show(Properties.Resources.ServerNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            App.TheMainWindow.OpenIdentifyPage(true);
                        }
                        else
                        {
                            txtResult.Text = Properties.Resources.OilPumpReplacementFail;
                            PRIVIVANMessageBox.Show(Properties.Resources.ServerNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            spinner.Visibility = Visibility.Hidden;

                            rectNoData.Visibility = Visibility.Hidden;
                            lblNoData.Visibility = Visibility.Hidden;
                        }
                    }
                    else
                    {
                        // With no exception only the message box is shown; txtResult keeps its
                        // wait text and the overlay stays visible.
                        PRIVIVANMessageBox.Show(Properties.Resources.ServerNotAvailable + " " + errmsg, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    }
                }));
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in OnPartReplacementError.", ex);
            }
        }
    }
}
