/*
 * A themed list box item for packet entries; its code only applies the theme and then loads its
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace DealerDiagnosticSystem
{
    public partial class SLPacketListBoxItem : UserControl
    {
        public SLPacketListBoxItem()
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
        }
    }
}
