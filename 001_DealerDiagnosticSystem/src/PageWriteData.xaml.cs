/*
 * Lets the user pick an ECU that supports writing data and shows the write panels for it.
 * StartUpdate runs each time the page is shown. It suppresses connection messages, clears the
 * vehicle on a pool thread and resets the drop-down to a placeholder. It then adds the database
 * ECUs whose type has WriteDataSupported set to true, and empties both panel grids. Choosing an
 * entry disposes the ECU opened before, opens the new one, and sets the CAN configuration. It then
 * fills the ID grid, plus the config grid for one identifier, with a panel chosen by
 * ECUDBIdentifier.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Controls;
using DealerDiagnosticSystem.Models.ECU;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Interaction logic for PageWriteData.xaml
    /// </summary>
    public partial class PageWriteData : UserControl
    {
        /// <summary>
        /// The single ECU opened by this page. It is disposed and replaced on each new real
        /// selection.
        /// </summary>
        private IECU _selectedECU;

        public PageWriteData()
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            // The flag is set at construction as well as in StartUpdate, so it is already true
            // before the page is first shown.
            App.TheMainWindow.SuppressECUConnectionMsgs = true;
        }

        /// <summary>
        /// This function is called every time that the write data page is displayed
        /// </summary>
        public void StartUpdate()
        {
            App.TheMainWindow.SuppressECUConnectionMsgs = true;

            // ClearVehicle runs on a thread-pool thread, and nothing here waits for it. It may
            // still be running while the drop-down is rebuilt and the first selection is made.
            ThreadPool.QueueUserWorkItem(state => { App.TheTool.ClearVehicle(); }); //don't block UI thread for this.

            if (App.TheMainWindow != null)
                App.TheMainWindow.NoVehicleSelected();

            // Index 0 always holds the SelectECU placeholder, which the selection handler skips,
            // so real ECUs start at index 1.
            this.cmbECUSelection.Items.Clear();
            this.cmbECUSelection.Items.Add(Properties.Resources.SelectECU);
            this.cmbECUSelection.SelectedIndex = 0; //display "Select an ECU" in box.
            this.grdWriteIdData.Children.Clear();
            this.grdWriteConfigData.Children.Clear();
            PopulatecmbECUSelection();
        }

        private void cmbECUSelection_Click(object sender, SelectionChangedEventArgs e)
        {
            //cmbECUSelection.SelectedIndex > 0 ensures only real selections are allowed
            //for the event handler to execute
            if (cmbECUSelection.SelectedIndex > 0)
            {
                // The selected item's UserId is the number passed to getECUFromId.
                int index = ((ECUSelectionItem)cmbECUSelection.SelectedItem).UserId;
                // The protocol is disposed and nulled before the ECU itself, so the old connection
                // is released before the new ECU is opened.
                if (_selectedECU != null)
                {
                    _selectedECU.Protocol.Dispose(); //cleanup current ECU before opening a new one.
                    _selectedECU.Protocol = null;
                    _selectedECU.Dispose();
                    _selectedECU = null;
                }

                _selectedECU = App.TheTool.getECUFromId(index);
                // The new ECU's protocol is initialized before any panel below is created with it.
                _selectedECU.InitializeECUProtocol();
            }

            e.Handled = true;

            // When the placeholder is selected, no ECU is swapped. If one was opened earlier, its
            // panels are cleared and rebuilt.
            if (_selectedECU != null)
            {

                this.grdWriteIdData.Children.Clear();
                this.grdWriteConfigData.Children.Clear();

                // Identifiers 41, 42 and 43 call ConfigureCAN(true); every other identifier calls
                // it with false.
                if ((_selectedECU.ECUDBIdentifier == 41) || (_selectedECU.ECUDBIdentifier == 42) || (_selectedECU.ECUDBIdentifier == 43))
                {
                    App.TheTool.ConfigureCAN(true);
                }
                else
                {
                    App.TheTool.ConfigureCAN(false);
                }

                // Each branch adds one ID panel and returns. Identifier 5 alone also adds a config
                // panel and enables the config tab, and 8, 27 and 28 share WriteDataM3DID. An
                // identifier with no branch leaves both grids empty and the config tab as it was.
                if (_selectedECU.ECUDBIdentifier == 1)
                {
                    this.grdWriteIdData.Children.Add(new WriteDataIsoGaugeID(_selectedECU));
                    this.tabitemConfig.IsEnabled = false;
                    return;
                }

                if (_selectedECU.ECUDBIdentifier == 2)
                {
                    this.grdWriteIdData.Children.Add(new WriteDataM3CID(_selectedECU));
                    this.tabitemConfig.IsEnabled = false;
                    return;
                }

                if (_selectedECU.ECUDBIdentifier == 5)
                {
                    this.grdWriteIdData.Children.Add(new WriteDataWeldetorID(_selectedECU));
                    this.grdWriteConfigData.Children.Add(new WriteDataWeldetorConfig(_selectedECU));
                    this.tabitemConfig.IsEnabled = true;
                    return;
                }

                if (_selectedECU.ECUDBIdentifier == 6)
                {
                    this.grdWriteIdData.Children.Add(new WriteDataLegacyGaugeID(_selectedECU));
                    this.tabitemConfig.IsEnabled = false;
                    return;
                }

                if (_selectedECU.ECUDBIdentifier == 7)
                {
                    this.grdWriteIdData.Children.Add(new WriteDataDeluxeGaugeID(_selectedECU));
                    this.tabitemConfig.IsEnabled = false;
                    return;
                }

                if (_selectedECU.ECUDBIdentifier == 8)
                {
                    this.grdWriteIdData.Children.Add(new WriteDataM3DID(_selectedECU));
                    this.tabitemConfig.IsEnabled = false;
                    return;
                }

                if (_selectedECU.ECUDBIdentifier == 10)
                {
                    this.grdWriteIdData.Children.Add(new WriteDataPowersportsGaugeID(_selectedECU));
                    this.tabitemConfig.IsEnabled = false;
                    return;
                }

                if (_selectedECU.ECUDBIdentifier == 23)
                {
                    this.grdWriteIdData.Children.Add(new WriteDataMelvirixID(_selectedECU));
                    this.tabitemConfig.IsEnabled = false;
                    return;
                }

                if (_selectedECU.ECUDBIdentifier == 27)
                {
                    this.grdWriteIdData.Children.Add(new WriteDataM3DID(_selectedECU));
                    this.tabitemConfig.IsEnabled = false;
                    return;
                }

                if (_selectedECU.ECUDBIdentifier == 28)
                {
                    this.grdWriteIdData.Children.Add(new WriteDataM3DID(_selectedECU));
                    this.tabitemConfig.IsEnabled = false;
                    return;
                }

                if (_selectedECU.ECUDBIdentifier == 29)
                {
                    this.grdWriteIdData.Children.Add(new WriteDataKongsbergEPS(_selectedECU));
                    this.tabitemConfig.IsEnabled = false;
                    return;
                }

                if (_selectedECU.ECUDBIdentifier == 41)
                {
                    this.grdWriteIdData.Children.Add(new WriteDataFentanexM3DID(_selectedECU));
                    this.tabitemConfig.IsEnabled = false;
                    return;
                }
                if (_selectedECU.ECUDBIdentifier == 42)
                {
                    this.grdWriteIdData.Children.Add(new WriteDataFentanexEPS(_selectedECU));
                    this.tabitemConfig.IsEnabled = false;
                    return;
                }

                if (_selectedECU.ECUDBIdentifier == 43)
                {
                    this.grdWriteIdData.Children.Add(new WriteDataFentanexGaugeID(_selectedECU));
                    this.tabitemConfig.IsEnabled = false;
                    return;
                }
            }
        }

        private void PopulatecmbECUSelection()
        {
            // Column 0 of each row holds the ECU number, column 4 the description tag, and column
            // 5 the id given to the selection item.
            List<object[]> listECU = App.TheDataLayer.GetECUsFromVehicleId(-1); //return a list of ALL ECU's in the database

            for (int i = 0; i < listECU.Count; i++)
            {

                int index;
                // A value that does not parse as a number becomes 0 and is looked up as 0.
                int.TryParse(listECU[i][0].ToString(), out index);
                // A null type skips the row. Otherwise WriteDataSupported is read by reflection as
                // a static field, whose GetValue ignores the argument, and it must hold a bool
                // because the result is cast.
                Type type = App.TheTool.getECUTypeFromId(index); //find our type object reference that goes with this ECU number

                //only list ECU's that support writing data, instead of all ECU's listed in the database.
                if ((type != null) && ((bool)type.GetField("WriteDataSupported").GetValue(type.GetField("WriteDataSupported"))))
                {
                    int id;

                    string icmcedesc = listECU[i][4].ToString();
                    int.TryParse(listECU[i][5].ToString(), out id);
                    string iconfile = App.TheDataLayer.GetECUApplicationIconFilename(index);


                    // The tag string is passed as both arguments of GetDescriptionByTagName.
                    string desc = App.TheDataLayer.GetDescriptionByTagName(icmcedesc, icmcedesc);
                    this.cmbECUSelection.Items.Add(new ECUSelectionItem(desc, iconfile, id, index));
                }
            }

            // The drop-down is made visible even when no ECU qualified and only the placeholder
            // remains.
            this.cmbECUSelection.Visibility = System.Windows.Visibility.Visible;
        }
    }
}
