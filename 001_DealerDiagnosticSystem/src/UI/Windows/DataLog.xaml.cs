/*
 * Four WPF dialog windows that collect input for a data logger view. None of them returns a
 * result; each hands its input to the owner through a public event. The search dialog fills two
 * combo boxes, each with a placeholder first item, and stores the relation symbol or the data item
 * id in each item's Tag. It checks the user's choices and then raises SearchForValue with a
 * direction. The crop dialog shows a range slider over DateTime tick values and raises
 * ViewCroppedFile on OK. The mark dialog raises SaveMarkNotes to save a mark or, from Cancel, to
 * delete it. The item-add dialog lists data items that are not yet logged and keeps the total at
 * six or fewer. Every window uses the same IsClosing flag so that Close is called only once.
 */
using DealerDiagnosticSystem.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Threading;
using DealerDiagnosticSystem.Models;
using DealerDiagnosticSystem.Models.ECU;
using NLog;
using static DealerDiagnosticSystem.Logging;
using Visiblox.Charts;
using System.ComponentModel;
using Microsoft.Win32;
using DealerDiagnosticSystem.UI.Windows;

namespace DealerDiagnosticSystem.UI.Windows
{
    /// <summary>
    /// Interaction logic for DataLoggerSearchDialogBox.xaml
    /// </summary>
    public partial class DataLoggerSearchDialogBox : Window
    {
        /// <summary>
        /// Set both by OnClosing and by CloseWindow. A close started by the window frame or by a
        /// button therefore never leads to a second Close call while the window is already closing.
        /// </summary>
        bool IsClosing = false;
        /// <summary>
        /// Filled from txtValue in DoSearch and trimmed in place by OnSearchValue before it is
        /// checked.
        /// </summary>
        private string _searchvalue = "";
        public event SearchDelegate SearchForValue;
        public class SearchLogEventArgs : EventArgs
        {
            public string SearchValue { get; set; }
            public int DataItemId { get; set; }
            public string Relation { get; set; }
            public bool Forward { get; set; }
        }

        public delegate void SearchDelegate(object sender, SearchLogEventArgs e);

        /// <summary>
        /// Each combo box gets a placeholder at index 0 whose Tag is empty. Because of this,
        /// SelectedIndex &lt;= 0 in OnSearchValue means the user chose nothing. The optional
        /// arguments restore the previous search; an empty relation or a data item id of 0 leaves
        /// that box unselected.
        /// </summary>
        public DataLoggerSearchDialogBox(List<DataLoggerDataItem> dataloggerdataitems, string last_search_value = "", string last_search_relation = "", int last_search_data_item_id = 0)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            Log.Debug("DataLoggerSearchDialogBox");
            Title = App.WindowTitle(Title);

            // Content is the localized text the user sees. Tag is the symbol later passed out as
            // Relation.
            PRIVIVANListBoxItem dsalbi = new PRIVIVANListBoxItem();
            dsalbi.Content = Properties.Resources.SelectRelation;
            dsalbi.Tag = "";
            cmbRelation.Items.Add(dsalbi);

            dsalbi = new PRIVIVANListBoxItem();
            dsalbi.Content = Properties.Resources.GreaterThan;
            dsalbi.Tag = ">";
            cmbRelation.Items.Add(dsalbi);

            dsalbi = new PRIVIVANListBoxItem();
            dsalbi.Content = Properties.Resources.LessThan;
            dsalbi.Tag = "<";
            cmbRelation.Items.Add(dsalbi);

            dsalbi = new PRIVIVANListBoxItem();
            dsalbi.Content = Properties.Resources.EqualTo;
            dsalbi.Tag = "=";
            cmbRelation.Items.Add(dsalbi);

            // The stored relation is matched by Tag. For example, ">" selects the GreaterThan
            // item, and a value with no match leaves the selection as it was.
            if (!last_search_relation.Equals(String.Empty))
            {
                foreach (PRIVIVANListBoxItem o in cmbRelation.Items)
                {
                    if (o.Tag.Equals(last_search_relation))
                    {
                        cmbRelation.SelectedItem = o;
                        break;
                    }
                }
            }

