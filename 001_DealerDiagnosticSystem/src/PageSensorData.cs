/*
 * Drives a sensor-data page with list, meters, charts and stored-data tabs. A background thread
 * started in the constructor wakes every 100 ms and, once StartUpdateData has enabled it, calls
 * RefreshData. RefreshData reads the selected tab and pushes each ECU's current descriptor values
 * into that tab's controls through the dispatcher. StartUpdateData and StopUpdateData start and
 * stop ECU polling on the thread pool, so they must bracket the page being shown. Item sets can be
 * saved to and loaded from per-vehicle XML files. The chart's four series, axes and legends are
 * rebuilt each time the control loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using DealerDiagnosticSystem.Models.ECU;
using PRIVIVANGauges;
using mkLibrary.ThemeSelector;
using Visiblox.Charts;

namespace DealerDiagnosticSystem
{
    public partial class PageSensorData : UserControl
    {
        #region Class definitions

        /// <summary>
        /// Pairs a data-item descriptor with an optional ECU icon and the chart slot it is plotted
        /// in. Name always reads through the current Descriptor, so replacing Descriptor also
        /// changes the shown name.
        /// </summary>
        public class ChartDataItem
        {
            /// <summary>
            /// Relative URI of the ECU icon, or null for the placeholder entry.
            /// </summary>
            public Uri Icon { get; private set; }
            public string Name { get { return Descriptor.Name; } }
            public DataItemDescriptor Descriptor { get; set; }
            /// <summary>
            /// Slot key in _graphs, written by AddChartItem when the item is assigned.
            /// </summary>
            public int GraphIndex { get; set; }

            public ChartDataItem(Uri icon, DataItemDescriptor did)
            {
                Icon = icon;
                Descriptor = did;
            }
        }

        /// <summary>
        /// Holds one chart line's state: its LineSeries and Y axis, the item's unpadded database
        /// range, and a buffer of points waiting to be moved into the series.
        /// </summary>
        public class DataItemGraphInfo<Tx, Ty>
            where Tx : IComparable
            where Ty : IComparable
        {
            /// <summary>
            /// Points gathered since the last render. UpdateGraphSeries appends one to this list,
            /// moves the contents into DataSeries and empties it on each call.
            /// </summary>
            public IList<DataPoint<Tx, Ty>>
                UnplottedPoints { get; private set; }
            /// <summary>
            /// Casts the series data back to its typed form. The as-cast yields null if the series
            /// holds a different data type.
            /// </summary>
            public DataSeries<Tx, Ty> DataSeries
            {
                get
                {
                    return Series.DataSeries as DataSeries<Tx, Ty>;
                }
            }
            public LineSeries Series { get; private set; }
            /// <summary>
            /// Raw database range for the item. The axis itself is set 5 units wider on each side
            /// by AddChartItem.
            /// </summary>
            public double MinRange { get; set; }
            public double MaxRange { get; set; }
            /// <summary>
            /// Snapshot of the series' stroke thickness and point size, taken once at construction.
            /// </summary>
            public double OriginalLineThickness { get; private set; }
            public double OriginalMarkerSize { get; private set; }
            public IAxis Axis { get; private set; }

            public DataItemGraphInfo(LineSeries series,
                double minRange, double maxRange,
                IAxis axis)
            {
                UnplottedPoints = new List<DataPoint<Tx, Ty>>();
                Series = series;
                MinRange = minRange;
                MaxRange = maxRange;
                Axis = axis;
                OriginalLineThickness = series.LineStrokeThickness;
                OriginalMarkerSize = series.PointSize;
            }
        }

        /// <summary>
        /// Pause/resume state for the chart, bindable through two dependency properties and a
        /// command that flips Running.
        /// </summary>
        public class GraphState : DependencyObject
        {
            public static readonly DependencyProperty DescriptionProperty =
                DependencyProperty.Register("UIStateDescription", typeof(string),
                typeof(GraphState));

            public static readonly DependencyProperty RunningProperty =
                DependencyProperty.Register("Running", typeof(bool),
                typeof(GraphState));

            /// <summary>
            /// Flips Running each time it executes and ignores its argument.
            /// </summary>
            public System.Windows.Input.ICommand PauseResumeGraphCommand { get; private set; }

            public string UIStateDescription
            {
                get { return (string)GetValue(DescriptionProperty); }
                set { SetValue(DescriptionProperty, value); }
            }

            public bool Running
            {
                get { return (bool)GetValue(RunningProperty); }
                set
                {
                    SetValue(RunningProperty, value);
                    // Every write to Running also refreshes the caption: while running it offers
                    // pause, while stopped it offers resume.
                    UIStateDescription = Running ?
                        Properties.Resources.PauseGraph :
                        Properties.Resources.ResumeGraph;
                }
            }

            public GraphState()
            {
                // Assigning through the setter here, rather than relying on the default false,
                // also initialises UIStateDescription.
                Running = true;
                PauseResumeGraphCommand = new RelayCommand<object>(o =>
                    {
                        Running = !Running;
                    });
            }
        }

        #endregion

        #region Resource dictionary defined colors

        /// <summary>
        /// Eight line colours. GetNextGraphLineColor picks from this array by series count, and the
        /// constructor turns each entry into a brush in GraphSeriesColor. Graphs created right
        /// after the series list is cleared therefore share an index with their legend brush.
        /// </summary>
        private Color[] GraphLineColors = new Color[] {
            Color.FromRgb(255, 0, 0),
            Color.FromRgb(140, 140, 255),
            Color.FromRgb(0, 190, 0),
            Color.FromRgb(255, 140, 0),
            Color.FromRgb(255, 0, 255),
            Color.FromRgb(0, 255, 255),
            Color.FromRgb(255, 0, 255),
            Color.FromRgb(0, 0, 0)
        };

        #endregion

        #region Prvate Variables

        /// <summary>
        /// List-tab rows. The constructor binds them to lstDataItems, and RefreshData, the save
        /// handler and the add dialog read them.
        /// </summary>
        ObservableCollection<DataItem> DataItemsObservedCollection
        {
            get { return (ObservableCollection<DataItem>)GetValue(DataItemsProperty); }
            set { SetValue(DataItemsProperty, value); }
        }
        public static readonly DependencyProperty DataItemsProperty =
            DependencyProperty.Register("DataItems", typeof(ObservableCollection<DataItem>),
            typeof(PageSensorData), new UIPropertyMetadata(null));


        /// <summary>
        /// Stored-data rows, filled only from the engine ECU by LoadHistoricalDataItemsCollection.
        /// </summary>
        ObservableCollection<DataItem> HistoricalDataItemsObservedCollection
        {
            get { return (ObservableCollection<DataItem>)GetValue(HistoricalDataItemsProperty); }
            set { SetValue(HistoricalDataItemsProperty, value); }
        }
        public static readonly DependencyProperty HistoricalDataItemsProperty =
            DependencyProperty.Register("HistoricalDataItems", typeof(ObservableCollection<DataItem>),
            typeof(PageSensorData), new UIPropertyMetadata(null));


        /// <summary>
        /// Gauges currently on metersCanvas. Every add and remove in this class changes this
        /// collection and the canvas children together; FindNewGaugeLocation and RefreshData read
        /// only the collection.
        /// </summary>
        ObservableCollection<PRIVIVANGauge> DataItemsMetersObservedCollection
        {
            get { return (ObservableCollection<PRIVIVANGauge>)GetValue(DataItemsMetersProperty); }
            set { SetValue(DataItemsMetersProperty, value); }
        }
        public static readonly DependencyProperty DataItemsMetersProperty =
            DependencyProperty.Register("DataItemsMeters", typeof(ObservableCollection<PRIVIVANGauge>),
            typeof(PageSensorData), new UIPropertyMetadata(null));
            

        /// <summary>
        /// Pause state for the chart, assigned only in the constructor.
        /// </summary>
        public GraphState CurrentGraphState
        {
            get { return (GraphState)GetValue(GraphStateProperty); }
            private set { SetValue(GraphStateProperty, value); }
        }
        public static readonly DependencyProperty GraphStateProperty =
            DependencyProperty.Register("GraphState", typeof(GraphState),
            typeof(PageSensorData));

        /// <summary>
        /// Bound command that assigns a chosen item to a chart slot through
        /// OnGraphSeriesAddCommand.
        /// </summary>
        public System.Windows.Input.ICommand GraphSeriesAddCommand { get; private set; }

        /// <summary>
        /// Items offered for charting, rebuilt by RefreshDataItemsAvailableCharts with the
        /// placeholder first.
        /// </summary>
        public ObservableCollection<ChartDataItem> AvailableChartDataItems
        {
            get { return (ObservableCollection<ChartDataItem>)GetValue(AvailableChartDataItemsProperty); }
            private set { SetValue(AvailableChartDataItemsProperty, value); }
        }
        public static readonly DependencyProperty AvailableChartDataItemsProperty =
            DependencyProperty.Register("AvailableChartDataItems", typeof(ObservableCollection<ChartDataItem>),
            typeof(PageSensorData));

        /// <summary>
        /// Maps a chart slot index to the item plotted there. Legend templates bind to entries by
        /// index, and RefreshData swaps each entry's Descriptor for the live one from the ECU.
        /// </summary>
        public IDictionary<int, ChartDataItem> ActiveChartDataItems
        {
            get { return (IDictionary<int, ChartDataItem>)GetValue(ActiveChartDataItemsProperty); }
            set { SetValue(ActiveChartDataItemsProperty, value); }
        }
        public static readonly DependencyProperty ActiveChartDataItemsProperty =
            DependencyProperty.Register("ActiveChartDataItems", typeof(IDictionary<int, ChartDataItem>),
            typeof(PageSensorData));

        /// <summary>
        /// Shared toggle for point markers; each series binds its ShowPoints to it two-way in
        /// CreateGraph.
        /// </summary>
        public bool ShowChartPoints
        {
            get { return (bool)GetValue(ShowChartPointsProperty); }
            set { SetValue(ShowChartPointsProperty, value); }
        }
        public static readonly DependencyProperty ShowChartPointsProperty =
            DependencyProperty.Register("ShowChartPoints", typeof(bool),
            typeof(PageSensorData));

        /// <summary>
        /// Brushes in GraphLineColors order, read by the legend templates as GraphSeriesColor[i].
        /// </summary>
        public IList<Brush> GraphSeriesColor
        {
            get { return (IList<Brush>)GetValue(GraphSeriesColorProperty); }
            set { SetValue(GraphSeriesColorProperty, value); }
        }
        public static readonly DependencyProperty GraphSeriesColorProperty =
            DependencyProperty.Register("GraphSeriesColor", typeof(IList<Brush>),
            typeof(PageSensorData));

        private int _graphUpdateSpeedMS = 1;

        /// <summary>
        /// Placeholder for an empty chart slot, titled with the SelectDataItem resource. Empty
        /// slots and the first entry of AvailableChartDataItems use it, and GetDataItemDescriptor
        /// falls back to it.
        /// </summary>
        readonly DataItemDescriptor NullDataItem = new DataItemDescriptor
        {
            Name = Properties.Resources.SelectDataItem,
            Value = "0",
            Id = int.MaxValue
        };

        #region Vehicle ID first page shown
        /// <summary>
        /// Vehicle whose default sets were last loaded. StartUpdateData reloads only when the
        /// current vehicle differs, and ResetPage puts this back to 0 to force a reload.
        /// </summary>
        private int _lastVehicleIdShown = 0;
        #endregion

        /// <summary>
        /// Single-item windows registered through AddToListOfOpenSingleDataItemWindows;
        /// StopUpdateData closes and forgets every one of them.
        /// </summary>
        private List<SingleDataItemWindow> _openSingleDataItemWindows;

        #region Capture Thread Variables

        /// <summary>
        /// Polling thread that runs for the life of the process. The flag below decides on each 100
        /// ms pass of CaptureData whether RefreshData runs.
        /// </summary>
        private Thread _captureThread;
        private bool _captureThreadShouldRun;

        #endregion

        #region Selected Data Item

        /// <summary>
        /// Row last clicked or dropped on itself, whose detail panel was toggled.
        /// </summary>
        DataItem _selectedDataItem;

        #endregion

        #region Dialog and Window Variables

        /// <summary>
        /// Dialog windows kept so that a second click re-activates the visible one instead of
        /// opening another.
        /// </summary>
        private DealerDiagnosticSystem.UI.Windows.DataSetLoadDialogBox _wndLoadSet;
        private DealerDiagnosticSystem.UI.Windows.DataSetSaveDialogBox _wndSaveSet;
        private DealerDiagnosticSystem.UI.Windows.DataItemAddDialogBox _wndAddItem;
        private DealerDiagnosticSystem.UI.Windows.GaugeStyleDialogBox _wndSelectGaugeStyle;

        #endregion

        #region Drag and Drop Gauges

        #region Last Gauge Added X and Y

        /// <summary>
        /// Cascade position used by FindNewGaugeLocation when no free spot is found. Each use adds
        /// 20 to both values, and nothing in this class resets them.
        /// </summary>
        double _lastAddedGaugeX;
        double _lastAddedGaugeY;

        #endregion

        #endregion

        #region Charting Variables

        int _lastGraphUpdateTick;

        /// <summary>
        /// Defines the time period for which plotted data is kept.
        /// Older data is discarded as this range moves forward in time.
        /// </summary>
        const double GraphAvailableTimeRangeSec = 30;

        /// <summary>
        /// Defines the amount of time to be displayed on the
        /// X-Axis.
        /// </summary>
        const double GraphVisibleTimeUnitsSec = 10;

        /// <summary>
        /// Controls how many graphs there are available.
        /// </summary>
        const int NumberOfGraphsAvailable = 4;

        /// <summary>
        /// Defines whether the graph will only add the
        /// last point plotted instead of all unplotted points.
        /// </summary>
        bool _graphOnlyRenderLastPlot;

        /// <summary>
        /// Maps a graph index to its graph information.
        /// </summary>
        IDictionary<int, DataItemGraphInfo<DateTime, double>> _graphs;
        /// <summary>
        /// Index that the next CreateGraph call gives to its series tag and legend.
        /// UserControl_Loaded resets it to 0 so the four graphs get keys 0 to 3.
        /// </summary>
        int _nextGraphIndex = 0;

        #endregion

        #endregion

        #region Constructor

        public PageSensorData()
        {

            MkThemeSelector.SelectTheme(this);

            #region Initialize Components

            InitializeComponent();

            #endregion

            #region Instance Variables

            // The collections are created before ItemsSource is set below, because the list boxes
            // are handed these exact instances.
            DataItemsObservedCollection = new ObservableCollection<DataItem>();
            
            DataItemsMetersObservedCollection = new ObservableCollection<PRIVIVANGauge>();
 
            HistoricalDataItemsObservedCollection = new ObservableCollection<DataItem>();

            #region Initialize Graph Settings

            GraphSeriesAddCommand = new RelayCommand<SelectedChartItemChangedArg>(OnGraphSeriesAddCommand);
            CurrentGraphState = new GraphState();

            // UserControl_Loaded replaces this dictionary again; this instance only serves
            // bindings made before the first load.
            ActiveChartDataItems = new Dictionary<int, ChartDataItem>();

            // One brush per colour, in the same order, so legend colour i matches line colour i.
            GraphSeriesColor = new List<Brush>();
            foreach (Color c in GraphLineColors)
            {
                GraphSeriesColor.Add(new SolidColorBrush(c));
            }

            #endregion

            #region Binding

            lstDataItems.ItemsSource = DataItemsObservedCollection;
            lstEcuStoredData.ItemsSource = HistoricalDataItemsObservedCollection;

            #endregion

            #region Create Capture Thread

            // The thread starts at once but idles until StartUpdateData sets the flag.
            // IsBackground lets the process exit even though the thread loops forever.
            _captureThread = new Thread(CaptureData);
            _captureThread.Name = "PageSensorData CaptureData";
            _captureThread.IsBackground = true;
            _captureThread.Start();

            _captureThreadShouldRun = false;

            #endregion

            #region Chart

            // The chart needs a BehaviourManager before InitChartZoom runs, because that method
            // casts Behaviour to this type and adds to its list.
            BehaviourManager behManager = new BehaviourManager();
            behManager.AllowMultipleEnabled = true;
            dataItemChart.Behaviour = behManager;

            // No reinit here, since there is no earlier zoom behaviour to remove yet.
            InitChartZoom();

            #endregion

            _openSingleDataItemWindows = new List<SingleDataItemWindow>();

            #endregion
        }

        /// <summary>
        /// Returns the page to a blank state: first tab, no list rows, no gauges. Zeroing
        /// _lastVehicleIdShown makes the next StartUpdateData reload the default sets even for the
        /// same vehicle, unless the current vehicle id is itself 0.
        /// </summary>
        public void ResetPage()
        {
            TabControlSensorData.SelectedIndex = 0;
            this.DataItemsObservedCollection.Clear();
            this.DataItemsMetersObservedCollection.Clear();
            this.metersCanvas.Children.Clear();
            this._lastVehicleIdShown = 0;
        }

        /// <summary>
        /// Callback handed to DataItem rows and the add dialog, so that windows registered through
        /// it are closed in StopUpdateData.
        /// </summary>
        public void AddToListOfOpenSingleDataItemWindows(SingleDataItemWindow wintoadd)
        {
            _openSingleDataItemWindows.Add(wintoadd);
        }

        #endregion

        #region Page being seen in current main window content

        /// <summary>
        /// Starts live and stored-data polling on every ECU off the UI thread, reloads the default
        /// sets when the vehicle has changed, then enables the capture thread. When the database
        /// lists no items for the connected ECUs, only the no-data overlay is shown and nothing
        /// starts.
        /// </summary>
        public void StartUpdateData()
        {
            if (CheckForAnyDataItemsAvailable())
            {
                // The ECU start calls run on the thread pool so the UI thread is not held while
                // they execute. The ECU list is locked while enumerated, as other methods here
                // lock the same ArrayList before walking it.
                ThreadPool.QueueUserWorkItem(state =>
                {
                    ArrayList allActiveEcus = App.TheTool.ECUs;
                    lock (allActiveEcus)
                    {
                        foreach (IECU ecu in allActiveEcus)
                        {
                            ecu.StartUpdatingDataItems();
                            ecu.StartUpdatingHistoricalDataItems();
                        }
                    }
                });

                // Comparing with the last vehicle keeps a user's rearranged list and gauges when
                // the page is left and shown again for the same vehicle.
                if (App.TheTool.CurrentVehicleId != _lastVehicleIdShown)
                {
                    LoadDefaultDataItemsCollection();
                    LoadHistoricalDataItemsCollection();
                }

                _lastVehicleIdShown = App.TheTool.CurrentVehicleId;
                _captureThreadShouldRun = true;
            }
        }

        /// <summary>
        /// Stops page refreshes at once. Then, on the thread pool, it stops only one kind of ECU
        /// polling: stored-data polling when that tab is selected, live polling otherwise. Finally
        /// it closes every tracked single-item window.
        /// </summary>
        public void StopUpdateData()
        {
            _captureThreadShouldRun = false;
            // The selected tab is read here on the UI thread and captured, because the worker
            // below cannot touch the tab control.
            var selectedtab = TabControlSensorData.SelectedItem;

            ThreadPool.QueueUserWorkItem(state =>
            {
                ArrayList allActiveEcus = App.TheTool.ECUs;
                if (selectedtab != null && selectedtab.Equals(tabItemEcuStoredData))
                {
                    lock (allActiveEcus)
                    {
                        foreach (IECU ecu in allActiveEcus)
                        {
                            ecu.StopUpdatingHistoricalDataItems();
                        }
                    }
                }
                else
                {
                    lock (allActiveEcus)
                    {
                        foreach (IECU ecu in allActiveEcus)
                        {
                            ecu.StopUpdatingDataItems();
                        }
                    }
                }
            });


            //close single data item windows
            foreach (SingleDataItemWindow w in _openSingleDataItemWindows)
            {
                // Null entries are skipped but still dropped by the Clear below.
                if (w != null)
                    w.Close();
            }
            _openSingleDataItemWindows.Clear();

        }

        /// <summary>
        /// Reapplies unit settings. List rows get new unit captions. Each gauge gets new units,
        /// range and tick count from the database, converted when the Units setting is not metric,
        /// and then has ChangeSettings called on it.
        /// </summary>
        public void ChangedSettings()
        {
            foreach (DataItem di in DataItemsObservedCollection)
            {
                // Rows with Id 0 are skipped, the same rows the save handler logs as invalid.
                if (di.Id != 0)
                {
                    di.txtUnit.Text = UnitsConversion.ConvertedUnitString(di.Id, di.DefaultUnit);
                }
            }

            ArrayList allActiveEcus = App.TheTool.ECUs;
            lock (allActiveEcus)
            {
                foreach (IECU ecu in allActiveEcus)
                {
                    List<DataItemDescriptor> datitems = ecu.DataItems;
                    if (datitems != null)
                    {
                        // Gauges are walked once per ECU that has a descriptor list. With several
                        // ECUs each gauge's ChangeSettings therefore runs several times, whether
                        // or not that ECU holds the item.
                        foreach (PRIVIVANGauge gauge in DataItemsMetersObservedCollection)
                        {
                            DataItemDescriptor item = datitems.Find(f => f.Id == gauge.Id);
                            if (item != null)
                            {
                                // Units come from the DefaultUnit database field for the item.
                                gauge.Units = UnitsConversion.ConvertedUnitString(item.Id, App.TheDataLayer.GetFieldForDataItem("DefaultUnit", item.Id));

                                // convertToEnglish stays true only when the Units setting reads
                                // "metric" in any letter case. When it is false, the stored min
                                // and max are converted from the metric unit to the english unit
                                // of the first units-map row.
                                bool convertToEnglish = true;
                                string settingsunits = Properties.Settings.Default["Units"].ToString().ToLower();
                                if (settingsunits != null && !settingsunits.Equals("metric"))
                                {
                                    convertToEnglish = false;
                                }

                                string maxval = App.TheDataLayer.GetFieldForDataItem("MaxValue", item.Id);
                                string minval = App.TheDataLayer.GetFieldForDataItem("MinValue", item.Id);
                                if (!convertToEnglish)
                                {
                                    List<object[]> unitsmaps = App.TheDataLayer.DataItemsMapToUnits(item.Id);
                                    if (unitsmaps.Count > 0)
                                    {
                                        string metric = unitsmaps[0][1].ToString();
                                        string english = unitsmaps[0][2].ToString();
                                        decimal maxval_ = 0;
                                        decimal minval_ = 0;
                                        decimal.TryParse(maxval, out maxval_);
                                        decimal.TryParse(minval, out minval_);
                                        maxval_ = App.TheDataLayer.UnitConvert(maxval_, metric, english);
                                        minval_ = App.TheDataLayer.UnitConvert(minval_, metric, english);
                                        // From here on the strings hold decimal text. A blank
                                        // database field has already become a number, so the blank
                                        // checks below do not fire for it.
                                        maxval = maxval_.ToString();
                                        minval = minval_.ToString();
                                    }
                                }

                                // A blank field gives 0. Text that fails to parse also ends as 0,
                                // because TryParse leaves val at 0.
                                if (maxval.Equals(""))
                                {
                                    gauge.MaxValue = 0;
                                }
                                else
                                {
                                    double val;
                                    Double.TryParse(maxval, out val);
                                    gauge.MaxValue = val;
                                }
                                if (minval.Equals(""))
                                {
                                    gauge.MinValue = 0;
                                }
                                else
                                {
                                    double val;
                                    Double.TryParse(minval, out val);
                                    gauge.MinValue = val;
                                }

                                // A blank divisions field gives 7 major ticks; an unparsable one
                                // gives 0.
                                string gdivs = App.TheDataLayer.GetFieldForDataItem("GaugeDivisions", item.Id);
                                if (gdivs.Equals(""))
                                {
                                    gauge.MajorTickCount = 7;
                                }
                                else
                                {
                                    int val;
                                    Int32.TryParse(gdivs, out val);
                                    gauge.MajorTickCount = val;
                                }
                            }
                            gauge.ChangeSettings();
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Rebuilds the chart from scratch on each load. It removes all series and Y axes, empties
        /// the slot map and refreshes the pick list. It then creates four graphs keyed 0 to 3, each
        /// holding the placeholder item.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _nextGraphIndex = 0;

            dataItemChart.Series.Clear();

            // Axes are cleared so that CreateGraph's axis placement starts again with the primary
            // Y axis.
            dataItemChart.YAxis = null;
            dataItemChart.SecondaryYAxis = null;
            dataItemChart.AdditionalPrimaryYAxes.Clear();
            dataItemChart.AdditionalSecondaryYAxes.Clear();

            #region Init chart state

            ActiveChartDataItems = new Dictionary<int, ChartDataItem>();
            RefreshDataItemsAvailableCharts();
            ShowChartPoints = false;

            #endregion

            #region Init Graphs

            _graphs = new Dictionary<int, DataItemGraphInfo<DateTime, double>>();
            // end captures the starting index because CreateGraph advances _nextGraphIndex. The
            // loop therefore runs NumberOfGraphsAvailable times, and key i matches the index
            // CreateGraph gave the series and its legend.
            for (int i = _nextGraphIndex, end = _nextGraphIndex; i < end + NumberOfGraphsAvailable; i++)
            {
                _graphs.Add(i, CreateGraph());
                // AddChartItem reads _graphs[i], so the Add above must come first.
                AddChartItem(i, new ChartDataItem(null, NullDataItem));
            }

            #endregion
        }

        #region Drag and Drop Gauges

        /// <summary>
        /// Moves a dragged gauge by the drag delta from its current offset. The canvas grows with a
        /// 100-pixel margin once the gauge passes its edge. For example, with a canvas 800 wide and
        /// a gauge 200 wide moved to x 650: 650 &gt; 600, so Width becomes 950.
        /// </summary>
        private void onDragDelta(Control sender, DragDeltaEventArgs e)
        {
            Control theControl = sender as Control;

            Vector v = VisualTreeHelper.GetOffset(theControl);
            double x = v.X + e.HorizontalChange;
            double y = v.Y + e.VerticalChange;

            theControl.SetValue(Canvas.LeftProperty, x);
            theControl.SetValue(Canvas.TopProperty, y);

            if (x > metersCanvas.ActualWidth - theControl.ActualWidth)
            {
                metersCanvas.Width = x + theControl.ActualWidth + 100;
            }

            if (y > metersCanvas.ActualHeight - theControl.ActualHeight)
            {
                metersCanvas.Height = y + theControl.ActualHeight + 100;
            }
        }

        /// <summary>
        /// Keeps at most one gauge highlighted and shows the remove panel only while one is. The
        /// work runs on the UI thread through Invoke.
        /// </summary>
        private void onHighlighted(Control sender, HighlightEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (e.Highlighted)
                {
                    foreach (PRIVIVANGauge g in DataItemsMetersObservedCollection)
                    {
                        // Every other gauge loses its highlight, which is what lets
                        // btnRemoveListItem_Click find exactly one highlighted gauge.
                        if (!g.Equals(sender) && g.GaugeHighlighted)
                        {
                            g.GaugeHighlighted = false;
                        }
                    }
                    grdGaugeRemove.Visibility = Visibility.Visible;
                }

                // Recounts after the change, so un-highlighting the last highlighted gauge hides
                // the remove panel.
                bool b = false;
                foreach (PRIVIVANGauge g in DataItemsMetersObservedCollection)
                {
                    if (g.GaugeHighlighted)
                    {
                        b = true;
                    }
                }
                if (!b)
                {
                    grdGaugeRemove.Visibility = Visibility.Hidden;
                }

            }));
        }

        #endregion

        #region Vehicle Data Handling

        /// <summary>
        /// Asks the database for the item ids of all connected ECUs at the current access level and
        /// shows either the list or the no-data overlay. The overlay says no vehicle is selected
        /// when CurrentVehicleId is 0 or less. It sets control visibility directly, so it must run
        /// on the UI thread.
        /// </summary>
        private bool CheckForAnyDataItemsAvailable()
        {
            bool hasItems = false;
            ArrayList allActiveEcus = App.TheTool.ECUs;
            if (allActiveEcus.Count > 0)
            {
                ArrayList dbIds = new ArrayList();
                foreach (IECU ecu in allActiveEcus)
                {
                    dbIds.Add(ecu.ECUDBIdentifier);
                }
                List<int> dataItems = App.TheDataLayer.GetAllDataItemsForECUs(dbIds, App.TheTool.AccessLevel);
                if (dataItems.Count > 0)
                {
                    lstDataItems.Visibility = Visibility.Visible;
                    lblNoData.Visibility = Visibility.Hidden;
                    rectNoData.Visibility = Visibility.Hidden;
                    hasItems = true;
                }
            }
            if (!hasItems)
            {
                lstDataItems.Visibility = Visibility.Hidden;
                if (App.TheTool.CurrentVehicleId > 0)
                {
                    lblNoData.Content = Properties.Resources.NoDataAvailable;
                }
                else
                {
                    lblNoData.Content = Properties.Resources.NoVehicleSelected;
                }

                lblNoData.Visibility = Visibility.Visible;
                rectNoData.Visibility = Visibility.Visible;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs on the capture thread. It reads the selected tab through a synchronous Invoke, then
        /// for each ECU marshals an update of only that tab's controls back to the UI thread. Each
        /// tab's update has its own try/catch, so one failure is logged without stopping later
        /// ECUs.
        /// </summary>
        private void RefreshData()
        {
            object selectedtab = null;
            this.Dispatcher.Invoke(new Action(() =>
            {
                selectedtab = TabControlSensorData.SelectedItem;
            }));


            try
            {
                foreach (DealerDiagnosticSystem.Models.ECU.IECU ecu in App.TheTool.ECUs)
                {
                    List<DataItemDescriptor> ecudataitems = ecu.DataItems;
                    if (ecudataitems != null)
                    {
                        // Compared by reference with the tab item captured above.
                        if (selectedtab == tabItemList)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                try
                                {
                                    foreach (DataItem di in DataItemsObservedCollection)
                                    {
                                        // Rows with no descriptor in this ECU are left as they
                                        // are. With several ECUs, each row is filled by whichever
                                        // ECU holds its id.
                                        DataItemDescriptor TheUpDatedDataItemDescriptor = ecudataitems.Find(f => f.Id == di.Id);
                                        if (TheUpDatedDataItemDescriptor != null)
                                        {
                                            TheUpDatedDataItemDescriptor.Active = true;
                                            if (TheUpDatedDataItemDescriptor.Active)
                                            {
                                                // A connected ECU shows the unit-converted value, or
                                                // "--" when the value is that marker; a null value
                                                // leaves the text unchanged. Any other ECU state
                                                // shows "--".
                                                if (ecu.ECUState == DealerDiagnosticSystem.Models.ECU.ECUStateEnum.ecustateConnected)
                                                {
                                                    if (TheUpDatedDataItemDescriptor.Value != null)
                                                    {
                                                        if (TheUpDatedDataItemDescriptor.Value.Equals("--"))
                                                        {
                                                            di.txtValue.Text = "--";
                                                        }
                                                        else
                                                        {
                                                            di.txtValue.Text = TheUpDatedDataItemDescriptor.UnitsConvertedValueString();
                                                        }
                                                    }
                                                    
                                                }
                                                else
                                                {
                                                    di.txtValue.Text = "--";
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logging.Log.Error("Exception in RefreshData updating data items UI, " + ex.Message);
                                }
                            }));
                        }

                        if (selectedtab == tabItemMeters)
                        {
                            #region Meters Tab
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                try
                                {
                                    foreach (PRIVIVANGauge gauge in DataItemsMetersObservedCollection)
                                    {
                                        DataItemDescriptor TheUpDatedGaugeDescriptor = ecudataitems.Find(f => f.Id == gauge.Id);
                                        if (TheUpDatedGaugeDescriptor != null)
                                        {
                                            TheUpDatedGaugeDescriptor.Active = true;
                                            if (TheUpDatedGaugeDescriptor.Active)
                                            {
                                                if (ecu.ECUState == DealerDiagnosticSystem.Models.ECU.ECUStateEnum.ecustateConnected)
                                                {
                                                    // The text and the needle value come from the same
                                                    // converted string, and text that does not parse
                                                    // puts the needle at 0. A disconnected ECU clears
                                                    // the text and sets the value to -1.
                                                    string value = TheUpDatedGaugeDescriptor.UnitsConvertedValueString();
                                                    gauge.TextValue = value;
                                                    double newval;
                                                    Double.TryParse(value, out newval);
                                                    gauge.Value = newval;
                                                }
                                                else
                                                {
                                                    gauge.TextValue = "";
                                                    gauge.Value = -1;
                                                }
                                                
                                            }
                                            else
                                            {
                                                gauge.TextValue = "";
                                                gauge.Value = -1;
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logging.Log.Error("Exception in RefreshData updating meters UI, " + ex.Message);
                                }
                            }));
                            #endregion
                        }

                        // Charts only advance while this ECU is connected, so a disconnected ECU
                        // adds no points.
                        if (selectedtab == tabItemCharts && ecu.ECUState == DealerDiagnosticSystem.Models.ECU.ECUStateEnum.ecustateConnected)
                        {
                            #region Graphs Tab
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                try
                                {
                                    // Only slots whose item this ECU carries are updated. Their
                                    // Descriptor is swapped for the live one so that
                                    // UnitsConvertedValue reads the current reading.
                                    List<ChartDataItem> cdis = new List<ChartDataItem>();
                                    foreach (var item in ActiveChartDataItems.Values)
                                    {
                                        DataItemDescriptor TheUpDatedGraphDataItemDescriptor = ecudataitems.Find(f => f.Id == item.Descriptor.Id);
                                        if (TheUpDatedGraphDataItemDescriptor != null)
                                        {
                                            TheUpDatedGraphDataItemDescriptor.Active = true;
                                            item.Descriptor = TheUpDatedGraphDataItemDescriptor;
                                            cdis.Add(item);
                                        }
                                    }
                                    UpdateGraph(cdis);
                                }
                                catch (Exception ex)
                                {
                                    Logging.Log.Error("Exception in RefreshData updating graphs UI, " + ex.Message);
                                }
                            }));
                            #endregion
                        }

                    }
                    #region ECU Historical Data Engine tab

                    // Stored data is shown as the raw Value text, with no unit conversion unlike
                    // the live list; null and "--" both show "--".
                    if (selectedtab == tabItemEcuStoredData)
                    {
                        if (ecu.HistoricalDataItems != null)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                try
                                {
                                    foreach (DataItem di in HistoricalDataItemsObservedCollection)
                                    {
                                        HistoricalDataItem TheUpDatedHistoricalData = ecu.HistoricalDataItems.Find(f => f.Id == di.Id);
                                        if (TheUpDatedHistoricalData != null)
                                        {
                                            TheUpDatedHistoricalData.Active = true;
                                            if (TheUpDatedHistoricalData.Active)
                                            {
                                                if (ecu.ECUState == DealerDiagnosticSystem.Models.ECU.ECUStateEnum.ecustateConnected)
                                                {
                                                    if (TheUpDatedHistoricalData.Value == null)
                                                    {
                                                        di.txtValue.Text = "--";
                                                    }
                                                    else if (TheUpDatedHistoricalData.Value.Equals("--"))
                                                    {
                                                        di.txtValue.Text = "--";
                                                    }
                                                    else
                                                    {
                                                        di.txtValue.Text = TheUpDatedHistoricalData.Value;
                                                    }
                                                }
                                                else
                                                {
                                                    di.txtValue.Text = "--";
                                                }

                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logging.Log.Error("Exception in RefreshData updating data items UI, " + ex.Message);
                                }
                            }));
                        }
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                Logging.Log.Error("Exception in RefreshData " + ex.Message);
            }
        }

        /// <summary>
        /// Toggles the clicked row's detail panel. The sender check limits this to events raised on
        /// a ListBoxItem, and already-handled events are ignored.
        /// </summary>
        private void lstDataItems_PreviewMouseLeftButtonDown(object sender, RoutedEventArgs e)
        {

            if (sender is ListBoxItem)
            {
                if (e.Handled == false)
                {
                    ListBoxItem item = sender as ListBoxItem;
                    item.IsSelected = true;
                    _selectedDataItem = item.Content as DealerDiagnosticSystem.DataItem;
                    if (_selectedDataItem != null)
                    {
                        if (_selectedDataItem.panelSecondRow.Visibility.Equals(Visibility.Visible))
                        {
                            _selectedDataItem.panelSecondRow.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            _selectedDataItem.panelSecondRow.Visibility = Visibility.Visible;
                        }

                    }
                }
            }

        }

        /// <summary>
        /// Reorders list rows by drag and drop. Dropping a row on itself toggles its detail panel
        /// instead.
        /// </summary>
        private void lstDataItems_Drop(object sender, DragEventArgs e)
        {
            DataItem source = e.Data.GetData(typeof(DataItem)) as DataItem;
            DataItem target = ((ListBoxItem)sender).DataContext as DataItem;

            int sourceindex = lstDataItems.Items.IndexOf(source);
            int targetindex = lstDataItems.Items.IndexOf(target);

            if (sourceindex == targetindex)
            {
                lstDataItems.SelectedIndex = targetindex;
                _selectedDataItem = (DataItem)lstDataItems.SelectedItem;
                if (_selectedDataItem.panelSecondRow.Visibility.Equals(Visibility.Visible))
                {
                    _selectedDataItem.panelSecondRow.Visibility = Visibility.Collapsed;
                }
                else
                {
                    _selectedDataItem.panelSecondRow.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // Moving down inserts after the target and then removes the original, whose index
                // has not shifted. For example, A,B,C,D with A dropped on C becomes A,B,C,A,D and
                // then B,C,A,D.
                if (sourceindex < targetindex)
                {
                    DataItemsObservedCollection.Insert(targetindex + 1, source);
                    DataItemsObservedCollection.RemoveAt(sourceindex);
                }
                else
                {
                    // Moving up inserts before the target, which shifts the original one place
                    // right, so it is removed at sourceindex + 1. For example, D dropped on B
                    // gives A,D,B,C,D and then A,D,B,C.
                    int removeIndex = sourceindex + 1;
                    if ((DataItemsObservedCollection.Count + 1) > removeIndex)
                    {
                        DataItemsObservedCollection.Insert(targetindex, source);
                        DataItemsObservedCollection.RemoveAt(removeIndex);
                    }
                }
            }
            lstDataItems.AlternationCount = 2;
        }

        #endregion

        #region Background Data Capture Thread for Vehicle Data UI

        /// <summary>
        /// Body of the capture thread: refresh when enabled, then wait, forever.
        /// </summary>
        private void CaptureData()
        {
            while (true)
            {
                if (_captureThreadShouldRun)
                    RefreshData();
                // The event is never signalled, so WaitOne always times out and acts as a 100 ms
                // pause between passes.
                AutoResetEvent result = new AutoResetEvent(false);
                result.WaitOne(100);
            }
        }

        /// <summary>
        /// Converts a descriptor's decimal value between the two units of its first units-map row
        /// to match the Units setting. If the default unit is the metric one and the setting is not
        /// "metric", it converts metric to english. If the default unit is not metric and the
        /// setting is "metric", it converts english to metric. Otherwise, or with no map, the raw
        /// value is returned.
        /// </summary>
        private decimal UnitsConvertedValue(DataItemDescriptor did)
        {
            decimal retVal = did.DecimalValue;
            bool convertToEnglish = true;
            string settingsunits = Properties.Settings.Default["Units"].ToString().ToLower();
            if (settingsunits != null)
            {
                if (!settingsunits.Equals("metric"))
                {
                    convertToEnglish = false;
                }
            }
            List<object[]> unitsmaps = App.TheDataLayer.DataItemsMapToUnits(did.Id);
            if (unitsmaps.Count > 0)
            {
                string metric = unitsmaps[0][1].ToString();
                string english = unitsmaps[0][2].ToString();
                decimal value = did.DecimalValue;
                // Case-insensitive, so a default unit of "KM/H" matches a map unit of "km/h".
                bool isDefaultUnitMetric = did.DefaultUnit.ToLower().Equals(metric.ToLower());
                if (isDefaultUnitMetric && !convertToEnglish) //default unit is metric and we are supposed to be using english
                {
                    value = App.TheDataLayer.UnitConvert(did.DecimalValue, metric, english);
                }
                else if (!isDefaultUnitMetric && convertToEnglish) //default unit is not metric and we are supposed to be using metric
                {
                    value = App.TheDataLayer.UnitConvert(did.DecimalValue, english, metric);
                }

                retVal = value;
            }

            return retVal;
        }

        #endregion

        #region Adding Vehicle Data to Lists

        /// <summary>
        /// Builds a list row from a descriptor with its converted unit caption and ECU icon, shows
        /// its full-screen and chart icons, appends it, and refreshes the add buttons.
        /// </summary>
        private void AddDataItemDescriptorToObservedCollection(DataItemDescriptor item)
        {
            DataItem dataitem = new DataItem(item.Id, item.NameTag, item.DefaultUnit, item,AddToListOfOpenSingleDataItemWindows);

            dataitem.txtName.Text = item.Name;
            dataitem.txtDescription.Text = item.Description;
            dataitem.txtValue.Text = item.Value;
            dataitem.txtUnit.Text = UnitsConversion.ConvertedUnitString(item.Id, item.DefaultUnit);
            string imgname = App.TheDataLayer.GetECUIconFromDataItemId(item.Id);
            // The icon name is used as a relative URI; with no name the row keeps whatever icon it
            // was created with.
            if (imgname != null)
            {
                ImageSource source = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgname, UriKind.Relative));
                dataitem.Icon.Source = source;
            }
            dataitem.FullScreenIcon.Visibility = System.Windows.Visibility.Visible;
            dataitem.ChartIcon.Visibility = System.Windows.Visibility.Visible;
            this.DataItemsObservedCollection.Add(dataitem);
            ShowAddButton();
        }
        /// <summary>
        /// Stored-data rows look up units with id -1 and hide the full-screen and chart icons. The
        /// add buttons are not refreshed, since they count only live items.
        /// </summary>
        private void AddHistoricalDataItemDescriptorToObservedCollection(HistoricalDataItem item)
        {
            DataItem dataitem = new DataItem(item.Id, item.NameTag, item.DefaultUnit, item,AddToListOfOpenSingleDataItemWindows);
            dataitem.txtName.Text = item.Name;
            dataitem.txtDescription.Text = item.Description;
            dataitem.txtValue.Text = item.Value;
            dataitem.txtUnit.Text = UnitsConversion.ConvertedUnitString(-1, item.DefaultUnit);
            dataitem.FullScreenIcon.Visibility = System.Windows.Visibility.Hidden;
            dataitem.ChartIcon.Visibility = System.Windows.Visibility.Hidden;
            this.HistoricalDataItemsObservedCollection.Add(dataitem);
        }
        /// <summary>
        /// Hides each tab's add button once that tab holds as many entries as the database lists
        /// for the connected ECUs. For example, 12 ids with 12 list rows and 8 gauges hides the
        /// list button but keeps the meters button. Only the counts are compared, not the ids.
        /// </summary>
        private void ShowAddButton()
        {
            ArrayList allActiveEcus = new ArrayList();
            foreach (IECU ecu in App.TheTool.ECUs)
            {
                allActiveEcus.Add(ecu.ECUDBIdentifier);
            }
            List<int> allDataitems = App.TheDataLayer.GetAllDataItemsForECUs(allActiveEcus, App.TheTool.AccessLevel);
            if (allDataitems.Count == DataItemsObservedCollection.Count)
            {
                btnAdd.Visibility = Visibility.Hidden;
                imgAdd.Visibility = Visibility.Hidden;
            }
            else
            {
                btnAdd.Visibility = Visibility.Visible;
                imgAdd.Visibility = Visibility.Visible;
            }
            if (allDataitems.Count == DataItemsMetersObservedCollection.Count)
            {
                btnAdd1.Visibility = Visibility.Hidden;
                imgAdd1.Visibility = Visibility.Hidden;
            }
            else
            {
                btnAdd1.Visibility = Visibility.Visible;
                imgAdd1.Visibility = Visibility.Visible;
            }
        }

        #endregion

        #region Data Set Save Dialog Handlers

        /// <summary>
        /// Saves the current tab's items as XML under UserDataPath\DataSets\&lt;vehicle id&gt;\.
        /// The file is named after the dialog text, with "_gauges" appended on the meters tab.
        /// </summary>
        void _wndSaveSet_SaveDataSet(object sender, DealerDiagnosticSystem.UI.Windows.DataSetSaveDialogBox.DataSetNameEventArgs e)
        {
            try
            {
                //Get the Directory path
                string directoryPath = System.IO.Path.Combine(App.TheConfig.UserDataPath, "DataSets\\");


                //Determine whether the directory path exists or not
                if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(directoryPath)))
                {
                    //Create directory if it doesn't exist
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(directoryPath));
                }

                // GetDirectoryName of a path ending in a separator returns that folder itself, so
                // these checks test the folders just built.
                string directorySpecificToVehicle = directoryPath + App.TheTool.CurrentVehicleId.ToString() + "\\";
                //Determine whether the directory path (per vehicle) exists or not
                if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(directorySpecificToVehicle)))
                {
                    //Create directory if it doesn't exist
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(directorySpecificToVehicle));
                }

                string fileName = null;
                // Only the meters and list tabs produce a file name. The suffix keeps a gauge set
                // and a list set with the same name in separate files.
                if (TabControlSensorData.SelectedItem == tabItemMeters)
                {
                    fileName = e.DataSetName + "_gauges";
                }
                if (TabControlSensorData.SelectedItem == tabItemList)
                {
                    fileName = e.DataSetName;
                }

                string fileFullPath = directorySpecificToVehicle + fileName + ".xml";

                bool ok = false;
                // A blank name is refused; on the meters tab the suffix means the name is never
                // blank here. A refusal or a declined overwrite falls through to
                // PresentSaveDialog, which re-activates the still-open dialog so another name can
                // be entered.
                if (fileName.Trim().Equals(""))
                {
                    DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.NameCannotBeBlank, DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
                else if (System.IO.File.Exists(fileFullPath))
                {
                    if (DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.FileExistsOverwrite, DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.No, false) == DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxResult.Yes)
                    {
                        ok = true;
                    }
                }
                else
                {
                    ok = true;
                }
                if (ok)
                {
                    // The set records the vehicle id together with the path and name.
                    DataItemsStoredSet dataitemsstoredset = new DataItemsStoredSet(fileFullPath, fileName, App.TheTool.CurrentVehicleId);
                    if (TabControlSensorData.SelectedItem == tabItemList)
                    {
                        foreach (DataItem dataitem in this.DataItemsObservedCollection)
                        {
                            // Rows with Id 0 are logged and left out of the file.
                            if (dataitem.Id != 0)
                            {
                                DataItemStoreRecord diRecord = new DataItemStoreRecord();
                                diRecord.Id = dataitem.Id;
                                diRecord.NameTag = dataitem.NameTag;
                                dataitemsstoredset.Add(diRecord);
                            }
                            else
                            {
                                Logging.Log.Error("Invalid data item " + dataitem.ToString());
                            }

                        }

                    }
                    if (TabControlSensorData.SelectedItem == tabItemMeters)
                    {
                        foreach (PRIVIVANGauge gauge in this.DataItemsMetersObservedCollection)
                        {
                            if (gauge.Id != 0)
                            {
                                DataItemStoreRecord diRecord = new DataItemStoreRecord();
                                diRecord.Id = gauge.Id;
                                diRecord.NameTag = gauge.Title;
                                // Gauges also store their canvas position and style, which the
                                // load handler uses to place them again.
                                diRecord.Top = (double)gauge.GetValue(Canvas.TopProperty);
                                diRecord.Left = (double)gauge.GetValue(Canvas.LeftProperty);
                                diRecord.Style = gauge.GaugeStyle;
                                dataitemsstoredset.Add(diRecord);
                            }
                            else
                            {
                                Logging.Log.Error("Invalid data item " + gauge.ToString());
                            }

                        }
                    }

                    // The dialog is closed and forgotten only after the set is committed.
                    dataitemsstoredset.Commit();
                    _wndSaveSet.Close();
                    _wndSaveSet = null;
                }
                else
                {
                    PresentSaveDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error in _wndSaveSet_SaveDataSet" + ex.Message);
                Logging.Log.DebugException("Error in _wndSaveSet_SaveDataSet", ex);
            }
        }
        #endregion

        #region Data Set Load Dialog Handlers

        /// <summary>
        /// Loads a named set into the current tab. The names Default and Default_gauges reload the
        /// database defaults; any other name is read from the vehicle's XML file, and a missing
        /// file changes nothing.
        /// </summary>
        void _wndLoadSet_LoadDataSet(object sender, DealerDiagnosticSystem.UI.Windows.DataSetLoadDialogBox.DataSetNameEventArgs e)
        {
            if (e.DataSetName == null)
            {
                return;
            }
            if (TabControlSensorData.SelectedItem == tabItemMeters)
            {
                if (e.DataSetName == null)
                {
                    return;
                }
                if (e.DataSetName.Equals("Default_gauges"))
                {
                    LoadDefaultDataItemsCollection();
                    return;
                }
            }
            // Default reloads both the list and the gauges, not only the current tab.
            if (e.DataSetName.Equals("Default"))
            {
                LoadDefaultDataItemsCollection();
            }
            else
            {
                //Get the Directory path
                string directoryPath = System.IO.Path.Combine(App.TheConfig.UserDataPath, "DataSets\\");
                //Determine whether the directory path exists or not
                if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(directoryPath)))
                {
                    //Create directory if it doesn't exist
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(directoryPath));
                }

                string fileName = e.DataSetName;

                // The name is used as given, so a gauge set must arrive with its _gauges suffix to
                // match the file the save handler wrote.
                string fileFullPath = directoryPath + App.TheTool.CurrentVehicleId.ToString() + "/" + fileName + ".xml";


                if (System.IO.File.Exists(fileFullPath))
                {
                    DataItemsStoredSet dataitemsstoredset = System.IO.File.ReadAllText(fileFullPath).Deserialize<DataItemsStoredSet>();
                    List<int> ids = new List<int>();


                    if (TabControlSensorData.SelectedItem == tabItemList)
                    {

                        foreach (DataItemStoreRecord d in dataitemsstoredset)
                        {
                            ids.Add(d.Id);
                        }
                        DataItemsCollection dataitems = new DataItemsCollection(ids);

                        this.DataItemsObservedCollection.Clear();
                        foreach (DataItemDescriptor item in dataitems)
                        {
                            AddDataItemDescriptorToObservedCollection(item);
                        }
                    }
                    if (TabControlSensorData.SelectedItem == tabItemMeters)
                    {
                        // Loading gauges replaces the whole canvas, so gauges not in the file are
                        // removed.
                        this.DataItemsMetersObservedCollection.Clear();
                        this.metersCanvas.Children.Clear();
                        foreach (DataItemStoreRecord d in dataitemsstoredset)
                        {
                            // Gauge rows get no descriptor or window callback. Only their captions
                            // are filled, from whichever ECU lists the id, with the last such ECU
                            // winning.
                            DataItem dataitem = new DataItem(d.Id, d.NameTag, d.DefaultUnit, null, null);
                            //we need to get some more info (text for names and units, but we cant show icons for example)
                            ArrayList allActiveEcus = App.TheTool.ECUs;
                            lock (allActiveEcus)
                            {
                                foreach (IECU ecu in allActiveEcus)
                                {
                                    List<DataItemDescriptor> datitems = ecu.DataItems;
                                    if (datitems != null)
                                    {
                                        DataItemDescriptor item = datitems.Find(f => f.Id == d.Id);
                                        if (item != null)
                                        {
                                            dataitem.txtName.Text = item.Name;
                                            dataitem.txtDescription.Text = item.Description;
                                            dataitem.txtValue.Text = item.Value;
                                            dataitem.txtUnit.Text = UnitsConversion.ConvertedUnitString(item.Id, item.DefaultUnit);

                                        }
                                    }
                                }
                            }

                            // Gauges are restored at a fixed 200 by 200 size with their saved
                            // position and style.
                            AddGaugeItem(dataitem, d.Left, d.Top,200,200,d.Style);
                        }
                    }
                }
            }
            // Runs for every non-null name, including the default loads and a missing file.
            ShowAddButton();
        }

        /// <summary>
        /// Creates a gauge for a data item and wires its drag and highlight events, then places it
        /// on the canvas. Units, range and ticks are loaded from the database the same way
        /// ChangedSettings does. Finally the gauge is added to the gauge collection and the canvas
        /// grows to fit.
        /// </summary>
        private void AddGaugeItem(DataItem dataitem, double x=20, double y=20, double width=200, double height=200, PRIVIVANGauge.GaugeType style = default(PRIVIVANGauge.GaugeType))
        {
            #region create privivan gauge

            bool hasenumoptions = false;
            ArrayList allActiveEcus = App.TheTool.ECUs;
            lock (allActiveEcus)
            {
                foreach (IECU ecu in allActiveEcus)
                {
                    List<DataItemDescriptor> datitems = ecu.DataItems;
                    if (datitems != null)
                    {
                        DataItemDescriptor item = datitems.Find(f => f.Id == dataitem.Id);
                        if (item != null)
                        {
                            // Any ECU whose descriptor has enum items marks the gauge as an enum
                            // gauge.
                            if (item.EnumItems.Count > 0)
                            {
                                hasenumoptions = true;
                            }
                        }
                    }
                }
            }

            PRIVIVANGauge b = new PRIVIVANGauge();
            b.OnDragDelta += onDragDelta;
            b.OnHighlighted += onHighlighted;
            b.Margin = new Thickness(0, 0, 0, 0);
            b.Width = width;
            b.Height = height;
            b.GaugeStyle = style;
            // A half-circle dial from 0 to 180 degrees.
            b.StartAngle = 0;
            b.EndAngle = 180;
            b.Units = UnitsConversion.ConvertedUnitString(dataitem.Id, App.TheDataLayer.GetFieldForDataItem("DefaultUnit", dataitem.Id));
            b.Label = "";
            b.Title = dataitem.txtName.Text;
            b.Id = dataitem.Id;
            b.Enum = hasenumoptions;
            b.HighlightColor = "#439827";
            
            metersCanvas.Children.Add(b);

            Canvas.SetLeft(b, x);
            Canvas.SetTop(b, y);


            #region Get Max, Min and Divisions
            bool convertToEnglish = true;
            string settingsunits = Properties.Settings.Default["Units"].ToString().ToLower();
            if (settingsunits != null)
            {
                if (!settingsunits.Equals("metric"))
                {
                    convertToEnglish = false;
                }
            }

            string maxval = App.TheDataLayer.GetFieldForDataItem("MaxValue", dataitem.Id);
            string minval = App.TheDataLayer.GetFieldForDataItem("MinValue", dataitem.Id);
            if(!convertToEnglish)
            {
                List<object[]> unitsmaps = App.TheDataLayer.DataItemsMapToUnits(dataitem.Id);
                if (unitsmaps.Count > 0)
                {
                    String metric = unitsmaps[0][1].ToString();
                    String english = unitsmaps[0][2].ToString();
                    decimal maxval_ = 0;
                    decimal minval_ = 0;
                    decimal.TryParse(maxval, out maxval_);
                    decimal.TryParse(minval, out minval_);
     
                    maxval_ = App.TheDataLayer.UnitConvert(maxval_, metric, english);
                    minval_ = App.TheDataLayer.UnitConvert(minval_, metric, english);

                    maxval = maxval_.ToString();
                    minval = minval_.ToString();
                }
            }

            if (maxval.Equals(""))
            {
                b.MaxValue = 0;
            }
            else
            {
                double val;
                Double.TryParse(maxval, out val);
                b.MaxValue = val;
            }
            if (minval.Equals(""))
            {
                b.MinValue = 0;
            }
            else
            {
                double val;
                Double.TryParse(minval, out val);
                b.MinValue = val;
            }

            string gdivs = App.TheDataLayer.GetFieldForDataItem("GaugeDivisions", dataitem.Id);
            if (gdivs.Equals(""))
            {
                b.MajorTickCount = 7;

            }
            else
            {
                int val;
                Int32.TryParse(gdivs, out val);
                b.MajorTickCount = val;
            }

            #endregion

            // The collection is updated here, so the next FindNewGaugeLocation call sees this
            // gauge.
            this.DataItemsMetersObservedCollection.Add(b);

            //grow canvas if necessary
            if (x > metersCanvas.ActualWidth - width)
            {
                // Growth is skipped near the origin (x up to 20, y up to 60). For example, with a
                // canvas 800 wide and x 640: 640 > 600 and > 20, so Width becomes 940.
                if (x > (20))
                {
                    metersCanvas.Width = x + width + 100;
                }
            }

            if (y > metersCanvas.ActualHeight - height)
            {
                if (y > (60))
                {
                    metersCanvas.Height = y + height + 100;
                }
            }

            #endregion
        }
        #endregion

        #region Add Data Item Dialog handlers

        /// <summary>
        /// Adds the dialog's chosen row to the current tab. The list tab shows its value, unit and
        /// icons; the meters tab turns it into a gauge at a free spot. The dialog reference is
        /// dropped either way.
        /// </summary>
        private void _wndAddItem_AddDataItem(object sender, DealerDiagnosticSystem.UI.Windows.DataItemAddDialogBox.DataItemAddEventArgs e)
        {
            //Add item to appropriate list
            DataItem dataitem = e.DataItemToAdd;
            if (dataitem != null)
            {
                if (TabControlSensorData.SelectedItem == tabItemList) //list
                {
                    dataitem.txtValue.Visibility = Visibility.Visible;
                    dataitem.txtUnit.Visibility = Visibility.Visible;
                    dataitem.FullScreenIcon.Visibility = Visibility.Visible;
                    dataitem.ChartIcon.Visibility = Visibility.Visible;
                    this.DataItemsObservedCollection.Add(dataitem);
                }

                if (TabControlSensorData.SelectedItem == tabItemMeters) //meters
                {
                    Point p = FindNewGaugeLocation();
                    AddGaugeItem(dataitem, p.X, p.Y);
                }
            }
            _wndAddItem = null;
            ShowAddButton();
        }

        /// <summary>
        /// Returns an x,y coordinate of an available spot to place the gauge
        /// </summary>
        /// <returns></returns>
        private Point FindNewGaugeLocation()
        {
            // Scans candidate spots in 10-pixel steps, row by row from the top left, for a 200 by
            // 250 box that no existing gauge's corner falls inside. The first free spot is
            // returned shifted down by 50. When every spot is taken, the result cascades 20 pixels
            // past the last fallback.
            Point p = new Point(-1,-1);

            double canvasWidth = metersCanvas.ActualWidth;
            double canvasHeight = metersCanvas.ActualHeight;

            double gaugeWidth = 200;
            double gaugeHeight = 200+50; //height of textbox below gauge

            #region Search for an empty area

            int x_pos = 0;
            int y_pos = 0;
            bool isIntersecting = false;

            // If the canvas is smaller than the box in either direction, the loops test nothing,
            // isIntersecting stays false, and the result is (0, 50).
            for (y_pos = 0; y_pos < (canvasHeight - gaugeHeight); y_pos += 10)
            {
                for (x_pos = 0; x_pos < (canvasWidth - gaugeWidth); x_pos += 10)
                {
                    //examine each gauge to see if it intersects with the current location
                    isIntersecting = false;
                    foreach (PRIVIVANGauge privivan in DataItemsMetersObservedCollection)
                    {
                        double x = Canvas.GetLeft(privivan);
                        double y = Canvas.GetTop(privivan);

                        //1
                        if(x >= x_pos && x <= (x_pos + gaugeWidth) && y <= (y_pos + gaugeHeight) && y >= y_pos)
                        {
                            isIntersecting = true;
                        }
                        //2
                        if (((x + privivan.ActualWidth) >= x_pos) && ((x + privivan.ActualWidth) <= (x_pos + gaugeWidth)) && (y <= (y_pos + gaugeHeight)) && (y >= y_pos))
                        {
                            isIntersecting = true;
                        }

                        //3
                        if (x >= x_pos && x <= (x_pos + gaugeWidth) && ((y + privivan.ActualHeight) <= (y_pos + gaugeHeight)) && ((y + privivan.ActualHeight) >= y_pos))
                        {
                            isIntersecting = true;
                        }

                        //4
                        if (((x + privivan.ActualWidth) >= x_pos) && ((x + privivan.ActualWidth) <= (x_pos + gaugeWidth)) && (((y + privivan.ActualHeight) <= (y_pos + gaugeHeight)) && ((y + privivan.ActualHeight) >= y_pos)))
                        {
                            isIntersecting = true;
                        }

                        // One overlapping gauge rules out this spot. A clean pass over all gauges
                        // leaves isIntersecting false and breaks out of all three loops with x_pos
                        // and y_pos at the free spot.
                        if (isIntersecting) break;
                    }
                    if (!isIntersecting) break;
                }
                if (!isIntersecting) break;
            }
            #endregion

            if (!isIntersecting)
            {
                p.X = x_pos;
                // For example, a free spot found at (210, 0) places the gauge at (210, 50).
                p.Y = y_pos+50;
            }
            else
            {
                // Fallback: the offsets start at 0, so the first two fallbacks land at (20, 20)
                // and (40, 40).
                _lastAddedGaugeX = _lastAddedGaugeX + 20;
                _lastAddedGaugeY = _lastAddedGaugeY + 20;
                p.X = _lastAddedGaugeX;
                p.Y = _lastAddedGaugeY;
            }
            return p;
        }

        #endregion

        #region Gauge Style Dialog Handler

        /// <summary>
        /// Only drops the dialog reference, so the next edit click creates a new dialog.
        /// </summary>
        void _wndSelectGaugeStyle_GaugeStyleSelected(object sender, DealerDiagnosticSystem.UI.Windows.GaugeStyleDialogBox.SelectedGaugeStyleEventArgs e)
        {
            _wndSelectGaugeStyle = null;
        }

        #endregion

        #region List helper functions
        /// <summary>
        /// Opens the save dialog or brings the already visible one to the front. A reference to a
        /// window that is no longer visible is discarded and replaced.
        /// </summary>
        private void PresentSaveDialog()
        {
            if (this._wndSaveSet != null)
            {
                if (this._wndSaveSet.IsVisible)
                {
                    // Focus it and set it above others
                    this._wndSaveSet.Activate();

                    // This window is open and already has our control.
                    return;
                }
                else
                {
                    // The window must be gone by other means. Lose the reference.
                    this._wndSaveSet = null;
                }
            }

            // Create a window
            _wndSaveSet = new DealerDiagnosticSystem.UI.Windows.DataSetSaveDialogBox();

            // Attach any needed events
            _wndSaveSet.SaveDataSet += _wndSaveSet_SaveDataSet;

            _wndSaveSet.DefaultName = "";

            // Show the window
            _wndSaveSet.Show();
        }


        #region List buttons
        /// <summary>
        /// Same single-dialog pattern as PresentSaveDialog. The dialog is loaded with the current
        /// tab's collection before it is shown.
        /// </summary>
        private void btnAddListItem_Click(object sender, RoutedEventArgs e)
        {
            if (_wndAddItem != null)
            {
                if (_wndAddItem.IsVisible)
                {
                    _wndAddItem.Activate();
                    return;
                }
                else
                {
                    _wndAddItem = null;
                }
            }
            _wndAddItem = new DealerDiagnosticSystem.UI.Windows.DataItemAddDialogBox(AddToListOfOpenSingleDataItemWindows);
            _wndAddItem.AddDataItem += _wndAddItem_AddDataItem;
            if (TabControlSensorData.SelectedItem == tabItemList)
            {
                _wndAddItem.LoadList(App.TheTool.CurrentVehicleId, DataItemsObservedCollection);
            }
            if (TabControlSensorData.SelectedItem == tabItemMeters)
            {
                _wndAddItem.LoadMeters(App.TheTool.CurrentVehicleId, DataItemsMetersObservedCollection);
            }
            
            _wndAddItem.Show();
        }
        /// <summary>
        /// Acts only on the meters tab, where it opens the gauge style dialog, one at a time.
        /// </summary>
        private void btnEditListItem_Click(object sender, RoutedEventArgs e)
        {
            if (TabControlSensorData.SelectedItem == tabItemMeters)
            {
                //pick your gauge style
                if (_wndSelectGaugeStyle != null)
                {
                    if (_wndSelectGaugeStyle.IsVisible)
                    {
                        _wndSelectGaugeStyle.Activate();
                        return;
                    }
                    else
                    {
                        _wndSelectGaugeStyle = null;
                    }
                }
                _wndSelectGaugeStyle = new DealerDiagnosticSystem.UI.Windows.GaugeStyleDialogBox();
                _wndSelectGaugeStyle.SelectedGaugeStyle += _wndSelectGaugeStyle_GaugeStyleSelected;
                _wndSelectGaugeStyle.Show();
            }
        }
        /// <summary>
        /// Empties the current tab after marking the matching descriptors of every ECU inactive;
        /// the meters tab also clears the canvas.
        /// </summary>
        private void btnClearList_Click(object sender, RoutedEventArgs e)
        {
            if (TabControlSensorData.SelectedItem == tabItemList)
            {
                // Iterating a copy lets rows be removed from the collection inside the loop.
                foreach (DataItem item in new ArrayList(lstDataItems.Items))
                {
                    //unassign dataitem from ECU data items and remove it from observed collection
                    ArrayList allActiveEcus = App.TheTool.ECUs;
                    lock (allActiveEcus)
                    {
                        foreach (IECU ecu in allActiveEcus)
                        {
                            List<DataItemDescriptor> datitems = ecu.DataItems;
                            if (datitems != null)
                            {
                                foreach (DataItem di in DataItemsObservedCollection)
                                {
                                    DataItemDescriptor ddi = datitems.Find(f => f.Id == di.Id);
                                    if (ddi != null)
                                    {
                                        ddi.Active = false;
                                    }
                                }
                            }
                        }
                    }
                    DataItemsObservedCollection.Remove(item);
                }
            }
            if (TabControlSensorData.SelectedItem == tabItemMeters)
            {
                //unassign dataitem from ECU data items and remove it from observed collection
                ArrayList allActiveEcus = App.TheTool.ECUs;
                lock (allActiveEcus)
                {
                    foreach (IECU ecu in allActiveEcus)
                    {
                        List<DataItemDescriptor> datitems = ecu.DataItems;
                        if (datitems != null)
                        {
                            foreach (PRIVIVANGauge g in DataItemsMetersObservedCollection)
                            {
                                DataItemDescriptor item = datitems.Find(f => f.Id == g.Id);
                                if (item != null)
                                {
                                    item.Active = false;
                                }
                            }
                        }
                    }
                }
                DataItemsMetersObservedCollection.Clear();
                metersCanvas.Children.Clear();
            }
            ShowAddButton();
        }
        /// <summary>
        /// Removes the selected list rows or, on the meters tab, the one highlighted gauge.
        /// </summary>
        private void btnRemoveListItem_Click(object sender, RoutedEventArgs e)
        {
            if (TabControlSensorData.SelectedItem == tabItemList)
            {
                foreach (DataItem item in new ArrayList(lstDataItems.SelectedItems))
                {
                    //unassign dataitem from ECU data items and remove it from observed collection
                    ArrayList allActiveEcus = App.TheTool.ECUs;
                    lock (allActiveEcus)
                    {
                        foreach (IECU ecu in allActiveEcus)
                        {
                            List<DataItemDescriptor> datitems = ecu.DataItems;
                            if (datitems != null)
                            {
                                foreach (DataItem di in DataItemsObservedCollection)
                                {
                                    DataItemDescriptor ddi = datitems.Find(f => f.Id == di.Id);
                                    if (ddi != null)
                                    {
                                        ddi.Active = false;
                                    }
                                }
                            }
                        }
                    }
                    DataItemsObservedCollection.Remove(item);
                }
            }
            if (TabControlSensorData.SelectedItem == tabItemMeters)
            {
                PRIVIVANGauge highlighted = null;
                try
                {
                    // Single throws when no gauge or more than one is highlighted. The exception
                    // is swallowed and nothing is removed.
                    highlighted = DataItemsMetersObservedCollection.Single<PRIVIVANGauge>(g => g.GaugeHighlighted == true);
                }
                catch (Exception) { }
                if (highlighted != null)
                {
                    DataItemsMetersObservedCollection.Remove(highlighted);
                    metersCanvas.Children.Remove(highlighted);
                }
            }
            ShowAddButton();
        }
        private void btnSaveSet_Click(object sender, RoutedEventArgs e)
        {
            PresentSaveDialog();
        }
        /// <summary>
        /// Replaces both the list and the gauges with the database defaults for the connected ECUs
        /// at the current access level, laying the gauges out four to a row.
        /// </summary>
        private void LoadDefaultDataItemsCollection()
        {
            ArrayList allActiveEcus = new ArrayList();
            foreach (IECU ecu in App.TheTool.ECUs)
            {
                allActiveEcus.Add(ecu.ECUDBIdentifier);
            }
            DataItemsCollection dis = new DataItemsCollection(App.TheDataLayer.GetDefaultDataItemsForECUs(allActiveEcus, App.TheTool.AccessLevel));
            
            #region List Tab

            // Each AddDataItemDescriptorToObservedCollection call below also reruns ShowAddButton.
            this.DataItemsObservedCollection.Clear();

            foreach (DataItemDescriptor item in dis)
            {
                AddDataItemDescriptorToObservedCollection(item);
            }

            #endregion

            #region Meters Tab

            this.DataItemsMetersObservedCollection.Clear();
            this.metersCanvas.Children.Clear();

            double x = 0;
            double y = 0;
            double w = 200;
            double h = 200;
            int numPerRow = 4;
            int incremented_X = 0;
            int incremented_Y = 0;
            int incremented = 0;

            foreach (DataItemDescriptor item in dis)
            {
                DataItem dataitem = new DataItem(item.Id, item.NameTag, item.DefaultUnit, item, AddToListOfOpenSingleDataItemWindows);
                dataitem.txtName.Text = item.Name;
                dataitem.txtDescription.Text = item.Description;
                dataitem.txtValue.Text = item.Value;
                dataitem.txtUnit.Text = UnitsConversion.ConvertedUnitString(item.Id, item.DefaultUnit);

                // Gauges go into a grid of 210-pixel columns and 250-pixel rows offset by (10,
                // 50). The first gauge lands at (10, 50), the second at (220, 50), and the fifth
                // starts row two at (10, 300).
                incremented_X = incremented_X % numPerRow;
                x = (w + 10) * incremented_X + 10;
                y = (h + 50) * incremented_Y + 50;

                AddGaugeItem(dataitem, x, y, w, h);

                incremented_X++;
                incremented++;
                // The integer division already floors (for example 5 / 4 = 1), so the row only
                // advances after every fourth gauge.
                incremented_Y = (int)Math.Floor((double)(incremented / numPerRow));

            }

            #endregion

            ShowAddButton();
        }

        /// <summary>
        /// Shows the stored-data tab only when the engine ECU exists and supports stored data, then
        /// refills its rows from that ECU's HistoricalDataItems; otherwise the tab is collapsed.
        /// </summary>
        private void LoadHistoricalDataItemsCollection()
        {
            DealerDiagnosticSystem.Models.ECU.IECU eng_ecu = App.TheTool.EngineECU();
            if (eng_ecu != null && eng_ecu.SupportsHistoricalData())
            {
                this.tabItemEcuStoredData.Visibility = System.Windows.Visibility.Visible;

                // A null collection leaves the rows unchanged. A null stored-data list leaves them
                // emptied by the Clear.
                if (HistoricalDataItemsObservedCollection == null) return;
                HistoricalDataItemsObservedCollection.Clear();
                if (eng_ecu.HistoricalDataItems == null)
                {
                    return;
                }
                #region List Tab

                foreach (HistoricalDataItem item in eng_ecu.HistoricalDataItems)
                {
                    AddHistoricalDataItemDescriptorToObservedCollection(item);
                }
                foreach (HistoricalDataItem item in eng_ecu.HistoricalDataItems)
                {
                    DataItem dataitem = new DataItem(item.Id, item.NameTag, item.DefaultUnit, item, AddToListOfOpenSingleDataItemWindows);
                    dataitem.txtName.Text = item.Name;
                    dataitem.txtDescription.Text = item.Description;
                    dataitem.txtValue.Text = item.Value;
                    dataitem.txtUnit.Text = UnitsConversion.ConvertedUnitString(item.Id, item.DefaultUnit);
                }
                #endregion
            }
            else
            {
                this.tabItemEcuStoredData.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same single-dialog pattern. On the meters tab the dialog is created with "_gauges",
        /// otherwise with an empty string, matching the suffix the save handler appends.
        /// </summary>
        private void btnLoadSet_Click(object sender, RoutedEventArgs e)
        {
            if (_wndLoadSet != null)
            {
                if (_wndLoadSet.IsVisible)
                {
                    _wndLoadSet.Activate();
                    return;
                }
                else
                {
                    _wndLoadSet = null;
                }
            }
            if (TabControlSensorData.SelectedItem == tabItemMeters)
            {
                _wndLoadSet = new DealerDiagnosticSystem.UI.Windows.DataSetLoadDialogBox("_gauges");
            }
            else
            {
                _wndLoadSet = new DealerDiagnosticSystem.UI.Windows.DataSetLoadDialogBox("");
            }
            _wndLoadSet.LoadDataSet += _wndLoadSet_LoadDataSet;

            _wndLoadSet.Show();
        }
        #endregion

        #endregion

        /// <summary>
        /// Reloads the stored-data rows each time that tab is entered. Any change away from it
        /// returns early, so moving from it straight to another tab does nothing here.
        /// </summary>
        private void TabControlSensorData_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.RemovedItems.Count > 0 && e.RemovedItems[0].Equals(this.tabItemEcuStoredData))
            {
                return;
            }
            if (e.AddedItems.Count > 0)
            {
                if (e.AddedItems[0].Equals(this.tabItemEcuStoredData))
                {
                    LoadHistoricalDataItemsCollection(); //prepare to show what we have
                }
            }
        }

        /// <summary>
        /// Reads a numeric database field for the descriptor's id. value is 0 and the result is
        /// false when the field is blank, not a number, or the lookup throws.
        /// </summary>
        private bool ParseDatabaseField(string fieldname,DataItemDescriptor item,out double value)
        {
            try
            {
                value = 0;
                string val = App.TheDataLayer.GetFieldForDataItem(fieldname, item.Id);
                if (val != "")
                {
                    bool ok = Double.TryParse(val, out value);
                    return ok;
                }
                return false;
            }
            catch (Exception)
            {
                value = 0;
                return false;
            }
        }

        /// <summary>
        /// Returns the live descriptor from the first ECU that has the id, skipping ECUs with no
        /// list, and falls back to NullDataItem.
        /// </summary>
        private DataItemDescriptor GetDataItemDescriptor(int itemId)
        {
            DataItemDescriptor item = null;
            ArrayList allActiveEcus = App.TheTool.ECUs;
            lock (allActiveEcus)
            {
                foreach (IECU ecu in allActiveEcus)
                {
                    List<DataItemDescriptor> datitems = ecu.DataItems;
                    if (datitems == null)
                    {
                        continue;
                    }
                    item = datitems.Find(f => f.Id == itemId);
                    if (item != null)
                    {
                        break;
                    }
                }
            }
            return item ?? NullDataItem;
        }

        /// <summary>
        /// Assigns an item to a chart slot: titles the series, sets the axis to the database range
        /// padded by 5 on each side, clears old points, reinstalls the zoom and records the item in
        /// ActiveChartDataItems. With MaxValue 120 and MinValue 0 the axis runs from -5 to 125;
        /// missing fields give -5 to 5.
        /// </summary>
        private void AddChartItem(int graphIndex, ChartDataItem item)
        {
            // Update the minimum and maximum values to show on the Y-Axis for
            // the associated graph given minimum and maximum information.
            double tempMax;
            ParseDatabaseField("MaxValue", item.Descriptor, out tempMax);

            double tempMin;
            ParseDatabaseField("MinValue", item.Descriptor, out tempMin);

            this._graphs[graphIndex].Series.DataSeries.Title = item.Descriptor.Name;
            this._graphs[graphIndex].Axis.Range.Minimum = tempMin - 5;
            this._graphs[graphIndex].Axis.Range.Maximum = tempMax + 5;
            this._graphs[graphIndex].MaxRange = tempMax;
            this._graphs[graphIndex].MinRange = tempMin;
            this._graphs[graphIndex].DataSeries.Clear();
            this._graphs[graphIndex].UnplottedPoints.Clear();

            InitChartZoom(true);

            item.GraphIndex = graphIndex;
            this.ActiveChartDataItems[graphIndex] = item;
        }

        /// <summary>
        /// Puts the placeholder back in all four slots and rebuilds each legend. It reads
        /// _graphs[0] to [3], so UserControl_Loaded must have run first.
        /// </summary>
        public void ClearAllGraphSeries()
        {
            for (int i = 0; i < NumberOfGraphsAvailable; i++)
            {
                this._graphs[i].Series.LegendItemTemplate = CreateLegendItemTemplate(i);
                this.AddChartItem(i, new ChartDataItem(null, this.NullDataItem));
            }
        }
        /// <summary>
        /// The legend template is rebuilt after the slot is stored, so its new bindings read the
        /// new ActiveChartDataItems entry; the dictionary itself raises no change notification.
        /// </summary>
        public void SetSeriesDataItem(int index, ChartDataItem item)
        {
            this.AddChartItem(index, item);
            this._graphs[index].Series.LegendItemTemplate = CreateLegendItemTemplate(index);
        }

        /// <summary>
        /// Loads the embedded legend XAML and binds it to one slot by replacing $PATH$ with
        /// ActiveChartDataItems[index] and $FPATH$ with GraphSeriesColor[index]. For example, index
        /// 2 gives ActiveChartDataItems[2] and GraphSeriesColor[2]. The bytes are decoded as ASCII.
        /// </summary>
        private ControlTemplate CreateLegendItemTemplate(int index)
        {
            System.IO.Stream xamlStream = this.GetType().Assembly.GetManifestResourceStream(
                "DealerDiagnosticSystem.Resources.LegendItemControlTemplate.xaml");
            Byte[] buffer = new Byte[xamlStream.Length];
            xamlStream.Read(buffer, 0, buffer.Length);

            // We replace some strings in this template with properties in our DataContext.
            object res =
                System.Windows.Markup.XamlReader.Load(
                    System.Xml.XmlReader.Create(
                        new System.IO.StringReader(
                            System.Text.Encoding.ASCII.GetString(buffer).Replace(
                                "$PATH$",
                                "ActiveChartDataItems[" + index + "]")
                            .Replace(
                                "$FPATH$",
                                "GraphSeriesColor[" + index + "]")
                        )
                )
            );
            return (ControlTemplate)res;
        }

        /// <summary>
        /// Adds the current unit-converted reading at now, drops points older than 30 seconds, then
        /// moves the buffered points into the series. The removal counts the old points and removes
        /// that many from the front, which relies on the series being in time order; at t = 40 s
        /// the cutoff is t = 10 s.
        /// </summary>
        private void UpdateGraphSeries(ChartDataItem dataitem, DateTime now, int currentTickCount)
        {
            DataItemGraphInfo<DateTime, double> di =
                _graphs[dataitem.GraphIndex];
            double point = (double)(double)this.UnitsConvertedValue(dataitem.Descriptor);
            di.UnplottedPoints.Add(new DataPoint<DateTime, double>(now, point));
            DateTime minDate = now.AddSeconds(-GraphAvailableTimeRangeSec);
            int numToRemove = di.DataSeries.Where(f => f.X < minDate).Count();
            for (int i = 0; i < numToRemove; i++)
            {
                di.DataSeries.RemoveAt(0);
            }

            // Nothing in this class sets _graphOnlyRenderLastPlot, so it keeps its default false
            // and every buffered point is added.
            if (!this._graphOnlyRenderLastPlot)
            {
                di.DataSeries.AddRange(di.UnplottedPoints);
            }
            else
            {
                di.DataSeries.Add(di.UnplottedPoints.Last());

            }
            di.UnplottedPoints.Clear();
        }

        /// <summary>
        /// Does nothing while the chart is paused, so neither points nor the time axis move.
        /// Otherwise each slot gets a point at the same timestamp, and the X axis shows the last 10
        /// seconds with its zoom scale reset to 1.
        /// </summary>
        private void UpdateGraph(IList<ChartDataItem> dataitems)
        {
            if (CurrentGraphState.Running)
            {
                DateTime now = DateTime.Now;
                int tickCount = Environment.TickCount;
                foreach (ChartDataItem item in dataitems)
                {
                    UpdateGraphSeries(item, now,tickCount);
                    if (Math.Abs(tickCount - _lastGraphUpdateTick) > _graphUpdateSpeedMS)
                    {
                        _lastGraphUpdateTick = Environment.TickCount;
                    }
                }
                // Skipped when the chart has no X axis.
                if (dataItemChart.XAxis != null)
                {
                    dataItemChart.XAxis.Range.Minimum = now.AddSeconds(-GraphVisibleTimeUnitsSec);
                    dataItemChart.XAxis.Range.Maximum = now;
                    dataItemChart.XAxis.Zoom.Scale = 1.0;
                }
            }
        }

        /// <summary>
        /// A null selection is ignored, leaving the slot as it was.
        /// </summary>
        private void OnGraphSeriesAddCommand(SelectedChartItemChangedArg item)
        {
            if (item.Selected != null)
            {
                this.AddChartItem(item.ChartIndex, item.Selected);
            }
        }

        /// <summary>
        /// Cycles through the eight colours by the chart's current series count. Right after the
        /// series list is cleared, the four graphs take colours 0 to 3.
        /// </summary>
        private Color GetNextGraphLineColor()
        {
            return GraphLineColors[dataItemChart.Series.Count % GraphLineColors.Length];
        }

        /// <summary>
        /// Rebuilds the chart pick list: the placeholder first, then one entry per database item of
        /// the connected ECUs. Each entry carries its ECU icon and the live descriptor when an ECU
        /// has it. With no ECUs, only the placeholder is offered.
        /// </summary>
        private void RefreshDataItemsAvailableCharts()
        {
            this.AvailableChartDataItems = new ObservableCollection<ChartDataItem>();
            // The placeholder goes first in every rebuild, before the ECU check.
            this.AvailableChartDataItems.Add(new ChartDataItem(null, this.NullDataItem));
            if (App.TheTool.ECUs.Count < 1)
            {
                return;
            }

            ArrayList allActiveEcus = new ArrayList();
            foreach (DealerDiagnosticSystem.Models.ECU.IECU ecu in App.TheTool.ECUs)
            {
                allActiveEcus.Add(ecu.ECUDBIdentifier);
            }
            DataItemsCollection di =
                new DataItemsCollection(
                    App.TheDataLayer.GetAllDataItemsForECUs(allActiveEcus, App.TheTool.AccessLevel));
            foreach (DataItemDescriptor item in di)
            {
                string imgName = App.TheDataLayer.GetECUIconFromDataItemId(item.Id);
                Uri imgUri = null;
                if (imgName != null)
                {
                    imgUri = new Uri(imgName, UriKind.Relative);
                }
                ChartDataItem chartItem = new ChartDataItem(imgUri, GetDataItemDescriptor(item.Id));
                if (!this.ActiveChartDataItems.Values.Contains(chartItem) ||
                    chartItem.Descriptor == this.NullDataItem)
                {
                    this.AvailableChartDataItems.Add(chartItem);
                }
            }
        }

        /// <summary>
        /// Installs a Y-only zoom behaviour tagged "Zoom" so GetChartBehavior can find it again.
        /// With reinit, the previously tagged one is removed first.
        /// </summary>
        private void InitChartZoom(bool reinit = false)
        {
            // Remove the old zoom if we're re-initializing
            if (reinit)
            {
                var zoom = this.GetChartBehavior<ZoomBehaviour>("Zoom");
                (this.dataItemChart.Behaviour as BehaviourManager).Behaviours.Remove(zoom);
            }

            var ZoomBehaviorV2 = new ZoomBehaviour();
            ZoomBehaviorV2.Tag = "Zoom";
            ZoomBehaviorV2.YZoomEnabled = true;
            ZoomBehaviorV2.XZoomEnabled = false;
            ZoomBehaviorV2.RestrictZoomOutToInitialRange = false;
            (this.dataItemChart.Behaviour as BehaviourManager).Behaviours.Add(ZoomBehaviorV2);
        }

        /// <summary>
        /// Creates one line series with its own Y axis and colour and adds it to the chart. The
        /// series tag and legend index take _nextGraphIndex, which is then advanced. Axes fill the
        /// primary slot, then the secondary, then alternate between the extra primary and extra
        /// secondary lists, so graphs 0 to 3 land on primary, secondary, extra primary and extra
        /// secondary.
        /// </summary>
        private DataItemGraphInfo<DateTime, double> CreateGraph()
        {
            DataSeries<DateTime, double> ds = new DataSeries<DateTime, double>();

            SolidColorBrush seriesBrush = new SolidColorBrush(GetNextGraphLineColor());

            //This links the display of points to the single setting throughout all graphs.
            var showPointsBinding = new System.Windows.Data.Binding("ShowChartPoints");
            showPointsBinding.Source = this;
            showPointsBinding.Mode = System.Windows.Data.BindingMode.TwoWay;

            //Make our titles empty.
            ds.Title = string.Empty;

            LineSeries series = new LineSeries();
            series.LegendItemTemplate = CreateLegendItemTemplate(this._nextGraphIndex);
            series.ShowPoints = true;
            series.DataSeries = ds;
            series.Tag = this._nextGraphIndex++;
            series.LineStroke = seriesBrush;
            series.PointFill = seriesBrush;
            series.LineStrokeThickness = 2;
            // The binding set here replaces the ShowPoints = true value assigned above.
            series.SetBinding(LineSeries.ShowPointsProperty, showPointsBinding);

            LinearAxis axis = new LinearAxis();
            axis.Foreground = seriesBrush;
            // The axis starts at -5 to 5 until AddChartItem applies the item's range.
            axis.Range = new DoubleRange();
            axis.Range.Maximum = 5;
            axis.Range.Minimum = -5;
            axis.Zoom = new Zoom();
            axis.Zoom.Scale = 1.0;
            axis.Zoom.Offset = 0;

            if (dataItemChart.YAxis == null)
            {
                dataItemChart.YAxis = axis;
            }
            else if (dataItemChart.SecondaryYAxis == null)
            {
                dataItemChart.SecondaryYAxis = axis;
            }
            else if ((dataItemChart.AdditionalPrimaryYAxes.Count +
                dataItemChart.AdditionalSecondaryYAxes.Count) % 2 == 0)
            {
                dataItemChart.AdditionalPrimaryYAxes.Add(axis);
            }
            else
            {
                dataItemChart.AdditionalSecondaryYAxes.Add(axis);
            }

            series.YAxis = axis;
            dataItemChart.Series.Add(series);

            // MinRange and MaxRange start at 0 and are set by AddChartItem.
            return new DataItemGraphInfo<DateTime, double>(series, 0, 0, axis);
        }

        /// <summary>
        /// Enables or disables the chart behavior registered with the given name (its Tag).
        /// </summary>
        private void SetGraphBehaviorEnabled(string name, bool enabled)
        {
            (from i in
                 from j in (this.dataItemChart.Behaviour as BehaviourManager).Behaviours.Cast<BehaviourBase>()
                 where (string)j.Tag == name
                 select j
             select i).First().IsEnabled = enabled;
        }

        /// <summary>
        /// Returns the chart behavior registered with the given name (its Tag), or null.
        /// </summary>
        private T GetChartBehavior<T>(string name) where T : BehaviourBase
        {
            // Returns null when no behaviour with that tag is of type T.
            return (from j in (this.dataItemChart.Behaviour as BehaviourManager).Behaviours.Cast<BehaviourBase>()
                    where (string)j.Tag == name
                    select j).OfType<T>().FirstOrDefault();
        }

		/// <summary>
		/// Same detail-panel toggle as lstDataItems_PreviewMouseLeftButtonDown, for stored-data
		/// rows.
		/// </summary>
		private void lstEcuStoredData_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

            if (sender is ListBoxItem)
            {
                if (e.Handled == false)
                {
                    ListBoxItem item = sender as ListBoxItem;
                    item.IsSelected = true;
                    _selectedDataItem = item.Content as DealerDiagnosticSystem.DataItem;
                    if (_selectedDataItem != null)
                    {
                        if (_selectedDataItem.panelSecondRow.Visibility.Equals(Visibility.Visible))
                        {
                            _selectedDataItem.panelSecondRow.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            _selectedDataItem.panelSecondRow.Visibility = Visibility.Visible;
                        }

                    }
                }
            }

        }

    }
}
