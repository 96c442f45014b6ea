/*
 * Runs two ECU actions for this control and reports each result or failure in a message box. The
 * torque offset reset first gets Customer1 security access and then sends a RoutineControl
 * request. The torque read sends a ReadDataByIdentifier request and shows the scaled value in a
 * text box. Both handlers call the ECU directly on the UI thread, so the window stays busy until
 * the ECU replies or the call fails.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using DealerDiagnosticSystem.Models.ECU;
using DealerDiagnosticSystem.UI.Windows;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using static DealerDiagnosticSystem.Logging;
using mkLibrary.ThemeSelector;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Write Data procedure content for Kongsberg EPS system.
    /// </summary> 
    public partial class WriteDataKongsbergEPS : System.Windows.Controls.UserControl
    {

        private IECU _selectedECU;


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="selectedECU"></param>
        public WriteDataKongsbergEPS(IECU selectedECU)
        {
            MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            this._selectedECU = selectedECU;
        }

        /// <summary>
        /// Reset Torque Offset
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnTorqueOffsetReset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                KongsbergSecurity security = new KongsbergSecurity(_selectedECU, false);
                // Access is requested before the routine request; if this throws, the request is
                // never sent and the general catch shows the error.
                security.securityAccess(KongsbergSecurity.SecurityAccessLevel.Customer1);
                // In ISO 14229 RoutineControl, 0x01 is the startRoutine subfunction and the next
                // two bytes, 0xF0 0x10, form the routine identifier; the last 0x01 is routine
                // option data.
                Iso14229Packet response = _selectedECU.Iso14229SendAndWait(1000, 0, Iso14229Service.RoutineControl, new byte[] { 0x01, 0xF0, 0x10, 0x01 });
                
                // Any non-null response counts as success; its payload is not checked.
                if (response == null)
                {
                    PRIVIVANMessageBox.Show("No response to Torque Offset Reset request", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok); 
                }
                else
                {
                    PRIVIVANMessageBox.Show("Torque Offset Reset succeeded.", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }
            }
            catch (NackException nack)
            {
                // This catch must stay before the general Exception catch so that a negative
                // response shows its reason code.
                PRIVIVANMessageBox.Show("Torque Offset Reset request NAKed with " + nack.Reason.ToString(), PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok); 
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show("Torque Offset Reset request failed\n\n" + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok); 
            }
        }

        /// <summary>
        /// Read Torque Offset
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnReadTorque_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Iso14229Packet response;

                Iso14229Service service = Iso14229Service.ReadDataByIdentifier;
                // The two bytes form the data identifier 0x1031.
                response = _selectedECU.Iso14229SendAndWait(500, 0, service, new byte[] { 0x10, 0x31 });

                // Payload[2] is the high byte and Payload[3] the low byte, scaled by 0.01; for
                // example 0x01 0x2C gives 300, shown as 3. A payload shorter than four bytes
                // throws, and the catch below reports it.
                if (response != null)
                {
                    //Parse Motor Torque
                    txtTorque.Text = (((response.Payload[2] << 8) + response.Payload[3]) * 0.01).ToString();
                }
                else
                {
                    PRIVIVANMessageBox.Show("No response to read request", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                }
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show("Could not read Torque data\n\n" + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
            }
        }
    }
}