            PRIVIVANListBoxItem dsalbi2 = new PRIVIVANListBoxItem();
            dsalbi2.Content = Properties.Resources.SelectDataItem;
            dsalbi2.Tag = "";
            cmbDataItem.Items.Add(dsalbi2);

            // Tag stores each item's Id as a boxed int. The restore loop below relies on that
            // type, and OnSearchValue later turns it back into an int.
            foreach (DataLoggerDataItem dataloggeritem in dataloggerdataitems)
            {
                dsalbi = new PRIVIVANListBoxItem();
                dsalbi.Content = dataloggeritem.txtDescription.Text.ToString();
                dsalbi.Tag = dataloggeritem.Id;
                cmbDataItem.Items.Add(dsalbi);
            }

            if (last_search_data_item_id != 0)
            {
                foreach (PRIVIVANListBoxItem o in cmbDataItem.Items)
                {
                    // The placeholder's Tag is the string "", so Equals against an int is false
                    // for it. Data item Tags are ints, so for example a last id of 12 matches the
                    // item whose Tag is 12.
                    if (o.Tag.Equals(last_search_data_item_id))
                    {
                        cmbDataItem.SelectedItem = o;
                        break;
                    }
                }
            }

            txtValue.Text = last_search_value;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseWindow();
        }

        private void btnSearchNext_Click(object sender, RoutedEventArgs e)
        {
            DoSearch(true);
        }

        private void btnSearchPrevious_Click(object sender, RoutedEventArgs e)
        {
            DoSearch(false);
        }

        /// <summary>
        /// The text is read again on each click, so an edit made between a Next and a Previous
        /// search takes effect.
        /// </summary>
        private void DoSearch(bool forward) {
            _searchvalue = txtValue.Text.ToString();
            OnSearchValue(forward);
        }

