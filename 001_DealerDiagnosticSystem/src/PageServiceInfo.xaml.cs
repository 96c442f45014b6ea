/*
 * Fills a service-information page with one parts tab and up to six manual tabs (two each for
 * service, operator and wiring) for the connected vehicle, each shown in its own embedded web
 * browser. StartPage runs from the constructor: it builds the parts address, asks the data layer
 * for the manual addresses, and shows or hides tabs based on what comes back. Clicking a tab then
 * loads its document. Manuals are read from a per-user Documents cache when present; otherwise the
 * browser goes to the web address while a single background Downloader fills the cache for next
 * time. A small extension class turns off the script-error dialogs of every browser on the page.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using static DealerDiagnosticSystem.Logging;
using System.Windows.Navigation;
using DealerDiagnosticSystem.UI.Windows;
using mshtml;
using System.Reflection;

namespace DealerDiagnosticSystem
{
    public partial class PageServiceInfo : UserControl
    {
        /// <summary>
        /// Parts page address, rebuilt by both StartPage and StartParts from the PartsUrl setting
        /// and, when known, the vehicle's model number.
        /// </summary>
        private string _partsurl;
        /// <summary>
        /// Key of the vehicle whose parts page was last opened. StartParts compares against it so
        /// it can skip reloading the parts page for the same vehicle.
        /// </summary>
        private string _lastmodelnumber;        
        /// <summary>
        /// The manual and diagram fields below hold the first and second address returned for each
        /// kind, or null when there is none. The tab, reload and open-in-browser handlers read
        /// them.
        /// </summary>
        private string _servicemanualurl1;
        private string _servicemanualurl2;
        private string _operatormanualurl1;
        private string _operatormanualurl2;
        private string _wiringdiagramurl1;
        private string _wiringdiagramurl2;
        /// <summary>
        /// Non-null while a background document download is running. Only one download runs at a
        /// time, and the download callbacks set it back to null.
        /// </summary>
        private Downloader _document_downloader = null;

        public PageServiceInfo()
        {
            // The theme is applied before InitializeComponent builds the XAML content.
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();
            // Tabs and addresses are set up as soon as the control is built, so they reflect the
            // vehicle connected at that moment.
            this.StartPage();

        }

        public void StartPage()
        {
            try
            {
                // Service data needs both an internet connection and a connected vehicle with a
                // positive id. Otherwise the else branch shows only the no-data notice.
                if (App.Instance.InternetEnabled && App.TheTool.CurrentVehicleId > 0)
                {
                    bool show_something = false;

                    this._partsurl = null;

                    show_something = true;
                    if (App.TheTool.ConnectedVehicle.ModelNumber != null)
                    {
                        // The model number is appended as is, with no separator or encoding. For
                        // example, setting "P" with model "M100" gives "PM100".
                        _partsurl = Properties.Settings.Default.PartsUrl + App.TheTool.ConnectedVehicle.ModelNumber;
                    }
                    else
                    {
                        _partsurl = Properties.Settings.Default.PartsUrl;    
                    }
                    
                    this.tabPartsInfo.Visibility = Visibility.Visible;
                    // When the tab is enabled, StartParts also rebuilds the address and opens the
                    // parts page, but only if the vehicle key has changed.
                    this.tabPartsInfo.IsEnabled = (_partsurl != null);
                    if (this.tabPartsInfo.IsEnabled)
                    {
                        this.StartParts();
                    }

                    object[] objs = null;

                    // The returned string array is held as object[] through array covariance, so
                    // each entry is cast back to string below.
                    object[] temp = App.TheDataLayer.GetManualsForVehicle(App.TheTool.ConnectedVehicle.AppId, "service");
                    objs = temp;
                    if (objs != null)
                    {
                        // Only the first two entries are used and any further entries are ignored.
                        // Missing entries leave the matching url null.
                        _servicemanualurl1 = (objs.Length > 0) ? (string)objs[0] : null;
                        _servicemanualurl2 = (objs.Length > 1) ? (string)objs[1] : null;
                        // A null or empty address counts as missing. Collapsed takes the tab out
                        // of the tab strip's layout.
                        tabServiceManual1.Visibility = ((_servicemanualurl1 != null) && (!_servicemanualurl1.Equals(""))) ? Visibility.Visible : Visibility.Collapsed;
                        tabServiceManual2.Visibility = ((_servicemanualurl2 != null) && (!_servicemanualurl2.Equals(""))) ? Visibility.Visible : Visibility.Collapsed;
                    }
                    else
                    {
                        _servicemanualurl1 = null;
                        _servicemanualurl2 = null;
                        // With no list at all the tabs are made Hidden rather than Collapsed, so
                        // they are invisible but still take up layout space.
                        tabServiceManual1.Visibility = Visibility.Hidden;
                        tabServiceManual2.Visibility = Visibility.Hidden;
                    }
                    if ((tabServiceManual1.Visibility == Visibility.Visible) || (tabServiceManual2.Visibility == Visibility.Visible))
                    {
                        show_something = true;
                    }

                    // Operator manuals and, after them, wiring diagrams follow the same two-slot
                    // rules as the service manuals: extra entries are ignored, and an empty string
                    // is treated as missing.
                    string[] manuals = App.TheDataLayer.GetManualsForVehicle(App.TheTool.ConnectedVehicle.AppId, "operator");
                    if (manuals != null)
                    {
                        _operatormanualurl1 = (manuals.Length > 0) ? manuals[0] : null;
                        _operatormanualurl2 = (manuals.Length > 1) ? manuals[1] : null;
                        tabOperatorManual1.Visibility = ((_operatormanualurl1 != null) && (!_operatormanualurl1.Equals(""))) ? Visibility.Visible : Visibility.Collapsed;
                        tabOperatorManual2.Visibility = ((_operatormanualurl2 != null) && (!_operatormanualurl2.Equals(""))) ? Visibility.Visible : Visibility.Collapsed;
                    }
                    else
                    {
                        _operatormanualurl1 = null;
                        _operatormanualurl2 = null;
                        tabOperatorManual1.Visibility = Visibility.Hidden;
                        tabOperatorManual2.Visibility = Visibility.Hidden;
                    }
                    if ((tabOperatorManual1.Visibility == Visibility.Visible) || (tabOperatorManual2.Visibility == Visibility.Visible))
                    {
                        show_something = true;
                    }

                    string[] wiring = App.TheDataLayer.GetManualsForVehicle(App.TheTool.ConnectedVehicle.AppId, "wiring");
                    if (wiring != null)
                    {
                        _wiringdiagramurl1 = (wiring.Length > 0) ? wiring[0] : null;
                        _wiringdiagramurl2 = (wiring.Length > 1) ? wiring[1] : null;
                        tabWiringDiagram1.Visibility = ((_wiringdiagramurl1 != null) && (!_wiringdiagramurl1.Equals(""))) ? Visibility.Visible : Visibility.Collapsed;
                        tabWiringDiagram2.Visibility = ((_wiringdiagramurl2 != null) && (!_wiringdiagramurl2.Equals(""))) ? Visibility.Visible : Visibility.Collapsed;
                    }
                    else
                    {
                        _wiringdiagramurl1 = null;
                        _wiringdiagramurl2 = null;
                        tabWiringDiagram1.Visibility = Visibility.Hidden;
                        tabWiringDiagram2.Visibility = Visibility.Hidden;
                    }
                    if ((tabWiringDiagram1.Visibility == Visibility.Visible) || (tabWiringDiagram2.Visibility == Visibility.Visible))
                    {
                        show_something = true;
                    }

                    // The tab control and the no-data label with its rectangle are switched as a
                    // pair, so exactly one of them is visible.
                    if (show_something)
                    {
                        lblNoData.Visibility = Visibility.Collapsed;
                        rectNoData.Visibility = Visibility.Collapsed;
                        this.tbServiceInfo.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        lblNoData.Visibility = Visibility.Visible;
                        rectNoData.Visibility = Visibility.Visible;
                        this.tbServiceInfo.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    // No internet or no vehicle. All tabs are hidden and the address fields keep
                    // whatever values they had before.
                    lblNoData.Visibility = Visibility.Visible;
                    rectNoData.Visibility = Visibility.Visible;
                    this.tbServiceInfo.Visibility = Visibility.Collapsed;
                    this.tabPartsInfo.Visibility = Visibility.Hidden;
                    tabServiceManual1.Visibility = Visibility.Hidden;
                    tabServiceManual1.Visibility = Visibility.Hidden;
                    tabServiceManual2.Visibility = Visibility.Hidden;
                    tabOperatorManual1.Visibility = Visibility.Hidden;
                    tabOperatorManual2.Visibility = Visibility.Hidden;
                    tabWiringDiagram1.Visibility = Visibility.Hidden;
                    tabWiringDiagram2.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception error)
            {
                // Any failure while setting up is only logged, and the page stays as far as it
                // got.
                Log.DebugException("Error in StartPage().", error);
            }
            // This runs after the try block whether it succeeded or not, so every browser on the
            // page has script-error dialogs turned off, even when there is no data.
            this.HideScriptErrors(this.webBrowserPartsInfo, true);
            this.HideScriptErrors(this.webBrowserServiceManual1, true);
            this.HideScriptErrors(this.webBrowserServiceManual2, true);
            this.HideScriptErrors(this.webBrowserOperatorManual1, true);
            this.HideScriptErrors(this.webBrowserOperatorManual2, true);
            this.HideScriptErrors(this.webBrowserWiringDiagram1, true);
            this.HideScriptErrors(this.webBrowserWiringDiagram2, true);
        }

        public void StopPage()
        {
        }

        /// <summary>
        /// After a parts page finishes loading, the browser is made visible and its HTML document
        /// is given focus.
        /// </summary>
        private void PartsInfoLoadCompletedEventHandler(object sender, NavigationEventArgs e)
        {
            
            this.webBrowserPartsInfo.Visibility = Visibility.Visible;

            // init browser
            if (this.webBrowserPartsInfo.Document != null)
            {
                // The COM document is reached through the mshtml interop type to call focus on it.
                HTMLDocument document = (HTMLDocument)this.webBrowserPartsInfo.Document as HTMLDocument;
                document.focus();
            }
        }

        private void webBrowserPartsInfo_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// Loads the content for whichever tab is now selected. The tab is found through the
        /// control's SelectedIndex and matched by its XAML Name, so renaming a tab in XAML breaks
        /// the match here.
        /// </summary>
        private void TabItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is TabControl)
            {
                // The selected item comes from tbServiceInfo's index but is taken from the
                // sender's items, which assumes the sender is that same tab control.
                string tab = (((sender as TabControl).Items[this.tbServiceInfo.SelectedIndex] as TabItem)).Name;
                if (tab == "tabPartsInfo")
                {
                    StartParts();
                }
                if (tab == "tabServiceManual1")
                {
                    loadDocument(webBrowserServiceManual1, _servicemanualurl1);
                }
                if (tab == "tabServiceManual2")
                {
                    loadDocument(webBrowserServiceManual2, _servicemanualurl2);
                }
                if (tab == "tabOperatorManual1")
                {
                    loadDocument(webBrowserOperatorManual1, _operatormanualurl1);
                }
                if (tab == "tabOperatorManual2")
                {
                    loadDocument(webBrowserOperatorManual2, _operatormanualurl2);
                }
                if (tab == "tabWiringDiagram1")
                {
                    loadDocument(webBrowserWiringDiagram1, _wiringdiagramurl1);
                }
                if (tab == "tabWiringDiagram2")
                {
                    loadDocument(webBrowserWiringDiagram2, _wiringdiagramurl2);
                }
                // Marking the event handled stops it from bubbling further, but only when the
                // sender was a TabControl.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shows a manual in the given browser. Any navigation in progress is stopped first, then
        /// the browser opens the cached copy if one exists; otherwise it opens the web address and
        /// starts a download so the next visit uses the cache.
        /// </summary>
        private void loadDocument(WebBrowser browser, string url)
        {
            try
            {
                // Stopping is done through script in the current page. Failures, for example when
                // no page is loaded, are ignored so that loading goes ahead.
                browser.InvokeScript("eval", new object[] { "document.execCommand('Stop');" });
            }
            catch
            {
            }
            try
            {
                string filename = Path.GetFileName(url);
                // The cache key is only the last path segment. An address ending in
                // "/a/manual.pdf" maps to "<UserDataPath>\Documents\manual.pdf", so two addresses
                // ending in the same file name share one cached file.
                string dest_path = Path.Combine(App.TheConfig.UserDataPath, "Documents\\") + filename;
                Log.Debug("Try document " + dest_path);
                if (!Directory.Exists(Path.GetDirectoryName(dest_path)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest_path));
                }
                // While the download runs, the browser shows the live address. The cache is only
                // read on a later call.
                if (!File.Exists(dest_path))
                {
                    // do download              
                    browser.Navigate(url);
                    downloadDocument(url);
                }
                else
                {
                    browser.Navigate(dest_path);
                }
            }
            catch (Exception error)
            {
                // Errors in building the path, creating the folder or navigating are shown to the
                // user, unlike the other handlers, which only log.
                PRIVIVANMessageBox.Show("Error getting document. " + error.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        /// <summary>
        /// Blocks script errors from the webbrowser.
        /// </summary>
        /// <param name="wb">The webbrowser.</param>
        /// <param name="Hide"><c>true</c>Don't show script errors. <c>false</c>Show script errors.</param>
        public void HideScriptErrors(WebBrowser wb, bool Hide)
        {
            // Forwards to the WebBrowserExtensions method of the same name below.
            wb.HideScriptErrors(Hide);
        }
        
        /// <summary>
        /// Starts a background download of the address into the same cache path that loadDocument
        /// uses. It repeats the existence and folder checks, so it is self-contained when called on
        /// its own.
        /// </summary>
        private void downloadDocument(string url)
        {
            string filename = Path.GetFileName(url);
            
            string dest_path = Path.Combine(App.TheConfig.UserDataPath, "Documents\\") + filename;

            if (!File.Exists(dest_path))
            {
                Log.Debug("Downloading document " + dest_path);
                if (!Directory.Exists(Path.GetDirectoryName(dest_path)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest_path));
                }
                // If a download is already running, this request is dropped rather than queued.
                // Opening another uncached manual in the meantime therefore downloads nothing for
                // it.
                if (_document_downloader == null)
                {
                    // No progress callback is given. The error and success callbacks clear
                    // _document_downloader so that a new download can start.
                    _document_downloader = new Downloader(url, dest_path, null, this.OnDocumentDownloadError, this.OnDocumentDownloadSuccess);
                    _document_downloader.Start();
                }
            }
        }

        private void OnDocumentDownloadError(Downloader sender, Exception e)
        {
            try
            {
                Log.Debug("OnDocumentDownloadError " + e.Message);
                // The file at the destination is deleted so that a partial download is not later
                // taken as a complete cached copy by loadDocument.
                File.Delete(_document_downloader.DestPath); 
            }
            catch (Exception error)
            {
                Log.DebugException("Error in OnDocumentDownloadError.", error);
            }
            // This is cleared even if the delete fails, so later downloads are not blocked.
            _document_downloader = null;
        }

        private void OnDocumentDownloadSuccess()
        {
            Log.Debug("OnDocumentDownloadSuccess");
            // The file now exists at the cache path, so loadDocument will open it locally from the
            // next call on.
            _document_downloader = null;
        }


        /// <summary>
        /// The reload handlers point their browser straight at the stored web address and bypass
        /// the local cache. Failures are only logged.
        /// </summary>
        private void btnReloadParts_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.webBrowserPartsInfo.Navigate(_partsurl);
            }
            catch (System.Exception error)
            {
                Log.DebugException("Error in btnReloadParts_Click", error);
            }
        }

        /// <summary>
        /// Reloads the first service manual from its web address, even when a cached copy exists.
        /// </summary>
        private void btnReloadServiceManual1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.webBrowserServiceManual1.Navigate(_servicemanualurl1);
            }
            catch (System.Exception error)
            {
                Log.DebugException("Error in btnReloadServiceManual1_Click", error);
            }
        }

        private void btnReloadServiceManual2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.webBrowserServiceManual2.Navigate(_servicemanualurl2);
            }
            catch (System.Exception error)
            {
                Log.DebugException("Error in btnReloadServiceManual2_Click", error);
            }
        }

        private void btnReloadOperatorManual1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.webBrowserOperatorManual1.Navigate(_operatormanualurl1);
            }
            catch (System.Exception error)
            {
                Log.DebugException("Error in btnReloadOperatorManual1_Click", error);
            }
        }

        private void btnReloadOperatorManual2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.webBrowserOperatorManual2.Navigate(_operatormanualurl2);
            }
            catch (System.Exception error)
            {
                Log.DebugException("Error in btnReloadOperatorManual2_Click", error);
            }
        }

        private void btnReloadWiringDiagram1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.webBrowserWiringDiagram1.Navigate(_wiringdiagramurl1);
            }
            catch (System.Exception error)
            {
                Log.DebugException("Error in btnReloadWiringDiagram1_Click", error);
            }
        }

        private void btnReloadWiringDiagram2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.webBrowserWiringDiagram2.Navigate(_wiringdiagramurl2);
            }
            catch (System.Exception error)
            {
                Log.DebugException("Error in btnReloadWiringDiagram2_Click", error);
            }
        }
      
        /// <summary>
        /// The open-in-browser handlers give the stored address to the operating system shell,
        /// which opens it in the default program outside this application. A null or empty address
        /// fails there and is only logged.
        /// </summary>
        private void btnLoadInBrowser_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(_partsurl);
            }
            catch (System.Exception error)
            {
                Log.DebugException("Error in btnLoadInBrowser_Click", error);
            }
        }

        private void btnLoadInBrowserSM1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(_servicemanualurl1);
            }
            catch (System.Exception error)
            {
                Log.DebugException("Error in btnLoadInBrowserSM1_Click", error);
            }
        }

        private void btnLoadInBrowserSM2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(_servicemanualurl2);
            }
            catch (System.Exception error)
            {
                Log.DebugException("Error in btnLoadInBrowserSM2_Click", error);
            }
        }

        private void btnLoadInBrowserOM1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(_operatormanualurl1);
            }
            catch (System.Exception error)
            {
                Log.DebugException("Error in btnLoadInBrowserOM1_Click", error);
            }
        }

        private void btnLoadInBrowserOM2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(_operatormanualurl2);
            }
            catch (System.Exception error)
            {
                Log.DebugException("Error in btnLoadInBrowserOM2_Click", error);
            }
        }

        private void btnLoadInBrowserWD1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(_wiringdiagramurl1);
            }
            catch (System.Exception error)
            {
                Log.DebugException("Error in btnLoadInBrowserWD1_Click", error);
            }
        }

        private void btnLoadInBrowserWD2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(_wiringdiagramurl2);
            }
            catch (System.Exception error)
            {
                Log.DebugException("Error in btnLoadInBrowserWD2_Click", error);
            }
        }

        /// <summary>
        /// Rebuilds the parts address and opens it in the parts browser, but only when the vehicle
        /// key differs from the last one used.
        /// </summary>
        private void StartParts()
        {
            string modelnumber = null;

            try
            {
                if (App.TheTool.ConnectedVehicle.ModelNumber != null)
                {
                    _partsurl = Properties.Settings.Default.PartsUrl + App.TheTool.ConnectedVehicle.ModelNumber;
                    modelnumber = App.TheTool.ConnectedVehicle.ModelNumber;
                }
                else
                {
                    _partsurl = Properties.Settings.Default.PartsUrl;
                    // Without a model number, the vehicle's unique id becomes the key instead,
                    // while the address is the bare setting.
                    modelnumber = App.TheTool.ConnectedVehicle.UniqueVehicleId;
                }

                // The final fallback is the application id as text. For example, model null,
                // unique id null and AppId 42 give the key "42".
                if (modelnumber == null)
                {
                    modelnumber = App.TheTool.ConnectedVehicle.AppId.ToString();
                }

                // A new vehicle key forces navigation. The same key leaves the current parts page
                // as it is, including any browsing the user did in it.
                if (modelnumber != _lastmodelnumber)
                {
                    // Selects the first tab when the vehicle changes.
                    this.tbServiceInfo.SelectedIndex = 0;
                    this.webBrowserPartsInfo.Navigate(_partsurl);
                }

                // The key is stored even when no navigation happened. If an exception is thrown
                // earlier, it is not updated.
                _lastmodelnumber = modelnumber;
            }
            catch (System.Exception error)
            {
                Log.DebugException("Error in StartParts.", error);
            }

        }
        private void lstCharts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }

    /// <summary>
    /// WebBrowser.HideScriptErrors, as the pages with a browser call it.
    /// </summary>
    public static class WebBrowserExtensions
    {
        /// <summary>
        /// Sets the Silent property of the ActiveX browser behind a WPF WebBrowser, which controls
        /// whether script-error dialogs appear.
        /// </summary>
        public static void HideScriptErrors(this WebBrowser wb, bool Hide)
        {

            // The COM browser is only reachable through the non-public instance field named
            // _axIWebBrowser2, so it is read by reflection.
            FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
            // If the field is not found, or its value is null, the method returns and changes
            // nothing.
            if (fiComWebBrowser == null) return;
            object objComWebBrowser = fiComWebBrowser.GetValue(wb);
            if (objComWebBrowser == null) return;
            // Silent is set through late-bound COM property access, since the object's type is not
            // known at compile time.
            objComWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, objComWebBrowser, new object[] { Hide });

        }
    }
}
