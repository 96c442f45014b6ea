/*
 * First page of the oil pump prime flow; its continue button stacks OilPumpPrimePage1 onto the
 * parent Grid with the same PageProcedures.
 */
using System.Windows;
using System.Windows.Controls;

namespace DealerDiagnosticSystem
{
	public partial class OilPumpPrimePage0 : UserControl
	{
		private PageProcedures _page;

		public OilPumpPrimePage0(PageProcedures page)
		{
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

			InitializeComponent();

			_page = page;
		}

		private void btnContinueOilPumpPrime0_Click(object sender, RoutedEventArgs e)
		{
            ((Grid)this.Parent).Children.Add(new OilPumpPrimePage1(this._page));
		}

    }
}
