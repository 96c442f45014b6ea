/*
 * A panel for reading and writing an ECU's VIN, model number and PIN, and for sending a
 * registration PIN. When the panel loads, and whenever the read button is clicked, the three
 * values are read on a thread-pool thread and the text boxes are filled through the Dispatcher.
 * Each write button sends its text box's contents to the same ECU on the UI thread. Success is
 * reported with a message, and any exception's message is shown instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using mkLibrary.ThemeSelector;
using System.Threading;
using static DealerDiagnosticSystem.Logging;
using DealerDiagnosticSystem.Models;
using DealerDiagnosticSystem.Models.ECU;
using DealerDiagnosticSystem.UI.Windows;


namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Interaction logic for WriteDataM3CID.xaml
    /// </summary>
    public partial class WriteDataM3CID : UserControl
    {
        /// <summary>
        /// The ECU that every read and write goes through; it is not checked for null.
        /// </summary>
        private IECU _selectedECU;

        public WriteDataM3CID(IECU selectedECU)
        {
            MkThemeSelector.SelectTheme(this);

            InitializeComponent();
            _selectedECU = selectedECU;

            // Reading starts only once the control is loaded, not during construction.
            Loaded += WriteDataM3CID_Loaded;
        }

        void WriteDataM3CID_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs the ECU reads off the UI thread so the window stays responsive while they run.
            ThreadPool.QueueUserWorkItem(state => ReadIDs());
        }

        private void ReadIDs()
        {
            string vin, model, pin;
            // All three reads share one try block, so if any of them throws, no text box is
            // updated, even for values already read.
            try
            {
                vin = _selectedECU.LookForVIN();
                model = _selectedECU.LookForModelNumber();
                pin = _selectedECU.ReadPIN();
            }
            catch (Exception ex)
            {
                // The message box is shown through the Dispatcher because this code runs on a
                // worker thread.
                Dispatcher.Invoke(new Action(() =>
                    PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok)));
                return;
            }
            // The text boxes belong to the UI thread, so they are filled through the Dispatcher
            // once all three reads have succeeded.
            Dispatcher.Invoke(new Action(() =>
            {
                txtVIN.Text = vin;
                txtModel.Text = model;
                txtPin.Text = pin;
            }));
        }

        private void btnVINWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Runs synchronously on the UI thread. A false result shows nothing, so only
                // success or an exception gives feedback.
                if (_selectedECU.WriteVIN(txtVIN.Text))
                {
                    PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }

        private void btnIDRead_Click(object sender, RoutedEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(state => ReadIDs());
        }

        private void btnModelWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectedECU.WriteModelNumber(txtModel.Text))
                {
                    PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
            
        }

        private void btnPinWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectedECU.WritePIN(txtPin.Text))
                {
                    PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
            
        }

        private void btnRegisterPinWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Sends the registration PIN box's text rather than the PIN box read above.
                if (_selectedECU.SendPin(txtRegisterPin.Text))
                {
                    PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }
                // Clears the entered PIN whether the send returned true or false, but not when it
                // threw, because the exception skips this line.
                txtRegisterPin.Text = "";
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }
    }
}
