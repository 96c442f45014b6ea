using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections;
using System.Collections.ObjectModel;
using DealerDiagnosticSystem.Models.ECU;
using PRIVIVANGauges;
using mkLibrary.ThemeSelector;

namespace DealerDiagnosticSystem.UI.Windows
{
    /// <summary>
    /// Interaction logic for DataItemAddDialogBox.xaml
    /// </summary>
    public partial class DataItemAddDialogBox
    {
        // Allow us to bind the window to the observed collection
        public static readonly DependencyProperty DataItemProperty =
            DependencyProperty.Register("DataItems", typeof(ObservableCollection<DataItem>), typeof(DataItemAddDialogBox));

        // Proxy property to allow us to read from/write to the dependency property
        private ObservableCollection<DataItem> DataItemsObservedCollection
        {
            // Backed by the DataItems dependency property so the window's XAML can bind to the
            // same collection the list shows.
            get { return (ObservableCollection<DataItem>)GetValue(DataItemProperty); }
            set { SetValue(DataItemProperty, value); }
        }

        private bool IsClosing;    // flag that we are closing because the control will trigger the Deactive event

        #region Event Classes

        // Define the Event Class for a data item to add
        public class DataItemAddEventArgs : EventArgs
        {
            public DataItem DataItemToAdd { get; set; }
        }

        #endregion Event Classes

        #region Events

        // Define the named delegate as the event type for the event AddDataItem
        public delegate void DataItemAddDelegate(object sender, DataItemAddEventArgs e);

        // Declare the event variable AddDataItem of the delegate type DataItemAddDelegate
        public event DataItemAddDelegate AddDataItem;

        public event DataItem.AddToListOfOpenSingleDataItemWindowsDelegate AddToListOfOpenSingleDataItemWindows;

        #endregion Events

        public DataItemAddDialogBox(DataItem.AddToListOfOpenSingleDataItemWindowsDelegate addToListOfOpenSingleDataItemWindows)
        {
            MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            Logging.Log.Debug("DataItemAddDialogBox");
            Title = App.WindowTitle(Title);                     // Add software title and release version

            // Allocate the observed collection

            DataItemsObservedCollection = new ObservableCollection<DataItem>();

            // The list reads the collection directly, so Clear and Add in the Load methods update
            // it without rebinding.
            lstDataItems.ItemsSource = DataItemsObservedCollection;

            // Stored so every DataItem built in AddDataItemDescriptorToObservedCollection gets the
            // same callback.
            AddToListOfOpenSingleDataItemWindows = addToListOfOpenSingleDataItemWindows;
        }

        /// <summary>
        /// Populate listview on dialog box with a filtered list of DataItemDescriptors
        /// </summary>
        /// <param name="vehicleid"></param>
        /// <param name="displayedItems"></param>
        public void LoadList(int vehicleid, ObservableCollection<DataItem> displayedItems)
        {
            // Collects the database id of each connected ECU; descriptors are fetched for these
            // ids only, filtered by the tool's access level.
            ArrayList ids = new ArrayList();

            foreach (IECU theEcu in App.TheTool.ECUs)
            {
                ids.Add(theEcu.ECUDBIdentifier);
            }

            // The vehicleid argument is not used; the item set comes from the tool's current ECUs.
            DataItemsCollection dis = new DataItemsCollection(App.TheDataLayer.GetAllDataItemsForECUs(ids, App.TheTool.AccessLevel));

            // Cleared first so calling a Load method again replaces the list instead of appending
            // duplicates.
            DataItemsObservedCollection.Clear();
            foreach (DataItemDescriptor d in dis)
            {
                // Items whose Id is already in the caller's view are left out, so the same item
                // cannot be added twice.
                if (!ItemAlreadyDisplayed(d.Id, displayedItems))
                {
                    AddDataItemDescriptorToObservedCollection(d);
                }
            }
        }

        /// <summary>
        /// Populate listbox on dialog box with a filtered list of possible meters
        /// </summary>
        /// <param name="vehicleid"></param>
        /// <param name="displayedItems"></param>
        public void LoadMeters(int vehicleid, ObservableCollection<PRIVIVANGauge> displayedItems)
        {
            // Same query as LoadList; only the duplicate check differs, comparing against gauge
            // Ids.
            ArrayList ids = new ArrayList();

            foreach (IECU theEcu in App.TheTool.ECUs)
            {
                ids.Add(theEcu.ECUDBIdentifier);
            }

            DataItemsCollection dis = new DataItemsCollection(App.TheDataLayer.GetAllDataItemsForECUs(ids, App.TheTool.AccessLevel));

            DataItemsObservedCollection.Clear();
            foreach (DataItemDescriptor d in dis)
            {
                if (!MeterAlreadyDisplayed(d.Id, displayedItems))
                {
                    AddDataItemDescriptorToObservedCollection(d);
                }
            }
        }

