/*
 * Collects the replacement injector's data, namely the VIN, two 8-digit code lines and the part
 * number, and checks it before moving on to the next step. The constructor fills in the VIN from
 * the connected vehicle. The continue handler validates the VIN and looks up the vehicle's
 * injector group to choose between the offset method and the four-value method. It then checks the
 * code lines against that method, writes the accepted values into the shared transaction and
 * passes the lines, placed by injector position, to the next page. Any failed check shows a
 * message and returns, which keeps the user on this page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DealerDiagnosticSystem.UI.Windows;
using static DealerDiagnosticSystem.Logging;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Interaction logic for InjectorReplacementPage2.xaml
    /// </summary>
    public partial class InjectorReplacementPage2 : UserControl
    {
        public InjectorReplacementPage2(PageProcedures page, InjectorWriteTransaction injectorData)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            this._page = page;
            this.data = injectorData;
            // Starts empty so the text box shows nothing when no vehicle is connected.
            this._vin = "";        // start blank
            string valVin;                   // vin from connected vehicle

            // pick the VIN transmitted by the DLC over the one associated with the TV, EPIC-16173
            if (App.TheTool.ConnectedVehicle != null)
            {
                valVin = App.TheTool.ConnectedVehicle.VIN;    // from DLC
                // A VIN that is null, blank or invalid is only logged here, not rejected; it is
                // still put in the box, and the check that blocks progress runs on continue.
                if (valVin == null)
                {
                    Log.Debug("vin null");
                }
                else if (valVin.Equals(""))
                {
                    Log.Debug("vin blank");
                }
                else if(!valVin.IsAValidVIN())
                {
                    Log.Debug("vin invalid " + valVin);
                }
                this._vin = valVin;
            }                
            txtVin.Text = this._vin;
        }

        private string _vin;
        private PageProcedures _page;
        private InjectorWriteTransaction data;
     
        private void btnContinueInjectorReplacement2_Click(object sender, RoutedEventArgs e)
        {
            // Line A is used as typed, but spaces are stripped from line B, so a B entry of "1234
            // 5678" becomes "12345678" and passes the length check.
            string lineA = this.txtLineA.Text;
            string lineB = this.txtLineB.Text.Replace(" ", "");
            bool valid = true;

            string selVin;                   // vin the tech selected

            // The VIN is checked only while a vehicle is connected; with no vehicle, valid stays
            // true and whatever the box holds is passed on.
            if (App.TheTool.ConnectedVehicle != null)
            {
                selVin = txtVin.Text.ToString();                          // selected by tech
                if (selVin == null)
                {
                    Log.Debug("vin null");
                    valid = false;
                }
                else if (selVin.Equals(""))
                {
                    Log.Debug("vin blank");
                    valid = false;
                }
                else if (!selVin.IsAValidVIN())
                {
                    Log.Debug("vin invalid " + selVin);
                    valid = false;
                }       
            }


            if (!valid)
            {
                PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.VINInvalid, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                return;
            }

            //  check the validity of the numbers against the injector group
            List<object[]> igData = App.TheDataLayer.InjectorGroupForVehicleId(App.TheTool.CurrentVehicleId);
            // The row count decides the method. No rows means the offset method with fixed default
            // codes, and more than one row is a data error. A single row must have at least 13
            // columns, and its column 2 names the method.
            if (igData.Count == 0)
            {
                this.data.OffsetMethod = true;                  // no injector group defined, so use the offset method
            }
            else if (igData.Count > 1)
            {
                string s = "Error, InjectorGroupForVehicleId(" + App.TheTool.CurrentVehicleId + ") returned " + igData.Count + " records.";
                Log.Debug(s);
                Logging.SubmitLogDir(s);
                PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.DataErrorNoInjectorDefinedForThisVehicle, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                return;
            }
            else
            {
                object[] row = igData[0];
                if (row.Length < 13)
                {
                    Logging.SubmitLogDir("Error, InjectorGroupForVehicleId(" + App.TheTool.CurrentVehicleId + ") injectorgroup.length=" + row.Length);
                    PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.DataErrorNoInjectorDefinedForThisVehicle, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                    return;
                }
           
                // Only the exact string "Offset" in column 2 selects the offset method; any other
                // value selects the four-value method.
                if (igData[0][2].Equals("Offset"))
                {
                    data.OffsetMethod = true;
                }
                else
                {
                    data.OffsetMethod = false;
                }
            }

            // at this point the OffsetMethod has been determined
            if (!(lineA.Length == 8 && lineA.All(Char.IsNumber)))
            {
                Log.Debug("Error, line A invalid. " + lineA);
                PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.InjectorReplacementInvalid,
                        PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                return;
            }

            // Line B follows the same rule as line A: exactly 8 characters that Char.IsNumber
            // accepts. Each 4-character half then stays within ushort range, and "0885", for
            // example, converts to 885.
            if (!(lineB.Length == 8 && lineB.All(Char.IsNumber)))
            {
                Log.Debug("Error, line B invalid. " + lineB);
                PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.InjectorReplacementInvalid,
                        PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                return;
            }

            // Four-value method: each line splits into two 4-digit numbers, so line A "12345678"
            // gives value1 1234 and value2 5678, and line B gives value3 and value4 the same way.
            if (data.OffsetMethod == false)
            {
                ushort value1 = Convert.ToUInt16(lineA.Substring(0, 4));
                ushort value2 = Convert.ToUInt16(lineA.Substring(4, 4));
                ushort value3 = Convert.ToUInt16(lineB.Substring(0, 4));
                ushort value4 = Convert.ToUInt16(lineB.Substring(4, 4));

                // Columns 5 to 12 hold the minimum and maximum pairs for value1 to value4, in that
                // order.
                ushort valMin1 = Convert.ToUInt16(igData[0][5]);
                ushort valMax1 = Convert.ToUInt16(igData[0][6]);
                ushort valMin2 = Convert.ToUInt16(igData[0][7]);
                ushort valMax2 = Convert.ToUInt16(igData[0][8]);
                ushort valMin3 = Convert.ToUInt16(igData[0][9]);
                ushort valMax3 = Convert.ToUInt16(igData[0][10]);
                ushort valMin4 = Convert.ToUInt16(igData[0][11]);
                ushort valMax4 = Convert.ToUInt16(igData[0][12]);

                // A pair whose maximum is 0 is not checked, so any value passes for that position.
                // Otherwise both bounds are inclusive: with a minimum of 1000 and a maximum of
                // 2000, 2000 passes and 2001 is rejected.
                if (valMax1 > 0)
                {
                    if (value1 < valMin1 || value1 > valMax1)
                    {
                        Log.Debug("Error, value 1 out of range " + valMin1 + " " + value1 + " " + valMax1);
                        PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.InjectorReplacementInvalid,
                            PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                        return;
                    }
                }
                if (valMax2 > 0)
                {
                    if (value2 < valMin2 || value2 > valMax2)
                    {
                        Log.Debug("Error, value 2 out of range " + valMin2 + " " + value2 + " " + valMax2);
                        PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.InjectorReplacementInvalid,
                            PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                        return;
                    }
                }
                if (valMax3 > 0)
                {
                    if (value3 < valMin3 || value3 > valMax3)
                    {
                        Log.Debug("Error, value 3 out of range " + valMin3 + " " + value3 + " " + valMax3);
                        PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.InjectorReplacementInvalid,
                            PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                        return;
                    }
                }
                if (valMax4 > 0)
                {
                    if (value4 < valMin4 || value4 > valMax4)
                    {
                        Log.Debug("Error, value 4 out of range " + valMin4 + " " + value4 + " " + valMax4);
                        PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.InjectorReplacementInvalid,
                            PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                        return;
                    }
                }


                // check that the part number matches the injector group
                // if not found, prevent writing
                string partNumber = txtInjectorPartNumber.Text.ToString();
                // Column 0 of the row names the injector group that the typed part number must
                // belong to; the four values are stored on the transaction only after this last
                // check passes.
                string injectorGroup = igData[0][0].ToString();

                if (!App.TheDataLayer.InjectorPartNumberIsInGroup(partNumber, injectorGroup))
                {
                    string s = "Error, part_number " + partNumber + " not in group " + injectorGroup;
                    Log.Debug(s);
                    Logging.SubmitLogDir(s);
                    PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.InjectorReplacementInvalid,
                        PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                    return;
                }

                this.data.Value1 = value1;
                this.data.Value2 = value2;
                this.data.Value3 = value3;
                this.data.Value4 = value4;
            }
            else
            {
                // Reached only with no rows, since more than one row returned earlier. Only the
                // listed default offsets are accepted, read from the first four digits of line B:
                // "08851234" gives 885, which is in the list.
                if (igData.Count != 1)
                {
                    // we do not have an injector group for this vehicle, only the default offset codes are accepted
                    // these are all the variations of the default values the offset might be
                    ushort[] defaultoffsets = { 885, 871, 858, 845, 831 };
                    ushort offset = Convert.ToUInt16(lineB.Substring(0, 4));
                    if (Array.IndexOf(defaultoffsets, offset) == -1)
                    {
                        PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.InjectorReplacementInvalid,
                            PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                        return;
                    }
                    this.data.Offset = offset;
                }
                else
                {
                    // With one row, the first four digits of line B must fall inclusively between
                    // columns 9 and 10; this repeats the length check made when the row was first
                    // read.
                    object[] row = igData[0];
                    if (row.Length < 13)
                    {
                        Logging.SubmitLogDir("Error, InjectorGroupForVehicleId(" + App.TheTool.CurrentVehicleId + ") injectorgroup.length=" + row.Length);
                        PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.DataErrorNoInjectorDefinedForThisVehicle, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                        return;
                    }
           
                    ushort valMin4 = Convert.ToUInt16(igData[0][9]);
                    ushort valMax4 = Convert.ToUInt16(igData[0][10]);
                    ushort value = Convert.ToUInt16(lineB.Substring(0, 4));
                    if (value < valMin4 || value > valMax4)
                    {
                        Log.Debug("Error, value out of range " + valMin4 + " " + value + " " + valMax4);
                        PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.InjectorReplacementInvalid,
                            PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                        return;
                    }
                    this.data.Offset = value;
                }
            }

            // The fields for the other position stay empty strings, so the next page gets codes
            // only for the chosen injector. The PTO fields come first in the argument list, then
            // the MAG fields, then the VIN as shown in the box, and line B is passed with its
            // spaces removed.
            string lineA1, lineA2, lineB1, lineB2, lineAC, lineBD;
            lineA1 = lineA2 = lineB1 = lineB2 = lineAC = lineBD = "";
            switch (this.data.Injector)
            {
                case InjectorWriteTransaction.InjectorPosition.MAG:
                    lineA1 = lineA;
                    lineB1 = lineB;
                    lineAC = this.txtInjectorPartNumber.Text;
                    break;
                case InjectorWriteTransaction.InjectorPosition.PTO:
                    lineA2 = lineA;
                    lineB2 = lineB;
                    lineBD = this.txtInjectorPartNumber.Text;
    		        break;
            }

            ((Grid)this.Parent).Children.Add(new InjectorReplacementPage3(this._page, this.data, lineA2, lineB2, lineBD, lineA1, lineB1, lineAC, this.txtVin.Text.ToString()));
        }
    }
}
