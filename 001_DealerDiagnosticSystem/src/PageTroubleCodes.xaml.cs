/*
 * Shows the diagnostic trouble codes read from the vehicle's ECUs, plus per-code detail text or
 * pages, guided-diagnostic charts, diagrams and freeze-frame snapshot records. A background thread
 * started in the constructor wakes every 3 seconds but rebuilds the bound list only while
 * _captureThreadShouldRun is true. StartUpdateTroubleCodes sets that flag once every ECU has been
 * told to start updating; StopUpdateTroubleCodes and the clear button reset it.
 * StartUpdateTroubleCodes also fetches the server's chart list into _availableCharts, which the
 * lookup methods search by code string. A list or combo selection stores _selectedTroubleCodeItem,
 * which SetTroubleCodeDetail and SetDiagnosticProcedure then read, and tab changes drive start,
 * stop and snapshot loading.
 */
using DealerDiagnosticSystem.Diagnostics;
using DealerDiagnosticSystem.Models.ECU;
using DealerDiagnosticSystem.Properties;
using DealerDiagnosticSystem.UI.Windows;
using static DealerDiagnosticSystem.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Resources;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using Newtonsoft.Json;


namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Interaction logic for PageTroubleCodes.xaml
    /// </summary>
    public partial class PageTroubleCodes : UserControl
    {
        private DateTime _lastDataItemFetchTime;
        /// <summary>
        /// Set by StartUpdateTroubleCodes; RefreshTroubleCodes treats the 3 seconds after it as a
        /// grace window in which an empty list is not reported as "no trouble codes set".
        /// </summary>
        private DateTime _startUpdateTime;
        private Thread _captureThread;
        /// <summary>
        /// Read on each pass of the capture loop and written from the UI thread and from
        /// thread-pool work items; while false the loop only sleeps.
        /// </summary>
        private bool _captureThreadShouldRun;

        /// <summary>
        /// Registered under the name "TroubleCodeItems" with a null default, so nothing can be
        /// listed until the constructor assigns a collection.
        /// </summary>
        public static readonly DependencyProperty TroubleCodeProperty = DependencyProperty.Register("TroubleCodeItems", typeof(ObservableCollection<TroubleCodeItem>), typeof(PageTroubleCodes), new UIPropertyMetadata(null));

        /// <summary>
        /// Reads and writes go through GetValue/SetValue, which WPF only allows on the owning UI
        /// thread; RefreshTroubleCodes therefore touches this property only inside
        /// Dispatcher.Invoke.
        /// </summary>
        private ObservableCollection<TroubleCodeItem> TroubleCodeItems
        {
            get { return (ObservableCollection<TroubleCodeItem>)GetValue(TroubleCodeProperty); }
            set { SetValue(TroubleCodeProperty, value); }
        }
        public PageTroubleCodes()
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            // One collection is created and bound once; later code clears and refills this same
            // instance so the list's ItemsSource binding never has to be reset.
            TroubleCodeItems = new ObservableCollection<TroubleCodeItem>();
            lstTroubleCodes.ItemsSource = TroubleCodeItems;

            // HideScriptErrors(true) is applied again after every navigation of the code-info
            // browser, not just once.
            this.webBrowserTroubleCodeInfo.Navigated += (a, b) =>
              {
                  webBrowserTroubleCodeInfo.HideScriptErrors(true);
              };

            // The thread runs CaptureTroubleCodes for the life of the page; as a background thread
            // it does not keep the process alive on exit, and it idles until the flag is set.
            _captureThread = new Thread(CaptureTroubleCodes);
            _captureThread.Name = "PageTroubleCodes.CaptureTroubleCodes";
            _captureThread.IsBackground = true;
            _captureThread.Start();
            _captureThreadShouldRun = false;
            _lastDataItemFetchTime = DateTime.Now;

            // Engineering mode selects the development guided-diagnostics location; the same
            // choice is repeated wherever a guided-diagnostics URL is built in this class.
            string locurl = "";
            if (App.TheMainWindow.EngineeringModeVisible == Visibility.Visible)
            {
                locurl = DealerDiagnosticSystem.Properties.Settings.Default.DevGuidedDiagnosticsLocation1;
            }
            else
            {
                locurl = DealerDiagnosticSystem.Properties.Settings.Default.GuidedDiagnosticsLocation;
            }
            this.tabTroubleCodeDiagnostics.Visibility = Visibility.Visible;
            // The interop object receives the browser and base location and is exposed to the
            // page's script through ObjectForScripting.
            HtmlInteropClass hic = new HtmlInteropClass(gdBrowser, locurl);
            gdBrowser.ObjectForScripting = hic;
            // Must exist before StartUpdateTroubleCodes first runs, because that method clears it
            // unconditionally.
            this._availableCharts = new List<Charttype>();
        }

        public void ResetPage()
        {
            // Returns to the first tab and disables the three per-code tabs, so they stay unusable
            // until a code is picked again.
            tcTroubleCodes.SelectedIndex = 0;
            tabTroubleCodeDetail.IsEnabled = false;
            tabTroubleCodeDiagnostics.IsEnabled = false;
            tabTroubleCodeWiringDiagram.IsEnabled = false;
        }

        /// <summary>
        /// Three outcomes: no vehicle (id 0 or less) or no ECUs show a "no data" overlay and stop
        /// polling; otherwise the ECUs are started on a pool thread and polling resumes afterwards.
        /// The chart list is refetched in every case when online with a connected vehicle.
        /// </summary>
        public void StartUpdateTroubleCodes()
        {
            // Returns before touching the UI if the collection has not been assigned yet.
            if (TroubleCodeItems == null)
            {
                return;
            }

            _startUpdateTime = DateTime.Now;
            // Cleared at once so codes from a previous vehicle or session disappear before the
            // first new refresh.
            TroubleCodeItems.Clear();
            if (App.TheTool.CurrentVehicleId > 0)
            {
                if (App.TheTool.ECUs.Count > 0)
                {
                    // ECU start-up runs off the UI thread, under the same lock as stop and clear,
                    // and the flag is set only after every ECU has started. Example: if the flag
                    // flips while the capture thread is in its 3 s wait, the first refresh comes
                    // at most about 3 s later.
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        lock (App.TheTool.ECUs)
                        {
                            foreach (IECU ecu in App.TheTool.ECUs)
                            {
                                ecu.StartUpdatingTroubleCodes();
                            }
                        }
                        _captureThreadShouldRun = true;
                    });
                    lblNoData.Visibility = Visibility.Hidden;
                    rectNoData.Visibility = Visibility.Hidden;
                }
                else
                {
                    lblNoData.Content = Properties.Resources.NoDataAvailable;
                    lblNoData.Visibility = Visibility.Visible;
                    rectNoData.Visibility = Visibility.Visible;
                    _captureThreadShouldRun = false;
                }
            }
            else
            {
                lblNoData.Content = Properties.Resources.NoVehicleSelected;
                lblNoData.Visibility = Visibility.Visible;
                rectNoData.Visibility = Visibility.Visible;
                _captureThreadShouldRun = false;
            }

            // Until the asynchronous response arrives the list is empty, so IsChartAvailable
            // returns false for every code built in the meantime.
            this._availableCharts.Clear();
            if (App.Instance.InternetEnabled && App.TheTool.ConnectedVehicle != null)
            {
                // This catch covers only failures while creating or starting the request; failures
                // while reading the response are handled in GetChartListResponseCallback.
                try
                {
                    if (App.TheMainWindow.EngineeringModeVisible == Visibility.Visible)
                    {
                        // Query string built by concatenation, e.g. base + "?product=" + name +
                        // "&vehicleid=" + id + "&language=" + table name.
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(DealerDiagnosticSystem.Properties.Settings.Default.DevGuidedDiagnosticsChartListUrl1 + "?product=" + App.GDProductName + "&vehicleid=" + App.TheTool.ConnectedVehicle.AppId + "&language=" + App.TheDataLayer.GetLanguageTableName());
                        request.ContentType = "application/json";
                        request.BeginGetResponse(new AsyncCallback(GetChartListResponseCallback), request);
                    }
                    else
                    {
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(DealerDiagnosticSystem.Properties.Settings.Default.GuidedDiagnosticsChartListUrl + "?product=" + App.GDProductName + "&vehicleid=" + App.TheTool.ConnectedVehicle.AppId + "&language=" + App.TheDataLayer.GetLanguageTableName());
                        request.ContentType = "application/json";
                        request.BeginGetResponse(new AsyncCallback(GetChartListResponseCallback), request);
                    }
                }
                catch(Exception e)
                {
                    Log.DebugException("Cannot get available charts.", e);
                }
            }
            else
            {
                // Offline, or no connected vehicle: both server-backed tabs are disabled and no
                // chart list is requested.
                tabTroubleCodeDiagnostics.IsEnabled = false;
                tabTroubleCodeWiringDiagram.IsEnabled = false;
            }

        }


        /// <summary>
        /// Runs on a thread-pool thread when the chart-list request completes. The whole body is
        /// read, trimmed and deserialized as JSON into Charttypes, and the list update is passed to
        /// the UI thread with BeginInvoke. Any failure, including an error status raised by
        /// EndGetResponse or bad JSON, is only logged and leaves the list empty.
        /// </summary>
        private void GetChartListResponseCallback(IAsyncResult ar)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)ar.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(ar);
                Stream data = response.GetResponseStream();
                Charttypes ctypes = null;
                if (data != null)
                {
                    StreamReader reader = new StreamReader(data);
                    string str = reader.ReadToEnd().Trim();
                    Log.Debug("Charttypes:" + str);
                    ctypes = JsonConvert.DeserializeObject<Charttypes>(str);
                }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // When the body is empty, deserializes to null or has no chart list, the list
                    // stays as it was cleared in StartUpdateTroubleCodes. Guided diagnostics and
                    // wiring diagrams then stay disabled for every code.
                    if (ctypes != null && ctypes.charttypes != null)
                    {
                        // The list is cleared again on the UI thread so that a second response,
                        // from a repeated StartUpdateTroubleCodes, replaces the entries rather
                        // than adding to them.
                        ObservableCollection<Charttype> lchartlist = new ObservableCollection<Charttype>(ctypes.charttypes);
                        this._availableCharts.Clear();
                        foreach (Charttype ct in lchartlist)
                        {
                            this._availableCharts.Add(ct);
                        }

                    }
                }));
                // Closing here is allowed because the queued action captures only the already
                // deserialized ctypes, not the stream.
                response.Close();
            }
            catch (Exception ex)
            {
                Log.DebugException("Error getting chart list.", ex);
            }
        }

        /// <summary>
        /// The flag is cleared first, on the calling thread, so the capture thread stops rebuilding
        /// at its next wake even before the ECUs have been stopped.
        /// </summary>
        public void StopUpdateTroubleCodes()
        {
            _captureThreadShouldRun = false;
            // ECU stop calls run on a pool thread under the same lock on App.TheTool.ECUs as the
            // start and clear work items.
            ThreadPool.QueueUserWorkItem(state =>
            {
                lock (App.TheTool.ECUs)
                {
                    foreach (IECU ecu in App.TheTool.ECUs)
                    {
                        ecu.StopUpdatingTroubleCodes();
                    }
                }
            });
        }

        /// <summary>
        /// With no argument the stored selection is reused. An URL starting with "http" (any case,
        /// through ToLower) is browsed directly, another URL is treated as a path relative to the
        /// executing assembly's folder, and a missing file or an empty URL falls back to the item's
        /// Detail text with the browser hidden.
        /// </summary>
        public void SetTroubleCodeDetail(TroubleCodeItem tcitem = null)
        {
            if (tcitem != null)
            {
                _selectedTroubleCodeItem = tcitem;
            }

            if (_selectedTroubleCodeItem != null)
            {
                string url = _selectedTroubleCodeItem.URL;
                if (!url.Equals(""))
                {
                    // Clears any earlier code's description so it does not remain next to the
                    // newly loaded page.
                    txtDescriptionCodeDetail.Text = "";
                    if (url.ToLower().StartsWith("http"))
                    {
                        Uri myuri = new Uri(url);
                        this.webBrowserTroubleCodeInfo.Navigate(myuri);
                        this.webBrowserTroubleCodeInfo.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // Example: URL "docs/code.html" resolves to "<assembly
                        // folder>\docs\code.html" and is loaded only if that file exists.
                        var assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        string localFile = Path.Combine(assemblyFolder, url);
                        if (File.Exists(localFile))
                        {
                            Uri myUri = new Uri("file:///" + localFile);
                            this.webBrowserTroubleCodeInfo.Navigate(myUri);
                            this.webBrowserTroubleCodeInfo.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            this.webBrowserTroubleCodeInfo.Source = null;
                            this.webBrowserTroubleCodeInfo.Visibility = Visibility.Hidden;
                            this.txtDescriptionCodeDetail.Text = this._selectedTroubleCodeItem.Detail;
                        }
                    }
                }
                else
                {
                    this.webBrowserTroubleCodeInfo.Source = null;
                    this.webBrowserTroubleCodeInfo.Visibility = Visibility.Hidden;
                    this.txtDescriptionCodeDetail.Text = this._selectedTroubleCodeItem.Detail;
                    // Only this empty-URL branch makes the detail title visible; the other
                    // branches leave it as it was.
                    this.lblCodeDetailTitle.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Holds the last chart page URL built by onChartForDTCResult.
        /// </summary>
        private string _chart_url;
        /// <summary>
        /// Filled only by GetChartListResponseCallback and searched by exact, case-sensitive
        /// comparison of each entry's pcode with the code string.
        /// </summary>
        private List<Charttype> _availableCharts;
        /// <summary>
        /// Shared selection written by the list, the combo and the Set methods' optional argument,
        /// and read by the detail and diagnostic views.
        /// </summary>
        private TroubleCodeItem _selectedTroubleCodeItem;

        /// <summary>
        /// The code and description come from the item's text boxes, which RefreshTroubleCodes
        /// fills with tec.ToString() and the description. Diagnostics start only for a non-empty
        /// code with a selected and connected vehicle; otherwise the diagnostic and diagram tabs
        /// keep their previous state.
        /// </summary>
        public void SetDiagnosticProcedure(TroubleCodeItem tcitem = null)
        {
            if (tcitem != null)
            {
                _selectedTroubleCodeItem = tcitem;
            }

            if (_selectedTroubleCodeItem != null)
            {
                string tcode = _selectedTroubleCodeItem.txtCode.Text.ToString();
                string desc = _selectedTroubleCodeItem.txtDescription.Text.ToString();
                lblCodeCodeDiagnostics.Content = tcode + " - " + desc;

                if (tcode != null && tcode != "")
                {
                    if (App.TheTool.CurrentVehicleId > 0)
                    {
                        if (App.TheTool.ConnectedVehicle != null)
                        {
                            startDiagnostics(tcode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Two independent lookups in _availableCharts: a chart id enables guided diagnostics, and
        /// a diagram resource enables the diagram tab. Both also require InternetEnabled. Example:
        /// code "P0300" with an entry whose chartid is "12" navigates to location +
        /// "startchart.html?product=...&amp;vehicleid=...&amp;chartid=12&amp;language=...".
        /// </summary>
        private void startDiagnostics(string code)
        {
            string weburl = "";

            string chartidforcode = ChartIDForPCode(code);
            if (App.Instance.InternetEnabled && chartidforcode != "")
            {
                this.tabTroubleCodeDiagnostics.IsEnabled = true;
                if (App.TheMainWindow.EngineeringModeVisible == Visibility.Visible)
                {
                    // "startchart.html" is appended directly to the configured location, so that
                    // location must end with a path separator.
                    string locurl = DealerDiagnosticSystem.Properties.Settings.Default.DevGuidedDiagnosticsLocation1;
                    weburl = locurl + "startchart.html?product=" + App.GDProductName + "&vehicleid=" + App.TheTool.ConnectedVehicle.AppId + "&chartid=" + chartidforcode + "&language=" + App.TheDataLayer.GetLanguageTableName();
                }
                else
                {
                    weburl = DealerDiagnosticSystem.Properties.Settings.Default.GuidedDiagnosticsLocation + "startchart.html?product=" + App.GDProductName + "&vehicleid=" + App.TheTool.ConnectedVehicle.AppId + "&chartid=" + chartidforcode + "&language=" + App.TheDataLayer.GetLanguageTableName();
                }

                gdBrowser.Navigate(weburl);
            }
            else
            {
                this.tabTroubleCodeDiagnostics.IsEnabled = false;
            }


            // An empty result, meaning no matching entry with a resource, hides the diagram
            // browser and disables its tab.
            string wdurl = WDUrlForPCode(code);
            if (App.Instance.InternetEnabled && wdurl != "")
            {
                this.diagramBrowser.Visibility = Visibility.Visible;
                this.diagramBrowser.Navigate(wdurl);
                this.tabTroubleCodeWiringDiagram.IsEnabled = true;
            }
            else
            {
                this.diagramBrowser.Visibility = Visibility.Hidden;
                this.tabTroubleCodeWiringDiagram.IsEnabled = false;
            }
        }

        /// <summary>
        /// Returns the URL for the first entry that matches the code and has a non-empty
        /// wdpicresource; matching entries with an empty resource are skipped and the search goes
        /// on. Example: entries {P0300, ""} and {P0300, "img/a.png"} give location +
        /// "nodes/graphic.php?resource=../img/a.png". Returns "" when nothing qualifies.
        /// </summary>
        private string WDUrlForPCode(String code)
        {
            string retstr = "";
            for (int i = 0; i < this._availableCharts.Count; i++)
            {
                if (code == this._availableCharts[i].pcode)
                {
                    if (this._availableCharts[i].wdpicresource != "")
                    {
                        if (App.TheMainWindow.EngineeringModeVisible == Visibility.Visible)
                        {
                            retstr = DealerDiagnosticSystem.Properties.Settings.Default.DevGuidedDiagnosticsLocation1 + "nodes/graphic.php?resource=../" + this._availableCharts[i].wdpicresource;
                        }
                        else
                        {
                            retstr = DealerDiagnosticSystem.Properties.Settings.Default.GuidedDiagnosticsLocation + "nodes/graphic.php?resource=../" + this._availableCharts[i].wdpicresource;
                        }
                        break;
                    }
                }
            }
            return retstr;
        }

        /// <summary>
        /// Returns the chartid of the first entry whose pcode matches, even if that chartid is
        /// empty; "" means no chart, which startDiagnostics takes as no guided diagnostics.
        /// </summary>
        private string ChartIDForPCode(String code)
        {
            string retstr = "";
            for (int i = 0; i < this._availableCharts.Count; i++)
            {
                if (code == this._availableCharts[i].pcode)
                {
                    retstr = this._availableCharts[i].chartid;
                    break;
                }
            }
            return retstr;
        }

        /// <summary>
        /// True if any entry's pcode matches, whatever its chartid, so this flag can be true while
        /// ChartIDForPCode returns "".
        /// </summary>
        private bool IsChartAvailable(string code)
        {
            bool retbool = false;
            for (int i = 0; i < this._availableCharts.Count; i++)
            {
                if (code == this._availableCharts[i].pcode)
                {
                    retbool = true;
                    break;
                }
            }
            return retbool;
        }

        /// <summary>
        /// Loops for the life of the process. The event is local and never set, so each WaitOne
        /// simply times out after 3000 ms. Because the refresh waits on the UI thread, the period
        /// is 3 s plus the rebuild time.
        /// </summary>
        private void CaptureTroubleCodes()
        {
            AutoResetEvent resetEvent = new AutoResetEvent(false);
            while (true)
            {
                if (_captureThreadShouldRun)
                {
                    RefreshTroubleCodes();
                }

                resetEvent.WaitOne(3000);

            }
        }

        /// <summary>
        /// Rebuilds the whole list on every pass inside a synchronous Dispatcher.Invoke, because
        /// the bound collection and the overlay controls belong to the UI thread.
        /// </summary>
        private void RefreshTroubleCodes(bool initialized = true)
        {
            try
            {
                ArrayList ecus = App.TheTool.ECUs;
                this.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        // Items are recreated on every pass, so the rebuild also picks up chart
                        // availability that arrived after the previous pass.
                        TroubleCodeItems.Clear();
                        foreach (IECU ecu in App.TheTool.ECUs)
                        {
                            // Only connected ECUs contribute codes. A failure reading one ECU's
                            // codes is reported and logged, and that ECU is skipped while the
                            // others are still listed.
                            if (ecu.ECUState == ECUStateEnum.ecustateConnected)
                            {

                                List<TroubleCode> tc = null;
                                try
                                {
                                    tc = ecu.TroubleCodes;
                                }
                                catch (Exception ex)
                                {
                                    PRIVIVANMessageBox.Show("Could not get Trouble Codes.  " + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                                    Log.ErrorException("Could not get Trouble Codes.  " + ex.Message, ex);
                                    continue;
                                }
                                if (tc != null)
                                {
                                    foreach (TroubleCode tec in tc)
                                    {
                                        // txtCode holds tec.ToString(), the same string used for
                                        // chart lookups, so chart-list pcodes must match that
                                        // format exactly.
                                        TroubleCodeItem istc = new TroubleCodeItem(tec.Id, tec.ToString());
                                        if (ecu.IconFilename != null)
                                        {
                                            // The ECU's icon path is loaded as a relative URI, and
                                            // the tooltip shows the ECU's ToString().
                                            ImageSource img = new BitmapImage(new Uri(ecu.IconFilename, UriKind.Relative));
                                            istc.Icon.Source = img;
                                            istc.Icon.ToolTip = ecu.ToString();
                                        }

                                        if (tec.Description == null)
                                        {
                                            istc.txtDescription.Text = Properties.Resources.InformationNotAvailable;
                                        }
                                        else
                                        {
                                            istc.txtDescription.Text = tec.Description;
                                        }
                                        istc.txtCode.Text = tec.ToString();
                                        istc.txtStatus.Text = tec.StatusString;
                                        istc.Id = tec.Id;

                                        istc.DiagnosticsAvailable = IsChartAvailable(tec.ToString());

                                        TroubleCodeItems.Add(istc);
                                    }
                                }
                            }
                        }

                        // Within 3 s of StartUpdateTroubleCodes the overlay depends only on the
                        // vehicle connection, whatever the count. Example: start at 10:00:00; at
                        // 10:00:02 with zero codes and a connected vehicle the overlay is hidden;
                        // at 10:00:05 with zero codes and both vehicle and device connected,
                        // NoTroubleCodesSet is shown.
                        if (DateTime.Now < _startUpdateTime.AddSeconds(3))
                        {
                            if (App.TheTool.VehicleConnectionState == Tool.VehicleConnectionStateChange.Connected)
                            {
                                lblNoData.Visibility = Visibility.Hidden;
                                rectNoData.Visibility = Visibility.Hidden;
                                spinner.Visibility = Visibility.Hidden;
                            }
                            else
                            {
                                lblNoData.Content = Properties.Resources.InformationNotAvailable;
                                lblNoData.Visibility = Visibility.Visible;
                                rectNoData.Visibility = Visibility.Visible;
                                spinner.Visibility = Visibility.Hidden;
                            }
                        }
                        else if (TroubleCodeItems.Count == 0)
                        {
                            // After the grace window an empty list reads as "no codes set" only
                            // when both vehicle and device are connected; otherwise it shows
                            // "information not available".
                            if (App.TheTool.VehicleConnectionState == Tool.VehicleConnectionStateChange.Connected
                                && App.TheTool.DeviceConnectionState == Tool.DeviceConnectionStateChange.Connected)
                            {
                                lblNoData.Content = Properties.Resources.NoTroubleCodesSet;
                                lblNoData.Visibility = Visibility.Visible;
                                rectNoData.Visibility = Visibility.Visible;
                                spinner.Visibility = Visibility.Hidden;
                            }
                            else
                            {
                                lblNoData.Content = Properties.Resources.InformationNotAvailable;
                                lblNoData.Visibility = Visibility.Visible;
                                rectNoData.Visibility = Visibility.Visible;
                                spinner.Visibility = Visibility.Hidden;
                            }
                        }
                        else
                        {
                            // Every branch hides the spinner, so a spinner shown by the clear
                            // button disappears on the next completed refresh.
                            lblNoData.Visibility = Visibility.Hidden;
                            rectNoData.Visibility = Visibility.Hidden;
                            spinner.Visibility = Visibility.Hidden;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception in RefreshTroubleCodes, " + ex.Message);
                    }
                }));
            }
            catch (Exception ex)
            {
                Log.Error("Exception in RefreshTroubleCodes, " + ex.Message);
            }
        }

        #region User Input

        #region LeftListView

        /// <summary>
        /// Acts on the mouse release that follows a selection and does nothing when nothing is
        /// selected. Both combos get snapshot copies of the current list with the same item
        /// preselected. The detail tab is then enabled and selected, and detail and procedure are
        /// rebuilt from the stored selection.
        /// </summary>
        private void lstTroubleCodes_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_selectedTroubleCodeItem != null)
            {
                // ItemsSource is set to null before the new copy is assigned, and the matching
                // item is found with Equals against the list's selected item.
                this.cmbAllTroubleCodes.ItemsSource = null;
                ObservableCollection<TroubleCodeItem> tcd = new ObservableCollection<TroubleCodeItem>();
                foreach (TroubleCodeItem ntcd in this.lstTroubleCodes.ItemsSource)
                {
                    tcd.Add(ntcd);
                }
                this.cmbAllTroubleCodes.ItemsSource = tcd;
                foreach (var o in cmbAllTroubleCodes.ItemsSource)
                {
                    if (o.Equals(this.lstTroubleCodes.SelectedItem))
                    {
                        this.cmbAllTroubleCodes.SelectedItem = o;
                    }
                }

                this.cmbAllTroubleCodesWD.ItemsSource = null;
                ObservableCollection<TroubleCodeItem> ntcd2 = new ObservableCollection<TroubleCodeItem>();
                foreach (TroubleCodeItem nntcd in this.lstTroubleCodes.ItemsSource)
                {
                    ntcd2.Add(nntcd);
                }
                this.cmbAllTroubleCodesWD.ItemsSource = ntcd2;
                foreach (var o in cmbAllTroubleCodesWD.ItemsSource)
                {
                    if (o.Equals(this.lstTroubleCodes.SelectedItem))
                    {
                        this.cmbAllTroubleCodesWD.SelectedItem = o;
                    }
                }

                tabTroubleCodeDetail.IsEnabled = true;
                tabTroubleCodeDetail.IsSelected = true;
                SetTroubleCodeDetail();
                SetDiagnosticProcedure();
            }
        }

        #endregion

        /// <summary>
        /// The cast passes null through, so clearing the list selection also clears the stored
        /// selection.
        /// </summary>
        private void lstTroubleCodes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedTroubleCodeItem = (TroubleCodeItem)lstTroubleCodes.SelectedItem;
        }

        /// <summary>
        /// Polling is paused so no rebuild runs while codes are being cleared, and the overlay and
        /// spinner stay shown until the next refresh.
        /// </summary>
        private void btnClearTroubleCodes_Click(object sender, RoutedEventArgs e)
        {
            _captureThreadShouldRun = false;

            rectNoData.Visibility = Visibility.Visible;
            spinner.Visibility = Visibility.Visible;
            ThreadPool.QueueUserWorkItem(state =>
              {
                  try
                  {
                      lock (App.TheTool.ECUs)
                      {
                          foreach (IECU ecu in App.TheTool.ECUs)
                          {
                              // Each ECU clears its codes under the shared lock. Polling resumes
                              // only if every clear succeeds; on an exception the flag stays false
                              // and the list stops updating until StartUpdateTroubleCodes runs
                              // again.
                              ecu.ClearTroubleCodes();
                          }
                      }
                      _captureThreadShouldRun = true;
                  }
                  catch(Exception ex)
                  {
                      Log.ErrorException("Failed to clear trouble codes.", ex);
                  }
              });
        }

        /// <summary>
        /// Builds one combo entry per snapshot record of every ECU, keyed by the record id that the
        /// dictionary returns. Each entry keeps that id and its TroubleCode, which the freeze-frame
        /// selection later passes back to the owning ECU.
        /// </summary>
        private void LoadSnapshotDataList()
        {
            cmbFreezeFrameCodes.ItemsSource = null;
            lstFreezeFrameRecordData.ItemsSource = null;
            List<FreezeFrameCodeItem> cItems = new List<FreezeFrameCodeItem>();
            lock (App.TheTool.ECUs)
            {
                foreach (IECU ecu in App.TheTool.ECUs)
                {
                    Dictionary<int, TroubleCode> codes = ecu.GetDTCSnapshotRecordList();
                    if (codes != null)
                    {
                        // The ECU's icon is loaded once and shared by all of that ECU's entries;
                        // it stays null when the ECU has no icon file.
                        ImageSource img = null;
                        if (ecu.IconFilename != null)
                        {
                            img = new BitmapImage(new Uri(ecu.IconFilename, UriKind.Relative));
                        }
                        foreach (KeyValuePair<int, TroubleCode> pair in codes)
                        {
                            FreezeFrameCodeItem fcItem = new FreezeFrameCodeItem(pair.Key, pair.Value);
                            fcItem.txtCode.Text = pair.Value.CodeNumber;
                            fcItem.txtDescription.Text = pair.Value.Description;
                            fcItem.Icon.Source = img;
                            cItems.Add(fcItem);
                        }
                    }
                }
            }
            // Setting SelectedIndex 0 when there are entries raises the combo's SelectionChanged,
            // which loads the first record's data; with no entries the "no freeze-frame data"
            // overlay is shown.
            cmbFreezeFrameCodes.ItemsSource = cItems;
            if (cmbFreezeFrameCodes.HasItems)
            {
                rectNoFFData.Visibility = Visibility.Hidden;
                lblNoFFData.Visibility = Visibility.Hidden;
                // Default to the first item
                cmbFreezeFrameCodes.SelectedIndex = 0;
            }
            else
            {
                rectNoFFData.Visibility = Visibility.Visible;
                lblNoFFData.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// An empty AddedItems, for example when ItemsSource is reset, is ignored. Otherwise the
        /// first added item becomes the shared selection and the detail tab is enabled but, unlike
        /// the list's mouse-up, not selected.
        /// </summary>
        private void cmbAllTroubleCodes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count <= 0)
            {
            }
            else
            {
                _selectedTroubleCodeItem = (TroubleCodeItem)e.AddedItems[0];

                if (_selectedTroubleCodeItem != null)
                {
                    tabTroubleCodeDetail.IsEnabled = true;
                    SetTroubleCodeDetail();
                    SetDiagnosticProcedure();
                }
            }
        }

        /// <summary>
        /// Loads one freeze-frame record using the id and TroubleCode stored in the combo entry,
        /// asking the code's own ECU. A null or empty result shows a message and leaves the data
        /// list empty, because it was already cleared.
        /// </summary>
        private void cmbFreezeFrameCodes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count <= 0)
            {
                return;
            }

            lstFreezeFrameRecordData.ItemsSource = null;
            // A new ResourceManager over the application's Resources is created for each selection
            // and used to localize unit names.
            ResourceManager locRM = new ResourceManager("DealerDiagnosticSystem.Properties.Resources", Assembly.GetExecutingAssembly());

            int key = ((FreezeFrameCodeItem)e.AddedItems[0]).Id;
            TroubleCode tc = ((FreezeFrameCodeItem)e.AddedItems[0]).Code;
            List<FreezeFrameItem> items = tc.Ecu.GetDTCSnapshotRecord(key, tc);

            if (items == null || items.Count == 0)
            {
                PRIVIVANMessageBox.Show("Could not retrieve Freeze Frame record.", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                return;
            }

            List<FreezeFrameDataItem> dataItems = new List<FreezeFrameDataItem>(items.Count);
            foreach (FreezeFrameItem item in items)
            {
                FreezeFrameDataItem dataItem = new FreezeFrameDataItem(item.Id, item.NameTag, item.DefaultUnit, item);
                dataItem.txtName.Text = item.Name;
                dataItem.txtValue.Text = item.Value;
                string strUnit = "";
                try
                {
                    // The unit string is used as the resource key. Example: a unit of "rpm" with
                    // no matching resource gives null, so "rpm" is shown; if GetString throws,
                    // strUnit stays "" and the unit column is blank.
                    strUnit = locRM.GetString(item.DefaultUnit);
                }
                catch
                {
                }
                if (strUnit == null)
                {
                    strUnit = item.DefaultUnit;
                }
                dataItem.txtUnit.Text = strUnit;
                dataItems.Add(dataItem);
            }
            lstFreezeFrameRecordData.ItemsSource = dataItems;
        }
        #endregion

        /// <summary>
        /// SelectionChanged is a routed event, so selections in lists and combos inside the tabs
        /// bubble up to this handler; the OriginalSource check keeps only the TabControl's own
        /// changes.
        /// </summary>
        private void tcTroubleCodes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (true == (e.OriginalSource is TabControl))
            {
                // Despite the variable's name, the tab's Name is compared, not its header text.
                string selectedTabHeader = ((TabItem)(sender as TabControl).Items[tcTroubleCodes.SelectedIndex]).Name;

                // Only these two tabs change polling; moving to the detail, diagnostic or diagram
                // tabs leaves polling running.
                if (selectedTabHeader == "tabTroubleCodes")
                {
                    StartUpdateTroubleCodes();
                }

                if (selectedTabHeader == "tabTroubleCodeSnapshotInfo")
                {
                    StopUpdateTroubleCodes();
                    LoadSnapshotDataList();
                }
            }

        }

        /// <summary>
        /// Builds location + renderresource +
        /// "?product=...&amp;chartid=...&amp;nodeid=...&amp;language=..." and navigates gdBrowser,
        /// so it must run on the UI thread. If any of the three values is empty the browser is
        /// hidden instead. Example: "node.html", "12", "3" give
        /// &lt;location&gt;node.html?product=...&amp;chartid=12&amp;nodeid=3&amp;language=....
        /// </summary>
        private void onChartForDTCResult(string chartid, string nodeid, string renderresource)
        {
            Log.Debug("response=" + chartid + ", " + nodeid + ", " + renderresource);
            if ((chartid != "") && (nodeid != "") && (renderresource != ""))
            {
                string locurl = "";
                if (App.TheMainWindow.EngineeringModeVisible == Visibility.Visible)
                {
                    locurl = DealerDiagnosticSystem.Properties.Settings.Default.DevGuidedDiagnosticsLocation1;
                }
                else
                {
                    locurl = DealerDiagnosticSystem.Properties.Settings.Default.GuidedDiagnosticsLocation;
                }
                _chart_url = locurl + renderresource + "?product=" + App.GDProductName + "&chartid=" + chartid + "&nodeid=" + nodeid + "&language=" + App.TheDataLayer.GetLanguageTableName();
                gdBrowser.Navigate(_chart_url);
            }
            else
            {
                gdBrowser.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Marshals to the UI thread with a synchronous Invoke. Only an exception of exactly type
        /// EndpointNotFoundException, since subclasses fail the GetType comparison, turns off
        /// InternetEnabled for the whole app, shows a message and opens the identify page. Any
        /// other or a null exception shows the internet-required message and hides gdBrowser.
        /// </summary>
        private void onChartForDTCError(string errmsg, Exception e)
        {
            {
                try
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (e != null)
                        {
                            if (e.GetType() == typeof(EndpointNotFoundException))
                            {
                                App.Instance.InternetEnabled = false;
                                PRIVIVANMessageBox.Show(Properties.Resources.ServerNotAvailable, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                                App.TheMainWindow.OpenIdentifyPage(true);
                            }
                            else
                            {
                                PRIVIVANMessageBox.Show(Properties.Resources.InternetAccessRequiredForGuidedDiagnostics, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                                gdBrowser.Visibility = Visibility.Hidden;
                            }
                        }
                        else
                        {
                            PRIVIVANMessageBox.Show(Properties.Resources.InternetAccessRequiredForGuidedDiagnostics, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            gdBrowser.Visibility = Visibility.Hidden;
                        }
                    }));
                }
                catch (Exception ex)
                {
                    Log.DebugException("Error in onChartForDTCError.", ex);
                }
            }
        }

        /// <summary>
        /// Makes gdBrowser visible after every completed load, undoing a hide from the result or
        /// error handlers once a later page loads.
        /// </summary>
        private void gdLoadCompletedEventHandler(object sender, NavigationEventArgs e)
        {
            gdBrowser.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Empty handler; navigations in gdBrowser go ahead unchanged.
        /// </summary>
        private void gdNavigating(object sender, NavigatingCancelEventArgs e)
        {
        }



    }
}
