/*
 * A modal dialog that collects web proxy credentials. Pressing Return or the login button sets
 * DialogResult to true and closes, and the caller reads the entered values from the dialog's
 * controls.
 */
namespace DealerDiagnosticSystem.UI.Windows
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using DealerDiagnosticSystem.UI.Windows;

    /// <summary>
    /// Interaction logic for WebProxyCredentialsDialogBox.xaml
    /// </summary>
    public partial class WebProxyCredentialsDialogBox : Window
    {
        public WebProxyCredentialsDialogBox()
        {
            // select the correct theme for our UI
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();
            Logging.Log.Debug("WebProxyCredentialsDialogBox");
            Title = App.WindowTitle(Title);

            FocusManager.SetFocusedElement(this, txtUsername);
        }

        /// <summary>
        /// Return does the same as clicking the login button and is marked handled so it goes no
        /// further.
        /// </summary>
        private void EnterClicked(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                btnLogIn_Click(sender, e);
                e.Handled = true;
            }
        }
        private void btnLogIn_Click(object sender, RoutedEventArgs e)
        {
            // A caller that opened the dialog with ShowDialog gets true back. Closing any other
            // way leaves the result unset.
            this.DialogResult = true;
            this.Close();
        }
    }
}
