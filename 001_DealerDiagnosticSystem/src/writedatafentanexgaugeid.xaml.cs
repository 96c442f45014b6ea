using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Text;
using DealerDiagnosticSystem.Models.ECU;
using mkLibrary.ThemeSelector;
using DealerDiagnosticSystem.Models;
using DealerDiagnosticSystem.UI.Windows;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using PRIVIVAN.DNL2.Core;
using DealerDiagnosticSystem.Properties;

namespace DealerDiagnosticSystem
{
    using static DealerDiagnosticSystem.Logging;
    /// <summary>
    /// Read Data procedure content for Fentanex Gauge system.
    /// </summary> 
    public partial class WriteDataFentanexGaugeID : UserControl
    {

        private IECU _selectedECU;


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="selectedECU"></param>
        public WriteDataFentanexGaugeID(IECU selectedECU)
        {
            MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            this._selectedECU = selectedECU;
            // Loaded can fire again each time the control is re-added to the visual tree, and each
            // time starts a fresh read.
            this.Loaded += new RoutedEventHandler(WriteDataFentanexGaugeID_Loaded);
        }

        void WriteDataFentanexGaugeID_Loaded(object sender, RoutedEventArgs e)
        {
            // Disable the form while the ID's are read.
            this.IsEnabled = false;

            // Read the ID's in the background.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(delegate(object state)
            {
                // Runs on a pool thread, so ReadIDs must reach every control through the
                // Dispatcher.
                ReadIDs();

                // Re-enable the form in the UI thread.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // Runs on a pool thread, so ReadIDs must reach every control through the
                    // Dispatcher.
                    this.IsEnabled = true;
                }));
            }));
        }

        private void GetVehicleEngineSerialRecord()
        {
            string[] resp = null;
            Iso14229Packet responseId03;
            try
            {
                // Bytes 0 and 1 of the reply are skipped. Byte 1 of the remaining record gives the
                // number of serial records to read.
                responseId03 = _selectedECU.Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDataByIdentifier, new byte[] { 0x1B }); // [$22][1B][00][00][00]
            }
            catch (NackException ex)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // Byte 1 of the negative response payload is shown in hex as the nack value.
                    PRIVIVANMessageBox.Show("Could not read Engine Serial record.\n\n" + ex.Message + "\n\n" + "Nack value: " + ex.NackPacket.Payload[1].ToString("X2"), PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }));
                return;
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    PRIVIVANMessageBox.Show("Could not read Engine Serial.\n\n" + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }));
                return;
            }

            byte[] recordID03 = null;
            if (responseId03 != null)
            {
                // Payload minus its first two bytes. A payload shorter than two bytes makes this
                // length negative and throws.
                recordID03 = new byte[responseId03.Payload.Length - 2];
                System.Array.Copy(responseId03.Payload, 2, recordID03, 0, recordID03.Length);
            }

            if (recordID03 != null)
            {
                // Each record number from 0 to recordCount - 1 is then read separately with id
                // 0x03.
                int recordCount = recordID03[1];
                resp = new string[recordCount];

                for (int recordNumber = 0; recordNumber < recordCount; ++recordNumber)
                {
                    try
                    {
                        // Read a data record.
                        byte[] data = ReadDataRecord(0x03, recordNumber);

                        if (data != null)
                        {
                            try
                            {
                                // Data from index 1 onward is decoded as ASCII.
                                resp[recordNumber] = Encoding.ASCII.GetString(data.Slice(1, data.Length - 1));
                            }
                            catch (Exception ex)
                            {
                                // A failed record becomes "Unavailable" so the array keeps one
                                // entry per record number.
                                resp[recordNumber] = "Unavailable";
                                Log.DebugException("Failed to parse engine serial number from gauge.", ex);
                            }
                        }
                        else
                        {
                            resp[recordNumber] = "Unavailable";
                            Log.Debug("Failed to read vehicle serial number record.");
                        }
                    }
                    catch (Exception ex)
                    {
                        resp[recordNumber] = "Unavailable";
                        Log.DebugException("Failed to read vehicle serial number record.", ex);
                    }
                }
            }
            else
            {
                resp = new string[0];
            }
        }

        /// <summary>
        /// Sends [id, recordNumber] by ReadDataByIdentifier and returns the payload without its
        /// first byte. Send errors are logged and rethrown so the caller can mark that record
        /// unavailable.
        /// </summary>
        private byte[] ReadDataRecord(byte id, int recordNumber)
        {
            Iso14229Packet response = null;
            try
            { 
                // The record number is cast to a byte, so only values 0-255 are sent as written.
                response = _selectedECU.Iso14229SendAndWait(1000, 0, Iso14229Service.ReadDataByIdentifier, new byte[] {id, (byte)recordNumber}); // [$22][id][record][00][00]
            }
            catch (Exception ex)
            {
                Log.TraceException("Failed to read data record with id: " + id.ToString() + " and record number: " + recordNumber.ToString() + ".", ex);
                throw;
            }
            // Drops payload byte 0, so callers index the record data from the second payload byte.
            byte[] respData = new byte[response.Payload.Length - 1];
            System.Array.Copy(response.Payload, 1, respData, 0, response.Payload.Length - 1);
            return respData;
        }

        private void ReadIDs()
        {
            VehicleRecord vr = null;
            // All includes PIN and EngineSerial, so both are fetched. Maintenance and DTC flags
            // are not acted on by GetVehicleRecord.
            VehicleRecord.VehicleRecordFlags flags = (VehicleRecord.VehicleRecordFlags.All);

            try
            {
                // Any exception from either read aborts the whole record, and the combo boxes keep
                // their previous contents.
                vr = GetVehicleRecord(flags);
            }
            catch (Exception ex)
            {
                Log.ErrorException("Failed to get vehicle record.", ex);

                // UI elements belong to the dispatcher thread, so the message box is marshalled
                // there.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    PRIVIVANMessageBox.Show("Could not read vehicle record.\n\n" + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }));

                return;
            }

            // Do UI Stuff
            this.Dispatcher.Invoke(new Action(() =>
            {
                

                // Cleared before refilling so repeated reads do not pile up entries.
                cmbEngineSn.Items.Clear();

                foreach (string sn in vr.EngineSerialNumber)
                {
                    ComboBoxItem cbox_PIN = new ComboBoxItem();
                    cbox_PIN.Content = sn.ToString();
                    cmbEngineSn.Items.Add(cbox_PIN);
                    // Selecting each new item in turn leaves the last record selected.
                    cmbEngineSn.SelectedItem = cbox_PIN;
                }

                cmbVIN.Items.Clear();

                foreach (string pin in vr.PIN)
                {
                    ComboBoxItem cbox_PIN = new ComboBoxItem();
                    cbox_PIN.Content = pin.ToString();
                    cmbVIN.Items.Add(cbox_PIN);
                    // Selecting each new item in turn leaves the last record selected.
                    cmbVIN.SelectedItem = cbox_PIN;
                }
            }));
        }

        private void btnIDRead_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the form blocks both Read buttons and the resets until the background read
            // re-enables it.
            this.IsEnabled = false;

            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(delegate(object state)
            {
                ReadIDs();

                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.IsEnabled = true;
                }));
            }));
        }

        private void btnResetPIN_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the ECU is not an ECU_Gauge_Fentanex, the as-cast yields null and the
                // resulting exception is shown by the catch. A false result shows nothing.
                if ((_selectedECU as ECU_Gauge_Fentanex).ResetPIN())
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }

        private void btnResetSN_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the ECU is not an ECU_Gauge_Fentanex, the as-cast yields null and the
                // resulting exception is shown by the catch. A false result shows nothing.
                if ((_selectedECU as ECU_Gauge_Fentanex).ResetSN())
                {
                    PRIVIVANMessageBox.Show(Properties.Resources.ValueWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }

        private void GetVehiclePINRecord(VehicleRecord vr)
        {
            // Filled in step with PIN: each record index adds exactly one entry, empty on failure,
            // so RawPIN[i] matches PIN[i].
            vr.RawPIN = new List<byte[]>(); //Initialise RawPIN
            Iso14229Packet responseId02 = null;
            byte[] recordID02 = null;
            try
            {
                // Each attempt first sends a session control request and ignores its errors, so
                // only a failed PIN read reaches the retry handling.
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    try
                    {
                        ((ECU_Gauge_Fentanex)_selectedECU).Iso14229SendAndWait(500, 2, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x01 });
                    }
                    catch
                    {
                        //Discard send and wait error. 
                    }
                    // Cleared on every attempt so a reply from an earlier try is never reused.
                    responseId02 = null;

                    // Get PIN
                    responseId02 = ((ECU_Gauge_Fentanex)_selectedECU).Iso14229SendAndWait(500, 0, Iso14229Service.ReadDataByLocalIdentifier, new byte[] { 0x12 }); // [$21][12][00][00][00]
                });
                
                // The whole payload is kept here, unlike the identifier read, so byte 1 is the
                // record count.
                recordID02 = new byte[responseId02.Payload.Length];
                System.Array.Copy(responseId02.Payload, 0, recordID02, 0, responseId02.Payload.Length);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in GetVehiclePINRecord(). ", ex);
                throw;
            }

            if (recordID02 != null)
            {
                // Byte 1 of the reply sets how many PIN records are then read with id 0x02.
                int recordCount = recordID02[1];
                vr.PIN = new string[recordCount];

                for (int recordNumber = 0; recordNumber < recordCount; ++recordNumber)
                {
                    try
                    {
                        // Read a data record.
                        byte[] data = ReadDataRecord(0x02, recordNumber);

                        if (data != null)
                        {
                            vr.RawPIN.Add(data);

                            try
                            {
                                // Parse failures become "Unavailable" but the raw bytes stay in
                                // RawPIN.
                                vr.PIN[recordNumber] = ParsePINIso15765M3D(data);
                            }
                            catch (Exception ex)
                            {
                                Log.DebugException("Failed to parse PIN from gauge.", ex);
                                vr.PIN[recordNumber] = "Unavailable";
                            }
                        }
                        else
                        {
                            // Placeholder keeps RawPIN index-aligned with PIN.
                            vr.RawPIN.Add(new byte[0]);
                            vr.PIN[recordNumber] = "Unavailable";
                            Log.Debug("Failed to read vehicle PIN record.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Placeholder keeps RawPIN index-aligned with PIN.
                        vr.RawPIN.Add(new byte[0]);
                        vr.PIN[recordNumber] = "Unavailable";
                        Log.DebugException("Failed to read vehicle PIN record.", ex);
                    }
                }
            }
            else
            {
                vr.PIN = new string[0];
            }
        }

        /// <summary>
        /// Walks the data as elements of [type][length][length bytes], starting at index 1. A PIN
        /// is a type 0x01 element of length 0x11 (17 ASCII characters). Throws if none is found.
        /// </summary>
        private string ParsePINIso15765M3D(byte[] pinData)
        {
            int parsePos = 1;           // Position we are going to parse.
            string pin = "";            // PIN string to be returned.

            Log.Trace("Attempting to parse PIN. Raw value is: " + pinData.ToHexString());

            // Search through the data looking for a 0x01 element with length 0x11.
            while (parsePos + 2 < pinData.Length)
            {
                // Example: at index 1, a type 0x05 element of length 3 moves the scan to 1 + 3 + 2
                // = 6.
                if (pinData[parsePos + 0] == 0x01)
                {
                    // Check if the PIN has been specified.
                    if (pinData[parsePos + 1] != 0x11)
                    {
                        // PIN is not present.  Return an empty string.
                        break;
                    }

                    // Throws if fewer than 17 bytes remain after the length byte; the catch then
                    // leaves the PIN empty.
                    try
                    {
                        // Parse the ASCII PIN.
                        pin = Encoding.ASCII.GetString(pinData, parsePos + 2, 17);
                    }
                    catch (Exception ex)
                    {
                        // Incorrect PIN format.
                        Log.ErrorException("Incorrect PIN format", ex);
                        // A found but unreadable PIN stops the scan rather than searching further.
                        break;
                    }

                    // Success!
                    break;
                }

                // Try the next parse location.
                parsePos += pinData[parsePos + 1] + 2;
            }

            // Reached when there is no 0x01 element, its length is not 0x11, or the decode failed.
            // The caller turns this into "Unavailable".
            if (string.IsNullOrEmpty(pin))
            {
                throw new Exception("Failed to parse PIN.");
            }

            return pin;
        }

        private VehicleRecord GetVehicleRecord(VehicleRecord.VehicleRecordFlags flags)
        {
            VehicleRecord vr = new VehicleRecord();

            // Get PIN.
            if ((flags & VehicleRecord.VehicleRecordFlags.PIN) == VehicleRecord.VehicleRecordFlags.PIN)
            {
                // PIN is read before the engine serial, so a PIN failure prevents the serial read.
                GetVehiclePINRecord(vr);
            }

            // Get Engine Serial Number.
            if ((flags & VehicleRecord.VehicleRecordFlags.EngineSerial) == VehicleRecord.VehicleRecordFlags.EngineSerial)
            {
                GetVehicleEngineSerialRecord(vr);
            }

            return vr;
        }

        private void GetVehicleEngineSerialRecord(VehicleRecord vr)
        {
            Iso14229Packet responseId03 = null;
            byte[] recordID03 = null;
            try
            {
                // Same pattern as the PIN read: session control errors are ignored, and only the
                // engine serial read drives the retry.
                App.TheTool.SendAndWaitWithRetry(0, () =>
                {
                    try
                    {
                        ((ECU_Gauge_Fentanex)_selectedECU).Iso14229SendAndWait(500, 2, Iso14229Service.DiagnosticSessionControl, new byte[] { 0x01 });
                    }
                    catch
                    {
                        //Discard send and wait error. 
                    }
                    // Cleared on every attempt so a reply from an earlier try is never reused.
                    responseId03 = null;

                    //Request Engine Serial Read
                    responseId03 = ((ECU_Gauge_Fentanex)_selectedECU).Iso14229SendAndWait(500, 0, Iso14229Service.ReadDataByLocalIdentifier, new byte[] { 0x1B }); // [$21][1B][00][00][00]
                });

                recordID03 = new byte[responseId03.Payload.Length];
                System.Array.Copy(responseId03.Payload, 0, recordID03, 0, responseId03.Payload.Length);
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in GetVehicleEngineSerialRecord(). ", ex);
                throw;
            }

            if (recordID03 != null)
            {
                // Byte 1 of the full payload gives the record count. A count of zero leaves an
                // empty array.
                int recordCount = recordID03[1];
                vr.EngineSerialNumber = new string[recordCount];
                for (int recordNumber = 0; recordNumber < recordCount; ++recordNumber)
                {
                    try
                    {
                        // Read a data record.
                        byte[] data = ReadDataRecord(0x03, recordNumber);

                        if (data != null)
                        {
                            try
                            {
                                // Data from index 1 onward is decoded as ASCII.
                                vr.EngineSerialNumber[recordNumber] = Encoding.ASCII.GetString(data.Slice(1, data.Length - 1));
                            }
                            catch (Exception ex)
                            {
                                vr.EngineSerialNumber[recordNumber] = "Unavailable";
                                Log.DebugException("Failed to parse engine serial number from gauge.", ex);
                            }
                        }
                        else
                        {
                            vr.EngineSerialNumber[recordNumber] = "Unavailable";
                            Log.Debug("Failed to read vehicle serial number record.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any per-record failure yields "Unavailable", so every record index gets
                        // a string.
                        vr.EngineSerialNumber[recordNumber] = "Unavailable";
                        Log.DebugException("Failed to read vehicle serial number record.", ex);
                    }
                }
            }
            else
            {
                vr.EngineSerialNumber = new string[0];
            }
        }
    }

    #region Classes

    /// <summary>
    /// Holder for the values read from the gauge. Only PIN, RawPIN and EngineSerialNumber are
    /// filled on this screen.
    /// </summary>
    internal class VehicleRecord
    {
        /// <summary>
        /// Raw Personal Identification Number.
        /// </summary>
        public IList<byte[]> RawPIN { get; set; }

        /// <summary>
        /// Personal Identification Number.
        /// </summary>
        public string[] PIN { get; set; } //? bytes ASCII.

        /// <summary>
        /// Engine Serial Number
        /// </summary>
        public string[] EngineSerialNumber { get; set; } //? bytes ASCII

        /// <summary>
        /// Maintenance Records.
        /// </summary>
        public MaintenanceRecord[] MaintenanceRecords { get; set; }

        /// <summary>
        /// DTC Records.
        /// </summary>
        public ArchivedDTC[] DTCRecords { get; set; }

        /// <summary>
        /// VehicleRecord flags.
        /// </summary>
        [Flags]
        public enum VehicleRecordFlags
        {
            PIN = 0x01,
            EngineSerial = 0x02,
            Maintenance = 0x04,
            DTC = 0x08,
            /// <summary>
            /// All is the four flags combined: 0x01 | 0x02 | 0x04 | 0x08 = 0x0f.
            /// </summary>
            All = 0x0f
        }

        public class MaintenanceRecord
        {
            /// <summary>
            /// Information about the late service (oil/spark plug) reminder
            /// which was present at the time this maintenance record was created
            /// </summary>
            public ResetReminder Reminder { get; set; }

            /// <summary>
            /// The odometer reading (in hours) at the time this record was created.
            /// </summary>
            public float OdometerHours { get; set; }

            /// <summary>
            /// The odometer reading (in miles) at the time this record was created.
            /// </summary>
            public float OdometerMiles { get; set; }

            /// <summary>
            /// Contains the count value of eeprom writes at the time this
            /// record was created, allowing the host application to identify the
            /// order in which individual records were created.
            /// </summary>
            public uint WriteCounter { get; set; }

            /// <summary>
            /// True if the record data has a valid CRC, false otherwise.
            /// </summary>
            public bool ValidRecord { get; set; }

            public class ResetReminder
            {
                public enum ReminderType
                {
                    Oil,
                    SparkPlug
                };

                /// <summary>
                /// True if the service reminder was corrected before service was actually
                /// performed.
                /// </summary>
                public bool ResetBeforeReminder { get; set; }

                /// <summary>
                /// Oil or spark plug reminder.
                /// </summary>
                public ReminderType Type { get; set; }
            }
        }

        public class ArchivedDTC
        {
            /// <summary>
            /// Raw ArchivedDTC.
            /// </summary>
            public byte[] RawDTC { get; set; }

            /// <summary>
            /// List of Diangostic Trouble Codes.
            /// </summary>
            public List<string> DTCs { get; set; }

            /// <summary>
            /// The odometer reading (in hours) at the time this record was created.
            /// </summary>
            public float OdometerHours { get; set; }

            /// <summary>
            /// The odometer reading (in miles) at the time this record was created.
            /// </summary>
            public float OdometerMiles { get; set; }

            /// <summary>
            /// Contains the count value of eeprom writes at the time this
            /// record was created, allowing the host application to identify the
            /// order in which individual records were created.
            /// </summary>
            public uint WriteCounter { get; set; }

            /// <summary>
            /// True if the record data has a valid CRC, false otherwise.
            /// </summary>
            public bool ValidRecord { get; set; }
        }
    }
    #endregion
}
