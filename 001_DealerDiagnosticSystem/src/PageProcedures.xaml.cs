using System.Windows;
using System.Windows.Controls;
using DealerDiagnosticSystem.Models.ECU;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// The Procedures page: one tab each for the injector replacement, oil pump replacement, oil
    /// pump prime and vehicle registration wizards. A tab shows only when the engine ECU supports
    /// its procedure; vehicle registration shows VehicleRegistrationNotSupportedPage instead.
    /// </summary>
    public partial class PageProcedures : UserControl
    {
        public delegate void AbortDel();
        /// <summary>
        /// Raised when the page is left or reset, so a running wizard step stops.
        /// </summary>
        public AbortDel AbortTests;

        private VehicleRegistrationPage0 _vehicleRegistrationPage;

        public PageProcedures()
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            ResetPage();
        }

        /// <summary>
        /// Stops any running step and puts every wizard back on its first page.
        /// </summary>
        public void ResetPage()
        {
            if (AbortTests != null)
                AbortTests();

            grdInjectorReplacement.Children.Clear();
            grdInjectorReplacement.Children.Add(new InjectorReplacementPage0(this, new InjectorWriteTransaction()));
            grdOilPumpReplacement.Children.Clear();
            grdOilPumpReplacement.Children.Add(new OilPumpReplacementPage0(this, new OilPumpOffsetWriteTransaction()));
            grdOilPumpPrime.Children.Clear();
            grdOilPumpPrime.Children.Add(new OilPumpPrimePage0(this));
            grdVehicleRegistration.Children.Clear();
            _vehicleRegistrationPage = new VehicleRegistrationPage0(this);
            grdVehicleRegistration.Children.Add(_vehicleRegistrationPage);
            TabControlProcedures.SelectedIndex = 0;
        }

        /// <summary>
        /// Shows the procedures the connected engine ECU supports, or the no-vehicle message.
        /// </summary>
        public void StartProcedures()
        {
            IECU engineecu = App.TheTool.CurrentVehicleId > 0 ? App.TheTool.EngineECU() : null;
            if (engineecu == null)
            {
                lblNoData.Content = App.TheTool.CurrentVehicleId > 0 ? Properties.Resources.TestsNotAvailableForThisVehicle : Properties.Resources.NoVehicleSelected;
                lblNoData.Visibility = Visibility.Visible;
                rectNoData.Visibility = Visibility.Visible;
                TabControlProcedures.IsEnabled = false;
                return;
            }

            lblNoData.Visibility = Visibility.Hidden;
            rectNoData.Visibility = Visibility.Hidden;
            TabControlProcedures.IsEnabled = true;
            tabInjectorReplacement.Visibility = engineecu.SupportsInjectorReplacement() ? Visibility.Visible : Visibility.Collapsed;
            tabOilPumpReplacement.Visibility = engineecu.SupportsOilPumpReplacement() ? Visibility.Visible : Visibility.Collapsed;
            tabOilPumpPrime.Visibility = engineecu.SupportsOilPumpPrime() ? Visibility.Visible : Visibility.Collapsed;

            if (engineecu.SupportsVehicleRegistration())
            {
                if (!(grdVehicleRegistration.Children.Contains(_vehicleRegistrationPage)))
                {
                    grdVehicleRegistration.Children.Clear();
                    grdVehicleRegistration.Children.Add(_vehicleRegistrationPage);
                }
                // The check enables the page again when it completes.
                EnablePage(false);
                _vehicleRegistrationPage.checkForAlreadyRegistered();
            }
            else
            {
                grdVehicleRegistration.Children.Clear();
                grdVehicleRegistration.Children.Add(new VehicleRegistrationNotSupportedPage());
            }

            // A hidden tab that was selected gives way to the first tab shown.
            TabItem selected = TabControlProcedures.SelectedItem as TabItem;
            if (selected == null || selected.Visibility != Visibility.Visible)
            {
                foreach (TabItem tab in TabControlProcedures.Items)
                {
                    if (tab.Visibility == Visibility.Visible)
                    {
                        tab.IsSelected = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Called when the page is left: a running wizard step is stopped.
        /// </summary>
        public void StopProcedures()
        {
            if (AbortTests != null)
                AbortTests();
        }

        /// <summary>
        /// With enable false, a wait overlay and wait cursor block the tabs until EnablePage(true).
        /// </summary>
        public void EnablePage(bool enable)
        {
            grdWait.Visibility = enable ? Visibility.Hidden : Visibility.Visible;
            this.Cursor = enable ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.Wait;
            TabControlProcedures.IsEnabled = enable;
        }
    }
}
