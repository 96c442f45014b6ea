/*
 * Reads a gauge's model number and part number into two text boxes and writes edited values back,
 * using the selected ECU as an ECU_Gauge_Medallion_Legacy. ReadIDs is queued on a pool thread both
 * when the window loads and when the read button is pressed. It then runs the device reads and
 * text box updates on the UI thread via Dispatcher.Invoke. The write handlers trim and truncate
 * the entered text, write it, and show the success message only on a true return. Every exception,
 * including a failed cast, is caught and shown to the user.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using DealerDiagnosticSystem.UI.Windows;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Interaction logic for WriteDataLegacyGaugeID
    /// </summary>
    public partial class WriteDataLegacyGaugeID
    {
        /// <summary>
        /// Stored as IECU and cast to the Legacy gauge type at each call, so the wrong ECU type
        /// produces a caught InvalidCastException.
        /// </summary>
        private Models.ECU.IECU _selectedECU;

        public WriteDataLegacyGaugeID(Models.ECU.IECU selectedECU)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            _selectedECU = selectedECU;
            Loaded += WriteDataLegacyGaugeID_Loaded;
        }

        void WriteDataLegacyGaugeID_Loaded(object sender, RoutedEventArgs e)
        {
            // The read is queued rather than run here, so the Loaded handler returns at once.
            ThreadPool.QueueUserWorkItem(state => ReadIDs());
        }

        private void ReadIDs()
        {
            // The pool thread waits while the UI thread performs both reads. Separate try blocks
            // let the part number read proceed after a failed model read.
            Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    txtModel.Text = ((Models.ECU.ECU_Gauge_Medallion_Legacy)_selectedECU).ReadModelNumber();
                }
                catch (Exception ex)
                {
                    PRIVIVANMessageBox.Show("Could not read Model Number.\n\n" + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }
                try
                {
                    txtPartNumber.Text = ((Models.ECU.ECU_Gauge_Medallion_Legacy)_selectedECU).ReadPartNumber();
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
                // Truncation to at most 8 characters: "12345678901" becomes "12345678". An empty
                // box yields an empty string, which is still passed to the write.
                newPartID = newPartID.Substring(0, Math.Min(8, newPartID.Length));
                // A false result is silent; only true shows the confirmation.
                if (((Models.ECU.ECU_Gauge_Medallion_Legacy)_selectedECU).WritePartNumber(newPartID))
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }

        private void btnIDRead_Click(object sender, RoutedEventArgs e)
        {
            // Refreshes both fields through the same queued read used on load.
            ThreadPool.QueueUserWorkItem(state => ReadIDs());
        }

        private void btnModelWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // only allow 17 characters
                var newVIN = txtModel.Text.ToString().Trim();
                // Example: "ABCDEFGHIJKLMNOPQRS" (19 characters) is sent as its first 17,
                // "ABCDEFGHIJKLMNOPQ".
                newVIN = newVIN.Substring(0, Math.Min(17, newVIN.Length));
                if (((Models.ECU.ECU_Gauge_Medallion_Legacy)_selectedECU).WriteModelNumber(newVIN))
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }
    }
}
