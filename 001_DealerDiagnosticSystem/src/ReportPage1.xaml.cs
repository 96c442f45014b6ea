/*
 * Shows a vehicle diagnostic report in a hosted WinForms report viewer, filled from five data sets
 * taken either from the connected vehicle or from a decrypted archived report file. For live data,
 * the constructors serialize the connected vehicle to JSON and write it encrypted into
 * Reports\Unsent under the user data path. They then either start uploading the queued reports or,
 * when internet is disabled, copy the report into Reports\Archives. Uploads go one file at a time:
 * SubmitReports zips the first file listed in Unsent and hands it to a ReportUploadWorker, whose
 * callbacks OnReportUploadResult and OnReportUploadError move the file to Sent and call
 * SubmitReports again until Unsent is empty. The fields _fullpath, _sentpath and _zipfile carry
 * the paths of the current upload between these calls, and the constructor used decides whether
 * finishing leads to the reflash flow, to component replacement, or back to the previous report
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using Newtonsoft.Json;
using static DealerDiagnosticSystem.Logging;
using System.Xml.Linq;
using DealerDiagnosticSystem.UI.Windows;
using Microsoft.Reporting.WinForms;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Interaction logic for ReportPage1.xaml
    /// </summary>
    /// 

    public partial class ReportPage1 : UserControl
    {
        /// <summary>
        /// Report page that the Back button returns to when no reflash controller is set; it is
        /// null in the two controller constructors.
        /// </summary>
        private PageReport _page;
        /// <summary>
        /// Non-null only in the reflash flow; it makes Continue With Reflash appear after a save or
        /// upload, and it picks the ReportPage0 constructor on Back.
        /// </summary>
        private ECUUpdateReflashController _ecuUpdateReflashController;
        /// <summary>
        /// Tests page passed on to the component replacement pages and to ComponentReplacementPage0
        /// on upload error.
        /// </summary>
        private PageTests _pageTests;
        /// <summary>
        /// Non-null only in the component replacement flow; after a successful upload or an offline
        /// save, it makes the page move on to the next component replacement page.
        /// </summary>
        private ComponentReplacementController _componentReplacementController;
        /// <summary>
        /// Encrypted report in Unsent: first the one WriteReportToFile creates, then whichever file
        /// SubmitReports is currently uploading.
        /// </summary>
        private string _fullpath;
        /// <summary>
        /// Target in Sent that OnReportUploadResult moves _fullpath to after a completed upload.
        /// </summary>
        private string _sentpath;
        /// <summary>
        /// Temporary zip that is being uploaded; it is deleted on both the result path and the
        /// error path.
        /// </summary>
        private string _zipfile;
        /// <summary>
        /// First copy source for saveArchive; it holds the Sent path because a successful upload
        /// moves this report there.
        /// </summary>
        private string _thisreportpath;
        /// <summary>
        /// Fallback copy source for saveArchive, used while this report is still in Unsent.
        /// </summary>
        private string _thisreportunsentpath;

        /// <summary>
        /// Opens an archived encrypted report for viewing only: it decrypts to a sibling ".dec"
        /// file, deserializes a Vehicle, deletes the plain copy and binds the data sets. Nothing is
        /// written or uploaded and Save Archive stays hidden. Unlike the other constructors, it
        /// rethrows after showing the error, so construction fails.
        /// </summary>
        public ReportPage1(PageReport page,string sourcefile)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();
            this._page = page;
            this._pageTests = null;
            this._ecuUpdateReflashController = null;
            this._componentReplacementController = null;
            btnContinueWithReflash.Visibility = Visibility.Collapsed;
            btnSaveArchive.Visibility = Visibility.Hidden;
            btnBack.Visibility = Visibility.Visible;
            windowsFormsHost1.Visibility = Visibility.Visible;

            try
            {
                // Loads the localized RDLC definition, whose data set names must match DataSet1 to
                // DataSet5 below.
                translateReport();
 
                List<Models.Vehicle.DealerVehicleReportInfo> DealerVehicleReportInfoList = new List<Models.Vehicle.DealerVehicleReportInfo>();
                // Key material is read from the embedded image resource; WriteReportToFile and
                // SubmitReports read the same two slots, so files written there can be read back
                // here.
                BitLocker pass = BitLocker.Open(Properties.Resources.img, BitLocker.OpenOption.None); //read out the password and init vector seed to decrypt from the image.
                Encryptor encryptor1 = new Encryptor(Encryptor.Algorithm.AES, Encryptor.KeySizes.Bits256, System.Text.Encoding.ASCII.GetString(pass.ReadValue(BitLocker.Slot.EncryptionPassword)), pass.ReadValue(BitLocker.Slot.EncryptionSalt));
                string decfile;
                // For a sourcefile "report1" the plain JSON goes to "report1.dec" beside it.
                decfile = sourcefile + ".dec";
                encryptor1.DecryptFile(sourcefile, decfile);
                Models.Vehicle.Vehicle retrievedVehicle;
                retrievedVehicle = JsonConvert.DeserializeObject<Models.Vehicle.Vehicle>(System.IO.File.ReadAllText(decfile));
                // Marks this vehicle as loaded from an archive rather than read from a connected
                // vehicle.
                retrievedVehicle.FromArchive = true;
                File.Delete(decfile);
                DealerVehicleReportInfoList.Add(retrievedVehicle.GetDealerVehicleReportInfo());
                // DataSet1 is a one-row list with the vehicle header info; DataSet2 to DataSet5
                // carry trouble codes, current data items, historical data items and bulletins.
                ReportDataSource data1 = new ReportDataSource("DataSet1", DealerVehicleReportInfoList);
                reportViewer1.LocalReport.DataSources.Add(data1);
                List<Models.Vehicle.ReportTroubleCode> ECUReportTroubleCodeInfoList = retrievedVehicle.ReportTroubleCodes;
                ReportDataSource data2 = new ReportDataSource("DataSet2", ECUReportTroubleCodeInfoList);
                reportViewer1.LocalReport.DataSources.Add(data2);
                List<Models.Vehicle.ReportDataItem> ECUReportDataInfoList = retrievedVehicle.GetReportDataItems();
                ReportDataSource data3 = new ReportDataSource("DataSet3", ECUReportDataInfoList);
                reportViewer1.LocalReport.DataSources.Add(data3);
                List<Models.Vehicle.ReportDataItem> ECUReportHistoricalDataInfoList = retrievedVehicle.GetReportHistoricalDataItems();
                ReportDataSource data4 = new ReportDataSource("DataSet4", ECUReportHistoricalDataInfoList);
                reportViewer1.LocalReport.DataSources.Add(data4);
                List<Models.Vehicle.ReportBulletinItem> ReportBulletinItems = retrievedVehicle.GetReportBulletinItems();
                ReportDataSource data5 = new ReportDataSource("DataSet5", ReportBulletinItems);
                reportViewer1.LocalReport.DataSources.Add(data5);

                // Print layout at full-page zoom; RefreshReport then renders with all five bound
                // sources.
                reportViewer1.SetDisplayMode(Microsoft.Reporting.WinForms.DisplayMode.PrintLayout);
                reportViewer1.ZoomMode = Microsoft.Reporting.WinForms.ZoomMode.FullPage;
                reportViewer1.RefreshReport();

            }
            catch (Exception e)
            {
                Log.DebugException("Error in ReportPage1", e);
                this.Dispatcher.Invoke(new Action(() => PRIVIVANMessageBox.Show(Properties.Resources.ErrorInReportData, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false)));
                // Rethrown after logging and the message box, so the caller sees the failure.
                throw(e);
            }
        }

        /// <summary>
        /// Live report for the connected vehicle opened from the report page: it binds the same
        /// five data sets from App.TheTool.ConnectedVehicle, stores an encrypted copy, then uploads
        /// it or archives it locally.
        /// </summary>
        public ReportPage1(PageReport page)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();
            this._page = page;
            this._pageTests = null;
            this._ecuUpdateReflashController = null;
            this._componentReplacementController = null;
            btnContinueWithReflash.Visibility = Visibility.Collapsed;
            btnBack.Visibility = Visibility.Visible;
            windowsFormsHost1.Visibility = Visibility.Visible;

            try
            {
                translateReport();

                List<Models.Vehicle.DealerVehicleReportInfo> DealerVehicleReportInfoList = new List<Models.Vehicle.DealerVehicleReportInfo>();
                DealerVehicleReportInfoList.Add(App.TheTool.ConnectedVehicle.GetDealerVehicleReportInfo());
                ReportDataSource data1 = new ReportDataSource("DataSet1", DealerVehicleReportInfoList);
                reportViewer1.LocalReport.DataSources.Add(data1);
                List<Models.Vehicle.ReportTroubleCode> ECUReportTroubleCodeInfoList = App.TheTool.ConnectedVehicle.ReportTroubleCodes;
                ReportDataSource data2 = new ReportDataSource("DataSet2", ECUReportTroubleCodeInfoList);
                reportViewer1.LocalReport.DataSources.Add(data2);
                List<Models.Vehicle.ReportDataItem> ECUReportDataInfoList = App.TheTool.ConnectedVehicle.GetReportDataItems();
                ReportDataSource data3 = new ReportDataSource("DataSet3", ECUReportDataInfoList);
                reportViewer1.LocalReport.DataSources.Add(data3);
                List<Models.Vehicle.ReportDataItem> ECUReportHistoricalDataInfoList = App.TheTool.ConnectedVehicle.GetReportHistoricalDataItems();
                ReportDataSource data4 = new ReportDataSource("DataSet4", ECUReportHistoricalDataInfoList);
                reportViewer1.LocalReport.DataSources.Add(data4);
                List<Models.Vehicle.ReportBulletinItem> ReportBulletinItems = App.TheTool.ConnectedVehicle.GetReportBulletinItems();
                ReportDataSource data5 = new ReportDataSource("DataSet5", ReportBulletinItems);
                reportViewer1.LocalReport.DataSources.Add(data5);

                reportViewer1.SetDisplayMode(Microsoft.Reporting.WinForms.DisplayMode.PrintLayout);
                reportViewer1.ZoomMode = Microsoft.Reporting.WinForms.ZoomMode.FullPage;
                reportViewer1.RefreshReport();

                // Must run before SubmitReports so the new report is already in Unsent and is
                // picked up by the same upload chain; it also sets the paths saveArchive uses.
                WriteReportToFile();
                // Stays hidden until the upload chain finishes: either the "All reports sent"
                // branch or a successful result for this report shows it.
                this.btnSaveArchive.Visibility = Visibility.Hidden;
                if (App.Instance.InternetEnabled)
                {
                    SubmitReports();
                   
                }
                else
                {
                    // Offline: the report stays in Unsent for a later upload, and a copy goes to
                    // Archives at once. Since the Sent path does not exist yet, saveArchive falls
                    // back to the Unsent path.
                    saveArchive();
                }

            }
            catch (Exception e)
            {
                // Errors here are only logged and shown; the control is still constructed.
                Log.DebugException("Error in ReportPage1", e);
                this.Dispatcher.Invoke(new Action(() => PRIVIVANMessageBox.Show(Properties.Resources.ErrorCollectingReportData, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false)));
            }
        }

        /// <summary>
        /// Reflash flow version of the live report. Offline, Continue With Reflash is shown at
        /// once; online, it appears only after OnReportUploadResult reports success.
        /// </summary>
        public ReportPage1(ECUUpdateReflashController ecuUpdateReflashController)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();
            this._page = null;
            this._ecuUpdateReflashController = ecuUpdateReflashController;
            this._componentReplacementController = null;
            btnContinueWithReflash.Visibility = Visibility.Collapsed;
            btnBack.Visibility = Visibility.Visible;
            windowsFormsHost1.Visibility = Visibility.Visible;

            try
            {
                translateReport();

                List<Models.Vehicle.DealerVehicleReportInfo> DealerVehicleReportInfoList = new List<Models.Vehicle.DealerVehicleReportInfo>();
                DealerVehicleReportInfoList.Add(App.TheTool.ConnectedVehicle.GetDealerVehicleReportInfo());
                ReportDataSource data1 = new ReportDataSource("DataSet1", DealerVehicleReportInfoList);
                reportViewer1.LocalReport.DataSources.Add(data1);
                List<Models.Vehicle.ReportTroubleCode> ECUReportTroubleCodeInfoList = App.TheTool.ConnectedVehicle.ReportTroubleCodes;
                ReportDataSource data2 = new ReportDataSource("DataSet2", ECUReportTroubleCodeInfoList);
                reportViewer1.LocalReport.DataSources.Add(data2);
                List<Models.Vehicle.ReportDataItem> ECUReportDataInfoList = App.TheTool.ConnectedVehicle.GetReportDataItems();
                ReportDataSource data3 = new ReportDataSource("DataSet3", ECUReportDataInfoList);
                reportViewer1.LocalReport.DataSources.Add(data3);
                List<Models.Vehicle.ReportDataItem> ECUReportHistoricalDataInfoList = App.TheTool.ConnectedVehicle.GetReportHistoricalDataItems();
                ReportDataSource data4 = new ReportDataSource("DataSet4", ECUReportHistoricalDataInfoList);
                reportViewer1.LocalReport.DataSources.Add(data4);
                List<Models.Vehicle.ReportBulletinItem> ReportBulletinItems = App.TheTool.ConnectedVehicle.GetReportBulletinItems();
                ReportDataSource data5 = new ReportDataSource("DataSet5", ReportBulletinItems);
                reportViewer1.LocalReport.DataSources.Add(data5);
                reportViewer1.SetDisplayMode(Microsoft.Reporting.WinForms.DisplayMode.PrintLayout);
                reportViewer1.ZoomMode = Microsoft.Reporting.WinForms.ZoomMode.FullPage;
                reportViewer1.RefreshReport();

                WriteReportToFile();
                this.btnSaveArchive.Visibility = Visibility.Hidden;
                if (App.Instance.InternetEnabled)
                {
                    SubmitReports();
                }
                else
                {
                    if (_ecuUpdateReflashController != null)
                    {
                        btnContinueWithReflash.Visibility = Visibility.Visible;
                    }
                    saveArchive();
                }

            }
            catch (Exception e)
            {
                Log.DebugException("Error in ReportPage1", e);
                this.Dispatcher.Invoke(new Action(() => PRIVIVANMessageBox.Show(Properties.Resources.ErrorCollectingReportData, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false)));
            }
        }



        /// <summary>
        /// Component replacement flow: Back is collapsed and the report viewer host hidden, so the
        /// report is built and stored without being shown. The page then moves on by itself.
        /// </summary>
        public ReportPage1(ComponentReplacementController componentReplacementController, PageTests pageTests)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();
            this._page = null;
            this._componentReplacementController = componentReplacementController;
            this._pageTests = pageTests;
            btnContinueWithReflash.Visibility = Visibility.Collapsed;
            btnBack.Visibility = Visibility.Collapsed;
            windowsFormsHost1.Visibility = Visibility.Hidden;

            try
            {
                translateReport();

                List<Models.Vehicle.DealerVehicleReportInfo> DealerVehicleReportInfoList = new List<Models.Vehicle.DealerVehicleReportInfo>();
                DealerVehicleReportInfoList.Add(App.TheTool.ConnectedVehicle.GetDealerVehicleReportInfo());
                ReportDataSource data1 = new ReportDataSource("DataSet1", DealerVehicleReportInfoList);
                reportViewer1.LocalReport.DataSources.Add(data1);
                List<Models.Vehicle.ReportTroubleCode> ECUReportTroubleCodeInfoList = App.TheTool.ConnectedVehicle.ReportTroubleCodes;
                ReportDataSource data2 = new ReportDataSource("DataSet2", ECUReportTroubleCodeInfoList);
                reportViewer1.LocalReport.DataSources.Add(data2);
                List<Models.Vehicle.ReportDataItem> ECUReportDataInfoList = App.TheTool.ConnectedVehicle.GetReportDataItems();
                ReportDataSource data3 = new ReportDataSource("DataSet3", ECUReportDataInfoList);
                reportViewer1.LocalReport.DataSources.Add(data3);
                List<Models.Vehicle.ReportDataItem> ECUReportHistoricalDataInfoList = App.TheTool.ConnectedVehicle.GetReportHistoricalDataItems();
                ReportDataSource data4 = new ReportDataSource("DataSet4", ECUReportHistoricalDataInfoList);
                reportViewer1.LocalReport.DataSources.Add(data4);
                List<Models.Vehicle.ReportBulletinItem> ReportBulletinItems = App.TheTool.ConnectedVehicle.GetReportBulletinItems();
                ReportDataSource data5 = new ReportDataSource("DataSet5", ReportBulletinItems);
                reportViewer1.LocalReport.DataSources.Add(data5);
                reportViewer1.SetDisplayMode(Microsoft.Reporting.WinForms.DisplayMode.PrintLayout);
                reportViewer1.ZoomMode = Microsoft.Reporting.WinForms.ZoomMode.FullPage;
                reportViewer1.RefreshReport();

                WriteReportToFile();
                this.btnSaveArchive.Visibility = Visibility.Hidden;
                if (App.Instance.InternetEnabled)
                {
                    SubmitReports();
                }
                else
                {
                    saveArchive();
                    // Queued at Loaded priority because Parent is still null while the constructor
                    // runs; ContinueWithComponentReplacement casts Parent to a Grid and needs the
                    // control to be attached first.
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(ContinueWithComponentReplacement));
                }

            }
            catch (Exception e)
            {
                Log.DebugException("Error in ReportPage1", e);
                this.Dispatcher.Invoke(new Action(() => PRIVIVANMessageBox.Show(Properties.Resources.ErrorCollectingReportData, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false)));
            }
        }

        /// <summary>
        /// Opens VehicleReport.rdlc from the Resources folder beside the running assembly, replaces
        /// the localized texts and loads the result into the local report.
        /// </summary>
        void translateReport()
        {
            Stream reportStream =
               File.OpenRead(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\Resources\\VehicleReport.rdlc");
            // The translated MemoryStream, rewound to 0, replaces the file stream as the
            // definition source.
            reportStream = RdlcReportHelper.TranslateReport(reportStream);
            this.reportViewer1.LocalReport.LoadReportDefinition(reportStream);
        }

        /// <summary>
        /// Serializes the whole connected vehicle as indented JSON, makes sure Reports,
        /// Reports\Unsent and Reports\Sent exist, writes the file into Unsent and encrypts it. The
        /// file name has no extension, and SubmitReports relies on that: it deletes files in Unsent
        /// that have an extension and uploads only names longer than 17 characters.
        /// </summary>
        private void WriteReportToFile()
        {
            Log.Debug("WriteReportToFile()");
            try
            {
                string data = JsonConvert.SerializeObject(App.TheTool.ConnectedVehicle, Formatting.Indented);
                string reportpath = System.IO.Path.Combine(App.TheConfig.UserDataPath, "Reports\\");
                // The path ends in a backslash, so GetDirectoryName returns the folder itself
                // without the separator, and that folder is created.
                if (!Directory.Exists(Path.GetDirectoryName(reportpath))) Directory.CreateDirectory(Path.GetDirectoryName(reportpath));
                string reportpath_unsent = Path.Combine(reportpath, "Unsent\\");
                if (!Directory.Exists(Path.GetDirectoryName(reportpath_unsent))) Directory.CreateDirectory(Path.GetDirectoryName(reportpath_unsent));
                string reportpath_sent = Path.Combine(reportpath, "Sent\\");
                if (!Directory.Exists(Path.GetDirectoryName(reportpath_sent))) Directory.CreateDirectory(Path.GetDirectoryName(reportpath_sent));

                //create the file name of vin+id+time
                string vin = App.TheTool.ConnectedVehicle.ECUData["VEHICLE"]["VIN"];
                // The sanitized VIN becomes the first underscore-separated part of the name, which
                // SubmitReports later sends as the service value.
                vin = PathSanitizer.SanitizeFilename(vin, 'X', 17);

                // A VIN of "ABCDEFGHJ12345678" and vehicle id 42 give "ABCDEFGHJ12345678_42_"
                // followed by 14 timestamp digits, well over the 17 characters SubmitReports
                // requires.
                string fileName = vin + "_" + App.TheTool.CurrentVehicleId.ToString() + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                _fullpath = reportpath_unsent + fileName;  // Put report files into Unsent folder before upload.
                _sentpath = reportpath_sent + fileName;
                // Assumes the upload will succeed; saveArchive falls back to _thisreportunsentpath
                // if the Sent file is not there.
                _thisreportpath = _sentpath; //assume it will be sent so save it as the sent path, if the user cancels save it as the unsent
                _thisreportunsentpath = _fullpath;
                // A name clash needs the same VIN, vehicle id and second, so this clears only a
                // report from the same session.
                if (File.Exists(_fullpath)) File.Delete(_fullpath); //remove any stale archive of this diagnostic session
                if (File.Exists(_sentpath)) File.Delete(_sentpath); //remove any stale archive of this diagnostic session

                // The JSON is written in plain text and closed, then handed to EncryptFile with
                // the same path as source and target.
                StreamWriter writedata = File.CreateText(_fullpath);
                writedata.Write(data);
                writedata.Close();
                BitLocker pass = BitLocker.Open(Properties.Resources.img, BitLocker.OpenOption.None); //read out the password and init vector seed from the image.
                Encryptor encryptor1 = new Encryptor(Encryptor.Algorithm.AES, Encryptor.KeySizes.Bits256, System.Text.Encoding.ASCII.GetString(pass.ReadValue(BitLocker.Slot.EncryptionPassword)), pass.ReadValue(BitLocker.Slot.EncryptionSalt));
                encryptor1.EncryptFile(_fullpath, _fullpath);
                Log.Debug("encrypted _fullpath=" + _fullpath);

            }
            catch (Exception e)
            {
                // Failures are shown and logged but not rethrown, so the constructor goes on to
                // upload or archive.
                MessageBox.Show("Error in ArchiveReport" + e.Message);
                Log.DebugException("Error in ArchiveReport", e);
            }
        }

        /// <summary>
        /// Changes only the cursor; main window buttons are switched separately through
        /// App.TheMainWindow.EnableButtons.
        /// </summary>
        private void EnablePage(bool enable)
        {
            Logging.Log.Debug("ReportPage1.EnablePage("+enable.ToString() + ")");
            if (enable)
            {
                this.Cursor = Cursors.Arrow; // Set Arrow Cursor 
            }
            else
            {
                this.Cursor = Cursors.Wait; // Set Hour Glass Cursor 
            }
        }

        /// <summary>
        /// Error callback of ReportUploadWorker: it deletes the zip (ignoring any failure) and
        /// leaves the report in Unsent for a later pass. It then restores the cursor and buttons
        /// through Dispatcher.Invoke and, in the component replacement flow, adds
        /// ComponentReplacementPage0 to the parent grid.
        /// </summary>
        private void OnReportUploadError(string errmsg, Exception e)
        {
            try
            {
                File.Delete(_zipfile);
            }
            catch { }
            Log.Debug("OnReportUploadError " + e.Message);
          
            this.Dispatcher.Invoke(new Action(() =>
                         {
                             EnablePage(true);
                             PRIVIVANMessageBox.Show(Properties.Resources.ErrorSubmittingReportData, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                             App.TheMainWindow.EnableButtons(true, false);
                             // Only the component replacement flow navigates on error; the other
                             // flows stay on this page.
                             if (_componentReplacementController != null)
                             {
                                 ((Grid) this.Parent).Children.Add(new ComponentReplacementPage0(_pageTests));
                             }
                         }));
                
        }

        /// <summary>
        /// Result callback of ReportUploadWorker. On completion it moves the uploaded file to Sent,
        /// deletes the zip and calls SubmitReports, so the chain continues until Unsent is empty.
        /// Any exception message is appended to errorstring, and the final UI step either shows
        /// that error or shows the next actions.
        /// </summary>
        private void OnReportUploadResult(bool complete, string errorstring)
        {
            try
            {
                if (complete)
                {
                    // Moved before SubmitReports runs so the same file is not picked up again.
                    File.Move(_fullpath,_sentpath);
                }
                File.Delete(_zipfile);
                if (complete)
                {
                    SubmitReports();         // Attempt to submit any other reports that failed here.
                }
                else
                {
                    this.Dispatcher.Invoke(new Action(() => { App.TheMainWindow.EnableButtons(true, false); EnablePage(true); }));
                }
              
            }
            catch (Exception e)
            {
                errorstring = errorstring + " " + e.Message;
            }

            Log.Debug("OnReportUploadResult " + errorstring);

            this.Dispatcher.Invoke(new Action(() =>
                                   {
                                       // An empty errorstring means the upload and the file
                                       // handling both succeeded.
                                       if (errorstring.Length > 0)
                                       {
                                           PRIVIVANMessageBox.Show(Properties.Resources.ErrorSubmittingReportData + " " + errorstring,PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok,false);
                                       }
                                       else
                                       {
                                           // The paths still match only if SubmitReports did not
                                           // move on to another queued file; otherwise _sentpath
                                           // now points elsewhere, and the button is shown later
                                           // by the "All reports sent" branch.
                                           if (_thisreportpath.Equals(_sentpath))
                                           {
                                               btnSaveArchive.Visibility = Visibility.Visible;
                                           }
                                           // The reflash button, or the move to component
                                           // replacement, follows each successful upload callback,
                                           // even while older queued reports are still being sent.
                                           if (_ecuUpdateReflashController != null)
                                           {
                                               btnContinueWithReflash.Visibility = Visibility.Visible;
                                           }
                                           else
                                               if (_componentReplacementController != null)
                                               {
                                                   ContinueWithComponentReplacement();
                                               }
                                       }
                                   }));
        }

        /// <summary>
        /// Cleans Unsent of files with an extension and trims Sent to the 500 newest files by last
        /// write time. It then takes the first file listed in Unsent, decrypts it, zips the plain
        /// copy and starts a ReportUploadWorker. When Unsent is empty, it re-enables the UI and
        /// shows Save Archive. It returns false when an exception is caught.
        /// </summary>
        private bool SubmitReports()
        {
            Log.Debug("SubmitReports()");
            try
            {
                string reportpath = System.IO.Path.Combine(App.TheConfig.UserDataPath, "Reports\\");
                string reportpath_unsent = Path.Combine(reportpath, "Unsent\\"); //submit send any unsent reports
                string reportpath_sent = Path.Combine(reportpath, "Sent\\"); //move to the sent folder     
                string[] reportfiles = Directory.GetFiles(reportpath_unsent);
                
                
                //delete any files in the unsent folder that have an extension.
                foreach (string r in reportfiles)
                {
                   
                        // Reports are stored without an extension, so anything with one is a
                        // leftover such as the .dec and .zip files this method creates.
                        if (File.Exists(r) && (Path.GetExtension(r).Length > 0))
                        {
                            File.Delete(r);
                        }
                }

                // Delete all but the first 500 most recent reports sent.
                var dir = new DirectoryInfo(reportpath_sent);
                // With 503 files in Sent, the three with the oldest LastWriteTime are deleted.
                foreach (FileInfo fi in dir.GetFiles().OrderByDescending(x => x.LastWriteTime).Skip(500))
                    fi.Delete();

                reportfiles = Directory.GetFiles(reportpath_unsent);
                if (reportfiles.Length > 0)
                {
                    // A file whose name is 17 characters or shorter is neither uploaded nor
                    // removed, and the method returns true without touching the UI.
                    if (Path.GetFileNameWithoutExtension(reportfiles[0]).Length > 17)
                    {
                        _fullpath = reportfiles[0];
                        _sentpath = reportpath_sent + Path.GetFileNameWithoutExtension(reportfiles[0]);
                       
                        BitLocker pass = BitLocker.Open(Properties.Resources.img, BitLocker.OpenOption.None); //read out the password from the image.
                        Encryptor encryptor1 = new Encryptor(Encryptor.Algorithm.AES, Encryptor.KeySizes.Bits256, System.Text.Encoding.ASCII.GetString(pass.ReadValue(BitLocker.Slot.EncryptionPassword)), pass.ReadValue(BitLocker.Slot.EncryptionSalt));
                        // The plain ".dec" sibling is what goes into the zip; the encrypted
                        // original stays in Unsent until a completed upload moves it.
                        encryptor1.DecryptFile(_fullpath, _fullpath + ".dec");

                        string tempfile = Path.GetTempFileName();
                        // The package is built in a temp file and closed before it is moved, so
                        // its contents are written before the rename.
                        System.IO.Packaging.Package package = System.IO.Packaging.Package.Open(tempfile, FileMode.Create, FileAccess.ReadWrite);
                        Logging.AddFileToZip(_fullpath+".dec", package);
                        package.Close();
                        // The zip sits in Unsent as "<report>.zip"; if it is left behind, the
                        // extension makes a later pass delete it.
                        _zipfile = _fullpath + ".zip";
                        File.Move(tempfile, _zipfile);
                        File.Delete(_fullpath + ".dec");

                        try
                       {
                           // Buttons and cursor stay disabled during the upload and are restored
                           // by the callbacks or by the "All reports sent" branch.
                           Dispatcher.Invoke(new Action(() =>
                                             {
                                                 App.TheMainWindow.EnableButtons(false, false);
                                                 EnablePage(false);
                                             }));
                            // For "ABCDEFGHJ12345678_42_<timestamp>", service gets the VIN part
                            // and softwareregistrationguid gets "42". A name without an underscore
                            // makes index 1 throw, which is caught below.
                            string[] serviceandguid = Path.GetFileNameWithoutExtension(_zipfile).Split('_');
                            string service = serviceandguid[0];
                            string softwareregistrationguid = serviceandguid[1];
                            string theservicecode = SystemInfo.SoftwareRegistrationGUID();
                            string dealernumber = SystemInfo.StoredSysInfo()["DealerNumber"];

                                // The worker instance is not kept; progress comes back only
                                // through the two callbacks.
                                ReportUploadWorker testconnection = new ReportUploadWorker(new ReportUploadWorker.OnErrorDel(OnReportUploadError), new ReportUploadWorker.OnResultDel(OnReportUploadResult), _zipfile,service,softwareregistrationguid,theservicecode,dealernumber);
                        }
                        catch (Exception e)
                        {
                            Log.DebugException("Error creating ReportUploadWorker",e);
                            Dispatcher.Invoke(new Action(() => { App.TheMainWindow.EnableButtons(true, false); EnablePage(true); }));
                            return false;
                        }
                    }
                }
                else
                {
                    // An empty Unsent folder ends the chain.
                    Log.Debug("All reports sent.");
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        App.TheMainWindow.EnableButtons(true, false);
                        EnablePage(true);
                        btnSaveArchive.Visibility = Visibility.Visible;})); //if there are reports, its everything that was up to send so we are in the clear here.
                }
            }
            catch (Exception e)
            {
                // Any failure in cleanup, decryption or zipping ends here with false; the report
                // stays in Unsent.
                MessageBox.Show("Error in SubmitReports" + e.Message);
                Log.DebugException("Error in SubmitReports",e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the encrypted report file into Reports\Archives under the same name. It tries the
        /// Sent path first and the Unsent path when that file is not found, so the archive holds
        /// the form the sourcefile constructor decrypts.
        /// </summary>
        void saveArchive()
        {
            try
            {
                //Try and save the archive in the archives folder.
                string reportpath = System.IO.Path.Combine(App.TheConfig.UserDataPath, "Reports\\");
                if (!Directory.Exists(Path.GetDirectoryName(reportpath))) Directory.CreateDirectory(Path.GetDirectoryName(reportpath));
                string reportpath_archive = Path.Combine(reportpath, "Archives\\");
                if (!Directory.Exists(Path.GetDirectoryName(reportpath_archive))) Directory.CreateDirectory(Path.GetDirectoryName(reportpath_archive));
                // The name has no extension, so GetFileNameWithoutExtension returns it unchanged.
                // File.Copy does not overwrite, so saving the same report twice reaches the outer
                // catch and shows an error.
                string savepath = reportpath_archive + Path.GetFileNameWithoutExtension(_thisreportpath);
                try
                {
                    File.Copy(_thisreportpath, savepath);
                }
                catch(FileNotFoundException)
                {
                    // Reached when the upload has not moved the report yet, for example in the
                    // offline branch of the constructors.
                    File.Copy(_thisreportunsentpath, savepath);
                }

                // Hidden after a successful copy; on failure the button keeps its current
                // visibility.
                this.btnSaveArchive.Visibility = Visibility.Hidden;
            }
            catch (Exception e)
            {
                MessageBox.Show("Error Saving Archive " + e.Message);
                Log.DebugException("Error in btnSaveArchive_Click",e);
            }
        }

        private void btnSaveArchive_Click(object sender, RoutedEventArgs e)
        {
            
            // Same copy as the automatic offline save.
            saveArchive();

        }

        private void btnContinueWithReflash_Click(object sender, RoutedEventArgs e)
        {
            // Replaces everything in the parent Grid with the reflash page, which reuses the same
            // controller.
            Grid parentGrid = (Grid)this.Parent;
            parentGrid.Children.Clear();
            ECUUpdateReflashPage1 ecuUpdateReflashPage1 = new ECUUpdateReflashPage1(this._ecuUpdateReflashController);
            parentGrid.Children.Add(ecuUpdateReflashPage1);
        }

        /// <summary>
        /// Chooses the next component replacement page from AfterReset: Page4, after re-enabling
        /// the tests page, or otherwise Page2. Any exception, including a Parent that is not a
        /// Grid, is swallowed and the page stays as it is.
        /// </summary>
        private void ContinueWithComponentReplacement()
        {
            try
            {
                Grid parentGrid = (Grid)this.Parent;
                parentGrid.Children.Clear();
                if (_componentReplacementController.AfterReset)
                {
                    _pageTests.EnablePage(true);
                    ComponentReplacementPage4 componentReplacementPage4 = new ComponentReplacementPage4(this._componentReplacementController,this._pageTests);
                    parentGrid.Children.Add(componentReplacementPage4);
                }
                else
                {
                    ComponentReplacementPage2 componentReplacementPage2 = new ComponentReplacementPage2(this._componentReplacementController,this._pageTests);
                    parentGrid.Children.Add(componentReplacementPage2);
                }
            }
            catch
            {
            }

        }

        private void btnBackToReport0_Click(object sender, RoutedEventArgs e)
        {

            // Back is collapsed in the component replacement flow, so only the page and reflash
            // flows get here.
            Grid parentGrid = (Grid)this.Parent;
            parentGrid.Children.Clear();
            ReportPage0 reportPage0;
            if (_ecuUpdateReflashController != null)
            {
                reportPage0 = new ReportPage0(_ecuUpdateReflashController);
            }
            else
            {
                reportPage0 = new ReportPage0(_page);
            }
            parentGrid.Children.Add(reportPage0);
            // CollectData is called after the page is added to the grid, so data collection starts
            // over on the newly shown ReportPage0.
            reportPage0.CollectData();

        }

        /// <summary>
        /// Localizes an RDLC definition by replacing the text of Value elements that carry a LocID
        /// attribute with the resource string of that name.
        /// </summary>
        public static class RdlcReportHelper
        {
            public static Stream TranslateReport(Stream reportStream)
            {
                XDocument report = XDocument.Load(reportStream);
                // Matches only Value elements in the 2008/01 report definition namespace; a
                // definition using another schema version would pass through untranslated.
                foreach (XElement element in report.Descendants(XName.Get("Value", "http://schemas.microsoft.com/sqlserver/reporting/2008/01/reportdefinition")))
                {
                    //Getting only those elements which have the "Locid" attribute on it.
                    //Yes, Instead of writing the LocId in the description which is not visible on the RDLC editor screen, we will use the Custom Properties
                    //To write the Locid, which blends in with the expressions section of the RDLC elements
                    XAttribute locIdAttribute = element.Attribute(XName.Get("LocID", "http://schemas.microsoft.com/SQLServer/reporting/reportdesigner"));
                    if (locIdAttribute != null)
                    {
                        // An unknown LocID returns null, and the original text is kept, as it is
                        // for an empty resource.
                        string localizedString = Properties.Resources.ResourceManager.GetString(locIdAttribute.Value);

                        //For simplicity if the resource string doesn't exist for the LocId just add the element value itself
                        element.Value = (string.IsNullOrEmpty(localizedString)) ? element.Value : localizedString;
                    }
                }

                Stream translatedStream = new MemoryStream();
                // The result is written to an in-memory stream, so the returned stream does not
                // depend on the file.
                report.Save(translatedStream, SaveOptions.OmitDuplicateNamespaces);

                //This step is important as by default the c# stream pointer is at the end of the stream.
                //When this Stream is returned the readers get an empty stream. Hence we sent the pointer to the start.
                translatedStream.Position = 0;
                // Returned at position 0, ready for LoadReportDefinition to read from the start.
                return translatedStream;
            }
        }
    }
}
