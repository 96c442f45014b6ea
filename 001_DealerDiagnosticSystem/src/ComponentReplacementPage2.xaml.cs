/*
 * Runs the reset step of a component replacement on a background worker. The worker resets the
 * adaptation variable whose description matches the controller's component, writes a changed
 * engine serial number, sets AfterReset and collects vehicle data again. Failures inside DoWork
 * are thrown as InvalidOperationException and shown from e.Error on completion. A cancelled or
 * aborted run stays on the page without a message. On success the report data is set and
 * ReportPage1 takes over with the same controller, while Cancel returns to a fresh
 * ComponentReplacementPage0.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DealerDiagnosticSystem.Models.ECU;
using DealerDiagnosticSystem.UI.Windows;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Shown once the report before the replacement is sent: after the component is replaced,
    /// Reset clears its adaptation value and writes the engine serial number when it changed; the
    /// vehicle's data is collected again and the report after the replacement is sent (ReportPage1,
    /// which goes on to ComponentReplacementPage4).
    /// </summary>
    public partial class ComponentReplacementPage2 : UserControl
    {
        private ComponentReplacementController _componentReplacementController;
        private PageTests _pageTests;
        private BackgroundWorker _resetWorker;
        private bool _aborted;

        public ComponentReplacementPage2(ComponentReplacementController componentReplacementController, PageTests pageTests)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();

            _componentReplacementController = componentReplacementController;
            _pageTests = pageTests;
            _pageTests.AbortTests += AbortTest;
            // Records procedure state 2 on the shared controller as soon as the page is built.
            _componentReplacementController.setProcedureState(2);
            txtComponent.Text = _componentReplacementController.SelectedComponent;

            _resetWorker = new BackgroundWorker();
            _resetWorker.WorkerSupportsCancellation = true;
            _resetWorker.DoWork += _resetWorker_DoWork;
            _resetWorker.RunWorkerCompleted += _resetWorker_RunWorkerCompleted;
        }

        public void AbortTest()
        {
            _aborted = true;
            _resetWorker.CancelAsync();
        }

        private void btnCancelComponentReplacement2_Click(object sender, RoutedEventArgs e)
        {
            // AbortTest is unhooked before leaving so the discarded page no longer reacts to
            // aborts; the main buttons are turned back on for the new first page.
            _pageTests.AbortTests -= AbortTest;
            App.TheMainWindow.EnableButtons(true, false);
            Grid parentGrid = (Grid)this.Parent;
            parentGrid.Children.Clear();
            parentGrid.Children.Add(new ComponentReplacementPage0(_pageTests));
        }

        private void btnResetComponentReplacement2_Click(object sender, RoutedEventArgs e)
        {
            // A second click while the worker runs is ignored.
            if (_resetWorker.IsBusy)
                return;
            _aborted = false;
            _pageTests.EnablePage(false);
            _resetWorker.RunWorkerAsync(App.TheTool.ConnectedVehicle);
        }

        private void _resetWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            ECU_Engine_Fentanex_M3D engine = App.TheTool.EngineECU() as ECU_Engine_Fentanex_M3D;

            // Every mapping entry is checked, and each one whose Description equals the chosen
            // component is reset. The first failed reset stops the run with an exception that
            // surfaces as e.Error. If no description matches, nothing is reset and the step still
            // goes on.
            foreach (KeyValuePair<ECU_Engine_Fentanex_M3D.AdaptationVariable, ECU_Engine_Fentanex_M3D.AdaptationVariableDesc> item in engine.AdaptationMapping)
            {
                if (item.Value.Description == _componentReplacementController.SelectedComponent && !engine.ResetAdaptive(item.Value))
                    throw new InvalidOperationException(Properties.Resources.AdaptationVariableResetFailed);
            }
            string serialNumber = _componentReplacementController.EngineSerialNumber;
            // Writes only when the number is non-empty and differs from what the engine reports;
            // an unchanged or blank number causes no write, and a failed write stops the run.
            if (!String.IsNullOrEmpty(serialNumber) && serialNumber != engine.ReadEngineSN() && !engine.WriteEngineSn(serialNumber))
                throw new InvalidOperationException(Properties.Resources.Error);

            // Set before the second collection, so the data gathered from here on counts as the
            // state after the replacement.
            _componentReplacementController.AfterReset = true;
            // As in the first collection, a false result becomes e.Cancelled.
            e.Cancel = !ReportPage0.CollectVehicleData((Models.Vehicle.Vehicle)e.Argument, _resetWorker);
        }

        private void _resetWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                _pageTests.EnablePage(true);
                // Errors are checked first, so a failed reset shows its exception text from DoWork
                // even when an abort was also requested.
                if (e.Error != null)
                {
                    Logging.Log.DebugException("Error in the component reset.", e.Error);
                    PRIVIVANMessageBox.Show(e.Error.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    return;
                }
                // A cancelled or aborted run leaves the page enabled with no message, so Reset can
                // be tried again.
                if (e.Cancelled || _aborted)
                    return;
                // This is the same hand-off as on the first page, now with AfterReset true on the
                // controller.
                ReportPage0.SetReportData(App.TheTool.ConnectedVehicle, "", ReportPage0.DealerInfo(), _componentReplacementController.SelectedComponent);
                _pageTests.AbortTests -= AbortTest;
                Grid parentGrid = (Grid)this.Parent;
                parentGrid.Children.Clear();
                parentGrid.Children.Add(new ReportPage1(_componentReplacementController, _pageTests));
            }));
        }
    }
}
