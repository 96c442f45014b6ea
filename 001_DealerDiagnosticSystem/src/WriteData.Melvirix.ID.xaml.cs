/*
 * Reads six values from an engine ECU with raw ISO 14229 ReadDataByIdentifier requests and shows
 * them in text boxes, and writes each value back through ECU methods, plus sends a separately
 * entered PIN. ReadIDs runs on a thread-pool thread on load and on the read button. It performs
 * the reads in a fixed order, each with its own error handling, so one failure shows a message box
 * and the remaining reads still run. Each response has its first two payload bytes dropped, and
 * the rest is shown as ASCII text or, for the last two reads, as a big-endian 16-bit number. Write
 * handlers run on the UI thread and never disable the control.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Text;
using System.Threading;
using System.Windows;
using DealerDiagnosticSystem.Models.ECU;
using DealerDiagnosticSystem.UI.Windows;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using ECU_Engine_Melvirix_Snow = DealerDiagnosticSystem.Models.ECU.ECU_Engine_Melvirix_Snow;

namespace DealerDiagnosticSystem
{
    public partial class WriteDataMelvirixID : UserControl
    {
        /// <summary>
        /// Read code uses it only through IECU and its Protocol, which must be an Iso14229Engine.
        /// The VSS cal and engine hours writes also cast it to ECU_Engine_Melvirix_Snow, and for
        /// any other ECU type they fail with InvalidCastException, shown in a message box.
        /// </summary>
        private IECU _selectedECU;
        public WriteDataMelvirixID(IECU selectedECU)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            _selectedECU = selectedECU;
            Loaded += WriteDataMelvirixID_Loaded;
            
        }
        void WriteDataMelvirixID_Loaded(object sender, RoutedEventArgs e)
        {
            // Unlike the Fentanex screen, nothing is disabled here, so write buttons stay usable
            // while the read runs.
            ThreadPool.QueueUserWorkItem(delegate
                                             {
                                                 ReadIDs();
                                             });

        }
        /// <summary>
        /// Runs on a worker thread, so every message box and text box update goes through
        /// Dispatcher.Invoke, which blocks the worker until the UI thread has run it. Boxes are not
        /// cleared beforehand, so a value whose read fails keeps whatever text it had.
        /// </summary>
        private void ReadIDs()
        {
            // ASCIIEncoding turns any byte above 0x7F into '?', so non-ASCII data shows as
            // question marks.
            ASCIIEncoding enc = new ASCIIEncoding();
            Iso14229Packet response = null;
            // This cast sits outside every try block, so a protocol that is not an Iso14229Engine
            // throws before any request is sent.
            Iso14229Engine engine = (Iso14229Engine)(_selectedECU.Protocol);
            try
            {
                // Switches to the default diagnostic session (sub-function 0x01) before the first
                // read, and its response is discarded. It shares the VIN try block, so if it fails
                // the VIN request is skipped and the error is labelled as a VIN failure, while the
                // later reads still go ahead.
                _selectedECU.Iso14229SendAndWait(1000, 0, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x01 });
                // 0xF190 is the ISO 14229 identifier for the VIN; the other identifiers below are
                // known here only by their error messages.
                response = _selectedECU.Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDataByIdentifier, new byte[] { 0xF1, 0x90 });
            }
            catch (NackException ex)
            {
                // A NackException carries the negative response, and its second payload byte is
                // shown as two uppercase hex digits, for example 0x0A as 0A.
                this.Dispatcher.Invoke(new Action(() => PRIVIVANMessageBox.Show("Could not read VIN.\n\n" + ex.Message + "\n\nNack value: " + ex.NackPacket.Payload[1].ToString("X2"), PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false)));
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(new Action(() => PRIVIVANMessageBox.Show("Could not read VIN.\n\n" + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false)));
            }

            // response is still null when the request threw, which skips decoding and leaves the
            // box unchanged.
            if (response != null)
            {
                // Drops the first two payload bytes and keeps the rest, so a 19-byte payload gives
                // 17 characters. The payload must hold at least two bytes, because a shorter one
                // makes the array length negative.
                byte[] result = new byte[response.Payload.Length - 2];
                Array.Copy(response.Payload, 2, result, 0, result.Length);
                this.Dispatcher.Invoke(new Action(() => txtVIN.Text = enc.GetString(result)));
            }

            // Reset before each request so that a failed read cannot decode the previous
            // identifier's response.
            response = null;
            try
            {
                response = _selectedECU.Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDataByIdentifier, new byte[] { 0xF1, 0xA0 });
            }
            catch (NackException ex)
            {
                this.Dispatcher.Invoke(new Action(() => PRIVIVANMessageBox.Show("Could not read Model Number.\n\n" + ex.Message + "\n\nNack value: " + ex.NackPacket.Payload[1].ToString("X2"), PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false)));
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(new Action(() => PRIVIVANMessageBox.Show("Could not read Model Number.\n\n" + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false)));
            }

            if (response != null)
            {
                byte[] result = new byte[response.Payload.Length - 2];
                Array.Copy(response.Payload, 2, result, 0, result.Length);
                this.Dispatcher.Invoke(new Action(() => txtModel.Text = enc.GetString(result)));
            }


            response = null;
            try
            {
                response = _selectedECU.Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDataByIdentifier, new byte[] { 0x50, 0x07 });
            }
            catch (NackException ex)
            {
                this.Dispatcher.Invoke(new Action(() => PRIVIVANMessageBox.Show("Could not read PIN.\n\n" + ex.Message + "\n\nNack value: " + ex.NackPacket.Payload[1].ToString("X2"), PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false)));
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(new Action(() => PRIVIVANMessageBox.Show("Could not read PIN.\n\n" + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false)));
            }

            if (response != null)
            {
                byte[] result = new byte[response.Payload.Length - 2];
                Array.Copy(response.Payload, 2, result, 0, result.Length);
                this.Dispatcher.Invoke(new Action(() => txtPin.Text = enc.GetString(result)));
            }

            response = null;
            try
            {
                response = _selectedECU.Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDataByIdentifier, new byte[] { 0xF1, 0xA2 });
            }
            catch (NackException ex)
            {
                this.Dispatcher.Invoke(new Action(() => PRIVIVANMessageBox.Show("Could not read Part Number.\n\n" + ex.Message + "\n\nNack value: " + ex.NackPacket.Payload[1].ToString("X2"), PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false)));
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(new Action(() => PRIVIVANMessageBox.Show("Could not read Part Number.\n\n" + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false)));
            }

            if (response != null)
            {
                byte[] result = new byte[response.Payload.Length - 2];
                Array.Copy(response.Payload, 2, result, 0, result.Length);
                this.Dispatcher.Invoke(new Action(() => txtPartNumber.Text = enc.GetString(result)));
            }

            response = null;
            try
            {
                response = _selectedECU.Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDataByIdentifier, new byte[] { 0x50, 0x05 });
            }
            catch (NackException ex)
            {
                this.Dispatcher.Invoke(new Action(() => PRIVIVANMessageBox.Show("Could not read VSS Cal Value.\n\n" + ex.Message + "\n\nNack value: " + ex.NackPacket.Payload[1].ToString("X2"), PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false)));
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(new Action(() => PRIVIVANMessageBox.Show("Could not read VSS Cal Value.\n\n" + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false)));
            }

            if (response != null)
            {
                byte[] result = new byte[response.Payload.Length - 2];
                Array.Copy(response.Payload, 2, result, 0, result.Length);
                this.Dispatcher.Invoke(new Action(() =>
                                                      {
                                                          // The payload holds the number most significant byte
                                                          // first, and reversing it suits BitConverter on a
                                                          // little-endian host: 0x01 0x2C becomes 2C 01, read
                                                          // as 300. If more than two bytes came back, ToUInt16
                                                          // reads only the last two, reversed.
                                                          Array.Reverse(result);
                                                          txtVSSCal.Text = BitConverter.ToUInt16(result, 0).ToString();
                                                      }));
            }

            response = null;
            try
            {
                response = _selectedECU.Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDataByIdentifier, new byte[] { 0x01, 0x0E });
            }
            catch (NackException ex)
            {
                this.Dispatcher.Invoke(new Action(() => PRIVIVANMessageBox.Show("Could not read Engine Hours.\n\n" + ex.Message + "\n\nNack value: " + ex.NackPacket.Payload[1].ToString("X2"), PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false)));
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(new Action(() => PRIVIVANMessageBox.Show("Could not read Engine Hours.\n\n" + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false)));
            }

            if (response != null)
            {
                byte[] result = new byte[response.Payload.Length - 2];
                Array.Copy(response.Payload, 2, result, 0, result.Length);
                this.Dispatcher.Invoke(new Action(() =>
                                                      {
                                                          Array.Reverse(result);
                                                          // The raw count is in tenths: bytes 0x04 0xD2 give
                                                          // 1234, shown as 123.4 and formatted with the
                                                          // current culture, which float.Parse in the engine
                                                          // hours write also uses.
                                                          txtEngineHours.Text = ((float)BitConverter.ToUInt16(result, 0) * 0.1).ToString();
                                                      }));
            }
        }

        /// <summary>
        /// Runs on the UI thread without disabling the control. A false result shows no message,
        /// and an exception shows its message.
        /// </summary>
        private void btnVINWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectedECU.WriteVIN(txtVIN.Text))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        /// <summary>
        /// Nothing stops a second click from starting another read while the first is still running
        /// on a worker thread.
        /// </summary>
        private void btnIDRead_Click(object sender, RoutedEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(delegate
                                             {
                                                 ReadIDs();
                                             });
        }

        private void btnModelWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The box text is passed unchanged, with no length or format check in this
                // handler.
                if (_selectedECU.WriteModelNumber(txtModel.Text))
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
                if (_selectedECU.WritePIN(txtPin.Text))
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
                // The box is cleared after SendPin returns, whether true or false, but keeps its
                // text when SendPin throws, because the throw skips this line.
                txtRegisterPin.Text = "";
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnPartNumberWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectedECU.WritePartNumber(txtPartNumber.Text))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
                txtRegisterPin.Text = "";
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        /// <summary>
        /// Counterpart of the VSS read: the box text is sent as a 16-bit number, so the value shown
        /// by a read can be written back unchanged.
        /// </summary>
        private void btnVSSCalWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ushort.Parse limits the value to the range 0 to 65535. Empty, non-numeric or
                // out-of-range text throws, and the catch shows that error. The cast requires an
                // ECU_Engine_Melvirix_Snow.
                var vsscalvalue = ushort.Parse(txtVSSCal.Text);
                if (((ECU_Engine_Melvirix_Snow) _selectedECU).WriteVSSCalValue(vsscalvalue))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnEngineHoursWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Converts hours back to tenths, so "12.5" gives 125. The cast truncates, so
                // "12.57" gives 125.7 and then 125. float.Parse uses the current culture, and
                // empty or non-numeric text throws into the catch below.
                var enginehours = (ushort)(float.Parse(txtEngineHours.Text) * 10);
                if (((ECU_Engine_Melvirix_Snow)_selectedECU).WriteEngineHours(enginehours))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

    }
}
