/*
 * Provides a WPF panel that reads and writes a set of numeric settings on a selected ECU. On load,
 * or when the read button is clicked, a thread-pool worker reads each setting with an ISO 14229
 * ReadDataByIdentifier request. It decodes each reply into decimal text and then fills every text
 * box in one dispatcher call. Each write button parses its own text box as an unsigned 16-bit
 * number and passes it to a matching write method on the ECU. A message box reports success or any
 * exception; input that does not parse, and a write that returns false, both do nothing visible.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DealerDiagnosticSystem.Models.ECU;
using DealerDiagnosticSystem.Properties;
using DealerDiagnosticSystem.UI.Windows;

namespace DealerDiagnosticSystem
{
    public partial class WriteDataWeldetorConfig : UserControl
    {
        /// <summary>
        /// ECU given to the constructor and used by every read and write; most write handlers cast
        /// it to ECU_Engine_Weldetor_2S_Snow.
        /// </summary>
        private IECU _selectedECU;

        /// <summary>
        /// Sets the theme before InitializeComponent builds the XAML content. The first read is
        /// deferred to Loaded so that it starts only once the control is in the visual tree.
        /// </summary>
        public WriteDataWeldetorConfig(IECU selectedECU)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            _selectedECU = selectedECU;

            Loaded += WriteDataWeldetorConfig_Loaded;
        }

        private void WriteDataWeldetorConfig_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs the reads off the UI thread so the blocking request and response calls do not
            // freeze the panel. WPF can raise Loaded again when the control is re-attached, and
            // each time it does, another full read runs.
            System.Threading.ThreadPool.QueueUserWorkItem(s => ReadOffsets());
        }

        /// <summary>
        /// Runs on a worker thread. Its seventeen reads are sequential, so each one waits for the
        /// previous reply or failure before sending. A read that fails returns null, and assigning
        /// null to a text box leaves it empty, so stale values are cleared rather than kept.
        /// </summary>
        private void ReadOffsets()
        {
            string injectorOffsetMAG = ReadOffset(0x5000, "MAG Injector Offset");
            string injectorOffsetPTO = ReadOffset(0x5001, "PTO Injector Offset");
            string oilPumpOffset = ReadOffset(0x5004, "Oil Pump Offset");
            string vSSCalValue = ReadOffset(0x5005, "VSS Cal Value");
            string engineHour = ReadOffset(0x010A, "Engine Hour");
            string firstStartReset = ReadOffset(0x010B, "First Start Reset");
            string magInjPulses = ReadOffset(0x010C, "Mag Inj Pulses");
            string ptoInjPulses = ReadOffset(0x010D, "PTO Inj Pulses");
            string popReset = ReadOffset(0x0138, "POP Reset");
            string ptoInj1Val = ReadOffset(0x500C, "PTO Inj. 1 Value");
            string ptoInj2Val = ReadOffset(0x500E, "PTO Inj. 2 Value");
            string ptoInj3Val = ReadOffset(0x5010, "PTO Inj. 3 Value");
            string ptoInj4Val = ReadOffset(0x5012, "PTO Inj. 4 Value");
            string magInj1Val = ReadOffset(0x500D, "MAG Inj. 1 Value");
            string magInj2Val = ReadOffset(0x500F, "MAG Inj. 2 Value");
            string magInj3Val = ReadOffset(0x5011, "MAG Inj. 3 Value");
            string magInj4Val = ReadOffset(0x5013, "MAG Inj. 4 Value");

            // Marshals all the text box updates onto the UI thread in one call. WPF controls can
            // only be touched from their owning thread, and setting Text directly from the worker
            // would throw.
            Dispatcher.Invoke(new Action(() =>
            {
                txtInjectorOffsetMAG.Text = injectorOffsetMAG;
                txtInjectorOffsetPTO.Text = injectorOffsetPTO;
                txtOilPumpOffset.Text = oilPumpOffset;
                txtVSSCalValue.Text = vSSCalValue;
                txtEngineHour.Text = engineHour;
                txtFirstStartReset.Text = firstStartReset;
                txtMagInjPulses.Text = magInjPulses;
                txtPtoInjPulses.Text = ptoInjPulses;
                txtPopReset.Text = popReset;
                txtPtoInj1Value.Text = ptoInj1Val;
                txtPtoInj2Value.Text = ptoInj2Val;
                txtPtoInj3Value.Text = ptoInj3Val;
                txtPtoInj4Value.Text = ptoInj4Val;
                txtMagInj1Value.Text = magInj1Val;
                txtMagInj2Value.Text = magInj2Val;
                txtMagInj3Value.Text = magInj3Val;
                txtMagInj4Value.Text = magInj4Val;
            }));
        }

        /// <summary>
        /// Returns the identifier's value as decimal text, or null when there is no reply, no data,
        /// or an exception. A negative acknowledgement is only logged, while any other exception is
        /// also shown to the user on the UI thread.
        /// </summary>
        private string ReadOffset(ushort id, string msgName)
        {
            PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Packet packet = null;
            var dnl2Engine = (PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Engine)_selectedECU.Protocol;
            // Stays null on every failure path, and callers put that null straight into the text
            // box.
            string retVal = null;
            try
            {
                // The identifier is sent high byte first, so 0x500C becomes the two request bytes
                // 0x50, 0x0C.
                packet = _selectedECU.Iso14229SendAndWait(
                    1000,
                    0,
                    PRIVIVAN.DNL2.Core.Protocols.Iso14229.Iso14229Service.ReadDataByIdentifier,
                    new byte[] { (byte)(id >> 8), (byte)(id & 0x00FF) });
            }
            catch (PRIVIVAN.DNL2.Core.Protocols.Iso14229.NackException nackExp)
            {
                // Logs the second payload byte of the negative response as the NACK value. No
                // message box appears for this case, so a refused read shows only as an empty
                // field.
                Logging.Log.DebugException(string.Format("Error reading offset {0} ({1}), Nack value: {2}", id, msgName, nackExp.NackPacket.Payload[1].ToString("X2")), nackExp);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException(string.Format("Error reading offset {0} ({1}) ", id, msgName), ex);
                // Goes through the Dispatcher because this method runs on the worker thread and
                // the message box is UI.
                Dispatcher.Invoke(new Action(() =>
                {
                    PRIVIVANMessageBox.Show("Could not read " + msgName + ".\n\n" + ex.Message,
                    PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok,
                    false);
                }));
            }

            if (packet != null)
            {
                // The reply's value starts after the first two payload bytes, so a payload of two
                // bytes or fewer carries no data.
                if (packet.Payload.Length > 2)
                {
                    var value = new byte[packet.Payload.Length - 2];
                    // With two or more data bytes, the bytes are reversed and the first two are
                    // read by BitConverter. On a little-endian host this yields the last two data
                    // bytes as a big-endian number. For example, data 0x01 0x2C reverses to 0x2C
                    // 0x01 and reads as 0x012C, which is 300.
                    if (value.Length > 1)
                    {
                        Array.Copy(packet.Payload, 2, value, 0, value.Length);
                        Array.Reverse(value);
                        retVal = BitConverter.ToUInt16(value, 0).ToString();
                        Logging.Log.Debug(string.Format("Read offset {0} ({1}), {2} bytes, {3}", id, msgName, value.Length, retVal));
                    }
                    else if (value.Length < 1)
                    {
                        Logging.Log.Debug(string.Format("Error reading offset {0} ({1}) b.Lenght={2}", id, msgName, value.Length));
                    }
                    else
                    {
                        // A single data byte is returned as its plain decimal value, for example
                        // 0x07 gives "7".
                        Array.Copy(packet.Payload, 2, value, 0, value.Length);
                        retVal = value[0].ToString();
                        Logging.Log.Debug(string.Format("Read offset {0} ({1}), 1 byte, {2}", id, msgName, retVal));
                    }
                }
                else
                {
                    Logging.Log.Debug(string.Format("Error reading offset {0} ({1}) no data.", id, msgName));
                }
            }
            else
            {
                Logging.Log.Debug(string.Format("Error reading offset {0} ({1}) no response.", id, msgName));
            }
            return retVal;
        }

        /// <summary>
        /// Each write handler follows the same pattern: TryParse, and if that fails the write is
        /// skipped silently. The success message appears only when the parse succeeds and the ECU
        /// write returns true. Exceptions from the ECU call are shown as their message.
        /// </summary>
        private void btnInjectorOffsetMAGWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ushort injectorOffsetMAG;
                // The && short-circuits, so nothing is sent when the text is empty, negative,
                // non-numeric or above 65535.
                if (UInt16.TryParse(txtInjectorOffsetMAG.Text, out injectorOffsetMAG)
                    && _selectedECU.WriteInjectorOffset(injectorOffsetMAG))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnInjectorOffsetPTOWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ushort injectorOffsetPTO;
                // Calls a write method on IECU itself, like the MAG handler, so it needs no cast.
                if (UInt16.TryParse(txtInjectorOffsetPTO.Text, out injectorOffsetPTO)
                    && _selectedECU.WriteInjectorOffsetPTO(injectorOffsetPTO))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnVSSCalValueWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ushort vssCalValue;
                if (UInt16.TryParse(txtVSSCalValue.Text, out vssCalValue)
                    && (_selectedECU as ECU_Engine_Weldetor_2S_Snow).WriteVSSCalValue(vssCalValue))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnEngineHourWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ushort engineHour;
                if (UInt16.TryParse(txtEngineHour.Text, out engineHour)
                    && (_selectedECU as ECU_Engine_Weldetor_2S_Snow).WriteEngineHour(engineHour))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnFirstStartResetWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ushort firstStartReset;
                if (UInt16.TryParse(txtFirstStartReset.Text, out firstStartReset)
                    && (_selectedECU as ECU_Engine_Weldetor_2S_Snow).WriteFirstStartReset(firstStartReset))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnMagInjPulsesWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ushort magInjPulses;
                if (UInt16.TryParse(txtMagInjPulses.Text, out magInjPulses)
                    && (_selectedECU as ECU_Engine_Weldetor_2S_Snow).WriteMagInjPulses(magInjPulses))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnPtoInjPulsesWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ushort ptoInjPulses;
                if (UInt16.TryParse(txtPtoInjPulses.Text, out ptoInjPulses)
                    && (_selectedECU as ECU_Engine_Weldetor_2S_Snow).WritePtoInjPulses(ptoInjPulses))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnPopResetWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ushort popReset;
                if (UInt16.TryParse(txtPopReset.Text, out popReset)
                    && (_selectedECU as ECU_Engine_Weldetor_2S_Snow).WritePopReset(popReset))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnPtoInj1ValueWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ushort ptoInj1Value;
                // The PTO and MAG per-injector handlers from here on differ only in the text box
                // read and the write method called.
                if (UInt16.TryParse(txtPtoInj1Value.Text, out ptoInj1Value)
                    && (_selectedECU as ECU_Engine_Weldetor_2S_Snow).WritePtoInj1Value(ptoInj1Value))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnPtoInj2ValueWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ushort ptoInj2Value;
                // Same pattern as the PTO injector 1 handler.
                if (UInt16.TryParse(txtPtoInj2Value.Text, out ptoInj2Value)
                    && (_selectedECU as ECU_Engine_Weldetor_2S_Snow).WritePtoInj2Value(ptoInj2Value))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnPtoInj3ValueWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ushort ptoInj3Value;
                // Same pattern as the PTO injector 1 handler.
                if (UInt16.TryParse(txtPtoInj3Value.Text, out ptoInj3Value)
                    && (_selectedECU as ECU_Engine_Weldetor_2S_Snow).WritePtoInj3Value(ptoInj3Value))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnPtoInj4ValueWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ushort ptoInj4Value;
                // Same pattern as the PTO injector 1 handler.
                if (UInt16.TryParse(txtPtoInj4Value.Text, out ptoInj4Value)
                    && (_selectedECU as ECU_Engine_Weldetor_2S_Snow).WritePtoInj4Value(ptoInj4Value))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnMagInj1ValueWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ushort magInj1Value;
                // Same pattern as the PTO injector handlers, using the MAG write methods.
                if (UInt16.TryParse(txtMagInj1Value.Text, out magInj1Value)
                    && (_selectedECU as ECU_Engine_Weldetor_2S_Snow).WriteMagInj1Value(magInj1Value))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnMagInj2ValueWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ushort magInj2Value;
                // Same pattern as the MAG injector 1 handler.
                if (UInt16.TryParse(txtMagInj2Value.Text, out magInj2Value)
                    && (_selectedECU as ECU_Engine_Weldetor_2S_Snow).WriteMagInj2Value(magInj2Value))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnMagInj3ValueWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ushort magInj3Value;
                // Same pattern as the MAG injector 1 handler.
                if (UInt16.TryParse(txtMagInj3Value.Text, out magInj3Value)
                    && (_selectedECU as ECU_Engine_Weldetor_2S_Snow).WriteMagInj3Value(magInj3Value))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnMagInj4ValueWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ushort magInj4Value;
                // Same pattern as the MAG injector 1 handler.
                if (UInt16.TryParse(txtMagInj4Value.Text, out magInj4Value)
                    && (_selectedECU as ECU_Engine_Weldetor_2S_Snow).WriteMagInj4Value(magInj4Value))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnOilPumpPrime_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Passes null as the only argument, and a confirmation is shown only when the
                // routine call returns true.
                if (_selectedECU.OilPumpPrime(null))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.StartedOilPumpPrimeRoutine, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnOilPumpOffsetWrite_Click(object sender, RoutedEventArgs e)
        {
            // Accumulator for the three parsed groups; ushort addition wraps modulo 65536 in the
            // default unchecked context.
            ushort intValue = 0;

            try
            {
                // Reads the text as three consecutive four-character groups at offsets 0, 4 and 8
                // and sums their numeric values. For example, "000100020003" gives 1 + 2 + 3 = 6.
                // Text shorter than twelve characters makes Substring throw, and a non-numeric
                // group makes Parse throw.
                for (int i = 0; i < 12; i += 4)
                {
                    intValue += UInt16.Parse(txtOilPumpOffset.Text.Substring(i, 4));
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(
                    "Invalid Oil Pump Offset data.\n\n" + ex.Message,
                    PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok,
                    false);
                // Stops here so that no partial or zero value is written after a parse failure.
                return;
            }

            try
            {
                // The write is in its own try block so that ECU errors are reported with their
                // plain message, separate from the invalid-data message above.
                if (_selectedECU.WriteOilPumpOffset(intValue))
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
            }
        }

        private void btnOffsetRead_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the load-time read on the thread pool; every field is refreshed, including
            // any the user has edited but not written.
            System.Threading.ThreadPool.QueueUserWorkItem(s => ReadOffsets());
        }
    }
}
