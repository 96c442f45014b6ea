/*
 * A themed control with no state of its own; the constructor only applies the theme and loads its
 * XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace DealerDiagnosticSystem
{
    public partial class DataLoggerDataItemAdd : UserControl
    {
        public DataLoggerDataItemAdd()
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
        }
    }
}
