/*
 * Shows a data log as chart lines with a time slider, and runs the dialogs that search, crop, save
 * and mark it. LoadFile reads the file and resets the view to its whole span. AddItems then builds
 * each item's full series from the log rows, plus a copy filtered to the view, and one LineSeries
 * per item. An item's index in _items is its color, its list position and its chart series index,
 * and RefreshView relies on that. Times are DateTime ticks built from the rows' milliseconds,
 * shared by the slider, the crop span and the mark positions. Dialogs are modeless and tracked in
 * _dialogs, so leaving the page or loading another file closes them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DealerDiagnosticSystem.Models.Application;
using DealerDiagnosticSystem.Models.ECU;
using DealerDiagnosticSystem.UI.Windows;
using Visiblox.Charts;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// The Logs page: shows a data log file (DataLogFile) as one chart line per data item (at most
    /// six), with the value of each at the slider's time. It hosts the data-logging dialogs: add
    /// items, search a value, crop the view, save a cropped file, and marks (notes kept in the
    /// file's comments as "[time]note"). In logging mode it lists the device's trips, opens one
    /// (saved as a CLG file first) and erases them all.
    /// </summary>
    public partial class PageLogs : UserControl
    {
        /// <summary>
        /// The slider label and the mark keys use this format, so a mark is found again only when
        /// its key equals the slider time formatted this way. ShowMarks parses keys with the
        /// matching TimeSpan pattern, so marks line up with the slider while times stay under 24
        /// hours.
        /// </summary>
        private const string TimeFormat = "HH:mm:ss.fff";

        /// <summary>
        /// Six colors cap the number of shown items, and an item's index picks its color.
        /// </summary>
        private static readonly Color[] LineColors = new Color[] {
            Color.FromRgb(255, 0, 0), Color.FromRgb(140, 140, 255), Color.FromRgb(0, 190, 0),
            Color.FromRgb(255, 140, 0), Color.FromRgb(255, 0, 255), Color.FromRgb(0, 190, 190) };

        private string _filename;
        private DataLogFile _logFile;
        /// <summary>
        /// Kept in the same order as the chart series and the list entries before the add entry.
        /// </summary>
        private List<DataLoggerDataItem> _items = new List<DataLoggerDataItem>();
        /// <summary>
        /// The viewed span in 100 ns ticks. The chart filter, the slider range and the mark
        /// positions all use this span and _viewEnd.
        /// </summary>
        private long _viewStart;
        private long _viewEnd;
        /// <summary>
        /// The last search is kept to prefill the next search dialog.
        /// </summary>
        private string _lastSearchValue = "";
        private string _lastSearchRelation = "";
        private int _lastSearchDataItemId;
        /// <summary>
        /// Open modeless dialogs; each removes itself on Closed.
        /// </summary>
        private List<Window> _dialogs = new List<Window>();

        public PageLogs()
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            // Marks are placed by the canvas width, so they are redrawn on every resize.
            cnvMarks.SizeChanged += (s, e) => ShowMarks();
        }

        public void StartLogs()
        {
            EnableButtons();
        }

        /// <summary>
        /// Called when the page is left: the open dialogs close; the file stays shown.
        /// </summary>
        public void StopLogs()
        {
            // The loop runs over a copy because closing a dialog removes it from _dialogs through
            // its Closed handler. Changing the list while iterating it directly would throw.
            foreach (Window w in _dialogs.ToArray())
            {
                w.Close();
            }
            _dialogs.Clear();
        }

        private void EnableButtons()
        {
            // Only the file buttons depend on a loaded file. Open trip needs at least one listed
            // trip.
            bool loaded = _logFile != null;
            btnSearch.IsEnabled = loaded;
            btnCropView.IsEnabled = loaded;
            btnCropSave.IsEnabled = loaded;
            btnMark.IsEnabled = loaded;
            sldPosition.IsEnabled = loaded;
            btnOpenTrip.IsEnabled = cmbTrips.Items.Count > 0;
        }

        private void ShowDialog(Window w)
        {
            _dialogs.Add(w);
            // The owner keeps the dialog over the main window. Show returns at once, so the page
            // stays usable.
            w.Closed += (s, e) => _dialogs.Remove(w);
            w.Owner = Window.GetWindow(this);
            w.Show();
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "Data Logs|*.CSV;*.CLG|All|*.*";
            // ShowDialog returns a nullable bool; cancel or null both stop here.
            if (dialog.ShowDialog() != true)
                return;
            OpenFile(dialog.FileName);
        }

        private void OpenFile(string filename)
        {
            try
            {
                // If the DataLogFile constructor throws, _logFile and _filename keep the previous
                // file. The dialogs are already closed by then.
                LoadFile(filename);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Could not load the data log " + filename, ex);
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        /// <summary>
        /// Reads the list of trips stored on the device into the trip box.
        /// </summary>
        private void btnTrips_Click(object sender, RoutedEventArgs e)
        {
            cmbTrips.Items.Clear();
            // The device is switched to command log mode before it is asked for trips, as it is
            // before erasing.
            App.TheTool.SetLogMode(Tool.LogMode.Command);
            List<TripInfo> trips = new DeviceDataLogReader().GetTripList();
            // Null means the read failed. An empty list just leaves the box empty with nothing
            // selected.
            if (trips == null)
            {
                PRIVIVANMessageBox.Show("Could not read the trip list from the device.", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
            else
            {
                for (int i = 0; i < trips.Count; i++)
                {
                    // Entries are named by position, and the Tag keeps the TripInfo that
                    // btnOpenTrip_Click passes to SaveTrip.
                    cmbTrips.Items.Add(new ComboBoxItem { Content = "Trip " + (i + 1), Tag = trips[i] });
                }
                cmbTrips.SelectedIndex = trips.Count > 0 ? 0 : -1;
            }
            EnableButtons();
        }

        /// <summary>
        /// Saves the chosen trip as a CLG file, then shows that file.
        /// </summary>
        private void btnOpenTrip_Click(object sender, RoutedEventArgs e)
        {
            ComboBoxItem trip = cmbTrips.SelectedItem as ComboBoxItem;
            if (trip == null)
                return;
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.DefaultExt = ".CLG";
            dialog.Filter = "Data Logs|*.CLG";
            if (dialog.ShowDialog() != true)
                return;
            string filename = dialog.FileName;
            // lblNoData doubles as the progress label while the trip is saved.
            lblNoData.Content = "0%";
            lblNoData.Visibility = Visibility.Visible;
            // Each progress report is handed to the UI thread through the Dispatcher before the
            // label is touched. Only a report of 100 hides the label and opens the saved file.
            new DeviceDataLogReader().SaveTrip((TripInfo)trip.Tag, DeviceDataLogReader.OutputFormat.CLG, filename, (o, args) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    lblNoData.Content = args.ProgressPercentage + "%";
                    if (args.ProgressPercentage < 100)
                        return;
                    lblNoData.Visibility = Visibility.Hidden;
                    OpenFile(filename);
                }));
            });
        }

        private void btnEraseTrips_Click(object sender, RoutedEventArgs e)
        {
            // Any answer other than Yes cancels the erase.
            if (PRIVIVANMessageBox.Show("This will erase all stored logs. Are you sure?", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.No, false) != PRIVIVANMessageBox.PRIVIVANMessageBoxResult.Yes)
                return;
            try
            {
                App.TheTool.SetLogMode(Tool.LogMode.Command);
                new DeviceDataLogReader().EraseAllTrips();
                // The trip box is emptied on success, which disables Open trip.
                cmbTrips.Items.Clear();
                EnableButtons();
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Could not erase the trips.", ex);
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void LoadFile(string filename)
        {
            // Dialogs tied to the previous file are closed before anything is replaced.
            StopLogs();
            _logFile = new DataLogFile(filename);
            _filename = filename;
            _viewStart = _logFile.MinTicks;
            _viewEnd = _logFile.MaxTicks;
            _items.Clear();
            lstDataItems.Items.Clear();
            // Items, list entries and chart series are cleared together so their indices stay
            // aligned.
            logChart.Series.Clear();

            // The items chosen last time are kept in the file; a new file shows its first six.
            int[] ids = _logFile.DisplayItems;
            if (ids.Length == 0)
                ids = _logFile.DataItemIds.Take(6).ToArray();
            // The ids already come from the file or its defaults, so nothing is written back.
            AddItems(ids, false);
            // The add entry stays last, because AddItems inserts each new item at its own index
            // ahead of it.
            lstDataItems.Items.Add(new DataLoggerDataItemAdd());

            sldPosition.Minimum = _viewStart;
            sldPosition.Maximum = _viewEnd;
            sldPosition.Value = _viewStart;
            ShowMarks();
            EnableButtons();
        }

        private void AddItems(IEnumerable<int> ids, bool keepInFile)
        {
            // English units unless the Units setting reads "metric" in any case. This picks
            // EnglishValue or DataValue and the matching unit text.
            bool english = !Properties.Settings.Default["Units"].ToString().ToLower().Equals("metric");
            foreach (DataItemDescriptor descriptor in new DataItemsCollection(ids.ToList()))
            {
                // Items past six, or already shown, are skipped without notice, so the chart never
                // has repeats or more lines than colors.
                if (_items.Count >= LineColors.Length || _items.Any(i => i.Id == descriptor.Id))
                    continue;
                int index = _items.Count;
                Brush brush = new SolidColorBrush(LineColors[index]);
                DataSeries<DateTime, double> full = new DataSeries<DateTime, double>();
                foreach (DataLogItem logItem in _logFile.DataLogItems)
                {
                    double value;
                    // Only this item's rows whose text parses as an invariant-culture number
                    // become points; other rows are left out.
                    if (logItem.DataItemId == descriptor.Id &&
                        Double.TryParse(english ? logItem.EnglishValue : logItem.DataValue, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        // Milliseconds times 10,000 gives ticks; for example, 1,500 ms is
                        // 15,000,000 ticks, shown as 00:00:01.500.
                        full.Add(new DataPoint<DateTime, double>(new DateTime(logItem.Milliseconds * 10000L), value));
                    }
                }
                DataLoggerDataItem item = new DataLoggerDataItem(descriptor.Id, descriptor.Name, english ? UnitsConversion.ConvertedUnitString(descriptor.Id, descriptor.DefaultUnit) : descriptor.DefaultUnit, index, brush);
                item.FullGraph = full;
                // FullGraph is kept so a new crop can refilter without reading the file again.
                item.Graph = ViewOf(full);
                _items.Add(item);
                lstDataItems.Items.Insert(index, item);

                LineSeries series = new LineSeries();
                series.DataSeries = item.Graph;
                series.LineStroke = brush;
                series.Tag = index;
                logChart.Series.Add(series);
            }
            // The file keeps the shown items for the next time it is opened.
            if (keepInFile)
                _logFile.DisplayItems = _items.Select(i => i.Id).ToArray();
        }

        /// <summary>
        /// The points of a full series that lie in the viewed span.
        /// </summary>
        private DataSeries<DateTime, double> ViewOf(DataSeries<DateTime, double> full)
        {
            DataSeries<DateTime, double> view = new DataSeries<DateTime, double>();
            foreach (DataPoint<DateTime, double> point in full)
            {
                // Both ends of the view are inclusive.
                if (point.X.Ticks >= _viewStart && point.X.Ticks <= _viewEnd)
                    view.Add(point);
            }
            return view;
        }

        private void RefreshView()
        {
            foreach (DataLoggerDataItem item in _items)
            {
                item.Graph = ViewOf(item.FullGraph);
                // Series are looked up by SeriesIndex, which matches their position because series
                // are added in _items order and only cleared all at once.
                logChart.Series[item.SeriesIndex].DataSeries = item.Graph;
            }
            // The slider coerces its Value into the new range, which also updates the label and
            // values.
            sldPosition.Minimum = _viewStart;
            sldPosition.Maximum = _viewEnd;
            ShowMarks();
        }

        private void sldPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider's double becomes ticks, and each item shows its value at that time.
            long ticks = (long)sldPosition.Value;
            lblPosition.Content = new DateTime(ticks).ToString(TimeFormat);
            foreach (DataLoggerDataItem item in _items)
            {
                item.txtValue.Content = item.ValueForTick(ticks);
            }
        }

        private void lstDataItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the add entry opens the dialog. Clearing the selection lets it be chosen again,
            // since reselecting a selected entry raises no event.
            if (!(lstDataItems.SelectedItem is DataLoggerDataItemAdd))
                return;
            lstDataItems.SelectedItem = null;
            DataLoggerItemAddDialogBox dialog = new DataLoggerItemAddDialogBox();
            // The dialog gets every item id in the file and the items already shown.
            dialog.LoadList(_logFile.DataItemIds, _items);
            dialog.AddDataItems += (s, args) =>
            {
                // keepInFile is true, so the new choice is stored in the file's DisplayItems.
                AddItems(args.DataItemsToAdd.Select(d => d.Id), true);
                dialog.Close();
            };
            ShowDialog(dialog);
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            DataLoggerSearchDialogBox dialog = new DataLoggerSearchDialogBox(_items, _lastSearchValue, _lastSearchRelation, _lastSearchDataItemId);
            dialog.SearchForValue += OnSearchForValue;
            ShowDialog(dialog);
        }

        /// <summary>
        /// Moves the slider to the next (or previous) time whose value of the item stands in the
        /// chosen relation to the searched value.
        /// </summary>
        private void OnSearchForValue(object sender, DataLoggerSearchDialogBox.SearchLogEventArgs e)
        {
            _lastSearchValue = e.SearchValue;
            _lastSearchRelation = e.Relation;
            _lastSearchDataItemId = e.DataItemId;
            double target;
            DataLoggerDataItem item = _items.FirstOrDefault(i => i.Id == e.DataItemId);
            // An item no longer shown, or a value not a number in the current culture, gets the
            // message. File values, by contrast, were parsed in the invariant culture.
            if (item == null || !Double.TryParse(e.SearchValue, NumberStyles.Float, CultureInfo.CurrentCulture, out target))
            {
                PRIVIVANMessageBox.Show(Properties.Resources.NotAValidSearchTerm, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                return;
            }
            // The search starts strictly after or before the slider's time, so repeating it moves
            // to the next match.
            long now = (long)sldPosition.Value;
            // Only points in the viewed span are searched. Backward searches are reversed so the
            // nearest earlier point is checked first.
            IEnumerable<DataPoint<DateTime, double>> points = e.Forward ?
                item.Graph.Where(p => p.X.Ticks > now) :
                item.Graph.Where(p => p.X.Ticks < now).Reverse();
            foreach (DataPoint<DateTime, double> point in points)
            {
                // Only ">", "<" and "=" match, and "=" needs exact equality. With no match the
                // slider stays put and no message is shown.
                if ((e.Relation == ">" && point.Y > target) || (e.Relation == "<" && point.Y < target) || (e.Relation == "=" && point.Y == target))
                {
                    sldPosition.Value = point.X.Ticks;
                    return;
                }
            }
        }

        private void btnCropView_Click(object sender, RoutedEventArgs e)
        {
            // The dialog gets the whole file span to choose from and the current view as its
            // start.
            DataLoggerCropViewDialogBox dialog = new DataLoggerCropViewDialogBox(_logFile.MinTicks, _logFile.MaxTicks, _viewStart, _viewEnd);
            dialog.ViewCroppedFile += (s, args) =>
            {
                _viewStart = args.StartTicks;
                _viewEnd = args.EndTicks;
                RefreshView();
            };
            ShowDialog(dialog);
        }

        private void btnCropSave_Click(object sender, RoutedEventArgs e)
        {
            DataLoggerCropSaveDialogBox dialog = new DataLoggerCropSaveDialogBox(_viewStart, _viewEnd);
            dialog.DefaultName = Path.GetFileNameWithoutExtension(_filename) + "_cropped";
            dialog.CreateCroppedFile += (s, args) =>
            {
                // Either the shown items or every item in the file are saved.
                int[] ids = args.OnlyDisplayedDataItems ? _items.Select(i => i.Id).ToArray() : _logFile.DataItemIds.ToArray();
                string name = args.DataFileName;
                // A name without an extension takes the open file's, for example "trip_cropped"
                // plus ".CLG". The file is saved beside the open file.
                if (Path.GetExtension(name).Length == 0)
                    name += Path.GetExtension(_filename);
                string path = Path.Combine(Path.GetDirectoryName(_filename), name);
                // Declining the overwrite returns early and leaves the dialog open.
                if (File.Exists(path) && PRIVIVANMessageBox.Show(Properties.Resources.FileExistsOverwrite, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.No, false) != PRIVIVANMessageBox.PRIVIVANMessageBoxResult.Yes)
                    return;
                _logFile.SaveCropped(ids, args.StartTicks, args.EndTicks, path);
                dialog.Close();
            };
            ShowDialog(dialog);
        }

        private void btnMark_Click(object sender, RoutedEventArgs e)
        {
            List<KeyValuePair<string, string>> marks = Marks();
            // A mark at exactly this millisecond is edited. Otherwise a new one gets the next id,
            // marks.Count.
            string location = new DateTime((long)sldPosition.Value).ToString(TimeFormat);
            int index = marks.FindIndex(m => m.Key == location);
            OpenMark(index >= 0 ? index : marks.Count, location, index >= 0 ? marks[index].Value : "");
        }

        private void OpenMark(int markid, string location, string notes)
        {
            DataLoggerMarkDialogBox dialog = new DataLoggerMarkDialogBox(markid, location, notes);
            dialog.SaveMarkNotes += (s, args) =>
            {
                // Delete removes the mark by its time; otherwise the notes are saved under that
                // time.
                if (args.Delete)
                    _logFile.RemoveMarker(args.Location);
                else
                    _logFile.AddMarker(args.Location, args.Notes);
                ShowMarks();
            };
            ShowDialog(dialog);
        }

        /// <summary>
        /// The marks of the file, as (time, note), from its "[time]note" comment lines.
        /// </summary>
        private List<KeyValuePair<string, string>> Marks()
        {
            List<KeyValuePair<string, string>> marks = new List<KeyValuePair<string, string>>();
            // Only lines starting with '[' and holding a ']' count. For example,
            // "[00:01:02.500]Misfire" gives ("00:01:02.500", "Misfire").
            foreach (string line in _logFile.Comments.Split('\n'))
            {
                int end = line.IndexOf(']');
                if (line.StartsWith("[") && end > 0)
                    marks.Add(new KeyValuePair<string, string>(line.Substring(1, end - 1), line.Substring(end + 1)));
            }
            return marks;
        }

        /// <summary>
        /// Draws a DataLoggerMark over the chart at each mark's time in the viewed span; a click
        /// on one opens its notes.
        /// </summary>
        private void ShowMarks()
        {
            cnvMarks.Children.Clear();
            // An empty or inverted span draws nothing, which also keeps the division in the
            // position step from dividing by zero.
            if (_logFile == null || _viewEnd <= _viewStart)
                return;
            List<KeyValuePair<string, string>> marks = Marks();
            for (int i = 0; i < marks.Count; i++)
            {
                TimeSpan time;
                // Keys that are not a time are skipped, but i still counts them, so a mark's Id is
                // its position in Marks().
                if (!TimeSpan.TryParseExact(marks[i].Key, @"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture, out time))
                    continue;
                if (time.Ticks < _viewStart || time.Ticks > _viewEnd)
                    continue;
                DataLoggerMark mark = new DataLoggerMark(i, time.Ticks, marks[i].Value);
                mark.ToolTip = marks[i].Key + " " + marks[i].Value;
                mark.Height = cnvMarks.ActualHeight;
                mark.Width = 6;
                mark.Cursor = Cursors.Hand;
                mark.Background = Brushes.Transparent;
                mark.colorIndicator.Fill = Brushes.DarkBlue;
                string location = marks[i].Key;
                // location is a fresh variable each pass, so every handler opens its own mark.
                mark.MouseLeftButtonUp += (s, e) => OpenMark(mark.Id, location, mark.Note);
                // The left edge is the mark's fraction of the span across the canvas, less 3 to
                // center the 6-wide mark. Example: width 600, view 0 to 60 s, mark at 15 s gives
                // 600 × 0.25 − 3 = 147.
                Canvas.SetLeft(mark, cnvMarks.ActualWidth * (time.Ticks - _viewStart) / (_viewEnd - _viewStart) - 3);
                cnvMarks.Children.Add(mark);
            }
        }
    }
}
