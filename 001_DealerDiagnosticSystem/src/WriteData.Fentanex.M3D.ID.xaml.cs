/*
 * Shows an engine ECU's VIN, engine serial number and variant code in three text boxes and writes
 * each one back from its box. Reads run on a thread-pool thread, both when the control loads and
 * when the read button is clicked. The whole control is disabled during a read and re-enabled
 * through the dispatcher once the read ends. Writes run on the UI thread, disabling the control
 * only while the call lasts, and report success or the exception message in a message box.
 */
using System;
using System.Windows.Controls;
using System.Threading;
using System.Windows;
using DealerDiagnosticSystem.Models.ECU;
using DealerDiagnosticSystem.UI.Windows;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;

namespace DealerDiagnosticSystem
{
    public partial class WriteDataFentanexM3DID : UserControl
    {
        /// <summary>
        /// The constructor stores this ECU and later casts it to ECU_Engine_Fentanex_M3D, so only an
        /// ECU of that type may be passed, or every read and most writes fail with
        /// InvalidCastException.
        /// </summary>
        private IECU _selectedECU;
        public WriteDataFentanexM3DID(IECU selectedECU)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            _selectedECU = selectedECU;
            // Reading is deferred to Loaded, which WPF can raise again each time the control is
            // re-added to a visual tree, so every such load repeats the read.
            Loaded += WriteDataFentanexM3DID_Loaded;
            
        }

        void WriteDataFentanexM3DID_Loaded(object sender, RoutedEventArgs e)
        {
            // The boxes are cleared first because ReadIDs leaves them untouched when any read
            // throws, so a failed read shows empty fields instead of stale ones.
            txtVIN.Text = "";
            txtEngineSn.Text = "";
            txtVariantCode.Text = "";
            IsEnabled = false;
            ThreadPool.QueueUserWorkItem(delegate
                                             {
                                                 ReadIDs();
                                                 // Runs after ReadIDs returns, which it always does
                                                 // because it catches every exception, so the control
                                                 // cannot stay disabled after a failed read.
                                                 Dispatcher.Invoke(new Action(() => IsEnabled = true));
                                             });
        }

        private void ReadIDs()
        {
            try
            {
                // All three values are read before any box is filled, so one failing read leaves
                // all three boxes empty and the error only goes to the debug log.
                var vin = ((ECU_Engine_Fentanex_M3D) _selectedECU).ReadVIN();
                var enginesn = ((ECU_Engine_Fentanex_M3D)_selectedECU).ReadEngineSN();
                var variantcode = ((ECU_Engine_Fentanex_M3D)_selectedECU).ReadVariantCode();
                Dispatcher.Invoke(new Action(() => { txtVIN.Text = vin;
                                                       txtEngineSn.Text = enginesn;
                                                       txtVariantCode.Text = variantcode;
                                  }));
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in ReadIDs()", ex);
            }
        }

        private void btnVINWrite_Click(object sender, RoutedEventArgs e)
        {
            // IsEnabled is restored after the try/catch, so the control comes back whether the
            // write returns true, returns false (with no message at all) or throws.
            IsEnabled = false;
            try
            {
                // Only this write goes through IECU without the cast.
                if (_selectedECU.WriteVIN(txtVIN.Text))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
            IsEnabled = true;
        }

        private void btnVariantCodeWrite_Click(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            try
            {
                if (((ECU_Engine_Fentanex_M3D)_selectedECU).WriteVariantCode(txtVariantCode.Text))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
            IsEnabled = true;
        }

        private void btnIDRead_Click(object sender, RoutedEventArgs e)
        {
            txtVIN.Text = "";
            txtEngineSn.Text = "";
            txtVariantCode.Text = "";
            IsEnabled = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                ReadIDs();
                Dispatcher.Invoke(new Action(() => IsEnabled = true));
            });
        }

        private void btnEngineSnWrite_Click(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            try
            {
                if (((ECU_Engine_Fentanex_M3D)_selectedECU).WriteEngineSn(txtEngineSn.Text))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
            IsEnabled = true;
        }
    }
}
