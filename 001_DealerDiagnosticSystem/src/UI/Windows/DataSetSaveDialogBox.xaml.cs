using System;
using System.Windows;
using System.Windows.Controls;
using mkLibrary.ThemeSelector;

namespace DealerDiagnosticSystem.UI.Windows
{
    /// <summary>
    /// Interaction logic for DataSetSaveDialogBox.xaml
    /// </summary>
    public partial class DataSetSaveDialogBox
    {
        string _datasetname = null;
        string _defaultname = null;

        private bool IsClosing;    // flag that we are closing because the control will trigger the Deactive event

        #region Event Classes

        // Define the Event Class for a dataset name
        public class DataSetNameEventArgs : EventArgs
        {
            public string DataSetName { get; set; }
        }

        #endregion Event Classes

        #region Events

        // Define the named delegate as the event type for the event SaveDataSet
        public delegate void DataSetNameDelegate(object sender, DataSetNameEventArgs e);

        // Declare the event variable SaveDataSet of the delegate type DataSetNameDelegate
        public event DataSetNameDelegate SaveDataSet;

        #endregion Events

        public string DefaultName
        {
            set
            {
                _defaultname = value;
                // textBox exists only after InitializeComponent, so set this after construction.
                textBox.Text = _defaultname;
            }

            get
            {
                return _defaultname;
            }
        }

        public DataSetSaveDialogBox()
        {
            MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            Logging.Log.Debug("DataSetSaveDialogBox");
            Title = App.WindowTitle(Title);                     // Add software title and release version
        }

        /// <summary>
        /// Trigger event for the parent
        /// </summary>
        protected void OnSaveDataSet()
        {
            // With no subscriber nothing happens and the typed name is discarded.
            if (SaveDataSet != null)
            {
                DataSetNameEventArgs eventArgs = new DataSetNameEventArgs();
                eventArgs.DataSetName = _datasetname;
                SaveDataSet(this, eventArgs);
            }
        }

        #region Button/Selection Event Handlers

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseWindow();
        }

        /// <summary>
        /// On click of the ok button, 
        /// save the text that is entered as a dataset name. 
        /// trigger the event to save the dataset. 
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // The name is passed as typed; an empty or whitespace name is not rejected here.
            _datasetname = textBox.Text.ToString();
            // OK does not close the window; it stays open until Cancel or focus loss.
            OnSaveDataSet();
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
            if (!IsClosing)
            {
                // Close raises Deactivated, which calls back here; the flag makes that second call
                // do nothing.
                IsClosing = true;
                Close();
            }
        }

        #endregion Button/Selection Event Handlers
    }
}
