/*
 * First screen of the injector replacement steps: it keeps the procedures page and the shared
 * injector transaction and, on continue, adds the next step to the parent Grid without removing
 * itself, passing the same transaction object along.
 */
using System.Windows;
using System.Windows.Controls;
using static DealerDiagnosticSystem.Logging;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Interaction logic for InjectorReplacementPage0.xaml
    /// </summary>
    public partial class InjectorReplacementPage0 : UserControl
    {
        public InjectorReplacementPage0(PageProcedures page, InjectorWriteTransaction injectorData)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            this._page = page;
            this.data = injectorData;
        }

        private PageProcedures _page;
        private InjectorWriteTransaction data;
     
        private void btnContinueECUReplacement0_Click(object sender, RoutedEventArgs e)
        {
            ((Grid)this.Parent).Children.Add(new InjectorReplacementPage1(this._page, this.data));
        }
    }
}
