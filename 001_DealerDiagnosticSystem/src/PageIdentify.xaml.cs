/*
 * Runs the vehicle identification page of a diagnostic tool, where the user picks a vehicle in one
 * of three ways: product line, model year and model combos filled from App.TheDataLayer; a typed
 * VIN checked by VehicleIdWebServiceWorker; or a VIN read from the tool by a background worker.
 * Every path ends with a local vehicle id in _selectedVehicleId. A model selection then calls
 * StartWithNewVehicle, which shows a vehicle image (app folder, user data folder or a download),
 * saves the last case and queues App.TheTool.ConnectToVehicle. Instance_VehicleStateChanged reacts
 * to the tool's connection states, warns about wrong vehicles and may start CheckForCalUpdates.
 * EnablePage, the identifying flag and _downloading_image_path together decide when the wait
 * overlay is shown and when buttons come back. The page also fills the ECU ID tab, bulletins,
 * customer and warranty labels, plus engineering-only buttons for the device log and engine
 * status.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using DealerDiagnosticSystem.Models.Application;
using DealerDiagnosticSystem.Models.ECU;
using DealerDiagnosticSystem.Models.Vehicle;
using DealerDiagnosticSystem.UI;
using DealerDiagnosticSystem.UI.Windows;
using Newtonsoft.Json;
using static DealerDiagnosticSystem.Logging;

namespace DealerDiagnosticSystem
{
    public partial class PageIdentify
    {
        /// <summary>
        /// Backs EngineeringModeVisible. It is Visible only when the "engineering" feature lock is
        /// unlocked, and the product-line filters read it to decide whether "PROTO" entries are
        /// listed.
        /// </summary>
        private static readonly DependencyProperty EngineeringModeVisibleProperty = DependencyProperty.Register(
            "EngineeringModeVisible", typeof(Visibility), typeof(PageIdentify));

        /// <summary>
        /// Number of ECU ID reads in engineering mode. _getECUIDBackgroundWorker_DoWork uses 1 when
        /// the engineering lock is set.
        /// </summary>
        private const int ECUCommNumberOfRetries=3;

        /// <summary>
        /// Manufacturing number from the VIN web service result. It is passed to ConnectToVehicle,
        /// "" means none, and it is reset whenever a combo change drops the current vehicle.
        /// </summary>
        private string _mfgnum;
        /// <summary>
        /// Model number from the same web service result. It is null when the result had no "model"
        /// key or after a reset, and it goes to ConnectToVehicle together with _mfgnum.
        /// </summary>
        private string _modelnumber;
        /// <summary>
        /// ECU whose IDs the ECU ID worker reads. It is set on the UI thread in populateECUID and
        /// read on the worker thread, so the ECU combo is disabled while that worker runs.
        /// </summary>
        private IECU _selectedECU;
        /// <summary>
        /// Key/value pairs returned by DisplayECUIDs. The completion handler walks them; if DoWork
        /// threw, the field stays null, the foreach throws and the handler's catch logs it.
        /// </summary>
        private Dictionary<string, string> selectedECUIDs;
        private BackgroundWorker _getECUIDBackgroundWorker;
        private BackgroundWorker _getVINBackgroundWorker;
        private VehicleIdWebServiceWorker _getVehicleId;
        private CheckForECUUpdateDealerWebServiceWorker _checkForECUUpdate;
        /// <summary>
        /// VIN read from the tool on the VIN worker thread and consumed in that worker's completion
        /// handler on the UI thread.
        /// </summary>
        private string _ToolReturnedVIN;

        private List<string> _modelyears;
        private List<string> _productlines;
        /// <summary>
        /// Rows from GetModels. Element 0 of each row is the model name, which is shown in
        /// cmbModels and compared with GetModelFromVehicleId.
        /// </summary>
        private List<object[]> _models;

        Visibility EngineeringModeVisible
        {
            get { return (Visibility)GetValue( EngineeringModeVisibleProperty ); }
            // Writes go through the calling thread's dispatcher. Instance_FeatureLockChanged first
            // marshals onto the page's Dispatcher, so the value is set on the UI thread.
            set { Dispatcher.CurrentDispatcher.Invoke( new Action( () => SetValue( EngineeringModeVisibleProperty, value ) ) ); }
        }

        //Vehicle ID
        private int _selectedVehicleId;
        private int _lastVehicleId;
        private bool _checkingForECUUpdates;
        /// <summary>
        /// Set while the modal wrong-vehicle Yes/No prompt is open, so a repeated WrongVehicle
        /// event does not stack a second prompt.
        /// </summary>
        private bool _continueMessageShowing;
        /// <summary>
        /// Same guard for the "wrong vehicle detected" message shown from the Connected branch.
        /// </summary>
        private bool _wrongVehicleMessageShowing;
        /// <summary>
        /// True from the start of a connect or VIN read until a state-change, error or result path
        /// clears it. The WrongVehicle prompt appears only while it is true.
        /// </summary>
        private bool identifying { get; set; }

        /// <summary>
        /// Raw status bytes from the engine ECU. The status worker writes them on its thread and
        /// they are rendered when it completes; null means the read failed.
        /// </summary>
        private byte[] reprogrammingStatus;

        public bool CheckingForECUUpdates
        {
            get { return _checkingForECUUpdates; }
        }

        /// <summary>
        /// Set when the ECU update dialog opens and cleared only through
        /// ClosingECUUpdateAvailableDialogBox. While it is set, OnECUUpdateAvailableResult opens no
        /// second dialog.
        /// </summary>
        private bool _showingECUUpdateDialogBox;
        public bool ShowingECUUpdateDialogBox
        {
            get { return _showingECUUpdateDialogBox; }
        }

        private List<Bulletin> _bulletins;

        public Customer Customer
        {
            get { return _customer; }
        }

        public List<Bulletin> Bulletins
        {
            get { return _bulletins; }
        }

        public string FactoryWarrantyExpirationDate { get; set; }

        public string ExtendedServiceContractEndDate { get; set; }

        /// <summary>
        /// A lastvehicleid above zero restores the previous vehicle context: the VIN box is
        /// refilled from App.TheLastCase and the dropdown code later uses _selectedVehicleId to
        /// preselect entries. Both BackgroundWorkers are created here on the UI thread, so their
        /// completion handlers run on the UI thread.
        /// </summary>
        public PageIdentify(int lastvehicleid=0)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme( this );
            InitializeComponent();
            tabCustomerInfo.Visibility = Visibility.Hidden;
            cmbECUSelection.SelectedIndex = -1;

            _selectedVehicleId = lastvehicleid;
            _lastVehicleId = lastvehicleid;

            _mfgnum = "";
            _modelnumber = null;

            //Get ECUID async init
            _getECUIDBackgroundWorker = new BackgroundWorker();
            _getECUIDBackgroundWorker.WorkerSupportsCancellation = true;
            _getECUIDBackgroundWorker.DoWork += new DoWorkEventHandler(_getECUIDBackgroundWorker_DoWork);
            _getECUIDBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_getECUIDBackgroundWorker_RunWorkerCompleted);

            //VIN async init
            _getVINBackgroundWorker = new BackgroundWorker();
            _getVINBackgroundWorker.WorkerSupportsCancellation = true;
            _getVINBackgroundWorker.DoWork += new DoWorkEventHandler(_getVINBackgroundWorker_DoWork);
            _getVINBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_getVINBackgroundWorker_RunWorkerCompleted);

            btnContinueWithVIN.IsEnabled=false;
            // Evaluated before getProductLines, so EngineeringModeVisible already holds the right
            // value when the PROTO filter runs.
            Instance_FeatureLockChanged(this, EventArgs.Empty);
            getProductLines();

            if(_selectedVehicleId>0)
            {
                try
                {
                    // A last case without a "VIN" key throws here; the exception is ignored and
                    // the box stays empty.
                    txtVIN.Text = App.TheLastCase["VIN"];
                }
                catch
                {

                }
            }

            if(!App.Instance.InternetEnabled)
            {
                // Auto identification ends in the VIN web service, so it is offered only when
                // internet access is enabled.
                btnAutoIdentification.IsEnabled=false;
            }

            // From here on the page follows engineering-lock toggles and the tool's vehicle
            // connection states. The handler is run once more right after subscribing so the
            // current lock state is applied.
            Tool.Instance.FeatureLockChanged += Instance_FeatureLockChanged;
            Tool.Instance.VehicleStateChanged += Instance_VehicleStateChanged;
            Instance_FeatureLockChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Resets the page to "no vehicle": clears vehicle state, rebuilds the product-line combo
        /// with its placeholder at index 0, empties the year and model combos, clears the VIN,
        /// disables the ECU ID tab and returns to the first tab.
        /// </summary>
        public void NoVehicleSelected()
        {
            ClearVehicle();
            // Like getProductLines, this rebuild leaves out PROTO lines outside engineering mode.
            _productlines = App.TheDataLayer.GetAllProductLines(Convert.ToInt32(SystemInfo.VehicleReleaseLevel()), App.Brand);
            this.cmbProductLine.Items.Clear();
            PRIVIVANListBoxItem t = new PRIVIVANListBoxItem();
            t.Content = DealerDiagnosticSystem.Properties.Resources.ProductLine;
            this.cmbProductLine.Items.Add(t);
            foreach (string ml in _productlines)
            {
                if (ml == null || (ml.Equals("PROTO") && EngineeringModeVisible != Visibility.Visible))
                    continue;
                PRIVIVANListBoxItem tmp = new PRIVIVANListBoxItem();
                tmp.Content = App.TheDataLayer.GetDescriptionByTagName(ml, ml);
                tmp.Tag = ml;
                this.cmbProductLine.Items.Add(tmp);
            }
            // Setting index 0 raises cmbProductLine_SelectionChanged, which collapses the year and
            // model combos and calls ClearVehicle again.
            cmbProductLine.SelectedIndex = 0;
            cmbModelYear.Items.Clear();
            cmbModels.Items.Clear();
            //Clear the VIN field.
            txtVIN.Text = string.Empty;
            // The ECU ID tab stays disabled until StartWithNewVehicle decides from the vehicle's
            // primary ECU id.
            tabECUID.IsEnabled = false;
            tcIdentify.SelectedIndex = 0;
            //If there are only two items(the default and one selection), then select the single option.
            if (cmbProductLine.Items.Count == 2)
            {
                // Count 2 means the placeholder plus one real line. Selecting index 1 cascades
                // into getModelYears through the SelectionChanged handler.
                cmbProductLine.SelectedIndex = 1;
            }

            tabCustomerInfo.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Returns true only when the selected product-line item's Tag is "SNOW". The placeholder
        /// item has no Tag, so it gives false.
        /// </summary>
        public bool SnowVehicleSelected()
        {
            PRIVIVANListBoxItem thisitem = ((PRIVIVANListBoxItem)this.cmbProductLine.SelectedItem);
            object obj = thisitem.Tag;

            string selectedProductLine = null;
            if (obj != null)
            {
                selectedProductLine = ((PRIVIVANListBoxItem)this.cmbProductLine.SelectedItem).Tag.ToString();
            }

            if (selectedProductLine != null)
            {
                if (selectedProductLine.Equals("SNOW"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        public void ClosingECUUpdateAvailableDialogBox()
        {
            _showingECUUpdateDialogBox = false;
        }

        /// <summary>
        /// Disabling always takes effect at once. Enabling clears _app_disabled but restores
        /// buttons, overlay and cursor only when no vehicle image download is pending. For example,
        /// EnablePage(true) during a download leaves the wait overlay up until
        /// OnImageDownloadSuccess or OnImageDownloadError hides it.
        /// </summary>
        public void EnablePage( bool enable )
        {
            Log.Debug( "PageIdentify.EnablePage(" + enable + ")" );

            if (!enable)
            {
                App.TheMainWindow.EnableButtons( enable, false );
                grdWait.Visibility = Visibility.Visible;
                Cursor = Cursors.Wait;
                // The image download callbacks check this flag, so a download that finishes while
                // the page is disabled does not bring the UI back early.
                _app_disabled = true;

                return;
            }

            if( enable )
                _app_disabled = false;

            if( _downloading_image_path == null & enable )
            {
                //don't enable the buttons while an ECU update is required
                if(!App.TheMainWindow.ECUUpdateIsRequired)
                {
                    App.TheMainWindow.EnableButtons( enable, false );
                }
                grdWait.Visibility = Visibility.Hidden;
                Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Drops all vehicle-specific state: customer, warranty strings, ECU lists, a pending
        /// update check, image, browser, bulletins and info tabs. It then tells the tool and the
        /// main window. The combos, the VIN box and _selectedVehicleId are left alone, which lets
        /// cmbModels_SelectionChanged call it after resolving the new vehicle id.
        /// </summary>
        public void ClearVehicle()
        {
            _customer = null;
            FactoryWarrantyExpirationDate = "";
            ExtendedServiceContractEndDate = "";
            cmbECUSelection.Items.Clear();
            lstECUID.lstECUIDItems.Items.Clear();

            if(_checkForECUUpdate != null)
            {
                // Once the reference is null, a later OnECUUpdateAvailableResult skips both the
                // discovered-VIN copy and Dispose for this cleared worker.
                _checkForECUUpdate.Cancel();
                _checkForECUUpdate=null;
            }

            this.selectedECUIDs =null;
            this._selectedECU=null;

            vehicleImage.Source = null;
            // Resets the opacity and visibility that btnVehicle_Click and vehicleImage_MouseUp
            // change through the storyboard when switching to the browser.
            vehicleImage.Opacity = 1;
            vehicleImage.Visibility = Visibility.Visible;

            webBrowserVehicleData.Visibility = Visibility.Collapsed;
            webBrowserVehicleData.Source=null;

            _bulletins = null;
            tabBulletins.Visibility=Visibility.Hidden;

            tabCustomerInfo.Visibility=Visibility.Hidden;
            tabVehicleInfo.Visibility=Visibility.Hidden;

            App.TheTool.ClearVehicle();

            // Guarded because App.TheMainWindow can be null.
            if(App.TheMainWindow != null)
            {
                App.TheMainWindow.NoVehicleSelected();
            }
        }

        /// <summary>
        /// Selects the product line of _selectedVehicleId by counting only the entries
        /// getProductLines actually added, so the count lines up with combo indexes after the
        /// placeholder. Example: lines [ATV, PROTO, SNOW] outside engineering mode give ATV index
        /// 1, skip PROTO, and give SNOW index 2. Setting the index cascades through the year and
        /// model handlers, which preselect by vehicle id; the model selection then starts the
        /// vehicle.
        /// </summary>
        public void SetDropdownsForSelectedVehicleId()
        {
            string productline=null;
            if(_selectedVehicleId>0)
                productline=App.TheDataLayer.GetProductLineFromVehicleId(_selectedVehicleId, Convert.ToInt32(SystemInfo.VehicleReleaseLevel()));

            int idx=0;
            int indexfound=0;
            foreach( string ml in this._productlines )
            {
                // This filter must match getProductLines exactly, or indexfound points at the
                // wrong combo entry.
                if (ml == null || (ml.Equals("PROTO") && EngineeringModeVisible != Visibility.Visible))
                    continue;
                idx++;
                if(_selectedVehicleId>0 && ml.Equals(productline))
                {
                    indexfound = idx;
                }
            }
            if( indexfound>0 )
            {
                this.cmbProductLine.SelectedIndex = indexfound;
            }
            else
            {
                // No match, or no vehicle id: the page falls back to the bare product-line choice
                // and is re-enabled, because no connect will follow to do it.
                cmbModelYear.Visibility=Visibility.Collapsed;
                cmbModels.Visibility=Visibility.Collapsed;
                cmbProductLine.SelectedIndex = 0;
                EnablePage(true);
            }
        }

        /// <summary>
        /// Shows the vehicle's web page in the embedded browser in place of the image. An empty URL
        /// from the data layer means there is no page and nothing changes.
        /// </summary>
        private void btnVehicle_Click(object sender, RoutedEventArgs e)
        {
            string url = App.TheDataLayer.GetURLFromVehicleId(_selectedVehicleId, Convert.ToInt32(SystemInfo.VehicleReleaseLevel()));

            if (!url.Equals(""))
            {
                Uri uri = new Uri(url);

                // A new handler is attached on each click. Each one hides script errors after the
                // browser finishes a navigation.
                webBrowserVehicleData.Navigated += new NavigatedEventHandler(delegate(object _sender, NavigationEventArgs _e)
                {
                    webBrowserVehicleData.HideScriptErrors(true);
                });

                webBrowserVehicleData.Source = uri;
                webBrowserVehicleData.Visibility = Visibility.Visible;
                vehicleImage.Source = null;
                setvehicleimage_BeginStoryboard.Storyboard.Begin();
            }
        }

        /// <summary>
        /// Continue is enabled only for a VIN that passes IsAValidVIN, is not flagged by
        /// CheckForYamahaSnowVIN, and only while internet access is on, since continueWithVIN calls
        /// the web service. Example: a valid VIN typed while offline leaves the button in whatever
        /// state it already had.
        /// </summary>
        private void txtVIN_Changed(object sender, RoutedEventArgs e)
        {
            if(!txtVIN.Text.Trim().IsAValidVIN())
            {
                btnContinueWithVIN.IsEnabled=false;
            }
            else
            {
                if(txtVIN.Text.Trim().CheckForYamahaSnowVIN())
                {
                    btnContinueWithVIN.IsEnabled=false;
                }
                else
                {
                    if(App.Instance.InternetEnabled)
                    {
                        btnContinueWithVIN.IsEnabled=true;
                    }
                }
            }
        }

        /// <summary>
        /// Enter is always consumed. It simulates a Continue click only when the button is enabled,
        /// so the same VIN rules apply as for a mouse click.
        /// </summary>
        private void txtVIN_KeyDownHandler( object sender, KeyEventArgs e )
        {
            if( e.Key == Key.Return )
            {
                e.Handled = true;
                if( btnContinueWithVIN.IsEnabled )
                {
                    btnContinueWithVIN.RaiseEvent( new RoutedEventArgs( Button.ClickEvent ) );
                }
            }
        }

        /// <summary>
        /// Loads model years for the selected product line, or all years when the placeholder is
        /// selected. It rebuilds the combo with its placeholder and preselects the year of
        /// _selectedVehicleId. Example: years ["2014","2015"] with the vehicle's year "2015" give
        /// indexfound 2. A list with exactly one year selects index 1 no matter what matched. Each
        /// selection raises cmbModelYear_SelectionChanged, which fills the models.
        /// </summary>
        private void getModelYears()
        {
            if (cmbProductLine.SelectedIndex > 0)
            {
                string selectedProductLine = ((PRIVIVANListBoxItem)this.cmbProductLine.SelectedItem).Tag.ToString();

                _modelyears = App.TheDataLayer.GetModelYears(selectedProductLine, Convert.ToInt32(SystemInfo.VehicleReleaseLevel()), App.Brand);
            }
            else
            {
                _modelyears = App.TheDataLayer.GetAllModelYears(Convert.ToInt32(SystemInfo.VehicleReleaseLevel()), App.Brand);
            }

            this.cmbModelYear.Items.Clear();
            PRIVIVANListBoxItem t = new PRIVIVANListBoxItem();
            t.Content = DealerDiagnosticSystem.Properties.Resources.ModelYear;

            string modelyearFromVehicleId = null;

            if(_selectedVehicleId>0)
                modelyearFromVehicleId=App.TheDataLayer.GetModelYearFromVehicleId(_selectedVehicleId, Convert.ToInt32(SystemInfo.VehicleReleaseLevel()));

            this.cmbModelYear.Items.Add(t);

            int idx=0;
            int indexfound=0;
            foreach( String my in this._modelyears )
            {
                PRIVIVANListBoxItem tmp = new PRIVIVANListBoxItem();
                tmp.Content = my;

                this.cmbModelYear.Items.Add(tmp);

                idx++;
                if(_selectedVehicleId>0 && my.Equals(modelyearFromVehicleId))
                {
                    indexfound=idx;
                }
            }
            if (indexfound>0)
            {
                this.cmbModelYear.SelectedIndex = indexfound;
            }
            //If there is only one model year, then select it.
            if (this._modelyears.Count == 1)
            {
                this.cmbModelYear.SelectedIndex = 1;
            }
        }

        /// <summary>
        /// Database failure here is fatal. The error is logged, the log directory submitted, a
        /// reinstall message shown and the application shut down; the return skips filling a combo
        /// for a closing app.
        /// </summary>
        private void getProductLines()
        {
            try
            {
                _productlines = App.TheDataLayer.GetAllProductLines( Convert.ToInt32( SystemInfo.VehicleReleaseLevel() ), App.Brand );
            }
            catch(Exception e )
            {
                Logging.Log.DebugException("Error accessing database.", e);
                Logging.SubmitLogDir(false);
                PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.CouldNotAccessDatabaseReinstall, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                System.Windows.Application.Current.Shutdown();
                return;
            }

            this.cmbProductLine.Items.Clear();
            PRIVIVANListBoxItem t = new PRIVIVANListBoxItem();
            t.Content = DealerDiagnosticSystem.Properties.Resources.ProductLine;
            this.cmbProductLine.Items.Add( t );

            foreach( string pl in this._productlines )
            {
                if(pl!=null)
                {
                    PRIVIVANListBoxItem tmp = new PRIVIVANListBoxItem();
                    // Content is the localized description, with the raw code as fallback. Tag
                    // keeps the raw code, which other methods compare against literals such as
                    // "SNOW" and "ATV" and pass to GetModels and GetVehicleId.
                    tmp.Content = App.TheDataLayer.GetDescriptionByTagName(pl, pl);
                    tmp.Tag = pl;

                    // only show prototypes in engineering mode
                    //
                    if (!pl.Equals( "PROTO" ) || EngineeringModeVisible == Visibility.Visible)
                        this.cmbProductLine.Items.Add( tmp );
                }
            }
        }

        /// <summary>
        /// Queries models by product line and year, by year alone ("" for the line) or with
        /// neither. It then rebuilds the combo with its placeholder and preselects the model
        /// matching _selectedVehicleId.
        /// </summary>
        private void getModels()
        {
            if( cmbModelYear.SelectedIndex > 0 )
            {
                if( cmbProductLine.SelectedIndex > 0 )
                {
                    _models = App.TheDataLayer.GetModels(((PRIVIVANListBoxItem)this.cmbProductLine.SelectedItem).Tag.ToString(),
                                                  ((PRIVIVANListBoxItem)this.cmbModelYear.SelectedItem).Content.ToString(),
                                                   Convert.ToInt32(SystemInfo.VehicleReleaseLevel()), App.Brand);
                }
                else
                {
                    _models = App.TheDataLayer.GetModels("",
                                                  ((PRIVIVANListBoxItem)this.cmbModelYear.SelectedItem).Content.ToString(),
                                                   Convert.ToInt32(SystemInfo.VehicleReleaseLevel()), App.Brand);
                }
            }
            else
            {
                _models = App.TheDataLayer.GetModels("", "", Convert.ToInt32(SystemInfo.VehicleReleaseLevel()), App.Brand);
            }

            this.cmbModels.Items.Clear();
            PRIVIVANListBoxItem t = new PRIVIVANListBoxItem();
            t.Content = DealerDiagnosticSystem.Properties.Resources.Vehicle;

            string modelFromVehicledId=null;

            if(_selectedVehicleId>0)
                modelFromVehicledId=App.TheDataLayer.GetModelFromVehicleId(_selectedVehicleId, Convert.ToInt32(SystemInfo.VehicleReleaseLevel()));

            this.cmbModels.Items.Add( t );

            if(_models != null)
            {
                int idx=0;
                int indexfound=0;
                foreach (object[] m in this._models)
                {
                        PRIVIVANListBoxItem tmp = new PRIVIVANListBoxItem();
                        tmp.Content = m[0];
                        this.cmbModels.Items.Add(tmp);

                        idx++;
                        if(_selectedVehicleId>0 && m[0].Equals(modelFromVehicledId))
                        {
                            indexfound=idx;
                        }
                }

                if (indexfound>0)
                {
                    this.cmbModels.SelectedIndex = indexfound;
                }

                //If there is only one model, then select it.
                //
                if (_models.Count == 1)
                {
                    this.cmbModels.SelectedIndex = 1;
                    cmbModels.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // A null list leaves only the placeholder, which is selected.
                this.cmbModels.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Rebuilds the product lines and selects the only real line when there is exactly one,
        /// else the placeholder. It also clears the VIN box but does not touch _selectedVehicleId.
        /// </summary>
        public void BlankVehicle()
        {
            getProductLines();
            if (cmbProductLine.Items.Count == 2)
            {
                cmbProductLine.SelectedIndex = 1;
            }
            else
            {
                cmbProductLine.SelectedIndex = 0;
            }
            txtVIN.Text = "";
        }


        /* SELECTION CHANGE EVENTS */
        private void cmbProductLine_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbProductLine.SelectedIndex == 0)
            {
                cmbModelYear.Visibility = Visibility.Collapsed;
                cmbModels.Visibility = Visibility.Collapsed;
                ClearVehicle();
            }

            if( cmbModels.Visibility == Visibility.Visible )
            {
                ClearVehicle();
                txtVIN.Text = string.Empty;
                cmbModelYear.Visibility = Visibility.Collapsed;
                cmbModels.Visibility = Visibility.Collapsed;
                _selectedVehicleId = 0;
                _mfgnum = "";
                _modelnumber = null;
            }

            if (cmbProductLine.SelectedIndex > 0)
            {
                getModelYears();

                if (cmbModelYear.Items.Count > 0)
                {
                    cmbModelYear.Visibility = Visibility.Visible;
                }

                // With no vehicle id being restored, the year combo goes back to its placeholder.
                // With one, the year preselected by getModelYears is kept so the cascade can
                // continue.
                if (_selectedVehicleId == 0)
                {
                    ClearVehicle();
                    cmbModelYear.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Same pattern one level down. A year change while models are shown discards the current
        /// vehicle; with a vehicle id being restored, the model preselected by getModels is kept.
        /// </summary>
        private void cmbModelYear_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbModelYear.SelectedIndex == 0)
            {
                cmbModels.Visibility = Visibility.Collapsed;
                ClearVehicle();
            }

            if (cmbModels.Visibility == Visibility.Visible)
            {
                txtVIN.Text = string.Empty;
                ClearVehicle();
                cmbModels.Visibility = Visibility.Collapsed;
                _selectedVehicleId = 0;
                _mfgnum = "";
                _modelnumber = null;
            }

            if (cmbModelYear.SelectedIndex > 0)
            {
                getModels();

                if (_selectedVehicleId == 0)
                {
                    cmbModels.SelectedIndex = 0;
                }

                if (cmbModels.Items.Count > 0)
                {
                    cmbModels.Visibility = Visibility.Visible;
                }
            }
        }
        /// <summary>
        /// Customer parsed from the VIN web service result. It is set to null by ClearVehicle and
        /// exposed through the Customer property.
        /// </summary>
        private Customer _customer;

        /// <summary>
        /// Vehicle last passed to StartWithNewVehicle. OnImageDownloadSuccess uses it to check that
        /// a finished download still belongs to the vehicle on screen.
        /// </summary>
        int _newvehicleid;

        /// <summary>
        /// Shows the image for a vehicle id, records it as the last case and queues the tool
        /// connection. Image lookup order is the app folder, then the user data VehicleImages
        /// folder, then a download into the temp folder when online and no other download is
        /// running. Until a file exists, a product-line placeholder image is shown. The ECU ID tab
        /// is enabled per the primary ECU id, and the page is disabled while the connect runs. Ids
        /// of 0 or less do nothing.
        /// </summary>
        private void StartWithNewVehicle(int newvehicle, string vehicledescription)
        {
            _newvehicleid = newvehicle;

            if (newvehicle > 0)
            {
                string image = null;
                try
                {
                    if(_mfgnum==null)
                    {
                        _mfgnum="";
                        _modelnumber=null;
                    }

                    Log.Debug("StartWithNewVehicle mfgnum=" + _mfgnum);

                    try
                    {
                        image = App.TheDataLayer.GetImagePathFromVehicleId(newvehicle, Convert.ToInt32(SystemInfo.VehicleReleaseLevel() ) );
                    }
                    catch( Exception ex )
                    {
                        Log.DebugException( "Error getting image " + image, ex );
                        vehicleImage.Source = null;
                        image = "";
                    }

                    string imagepath="";
                    // The database path is used from its sixth character on (Substring(5)). Paths
                    // of five characters or fewer skip the file lookup, and imagepath stays "".
                    if ( image.Length > 5 )
                    {
                        imagepath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + image.Substring(5);

                        Log.Debug("Try image " + imagepath);
                        if(!imagepath.Equals("") && !File.Exists(imagepath))
                        {
                            // local file doesn't exist, try user data folder
                            //
                            string filename = Path.GetFileName(imagepath);

                            // Second candidate under the user data folder. Its directory is
                            // created if needed, so a later download can be copied into it.
                            imagepath = Path.Combine( App.TheConfig.UserDataPath, "VehicleImages\\" ) + "\\" + image.Substring(5);
                            Log.Debug("Try image " + imagepath);
                            if (!Directory.Exists(Path.GetDirectoryName(imagepath)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(imagepath));
                            }
                            if (!File.Exists(imagepath))
                            {
                                // user data file doesn't exist, try the website
                                //
                                if (App.Instance.InternetEnabled)
                                {
                                    if (_downloading_image_path == null)
                                    {
                                        // The download goes to the temp folder first.
                                        // OnImageDownloadSuccess later copies it to imagepath, the
                                        // user data location.
                                        string downloadpath = Path.GetTempPath() + Path.GetFileName(imagepath);
                                        string url = DealerDiagnosticSystem.Properties.Settings.Default.VehicleImagesLocation + "VehicleImages" + image.Substring(5);
                                        Log.Debug("Fetching " + url);
                                        _image_downloader = new Downloader(url,
                                                                  downloadpath,
                                                                  new Downloader.SetProgressDel(ImageDownloadProgress),
                                                                  new Downloader.OnDownloadErrorDel(OnImageDownloadError),
                                                                  new Downloader.OnDownloadSuccessDel(OnImageDownloadSuccess));
                                        _image_downloader.Start();
                                        // Set after Start. While it is non-null, EnablePage(true)
                                        // keeps the wait overlay and no second download starts.
                                        _downloading_image_path = imagepath;
                                        Cursor = Cursors.Wait;
                                    }
                                    else
                                    {
                                        Log.Debug("Download in progress, " + _downloading_image_path);
                                    }
                                }
                                else
                                {
                                    Log.Debug("No internet, cannot fetch image.");
                                }
                            }
                            else
                            {
                                Log.Debug("Image exists.");
                                image = imagepath;
                            }
                        }
                        else
                        {
                             Log.Debug("Image exists.");
                             image = imagepath;
                        }
                    }

                    ImageSource source = new BitmapImage(new Uri(image, UriKind.RelativeOrAbsolute));
                    // Checks imagepath, the last candidate tried, rather than image. For example,
                    // during a download imagepath is the not-yet-existing user data file, so the
                    // product-line placeholder is shown. Lines not listed here keep the source
                    // built from image.
                    if((image.Equals("")|| !File.Exists(imagepath)))
                    {
                        string pl = ((PRIVIVANListBoxItem)cmbProductLine.SelectedItem).Tag.ToString();
                        if (pl.Equals("ATV"))
                        {
                            image = "../../UI/Images/noimageatv.png";
                            source = new BitmapImage(new Uri(image, UriKind.RelativeOrAbsolute));
                        }
                        else if (pl.Equals("PROWLER") || pl.Equals("WILDCAT"))
                        {
                            image = "../../UI/Images/noimagesidebyside.png";
                            source = new BitmapImage(new Uri(image, UriKind.RelativeOrAbsolute));
                        }
                        else if (pl.Equals("UTV")||pl.Equals("JLG"))
                        {
                            image = "../../UI/Images/noimageutv.png";
                            source = new BitmapImage(new Uri(image, UriKind.RelativeOrAbsolute));
                        }
                        else if(pl.Equals("SNOW"))
                        {
                            image = "../../UI/Images/noimagesnow.png";
                            source = new BitmapImage(new Uri(image, UriKind.RelativeOrAbsolute));
                        }
                        else if(pl.Equals("STAMPEDE"))
                        {
                            image = "../../UI/Images/noimagestampede.png";
                            source = new BitmapImage(new Uri(image, UriKind.RelativeOrAbsolute));
                        }
                    }

                    vehicleImage.Source = source;

                    // A non-empty URL gives the image a hand cursor. vehicleImage_MouseUp uses
                    // that cursor as the signal that a web page exists.
                    string url2 = App.TheDataLayer.GetURLFromVehicleId(newvehicle, Convert.ToInt32(SystemInfo.VehicleReleaseLevel()));
                    if (url2 != null)
                    {
                        if (!url2.Equals(""))
                        {
                            vehicleImage.Cursor = Cursors.Hand;
                        }
                        else
                        {
                            vehicleImage.Cursor = Cursors.Arrow;
                        }
                    }
                    vehicleImage.Visibility = Visibility.Visible;
                    vehicleImage.Opacity = 1d;

                    // Stores the selection in the last case and commits it. The constructor reads
                    // "VIN" back, and the saved LastVehicleId setting keeps the id.
                    App.TheLastCase["vehicleid"] = newvehicle.ToString();
                    App.TheLastCase["VIN"] = txtVIN.Text.ToString().Trim();
                    App.TheLastCase["model"] = cmbModels.SelectedItem.ToString().Trim();
                    App.TheLastCase["modelyear"] = cmbModelYear.SelectedItem.ToString().Trim();
                    App.TheLastCase["pline"] = ((PRIVIVANListBoxItem)this.cmbProductLine.SelectedItem).Tag.ToString().Trim();
                    App.TheLastCase.Commit();
                    Properties.Settings.Default.LastVehicleId = newvehicle.ToString();
                    Properties.Settings.Default.Save();
                }
                catch(Exception e )
                {
                    Log.DebugException("Error setting vehicle", e);
                    vehicleImage.Source = null;
                }

                if (cmbProductLine.Items.Count > 0)
                {
                    cmbProductLine.Visibility = Visibility.Visible;
                }

                if (cmbModelYear.Items.Count > 0)
                {
                    cmbModelYear.Visibility = Visibility.Visible;
                }

                if (cmbModels.Items.Count > 0)
                {
                    cmbModels.Visibility = Visibility.Visible;
                }

                // Primary ECU ids from 11 to 22 inclusive disable the ECU ID tab; every other id
                // enables it.
                int pcm = App.TheDataLayer.GetPrimaryEcuId(newvehicle);
                if (pcm >= 11 && pcm <= 22)
                {
                    tabECUID.IsEnabled = false;
                }
                else
                {
                    tabECUID.IsEnabled = true;
                }

                try
                {
                    // The page is disabled only when a device is attached. With no device the page
                    // stays usable, though identifying is still set.
                    if(App.TheTool.DeviceConnectionState!=Tool.DeviceConnectionStateChange.Disconnected)
                    {
                        Log.Debug("StartWithNewVehicle disabling page");
                        EnablePage( false );
                    }

                    identifying = true;

                    // connect to the vehicle after a short delay
                    ThreadPool.QueueUserWorkItem( state =>
                    {
                        System.Threading.Thread.Sleep( 500 );
                        Dispatcher.Invoke( new Action( () =>
                        {
                            App.TheTool.ConnectToVehicle(
                                newvehicle,
                                _mfgnum,
                                _modelnumber);
                        } ) );
                    } );
                }
                catch(Exception e )
                {
                    Log.DebugException("Could not StartWithNewVehicle "+newvehicle +".",e );
                    PRIVIVANMessageBox.Show( DealerDiagnosticSystem.Properties.Resources.CouldNotSelectVehicle + " " + newvehicle + ". "+e.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false );
                    newvehicle = 0;
                }
            }
        }

        Downloader _image_downloader;
        string _downloading_image_path;
        private bool _app_disabled;

        /// <summary>
        /// Only logs progress; F0 rounds the percent to a whole number.
        /// </summary>
        private void ImageDownloadProgress( Downloader.DownloadState state, float stateProgress )
        {
            Log.Debug( "image " + _image_downloader.DestPath + " " + state + ": " + stateProgress.ToString( "F0" ) + "%" );
        }

        /// <summary>
        /// Marshals to the UI thread to clear the pending-download marker and bring the UI back,
        /// unless EnablePage(false) is in force. It then deletes the partial temp file.
        /// </summary>
        private void OnImageDownloadError( Downloader sender, Exception e )
        {
            Dispatcher.Invoke( new Action( () =>
            {
                _downloading_image_path=null;
                if( !_app_disabled )
                {
                    App.TheMainWindow.EnableButtons( true, false );
                    grdWait.Visibility = Visibility.Hidden;
                    Cursor = Cursors.Arrow;
                }
            } ) );
            try
            {
                Log.Debug( "OnImageDownloadError " + _downloading_image_path);
                File.Delete( _image_downloader.DestPath );
            }
            catch(Exception ex )
            {
                Log.DebugException("Error in OnImageDownloadError.",ex);
            }
            _downloading_image_path = null;
        }

        /// <summary>
        /// Bulletin download failures are only logged, using "" when there is no exception message.
        /// </summary>
        private void OnBulletinDownloadError( Downloader sender, Exception e )
        {
            string eMessage="";
            if(e!=null && e.Message!=null)
            {
                eMessage = e.Message;
            }

            Log.Debug( "OnBulletinDownloadError " + eMessage);
        }

        /// <summary>
        /// Runs only while a download is recorded. On the UI thread it clears the marker, restores
        /// the UI unless the page is disabled, and moves the temp file to the user data path. If
        /// the current vehicle's image file name no longer matches, for example after picking
        /// another vehicle mid-download, the file stays cached but the display is left alone.
        /// </summary>
        private void OnImageDownloadSuccess()
        {
            if( _downloading_image_path != null )
            {
                try
                {
                    Dispatcher.Invoke( new Action( () =>
                    {
                        string path = _downloading_image_path;
                        _downloading_image_path = null;
                        if( !_app_disabled )
                        {
                            App.TheMainWindow.EnableButtons( true, false );
                            grdWait.Visibility = Visibility.Hidden;
                            Cursor = Cursors.Arrow;
                        }
                        try
                        {
                            Log.Debug( "OnImageDownloadSuccess " + path );
                            File.Copy( _image_downloader.DestPath, path);
                            File.Delete( _image_downloader.DestPath );

                            string image = App.TheDataLayer.GetImagePathFromVehicleId(_newvehicleid, Convert.ToInt32(SystemInfo.VehicleReleaseLevel() ) );
                            string imagepath=path;

                            if(!Path.GetFileName(image).Equals(Path.GetFileName(imagepath)))
                            {
                                return;
                            }

                            ImageSource source = new BitmapImage(new Uri(imagepath, UriKind.RelativeOrAbsolute));
                            if((imagepath.Equals("")|| !File.Exists(imagepath)))
                            {
                                string pl = ((PRIVIVANListBoxItem)cmbProductLine.SelectedItem).Tag.ToString();
                                if (pl.Equals("ATV"))
                                {
                                    imagepath = "../../UI/Images/noimageatv.png";
                                    source = new BitmapImage(new Uri(imagepath, UriKind.RelativeOrAbsolute));
                                }
                                else if (pl.Equals("PROWLER") || pl.Equals("WILDCAT"))
                                {
                                    imagepath = "../../UI/Images/noimagesidebyside.png";
                                    source = new BitmapImage(new Uri(imagepath, UriKind.RelativeOrAbsolute));
                                }
                                else if (pl.Equals("UTV")|| pl.Equals("JLG"))
                                {
                                    imagepath = "../../UI/Images/noimageutv.png";
                                    source = new BitmapImage(new Uri(imagepath, UriKind.RelativeOrAbsolute));
                                }
                                else if(pl.Equals("SNOW"))
                                {
                                    imagepath = "../../UI/Images/noimagesnow.png";
                                    source = new BitmapImage(new Uri(imagepath, UriKind.RelativeOrAbsolute));
                                }
                            }

                            vehicleImage.Source = source;
                            vehicleImage.Visibility=Visibility.Visible;
                            vehicleImage.Opacity=1d;
                        }
                        catch(Exception ex )
                        {
                            Log.DebugException("Error in OnImageDownloadSuccess, could not update image. ",ex);
                        }
                    } ) );
                }
                catch(Exception e )
                {
                    Log.DebugException("Error in OnImageDownloadSuccess.",e);
                }
            }
        }
        /// <summary>
        /// Does nothing while the tool watches for an ECU reconnect, comm checks are suspended or
        /// guided diagnostics run. Connected: a different vehicle or one without a unique id resets
        /// the page. Otherwise the vehicle is validated, and either the wrong-vehicle path runs or,
        /// when online and more than 20 seconds have passed since power resume, an update check
        /// starts. Otherwise the page is re-enabled. WrongVehicle may prompt to continue;
        /// Disconnected re-enables the page.
        /// </summary>
        private void Instance_VehicleStateChanged( object sender, Tool.VehicleStateChangedEventArgs e )
        {
           Log.Debug( "in PageIdentify.Instance_VehicleStateChanged App.Instance.SuspendCommChecks = " + App.Instance.SuspendCommChecks );

           if(!App.TheTool.WatchingForNewECUReconnect && !App.Instance.SuspendCommChecks && !App.Instance.InGuidedDiagnostics )
             {
                if( e.Args.NewState == Vehicle.VehicleState.Connected )
                {
                   Log.Debug( "PageIdentify.Instance_VehicleStateChanged Connected" );
                   if (App.TheMainWindow != null)
                   {
                      // A previously connected id that differs from the current one, or a current
                      // vehicle with no unique id, means the page must start over from
                      // identification.
                      if( (App.TheTool.PreviouslyConnectedVehicleId != null && App.TheTool.PreviouslyConnectedVehicleId != App.TheTool.ConnectedVehicle.UniqueVehicleId)
                          ||
                          (App.TheTool.ConnectedVehicle.UniqueVehicleId == null)
                        )
                      {
                         App.TheMainWindow.ClearVehicle();
                         App.TheMainWindow.OpenIdentifyPage(true);
                      }
                      else
                      {
                            bool validated = App.TheTool.ConnectedVehicle.Validated;
                            Logging.Log.Debug("PageIdentify.Instance_VehicleStateChanged validated=" + validated);

                            bool isYamaha = App.TheTool.ConnectedVehicle.IsYamaha;
                            Logging.Log.Debug("PageIdentify.Instance_VehicleStateChanged isYamaha=" + isYamaha);

                            bool isObleVia = App.TheTool.ConnectedVehicle.IsObleVia;
                            Logging.Log.Debug("PageIdentify.Instance_VehicleStateChanged isObleVia=" + isObleVia);

                            bool isJLG = App.TheTool.ConnectedVehicle.IsJLG;
                            Logging.Log.Debug("PageIdentify.Instance_VehicleStateChanged isJLG=" + isJLG);

                            bool isEPSCalCurrent = App.TheTool.ConnectedVehicle.IsEPSCalCurrent;
                            Logging.Log.Debug("PageIdentify.Instance_VehicleStateChanged isEPSCalCurrent=" + isEPSCalCurrent);

                            // Either of these two brand flags forces validated to false, so those
                            // vehicles take the wrong-vehicle path below.
                            if(isYamaha||isJLG)
                            {
                                // Yamaha doesn't support all functionality of Catt II
                                //
                                validated = false;
                            }

                            Logging.Log.Debug("PageIdentify.Instance_VehicleStateChanged validated=" + validated);

                            Dispatcher.Invoke(new Action( () =>
                            {
                                App.TheMainWindow.VehicleSelected(getVehicleDescription());
                                identifying=false;

                                // Offline with an out-of-date EPS calibration shows one notice.
                                // The flag stops nested notices while the modal box is open.
                                if(!App.Instance.InternetEnabled && !isEPSCalCurrent )
                                {
                                    if(!_oldEPSMessageShowing)
                                    {
                                        _oldEPSMessageShowing = true;
                                        PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.EPSRequiresUpdate, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                                        _oldEPSMessageShowing = false;
                                    }
                                }

                                Logging.Log.Debug("PageIdentify.Instance_VehicleStateChanged invoke, validated=" + validated);

                                // For an unvalidated vehicle, ECU data updates resume and the page
                                // comes back, but no update check runs. The flag keeps a second
                                // wrong-vehicle message from stacking.
                                if (!validated && !_wrongVehicleMessageShowing)
                                {
                                    _wrongVehicleMessageShowing = true;
                                    // Locks the ECU collection, the same lock GetECUIDTab takes
                                    // while listing ECUs.
                                    lock(App.TheTool.ECUs)
                                    {
                                        foreach( IECU ecu in App.TheTool.ECUs )
                                        {
                                            ecu.DataUpdateSuspended=false;
                                        }
                                    }

                                    EnablePage( true );
                                    App.TheMainWindow.WrongVehicleConnected();
                                    App.TheMainWindow.RestartDisplayUpdate();

                                    // Resetting to the placeholder raises
                                    // cmbProductLine_SelectionChanged, which clears the vehicle;
                                    // the id is zeroed first so nothing is preselected again.
                                    if( isYamaha )
                                    {
                                        _selectedVehicleId = 0;
                                        cmbProductLine.SelectedIndex = 0;
                                    }

                                    PRIVIVANMessageBox.Show( DealerDiagnosticSystem.Properties.Resources.WrongVehicleDetected, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false );
                                    _wrongVehicleMessageShowing = false;
                                    return;
                                }

                                // Example: a connect 25 seconds after power resume checks for
                                // updates. The page then stays disabled until the check's
                                // callbacks enable it. After 10 seconds the check is skipped and
                                // the page is enabled below.
                                TimeSpan powerResumeWait = DateTime.Now.Subtract( App.TheTool.PowerResumeTime );
                                // delay updates to give module time to read cal
                                if(App.Instance.InternetEnabled && powerResumeWait.TotalSeconds > 20)
                                {
                                    CheckForCalUpdates();
                                    return;
                                }

                                // otherwise enable page and update the ECU info
                                //
                                lock(App.TheTool.ECUs)
                                {
                                    foreach( IECU ecu in App.TheTool.ECUs )
                                    {
                                        ecu.DataUpdateSuspended=false;
                                    }
                                }
                                EnablePage( true );
                                App.TheMainWindow.RestartDisplayUpdate();
                            } ) );
                      }
                   }
                }
                else if( e.Args.NewState == Vehicle.VehicleState.WrongVehicle )
                {
                   Log.Debug( "PageIdentify.Instance_VehicleStateChanged WrongVehicle" );
                   // A vehicle that was Connected and became wrong sends the page back to
                   // identification.
                   if( e.Args.OldState == Vehicle.VehicleState.Connected )
                   {
                      App.TheMainWindow.ClearVehicle();
                      App.TheMainWindow.OpenIdentifyPage(true);
                   }

                   // Prompts only for a connect this page started. Online, Yes starts an update
                   // check anyway and No keeps the selection; offline, the page just comes back.
                   if( !_continueMessageShowing && !App.Instance.SuspendCommChecks && identifying )
                   {
                      identifying=false;
                      if( App.TheMainWindow != null )
                      {
                         Dispatcher.Invoke( new Action( () =>
                         {
                                if(App.Instance.InternetEnabled)
                                {
                                    _continueMessageShowing = true;
                                    PRIVIVANMessageBox.PRIVIVANMessageBoxResult result = PRIVIVANMessageBox.Show( DealerDiagnosticSystem.Properties.Resources.WrongVehicleContinue, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.No, false );
                                    _continueMessageShowing = false;
                                    if( result == PRIVIVANMessageBox.PRIVIVANMessageBoxResult.Yes )
                                    {
                                        CheckForCalUpdates();
                                    }
                                    else
                                    {
                                        EnablePage(true);
                                        App.TheMainWindow.VehicleSelected(getVehicleDescription());
                                    }
                                }
                                else
                                {
                                    EnablePage(true);
                                    App.TheMainWindow.VehicleSelected(getVehicleDescription());
                                }
                         } ) );
                      }
                   }
                }
                else if( e.Args.NewState == Vehicle.VehicleState.Disconnected)
                {
                    // On disconnect the page comes back and identifying is cleared, so a later
                    // WrongVehicle event does not prompt.
                    Log.Debug("PageIdentify.Instance_VehicleStateChanged Disconnected");
                    if (App.TheMainWindow != null)
                    {
                        identifying = false;
                        Dispatcher.Invoke(new Action(() =>
                        {
                            Log.Debug("PageIdentify.Instance_VehicleStateChanged Disconnected EnablePage");
                            EnablePage(true);
                            App.TheMainWindow.VehicleSelected(getVehicleDescription());
                        }));
                    }
                }
             }
        }

        /// <summary>
        /// A real model resolves the vehicle id from all three combos first; ClearVehicle does not
        /// reset that id. The description is then pushed to the main window and the vehicle
        /// started.
        /// </summary>
        private void cmbModels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbModels.SelectedIndex > 0)
            {
                getSelectedVehicleIdFromDropDownValues();
                ClearVehicle();
                string vd = getVehicleDescription();
                App.TheMainWindow.setVehicleDescription(vd);
                StartWithNewVehicle(_selectedVehicleId, vd);
            }
        }


        /* SUPPORT FUNCTIONS */
        public string getVehicleDescription()
        {
            string desc = getShortVehicleDescription();
            string vin = txtVIN.Text.ToString().Trim().ToUpper();
            if (vin.Length > 0)
            {
                desc = desc + " - " + vin;
            }
            return(desc);
        }

        /// <summary>
        /// Returns "" until both combos have a selection. The year is prefixed only when the model
        /// name does not already contain it. Example: year "2014" with model "2014 X" gives "2014
        /// X"; with model "X" it gives "2014 X".
        /// </summary>
        public string getShortVehicleDescription()
        {
            if (this.cmbModelYear.SelectedItem == null || this.cmbModels.SelectedItem == null)
            {
                return "";
            }
            string tmpStr;
            string modelYear = ((PRIVIVANListBoxItem)this.cmbModelYear.SelectedItem).Content.ToString();
            string modelName = ((PRIVIVANListBoxItem)this.cmbModels.SelectedItem).Content.ToString();

            if (modelName.Contains(modelYear))
            {
                tmpStr = modelName;
            }
            else
            {
                tmpStr = modelYear + " " + modelName;
            }

            return tmpStr;
        }

        /// <summary>
        /// Defaults the id to vid (0 unless given), and looks it up only when product line, year
        /// and model are all past their placeholders.
        /// </summary>
        private void getSelectedVehicleIdFromDropDownValues(int vid=0)
        {
            _selectedVehicleId=vid;
            if (cmbModelYear.SelectedIndex > 0 && this.cmbProductLine.SelectedIndex > 0 && this.cmbModels.SelectedIndex > 0)
            {
                _selectedVehicleId = App.TheDataLayer.GetVehicleId(((PRIVIVANListBoxItem)this.cmbProductLine.SelectedItem).Tag.ToString(),
                                                   ((PRIVIVANListBoxItem)this.cmbModelYear.SelectedItem).Content.ToString(),
                                                   ((PRIVIVANListBoxItem)this.cmbModels.SelectedItem).Content.ToString(),
                                                    Convert.ToInt32( SystemInfo.VehicleReleaseLevel()), App.Brand);
            }
        }


        /// <summary>
        /// The hand cursor, set in StartWithNewVehicle, marks that the vehicle has a web page. The
        /// click then switches to the browser the same way btnVehicle_Click does.
        /// </summary>
        private void vehicleImage_MouseUp(object sender, RoutedEventArgs e)
        {
            if (vehicleImage.Cursor == Cursors.Hand)
            {
                string url = App.TheDataLayer.GetURLFromVehicleId(_selectedVehicleId, Convert.ToInt32( SystemInfo.VehicleReleaseLevel()));

                if (!url.Equals(""))
                {
                    Uri uri = new Uri(url);

                    webBrowserVehicleData.Navigated += new NavigatedEventHandler( delegate( object _sender, NavigationEventArgs _e )
                    {
                        webBrowserVehicleData.HideScriptErrors(true);
                    } );

                    webBrowserVehicleData.Source = uri;
                    webBrowserVehicleData.Visibility = Visibility.Visible;
                    vehicleImage.Source = null;
                    setvehicleimage_BeginStoryboard.Storyboard.Begin();
                }
            }
        }

        /// <summary>
        /// Disables the button first. It is re-enabled only in the VIN worker's completion handler,
        /// so the early returns for a busy worker or no internet leave it disabled. Otherwise the
        /// page is reset and disabled, and the tool is asked for the VIN in the background.
        /// </summary>
        private void startVehicleAutoId()
        {
            btnAutoIdentification.IsEnabled=false;
            if (_getVINBackgroundWorker.IsBusy)
                return;

            if(!App.Instance.InternetEnabled)
            {
                return;
            }

            NoVehicleSelected();
            Log.Debug("startVehicleAutoId disabling page");
            EnablePage( false );
            identifying = true;

            _getVINBackgroundWorker.RunWorkerAsync();
        }

        private void btnAutoIdentification_Click(object sender, RoutedEventArgs e)
        {
           startVehicleAutoId();
        }

        //Async functions for Get VIN, etc
        private void _getECUIDBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Log.Debug("Getting ECUID");
            if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "_getECUIDBackgroundWorker";

            // read 3 times in engineering mode, but only once for end users
            //
            int tries;
            if (!FeatureLock.IsLocked("engineering"))
            {
                tries = ECUCommNumberOfRetries;
            }
            else
            {
                tries = 1;
            }

            // Nulled before the read, so a throwing DisplayECUIDs leaves null rather than the
            // previous ECU's IDs.
            selectedECUIDs = null;
            selectedECUIDs = _selectedECU.DisplayECUIDs(tries, true);
            Log.Debug("Got ECUID");
        }

        /// <summary>
        /// Turns each key/value pair into a list row. Keys show their localized description. The
        /// literal value "NoDataAvailable" is shown gray with its description, and any lookup
        /// failure shows the "NoDataAvailable" description. The page is re-enabled unless an update
        /// check is running, and the ECU combo is unlocked.
        /// </summary>
        private void _getECUIDBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                foreach (KeyValuePair<string, string> tmp in selectedECUIDs)
                {
                    ECUIDListBoxItem newECUIDListBoxItem = new ECUIDListBoxItem();
                    try
                    {
                        newECUIDListBoxItem.Key.Text = App.TheDataLayer.GetDescriptionByTagName(tmp.Key, tmp.Key);
                    }
                    catch (Exception)
                    {
                        newECUIDListBoxItem.Key.Text = App.TheDataLayer.GetDescriptionByTagName("NoDataAvailable", "NoDataAvailable");
                    }

                    try
                    {
                        if (tmp.Value.Equals("NoDataAvailable"))
                        {
                            newECUIDListBoxItem.Value.Foreground = System.Windows.Media.Brushes.Gray;
                            newECUIDListBoxItem.Value.Text = App.TheDataLayer.GetDescriptionByTagName(tmp.Value, tmp.Value);
                        }
                        else
                        {
                            newECUIDListBoxItem.Value.Text = tmp.Value;
                        }

                    }
                    catch (Exception)
                    {
                        newECUIDListBoxItem.Value.Text = App.TheDataLayer.GetDescriptionByTagName("NoDataAvailable", "NoDataAvailable");
                    }
                    this.lstECUID.lstECUIDItems.Items.Add(newECUIDListBoxItem);
                }
            }
            catch( Exception ex )
            {
                Log.ErrorException( "Error in _getECUIDBackgroundWorker_RunWorkerCompleted()", ex );
            }

            if( !_checkingForECUUpdates)
            {
                EnablePage(true);
            }
            cmbECUSelection.IsEnabled = true;

        }

        private bool _oldEPSMessageShowing;
        /// <summary>
        /// Runs on a pool thread and only stores the tool's VIN. All UI decisions happen in the
        /// completion handler.
        /// </summary>
        private void _getVINBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Log.Debug("_getVINBackgroundWorker_DoWork");
            if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "_getVINBackgroundWorker";
            identifying = true;

            string returnValue=null;

            returnValue = App.TheTool.TryVIN();
            _ToolReturnedVIN = returnValue;
            Log.Debug("_getVINBackgroundWorker_DoWork completed, _ToolReturnedVIN=" + _ToolReturnedVIN);
        }

        /// <summary>
        /// Re-enables the page and the auto-id button, then rejects an invalid VIN or one flagged
        /// by the brand-specific VIN checks. An accepted VIN resets the combos to their
        /// placeholders, clears the vehicle and enters the VIN box, which raises txtVIN_Changed. It
        /// then goes through the same web service lookup as a typed VIN.
        /// </summary>
        private void _getVINBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Log.Debug("_getVINBackgroundWorker_RunWorkerCompleted");

            this.Dispatcher.Invoke(new Action(() =>
            {
                EnablePage(true);
                btnAutoIdentification.IsEnabled = true;
                try
                {
                    if(!_ToolReturnedVIN.IsAValidVIN())
                    {
                        Log.Debug("No VIN found, auto identification failed.");
                        PRIVIVANMessageBox.Show( DealerDiagnosticSystem.Properties.Resources.NoVINFound, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false );
                    }
                    else
                    {
                        if( _ToolReturnedVIN.ToString().Trim().CheckForYamahaSnowVIN() )
                        {
                            PRIVIVANMessageBox.Show( DealerDiagnosticSystem.Properties.Resources.CouldNotSelectVehicle + ". " + DealerDiagnosticSystem.Properties.Resources.VINInvalid, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false );
                        }
                        else if ( _ToolReturnedVIN.ToString().Trim().CheckForJLGVIN() )
                        {
                            PRIVIVANMessageBox.Show( DealerDiagnosticSystem.Properties.Resources.CouldNotSelectVehicle + ". " + DealerDiagnosticSystem.Properties.Resources.VINInvalid, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false );
                        }
                        else
                        {
                            cmbProductLine.SelectedIndex = 0;
                            cmbModelYear.SelectedIndex = 0;
                            cmbModels.SelectedIndex = 0;
                            ClearVehicle();
                            txtVIN.Text = _ToolReturnedVIN;
                            continueWithVIN();
                        }
                    }
                }
                catch(Exception ex)
                {
                    Logging.Log.DebugException("Error in _getVINBackgroundWorker_RunWorkerCompleted.", ex );
                }
            }));
        }

        /// <summary>
        /// Starts a web service check for ECU calibration updates for _selectedVehicleId. It
        /// returns early when a check is already running, the ECU update page is busy, internet is
        /// off, there is no vehicle id, or the connected vehicle is neither Connected nor
        /// WrongVehicle. Otherwise it disables the page and builds the worker; results return
        /// through OnECUUpdateAvailableResult or OnCheckECUUpdateError.
        /// </summary>
        public void CheckForCalUpdates()
        {
            Log.Debug("CheckForCalUpdates");
            if( _checkingForECUUpdates ) //already doing it
                return;

            //Don't do updates during flashing
            if(App.TheMainWindow.pageECUUpdate != null)
            {
                if(App.TheMainWindow.pageECUUpdate.CheckingForECUUpdates || App.TheMainWindow.UpdateInProgress())
                {
                    return;
                }
            }

            if(!App.Instance.InternetEnabled)
            {
                return;
            }
            Log.Debug("CheckForCalUpdates continue");

            if( _selectedVehicleId > 0 && App.TheTool.ConnectedVehicle != null)
            {
                Log.Debug("CheckForCalUpdates vehicle selected");
                if( App.TheTool.ConnectedVehicle.State == Vehicle.VehicleState.Connected || App.TheTool.ConnectedVehicle.State == Vehicle.VehicleState.WrongVehicle )
                {
                    Log.Debug("CheckForCalUpdates vehicle connected");

                    EnablePage( false );
                    _checkingForECUUpdates = true;
                    _checkForECUUpdate = new CheckForECUUpdateDealerWebServiceWorker(   _selectedVehicleId,
                                                                        new OnErrorDel( OnCheckECUUpdateError ),
                                                                        new CheckForECUUpdateDealerWebServiceWorker.OnResultDel( OnECUUpdateAvailableResult ) );
                }
            }
        }

        /// <summary>
        /// On the UI thread it clears the checking flag and re-enables the page, then picks a
        /// message by error.
        /// </summary>
        private void OnCheckECUUpdateError( string errmsg, Exception e )
        {
            try
            {
                Dispatcher.Invoke( new Action( () =>
                {
                    // ECU updates are no longer needed
                    _checkingForECUUpdates = false;
                    EnablePage( true );

                    if( e != null )
                    {
                        Log.Debug( "OnCheckECUUpdateError. " + errmsg + " " + e.Message );
                        // Exact type match, so subclasses of EndpointNotFoundException fall
                        // through to the generic message. A match turns internet access off for
                        // the whole app and reopens the identify page.
                        if( e.GetType() == typeof( System.ServiceModel.EndpointNotFoundException ) )
                        {
                            App.Instance.InternetEnabled = false;
                            PRIVIVANMessageBox.Show( DealerDiagnosticSystem.Properties.Resources.UpdateServerNotAvailable, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false );
                            App.TheMainWindow.OpenIdentifyPage( true );
                        }
                        else if(e.Message.Equals("Fentanex VIN Not Found"))
                        {
                            PRIVIVANMessageBox.Show( DealerDiagnosticSystem.Properties.Resources.EnterVINContinue, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false );
                            App.TheMainWindow.OpenIdentifyPage( true );
                        }
                        else
                        {
                            PRIVIVANMessageBox.Show( DealerDiagnosticSystem.Properties.Resources.UpdateServerNotAvailable, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false );
                        }
                    }
                    else
                    {
                        Log.Debug("Error in OnCheckECUUpdateError. " + errmsg);
                        PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.UpdateServerNotAvailable, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    }
                } ) );
            }
            catch(Exception ex )
            {
                Log.DebugException("Error in OnCheckECUUpdateError.",ex);
            }
        }

        /// <summary>
        /// Online only: on the UI thread it re-enables the page and clears the checking flag. It
        /// copies a VIN found by the service into an empty or invalid VIN box, and opens the update
        /// dialog for a non-empty list when no dialog or update is active. Dispatcher.Invoke
        /// blocks, so Dispose below runs only after the UI work has read DiscoveredVIN.
        /// </summary>
        private void OnECUUpdateAvailableResult(List<KeyValuePair<int, Dictionary<string, string>>> responses)
        {
            Log.Debug( "OnECUUpdateAvailableResult" );

            // if we are connected to the internet
            // then check for updates
            // else dont check for updates
            if(App.Instance.InternetEnabled)
            {
                Dispatcher.Invoke( new Action( () =>
                {
                    EnablePage( true );

                    _checkingForECUUpdates = false;

                    if(_checkForECUUpdate != null && !_checkForECUUpdate.DiscoveredVIN.Equals("" ) && !txtVIN.Text.Trim().IsAValidVIN())
                    {
                        txtVIN.Text="";
                        // Setting the box raises txtVIN_Changed, which updates the Continue button
                        // for the new VIN.
                        txtVIN.Text=_checkForECUUpdate.DiscoveredVIN;
                    }

                    try
                    {
                        if (responses != null && responses.Count > 0 && !_showingECUUpdateDialogBox && !App.TheMainWindow.UpdateInProgress())
                        {
                            _showingECUUpdateDialogBox = true;
                            ECUUpdateAvailableDialogBox diag = new ECUUpdateAvailableDialogBox();
                            diag.ShowUpdatesAvailable(responses);
                        }
                    }
                    catch (Exception e)
                    {
                        // could not talk to web service - web service is not up
                        Log.DebugException("Could not get calibration updates from web service.", e);
                        PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.UpdateServerNotAvailable, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    }
                } ) );
            }
            if( _checkForECUUpdate != null )
            {
                _checkForECUUpdate.Dispose();
            }

        }

        /// <summary>
        /// Acts only when the sender is the TabControl. The ECU ID tab is rebuilt from scratch, and
        /// the bulletins tab shows the first bulletin when none is selected yet.
        /// </summary>
        private void TabItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is TabControl)
            {
                string tabName = (((TabControl)sender).Items[tcIdentify.SelectedIndex] as TabItem).Name;
                if (tabName == "tabECUID")
                {
                    // Clearing the items sets the combo's index to -1, so GetECUIDTab always takes
                    // its rebuild branch from this path.
                    cmbECUSelection.Items.Clear();
                    lstECUID.lstECUIDItems.Items.Clear();
                    GetECUIDTab();
                }
                else if (tabName == "tabBulletins")
                {
                    // get first bulletin by default
                    if(cmbBulletinSelection.SelectedIndex < 0)
                    {
                        cmbBulletinSelection.SelectedIndex = 0;
                        selectBulletin(0);
                    }
                }
                e.Handled = true;
            }
            return;
        }

        /// <summary>
        /// With no ECU selected, the combo is filled with the tool's non-null ECUs and index 0 is
        /// selected, which raises cmbECUSelection_Click and so populateECUID. Otherwise the IDs are
        /// read for the current selection.
        /// </summary>
        private void GetECUIDTab()
        {
            if( cmbECUSelection.SelectedIndex == -1 || _selectedECU == null )
            {
                cmbECUSelection.Items.Clear();
                lock(App.TheTool.ECUs)
                {
                    foreach( IECU tmp in App.TheTool.ECUs )
                    {
                        if( tmp != null )
                        {
                            cmbECUSelection.Items.Add( new ECUSelectionItem( tmp.ToString(), tmp.IconFilename, tmp.ECUDBIdentifier ) );
                        }
                    }
                }
                // Compares against App.TheTool.ECUs.Count outside the lock used just above.
                if( App.TheTool.ECUs.Count > 0 )
                {
                    cmbECUSelection.SelectedIndex = 0;
                }
            }
            else
            {
                populateECUID();
            }
        }

        private void cmbECUSelection_Click(object sender, SelectionChangedEventArgs e)
        {
            populateECUID();
            // Marking the routed selection event handled stops it bubbling to ancestor handlers
            // such as the tab control's.
            e.Handled = true;
        }

        /// <summary>
        /// Only requests cancellation on both workers; DoWork does not check for it, so a read
        /// already running still completes.
        /// </summary>
        public void StopECUID()
        {
            _getECUIDBackgroundWorker.CancelAsync();
            _getVINBackgroundWorker.CancelAsync();
        }

        /// <summary>
        /// Skipped while a read is running. The combo index is used directly as an index into
        /// App.TheTool.ECUs. The list is cleared and the combo locked before the worker starts, and
        /// any failure is shown with the page re-enabled.
        /// </summary>
        private void populateECUID()
        {
            if (_getECUIDBackgroundWorker.IsBusy) return;

            if (cmbECUSelection.SelectedIndex > -1 || _selectedECU == null)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        _selectedECU = App.TheTool.ECUs[cmbECUSelection.SelectedIndex] as IECU;
                        if (_selectedECU != null)
                        {
                            this.lstECUID.lstECUIDItems.Items.Clear();
                            //Lock the ECU selection while the ECUID is being pulled since we are storing the ECU in a global variable
                            cmbECUSelection.IsEnabled = false;

                            _getECUIDBackgroundWorker.RunWorkerAsync();
                        }

                    }
                    catch (Exception ex)
                    {
                        PRIVIVANMessageBox.Show("Failed to get ECUID. " + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        Log.ErrorException( "Failed to get ECUID.", ex );
                        EnablePage(true);
                    }
                }
                ));
            }
        }

        /// <summary>
        /// Clears identifying, then shows the cannot-identify message. An endpoint-not-found error
        /// also turns internet access off app-wide and reopens the identify page; other errors just
        /// re-enable it.
        /// </summary>
        private void OnGetVehicleIdError(string errmsg, Exception e)
        {
            identifying=false;
            try
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    // could not talk to the web service
                    if (e != null)
                    {
                        if (e.GetType() == typeof(System.ServiceModel.EndpointNotFoundException))
                        {
                            App.Instance.InternetEnabled = false;
                            PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.CannotIdentifyVehicle, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            App.TheMainWindow.OpenIdentifyPage(true);

                        }
                        else
                        {
                            PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.CannotIdentifyVehicle, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            EnablePage(true);
                        }
                    }
                    else
                    {
                        PRIVIVANMessageBox.Show( DealerDiagnosticSystem.Properties.Resources.CannotIdentifyVehicle, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false );
                        EnablePage( true );
                    }
                } ) );
            }
            catch(Exception ex )
            {
                Log.DebugException("Error in OnVerifyVINError.",ex);
            }
        }

        /// <summary>
        /// Reads mfgnum and model from the web service result; if "mfgnum" is missing, both keep
        /// their defaults. Online, an empty or null mfgnum ends with a message. Otherwise the
        /// number is mapped to a local vehicle id, and a positive id fills the combos, bulletins,
        /// customer and vehicle info labels. A zero id reports the vehicle as unsupported.
        /// </summary>
        private void OnGetVehicleIdResult(Dictionary<string, string> vehicleInfo)
        {
            string mfgnum="";
            _modelnumber=null;
            try
            {
                mfgnum = vehicleInfo["mfgnum"];
                _modelnumber=vehicleInfo["model"];
            }
            catch
            {

            }

            if(App.Instance.InternetEnabled)
            {
                if(mfgnum != null)
                {
                    Log.Debug("mfgnum="+mfgnum);
                    if(mfgnum.Equals(""))
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            Log.Debug("Could not get vehicle id from web service. mfgnum=''");
                            identifying=false;
                            PRIVIVANMessageBox.Show( DealerDiagnosticSystem.Properties.Resources.CannotValidateVIN, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false );
                            EnablePage( true );
                        } ) );
                    }
                    else
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            _selectedVehicleId = App.TheDataLayer.GetVehicleIdFromMfgNum(mfgnum);

                            // have a valid veh id from the local database, put the vehicle in the id boxes
                            // and connect to the Engine ECU
                            //
                            if(_selectedVehicleId>0)
                            {
                                btnContinueWithVIN.IsEnabled=true;

                                // Resetting all three combos to their placeholders collapses
                                // cmbModels, so the preselection cascade below does not discard
                                // _selectedVehicleId and _mfgnum.
                                cmbProductLine.SelectedIndex = 0;
                                cmbModelYear.SelectedIndex = 0;
                                cmbModels.SelectedIndex = 0;

                                // Set before the cascade, so the connect queued by
                                // StartWithNewVehicle passes this number.
                                _mfgnum = mfgnum;

                                // Runs before the bulletins, customer and labels are set. The
                                // cascade reaches cmbModels_SelectionChanged, whose ClearVehicle
                                // would otherwise wipe them.
                                SetDropdownsForSelectedVehicleId();

                                _bulletins = null;
                                try
                                {
                                    // The "bulletins" value is JSON for a list. A missing key or
                                    // bad JSON leaves _bulletins null and the tab hidden.
                                    _bulletins = JsonConvert.DeserializeObject<List<Bulletin>>(vehicleInfo["bulletins"]);
                                }
                                catch
                                {

                                }

                                if( _bulletins != null )
                                {
                                    tabBulletins.Visibility = Visibility.Visible;
                                    cmbBulletinSelection.Items.Clear();
                                    foreach( Bulletin bulletin in _bulletins )
                                    {
                                        // Each bulletin is listed and its file cached under the
                                        // user data folder for offline viewing.
                                        cmbBulletinSelection.Items.Add( new BulletinSelectionItem( bulletin ) );

                                        // download bulletins to the local data directory
                                        downloadBulletin( bulletin );
                                    }
                                }
                                else
                                {
                                    tabBulletins.Visibility = Visibility.Hidden;
                                    try
                                    {
                                        // With no bulletins, the connected vehicle gets an empty
                                        // bulletin list for reports.
                                        App.TheTool.ConnectedVehicle.ReportBulletinItems=new List<ReportBulletinItem>();
                                    }
                                    catch(Exception ex)
                                    {
                                        Log.DebugException("Failed to set empty ReportBulletinItems",ex);
                                    }
                                }

                                _customer = null;
                                try
                                {
                                    // Any missing customer key drops the whole customer to null.
                                    _customer = new Customer();
                                    _customer.Number = vehicleInfo["customernumber"];
                                    _customer.FirstName = vehicleInfo["customerfirstname"];
                                    _customer.MiddleName = vehicleInfo["customermiddlename"];
                                    _customer.LastName = vehicleInfo["customerlastname"];
                                    _customer.Street = vehicleInfo["customerstreet"];
                                    _customer.Box = vehicleInfo["customerbox"];
                                    _customer.City = vehicleInfo["customercity"];
                                    _customer.State = vehicleInfo["customerstate"];
                                    _customer.Zip = vehicleInfo["customerzip"];
                                    _customer.Country = vehicleInfo["customercountry"];
                                }
                                catch
                                {
                                    _customer = null;
                                }

                                // The customer tab appears when at least one field is non-empty;
                                // otherwise every label is blanked and the tab hidden.
                                if( _customer != null
                                    && ( !_customer.Number.Equals( "" )
                                        || !_customer.FirstName.Equals( "" )
                                        || !_customer.MiddleName.Equals( "" )
                                        || !_customer.LastName.Equals( "" )
                                        || !_customer.Street.Equals( "" )
                                        || !_customer.Box.Equals( "" )
                                        || !_customer.City.Equals( "" )
                                        || !_customer.State.Equals( "" )
                                        || !_customer.Zip.Equals( "" )
                                        || !_customer.Country.Equals( "" ) ) )
                                {
                                    lblCustomerVIN.Content = txtVIN.Text.ToString().Trim();

                                    lblCustomerFirstName.Content = _customer.FirstName;
                                    lblCustomerLastName.Content = _customer.LastName;
                                    lblCustomerAddress.Content = _customer.Street + " " + _customer.Box;

                                    lblCustomerCity.Content = _customer.City;
                                    lblCustomerState.Content = _customer.State;
                                    lblCustomerZip.Content = _customer.Zip;
                                    lblCustomerCountry.Content = _customer.Country;

                                    tabCustomerInfo.Visibility=Visibility.Visible;
                                }
                                else
                                {
                                    lblCustomerVIN.Content = "";
                                    lblCustomerFirstName.Content = "";
                                    lblCustomerLastName.Content = "";
                                    lblCustomerAddress.Content = "";

                                    lblCustomerCity.Content = "";
                                    lblCustomerState.Content = "";
                                    lblCustomerZip.Content = "";
                                    lblCustomerCountry.Content = "";

                                    tabCustomerInfo.Visibility=Visibility.Hidden;
                                }

                                // set the CustomerInfo string for use in reports
                                try
                                {
                                    // Builds the four-line report text "First Last", "Street Box",
                                    // "City State", "Country Zip", joined by "\n". A null customer
                                    // throws here and is only logged.
                                    string cInfo="";
                                    cInfo += _customer.FirstName + " " + _customer.LastName + "\n";
                                    cInfo += _customer.Street + " " + _customer.Box + "\n";
                                    cInfo += _customer.City + " " + _customer.State + "\n";
                                    cInfo += _customer.Country + " " + _customer.Zip;
                                    _customer.CustomerInfo=cInfo;
                                }
                                catch(Exception ex)
                                {
                                    Log.DebugException("Failed to set empty ReportBulletinItems",ex);
                                }

                                lblVehicleVIN.Content = txtVIN.Text.ToString().Trim();

                                try
                                {
                                    // Each label below falls back to "" when its key is absent
                                    // from the result.
                                    lblSerial.Content = vehicleInfo["engineSerial"];
                                }
                                catch
                                {
                                    lblSerial.Content = "";
                                }

                                try
                                {
                                    lblModelNumber.Content = vehicleInfo["model"];
                                }
                                catch
                                {
                                    lblModelNumber.Content = "";
                                }
                                try
                                {
                                    lblModelDescription.Content = vehicleInfo["modelDescription"];
                                }
                                catch
                                {
                                    lblModelDescription.Content = "";
                                }

                                try
                                {
                                    lblDealerName.Content = vehicleInfo["dealerName"];
                                }
                                catch
                                {
                                    lblDealerName.Content = "";
                                }

                                try
                                {
                                    lblExtendedWarrantyProvider.Content = vehicleInfo["extendedWarrantyProvider"];
                                }
                                catch
                                {
                                    lblExtendedWarrantyProvider.Content = "";
                                }

                                try
                                {
                                    lblPin.Content = vehicleInfo["posrPin"];
                                }
                                catch
                                {
                                    lblPin.Content = "";
                                }

                                try
                                {
                                    lblKeyCode.Content = vehicleInfo["keyCode"];
                                }
                                catch
                                {
                                    lblKeyCode.Content = "";
                                }

                                try
                                {
                                    // DateTime.Parse uses the current culture and the label shows
                                    // the short date form. An unparsable date leaves the label
                                    // empty.
                                    DateTime date = DateTime.Parse(vehicleInfo["salesdate"]);
                                    lblSaleDate.Content = date.ToShortDateString();
                                }
                                catch
                                {
                                    lblSaleDate.Content = "";
                                }

                                try
                                {
                                    DateTime date = DateTime.Parse(vehicleInfo["warrantyexpiredate"]);
                                    lblWarrantyExpireDate.Content = date.ToShortDateString();
                                    // Set only on a successful parse; otherwise the value stays
                                    // "", as reset by ClearVehicle during the cascade.
                                    FactoryWarrantyExpirationDate = date.ToShortDateString();
                                }
                                catch
                                {
                                    lblWarrantyExpireDate.Content = "";
                                }

                                try
                                {
                                    lblExtendedWarrantyExpireDate.Content = vehicleInfo["extendedWarrantyText"];
                                    ExtendedServiceContractEndDate = vehicleInfo["extendedWarrantyText"];
                                }
                                catch
                                {
                                    lblExtendedWarrantyExpireDate.Content = "";
                                }

                                tabVehicleInfo.Visibility=Visibility.Visible;
                            }
                            else
                            {
                                Log.Debug("Vehicle not supported. _selectedVehicleId=" + _selectedVehicleId + ", mfgnum=" + mfgnum);
                                identifying=false;
                                PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.VehicleNotSupported, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                                EnablePage(true);
                                _mfgnum="";
                                _modelnumber=null;
                            }
                        }));
                    }
                }
                else
                {
                    identifying=false;
                    Dispatcher.Invoke( new Action( () =>
                    {
                        Log.Debug("Could not get vehicle id from web service. mfgnum=null");
                        PRIVIVANMessageBox.Show( DealerDiagnosticSystem.Properties.Resources.CannotValidateVIN, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false );
                        EnablePage( true );
                    } ) );
                }
            }
        }

        private void btnContinueWithVIN_Click( object sender, RoutedEventArgs e )
        {
            continueWithVIN();
        }

        /// <summary>
        /// Normalizes the VIN to upper case without spaces at the ends, which raises
        /// txtVIN_Changed. It then disables Continue and the page and hands the VIN to the web
        /// service worker, whose result or error callback re-enables things.
        /// </summary>
        private void continueWithVIN()
        {
            txtVIN.Text = txtVIN.Text.ToUpper().Trim();

            btnContinueWithVIN.IsEnabled=false;

            Log.Debug("continueWithVIN disabling page");
            EnablePage(false);
            _getVehicleId = new VehicleIdWebServiceWorker( new OnErrorDel( OnGetVehicleIdError ), new VehicleIdWebServiceWorker.OnResultDel( OnGetVehicleIdResult ), txtVIN.Text.Trim() );
        }

        /// <summary>
        /// A click on the wait overlay cancels both background workers and any pending VIN lookup.
        /// </summary>
        private void overlay_MouseLeftButtonUp( object sender, MouseButtonEventArgs e )
        {
            _getECUIDBackgroundWorker.CancelAsync();
            _getVINBackgroundWorker.CancelAsync();

            if(_getVehicleId != null)
            {
                _getVehicleId.Cancel();
            }
        }

        /// <summary>
        /// Event that shows/hides the engineering features if we are in engineering mode.
        /// </summary>
        private void Instance_FeatureLockChanged( object sender, EventArgs e )
        {
            // The lock can change from other threads, so the property is set through the page's
            // Dispatcher. A set lock collapses the engineering-only controls.
            Dispatcher.Invoke( new System.Action(() =>
            {
                EngineeringModeVisible = FeatureLock.IsLocked( "engineering" )
                                          ? Visibility.Collapsed
                                          : Visibility.Visible;
            }) );
        }

        /// <summary>
        /// A fresh worker per click. The label shows "Reading..." until completion replaces it; a
        /// failed read leaves that text.
        /// </summary>
        private void btnCheckReprogrammingStatus_Click(object sender, RoutedEventArgs e)
        {
            BackgroundWorker reprogStatusWorker = new BackgroundWorker();
            reprogStatusWorker.DoWork += new DoWorkEventHandler(reprogStatusWorker_DoWork);
            reprogStatusWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(reprogStatusWorker_RunWorkerCompleted);

            lblReprogrammingStatus.Text = "Reading...";
            reprogStatusWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Renders the status as hex plus a bit string, and only when the read returned bytes.
        /// </summary>
        private void reprogStatusWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (reprogrammingStatus != null)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    lblReprogrammingStatus.Text = reprogrammingStatus.ToHexString() + Environment.NewLine + reprogStatusBitString(reprogrammingStatus);
                }));
            }
        }

        /// <summary>
        /// Runs on a pool thread. If the engine ECU is not this specific type, the cast gives null
        /// and the call throws into the same catch. The exception message is then shown on the UI
        /// thread.
        /// </summary>
        private void reprogStatusWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            ECU_Engine_Synerject_M3C engine = App.TheTool.EngineECU() as ECU_Engine_Synerject_M3C;

            reprogrammingStatus = null;
            try
            {
                reprogrammingStatus = engine.GetReprogrammingStatus();
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }));
            }
        }

        /// <summary>
        /// Renders the first four bytes, most significant bit first, with a space between nibbles
        /// and after each byte. Example: 0xA5 gives "1010 0101 ". The array needs at least four
        /// bytes.
        /// </summary>
        string reprogStatusBitString(byte[] b)
        {
            string val = "";
            for (int idx = 0; idx < 4; ++idx)
            {
                for (int e = 7; e >= 0; --e)
                {
                    if (e == 3)
                        val += " ";
                    val += ((b[idx] & (int)Math.Pow(2, e)) != 0) ? "1" : "0";
                }
                val += " ";
            }
            return val;
        }

        /// <summary>
        /// Gains security access on the engine ECU, then sends a start-routine-by-local-id request
        /// with one parameter byte. Any exception is swallowed and the user gets no feedback.
        /// </summary>
        private void btnResetRegistration_Click(object sender, RoutedEventArgs e)
        {
            ECU_Engine_Synerject_M3C engine = App.TheTool.EngineECU() as ECU_Engine_Synerject_M3C;
            if (engine != null)
            {
                try
                {
                    M3CSecurity security = new M3CSecurity(engine, false);
                    security.securityAccess(M3CSecurity.SecurityAccessLevel.Customer3);
                    engine.Iso15765SendAndWait(1000, 0, PRIVIVAN.DNL2.Core.Protocols.Iso15765.Iso15765Service.StartRoutineByLocalId,
                        new byte[] { 0x23 });
                }
                catch { }
            }
        }

        /// <summary>
        /// Switches the device log to reporting mode and reports success or failure in a message
        /// box.
        /// </summary>
        private void btnLogCommandMode_Click(object sender, RoutedEventArgs e)
        {
            if (App.TheTool.SetLogMode(Tool.LogMode.Reporting))
                PRIVIVANMessageBox.Show("Entered Reporting (normal) mode.", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            else
                PRIVIVANMessageBox.Show("Failed to enter reporting mode.", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
        }

        private void btnLogLoggingMode_Click(object sender, RoutedEventArgs e)
        {
            if (App.TheTool.SetLogMode(Tool.LogMode.Logging))
                PRIVIVANMessageBox.Show("Logging mode activated.", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            else
                PRIVIVANMessageBox.Show("Failed to enter logging mode.", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
        }

        /// <summary>
        /// Asks for confirmation with a No-default prompt. It then puts the device log in command
        /// mode, ignoring that call's result, before re-initializing the log filesystem.
        /// </summary>
        private void btnLogEraseLogs_Click(object sender, RoutedEventArgs e)
        {
            if (PRIVIVANMessageBox.Show("This will erase all stored logs. Are you sure?", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.No, false) == PRIVIVANMessageBox.PRIVIVANMessageBoxResult.No)
                return;
            App.TheTool.SetLogMode(Tool.LogMode.Command);
            if (App.TheTool.InitLogFilesystem())
                PRIVIVANMessageBox.Show("All logs erased.", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            else
                PRIVIVANMessageBox.Show("Failed to erase logs.", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
        }

        /// <summary>
        /// The 1-based FilterIndex picks the output: 1 CSV trips, 2 raw dump, 3 CLG trips. Progress
        /// callbacks are posted to the UI thread. At 100 percent a completion message is shown and
        /// the bar reset.
        /// </summary>
        private void btnLogExtractAllLogs_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();

            saveFileDialog.DefaultExt = ".CSV";
            saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            saveFileDialog.Filter = "CSV For Microsoft Excel|*.CSV|RAW Binary First 4MB|*.BIN|CATT II Log Recording|*.CLG";

            // ShowDialog returns a nullable bool; only an explicit true continues.
            if (saveFileDialog.ShowDialog().Value)
            {
                DeviceDataLogReader reader = new DeviceDataLogReader();

                switch (saveFileDialog.FilterIndex)
                {
                    case 1:
                        reader.SaveAllTrips(DeviceDataLogReader.OutputFormat.CSV, saveFileDialog.FileName, (o, args) =>
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                pbLoggerOperation.Value = args.ProgressPercentage;
                                if (args.ProgressPercentage == 100)
                                {
                                    PRIVIVANMessageBox.Show("Save complete.", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                                    pbLoggerOperation.Value = 0;
                                }
                            }));
                        });
                        break;
                    case 2:
                        reader.DumpRaw(8192, saveFileDialog.FileName, (o, args) =>
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                pbLoggerOperation.Value = args.ProgressPercentage;
                                if (args.ProgressPercentage == 100)
                                {
                                    PRIVIVANMessageBox.Show("RAW Dump complete.", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                                    pbLoggerOperation.Value = 0;
                                }
                            }));
                        });
                        break;
                    case 3:
                        reader.SaveAllTrips(DeviceDataLogReader.OutputFormat.CLG, saveFileDialog.FileName, (o, args) =>
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                pbLoggerOperation.Value = args.ProgressPercentage;
                                if (args.ProgressPercentage == 100)
                                {
                                    PRIVIVANMessageBox.Show("Save complete.", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                                    pbLoggerOperation.Value = 0;
                                }
                            }));
                        });
                        break;
                }
            }
        }

        private void cmbBulletinSelection_Click(object sender, SelectionChangedEventArgs e)
        {
            // The local variable shadows the field of the same name; both refer to the combo that
            // raised the event.
            ComboBox cmbBulletinSelection = (ComboBox)sender;

            if( cmbBulletinSelection.SelectedIndex >= 0)
            {
                selectBulletin(cmbBulletinSelection.SelectedIndex);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Caches a bulletin under UserDataPath\Bulletins using the file name at the end of its
        /// URL, e.g. ".../docs/b1.pdf" becomes "Bulletins\b1.pdf". It is skipped when the file
        /// already exists. Only the error callback is given, so a finished download is not
        /// reported.
        /// </summary>
        private void downloadBulletin(Bulletin bulletin)
        {
            string url = bulletin.url;
            string filename = Path.GetFileName(url);

            string downloadpath = Path.Combine(App.TheConfig.UserDataPath, "Bulletins\\") + @"" + filename;
            if(!File.Exists(downloadpath))
            {
                Log.Debug("Downloading bulletin " + downloadpath);
                if (!Directory.Exists(Path.GetDirectoryName(downloadpath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(downloadpath));
                }
                Downloader downloader = new Downloader(            url,
                                          downloadpath,
                                          null,
                                          new Downloader.OnDownloadErrorDel(OnBulletinDownloadError),
                                          null);
                downloader.Start();
            }
        }

        /// <summary>
        /// An empty URL shows a blank page and a not-available message. Otherwise the cached copy
        /// under Bulletins is preferred over the URL, and the expire date, claim number and repair
        /// date labels are shown only when non-empty.
        /// </summary>
        private void selectBulletin(int cmbindex)
        {
            try
            {
                BulletinSelectionItem bsItem = (BulletinSelectionItem)cmbBulletinSelection.Items[cmbindex];
                Log.Debug("bulletin url=" + bsItem.Bulletin.url);
                if( bsItem.Bulletin.url.Equals("") )
                {
                    bulletinBrowser.Navigate("about:blank");
                    PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.BulletinNotAvailable, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
                else
                {
                    // try user data folder first

                    string url = bsItem.Bulletin.url;
                    string filename = Path.GetFileName(url);
                    string downloadpath = Path.Combine(App.TheConfig.UserDataPath, "Bulletins\\") + @"" + filename;

                    Log.Debug("Try bulletin " + downloadpath);
                    if (!Directory.Exists(Path.GetDirectoryName(downloadpath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(downloadpath));
                    }
                    if( !File.Exists( downloadpath ) )
                    {
                        // local file doesn't exist, try the website
                        bulletinBrowser.Navigate(url);
                    }
                    else
                    {
                        // user data file exists, use that one

                        bulletinBrowser.Navigate(downloadpath);
                    }

                    if(bsItem.Bulletin.bulletinExpireDate != null && bsItem.Bulletin.bulletinExpireDate.Length > 0)
                    {
                        lblBulletinExpireDateLabel.Visibility=Visibility.Visible;
                        lblBulletinExpireDate.Visibility=Visibility.Visible;
                        lblBulletinExpireDate.Text = bsItem.Bulletin.bulletinExpireDate;
                    }
                    else
                    {
                        lblBulletinExpireDateLabel.Visibility=Visibility.Collapsed;
                        lblBulletinExpireDate.Visibility=Visibility.Collapsed;
                    }

                    if(bsItem.Bulletin.claimNumber != null && bsItem.Bulletin.claimNumber.Length > 0)
                    {
                        lblBulletinClaimNumberLabel.Visibility=Visibility.Visible;
                        lblBulletinClaimNumber.Visibility=Visibility.Visible;
                        lblBulletinClaimNumber.Text=bsItem.Bulletin.claimNumber;
                    }
                    else
                    {
                        lblBulletinClaimNumberLabel.Visibility=Visibility.Collapsed;
                        lblBulletinClaimNumber.Visibility=Visibility.Collapsed;
                    }

                    if(bsItem.Bulletin.repairDate != null && bsItem.Bulletin.repairDate.Length > 0)
                    {
                        lblBulletinRepairDateLabel.Visibility=Visibility.Visible;
                        lblBulletinRepairDate.Visibility=Visibility.Visible;
                        lblBulletinRepairDate.Text=bsItem.Bulletin.repairDate;
                    }
                    else
                    {
                        lblBulletinRepairDateLabel.Visibility=Visibility.Collapsed;
                        lblBulletinRepairDate.Visibility=Visibility.Collapsed;
                    }
                }
            }
            catch(Exception e )
            {
                PRIVIVANMessageBox.Show("Error getting bulletin. " + e.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        /// <summary>
        /// The bulletin browser is hidden while navigating and shown again once the page has
        /// loaded.
        /// </summary>
        void LoadCompletedEventHandler( object sender, NavigationEventArgs e )
        {
            bulletinBrowser.Visibility = Visibility.Visible;
        }


        void Navigating( object sender, NavigatingCancelEventArgs e )
        {
            bulletinBrowser.Visibility = Visibility.Hidden;
        }
    }
}
