/*
 * A themed tile for one data item that keeps its id, name tag, default unit and descriptor object,
 * and offers two click actions. Clicking the fullscreen image opens a maximized, topmost window
 * for the descriptor and passes it to the callback given at construction. Clicking the chart image
 * clears the main window's sensor-data charts, plots this item as series 0 if a chart entry with
 * the same id exists, and selects the charts tab. Both actions collapse the second row and mark
 * the event handled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;

namespace DealerDiagnosticSystem
{
    public partial class DataItem : UserControl
    {
        private int _id;
        private String _nametag;
        private String _defaultUnit;
        /// <summary>
        /// Must be a DataItemDescriptor at run time, because the fullscreen handler casts it and
        /// the cast throws otherwise.
        /// </summary>
        private DataItemBase _did;

        public int Id
        {
            get { return _id; }
        }

        public String NameTag
        {
            get { return _nametag; }
        }

        public String DefaultUnit
        {
            get { return _defaultUnit; }
        }

        public delegate void AddToListOfOpenSingleDataItemWindowsDelegate(SingleDataItemWindow singledataitemwindow);

        public event AddToListOfOpenSingleDataItemWindowsDelegate AddToListOfOpenSingleDataItemWindows;

        public DataItem(int id, String nametag, String defaultunit, DataItemBase did, AddToListOfOpenSingleDataItemWindowsDelegate addtolist)
        {
            _did = did;
            _id = id;
            _nametag = nametag;
            _defaultUnit = defaultunit;

            // The callback must be non-null, since the fullscreen click invokes it without a
            // check.
            AddToListOfOpenSingleDataItemWindows = addtolist;

            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();
        }

        private void fullscreenImage_PreviewMouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            SingleDataItemWindow singleWindow = new SingleDataItemWindow((DataItemDescriptor)_did);
            singleWindow.WindowState = WindowState.Maximized;
            singleWindow.Topmost = true;
            // The callback gets the window before Show, so the caller can track it from the start.
            AddToListOfOpenSingleDataItemWindows(singleWindow);
            singleWindow.Show();
            panelSecondRow.Visibility = Visibility.Collapsed;
            e.Handled = true;
        }

        private void chartImage_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            PageSensorData.ChartDataItem found = null;

            // Linear search by descriptor Id; the first match wins.
            foreach (PageSensorData.ChartDataItem i in App.TheMainWindow.Page_SensorData.AvailableChartDataItems)
            {
                if (i.Descriptor.Id == Id)
                {
                    found = i;
                    break;
                }
            }

            // Series are cleared even when nothing matched, so the charts tab then opens empty.
            App.TheMainWindow.Page_SensorData.ClearAllGraphSeries();

            if (found != null)
                App.TheMainWindow.Page_SensorData.SetSeriesDataItem(0, found);

            App.TheMainWindow.Page_SensorData.tabItemCharts.IsSelected = true;

            panelSecondRow.Visibility = Visibility.Collapsed;
            e.Handled = true;
        }
    }
}
