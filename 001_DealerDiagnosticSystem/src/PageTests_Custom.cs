/*
 * A WPF tests page that adapts its tabs to the selected vehicle and runs output-state tests and
 * reset procedures through that vehicle's ECUs. StartUpdateTestInfo sets each tab and reset
 * control from the vehicle's procedure mappings, the access level and internet availability. After
 * a short delay on a pool thread it shows a one-time warning and loads the vehicle's tests on the
 * UI thread. Picking a test builds one button per command, and each button runs its command on the
 * matching ECU off the UI thread. The reset handlers call the engine ECU cached by
 * StartUpdateTestInfo, or a gauge found in the ECU list, and report the result in a message box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;
using DealerDiagnosticSystem.Models;
using DealerDiagnosticSystem.UI.Windows;
using DealerDiagnosticSystem.Models.ECU;
using System.Windows.Input;
using DealerDiagnosticSystem.Properties;

namespace DealerDiagnosticSystem
{
    public partial class PageTests : UserControl
    {
        /// <summary>
        /// ResetPage and StopUpdateTestInfo invoke AbortTests whenever it has been assigned.
        /// </summary>
        public delegate void AbortDel();
        public AbortDel AbortTests;
        /// <summary>
        /// One command row of the selected test, paired with the button that triggers it.
        /// btnStartTest_Click finds the command to run by comparing this button reference with the
        /// clicked sender.
        /// </summary>
        struct TestCommand
        {
            public int ecuid;
            public int param1;
            public int param2;
            public int param3;
            public int param4;
            public int PriorCommandId;
            public Button button;
        }

        /// <summary>
        /// These are compared with ECUDBIdentifier to pick the gauge ECU out of App.TheTool.ECUs
        /// for the maintenance-reminder and speed-limit PIN resets.
        /// </summary>
        private const int FentanexGaugeEcuId = 43;
        private const int MedallionPowersportsGaugeEcuId = 10;

        /// <summary>
        /// Rebuilt on every test selection and emptied by ClearTests. It is read on a pool thread
        /// in btnStartTest_Click.
        /// </summary>
        private List<TestCommand> TestCommands;
        /// <summary>
        /// Cleared on each test selection and set once the user acknowledges a test's warning, so
        /// further buttons of the same test don't ask again.
        /// </summary>
        private bool _warned;
        /// <summary>
        /// Once true, the page-level output-state warning is not shown again. Nothing in this class
        /// sets it back to false.
        /// </summary>
        private bool _initialWarned;
        /// <summary>
        /// LoadTests rebuilds the list only when the current vehicle id differs from this value.
        /// ResetPage sets it to 0, and since vehicle ids must be above 0 to load, the next load
        /// always rebuilds.
        /// </summary>
        private int _lastVehicleIdShown;
        /// <summary>
        /// Assigned only in StartUpdateTestInfo. The reset button handlers all call through it, so
        /// they rely on that method having run for the current vehicle.
        /// </summary>
        private IECU _engineecu;
        /// <summary>
        /// Each row holds the test name at [0], its description at [1], its integer id at [2] and a
        /// warning message at [3]. An empty warning means no prompt is shown.
        /// </summary>
        List<object[]> _tests;
        /// <summary>
        /// The three sub-pages are created once in the constructor and hosted in their grids.
        /// ResetPage later replaces only the ECU replacement page.
        /// </summary>
        private ServiceLampPage0 _ServiceLampPage;
        private ECUReplacementPage0 _ecuReplacementPage;
        private ComponentReplacementPage0 _componentReplacementPage;

        public PageTests()
        {
            // The theme is selected before InitializeComponent, so the XAML loads with the chosen
            // theme in place.
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            TestCommands = new List<TestCommand>();

            _ServiceLampPage = new ServiceLampPage0(this);
            grdServiceLamp.Children.Add(_ServiceLampPage);

            _ecuReplacementPage = new ECUReplacementPage0(this);
            grdECUReplacement.Children.Add(_ecuReplacementPage);

            _componentReplacementPage = new ComponentReplacementPage0(this);
            grdComponentReplacement.Children.Add(_componentReplacementPage);
       
            // Without internet access, both replacement tabs start disabled. StartUpdateTestInfo
            // applies the same rule again on every update.
            if (!App.Instance.InternetEnabled)
            {
                tabECUReplacement.IsEnabled = false;
                tabComponentReplacement.IsEnabled = false;
            }

            _warned = false;
        }

        public void ResetPage()
        {
            // Running tests are aborted before the sub-pages are swapped.
            if (AbortTests != null)
                AbortTests();

            // The same service lamp instance is put back. The ECU replacement page, in contrast,
            // gets a fresh instance, so any state of the old one is dropped.
            grdServiceLamp.Children.Clear();
            grdServiceLamp.Children.Add(_ServiceLampPage);

            grdECUReplacement.Children.Clear();
            _ecuReplacementPage = new ECUReplacementPage0(this);
            grdECUReplacement.Children.Add(_ecuReplacementPage);
            // Going back to the first tab and zeroing the last vehicle id makes the next LoadTests
            // rebuild the test list even for the same vehicle.
            TabControlTests.SelectedIndex = 0;
            _lastVehicleIdShown = 0;
        }


        /// <summary>
        /// Configures the tabs and reset buttons for the current vehicle. Tabs and buttons are
        /// first set to a default state, and each procedure check then overrides that default, so
        /// the order of the blocks matters. Later blocks (Fentanex, access level, internet)
        /// deliberately override what earlier blocks set.
        /// </summary>
        public void StartUpdateTestInfo()
        {
            // A vehicle id of 0 or below means nothing is selected, and the else branch at the end
            // shows the no-vehicle message instead.
            if (App.TheTool.CurrentVehicleId > 0)
            {

                // The engine ECU decides whether the ECU-dependent tabs are enabled at all. It is
                // also kept for the reset handlers.
                _engineecu = App.TheTool.EngineECU();
                if (this._engineecu != null)
                {
                    tabOutputDrivers.IsEnabled = true;
                    tabServiceLamp.IsEnabled = true;
                    tabECUReplacement.IsEnabled = true;
                    tabVehicleRegistration.IsEnabled = true;
                    tabReset.IsEnabled = true;

                    // Get the Engine ECU for reset access and vehicle registration
                    if (_engineecu.VehicleRegistrationFlag())
                    {
                        // A set registration flag on the engine ECU disables the vehicle
                        // registration tab.
                        tabVehicleRegistration.IsEnabled = false;
                    }

                    else
                        tabVehicleRegistration.IsEnabled = true;
                }
                else
                {
                    tabOutputDrivers.IsEnabled = false;
                    tabServiceLamp.IsEnabled = false;
                    tabECUReplacement.IsEnabled = false;
                    tabVehicleRegistration.IsEnabled = false;
                    tabReset.IsEnabled = false;
                }

                // These are the defaults before the procedure checks. Service lamp, TPS and ISA
                // stay visible when the vehicle has no mapping for them. Component replacement
                // stays hidden unless the Fentanex block shows it.
                tabServiceLamp.Visibility = Visibility.Visible;
                btnResetTPS.Visibility = Visibility.Visible;
                btnResetISA.Visibility = Visibility.Visible;
                tabReset.Visibility = Visibility.Visible;
                tabComponentReplacement.Visibility = Visibility.Collapsed;

                // Adjust visibility of tests based on vehicle.
                if (App.TheDataLayer.VehicleHasProcedureMapping(App.TheTool.CurrentVehicleId, "ServiceLamp"))
                {
                    // With a mapping, the support check alone decides visibility. For example, a
                    // mapping with no support collapses the tab.
                    if (App.TheDataLayer.VehicleSupportsProcedure(App.TheTool.CurrentVehicleId, "ServiceLamp"))
                    {
                        tabServiceLamp.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tabServiceLamp.Visibility = Visibility.Collapsed;
                    }
                }

                // As with the service lamp, a vehicle with no ResetTPS mapping keeps the button
                // visible from the defaults above.
                if (App.TheDataLayer.VehicleHasProcedureMapping(App.TheTool.CurrentVehicleId, "ResetTPS"))
                {
                    if (App.TheDataLayer.VehicleSupportsProcedure(App.TheTool.CurrentVehicleId, "ResetTPS"))
                    {
                        btnResetTPS.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        btnResetTPS.Visibility = Visibility.Collapsed;
                    }
                }

                if (App.TheDataLayer.VehicleHasProcedureMapping(App.TheTool.CurrentVehicleId, "ResetISA"))
                {
                    if (App.TheDataLayer.VehicleSupportsProcedure(App.TheTool.CurrentVehicleId, "ResetISA"))
                    {
                        btnResetISA.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        btnResetISA.Visibility = Visibility.Collapsed;
                    }
                }

                // Unlike TPS and ISA, no default was set for O2, so a missing mapping explicitly
                // collapses the button.
                if (App.TheDataLayer.VehicleHasProcedureMapping(App.TheTool.CurrentVehicleId, "ResetO2"))
                {
                    if (App.TheDataLayer.VehicleSupportsProcedure(App.TheTool.CurrentVehicleId, "ResetO2"))
                    {
                        btnResetO2.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        btnResetO2.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    btnResetO2.Visibility = Visibility.Collapsed;
                }

                // Break-in hours follows the O2 pattern: a missing mapping hides the button.
                if (App.TheDataLayer.VehicleHasProcedureMapping(App.TheTool.CurrentVehicleId, "ResetEngineBreakInHours"))
                {
                    if (App.TheDataLayer.VehicleSupportsProcedure(App.TheTool.CurrentVehicleId, "ResetEngineBreakInHours"))
                    {
                        btnResetEngineBreakInHours.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        btnResetEngineBreakInHours.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    btnResetEngineBreakInHours.Visibility = Visibility.Collapsed;
                }

                // This block runs after the TPS, ISA, O2 and break-in checks so it can hide those
                // buttons again for a Fentanex vehicle. The Fentanex reset grid replaces them.
                if (App.TheDataLayer.VehicleHasProcedureMapping(App.TheTool.CurrentVehicleId, "FentanexM3DReset"))
                {
                    // The Fentanex layout applies only when a connected vehicle reports
                    // IsFentanex. Component replacement is enabled here, but the internet check
                    // near the end can disable it again.
                    if(App.TheTool.ConnectedVehicle != null && App.TheTool.ConnectedVehicle.IsFentanex == true)
                    {
                        tabOutputDrivers.IsEnabled = false;
                        tabServiceLamp.IsEnabled = false;
                        tabECUReplacement.IsEnabled = false;
                        tabComponentReplacement.IsEnabled = true;
                        tabComponentReplacement.Visibility = Visibility.Visible;
                        // disable visibility for buttons
                        btnResetTPS.Visibility = Visibility.Collapsed;
                        btnResetISA.Visibility = Visibility.Collapsed;
                        btnResetEngineBreakInHours.Visibility = Visibility.Collapsed;
                        btnResetO2.Visibility = Visibility.Collapsed;

                        // If the vehicle is mapped but doesn't support the procedure, the Fentanex
                        // reset grid is collapsed. The TPS, ISA, O2 and break-in buttons stay
                        // hidden either way.
                        if (App.TheDataLayer.VehicleSupportsProcedure(App.TheTool.CurrentVehicleId, "FentanexM3DReset"))
                        {
                            // The combo is rebuilt on every update. Access level 2 and above lists
                            // every entry in AdaptationMapping, while lower levels get only the
                            // TPS, MFF and ISC entries. The items are AdaptationVariableDesc
                            // values, which btnAdaptationVariable_Click casts back.
                            cmbAdaptationSelection.Items.Clear();
                            if (App.TheTool.AccessLevel > 1)
                            {
                                // The cast assumes the engine ECU is an ECU_Engine_Fentanex_M3D
                                // whenever the vehicle reports IsFentanex and has this mapping.
                                foreach (KeyValuePair <ECU_Engine_Fentanex_M3D.AdaptationVariable, ECU_Engine_Fentanex_M3D.AdaptationVariableDesc> avitem in ((ECU_Engine_Fentanex_M3D)this._engineecu).AdaptationMapping)
                                {
                                    cmbAdaptationSelection.Items.Add(avitem.Value);
                                }
                            }
                            else
                            {
                                cmbAdaptationSelection.Items.Add(((ECU_Engine_Fentanex_M3D)this._engineecu).AdaptationMapping[ECU_Engine_Fentanex_M3D.AdaptationVariable.TPS]);
                                cmbAdaptationSelection.Items.Add(((ECU_Engine_Fentanex_M3D)this._engineecu).AdaptationMapping[ECU_Engine_Fentanex_M3D.AdaptationVariable.MFF]);
                                cmbAdaptationSelection.Items.Add(((ECU_Engine_Fentanex_M3D)this._engineecu).AdaptationMapping[ECU_Engine_Fentanex_M3D.AdaptationVariable.ISC]);
                            }
                            cmbAdaptationSelection.SelectedIndex = 0;

                            // The item order matters: btnMaintenanceReminder_Click maps index 0 to
                            // the oil reminder and index 1 to the spark plug reminder.
                            cmbMaintenanceReminderSelection.Items.Clear();
                            cmbMaintenanceReminderSelection.Items.Add(Properties.Resources.OilMaintenanceReminder);
                            cmbMaintenanceReminderSelection.Items.Add(Properties.Resources.SparkPlugMaintenanceReminder);
                            cmbMaintenanceReminderSelection.SelectedIndex = 0;

                            grdFentanexM3DReset.Visibility = Visibility.Visible;
                            // If we're not on the component replacement tab, select the reset tab
                            if (TabControlTests.SelectedIndex != 3)
                                tabReset.IsSelected = true;
                        }
                        else
                        {
                            grdFentanexM3DReset.Visibility = Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        grdFentanexM3DReset.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    grdFentanexM3DReset.Visibility = Visibility.Collapsed;
                }

                // The DisableEngineBreakIn button needs access level 3 or higher on top of the
                // mapping. Otherwise it is hidden.
                if (App.TheDataLayer.VehicleHasProcedureMapping(App.TheTool.CurrentVehicleId, "DisableEngineBreakIn") && App.TheTool.AccessLevel > 2)
                {
                    if (App.TheDataLayer.VehicleSupportsProcedure(App.TheTool.CurrentVehicleId, "DisableEngineBreakIn"))
                    {
                        btnDisableEngineBreakIn.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        btnDisableEngineBreakIn.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    btnDisableEngineBreakIn.Visibility = Visibility.Collapsed;
                }

                // This method sets no default visibility for the ECU replacement tab. Without a
                // mapping, the tab keeps whatever state it had, including a Collapsed left by the
                // access-level check of an earlier call.
                if (App.TheDataLayer.VehicleHasProcedureMapping(App.TheTool.CurrentVehicleId, "EcuReplacement"))
                {
                    if (App.TheDataLayer.VehicleSupportsProcedure(App.TheTool.CurrentVehicleId, "EcuReplacement"))
                    {
                        tabECUReplacement.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tabECUReplacement.Visibility = Visibility.Collapsed;
                    }
                }
                // Without a ResetSpeedLimitPIN mapping, the button is hidden.
                if (App.TheDataLayer.VehicleHasProcedureMapping(App.TheTool.CurrentVehicleId, "ResetSpeedLimitPIN"))
                {
                    // Ensure the vehicle both has the mapping and supports the procedure.
                    if (App.TheDataLayer.VehicleSupportsProcedure(App.TheTool.CurrentVehicleId, "ResetSpeedLimitPIN"))
                    {
                        btnResetSpeedLimitPIN.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        btnResetSpeedLimitPIN.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    btnResetSpeedLimitPIN.Visibility = Visibility.Collapsed;
                }

                // The reset tab is shown only if at least one of these six controls is visible:
                // ISA, TPS, break-in hours, disable break-in, speed-limit PIN, or the Fentanex
                // grid.
                if (btnResetISA.Visibility == Visibility.Collapsed && btnResetTPS.Visibility == Visibility.Collapsed &&
                    btnResetEngineBreakInHours.Visibility == Visibility.Collapsed && btnDisableEngineBreakIn.Visibility == Visibility.Collapsed && btnResetSpeedLimitPIN.Visibility == Visibility.Collapsed && grdFentanexM3DReset.Visibility == Visibility.Collapsed)
                    tabReset.Visibility = Visibility.Collapsed;
                else
                    tabReset.Visibility = Visibility.Visible;

                if (!App.Instance.InternetEnabled)
                {
                    tabECUReplacement.IsEnabled = false;
                }

                // Below access level 3, the ECU replacement and service lamp tabs are hidden
                // whatever their mappings say.
                if (App.TheTool.AccessLevel < 3)
                {
                    tabECUReplacement.Visibility = Visibility.Collapsed;
                    tabServiceLamp.Visibility = Visibility.Collapsed;
                }

                // This runs after the Fentanex block, so without internet it overrides the
                // IsEnabled = true that block gave component replacement.
                if (!App.Instance.InternetEnabled)
                {
                    tabECUReplacement.IsEnabled = false;
                    tabComponentReplacement.IsEnabled = false;
                }
                //ending by making sure the required tabs are visible and enabled
                if (tabOutputDrivers.IsEnabled == false && tabServiceLamp.Visibility != Visibility.Visible && tabECUReplacement.Visibility != Visibility.Visible && tabVehicleRegistration.Visibility != Visibility.Visible &&
                    tabReset.Visibility != Visibility.Visible)
                {
                    // Returning here skips both the delayed warning and the test loading. The tab
                    // control is not made visible by this call.
                    lblNoData.Content = Properties.Resources.TestsNotAvailableForThisVehicle;
                    lblNoData.Visibility = Visibility.Visible;
                    rectNoData.Visibility = Visibility.Visible;
                    return;
                }
                else
                {
                    // The service lamp page starts its own updates as soon as the tabs are shown,
                    // before the test list is loaded.
                    TabControlTests.Visibility = Visibility.Visible;
                    lblNoData.Visibility = Visibility.Hidden;
                    rectNoData.Visibility = Visibility.Hidden;
                    // Start updating the service lamp info
                    _ServiceLampPage.StartUpdateServiceLampInfo();

                    // The pool thread waits 500 ms and then hands all UI work back to the
                    // dispatcher. The warning dialog and LoadTests therefore run on the UI thread.
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        Thread.Sleep(500);

                        Dispatcher.Invoke(new Action(() =>
                        {
                            // Needed for access level 2 customers who can not reach the OutDrivers test (Snowmobile).
                            if (App.TheMainWindow.pageIdentify.SnowVehicleSelected() && App.TheTool.AccessLevel < 3)
                            {
                                _initialWarned = true;
                            }

                            if (_initialWarned == false)
                            {
                                // The result is true for anything but Ok, so cancelling lands in
                                // the branch that opens the identify page. Because _initialWarned
                                // stays false in that case, the warning appears again on the next
                                // update.
                                bool? result = PRIVIVANMessageBox.ShowWithCheckbox(App.TheDataLayer.GetDescriptionByTagName("OutputStateTestsWarning", ""),
                                    Properties.Resources.TestWarningAcknowledgement,
                                    PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Cancel, 600, 500, true) != PRIVIVANMessageBox.PRIVIVANMessageBoxResult.Ok;
                                // Anything but Ok (ticked) means the user backed out. That leads to the identify page without loading
                                // tests.
                                if (result == true)
                                {
                                    App.TheMainWindow.OpenIdentifyPage(true);
                                    return;
                                }
                                else
                                {
                                    _initialWarned = true;
                                }
                            }


                            // With no tests, the output drivers tab is disabled and the no-data
                            // check is repeated. Now that the tab is disabled, this can show the
                            // message even when the first check passed.
                            LoadTests();
                            if (lstTestItems.Items.Count == 0)
                            {
                                tabOutputDrivers.IsEnabled = false;
                                if (tabOutputDrivers.IsEnabled == false && tabServiceLamp.Visibility != Visibility.Visible && tabECUReplacement.Visibility != Visibility.Visible && tabVehicleRegistration.Visibility != Visibility.Visible &&
                                    tabReset.Visibility != Visibility.Visible)
                                {
                                    lblNoData.Content = Properties.Resources.TestsNotAvailableForThisVehicle;
                                    lblNoData.Visibility = Visibility.Visible;
                                    rectNoData.Visibility = Visibility.Visible;
                                    return;
                                }
                            }
                            else
                            {
                                tabOutputDrivers.IsEnabled = true;
                            }
                        }));
                    });
                }
            }
            else
            {
                // nothing is selected so display the no vehicle message
                lblNoData.Content = Properties.Resources.NoVehicleSelected;
                // Below access level 3, even with no vehicle, the ECU replacement, service lamp
                // and reset tabs are hidden.
                lblNoData.Visibility = Visibility.Visible;
                rectNoData.Visibility = Visibility.Visible;
                if (App.TheTool.AccessLevel < 3)
                {
                    tabECUReplacement.Visibility = Visibility.Collapsed;
                    tabServiceLamp.Visibility = Visibility.Collapsed;
                    tabReset.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Mirrors StartUpdateTestInfo. It stops the service lamp updates, stops each ECU's
        /// test-info updates and aborts any running tests.
        /// </summary>
        public void StopUpdateTestInfo()
        {
            // Stop updating the service lamp info
            _ServiceLampPage.StopUpdateServiceLampInfo();
            // Dont need to monitor test status anymore
            lock(App.TheTool.ECUs)
                foreach (IECU ecu in App.TheTool.ECUs)
                {
                    // The ECU collection is locked while it is iterated, so other code that takes
                    // the same lock can't change it during the loop.
                    ecu.StopUpdatingTestInfo();
                }

            if (AbortTests != null)
            {
                AbortTests();   
            }
        }

        /// <summary>
        /// Does nothing unless a vehicle is selected. The list is rebuilt only when the vehicle
        /// changed since the last load. For example, loading vehicle 7 twice queries GetTests once,
        /// and after ResetPage it is queried again.
        /// </summary>
        private void LoadTests()
        {
            if (App.TheTool.CurrentVehicleId > 0)
            {
                // The wait overlay is cleared even when the list is not rebuilt.
                EnablePage(true);
                if (App.TheTool.CurrentVehicleId != _lastVehicleIdShown)
                {
                    // The data layer is passed the access level, so the tests it returns can
                    // differ by access level.
                    _tests = App.TheDataLayer.GetTests(App.TheTool.CurrentVehicleId, App.TheTool.AccessLevel);
                    spinner.Visibility = Visibility.Hidden;
                    this.txtParam3.Visibility = Visibility.Hidden;
                    txtDescription.Text = "";
                    lstTestItems.Items.Clear();
                    lstTestItems.SelectedIndex = 0;
                    foreach (object[] test in _tests)
                    {
                        TestListBoxItem thisItem = new TestListBoxItem();
                        thisItem.txtItem.Text = test[0].ToString();
                        thisItem.Description = test[1].ToString();
                        // The id must be stored as an int, or this cast throws.
                        // lstTests_SelectionChanged later uses this id to fetch the test's
                        // commands.
                        thisItem.Id = (int)test[2];
                        thisItem.WarningMessage = test[3].ToString();
                        lstTestItems.Items.Add(thisItem);
                    }
                }
                // The id is recorded on every call, whether or not the list was rebuilt.
                _lastVehicleIdShown = App.TheTool.CurrentVehicleId;
            }
        }

        /// <summary>
        /// Hides the spinner and parameter box, clears the description, and drops all command
        /// buttons along with their TestCommand entries, keeping the two lists in step.
        /// </summary>
        public void ClearTests()
        {

            spinner.Visibility = Visibility.Hidden;
            this.txtParam3.Visibility = Visibility.Hidden;
            txtDescription.Text = "";
            TestListBoxItem thisItem = new TestListBoxItem();

            thisItem.Content = Properties.Resources.SelectTest;
            stkButtons.Children.Clear();
            TestCommands.Clear();
        }

        /// <summary>
        /// Toggles the wait overlay, the cursor and the tab control together. True gives the normal
        /// idle state.
        /// </summary>
        public void EnablePage(bool enable)
        {
            if (enable)
            {
                grdWait.Visibility = Visibility.Hidden;
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                TabControlTests.IsEnabled = true;
            }
            else
            {
                grdWait.Visibility = Visibility.Visible;
                this.Cursor = System.Windows.Input.Cursors.Wait;
                TabControlTests.IsEnabled = false;
            }
        }

        private void lstTests_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the flag makes the new test's warning, if it has one, appear again on its
            // first button click.
            _warned = false;
            TestListBoxItem _selectedOuputState = (TestListBoxItem)this.lstTestItems.SelectedItem;
            if (_selectedOuputState == null)
                return;
            txtDescription.Text = _selectedOuputState.Description;
            stkButtons.Children.Clear();
            TestCommands.Clear();
            spinner.Visibility = Visibility.Hidden;
            this.txtParam3.Visibility = Visibility.Hidden;
            try
            {
                int testid = _selectedOuputState.Id;
                // Each row gives the ECU id at [0], the button caption at [1], four parameters at
                // [2] to [5] and a prior command id at [6]. A row with a non-int in those slots
                // throws here, and any commands added before it stay on the page.
                List<object[]> cmds = (List<object[]>)App.TheDataLayer.GetAllTestCommands(testid);
                foreach (object[] cmd in cmds)
                {
                    TestCommand thisCmd;
                    thisCmd.ecuid = (int)cmd[0];
                    thisCmd.param1 = (int)cmd[2];
                    thisCmd.param2 = (int)cmd[3];
                    thisCmd.param3 = (int)cmd[4];
                    thisCmd.param4 = (int)cmd[5];
                    thisCmd.PriorCommandId = (int)cmd[6];

                    TestButton tb = new TestButton();
                    thisCmd.button = tb.btn;
                    tb.btn.Content = cmd[1].ToString();
                    // Every button shares one click handler. The handler tells buttons apart only
                    // by matching the sender against the button stored in TestCommands.
                    tb.btn.Click += btnStartTest_Click;
                    TestCommands.Add(thisCmd);
                    this.stkButtons.Children.Add(tb);

                }
            }
            catch (Exception ex)
            {
                // Errors are both logged and shown to the user. The list keeps whatever buttons
                // were built before the failure.
                Logging.Log.DebugException("Error in lstTests_SelectionChanged.", ex);
                System.Windows.MessageBox.Show("Error in lstTests_SelectionChanged:" + ex.Message);
            }
        }

        private void btnStartTest_Click(object sender, RoutedEventArgs e)
        {
            // An empty warning message skips the prompt, and so does a warning already
            // acknowledged for this selection.
            TestListBoxItem _selectedOuputState = (TestListBoxItem)this.lstTestItems.SelectedItem;
            //for some tests there is a warning message we want to display first, to get users to acknowledge
            // the warning.
            if (_warned == false && _selectedOuputState.WarningMessage.Length > 0)
            {
                bool? messageresult = PRIVIVANMessageBox.ShowWithCheckbox(_selectedOuputState.WarningMessage, Properties.Resources.TestWarningAcknowledgement, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Cancel, 600, 500, true) != PRIVIVANMessageBox.PRIVIVANMessageBoxResult.Ok;
                // Cancelling the warning returns before the spinner is shown or any command is
                // queued.
                if (messageresult == true)
                    return;
                _warned = true;
            }

            spinner.Visibility = Visibility.Visible;
            // The visibility and value of txtParam3 are read here on the UI thread because the
            // worker below can't touch WPF controls.
            bool param3Visible = this.txtParam3.Visibility == System.Windows.Visibility.Visible;
            int? param3Value = this.txtParam3.Value;
            ThreadPool.QueueUserWorkItem(state =>
                                             {
                                                 try
                                                 {
                                                     TestCommand tc = new TestCommand();
                                                     // The loop leaves tc set to the command whose button
                                                     // is the sender.
                                                     foreach (TestCommand command in this.TestCommands)
                                                     {
                                                         tc = command;
                                                         if (tc.button == sender)
                                                         {
                                                             break;
                                                         }
                                                     }

                                                     IECU thisECU = null;
                                                     // The loop keeps the last ECU it looked at. The
                                                     // check afterwards rejects the result when no ECU
                                                     // matched the command's id. With an empty ECU list
                                                     // thisECU stays null, the check throws, and the
                                                     // catch below logs it.
                                                     foreach (IECU ecu in App.TheTool.ECUs)
                                                     {
                                                         thisECU = ecu;
                                                         if (thisECU.ECUDBIdentifier == tc.ecuid)
                                                         {
                                                             break;
                                                         }
                                                     }
                                                     if (thisECU.ECUDBIdentifier != tc.ecuid)
                                                         return;

                                                     // When the parameter box is visible, its value
                                                     // replaces the stored third parameter and the prior
                                                     // command is not run. A null value makes the cast
                                                     // throw, which the catch logs.
                                                     if (param3Visible)
                                                     {
                                                         int param3 = (int)param3Value;

                                                         thisECU.RunOutputStateTest(tc.param1, tc.param2, param3, tc.param4);

                                                     }
                                                     else
                                                     {
                                                         if (tc.PriorCommandId > 0)
                                                         {
                                                             //some output tests require that a command be ran before the desired command.
                                                             object[] parampriorcmd = (object[])App.TheDataLayer.GetOutputStateTestParams(tc.PriorCommandId);
                                                             // The prior command's four parameters come from the
                                                             // data layer. After sending it, the thread waits 200
                                                             // ms before the main command. The event is never
                                                             // signalled, so WaitOne simply times out.
                                                             if (parampriorcmd != null)
                                                             {
                                                                 thisECU.RunOutputStateTest((int)parampriorcmd[0], (int)parampriorcmd[1],(int)parampriorcmd[2], (int)parampriorcmd[3]);
                                                                 AutoResetEvent shortDelay = new AutoResetEvent(false);
                                                                 shortDelay.WaitOne(200);
                                                             }

                                                         }
                                                         // Both the plain path and the prior-command path end
                                                         // with this call using the stored parameters.
                                                         thisECU.RunOutputStateTest(tc.param1, tc.param2, tc.param3, tc.param4);
                                                     }

                                                 }
                                                 catch (Exception e1)
                                                 {
                                                     // Failures on this thread are logged only. The user
                                                     // sees just the spinner, which the second worker
                                                     // hides.
                                                     Logging.Log.ErrorException("Failed to start test.", e1);
                                                 }
                                             });
            // Hides the spinner after a fixed 10 seconds, whether or not the test finished. The
            // event is never signalled, so WaitOne is a plain timed wait.
            ThreadPool.QueueUserWorkItem(state =>
            {
                AutoResetEvent _autoEvent = new AutoResetEvent(false);
                _autoEvent.WaitOne(10000);
                Dispatcher.Invoke(new Action(() =>
                {
                    spinner.Visibility = Visibility.Hidden;
                }));
            });
        }

        private void btnResetTPS_Click(object sender, RoutedEventArgs e)
        {
            // Runs synchronously on the UI thread against the engine ECU cached by
            // StartUpdateTestInfo and reports the boolean result.
            if (!_engineecu.ResetTPS())
            {
                PRIVIVANMessageBox.Show(Properties.Resources.CouldNotResetTPS, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
            else
            {
                PRIVIVANMessageBox.Show(Properties.Resources.TPSReset, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }

        private void btnResetISA_Click(object sender, RoutedEventArgs e)
        {
            // The ISA button calls ResetAdaptive with no argument. The Fentanex grid uses the
            // overload that takes an adaptation variable.
            if (!_engineecu.ResetAdaptive())
            {
                PRIVIVANMessageBox.Show(Properties.Resources.CouldNotResetISA, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
            else
            {
                PRIVIVANMessageBox.Show(Properties.Resources.ISAReset, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }

        private void btnAdaptationVariable_Click(object sender, RoutedEventArgs e)
        {
            // Grab the value based off of the selected item
            ECU_Engine_Fentanex_M3D.AdaptationVariableDesc selectedItem = (ECU_Engine_Fentanex_M3D.AdaptationVariableDesc)cmbAdaptationSelection.SelectedItem;

            // The selected item is an entry placed in cmbAdaptationSelection by
            // StartUpdateTestInfo. The engine ECU is cast to the Fentanex class, as it is there.
            if (!((ECU_Engine_Fentanex_M3D)this._engineecu).ResetAdaptive(selectedItem))
            {
                PRIVIVANMessageBox.Show(Properties.Resources.AdaptationVariableResetFailed, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
            else
            {
                PRIVIVANMessageBox.Show(Properties.Resources.AdaptationVariableResetComplete, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }
        private void btnMaintenanceReminder_Click(object sender, RoutedEventArgs e)
        {
            // These strings are passed to the gauge as reminder names. Their order matches the
            // combo built in StartUpdateTestInfo.
            const string _resetOil        = "OIL";
            const string _resetSparkPlug  = "SPARK PLUG";

            // Find the Fentanex Gauge
            ECU_Gauge_Fentanex gauge = null;
            // The first ECU whose identifier equals FentanexGaugeEcuId is taken and cast to the
            // Fentanex gauge class.
            foreach(IECU local in App.TheTool.ECUs)
            {
                if (local.ECUDBIdentifier == FentanexGaugeEcuId)
                {
                    gauge = (ECU_Gauge_Fentanex)local;
                    break;
                }
            }

            if (gauge == null)
            {
                // With no matching gauge, the user sees the failure message and the detail goes to
                // the debug log.
                DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.MaintenanceReminderResetFailed, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                Logging.Log.Debug("Fentanex Gauge not found.");
                return;
            }

            bool bResetReminder = false;
            // Grab the value based off of the selected item
            if (cmbMaintenanceReminderSelection.SelectedIndex == 0)
            {
                bResetReminder = gauge.ResetReminder(_resetOil);
            }
            else if (cmbMaintenanceReminderSelection.SelectedIndex == 1)
            {
                bResetReminder = gauge.ResetReminder(_resetSparkPlug);
            }
            	
            else
            {
                // Any index other than 0 or 1, such as -1 when nothing is selected, shows the
                // failure message without contacting the gauge.
                DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.MaintenanceReminderResetFailed, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                Logging.Log.Debug("Unknown reminder.");
                return;
            }

            if (!bResetReminder)
            {
                PRIVIVANMessageBox.Show(Properties.Resources.MaintenanceReminderResetFailed, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
            else
            {
                PRIVIVANMessageBox.Show(Properties.Resources.MaintenanceReminderResetComplete, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }

        private void btnResetO2_Click(object sender, RoutedEventArgs e)
        {
            // The O2 reset reports through the same success/failure message pattern as the other
            // engine resets.
            if (!_engineecu.ResetO2())
            {
                DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.CouldNotResetO2, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }

            else
            {
                DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.O2Reset, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }

        private void btnResetEngineBreakInHours_Click(object sender, RoutedEventArgs e)
        {
            // Break-in hours are reset through the cached engine ECU.
            if (!_engineecu.ResetEngineBreakInHours())
            {
                DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.CouldNotResetEngineBreakInHours, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }

            else
            {
                DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.EngineBreakInHoursWereReset, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }

        private void btnDisableEngineBreakIn_Click(object sender, RoutedEventArgs e)
        {
            // Reached only when the button is visible, which StartUpdateTestInfo allows from
            // access level 3 up.
            if (!_engineecu.DisableEngineBreakIn())
            {
                DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.CouldNotDisableEngineBreakIn, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
            else
            {
                DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.EngineBreakInDisabled, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }

        /// <summary>
        /// Perform the Reset Speed Limit PIN reset.
        /// </summary>
        private void btnResetSpeedLimitPIN_Click(object sender, RoutedEventArgs e)
        {
            // Find the Fentanex or Powersports Gauge
            IECU gauge = null;
            // The first ECU in list order whose identifier matches either gauge id is used. For
            // example, if the Medallion gauge comes before the Fentanex one, the Medallion gauge
            // is chosen.
            foreach (IECU local in App.TheTool.ECUs)
            {
                if (local.ECUDBIdentifier == FentanexGaugeEcuId)
                {
                    gauge = (ECU_Gauge_Fentanex)local;
                    break;
                }
                else if (local.ECUDBIdentifier == MedallionPowersportsGaugeEcuId)
                {
                    gauge = (ECU_Gauge_Medallion_Powersports)local;
                    break;
                }
            }

            // Ensure the gauge was found
            if (gauge == null)
            {
                // The same failure message is used for a missing gauge and for a failed reset.
                // Only the log line tells them apart.
                DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.CouldNotResetSpeedLimitPIN, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                Logging.Log.Debug("Fentanex or Powersports Gauge not found.");
                return;
            }

            // Handle the click
            if (!gauge.ResetSpeedLimitPIN())
            {
                // The reset is called through IECU, so it runs whichever gauge class was found.
                DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.CouldNotResetSpeedLimitPIN, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
            else
            {
                DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.SpeedLimitPINReset, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }
    }
}
