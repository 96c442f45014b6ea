using System.Windows;
using System.Windows.Controls;
using DealerDiagnosticSystem.Models.ECU;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// First page of the enhanced reflash (ECU Update page, OEM cable): the unit, VIN and model
    /// number are chosen, then a report of the vehicle is made (ReportPage0 and ReportPage1 with
    /// the controller) before ECUUpdateReflashPage1 reflashes the unit.
    /// </summary>
    public partial class ECUUpdateReflashPage0 : UserControl
    {
        private PageECUUpdate _page;

        public ECUUpdateReflashPage0(PageECUUpdate page)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            _page = page;
            // The page is built before a vehicle is chosen; the list is filled when it is shown.
            IsVisibleChanged += (s, e) => { if (IsVisible) LoadECUs(); };
        }

        private void LoadECUs()
        {
            cmbECU.Items.Clear();
            foreach (IECU ecu in ECUUpdateReflashController.ReflashableECUs())
                cmbECU.Items.Add(ecu);
            cmbECU.SelectedIndex = 0;
            btnContinue.IsEnabled = cmbECU.Items.Count > 0;
            if (App.TheTool.ConnectedVehicle != null)
            {
                txtVIN.Text = App.TheTool.ConnectedVehicle.VIN;
                txtModelNumber.Text = App.TheTool.ConnectedVehicle.ModelNumber;
            }
        }

        private void btnContinueECUUpdateReflash0_Click(object sender, RoutedEventArgs e)
        {
            if (cmbECU.SelectedItem == null)
                return;
            ECUUpdateReflashController controller = new ECUUpdateReflashController(_page);
            controller.SelectedECU = (IECU)cmbECU.SelectedItem;
            controller.VIN = txtVIN.Text.Trim();
            controller.ModelNumber = txtModelNumber.Text.Trim();
            controller.setProcedureState(0);

            Grid parentGrid = (Grid)this.Parent;
            ReportPage0 reportPage0 = new ReportPage0(controller);
            parentGrid.Children.Clear();
            parentGrid.Children.Add(reportPage0);
            reportPage0.CollectData();
        }
    }
}