        private void OnDeactivated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The flag is set before the base handler runs, so a CloseWindow call during or after
        /// shutdown does not call Close again.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            IsClosing = true;
            base.OnClosing(e);
        }

        private void CloseWindow()
        {
            if (!IsClosing) { IsClosing = true; Close(); }
        }

        /// <summary>
        /// All three checks run, and any failure shows a single message and stops the search. For
        /// example, "  " trims to empty. Index 0 is the placeholder and -1 means nothing is
        /// selected; both count as errors.
        /// </summary>
        protected void OnSearchValue(bool forward)
        {
            bool errors = false;

            _searchvalue = _searchvalue.Trim();

            if (_searchvalue.Equals(String.Empty)) {
                errors = true;
            }

            if (cmbDataItem.SelectedIndex <= 0) {
                errors = true;
            }

            if (cmbRelation.SelectedIndex <= 0) {
                errors = true;
            }

            if (errors) {
                PRIVIVANMessageBox.Show(Properties.Resources.NotAValidSearchTerm, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                return;
            }
            
            // With no subscriber the input is still checked but no event is raised. The dialog
            // stays open after a search, so Next and Previous can be repeated.
            if (SearchForValue != null)
            {
                SearchLogEventArgs args = new SearchLogEventArgs();

                args.SearchValue = _searchvalue;
                // Tag holds a boxed int, so ToString followed by Int32.Parse turns it back into
                // the Id.
                args.DataItemId = Int32.Parse(((PRIVIVANListBoxItem)cmbDataItem.SelectedItem).Tag.ToString());
                args.Relation = ((PRIVIVANListBoxItem)cmbRelation.SelectedItem).Tag.ToString();
                args.Forward = forward;

                SearchForValue(this, args);
            }
        }
    }
    /// <summary>
    /// Interaction logic for DataLoggerCropViewDialogBox.xaml
    /// </summary>
    public partial class DataLoggerCropViewDialogBox : Window
    {
        bool IsClosing = false;

        public event ViewCropDelegate ViewCroppedFile;
        public class ViewCroppedEventArgs : EventArgs
        {
            /// <summary>
            /// These are DateTime tick counts; the constructor and the slider handlers build
            /// DateTime values from the same numbers.
            /// </summary>
            public long StartTicks;
            public long EndTicks;
        }

        public delegate void ViewCropDelegate(object sender, ViewCroppedEventArgs e);

        /// <summary>
        /// The file start and end times bound the slider, and start_time and end_time place its two
        /// thumbs. The labels show only the time of day, to milliseconds.
        /// </summary>
        public DataLoggerCropViewDialogBox(long file_start_time, long file_end_time, long start_time, long end_time)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            Log.Debug("DataLoggerCropViewDialogBox");
            Title = App.WindowTitle(Title);
            
            DateTime tempstart = new DateTime(start_time);
            lblStartPosition.Content = tempstart.ToString("HH:mm:ss.fff");

            DateTime tempend = new DateTime(end_time);
            lblEndPosition.Content = tempend.ToString("HH:mm:ss.fff");

            // The ValueChanged handlers are attached only after these values are assigned. The
            // initial assignment therefore does not run them, and the labels set above stay as
            // they are.
            chartRangeSlider.Maximum = file_end_time;
            chartRangeSlider.Minimum = file_start_time;
            chartRangeSlider.UpperSlider.Value = end_time;
            chartRangeSlider.LowerSlider.Value = start_time;

            chartRangeSlider.LowerSlider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(sliderStart_ValueChanged);
            chartRangeSlider.UpperSlider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(sliderEnd_ValueChanged);
        }

        /// <summary>
        /// The slider values are doubles, and the cast to long drops any fraction of a tick. The
        /// event is raised only from the OK button.
        /// </summary>
        protected void OnViewCroppedFile()
        {
            ViewCroppedEventArgs args = new ViewCroppedEventArgs();
            args.StartTicks = (long)chartRangeSlider.LowerSlider.Value;
            args.EndTicks = (long)chartRangeSlider.UpperSlider.Value;
            ViewCroppedFile(this, args);
        }

        /// <summary>
        /// Reads the slider itself rather than the event arguments and reformats the label. For
        /// example, a value equal to midnight plus 90 seconds of ticks shows 00:01:30.000.
        /// </summary>
        private void sliderStart_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            long start = (long)chartRangeSlider.LowerSlider.Value;
            DateTime tempstart = new DateTime(start);
            lblStartPosition.Content = tempstart.ToString("HH:mm:ss.fff");
        }

        private void sliderEnd_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            long end = (long)chartRangeSlider.UpperSlider.Value;
            DateTime tempend = new DateTime(end);
            lblEndPosition.Content = tempend.ToString("HH:mm:ss.fff");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseWindow();
        }

        /// <summary>
        /// OK raises the event and then closes. Cancel closes without raising anything.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            OnViewCroppedFile();
            CloseWindow();
        }

        private void OnDeactivated(object sender, EventArgs e)
        {
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            IsClosing = true;
            base.OnClosing(e);
        }

        private void CloseWindow()
        {
            if (!IsClosing) { IsClosing = true; Close(); }
        }
    }
    /// <summary>
    /// Interaction logic for DataLoggerMarkDialogBox.xaml
    /// </summary>
    public partial class DataLoggerMarkDialogBox : Window
    {
        bool IsClosing = false;
        /// <summary>
        /// Passed back unchanged in every SaveMarkNotes event, so the owner can tell which mark is
        /// meant.
        /// </summary>
        private int _markid;

        public event MarkDelegate SaveMarkNotes;
        public class DataLoggerMarkEventArgs : EventArgs
        {
            public string Notes { get; set; }
            public int MarkId { get; set; }
            public Boolean Delete { get; set; }
            public string Location { get; set; }
        }

        public delegate void MarkDelegate(object sender, DataLoggerMarkEventArgs e);

        /// <summary>
        /// timelocation is shown in lblLocation and later read back from that label as Location.
        /// </summary>
        public DataLoggerMarkDialogBox(int markid, string timelocation, string notes = "")
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            Log.Debug("DataLoggerMarkDialogBox");
            Title = App.WindowTitle(Title);

            _markid = markid;

            lblLocation.Content = timelocation;

            textBox.Text = notes;
        }

        /// <summary>
        /// Raises the event with Delete false. OK does not close the window itself; it closes
        /// through Cancel or when it loses activation.
        /// </summary>
        protected void OnSaveMarkNotes()
        {
            if (SaveMarkNotes != null)
            {
                DataLoggerMarkEventArgs args = new DataLoggerMarkEventArgs();
                args.Notes = textBox.Text.ToString();
                args.MarkId = _markid;
                args.Delete = false;
                args.Location = lblLocation.Content.ToString();
                SaveMarkNotes(this,args);
            }
        }

        /// <summary>
        /// Cancel raises the same event with Delete set to true and the current notes attached,
        /// then closes. For a subscriber, Cancel therefore means deleting the mark.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (SaveMarkNotes != null)
            {
                DataLoggerMarkEventArgs args = new DataLoggerMarkEventArgs();
                args.Notes = textBox.Text.ToString();
                args.MarkId = _markid;
                args.Delete = true;
                args.Location = lblLocation.Content.ToString();
                SaveMarkNotes(this, args);
            }
            CloseWindow();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            OnSaveMarkNotes();
        }
        
        /// <summary>
        /// Losing activation closes this dialog. The IsClosing flag stops a second Close when
        /// deactivation happens while the window is already closing.
        /// </summary>
        private void OnDeactivated(object sender, EventArgs e)
        {
            CloseWindow();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            IsClosing = true;
            base.OnClosing(e);
        }

        private void CloseWindow()
        {
            if (!IsClosing) { IsClosing = true; Close(); }
        }
    }
    /// <summary>
    /// Interaction logic for DataLoggerItemAddDialogBox.xaml
    /// </summary>
    public partial class DataLoggerItemAddDialogBox : Window
    {
        /// <summary>
        /// The items already in the logger, set by LoadList. The checkbox limit reads its Count, so
        /// LoadList has to run before any checkbox or selection event fires.
        /// </summary>
        private List<DataLoggerDataItem> _dataLoggerDataItems;
        bool IsClosing = false;

        public event DataItemsAddDelegate AddDataItems;
        public class DataItemsAddEventArgs : EventArgs
        {
            public List<DataItem> DataItemsToAdd { get; set; }
        }

        public delegate void DataItemsAddDelegate(object sender, DataItemsAddEventArgs e);

        /// <summary>
        /// Backed by DataItemProperty, a dependency property registered under the name "DataItems".
        /// </summary>
        private ObservableCollection<DataItem> DataItemsObservedCollection
        {
            get { return (ObservableCollection<DataItem>)GetValue(DataItemProperty); }
            set { SetValue(DataItemProperty, value); }
        }

        public DataLoggerItemAddDialogBox()
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);


            InitializeComponent();

            Log.Debug("DataLoggerItemAddDialogBox");
            Title = App.WindowTitle(Title);

            // The collection is created and bound here, so items that LoadList adds later appear
            // in the list without rebinding.
            DataItemsObservedCollection = new ObservableCollection<DataItem>();
            lstDataItems.ItemsSource = DataItemsObservedCollection;
        }

        /// <summary>
        /// Clears the list and adds one entry per descriptor whose Id is not already logged. For
        /// example, if the collection yields Ids 1, 2 and 3 and the logger holds Id 2, only 1 and 3
        /// are listed.
        /// </summary>
        public void LoadList(List<int> allids, List<DataLoggerDataItem> dataLoggerDataItems)
        {
            _dataLoggerDataItems = dataLoggerDataItems;
            DataItemsCollection dataitemscollection = new DataItemsCollection(allids);
            DataItemsObservedCollection.Clear();
            foreach (DataItemDescriptor dataitemdescriptor in dataitemscollection)
            {
                if (!ItemAlreadyDisplayed(dataitemdescriptor.Id, dataLoggerDataItems))
                {
                    AddDataItemDescriptorToObservedCollection(dataitemdescriptor);
                }
            }
        }

        /// <summary>
        /// Collects the checked items in list order and raises AddDataItems. The window stays open
        /// afterwards.
        /// </summary>
        protected void OnAddDataItems()
        {
            DataItemsAddEventArgs args = new DataItemsAddEventArgs();
            List<DataItem> tempitems = new List<DataItem>();

            foreach (DataItem item in lstDataItems.Items)
            {
                if (item.chkSelected.IsChecked == true)
                {
                    tempitems.Add(item);
                }
            }
            args.DataItemsToAdd = tempitems;
            AddDataItems(this, args);
        }

        /// <summary>
        /// Runs after the box is already checked, so count includes it. For example, with 4 logged
        /// and 2 checked the total is 6 and is allowed; checking a third makes 7, which is over 6,
        /// so the box is unchecked and a message is shown. Unchecking raises Unchecked, not
        /// Checked, so this handler does not run again.
        /// </summary>
        private void chkSelected_Checked(object sender, RoutedEventArgs e)
        {
            int count = 0;
          
            foreach (Object o in lstDataItems.Items)
            {
                DataItem item = (DataItem)o;
                if (item.chkSelected.IsChecked == true) {
                    count++;
                }
            }
            
            if (count + _dataLoggerDataItems.Count > 6)
            {
               ((CheckBox)sender).IsChecked = false;
                PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.NoMoreThan6, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }

        private void AddDataItemDescriptorToObservedCollection(DataItemDescriptor item)
        {
            // The value, unit and both icons are collapsed with zero width, so each row shows only
            // the icon, name, description and a checkbox.
            DataItem newItem = new DataItem(item.Id, item.NameTag, item.DefaultUnit, item, null);
            newItem.txtName.Text = item.Name;
            newItem.txtDescription.Text = item.Description;
            newItem.txtValue.Visibility = Visibility.Collapsed; newItem.txtValue.Width = 0;
            newItem.txtUnit.Visibility = Visibility.Collapsed; newItem.txtUnit.Width = 0;
            newItem.FullScreenIcon.Visibility = Visibility.Collapsed; newItem.FullScreenIcon.Width = 0;
            newItem.ChartIcon.Visibility = Visibility.Collapsed; newItem.ChartIcon.Width = 0;
            newItem.chkSelected.Visibility = Visibility.Visible;
            // Each row gets its own subscription, so the limit check runs whichever row is
            // checked.
            newItem.chkSelected.Checked += new RoutedEventHandler(chkSelected_Checked);
      

            // A non-null result is treated as a relative image URI. When it is null the row has no
            // icon.
            string s = App.TheDataLayer.GetECUIconFromDataItemId(item.Id);
            if (s != null)
            {
                ImageSource imgSource = new BitmapImage(new Uri(s, UriKind.Relative));
                newItem.Icon.Source = imgSource;
            }

            DataItemsObservedCollection.Add(newItem);
        }

        /// <summary>
        /// A linear scan by Id that stops at the first match.
        /// </summary>
        private Boolean ItemAlreadyDisplayed(int finditem, List<DataLoggerDataItem> dataLoggerDataItems)
        {
            bool found = false;
            foreach (DataLoggerDataItem dataloggeritem in dataLoggerDataItems)
            {
                if (dataloggeritem.Id == finditem) {
                    found = true;
                    break;
                }
            }
            return found;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseWindow();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            OnAddDataItems();
        }

        private void OnDeactivated(object sender, EventArgs e)
        {
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            IsClosing = true;
            base.OnClosing(e);
        }

        private void CloseWindow()
        {
            if (!IsClosing) { IsClosing = true; Close(); }
        }

        /// <summary>
        /// Registered as "DataItems" and read through DataItemsObservedCollection. It defaults to
        /// null until the constructor assigns a collection.
        /// </summary>
        public static readonly DependencyProperty DataItemProperty =
            DependencyProperty.Register("DataItems", typeof(ObservableCollection<DataItem>),
            typeof(DataLoggerItemAddDialogBox), new UIPropertyMetadata(null));

        /// <summary>
        /// Selecting rows checks them, and each check runs chkSelected_Checked, which enforces the
        /// limit again. For example, with 3 logged and 2 checked the total is 5, so the selected
        /// rows are checked. If two new rows are selected, the first brings the total to 6 and the
        /// second to 7, so the second is unchecked again.
        /// </summary>
        private void lstDataItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // count how many chkbox's are checked
            int count = 0;
            foreach (Object o in lstDataItems.Items)
            {
                DataItem item = (DataItem)o;
                if (item.chkSelected.IsChecked == true)
                {
                    count++;
                }
            }
            // At 6 or more the message is shown and no selected row is checked.
            if (count + _dataLoggerDataItems.Count < 6)
            {

                foreach (DataItem item in lstDataItems.SelectedItems)
                {
                    item.chkSelected.IsChecked = true;
                }
            }
            else
            {
                PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.NoMoreThan6, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }
    }
}
