using System;
using System.Windows;
using static DealerDiagnosticSystem.Logging;
using mkLibrary.ThemeSelector;


namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Interaction logic for GD_BrowserWindow.xaml
    /// </summary>
    public partial class GD_BrowserWindow : Window
    {
        /// <summary>
        /// Constructor for the browser window.  Assigns the title.
        /// </summary>
        public GD_BrowserWindow()
        {
            MkThemeSelector.SelectTheme(this);

            InitializeComponent();
            Log.Debug("GD_BrowserWindow");

            Title = App.WindowTitle(Title);
        }

        /// <summary>
        /// Sets the browser window content.
        /// </summary>
        /// <param name="url">The address to navigate to.</param>
        public void SetContent(string url)
        {
            // An address that is not absolute makes the Uri constructor throw before any
            // navigation.
            var uri = new Uri(url);

            // The handler is added on every call, so repeated calls stack handlers that each hide
            // script errors after navigation.
            webBrowser.Navigated += (a, b) => webBrowser.HideScriptErrors(true);

            webBrowser.Navigate(uri);
        }
    }
}
