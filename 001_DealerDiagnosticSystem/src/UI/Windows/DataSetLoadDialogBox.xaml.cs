using System;
using System.Windows;
using System.Windows.Controls;
using DealerDiagnosticSystem.Properties;
using System.IO;
using mkLibrary.ThemeSelector;

namespace DealerDiagnosticSystem.UI.Windows
{
    /// <summary>
    /// Interaction logic for DataSetLoadDialogBox.xaml
    /// </summary>
    public partial class DataSetLoadDialogBox
    {
        /// <summary>
        /// Registered with an empty default but not read in the shown code; the constructor's
        /// filter argument is what decides the suffix.
        /// </summary>
        public static DependencyProperty FilenameSuffixProperty =
            DependencyProperty.Register("FilenameSuffix", typeof(string), typeof(DataSetLoadDialogBox),
            new PropertyMetadata(""));

        public string FilenameSuffix
        {
            get { return (string)GetValue(FilenameSuffixProperty); }
            set { SetValue(FilenameSuffixProperty, value); }
        }

        private string _filter = "";
        private bool IsClosing;    // flag that we are closing because the control will trigger the Deactive event

        #region Event Classes

        // Define the Event Class for a dataset name
        public class DataSetNameEventArgs : EventArgs
        {
            public string DataSetName { get; set; }
        }

        #endregion Event Classes

        #region Events

        // Define the named delegate as the event type for the event LoadDataSet
        public delegate void DataSetNameDelegate(object sender, DataSetNameEventArgs e);

        // Declare the event variable LoadDataSet of the delegate type DataSetNameDelegate
        public event DataSetNameDelegate LoadDataSet;

        #endregion Events

        public DataSetLoadDialogBox(string filter)
        {
            MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            Logging.Log.Debug("DataSetLoadDialogBox");
            Title = App.WindowTitle(Title);                     // Add software title and release version
            // An empty filter lists plain dataset files; a non-empty one lists only files ending
            // in that suffix.
            _filter = filter;                                   // Save suffix to look for when enumerating datasets
            // Runs in the constructor, so the per-vehicle folders are created as soon as the
            // dialog is built.
            LoadList();                                         // Load the list of datasets for this vehicle
        }

        /// <summary>
        /// Trigger event with the name of the dataset we've chosen to load so the parent can handle loading it.
        /// </summary>
        protected void OnLoadDataSet()
        {
            if (LoadDataSet != null)
            {
                PRIVIVANListBoxItem item = (PRIVIVANListBoxItem)lstDataSets.SelectedItem;
                DataSetNameEventArgs eventArgs = new DataSetNameEventArgs();
                if (item != null)
                {
                    // The suffix is put back on, so "Shop" with filter "_gauges" is reported as
                    // "Shop_gauges"; the .xml extension is left off.
                    eventArgs.DataSetName = item.Content.ToString() + _filter;
                    LoadDataSet(this, eventArgs);
                }
                    
            }
        }

        /// <summary>
        /// Load the list with all the available data sets for this vehicle.
        /// </summary>
        private void LoadList()
        {
            string datasetpath = Path.Combine(App.TheConfig.UserDataPath, @"DataSets\");

            if (!Directory.Exists(Path.GetDirectoryName(datasetpath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(datasetpath));
            }

            // Each vehicle has its own subfolder named by its id, for example DataSets\12/.
            string vehpath = datasetpath + App.TheTool.CurrentVehicleId.ToString() + "/";
            if (!Directory.Exists(Path.GetDirectoryName(vehpath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(vehpath));
            }

            lstDataSets.Items.Clear();

            // The list of datasets. 


            PRIVIVANListBoxItem adef = new PRIVIVANListBoxItem();
            // Always first in the list; it has no file behind it and cannot be deleted.
            adef.Content = "Default";
            lstDataSets.Items.Add(adef);

            // Searches subfolders too, but delete builds the path from the vehicle folder only, so
            // a file in a subfolder is not removed from its real location.
            foreach (string path in Directory.EnumerateFiles(vehpath, "*" + _filter + ".xml", SearchOption.AllDirectories))
            {
                PRIVIVANListBoxItem a = new PRIVIVANListBoxItem();

                String s = Path.GetFileNameWithoutExtension(path);

                //Do nothing if this is the gauge file and we didn't specify
                if (_filter != "" || s.Length <= 7 || !s.Substring(s.Length - 7).Equals("_gauges"))
                {
                    // Strips the suffix: "Shop_gauges" with filter "_gauges" becomes "Shop".
                    string trimmed = s.Substring(0, s.Length - _filter.Length);               // Remove suffix

                    a.Content = trimmed;

                    lstDataSets.Items.Add(a);
                }
            }
        }

        #region Button/Selection Event Handlers

        /// <summary>
        /// Load the currently selected dataset. 
        /// </summary>
        private void btnLoad_Click(object sender, EventArgs e)
        {
            OnLoadDataSet();
            CloseWindow();             // Close the dialog box
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseWindow();             // Close the dialog box
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            PRIVIVANListBoxItem selecteditem = (PRIVIVANListBoxItem)lstDataSets.SelectedItem;
            if (selecteditem == null)
            {
                return;
            }
            // Delete proceeds only on Yes; any other answer leaves the file and list unchanged.
            PRIVIVANMessageBox.PRIVIVANMessageBoxResult result = PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.ConfirmDelete + " " 
                + selecteditem.Content.ToString() + "?", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.No, false);

            if (result == PRIVIVANMessageBox.PRIVIVANMessageBoxResult.Yes)
            {
                string filename = selecteditem.Content.ToString() + _filter + ".xml";


                string directory = Path.Combine(App.TheConfig.UserDataPath, @"DataSets\")+ 
                    App.TheTool.CurrentVehicleId.ToString() + "/";
                try
                {
                    // A failed delete is only logged, and the entry is still removed from the list
                    // below.
                    File.Delete(directory + filename);
                }
                catch (Exception ex)
                {
                    Logging.Log.DebugException("Could not delete file " + directory + filename, ex);
                }

                // Removing the selected entry changes the selection, which runs the selection
                // handler again with a null item.
                lstDataSets.Items.Remove(selecteditem);
            }
        }

        private void lstDataSets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //If this is the default there is no need to select the delete button, 
            //we can just fire off the load command
            PRIVIVANListBoxItem selecteditem = (PRIVIVANListBoxItem)lstDataSets.SelectedItem;
            if (selecteditem == null)
            {
                return;
            }
            // Picking Default loads it and closes at once; any other entry waits for Load and
            // enables Delete.
            if (selecteditem.Content.ToString().Equals("Default"))
            {
                btnDelete.IsEnabled = false;
                OnLoadDataSet();
                CloseWindow();             // Close the dialog box
            }
            else
            {
                btnDelete.IsEnabled = true;
            }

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
