using System.Windows;
using System.Windows.Controls;
using DealerDiagnosticSystem.Models.ECU;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// The Reflash page (when Settings.ReflashEnabled): a connected unit is chosen and reflashed
    /// from a file through ECUUpdateReflashPage1, after the same log-in authorization.
    /// </summary>
    public partial class PageReflash : UserControl
    {
        private ECUUpdateReflashPage1 _reflashPage;

        public PageReflash()
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
        }

        /// <summary>
        /// Lists the connected units that can be reflashed; a reflash still running is kept.
        /// </summary>
        public void StartUpdate()
        {
            if (_reflashPage != null && _reflashPage.ReflashInProgress)
                return;
            cmbECU.Items.Clear();
            grdReflash.Children.Clear();
            foreach (IECU ecu in ECUUpdateReflashController.ReflashableECUs())
                cmbECU.Items.Add(ecu);
            lblNoData.Content = App.TheTool.CurrentVehicleId > 0 ? Properties.Resources.SelectECU : Properties.Resources.NoVehicleSelected;
            lblNoData.Visibility = cmbECU.Items.Count > 0 ? Visibility.Hidden : Visibility.Visible;
            cmbECU.SelectedIndex = 0;
        }

        /// <summary>
        /// Called when the page is left. A reflash that has begun runs to its end.
        /// </summary>
        public void StopECUID()
        {
            if (_reflashPage == null || !_reflashPage.ReflashInProgress)
            {
                grdReflash.Children.Clear();
                _reflashPage = null;
            }
        }

        private void cmbECU_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbECU.SelectedItem == null || (_reflashPage != null && _reflashPage.ReflashInProgress))
                return;
            ECUUpdateReflashController controller = new ECUUpdateReflashController(null);
            controller.SelectedECU = (IECU)cmbECU.SelectedItem;
            grdReflash.Children.Clear();
            _reflashPage = new ECUUpdateReflashPage1(controller);
            grdReflash.Children.Add(_reflashPage);
        }
    }
}
