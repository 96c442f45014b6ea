/*
 * Lets the user choose which injector, MAG or PTO, is being replaced. Checking either button
 * writes that position into the shared transaction and immediately runs the continue handler,
 * which adds the entry step to the parent Grid.
 */
using System.Windows;
using System.Windows.Controls;
using DealerDiagnosticSystem.UI.Windows;
using static DealerDiagnosticSystem.Logging;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Interaction logic for InjectorReplacementPage1.xaml
    /// </summary>
    public partial class InjectorReplacementPage1 : UserControl
    {
        public InjectorReplacementPage1(PageProcedures page, InjectorWriteTransaction injectorData)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            this._page = page;
            this.data = injectorData;
        }

        private PageProcedures _page;
        private InjectorWriteTransaction data;
     
        /// <summary>
        /// Advances only once the position is MAG or PTO, so clicking continue before choosing one
        /// does nothing; this page stays in the Grid under the next one.
        /// </summary>
        private void btnContinueInjectorReplacement1_Click(object sender, RoutedEventArgs e)
        {
            if (this.data.Injector == InjectorWriteTransaction.InjectorPosition.MAG ||
                this.data.Injector == InjectorWriteTransaction.InjectorPosition.PTO)
            {
                ((Grid)this.Parent).Children.Add(new InjectorReplacementPage2(this._page, this.data));
            }
        }

        private void btnMagInjector_Checked(object sender, RoutedEventArgs e)
        {
            this.data.Injector = InjectorWriteTransaction.InjectorPosition.MAG;
            this.btnContinueInjectorReplacement1_Click(sender, e);
        }

        private void btnPtoInjector_Checked(object sender, RoutedEventArgs e)
        {
            this.data.Injector = InjectorWriteTransaction.InjectorPosition.PTO;
            this.btnContinueInjectorReplacement1_Click(sender, e);
        }
    }
}
