/*
 * Collects the VIN and two eight-character codes from a replacement oil pump, derives an offset
 * from the codes and stores it in the shared transaction before opening the next page. Any failed
 * check shows a message box and keeps the user on this page.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DealerDiagnosticSystem
{
    public partial class OilPumpReplacementPage1 : UserControl
    {
        private PageProcedures _page;
        private OilPumpOffsetWriteTransaction _data;

        private string _vin;

        public OilPumpReplacementPage1(PageProcedures page, OilPumpOffsetWriteTransaction data)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            _page = page;
            _data = data;

            _vin = "";

            if (App.TheTool.ConnectedVehicle != null)
            {
                string vin = App.TheTool.ConnectedVehicle.VIN;

                if (vin == null)
                {
                    Logging.Log.Debug("vin null");
                }
                else if (vin.Equals(""))
                {
                    Logging.Log.Debug("vin blank");
                }
                else if (!vin.IsAValidVIN())
                {
                    Logging.Log.Debug("vin invalid " + vin);
                }

                // Problems are only logged here; the VIN is kept as read so the user can correct
                // it in txtVin before continuing.
                _vin = vin;
            }

            txtVin.Text = _vin;
        }

        private void btnContinueOilPumpReplacement1_Click(object sender, RoutedEventArgs e)
        {
            string lineA = txtLineA.Text;
            string lineB = txtLineB.Text;

            bool valid = true;

            // The VIN text is checked only when a vehicle is connected; with none, any text
            // passes.
            if (App.TheTool.ConnectedVehicle != null)
            {
                string vin = txtVin.Text.ToString();

                if (vin == null)
                {
                    Logging.Log.Debug("vin null");
                    valid = false;
                }
                else if (vin.Equals(""))
                {
                    Logging.Log.Debug("vin blank");
                    valid = false;
                }
                else if (!vin.IsAValidVIN())
                {
                    Logging.Log.Debug("vin invalid " + vin);
                    valid = false;
                }
            }

            if(valid == false)
            {
                DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.VINInvalid, DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                return;
            }

            UInt16 MIN = 10500;
            UInt16 MAX = 21000;

            // Both codes must be exactly eight characters, because the substrings below read
            // positions 4 to 7 of lineA and 0 to 7 of lineB.
            if (lineA.Length != 8)
            {
                DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.OilPumpReplacementInvalid, DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                return;
            }

            if (lineB.Length != 8)
            {
                DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.OilPumpReplacementInvalid, DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                return;
            }

            UInt16 total = 0;

            try
            {
                // The first four characters of lineA are ignored; for lineA "ABCD4000" and lineB
                // "30005000" the total is 4000 + 3000 + 5000 = 12000. A field that is not an
                // unsigned number throws and lands in the catch, and three four-digit fields add
                // to at most 29997, so the sum cannot overflow.
                total = Convert.ToUInt16(lineA.Substring(4, 4));
                total += Convert.ToUInt16(lineB.Substring(0, 4));
                total += Convert.ToUInt16(lineB.Substring(4, 4));
            }
            catch
            {
                DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.OilPumpReplacementInvalid, DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                return;
            }

            // The range is inclusive, so totals of exactly 10500 and 21000 are accepted.
            if (total < MIN || total > MAX)
            {
                DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.OilPumpReplacementInvalid, DealerDiagnosticSystem.UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                return;
            }

            // The offset must be set before the next page is built, because
            // OilPumpReplacementPage2 writes the transaction in its constructor; the raw codes and
            // VIN text go along for the server report.
            _data.Offset = total;
            ((Grid)this.Parent).Children.Add(new OilPumpReplacementPage2(this._page, _data, lineA, lineB, txtVin.Text.ToString()));
        }
    }
}
