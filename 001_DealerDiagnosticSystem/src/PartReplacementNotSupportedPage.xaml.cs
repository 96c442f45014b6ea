/*
 * A page with no logic: its constructor only applies the theme and loads the XAML layout.
 */
using System.Windows.Controls;

namespace DealerDiagnosticSystem
{
	public partial class VehicleRegistrationNotSupportedPage : UserControl
    {
        public VehicleRegistrationNotSupportedPage()
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();
        }
    }
}
