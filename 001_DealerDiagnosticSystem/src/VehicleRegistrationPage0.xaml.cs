/*
 * Checks on a background thread whether the engine ECU already reports the vehicle as registered,
 * then shows the matching prompt and Continue button. checkForAlreadyRegistered starts the worker.
 * DoWork writes _alreadyRegistered, and RunWorkerCompleted reads it to pick the text and re-enable
 * the owning page. Continue pushes the next registration page onto the parent Grid.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DealerDiagnosticSystem.Models.ECU;
using static DealerDiagnosticSystem.Logging;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Interaction logic for VehicleRegistrationPage0.xaml
    /// </summary>
    public partial class VehicleRegistrationPage0 : UserControl
    {
        private PageProcedures _page;

        // Vehicle registration already performed...
        private bool _alreadyRegistered = false;

        /// <summary>
        /// Its DoWork runs on a pool thread and must not touch controls; all UI changes wait for
        /// RunWorkerCompleted.
        /// </summary>
        private BackgroundWorker _checkForAlreadyRegisteredBackgroundWorker;

        public VehicleRegistrationPage0(PageProcedures page)
        {
            // Select the active theme before calling InitializeComponent so that if the User Control
            // uses theme specific resources they are properly set up...
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();

            _page = page;

            _checkForAlreadyRegisteredBackgroundWorker = new BackgroundWorker();
            _checkForAlreadyRegisteredBackgroundWorker.WorkerSupportsCancellation = true;
            _checkForAlreadyRegisteredBackgroundWorker.DoWork += new DoWorkEventHandler(_checkForAlreadyRegisteredBackgroundWorker_DoWork);
            _checkForAlreadyRegisteredBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_checkForAlreadyRegisteredBackgroundWorker_RunWorkerCompleted);
        }

        /// <summary>
        /// Adds the next page on top in the parent Grid without removing this one; Parent must be a
        /// Grid or the cast throws.
        /// </summary>
        private void btnContinueVehicleRegistration0_Click(object sender, RoutedEventArgs e)
        {
            ((Grid)this.Parent).Children.Add(new VehicleRegistrationPage1(_page));
        }

        public void checkForAlreadyRegistered()
        {
            try
            {
                // RunWorkerAsync throws while a check is still running, so a repeated request is
                // dropped and the running check's result is shown instead.
                _checkForAlreadyRegisteredBackgroundWorker.RunWorkerAsync();
            }
            catch (Exception)
            {
                // Ah, it's currently busy and you're wanting to run it again.
            }
        }

        private void _checkForAlreadyRegisteredBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            IECU engineecu = App.TheTool.EngineECU();

            // With no engine ECU nothing is written, so the completed handler shows whatever
            // _alreadyRegistered last held, false on the first run.
            if (engineecu != null)
            {
                if (engineecu.VehicleRegistrationFlag())
                {
                    _alreadyRegistered = true;
                }
                else
                {
                    _alreadyRegistered = false;
                }
            }
        }

        private void _checkForAlreadyRegisteredBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Dispatcher.Invoke((Action)(() =>
            {
                // An exception thrown in DoWork, such as from VehicleRegistrationFlag, arrives
                // here in e.Error; its message replaces the prompt and Continue stays hidden.
                if (e.Error != null)
                {
                    btnContinue.Visibility = Visibility.Hidden;
                    txtRegister.Text = e.Error.Message;
                }
                else if (_alreadyRegistered)
                {
                    // Continue is hidden so registration cannot be started a second time.
                    btnContinue.Visibility = Visibility.Hidden;
                    txtRegister.Text = Properties.Resources.AlreadyRegistered;
                }
                else
                {
                    btnContinue.Visibility = Visibility.Visible;
                    txtRegister.Text = Properties.Resources.WhenRegistering;
                }
                // The page is enabled on every outcome, so the wait always ends once the check
                // completes.
                _page.EnablePage(true);
            }));
        }
    }
}
