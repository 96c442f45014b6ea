/*
 * Reads a gauge's model number and part number into two text boxes and writes edited values back,
 * treating the selected ECU as an ECU_Gauge_Medallion_Pixel. The window load and the read button
 * both queue ReadIDs on a pool thread. ReadIDs then hands all device calls and text box updates to
 * the UI thread through Dispatcher.Invoke. The write handlers trim and truncate the text, call the
 * ECU, and show the success message only when the write returns true. Every failure, including a
 * failed cast of the stored ECU, ends in a message box instead of an exception.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using DealerDiagnosticSystem.UI.Windows;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Interaction logic for WriteDataDeluxeGaugeID
    /// </summary>
    public partial class WriteDataDeluxeGaugeID
    {
        /// <summary>
        /// Kept as the IECU interface and cast at each use, so an ECU of another type shows up as
        /// an InvalidCastException inside the surrounding catch blocks.
        /// </summary>
        private Models.ECU.IECU _selectedECU;

        public WriteDataDeluxeGaugeID(Models.ECU.IECU selectedECU)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            _selectedECU = selectedECU;
            Loaded += WriteDataDeluxeGaugeID_Loaded;
        }

        /// <summary>
        /// Runs each time Loaded is raised, and returns at once because the read is only queued.
        /// </summary>
        void WriteDataDeluxeGaugeID_Loaded(object sender, RoutedEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(state => ReadIDs());
        }

        private void ReadIDs()
        {
            // The pool thread blocks here while the UI thread does both reads. Each read has its
            // own try block, so a failed model read still lets the part number read run.
            Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    txtModel.Text = ((Models.ECU.ECU_Gauge_Medallion_Pixel)_selectedECU).ReadModelNumber();
                }
                catch (Exception ex)
                {
                    PRIVIVANMessageBox.Show("Could not read Model Number.\n\n" + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }

                try
                {
                    txtPartNumber.Text = ((Models.ECU.ECU_Gauge_Medallion_Pixel)_selectedECU).ReadPartNumber();
                }
                catch (Exception ex)
                {
                    PRIVIVANMessageBox.Show("Could not read Part Number.\n\n" + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }
            }));
        }

        private void btnPartNumberWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // only allow 8 characters
                var newPartID = txtPartNumber.Text.ToString().Trim();
                // Example: "  1234567890 " trims to "1234567890" and is cut to "12345678". Shorter
                // values, including an empty one, pass through unchanged and are still written.
                if (newPartID.Length > 8) newPartID = newPartID.Substring(0, 8);
                // A false return shows nothing; only true shows the success text.
                if (((Models.ECU.ECU_Gauge_Medallion_Pixel)_selectedECU).WritePartNumber(newPartID))
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }

        /// <summary>
        /// Same path as the Loaded handler, so the user can refresh both fields after writing.
        /// </summary>
        private void btnIDRead_Click(object sender, RoutedEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(state => ReadIDs());
        }

        private void btnModelWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // only allow 17 characters
                var newVIN = txtModel.Text.ToString().Trim();
                // Example: a 20-character entry keeps only its first 17 characters before the
                // write.
                if (newVIN.Length > 17) newVIN = newVIN.Substring(0, 17);
                if (((Models.ECU.ECU_Gauge_Medallion_Pixel)_selectedECU).WriteModelNumber(newVIN))
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }
    }
}
