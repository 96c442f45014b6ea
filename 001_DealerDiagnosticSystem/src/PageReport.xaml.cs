using System.Windows.Controls;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// The Report page: hosts ReportPage0 (collect the vehicle's data, add the notes), which
    /// leads to ReportPage1 (the report, saved and uploaded), or opens an archived report.
    /// </summary>
    public partial class PageReport : UserControl
    {
        private ReportPage0 _reportPage0;

        public PageReport()
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
        }

        /// <summary>
        /// Starts over on a new ReportPage0 that collects fresh data from the vehicle.
        /// </summary>
        public void StartReport()
        {
            StopReport();
            grdReport.Children.Clear();
            _reportPage0 = new ReportPage0(this);
            grdReport.Children.Add(_reportPage0);
            _reportPage0.CollectData();
        }

        /// <summary>
        /// Called when the page is left: a collection still running is cancelled.
        /// </summary>
        public void StopReport()
        {
            if (_reportPage0 != null)
            {
                _reportPage0.Cancel();
            }
        }
    }
}
