/*
 * Collects user notes, passes them to Logging.SubmitLogDir, and closes itself on submit or on
 * losing focus; a shared flag keeps Close from being called twice.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DealerDiagnosticSystem.UI.Windows
{
    /// <summary>
    /// Interaction logic for BugReportDialogBox.xaml
    /// </summary>
    public partial class BugReportDialogBox : Window
    {
        /// <summary>
        /// Set by CloseWindow or OnClosing, so a later deactivation or submit skips a second Close.
        /// </summary>
        bool _isClosing;

        public BugReportDialogBox()
        {
            Logging.Log.Debug("BugReportDialogBox");

            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
		        InitializeComponent();
            Title = App.WindowTitle(Title);
            // Shown from the constructor, so creating the dialog displays it without a modal wait.
            Show();
            FocusManager.SetFocusedElement(this, txtNotes);
        }

        private void btnSubmit_Click(object sender, RoutedEventArgs e) 
        {
            Logging.SubmitLogDir(txtNotes.Text.ToString());
            if (App.TheMainWindow != null)
                App.TheMainWindow.SubmittedLog();
            CloseWindow();
        }

        /// <summary>
        /// Zamyka okienko w przypadku, gdy okno zgłoszenia 
        /// utraciło w danym momencie aktywność, np. przez kliknięcie myszy poza to okno.
        /// </summary>
        private void OnDeactivated(object sender, EventArgs e) 
        {
          CloseWindow();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
          // Runs on every close path, so the app's reference to this dialog is cleared even when
          // CloseWindow was bypassed.
          App.Instance.ClearBugReportDialogBox();
          _isClosing = true;
          base.OnClosing(e);
        }

        private void CloseWindow() 
        {
          if (!_isClosing) 
          {
            _isClosing = true;
            Close();
          }
        }
    }
}
