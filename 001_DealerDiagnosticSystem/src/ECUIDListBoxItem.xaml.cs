/*
 * A themed list box item with no logic of its own beyond applying the theme before loading its
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace DealerDiagnosticSystem
{
    public partial class ECUIDListBoxItem : UserControl
    {
        public ECUIDListBoxItem()
        {

            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();
        }
    }
}