        /// <summary>
        /// Populate listbox on dialog box with a filtered list of possible charts
        /// </summary>
        /// <param name="vehicleid"></param>
        /// <param name="displayedItems"></param>
        public void LoadCharts(int vehicleid, ObservableCollection<DataItem> displayedItems)
        {
            // Same query as LoadList; the duplicate check compares against charted item Ids.
            ArrayList ids = new ArrayList();

            foreach (IECU theEcu in App.TheTool.ECUs)
            {
                ids.Add(theEcu.ECUDBIdentifier);
            }

            DataItemsCollection dis = new DataItemsCollection(App.TheDataLayer.GetAllDataItemsForECUs(ids, App.TheTool.AccessLevel));

            DataItemsObservedCollection.Clear();
            foreach (DataItemDescriptor d in dis)
            {
                if (!ChartsAlreadyDisplayed(d.Id, displayedItems))
                {
                    AddDataItemDescriptorToObservedCollection(d);
                }
            }
        }

        /// <summary>
        /// Trigger event for the parent
        /// </summary>
        protected void OnAddDataItem()
        {
            // SelectedItem is null when the selection is cleared, for example by Clear in a Load
            // method, and that null is passed on.
            DataItem di = (DataItem)lstDataItems.SelectedItem;
            DataItemAddEventArgs eventArgs = new DataItemAddEventArgs();
            eventArgs.DataItemToAdd = di;
            // Throws NullReferenceException if no AddDataItem handler is attached.
            AddDataItem(this, eventArgs);
        }
        private void AddDataItemDescriptorToObservedCollection(DataItemDescriptor item)
        {
            DataItem di = new DataItem(item.Id, item.NameTag, item.DefaultUnit, item, AddToListOfOpenSingleDataItemWindows);

            di.txtName.Text = item.Name;
            di.txtDescription.Text = item.Description;
            di.txtValue.Text = item.Value;
            // Shows the unit after conversion for this item rather than the raw default unit.
            di.txtUnit.Text = UnitsConversion.ConvertedUnitString(item.Id, item.DefaultUnit);
            di.txtValue.Visibility = Visibility.Visible;
            di.txtUnit.Visibility = Visibility.Visible;
            di.FullScreenIcon.Visibility = Visibility.Hidden;
            di.ChartIcon.Visibility = Visibility.Hidden;
            // Zero border, full-screen icon and chart icon hidden make the item look like a plain
            // list row rather than a live display.
            di.bdValue.BorderThickness = new Thickness(0);

            string uri = App.TheDataLayer.GetECUIconFromDataItemId(item.Id);
            if (uri != null)
            {
                System.Windows.Media.ImageSource img = new System.Windows.Media.Imaging.BitmapImage(new Uri(uri, UriKind.Relative));
                di.Icon.Source = img;
            }

            DataItemsObservedCollection.Add(di);
        }

        /// <summary>
        /// Linear search by Id; an empty collection returns false.
        /// </summary>
        private Boolean ItemAlreadyDisplayed(int finditem, ObservableCollection<DataItem> displayedItems)
        {
            Boolean retval = false;

            foreach (DataItem item in displayedItems)
            {
                if (item.Id == finditem)
                {
                    retval = true;
                    break;
                }
            }

            return retval;
        }

        private Boolean MeterAlreadyDisplayed(int finditem, ObservableCollection<PRIVIVANGauge> displayedItems)
        {
            Boolean retval = false;

            foreach (PRIVIVANGauge item in displayedItems)
            {
                if (item.Id == finditem)
                {
                    retval = true;
                    break;
                }
            }

            return retval;
        }

        private Boolean ChartsAlreadyDisplayed(int finditem, ObservableCollection<DataItem> displayedItems)
        {
            Boolean retval = false;

            foreach (DataItem item in displayedItems)
            {
                if (item.Id == finditem)
                {
                    retval = true;
                    break;
                }
            }

            return retval;
        }

        #region Button/Selection Event Handlers

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseWindow();     // Close the dialog box
        }

        /// <summary>
        /// Called when listview selected item changes
        /// </summary>
        private void lstDataItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The parent is told before the window closes, so the handler still sees an open
            // dialog.
            OnAddDataItem();                // Trigger the event to our parent
            CloseWindow();     // Close the dialog box
        }

        /// <summary>
        /// Called when we loose focus on this window, OnClosing will also be called after this routine
        /// </summary>
        private void OnDeactivated(object sender, EventArgs e)
        {
            CloseWindow();     // Close the dialog box
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            IsClosing = true;
            base.OnClosing(e);
        }

        private void CloseWindow()
        {
            // Close raises Deactivated, which calls back here; the flag makes that second call do
            // nothing.
            if (!IsClosing)
            {
                IsClosing = true;
                Close();
            }
        }

        #endregion Button/Selection Event Handlers
    }
}
