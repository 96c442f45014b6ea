/*
 * Reads a gauge's part number, model number and PIN with ISO 14229 requests and writes edited
 * values back through the ECU's own write methods. ReadIDs runs on a pool thread. It opens a
 * diagnostic session, then issues three ReadDataByIdentifier requests one after another. Each
 * result or error is passed to the UI thread through Dispatcher.Invoke. Each read is guarded on
 * its own, so a failure still lets the later reads run. The three write handlers trim the text,
 * cut it to a fixed length, call the ECU, and show a message box on success or on any exception.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using DealerDiagnosticSystem.UI.Windows;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Interaction logic for WriteDataPowersportsGaugeID
    /// </summary>
    public partial class WriteDataPowersportsGaugeID
    {
        /// <summary>
        /// Used through the IECU interface alone, with no cast to a concrete gauge type, for both
        /// the requests and the writes.
        /// </summary>
        private Models.ECU.IECU _selectedECU;

        public WriteDataPowersportsGaugeID(Models.ECU.IECU selectedECU)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            _selectedECU = selectedECU;
            Loaded += WriteDataPowersportsGaugeID_Loaded;
        }

        void WriteDataPowersportsGaugeID_Loaded(object sender, RoutedEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(state => ReadIDs());
        }

        private void ReadIDs()
        {
            // Reused for all three responses. This is safe to reuse because Dispatcher.Invoke is
            // synchronous, so each text box is set before the next read replaces the array.
            byte[] ecuResponseAsciiBytes;
            // ASCIIEncoding replaces bytes above 0x7F with '?' when decoding.
            ASCIIEncoding enc = new ASCIIEncoding();
            // Stays null when a request throws, which is how the checks below know to leave the
            // text box untouched.
            Iso14229Packet iso14229Packet = null;
            Iso14229Engine engine = (Iso14229Engine) _selectedECU.Protocol;
            try
            {
                // Opens the session with sub-function 0x01, the default session in ISO 14229. It
                // shares this try block with the part number read, so a failure here skips that
                // read as well.
                _selectedECU.Iso14229SendAndWait(1000, 0, service: Iso14229Service.DiagnosticSessionControl, data: new byte[] { 0x01 });
                // Identifier bytes 0x03, 0x00 request the part number.
                iso14229Packet = _selectedECU.Iso14229SendAndWait(1000, 0, service: Iso14229Service.ReadDataByIdentifier, data: new byte[] { 0x03, 0x00 });
            }
            catch (NackException ex)
            {
                // Adds the second byte of the negative response payload as two hex digits; a byte
                // of 10 shows as "0A".
                Dispatcher.Invoke(new Action(() =>
                {
                    PRIVIVANMessageBox.Show("Could not read Part Number.\n\n" + ex.Message + "\n\nNack value: " + ex.NackPacket.Payload[1].ToString("X2"), PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }));
            }
            catch (Exception ex)
            {
                // Any other exception shows only its message, with no payload byte.
                Dispatcher.Invoke(new Action(() =>
                {
                    PRIVIVANMessageBox.Show("Could not read Part Number.\n\n" + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }));
            }
            if (iso14229Packet != null)
            {
                // Drops the first two payload bytes and decodes the rest; a 10-byte payload gives
                // an 8-character string.
                ecuResponseAsciiBytes = new byte[iso14229Packet.Payload.Length - 2];
                Array.Copy(iso14229Packet.Payload, 2, ecuResponseAsciiBytes, 0, ecuResponseAsciiBytes.Length);
                Dispatcher.Invoke(new Action(() =>
                {
                    txtPartNumber.Text = enc.GetString(ecuResponseAsciiBytes);
                }));
            }
            // Reset so that a failed model number read cannot reuse the part number response.
            iso14229Packet = null;
            try
            {
                // Identifier 0x03, 0x02 requests the model number; the session request is not
                // repeated first.
                iso14229Packet = _selectedECU.Iso14229SendAndWait(1000, 0, service: Iso14229Service.ReadDataByIdentifier, data: new byte[] { 0x03, 0x02 });
            }
            catch (NackException ex)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    PRIVIVANMessageBox.Show("Could not read Model Number.\n\n" + ex.Message + "\n\nNack value: " + ex.NackPacket.Payload[1].ToString("X2"), PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }));
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    PRIVIVANMessageBox.Show("Could not read Model Number.\n\n" + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }));
            }
            if (iso14229Packet != null)
            {
                // Same two-byte skip as the part number response.
                ecuResponseAsciiBytes = new byte[iso14229Packet.Payload.Length - 2];
                Array.Copy(iso14229Packet.Payload, 2, ecuResponseAsciiBytes, 0, ecuResponseAsciiBytes.Length);
                Dispatcher.Invoke(new Action(() =>
                {
                    txtModel.Text = enc.GetString(ecuResponseAsciiBytes);
                }));
            }
            // Reset again before the PIN read for the same reason.
            iso14229Packet = null;
            try
            {
                // Identifier 0x03, 0x01 requests the PIN and is read last.
                iso14229Packet = _selectedECU.Iso14229SendAndWait(1000, 0, service: Iso14229Service.ReadDataByIdentifier, data: new byte[] { 0x03, 0x01 });
            }
            catch (NackException ex)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    PRIVIVANMessageBox.Show("Could not read PIN.\n\n" + ex.Message + "\n\nNack value: " + ex.NackPacket.Payload[1].ToString("X2"), PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }));
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    PRIVIVANMessageBox.Show("Could not read PIN.\n\n" + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }));
            }
            if (iso14229Packet != null)
            {
                // Same two-byte skip; the decoded remainder fills the PIN box.
                ecuResponseAsciiBytes = new byte[iso14229Packet.Payload.Length - 2];
                Array.Copy(iso14229Packet.Payload, 2, ecuResponseAsciiBytes, 0, ecuResponseAsciiBytes.Length);
                Dispatcher.Invoke(new Action(() =>
                {
                    txtPin.Text = enc.GetString(ecuResponseAsciiBytes);
                }));
            }
        }

        private void btnPartNumberWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // only allow 16 characters
                var newPartID = txtPartNumber.Text.ToString().Trim();
                // Allows up to 16 characters; a 20-character entry is sent as its first 16, and an
                // empty entry is sent as empty.
                newPartID = newPartID.Substring(0, Math.Min(16, newPartID.Length));
                // Called directly on the interface; a false return shows nothing.
                if (_selectedECU.WritePartNumber(newPartID))
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }

        private void btnIDRead_Click(object sender, RoutedEventArgs e)
        {
            // Reruns the whole sequence, including the session request, on a pool thread.
            ThreadPool.QueueUserWorkItem(state => ReadIDs());
        }

        private void btnModelWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // only allow 17 characters
                var newVIN = txtModel.Text.ToString().Trim();
                // Example: a 20-character entry keeps its first 17 characters.
                newVIN = newVIN.Substring(0, Math.Min(17, newVIN.Length));
                if (_selectedECU.WriteModelNumber(newVIN))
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
                // only allow 6 characters
                var newPIN = txtPin.Text.ToString().Trim();
                // Example: "1234567" becomes "123456"; shorter PINs pass unchanged.
                newPIN = newPIN.Substring(0, Math.Min(6, newPIN.Length));
                // Only a true return shows the confirmation; exceptions go to the catch below.
                if (_selectedECU.WritePIN(newPIN))
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }
    }
}
