/*
 * A login dialog that passes the trimmed username and the password to a callback supplied by its
 * caller, then closes. The constructor shows the window itself, either as a modal dialog or
 * modeless. In modeless mode, losing focus closes it without calling the callback. A shared
 * IsClosing flag ensures Close is requested only once.
 */
namespace DealerDiagnosticSystem.UI.Windows
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using DealerDiagnosticSystem.UI.Windows;

    /// <summary>
    /// Interaction logic for LogInDialogBox.xaml
    /// </summary>
    public partial class LogInDialogBox : Window
    {
        private bool IsClosing = false;
        /// <summary>
        /// Called with (username, password) when the user logs in. It is the only way the entered
        /// values leave the dialog.
        /// </summary>
        System.Action<string,string> _authorizeReflash;
        bool _modal = false;
        private bool _authorizing = false;

        public LogInDialogBox(System.Action<string,string> authorizeReflash, bool modal = false)
        {
            Logging.Log.Debug("LogInDialogBox");

            _modal = modal;

            // select the correct theme for our UI
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();
            _authorizeReflash = authorizeReflash;
            Title = App.WindowTitle(Title);
            lblLoginTitle.Content = Properties.Resources.CatTrackerLogIn;

            // ShowDialog blocks until the window closes, so in modal mode the constructor does not
            // return until the user has finished.
            if (_modal)
            {
                this.ShowDialog();
            }
            else
            {
                Show();
            }

            FocusManager.SetFocusedElement(this, txtUsername);
        }

        private void EnterClicked(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // The first Return triggers the login, and later Returns are swallowed, so the
                // callback cannot run twice from the keyboard.
                if (!_authorizing)
                {
                    this.btnLogIn_Click(sender, e);
                    _authorizing = true;
                }
                e.Handled = true;
            }
        }

        private void btnLogIn_Click(object sender, RoutedEventArgs e)
        {
            _authorizeReflash(this.txtUsername.Text.ToString().Trim(), this.txtPassword.Password);
            this.CloseWindow();
        }

        private void OnDeactivated(object sender, EventArgs e)
        {
            // A modeless login disappears when the user clicks elsewhere; a modal one stays open.
            if (!_modal)
            {
                this.CloseWindow();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            IsClosing = true;
            base.OnClosing(e);
        }

        private void CloseWindow()
        {
            if (IsClosing == false)
            {
                IsClosing = true;
                this.Close();
            }
        }
    }
}
