/*
 * Lets a technician view and rewrite an ECU's identification values (VIN, model number and PIN)
 * and send a registration PIN. On load, and from the read button, ReadIDs runs on a thread-pool
 * thread. It opens a diagnostic session and sends three ISO 14229 ReadDataByIdentifier requests,
 * each in its own try block, so a failed read reports its error and the next read still runs.
 * Replies are decoded as ASCII and pushed to the text boxes through the Dispatcher. The write
 * buttons run on the UI thread, pass the box text to the ECU's write calls and report success or
 * the exception message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using DealerDiagnosticSystem.Models.ECU;
using PRIVIVAN.DNL2.Core.Protocols;
using System.Threading;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using System.Text;
using NLog;
using PRIVIVAN.DNL2.Core;
using System.ServiceModel;
using System.Windows.Media.Effects;
using DealerDiagnosticSystem.UI.Windows;

namespace DealerDiagnosticSystem
{
    public partial class WriteDataWeldetorID : UserControl
    {
        private IECU _selectedECU;

        public WriteDataWeldetorID(IECU selectedECU)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            this.InitializeComponent();
            this._selectedECU = selectedECU;

            // Reads start only once the control has loaded.
            this.Loaded += new RoutedEventHandler(WriteDataWeldetorID_Loaded);
        }

        void WriteDataWeldetorID_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued to the thread pool so the blocking ECU requests do not freeze the UI; every
            // text box update goes back through Dispatcher.Invoke.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                ReadIDs();
            });
        }

        private void ReadIDs()
        {
            // ASCII decoding turns any byte above 0x7F into '?'.
            ASCIIEncoding enc = new ASCIIEncoding();
            byte[] buffer;
            Iso14229Engine eng = (Iso14229Engine)_selectedECU.Protocol;
            Iso14229Packet answer = null;
            // Holds the caught exception for the lambda passed to Invoke.
            Exception e;

            try
            {
                // The session reply is discarded; if this call throws, the VIN read below is
                // skipped, answer stays null and the VIN box is left unchanged.
                _selectedECU.Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x01 });
                answer = _selectedECU.Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDataByIdentifier, new byte[] { 0xF1, 0x90 });
            }
            catch (NackException ex)
            {
                // The Nack value is byte 1 of the negative reply's payload printed as two hex
                // digits, so 0x31 shows as 31.
                this.Dispatcher.Invoke(new Action(() => { PRIVIVANMessageBox.Show("Could not read VIN.\n\n" + ex.Message + "\n\nNack value: " + ex.NackPacket.Payload[1].ToString("X2"), PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok); }), null);
            }
            catch (Exception ee)
            {
                e = ee;
                this.Dispatcher.Invoke(new Action(() => { PRIVIVANMessageBox.Show("Could not read VIN.\n\n" + e.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok); }), null);
            }
            if (answer != null)
            {
                // Drops the first two payload bytes and keeps the rest; a 19-byte payload yields a
                // 17-character string.
                buffer = new byte[answer.Payload.Length - 2];
                Array.Copy(answer.Payload, 2, buffer, 0, buffer.Length);
                // Invoke waits for the UI update, so reusing buffer for the next read cannot
                // change text already shown.
                this.Dispatcher.Invoke(new Action(() => {
                    txtVIN.Text = enc.GetString(buffer);
                }), null);
            }

            // Reset so a failed model read cannot reuse the VIN reply.
            answer = null;
            try
            {
                answer = _selectedECU.Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDataByIdentifier, new byte[] { 0xF1, 0xA0 });
            }
            catch (NackException ex)
            {
                this.Dispatcher.Invoke(new Action(() => { PRIVIVANMessageBox.Show("Could not read Model Number.\n\n" + ex.Message + "\n\nNack value: " + ex.NackPacket.Payload[1].ToString("X2"), PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok); }), null);
            }
            catch (Exception ee)
            {
                e = ee;
                this.Dispatcher.Invoke(new Action(() => { PRIVIVANMessageBox.Show("Could not read Model Number.\n\n" + e.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok); }), null);
            }
            if (answer != null)
            {
                buffer = new byte[answer.Payload.Length - 2];
                Array.Copy(answer.Payload, 2, buffer, 0, buffer.Length);
                this.Dispatcher.Invoke(new Action(() => {
                    txtModel.Text = enc.GetString(buffer);
                }), null);
            }

            answer = null;
            try
            {
                // The error messages below call this identifier the PIN.
                answer = _selectedECU.Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDataByIdentifier, new byte[] { 0x50, 7 });
            }
            catch (NackException ex)
            {
                this.Dispatcher.Invoke(new Action(() => { PRIVIVANMessageBox.Show("Could not read PIN.\n\n" + ex.Message + "\n\nNack value: " + ex.NackPacket.Payload[1].ToString("X2"), PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok); }), null);
            }
            catch (Exception ee)
            {
                e = ee;
                this.Dispatcher.Invoke(new Action(() => { PRIVIVANMessageBox.Show("Could not read PIN.\n\n" + e.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok); }), null);
            }
            if (answer != null)
            {
                buffer = new byte[answer.Payload.Length - 2];
                Array.Copy(answer.Payload, 2, buffer, 0, buffer.Length);
                this.Dispatcher.Invoke(new Action(() =>
                {
                    txtPin.Text = enc.GetString(buffer);
                }), null);
            }
        }

        private void btnVINWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Runs on the UI thread and blocks it for the whole ECU write; a false result
                // shows no message.
                if (_selectedECU.WriteVIN(txtVIN.Text))
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }

        private void btnIDRead_Click(object sender, RoutedEventArgs e)
        {
            // Same background read as on load, which lets the boxes be refreshed after a write.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                ReadIDs();
            });
        }

        private void btnModelWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectedECU.WriteModelNumber(txtModel.Text))
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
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
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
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
                // A false result shows no message, but the box is still cleared below.
                if (_selectedECU.SendPin(txtRegisterPin.Text))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }
                // Cleared after any completed SendPin call, success or not; if SendPin throws, the
                // catch is taken and the entered text stays.
                txtRegisterPin.Text = "";
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }
    }
}
