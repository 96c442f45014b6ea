/*
 * Reads the VIN, model number and PIN from a selected ECU into text boxes and lets the user write
 * each one back or send a separate registration PIN. Reads run on a thread-pool thread, first when
 * the control loads and again on the read button, and their results reach the UI thread through
 * the dispatcher. The write buttons call the ECU synchronously on the UI thread and show a
 * confirmation only when the call returns true. A false return shows nothing, and any exception
 * shows its message.
 */
using System.Windows;
using System.Windows.Controls;
using DealerDiagnosticSystem.Models.ECU;
using DealerDiagnosticSystem.UI.Windows;
using System;

namespace DealerDiagnosticSystem
{
    public partial class WriteDataM3DID : UserControl
    {
        /// <summary>
        /// The ECU that every read and write goes to; set once in the constructor.
        /// </summary>
        private IECU _selectedECU;

        public WriteDataM3DID(IECU selectedECU)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            this.InitializeComponent();

            this._selectedECU = selectedECU;
            // Reading waits for Loaded; WPF raises Loaded each time the control enters the visual
            // tree, so adding it again reads again.
            this.Loaded += WriteDataM3DID_Loaded;
        }

        void WriteDataM3DID_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued on the thread pool so the ECU reads do not block the UI thread.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(state =>
            {
                ReadIDs();
            }));
        }

        private void ReadIDs()
        {
            try
            {
                // All three values are read before any box is updated, so if one read throws no
                // box changes and only the exception message is shown.
                var VINvalue = _selectedECU.LookForVIN();
                var modelNumber = _selectedECU.LookForModelNumber();
                var pin = _selectedECU.ReadPIN();

                this.Dispatcher.Invoke(new Action(() =>
                {
                    txtVIN.Text = VINvalue;
                    txtModel.Text = modelNumber;
                    txtPin.Text = pin;
                }));
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }));
            }
        }

        /// <summary>
        /// Writes whatever text is in the box without checking it here; the ECU's return value
        /// decides whether the confirmation appears.
        /// </summary>
        private void btnVINWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this._selectedECU.WriteVIN(this.txtVIN.Text))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnIDRead_Click(object sender, RoutedEventArgs e)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(state =>
            {
                ReadIDs();
            }));
        }


        private void btnModelWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this._selectedECU.WriteModelNumber(this.txtModel.Text))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnPinWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this._selectedECU.WritePIN(txtPin.Text))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnRegisterPinWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectedECU.SendPin(txtRegisterPin.Text))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }

                // Cleared after both a true and a false result, but not when SendPin throws,
                // because the exception skips this line.
                txtRegisterPin.Text = "";
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }
    }
}
