/*
 * Holds a chart identifier and a code for one chart-type entry. The constructor stores both, then
 * applies the theme and loads the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace DealerDiagnosticSystem
{
    public partial class ChartTypeItem : UserControl
    {
        /// <summary>
        /// Set only by the constructor and never exposed.
        /// </summary>
        private string _code;
        private string _chartid;

        public string ChartId
        {
            get { return _chartid; }
            set { _chartid = value; }
        }

        public string Detail { get; set; }

        public ChartTypeItem(string chartid, string code)
        {
            _chartid = chartid;
            _code = code;
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
        }
    }
}
