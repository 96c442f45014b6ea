/*
 * Checks for a newly fitted engine ECU and writes the stored replacement data to it on a
 * background worker: VIN, model number, optional resets, injector and oil pump offsets, and the
 * PIN. It can also send the PIN to register the ECU. The steps run in order on the worker thread,
 * with fixed waits and checks of the shared _aborted flag between them. Any failed step switches
 * to the UI thread, re-enables the page, shows a message and asks the user to retry with Continue.
 * On success the next page is added to the parent grid. The test page's abort event sets _aborted,
 * and the worker's completion clears it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using static DealerDiagnosticSystem.Logging;
using DealerDiagnosticSystem.UI.Windows;

namespace DealerDiagnosticSystem
{
    public partial class ECUReplacementPage4 : UserControl
    {
        #region Private Members

        /// <summary>
        /// This variable is used to reference the Replace ECU instance
        /// </summary>
        PageTests _pageTests;

        /// <summary>
        /// Abort the test and return?
        /// </summary>
        bool _aborted;

        /// <summary>
        /// Selected ECU
        /// </summary>
        Models.ECU.IECU _selectedECU;

        /// <summary>
        /// Model year
        /// </summary>
        int _year;

        // Store the controller driving this procedure
        ECUReplacementController _ecuReplacementController;

        /// <summary>
        /// Backgroundworker to update ECU ID
        /// </summary>
        BackgroundWorker _updateECUIDBackgroundWorker;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public ECUReplacementPage4(ECUReplacementController ecuReplacementController, PageTests pagetests)
        {
            // Set the theme on the page only
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();
            // The abort event of the owning test page is hooked here, so an abort sets _aborted,
            // which the worker checks between write steps.
            _pageTests = pagetests;
            _pageTests.AbortTests += AbortTest;
            _aborted = false;

            _ecuReplacementController = ecuReplacementController;

            // The engine ECU is fetched once, when the page is built. Every write, including
            // retries through Continue, goes to this same object.
            _selectedECU = App.TheTool.EngineECU();

            // DoWork does the detection and the writes off the UI thread. RunWorkerCompleted
            // re-enables the page and reports any exception that DoWork threw.
            _updateECUIDBackgroundWorker = new BackgroundWorker();
            _updateECUIDBackgroundWorker.WorkerSupportsCancellation = true;
            _updateECUIDBackgroundWorker.DoWork += new DoWorkEventHandler(_updateECUIDBackgroundWorker_DoWork);
            _updateECUIDBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_updateECUIDBackgroundWorker_RunWorkerCompleted);

            // The page stays disabled while the worker runs. The failure paths and the completion
            // handler turn it back on.
            _pageTests.EnablePage(false);


            // The model year comes from the identify page's combo box text and is later used to
            // decide whether the PIN is sent for registration.
            string year = App.TheMainWindow.pageIdentify.cmbModelYear.Text;

            try
            {
                // If the text is not a number, the exception is swallowed and _year stays 0. That
                // counts as earlier than 2012, so the PIN is then sent.
                _year = Convert.ToInt32(year);
            }
            catch
            {
            }

            // The detection and write sequence starts as soon as the page is built, without
            // waiting for Continue.
            _updateECUIDBackgroundWorker.RunWorkerAsync();
            
        }

        #endregion

        #region Methods
        public void AbortTest()
        {
            // Setting the flag does not stop a running worker at once. The worker stops at its
            // next _aborted check, so a write already in progress still finishes.
            _aborted = true;
            // Unsubscribing keeps a removed page from reacting to later aborts on the same test
            // page.
            _pageTests.AbortTests -= AbortTest;
            ((Grid)this.Parent).Children.Remove(this);
        }

        /// <summary>
        /// Enter pressed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EnterClicked(object sender, KeyEventArgs e)
        {
            // Pressing Return takes the same path as the Continue button. Marking the event
            // handled stops the key from reaching other handlers.
            if (e.Key == Key.Return)
            {
                btnContinueECUReplacement4_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Back Click
        /// </summary>
        private void btnBackECUReplacement4_Click(object sender, RoutedEventArgs e)
        {
            ((Grid)this.Parent).Children.Add(new ECUReplacementPage2(_ecuReplacementController, _pageTests));
        }

        /// <summary>
        /// Continue button
        /// </summary>
        private void btnContinueECUReplacement4_Click(object sender, RoutedEventArgs e)
        {
            // Continue is used to retry after a failure. It restarts the whole sequence from ECU
            // detection, so earlier steps are written again.
            _pageTests.EnablePage(false);
            // RunWorkerAsync throws if the worker is still running, so a second click while it is
            // busy is ignored.
            if (!_updateECUIDBackgroundWorker.IsBusy)
            {
                _updateECUIDBackgroundWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Runs on the worker thread, so every UI change below goes through Dispatcher.Invoke.
        /// </summary>
        private void _updateECUIDBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            string newBikeInfo = App.TheTool.CheckForNewValidEngineECU();
            // A null, empty or "NoDataAvailable" reply, or one containing the given code, is
            // treated as no new ECU detected. No write is attempted in these cases.
            if ( (newBikeInfo == null) || newBikeInfo.Equals("NoDataAvailable") || (newBikeInfo.Contains("QT0220")) || (newBikeInfo.Equals("")) )
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    // Each failure path clears SuspendCommChecks before re-enabling the page and
                    // showing its message.
                    App.Instance.SuspendCommChecks = false;
                    _pageTests.EnablePage(true);
                    PRIVIVANMessageBox.Show(Properties.Resources.NewECUNotDetected, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }));

                // Returning normally ends DoWork without an error, so the completion handler only
                // re-enables the page and clears _aborted.
                return;
            }

            // An abort raised during detection skips the whole write sequence.
            if (!_aborted)
            {
                WriteVINAndModelNumber();
            }
        }

        /// <summary>
        /// Performs the full write sequence, not only the VIN and model number. The fixed waits
        /// placed before some steps space out the ECU requests. Each failed step stops the
        /// sequence, so later steps are not written.
        /// </summary>
        private void WriteVINAndModelNumber()
        {
            // Delay
            new System.Threading.AutoResetEvent(false).WaitOne(4000);

            // Write VIN
            if (!_selectedECU.WriteVIN(_ecuReplacementController.VIN))
            {
                // The failure message goes through Dispatcher.Invoke. Invoke blocks the worker
                // until the UI has run it, and the message box is shown inside that call.
                Dispatcher.Invoke(new Action(() =>
                {
                    App.Instance.SuspendCommChecks = false;
                    _pageTests.EnablePage(true);
                    PRIVIVANMessageBox.Show(Properties.Resources.CouldNotWriteVIN, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    // The status text tells the user to press Continue, which reruns detection and
                    // every write from the VIN onward.
                    txtMessage.Text = Properties.Resources.SelectContinueToRetryWrite;
                }));

                return;
            }

            // Cancel?
            if (_aborted)
                return;

            // Delay
            new System.Threading.AutoResetEvent(false).WaitOne(1000);

            // Write model number
            if (!_selectedECU.WriteModelNumber(_ecuReplacementController.ModelNumber))
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    App.Instance.SuspendCommChecks = false;
                    _pageTests.EnablePage(true);
                    PRIVIVANMessageBox.Show(Properties.Resources.CouldNotWriteModelNumber, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    txtMessage.Text = Properties.Resources.SelectContinueToRetryWrite;
                }));

                return;
            }

            // Cancel?
            if (_aborted)
                return;

            // Reset TPS

            if (_selectedECU.SupportsResetTPS() && !_selectedECU.ResetTPS())
            {
                // The Supports check runs first and short-circuits, so an ECU without a TPS reset
                // skips this step instead of failing it.
                Dispatcher.Invoke(new Action(() =>
                {
                    App.Instance.SuspendCommChecks = false;
                    _pageTests.EnablePage(true);
                    PRIVIVANMessageBox.Show(Properties.Resources.CouldNotResetTPS, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    txtMessage.Text = Properties.Resources.SelectContinueToRetryWrite;
                }));

                return;
            }

            // Cancel?
            if (_aborted)
                return;
            
            // Reset Adaptive

            if (_selectedECU.SupportsResetAdaptive() && !_selectedECU.ResetAdaptive())
            {
                // The adaptive reset follows the same rule as the TPS reset: it is skipped when
                // unsupported and stops the sequence when it fails.
                Dispatcher.Invoke(new Action(() =>
                {
                    App.Instance.SuspendCommChecks = false;
                    _pageTests.EnablePage(true);
                    PRIVIVANMessageBox.Show(Properties.Resources.CouldNotResetISA, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    txtMessage.Text = Properties.Resources.SelectContinueToRetryWrite;
                }));

                return;
            }

            // Cancel?
            if (_aborted)
                return;

            // Injector offsets

            if (_selectedECU.SupportsInjectorReplacement())
            {
                // The three offset writes happen only when the ECU supports injector replacement.
                // Each value is cast to ushort from the controller, and each failure shows its own
                // message.
                if (!_selectedECU.WriteInjectorOffset((ushort)_ecuReplacementController.MAGOffset))
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        App.Instance.SuspendCommChecks = false;
                        _pageTests.EnablePage(true);
                        PRIVIVANMessageBox.Show(Properties.Resources.CouldNotWriteInjectorOffset, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        txtMessage.Text = Properties.Resources.SelectContinueToRetryWrite;
                    }));

                    return;
                }

                if (!_selectedECU.WriteInjectorOffsetPTO((ushort)_ecuReplacementController.PTOOffset))
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        App.Instance.SuspendCommChecks = false;
                        _pageTests.EnablePage(true);
                        PRIVIVANMessageBox.Show(Properties.Resources.CouldNotWriteInjectorOffsetPTO, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        txtMessage.Text = Properties.Resources.SelectContinueToRetryWrite;
                    }));

                    return;
                }

                if (!_selectedECU.WriteOilPumpOffset((ushort)_ecuReplacementController.OilPumpOffset))
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        App.Instance.SuspendCommChecks = false;
                        _pageTests.EnablePage(true);
                        PRIVIVANMessageBox.Show(Properties.Resources.CouldNotWriteOilPumpOffset, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        txtMessage.Text = Properties.Resources.SelectContinueToRetryWrite;
                    }));

                    return;
                }
            }

            // Cancel?
            if (_aborted)
                return;

            // Write PIN
            string pin = _ecuReplacementController.PIN;
            // An empty stored PIN is replaced by a fixed default. The later registration step
            // sends that same default.
            if (pin.Equals(""))
                pin = "111111";

            // Delay
            new System.Threading.AutoResetEvent(false).WaitOne(500);

            // The PIN is written whatever the registration decision below turns out to be.
            if (!_selectedECU.WritePIN(pin))
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    App.Instance.SuspendCommChecks = false;
                    _pageTests.EnablePage(true);
                    PRIVIVANMessageBox.Show(Properties.Resources.CouldNotWritePIN, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    txtMessage.Text = Properties.Resources.SelectContinueToRetryWrite;
                }));

                return;
            }

            // Send PIN
            // Send PIN for Yamaha models, for registration status other than 0
            // or for models before 2012
            if (App.Brand.Equals("YAMAHA") || !_ecuReplacementController.RegistrationStatus.Equals("0") || _year < 2012)
            {
                // Registration runs when the brand matches, when the registration status is
                // anything but "0", or when the year is before 2012. For example, status "0", year
                // 2015 and another brand skip it, while an unparsed year of 0 triggers it.
                Log.Debug("Registering.");

                // Delay
                new System.Threading.AutoResetEvent(false).WaitOne(500);

                // A failed send is reported as a PIN write failure, and the whole sequence must
                // then be retried.
                if (!_selectedECU.SendPin(pin))
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        App.Instance.SuspendCommChecks = false;
                        _pageTests.EnablePage(true);
                        PRIVIVANMessageBox.Show(Properties.Resources.PINWriteFailed, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        txtMessage.Text = Properties.Resources.SelectContinueToRetryWrite;
                    }));

                    return;
                }
            }
            else
            {
                // With no registration, the sequence moves straight on to adding the next page.
                Log.Debug("Not registering.");
            }
            
            // Cancel?
            if (_aborted)
                return;

            // On success the next page is added on top in the parent grid. This page stays in the
            // grid under it.
            Dispatcher.Invoke(new Action(() =>
            {
                ((Grid)this.Parent).Children.Add(new ECUReplacementPage5(_ecuReplacementController, _pageTests));
            }));
        }

        private void _updateECUIDBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // This handler clears _aborted on every run, successful or failed, so an abort during
            // one run does not skip the writes of a later Continue.
            Dispatcher.Invoke(new Action(() =>
            {
                // The page is re-enabled on every completion, including after a failure path has
                // already enabled it.
                _pageTests.EnablePage(true);
                // Error is set only when DoWork threw an exception. The failure paths that return
                // normally never reach this branch.
                if (e.Error != null)
                {
                    Log.Debug(e.Error.ToString());
                    App.Instance.SuspendCommChecks = false;
                    PRIVIVANMessageBox.Show(e.Error.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    txtMessage.Text = Properties.Resources.SelectContinueToRetryWrite;
                }
                
            }));
            // Clearing the flag here lets a later run start without a leftover abort.
            _aborted = false;
        }
        #endregion
    }
}
