using System;
using System.Windows;
using static DealerDiagnosticSystem.Logging;
using mkLibrary.ThemeSelector;


namespace DealerDiagnosticSystem
{

    /// <summary>
    /// Interaction logic for DiagnosticsBrowserWindow.xaml
    /// </summary>
    public partial class DiagnosticsBrowserWindow : Window
    {
        private Uri _rootUri = null;
        
        /// <summary>
        /// Constructor for the browser window.  Assigns the title.
        /// </summary>
        public DiagnosticsBrowserWindow()
        {
            MkThemeSelector.SelectTheme(this);

            InitializeComponent();
            Log.Debug("DiagnosticsBrowserWindow");

            Title = App.WindowTitle(Title);

        }

        /// <summary>
        /// Sets the browser window content.
        /// </summary>
        /// <param name="code">The code.</param>
        /// <param name="description">The code description.</param>
        /// <param name="rooturi">The address to navigate to.</param>
        public void SetContent(string code, string description, Uri rooturi)
        {
            // Kept in a field so the window holds the address it was last pointed at.
            _rootUri = rooturi;
            
            // Only the description is shown; the code argument is not used here.
            txtCodeDescription.Text = description;

            // Navigates to the given address as is; a null address throws from
            // WebBrowser.Navigate.
            webBrowser.Navigate(_rootUri);
        }
    }
}
