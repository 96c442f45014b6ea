/*
 * Lists available ECU calibration updates and routes the user to the main window's ECU update
 * button. For each entry, ShowUpdatesAvailable builds a list item, naming and giving it an icon
 * from the matching connected ECU. It opens modally if any entry is marked "REQUIRED", and
 * modeless otherwise. The "required" and "goingToUpdate" flags decide whether Cancel still forces
 * the update page open, and whether losing focus reports the required state to the main window.
 * Closing always notifies the identify page.
 */
namespace DealerDiagnosticSystem.UI.Windows
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using DealerDiagnosticSystem.UI.Windows;
    using System.Runtime.InteropServices;
    using System.Diagnostics;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;

    /// <summary>
    /// Interaction logic for ECUUpdateAvailableDialogBox.xaml
    /// </summary>
    public partial class ECUUpdateAvailableDialogBox : Window
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        const int GWL_STYLE = -16;
        const int WS_SYSMENU = 0x00080000;
        private bool IsClosing = false;
        /// <summary>
        /// True when at least one listed update has recommendation "REQUIRED". A required update
        /// makes the dialog modal and makes Cancel still open the update page.
        /// </summary>
        bool required = false;
        /// <summary>
        /// Set when the user chose to update, so that later deactivation does not report the
        /// required state.
        /// </summary>
        bool goingToUpdate = false;

        public ECUUpdateAvailableDialogBox()
        {
            // select the correct theme for our UI
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            Logging.Log.Debug("ECUUpdateAvailableDialogBox");
            Title = App.WindowTitle(Title);
        }

        /// <summary>
        /// Each entry is keyed by the ECU model database ID. Its dictionary must contain
        /// "recommendation", "versionname", "reflashfilesid" and "message", since a missing key
        /// throws KeyNotFoundException.
        /// </summary>
        public void ShowUpdatesAvailable(System.Collections.Generic.List<KeyValuePair<int, Dictionary<string, string>>> calibrationupdatedata)
        {
            required = false;
            
            foreach (KeyValuePair<int, Dictionary<string, string>> data in calibrationupdatedata)
            {
                Dictionary<string, string> calibrationdata = data.Value;
                if (calibrationdata["recommendation"].Equals("REQUIRED"))
                {
                    required = true;
                }
                int ECUModelID = data.Key;
                int ReflashID;
                string versionname = calibrationdata["versionname"];
                // A non-numeric "reflashfilesid" leaves ReflashID at 0.
                Int32.TryParse(calibrationdata["reflashfilesid"], out ReflashID);
                string updatename = "";
                string iconfilename = "";
                // If several ECUs match the model ID, the last one wins. If none match, the item
                // gets an empty name and icon.
                foreach (DealerDiagnosticSystem.Models.ECU.IECU ecu in App.TheTool.ECUs)
                {
                    if (ecu != null && ecu.ECUDBIdentifier == ECUModelID)
                    {
                        updatename = ecu.ToString();
                        iconfilename = ecu.IconFilename;
                    }
                }
                lstUpdateItems.Items.Add(new ECUUpdateItem(updatename, iconfilename, ECUModelID,
                    calibrationdata["message"], ReflashID, versionname));

            }
            checkboxText.Text = Properties.Resources.VehicleVerified;

            lblVehicle.Content = Properties.Resources.For + ": " + App.TheMainWindow.pageIdentify.getShortVehicleDescription();

            // Any single required update makes the whole dialog modal, so ShowDialog blocks here
            // until it closes.
            if (required)
            {
                ShowDialog();
            }
            else
            {
                Show();
            }

        }

        private void btnGotoUpdate_Click(object sender, RoutedEventArgs e)
        {
            goingToUpdate = true;
            Window thisWindow = Window.GetWindow(this);
            thisWindow.Close();
            // The window closes first, then a Click is raised on the main window's ECU update
            // button, as if the user had pressed it.
            App.TheMainWindow.btnECUUpdate.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }

        /// <summary>
        /// The update button is only enabled after the confirmation box is ticked. Unticking does
        /// not disable it again.
        /// </summary>
        private void chkMessage_Check(object sender, RoutedEventArgs e)
        {
            if (chkMessage.IsChecked == true)
            {
                btnGotoUpdate.IsEnabled = true;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // With a required update, Cancel still opens the update page before closing.
            if (required)
            {
                App.TheMainWindow.btnECUUpdate.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

            }
            this.CloseWindow();
        }

        /// <summary>
        /// if window loses focus and no update was started, report whether an update is required
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDeactivated(object sender, EventArgs e)
        {
            if (!goingToUpdate)
            {
                App.TheMainWindow.ECUUpdateRequired(required);
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The identify page is notified on every close path, before the base closing logic
            // runs.
            App.TheMainWindow.pageIdentify.ClosingECUUpdateAvailableDialogBox();
            IsClosing = true;
            base.OnClosing(e);
        }

        private void CloseWindow()
        {
            if (IsClosing == false)
            {
                IsClosing = true;
                this.Close();
            }
        }

        /// <summary>
        /// Window loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLoaded(object sender, EventArgs e)
        {
        }
    }
}
