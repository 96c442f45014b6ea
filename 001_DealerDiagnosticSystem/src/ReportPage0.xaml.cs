using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using DealerDiagnosticSystem.Models.ECU;
using DealerDiagnosticSystem.Models.Vehicle;
using DealerDiagnosticSystem.UI.Windows;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// First report page: collects the connected vehicle's ECU ids, data items, historical data
    /// items and trouble codes into the vehicle's report data, takes the odometer, dealer and
    /// notes, and goes on to ReportPage1. From the Report page it can also open an archived report.
    /// </summary>
    public partial class ReportPage0 : UserControl
    {
        /// <summary>
        /// How long the data items are read before their values go into the report.
        /// </summary>
        private const int DataItemsReadTime = 3000;

        /// <summary>
        /// This is null when the page was built for the reflash controller; ReportPage1 is then
        /// built from the controller instead.
        /// </summary>
        private PageReport _page;
        private ECUUpdateReflashController _ecuUpdateReflashController;
        private BackgroundWorker _collectWorker;
        /// <summary>
        /// This is true only after the last collection ended without error or cancel. Create Report
        /// refuses to go on without it.
        /// </summary>
        private bool _collected;

        public ReportPage0(PageReport page)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            _page = page;
            Init();
        }

        public ReportPage0(ECUUpdateReflashController ecuUpdateReflashController)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            _ecuUpdateReflashController = ecuUpdateReflashController;
            // Archived reports are opened from the Report page only.
            btnOpenArchive.Visibility = Visibility.Collapsed;
            Init();
        }

        private void Init()
        {
            // Cancellation support lets StopReport end the read wait early.
            _collectWorker = new BackgroundWorker();
            _collectWorker.WorkerSupportsCancellation = true;
            _collectWorker.DoWork += _collectWorker_DoWork;
            _collectWorker.RunWorkerCompleted += _collectWorker_RunWorkerCompleted;
            txtDealerInfo.Text = DealerInfo();
        }

        /// <summary>
        /// The dealer's number, name, address, phone and e-mail as stored at registration.
        /// </summary>
        public static string DealerInfo()
        {
            try
            {
                var systemInfo = SystemInfo.StoredSysInfo();
                return systemInfo["DealerNumber"] + " " + systemInfo["DealerName"] + "\n" +
                    systemInfo["DealerAddress1"] + " " + systemInfo["DealerAddress2"] + "\n" +
                    systemInfo["DealerCity"] + " " + systemInfo["DealerState"] + " " + systemInfo["DealerZip"] + " " + systemInfo["DealerCountry"] + "\n" +
                    systemInfo["DealerPhone"] + " " + systemInfo["DealerEmail"];
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Could not read the dealer information for the report.", ex);
                // Any failure leaves the dealer box empty rather than stopping the page from
                // opening; the user can still type the dealer in.
                return "";
            }
        }

        /// <summary>
        /// Reads the connected vehicle's data on a worker thread; the page waits until it is done.
        /// With no vehicle connected only an archived report can be opened.
        /// </summary>
        public void CollectData()
        {
            // This is reset first, so Create Report cannot use data from an earlier run while this
            // run is missing or still running.
            _collected = false;
            // A vehicle id below 1 counts as no vehicle chosen.
            if (App.TheTool.ConnectedVehicle == null || App.TheTool.CurrentVehicleId < 1)
            {
                lblNoData.Content = Properties.Resources.NoVehicleSelected;
                lblNoData.Visibility = Visibility.Visible;
                btnCreateReport.IsEnabled = false;
                return;
            }
            lblNoData.Visibility = Visibility.Hidden;
            // A second call while a collection runs starts nothing. The running collection still
            // sets _collected when it completes.
            if (!_collectWorker.IsBusy)
            {
                EnablePage(false);
                // The vehicle is passed as the worker argument, so the worker keeps the vehicle of
                // this moment even if the connection changes.
                _collectWorker.RunWorkerAsync(App.TheTool.ConnectedVehicle);
            }
        }

        public void Cancel()
        {
            // This only raises the flag. The worker checks it only during the read wait, so a
            // cancel that comes after the wait does not stop the rest of the collection.
            _collectWorker.CancelAsync();
        }

        private void EnablePage(bool enable)
        {
            grdWait.Visibility = enable ? Visibility.Hidden : Visibility.Visible;
            btnCreateReport.IsEnabled = enable;
            btnOpenArchive.IsEnabled = enable;
        }

        private void _collectWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Setting e.Cancel makes RunWorkerCompleted see e.Cancelled, so Create Report stays
            // disabled.
            e.Cancel = !CollectVehicleData((Vehicle)e.Argument, _collectWorker);
        }

        /// <summary>
        /// Reads every connected ECU's ids, data items, historical data items, trouble codes and their snapshots into
        /// the vehicle's report data. Runs on a worker thread; returns false when the worker was
        /// cancelled, leaving the vehicle's report data as it was.
        /// </summary>
        public static bool CollectVehicleData(Vehicle vehicle, BackgroundWorker worker)
        {
            int releaseLevel = Convert.ToInt32(SystemInfo.VehicleReleaseLevel());
            int vehicleId = App.TheTool.CurrentVehicleId;

            Dictionary<string, Dictionary<string, string>> ecuData = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, List<DataItemDescriptor>> ecuDataItems = new Dictionary<string, List<DataItemDescriptor>>();
            Dictionary<string, List<DataItemDescriptor>> ecuHistoricalDataItems = new Dictionary<string, List<DataItemDescriptor>>();
            Dictionary<string, List<Dictionary<string, string>>> ecuTroubleCodes = new Dictionary<string, List<Dictionary<string, string>>>();
            Dictionary<string, Dictionary<string, List<FreezeFrameItem>>> ecuSnapshotData = new Dictionary<string, Dictionary<string, List<FreezeFrameItem>>>();
            List<ReportTroubleCode> reportTroubleCodes = new List<ReportTroubleCode>();
            List<ReportDataItem> reportDataItems = new List<ReportDataItem>();
            List<ReportDataItem> reportHistoricalDataItems = new List<ReportDataItem>();

            Dictionary<string, string> veh = new Dictionary<string, string>();
            veh["ProductLine"] = App.TheDataLayer.GetProductLineFromVehicleId(vehicleId, releaseLevel);
            veh["ModelYear"] = App.TheDataLayer.GetModelYearFromVehicleId(vehicleId, releaseLevel);
            veh["Model"] = App.TheDataLayer.GetModelFromVehicleId(vehicleId, releaseLevel);
            // A vehicle without a VIN takes the VIN of the last case.
            veh["VIN"] = !String.IsNullOrEmpty(vehicle.VIN) ? vehicle.VIN : App.TheLastCase["VIN"].ToString();
            // The vehicle's own entry shares the dictionary with the ECU names, under the key
            // VEHICLE.
            ecuData["VEHICLE"] = veh;

            List<IECU> ecus = new List<IECU>();
            // The ECUs are copied under the list's lock so that the long read below does not hold
            // the lock. Null entries are dropped.
            lock (App.TheTool.ECUs)
            {
                foreach (IECU ecu in App.TheTool.ECUs)
                {
                    if (ecu != null)
                        ecus.Add(ecu);
                }
            }

            // Every data item is read for a while, so the report holds current values; each item
            // gets its own active flag back afterwards.
            Dictionary<DataItemDescriptor, bool> wasActive = new Dictionary<DataItemDescriptor, bool>();
            foreach (IECU ecu in ecus)
            {
                if (ecu.DataItems != null)
                {
                    foreach (DataItemDescriptor item in ecu.DataItems)
                    {
                        // The original flag is kept, so items that were switched off are off again
                        // afterwards.
                        wasActive[item] = item.Active;
                        item.Active = true;
                    }
                }
                ecu.StartUpdatingDataItems();
                if (ecu.SupportsHistoricalData())
                    ecu.StartUpdatingHistoricalDataItems();
            }
            // The wait is 3000 ms in 100 ms steps, at most 30 sleeps. A cancel is noticed within
            // about 100 ms.
            for (int waited = 0; waited < DataItemsReadTime && !worker.CancellationPending; waited += 100)
            {
                Thread.Sleep(100);
            }
            // Updating is stopped and the flags are restored even on cancel, so no ECU keeps
            // updating after the report.
            foreach (IECU ecu in ecus)
            {
                ecu.StopUpdatingDataItems();
                ecu.StopUpdatingHistoricalDataItems();
            }
            foreach (KeyValuePair<DataItemDescriptor, bool> kvp in wasActive)
            {
                kvp.Key.Active = kvp.Value;
            }
            // Nothing has been written to the vehicle yet, so a cancel here leaves its report data
            // unchanged.
            if (worker.CancellationPending)
            {
                return false;
            }

            foreach (IECU ecu in ecus)
            {
                // The name keys every per-ECU dictionary. With two ECUs of the same name, the
                // later one overwrites the earlier in those dictionaries, but both still appear in
                // the report lists.
                string name = ecu.ToString();

                Dictionary<string, string> ids = new Dictionary<string, string>();
                // This is set before the display ids are added, so a display id of the same name
                // replaces it.
                ids["ECUDBIdentifier"] = ecu.ECUDBIdentifier.ToString();
                Dictionary<string, string> ecuids = ecu.DisplayECUIDs(App.TheTool.AccessLevel, true);
                if (ecuids != null)
                {
                    foreach (KeyValuePair<string, string> kvp in ecuids)
                        ids[kvp.Key] = kvp.Value;
                }
                ecuData[name] = ids;

                List<DataItemDescriptor> items = new List<DataItemDescriptor>();
                if (ecu.DataItems != null)
                {
                    foreach (DataItemDescriptor item in ecu.DataItems)
                    {
                        items.Add(item);
                        // The values are the last ones read during the wait, since updating has
                        // already stopped.
                        reportDataItems.Add(new ReportDataItem { ECUName = name, Name = item.Name, Value = item.Value, Unit = item.DefaultUnit, AccessLevel = item.AccessLevel });
                    }
                }
                ecuDataItems[name] = items;

                if (ecu.SupportsHistoricalData() && ecu.HistoricalDataItems != null)
                {
                    foreach (HistoricalDataItem item in ecu.HistoricalDataItems)
                    {
                        reportHistoricalDataItems.Add(new ReportDataItem { ECUName = name, Name = item.Name, Value = item.Value, Unit = item.DefaultUnit, AccessLevel = item.AccessLevel });
                    }
                }
                ecuHistoricalDataItems[name] = new List<DataItemDescriptor>();

                List<Dictionary<string, string>> codes = new List<Dictionary<string, string>>();
                List<TroubleCode> troubleCodes = ecu.GetTroubleCodes();
                if (troubleCodes != null)
                {
                    foreach (TroubleCode code in troubleCodes)
                    {
                        Dictionary<string, string> c = new Dictionary<string, string>();
                        c["CodeNumber"] = code.CodeNumber;
                        c["StatusString"] = code.StatusString;
                        c["Description"] = code.Description;
                        codes.Add(c);
                        reportTroubleCodes.Add(new ReportTroubleCode { ECUName = name, CodeNumber = code.CodeNumber, Status = code.StatusString, Description = code.Description });
                    }
                }
                ecuTroubleCodes[name] = codes;

                // An ECU without a snapshot list gets no entry in ecuSnapshotData, unlike the
                // other dictionaries, which get one entry per ECU.
                Dictionary<int, TroubleCode> snapshotCodes = ecu.GetDTCSnapshotRecordList();
                if (snapshotCodes != null)
                {
                    Dictionary<string, List<FreezeFrameItem>> snapshots = new Dictionary<string, List<FreezeFrameItem>>();
                    foreach (KeyValuePair<int, TroubleCode> pair in snapshotCodes)
                    {
                        List<FreezeFrameItem> snapshot = ecu.GetDTCSnapshotRecord(pair.Key, pair.Value);
                        if (snapshot != null)
                            snapshots[pair.Value.CodeNumber + ": " + pair.Value.Description] = snapshot;
                    }
                    ecuSnapshotData[name] = snapshots;
                }
            }

            // Everything is assigned together at the end, so an exception above or a cancel leaves
            // the previous report data in place.
            vehicle.ECUData = ecuData;
            vehicle.ECUDataItems = ecuDataItems;
            vehicle.ECUHistoricalDataItems = ecuHistoricalDataItems;
            vehicle.ECUTroubleCodes = ecuTroubleCodes;
            vehicle.ECUTroubleCodeSnapshotData = ecuSnapshotData;
            vehicle.ReportTroubleCodes = reportTroubleCodes;
            vehicle.ReportDataItems = reportDataItems;
            vehicle.ReportHistoricalDataItems = reportHistoricalDataItems;
            return true;
        }

        private void _collectWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Dispatcher.Invoke keeps the control updates on the UI thread, whichever thread
            // raises this event.
            this.Dispatcher.Invoke(new Action(() =>
            {
                EnablePage(true);
                // EnablePage(true) has just enabled Create Report, but _collected is still false
                // from CollectData, so a click on it does nothing.
                if (e.Error != null)
                {
                    Logging.Log.DebugException("Error collecting report data.", e.Error);
                    PRIVIVANMessageBox.Show(Properties.Resources.ErrorCollectingReportData, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                    return;
                }
                _collected = !e.Cancelled;
                btnCreateReport.IsEnabled = _collected;
            }));
        }

        private void btnCreateReport_Click(object sender, RoutedEventArgs e)
        {
            Vehicle vehicle = App.TheTool.ConnectedVehicle;
            // The null check also covers a vehicle that has disconnected since collection.
            if (!_collected || vehicle == null)
                return;

            SetReportData(vehicle, txtOdometer.Text.Trim(), txtDealerInfo.Text.Trim(), txtNotes.Text.Trim());

            // The page replaces itself inside its parent, which must be a Grid or this cast
            // throws. After Clear this page is no longer shown.
            Grid parentGrid = (Grid)this.Parent;
            ReportPage1 reportPage1 = _ecuUpdateReflashController != null ? new ReportPage1(_ecuUpdateReflashController) : new ReportPage1(_page);
            parentGrid.Children.Clear();
            parentGrid.Children.Add(reportPage1);
        }

        /// <summary>
        /// Puts the odometer, dealer and notes, and the identify page's bulletins, into the
        /// vehicle's report data.
        /// </summary>
        public static void SetReportData(Vehicle vehicle, string odometer, string dealerInfo, string notes)
        {
            // Other keys already in ReportData are kept; only these four are overwritten.
            if (vehicle.ReportData == null)
                vehicle.ReportData = new Dictionary<string, string>();
            vehicle.ReportData["Odometer"] = odometer;
            vehicle.ReportData["DealerInfo"] = dealerInfo;
            vehicle.ReportData["Notes"] = notes;
            // A new report gets its own time stamp (GetDealerVehicleReportInfo fills a blank one).
            vehicle.ReportData["TimeStamp"] = "";
            // Without a bulletin list on the identify page, the vehicle's existing list is kept,
            // and only a missing one is created empty, so the list is never null after this.
            if (App.TheMainWindow.pageIdentify != null && App.TheMainWindow.pageIdentify.Bulletins != null)
            {
                // A new list replaces the old one, so bulletins are not repeated across reports.
                vehicle.ReportBulletinItems = new List<ReportBulletinItem>();
                foreach (Bulletin bulletin in App.TheMainWindow.pageIdentify.Bulletins)
                {
                    vehicle.ReportBulletinItems.Add(new ReportBulletinItem { Description = bulletin.bulletinDescription, ClaimNumber = bulletin.claimNumber, RepairDate = bulletin.repairDate });
                }
            }
            else if (vehicle.ReportBulletinItems == null)
            {
                vehicle.ReportBulletinItems = new List<ReportBulletinItem>();
            }
        }

        /// <summary>
        /// Shows a report saved in Reports\Archives.
        /// </summary>
        private void btnOpenArchive_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            // This sets only the starting folder; any file can still be chosen.
            dialog.InitialDirectory = Path.Combine(App.TheConfig.UserDataPath, "Reports\\Archives\\");
            // ShowDialog returns bool?, and both null and false mean the dialog was cancelled.
            if (dialog.ShowDialog() != true)
                return;
            try
            {
                Grid parentGrid = (Grid)this.Parent;
                // _page is passed as is. It is null only on the reflash controller's page, whose
                // open button is collapsed.
                ReportPage1 reportPage1 = new ReportPage1(_page, dialog.FileName);
                parentGrid.Children.Clear();
                parentGrid.Children.Add(reportPage1);
            }
            catch (Exception ex)
            {
                // ReportPage1 has shown its message already.
                Logging.Log.DebugException("Could not open the archived report.", ex);
            }
        }
    }
}
