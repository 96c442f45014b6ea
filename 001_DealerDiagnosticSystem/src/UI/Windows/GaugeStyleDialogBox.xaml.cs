using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using PRIVIVANGauges;
using mkLibrary.ThemeSelector;

namespace DealerDiagnosticSystem.UI.Windows
{
    /// <summary>
    /// Interaction logic for GaugeStyleDialogBox.xaml
    /// </summary>
    public partial class GaugeStyleDialogBox
    {
        /// <summary>
        /// Set before Close so the Deactivated event raised while the window goes away does not
        /// call Close a second time.
        /// </summary>
        private bool IsClosing;    // flag that we are closing because the control will trigger the Deactive event

        #region Event Classes

        // Define the Event Class for a selected gauge style
        public class SelectedGaugeStyleEventArgs : EventArgs
        {
            public int SelectedGaugeStyle { get; set; }
        }

        #endregion Event Classes

        #region Events

        // Define the named delegate as the event type for the event SelectedGaugeStyle
        public delegate void GaugeStyleSelectedDelegate(object sender, SelectedGaugeStyleEventArgs e);

        // Declare the event variable SelectedGaugeStyle of the delegate type GaugeStyleSelectedDelegate
        public event GaugeStyleSelectedDelegate SelectedGaugeStyle;

        #endregion Events

        public GaugeStyleDialogBox()
        {
            MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            Logging.Log.Debug("GaugeStyleDialogBox");
            Title = App.WindowTitle(Title);                     // Add software title and release version
        }

        /// <summary>
        /// Leaves the list empty; nothing is loaded for any vehicle or gauge list.
        /// </summary>
        public void LoadMeters(int vehicleid, ObservableCollection<PRIVIVANGauge> displayedItems)
        {
        }

        /// <summary>
        /// Trigger event for the parent
        /// </summary>
        protected void OnSelectGaugeStyle()
        {
            // The style is always reported as 0; no button or list selection feeds a value in.
            SelectedGaugeStyleEventArgs eventArgs = new SelectedGaugeStyleEventArgs();
            eventArgs.SelectedGaugeStyle = 0;
            // Throws NullReferenceException if no handler is attached, since the event is raised
            // without a null check.
            SelectedGaugeStyle(this, eventArgs);
        }

        /// <summary>
        /// Builds a DataItem that is never added to any collection, so the result is discarded; the
        /// callback passed is null.
        /// </summary>
        private void AddDataItemDescriptorToObservedCollection(DataItemDescriptor item)
        {
            DataItem di = new DataItem(item.Id, item.NameTag, item.DefaultUnit, item, null);
            di.txtName.Text = item.Name;
            di.txtDescription.Text = item.Description;
            di.txtValue.Text = item.Value;
            di.txtUnit.Text = item.DefaultUnit;
            di.txtValue.Visibility = Visibility.Visible;
            di.txtUnit.Visibility = Visibility.Visible;
            di.FullScreenIcon.Visibility = Visibility.Hidden;

            // A null uri leaves the icon unset; a non-null one must be a path relative to the
            // application.
            string uri = App.TheDataLayer.GetECUIconFromDataItemId(item.Id);
            if (uri != null)
            {
                System.Windows.Media.ImageSource img = new System.Windows.Media.Imaging.BitmapImage(new Uri(uri, UriKind.Relative));
                di.Icon.Source = img;
            }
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
            OnSelectGaugeStyle();           // Trigger the event to our parent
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
            // Marks closing for every path, including the system close button, so a later
            // Deactivated does not re-enter Close.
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
