/*
 * Writes replacement injector data to the connected vehicle's tool, then hands the injector codes
 * and VIN to a part-replacement worker and shows the outcome in txtResult. The constructor does
 * the local write synchronously while a spinner and wait overlay are shown. It creates the worker
 * only when that write returns true. The worker gets two callbacks, one for a response and one for
 * an error, and each moves its UI changes onto the dispatcher thread and hides the overlay when it
 * finishes. The continue button replaces this page with the first page of the replacement flow and
 * a fresh transaction.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.ServiceModel;

namespace DealerDiagnosticSystem
{
    public partial class InjectorReplacementPage3 : UserControl
    {
        /// <summary>
        /// Page procedures passed on unchanged to InjectorReplacementPage0 when the user continues.
        /// </summary>
        PageProcedures _page;
        /// <summary>
        /// Transaction whose Write is called once, from the constructor.
        /// </summary>
        InjectorWriteTransaction data;

        /// <summary>
        /// Holds the worker created after a successful local write; stays null when that write
        /// fails or no vehicle is connected.
        /// </summary>
        private PartReplacementWebServiceWorker _partReplacement;
        
        /// <summary>
        /// The three pto and three mag injector codes and the VIN are not used here except to be
        /// passed to the worker.
        /// </summary>
        public InjectorReplacementPage3(PageProcedures page, InjectorWriteTransaction injectorData, string pto_inj_a, string pto_inj_b, string pto_inj_c, string mag_inj_a, string mag_inj_b, string mag_inj_c, string vin )
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            this.InitializeComponent();

            _page = page;
            this.data = injectorData;

            // With no connected vehicle the page reports failure and returns before the overlay is
            // shown, so nothing is written and no worker is created.
            if(App.TheTool.ConnectedVehicle == null)
            {
                txtResult.Text = DealerDiagnosticSystem.Properties.Resources.InjectorReplacementFailed;

                Logging.Log.Debug("ConnectedVehicle null");
                return;
            }
                       
            spinner.Visibility = System.Windows.Visibility.Visible;
            rectNoData.Visibility = System.Windows.Visibility.Visible;
            lblNoData.Content = DealerDiagnosticSystem.Properties.Resources.PleaseWait;
            lblNoData.Visibility = System.Windows.Visibility.Visible;

            // Stays false if Write throws, so an exception is handled like a false return and
            // takes the failure branch below.
            bool writeLocal = false;

            #region Write Injector Data to Tool
            try
            {
                writeLocal = this.data.Write();
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error writing injector data", ex);
            }            

            #endregion Write Injector Data to Tool

            // Only a successful local write leads on to the worker; the overlay then stays visible
            // until one of the callbacks hides it.
            if (writeLocal)
            {
                _partReplacement = new PartReplacementWebServiceWorker(OnPartReplacementError, OnPartReplacementResult, 
                    vin, pto_inj_a, pto_inj_b, pto_inj_c, mag_inj_a, mag_inj_b, mag_inj_c, "", "", "");
            }
            else
            {
                txtResult.Text = DealerDiagnosticSystem.Properties.Resources.InjectorReplacementFailed;
                spinner.Visibility = System.Windows.Visibility.Hidden;
                rectNoData.Visibility = System.Windows.Visibility.Hidden;
                lblNoData.Visibility = System.Windows.Visibility.Hidden;
            }

            
        }

        void OnPartReplacementResult(string response, string errmsg)
        {
            // The result is shown and the overlay hidden even when the internet flag is off,
            // because the service has answered.
            if (!App.Instance.InternetEnabled)
            {
                Logging.Log.Debug("PartReplacement web service failed no internet.");
            }
            // Invoke runs the UI updates synchronously on the page's dispatcher thread, where WPF
            // controls must be touched when a callback arrives on another thread.
            this.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    // A null response leaves txtResult unchanged, but the overlay below is still
                    // hidden.
                    if (response != null)
                    {
                        // Case-sensitive exact match: "OK" counts as success, while "ok" or "OK "
                        // count as failure and show the service-failure box.
                        if (response.Equals("OK"))
                        {
                            txtResult.Text = DealerDiagnosticSystem.Properties.Resources.InjectorReplacementSuccess;
                        }
                        else
                        {
                            txtResult.Text = DealerDiagnosticSystem.Properties.Resources.InjectorReplacementFailed;
                            Logging.Log.Debug("PartReplacement web service failed with " + response + ", " + errmsg);
                            UI.Windows.PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.PartReplacementWebServiceFailure, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        }
                    }
                }
                catch(Exception ex)
                {
                    Logging.Log.DebugException("PartReplacement web service failed.", ex);
                    UI.Windows.PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.PartReplacementWebServiceFailure, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }

                // Outside the try, so the overlay is hidden even when the block above throws.
                spinner.Visibility = System.Windows.Visibility.Hidden;
                rectNoData.Visibility = System.Windows.Visibility.Hidden;
                lblNoData.Visibility = System.Windows.Visibility.Hidden;

            }));
        }

        void OnPartReplacementError(string errmsg, Exception e)
        {
            try
            {
                // Dispatcher.Invoke rethrows exceptions raised in the delegate, so a failure
                // inside it reaches the catch below, which still hides the overlay.
                this.Dispatcher.Invoke(new Action(() =>
                {
                if(e != null)
                {
                    // Exact type comparison: only EndpointNotFoundException itself takes this
                    // branch, and a subclass of it falls to the else branch.
                    if(e.GetType() == typeof(EndpointNotFoundException))
                    {
                        txtResult.Text = DealerDiagnosticSystem.Properties.Resources.InjectorReplacementFailed;
                        // Internet is marked unavailable.
                        App.Instance.InternetEnabled = false;
                        UI.Windows.PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.ServerNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);

                        spinner.Visibility = System.Windows.Visibility.Hidden;
                        rectNoData.Visibility = System.Windows.Visibility.Hidden;
                        lblNoData.Visibility = System.Windows.Visibility.Hidden;

                        // After the internet flag is cleared and the overlay hidden, the user is
                        // sent back to the identify page.
                        App.TheMainWindow.OpenIdentifyPage(true);
                    }
                    else
                    {
                        txtResult.Text = DealerDiagnosticSystem.Properties.Resources.InjectorReplacementFailed;
                        UI.Windows.PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.ServerNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);

                        spinner.Visibility = System.Windows.Visibility.Hidden;
                        rectNoData.Visibility = System.Windows.Visibility.Hidden;
                        lblNoData.Visibility = System.Windows.Visibility.Hidden;
                    }
                    
                }
                else
                {
                    // A null exception shows the service-failure text rather than the
                    // server-not-available text used when an exception is given.
                    txtResult.Text = DealerDiagnosticSystem.Properties.Resources.InjectorReplacementFailed;
                    UI.Windows.PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.PartReplacementWebServiceFailure, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    
                    spinner.Visibility = System.Windows.Visibility.Hidden;
                    rectNoData.Visibility = System.Windows.Visibility.Hidden;
                    lblNoData.Visibility = System.Windows.Visibility.Hidden;
                }
                }));
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in OnPartReplacementError.", ex);

                this.Dispatcher.Invoke(new Action(() =>
                {
                    spinner.Visibility = System.Windows.Visibility.Hidden;
                    rectNoData.Visibility = System.Windows.Visibility.Hidden;
                    lblNoData.Visibility = System.Windows.Visibility.Hidden;
                }));
            }
        }

        /// <summary>
        /// Removes every child of the parent Grid and adds page 0 with the same page procedures and
        /// a new, empty transaction; if the parent is not a Grid the cast throws, the empty catch
        /// swallows it and the page stays.
        /// </summary>
        private void btnContinueInjectorReplacement3_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var parent = (Grid)this.Parent;
                parent.Children.Clear();
                parent.Children.Add(new InjectorReplacementPage0(_page, new DealerDiagnosticSystem.InjectorWriteTransaction()));
            }
            catch
            {
            }
        }                      
    }
}
