/*
 * Entry page of the oil pump replacement flow: it keeps the PageProcedures and
 * OilPumpOffsetWriteTransaction it is given and, on continue, stacks OilPumpReplacementPage1 on
 * the parent Grid with both.
 */
using System.Windows;
using System.Windows.Controls;

namespace DealerDiagnosticSystem
{
    public partial class OilPumpReplacementPage0 : UserControl
    {
        private PageProcedures _page;
        private OilPumpOffsetWriteTransaction _data;

        public OilPumpReplacementPage0(PageProcedures page, OilPumpOffsetWriteTransaction data)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            _page = page;
            _data = data;
        }

        private void btnContinueOilPumpReplacement0_Click(object sender, RoutedEventArgs e)
        {
            ((Grid)this.Parent).Children.Add(new OilPumpReplacementPage1(this._page, _data));
        }
    }
}
