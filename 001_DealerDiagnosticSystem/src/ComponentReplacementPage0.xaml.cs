/*
 * Lets the user pick which engine adaptation value to reset and confirm the engine serial number,
 * then collects vehicle data on a background worker before handing the shared
 * ComponentReplacementController to ReportPage1. The Continue handler stores the choices on the
 * controller and resets AfterReset and the procedure state to 0. The completion handler runs its
 * UI work through the dispatcher. On error, cancellation or abort it re-enables the page and
 * stays. On success it stores the report data, unhooks AbortTest from PageTests and replaces this
 * page in the parent Grid.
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
    /// First page of a component replacement on a Fentanex engine: the component (its adaptation
    /// value is reset after the replacement) and the engine serial number are chosen, the
    /// vehicle's data is collected, and a report of the state before the replacement is sent
    /// (ReportPage1, which goes on to ComponentReplacementPage2).
    /// </summary>
    public partial class ComponentReplacementPage0 : UserControl
    {
        private PageTests _pageTests;
        private ComponentReplacementController _componentReplacementController;
        private BackgroundWorker _collectWorker;
        /// <summary>
        /// Set by AbortTest and cleared on each Continue. CancelAsync only asks the worker to stop,
        /// so a DoWork that finishes anyway may not report e.Cancelled; this flag still keeps the
        /// page from moving on.
        /// </summary>
        private bool _aborted;

        public ComponentReplacementPage0(PageTests pageTests)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();

            _pageTests = pageTests;
            // The handler is removed only at the hand-off to ReportPage1, so an abort from
            // PageTests reaches this page for its whole active life.
            _pageTests.AbortTests += AbortTest;
            _componentReplacementController = new ComponentReplacementController();

            _collectWorker = new BackgroundWorker();
            _collectWorker.WorkerSupportsCancellation = true;
            _collectWorker.DoWork += _collectWorker_DoWork;
            _collectWorker.RunWorkerCompleted += _collectWorker_RunWorkerCompleted;

            // The page is built before a vehicle is chosen; the list is filled when it is shown.
            IsVisibleChanged += (s, e) => { if (IsVisible) LoadComponents(); };
        }

        public void AbortTest()
        {
            _aborted = true;
            _collectWorker.CancelAsync();
        }

        /// <summary>
        /// Runs each time the page becomes visible, so the list is rebuilt for the engine connected
        /// now; clearing first keeps repeated showings from adding duplicates.
        /// </summary>
        private void LoadComponents()
        {
            ECU_Engine_Fentanex_M3D engine = App.TheTool.EngineECU() as ECU_Engine_Fentanex_M3D;
            cmbComponent.Items.Clear();
            // Without an ECU_Engine_Fentanex_M3D engine the list stays empty and Continue is
            // disabled, so no replacement can start.
            btnContinue.IsEnabled = engine != null;
            if (engine == null)
                return;
            // The same choice as the Reset tab: access levels above 1 get every adaptation value,
            // lower levels TPS, MFF and ISC.
            if (App.TheTool.AccessLevel > 1)
            {
                foreach (KeyValuePair<ECU_Engine_Fentanex_M3D.AdaptationVariable, ECU_Engine_Fentanex_M3D.AdaptationVariableDesc> item in engine.AdaptationMapping)
                {
                    cmbComponent.Items.Add(item.Value);
                }
            }
            else
            {
                cmbComponent.Items.Add(engine.AdaptationMapping[ECU_Engine_Fentanex_M3D.AdaptationVariable.TPS]);
                cmbComponent.Items.Add(engine.AdaptationMapping[ECU_Engine_Fentanex_M3D.AdaptationVariable.MFF]);
                cmbComponent.Items.Add(engine.AdaptationMapping[ECU_Engine_Fentanex_M3D.AdaptationVariable.ISC]);
            }
            // Preselects the first entry so Continue has a component even if the user never opens
            // the list.
            cmbComponent.SelectedIndex = 0;
            // The engine's current serial number is the default; Page2 writes the number only if
            // it differs from what the engine reports.
            txtEngineSerialNumber.Text = engine.ReadEngineSN();
        }

        private void btnContinueComponentReplacement0_Click(object sender, RoutedEventArgs e)
        {
            // A click while a collection is running is ignored, so the worker is never started
            // twice.
            if (cmbComponent.SelectedItem == null || _collectWorker.IsBusy)
                return;
            // Page2 resets only the adaptation variable whose Description equals this string, so
            // the text stored here decides what gets reset.
            _componentReplacementController.SelectedComponent = cmbComponent.SelectedItem.ToString();
            _componentReplacementController.EngineSerialNumber = txtEngineSerialNumber.Text.Trim();
            // False marks the data about to be collected as the state before the replacement;
            // Page2 sets it true before its second collection.
            _componentReplacementController.AfterReset = false;
            _componentReplacementController.setProcedureState(0);
            _aborted = false;
            _pageTests.EnablePage(false);
            App.TheMainWindow.EnableButtons(false, false);
            // The vehicle is read at click time and handed to DoWork as e.Argument.
            _collectWorker.RunWorkerAsync(App.TheTool.ConnectedVehicle);
        }

        private void _collectWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // A false result from CollectVehicleData becomes e.Cancelled, so completion treats it
            // like an abort; an exception thrown here arrives as e.Error.
            e.Cancel = !ReportPage0.CollectVehicleData((Models.Vehicle.Vehicle)e.Argument, _collectWorker);
        }

        private void _collectWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                _pageTests.EnablePage(true);
                // Any failure, cancellation or abort leaves the user on this page with the main
                // buttons back on; only an exception produces a message.
                if (e.Error != null || e.Cancelled || _aborted)
                {
                    App.TheMainWindow.EnableButtons(true, false);
                    if (e.Error != null)
                    {
                        Logging.Log.DebugException("Error collecting report data.", e.Error);
                        PRIVIVANMessageBox.Show(Properties.Resources.ErrorCollectingReportData, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    }
                    return;
                }
                ReportPage0.SetReportData(App.TheTool.ConnectedVehicle, "", ReportPage0.DealerInfo(), _componentReplacementController.SelectedComponent);
                // AbortTest is removed before this page is dropped, so later aborts no longer
                // reach it; the parent must be a Grid for the cast below.
                _pageTests.AbortTests -= AbortTest;
                Grid parentGrid = (Grid)this.Parent;
                parentGrid.Children.Clear();
                parentGrid.Children.Add(new ReportPage1(_componentReplacementController, _pageTests));
            }));
        }
    }
}
