/*
 * A themed list whose items never stay selected: each selection change resets the index to -1 and
 * marks the event handled, so the list shows entries without keeping a selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace DealerDiagnosticSystem
{
    public partial class lstECUID : UserControl
    {
        public lstECUID()
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
        }

        private void lstECUIDItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            lstECUIDItems.SelectedIndex = -1;
            e.Handled = true;
        }
    }
}
