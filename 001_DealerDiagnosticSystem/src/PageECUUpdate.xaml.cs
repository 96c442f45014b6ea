/*
 * Drives the ECU update page: it asks a web service which calibrations apply to the connected
 * vehicle, lists them per ECU, and then runs a reflash through authorization, file download,
 * decryption, a begin-reflash call, the flash itself and an end-reflash report. Each step starts a
 * worker object whose callbacks trigger the next step, and callbacks reach the WPF controls
 * through Dispatcher.Invoke. Shared fields carry the chosen ECU, file paths and session GUID from
 * step to step, and Cancel resets them. The flags _checkingForECUUpdates and _updateInProgress
 * block a new update check while one is running. For the M3D engine, EPS and Gauge types, several
 * listed ECUs are flashed one after another from _fentanexUpdateList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using DealerDiagnosticSystem.Models.ECU;
using DealerDiagnosticSystem.UI.Windows;
using static DealerDiagnosticSystem.Logging;
using DealerDiagnosticSystem.Properties;
using System.Xml.Serialization;

namespace DealerDiagnosticSystem
{
	/// <summary>
	/// Interaction logic for PageECUUpdate.xaml
	/// </summary>
	public partial class PageECUUpdate : UserControl
	{
		/// <summary>
		/// Bound to ReflashProgress in the constructor; Reflash_Progress and Reflash_Error invoke
		/// it on the UI thread.
		/// </summary>
		private SetProgressDel SetProgress;
		/// <summary>
		/// Worker that fetches the available updates for the current vehicle; started in
		/// DoUpdateCheck and cancelled in Cancel.
		/// </summary>
		private CheckForECUUpdateDealerWebServiceWorker _checkForECUUpdate;
		/// <summary>
		/// Authorization worker; besides its result callback, its FentanexDealerID and
		/// FentanexUserType properties are read after it succeeds and again when the begin-reflash
		/// call completes.
		/// </summary>
		private CheckReflashAuthorizationDealerWebServiceWorker _checkReflashAuthorization;
		private BeginReflashDealerWebServiceWorker _beginReflash;
		private EndReflashDealerWebServiceWorker _endReflash;
		/// <summary>
		/// Raw update-check responses, each an int key paired with a string dictionary that must
		/// hold a "recommendation" entry; every ECUVersionsItem built in LoadECUInfo receives this
		/// list.
		/// </summary>
		private List<KeyValuePair<int, Dictionary<string, string>>> _updates;
		/// <summary>
		/// The version row being flashed; its Filename, Calname, ReflashFilesId and ecu feed the
		/// download, decrypt and web-service steps.
		/// </summary>
		private ECUUpdateSelectionItem _selectedUpdateVersionItem;
		/// <summary>
		/// Set only after a successful login or when chaining to the next queued ECU;
		/// DownloadSelectedFile does nothing while it is false.
		/// </summary>
		private bool _authorized;
		private Downloader _downloader;
		/// <summary>
		/// Local path of the downloaded (still encrypted) update file, under the user data ECUFiles
		/// folder.
		/// </summary>
		private string _fullpath;
		/// <summary>
		/// Temporary file holding the decrypted image for ECU types without their own image
		/// handling; DoReflash loads it with LoadImgFile.
		/// </summary>
		private string _destpath;
		private IECU _selectedECU;
		/// <summary>
		/// Environment.TickCount taken when the flash begins, used only to log the flash duration.
		/// </summary>
		private int _reflashStartTime;
		/// <summary>
		/// Counts Done or Error progress events seen by Reflash_Progress.
		/// </summary>
		private int _cycleCount;
		/// <summary>
		/// True when any update in the latest response is marked "REQUIRED"; passed to the main
		/// window after each check.
		/// </summary>
		private bool _required;
		private string _calname;
		/// <summary>
		/// Text appended to failure messages. StartUpdate sets it to a retry hint, and power
		/// steering replaces that with its own resource text.
		/// </summary>
		private string _additionalErrorMsg;
		/// <summary>
		/// Set only when ReflashProgress sees the Done state; OnEndReflashResult runs the
		/// post-flash steps and completion page only when it is true.
		/// </summary>
		private bool _reflashsuccess;
		/// <summary>
		/// Set by the Abort button; ReflashProgress reports ABORTED instead of COMPLETED or FAILED
		/// while it is set.
		/// </summary>
		private bool _aborted;
		private bool _checkingForECUUpdates;
		private bool _updateInProgress;
		private string _fentanexUserType;
		private string _fentanexDealerID;
		private ECUUpdateReflashPage0 _ecuUpdateReflashPage;
		/// <summary>
		/// Queue of list rows flashed one after another for the M3D engine, EPS and Gauge types;
		/// exactly one row has ReflashInProgress true while the chain runs.
		/// </summary>
		private List<ECUVersionsItem> _fentanexUpdateList;

		public bool CheckingForECUUpdates{
			get{return _checkingForECUUpdates;}
		}
		public bool UpdateInProgress{
			get{return _updateInProgress;}
		}
		public bool RegistrationRequired { get; set; }
		/// <summary>
		/// Session GUID returned by a successful authorization; both the begin and end reflash
		/// requests send it, and DecryptFile stops if it is empty.
		/// </summary>
		private string _sessionguid="";
		public PageECUUpdate()
		{
			mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
			InitializeComponent();
			// Routes the shared progress delegate to ReflashProgress, which updates the UI and
			// sends the end-of-reflash report.
			SetProgress += new SetProgressDel(ReflashProgress);
			_ecuUpdateReflashPage = new ECUUpdateReflashPage0(this);
			grdECUUpdateReflash.Children.Add(_ecuUpdateReflashPage);
		}
			
		public void LoadECUInfo()
		{
			// Rebuilds the list from scratch, one ECUVersionsItem per non-null ECU on the tool,
			// each handed the last update responses in _updates.
			lstECUs.Items.Clear();
			ArrayList ecus = App.TheTool.ECUs;

			// App.TheTool.ECUs is locked while it is enumerated, as the other loops over it in
			// this class also do.
			lock (ecus)
			{
				foreach (IECU ecu in ecus)
				{
					if (ecu != null)
					{
						lstECUs.Items.Add( new ECUVersionsItem(ecu, _updates, this));							
					}
				}
			}
		
		}

		public void ResetPage()
		{
			// Cancel clears the running workers and state, and the enhanced reflash sub-page is
			// then replaced with a new instance.
			Cancel();			
			_fentanexUpdateList = new List<ECUVersionsItem>();
			grdECUUpdateReflash.Children.Clear();
			_ecuUpdateReflashPage = new ECUUpdateReflashPage0(this);
			grdECUUpdateReflash.Children.Add(_ecuUpdateReflashPage);	
		}
		
		public void InitializePageECUUpdate()
		{
			// Clears the previous session first; Cancel leaves _checkingForECUUpdates and
			// _updateInProgress as they were, so DoUpdateCheck below still honours them.
			Cancel();		

			// The enhanced reflash tab is shown only when the vehicle reports enhanced access
			// above zero and the "enhanced_access" feature is not locked.
			bool connectedWithOEMCable = ( App.TheDataLayer.GetEnhancedAccessForVehicleId( App.TheTool.CurrentVehicleId ) > 0 );
			if (FeatureLock.IsLocked("enhanced_access") || !connectedWithOEMCable)
			{
				tabEnhancedReflash.Visibility = Visibility.Hidden;
			}
			else
			{
				grdECUUpdateReflash.Children.Clear();
				_ecuUpdateReflashPage = new ECUUpdateReflashPage0(this);
				grdECUUpdateReflash.Children.Add(_ecuUpdateReflashPage);
				tabEnhancedReflash.Visibility = Visibility.Visible;
			}
			_fentanexUpdateList = new List<ECUVersionsItem>();
			TabControlECUUpdate.SelectedIndex = 0;
			DoUpdateCheck();
		}

		/// <summary>
		/// Prepares the selected update and then opens the login dialog, whose credentials go to
		/// AuthorizeReflash. For a cluster, it repeats the unplug-gauge prompt while a gauge is
		/// connected and gives up when the prompt is not answered Ok.
		/// </summary>
		public void StartUpdate(ECUUpdateSelectionItem versionitem, string message)
		{
			Log.Debug("PageECUUpdate.StartUpdate");
			txtDescription.Text = "";
			_selectedUpdateVersionItem = versionitem;
			// The selection item carries its own ECU, so later steps work from that ECU rather
			// than from the list selection.
			_selectedECU = _selectedUpdateVersionItem.ecu;			
			_additionalErrorMsg = Properties.Resources.SelectCheckForUpdatesToRetry;
			_fentanexUpdateList = new List<ECUVersionsItem>();
			Keyboard.ClearFocus();
			if (_selectedECU.ECUDBIdentifier == (int)ECUDBIdentifiers.Cluster)
			{
                while (App.TheMainWindow.GaugeConnected)
                {
                    if (_selectedECU == null)
                        return;
                    if ((PRIVIVANMessageBox.Show(Properties.Resources.UnplugGauge, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false) != PRIVIVANMessageBox.PRIVIVANMessageBoxResult.Ok))
                        return;
                }
			}
            else if (_selectedECU.ECUDBIdentifier == (int)ECUDBIdentifiers.PowerSteering)
            {
                _additionalErrorMsg = Properties.Resources.TurnOff30;
            }
            else if (_selectedECU.ECUDBIdentifier == (int)ECUDBIdentifiers.EngineM3D ||
                _selectedECU.ECUDBIdentifier == (int)ECUDBIdentifiers.EPS      ||
                _selectedECU.ECUDBIdentifier == (int)ECUDBIdentifiers.Gauge)
            {
                // Collects every row whose update button is visible into the chain queue, then
                // replaces the user's pick with the first queued row's first version. This assumes
                // at least one row shows its update button, since index 0 is read directly.
                foreach (ECUVersionsItem ecuVersionItem in lstECUs.Items)
                {
                    if (ecuVersionItem.btnGotoUpdate.Visibility == Visibility.Visible)
                    {
                        ecuVersionItem.ReflashInProgress = false;
                        _fentanexUpdateList.Add(ecuVersionItem);
                    }
                }
                _fentanexUpdateList[0].ReflashInProgress = true;
                _selectedUpdateVersionItem = (ECUUpdateSelectionItem)_fentanexUpdateList[0].cmbUpdateVersion.Items[0];
                _selectedECU = _selectedUpdateVersionItem.ecu;
            }
			// The dialog calls AuthorizeReflash with the entered credentials; the rest of the flow
			// runs from that callback.
			new LogInDialogBox(AuthorizeReflash, true);
		}

        /// <summary>
        /// Marks an update as running, shows the wait overlay, clears the dealer data from any
        /// earlier login and starts the authorization worker; OnCheckAuthorizationResult or
        /// OnCheckECUUpdateError continues the flow.
        /// </summary>
        public void AuthorizeReflash(string username, string password)
        {
            _updateInProgress = true;
            spinner.Visibility =  Visibility.Visible;
            rectNoData.Visibility = Visibility.Visible;
            lblNoData.Content = Properties.Resources.PleaseWait;
            lblNoData.Visibility = Visibility.Visible;
            _fentanexDealerID = "";
            _fentanexUserType = "";
            _checkReflashAuthorization = new CheckReflashAuthorizationDealerWebServiceWorker(username, password, OnCheckECUUpdateError, OnCheckAuthorizationResult);
        }

		/// <summary>
		/// Stops or disposes every worker that exists, clears the list and all per-update fields,
		/// hides the progress and wait overlays, and re-enables the page. The worker fields keep
		/// their disposed objects, and _updateInProgress and _checkingForECUUpdates are not reset
		/// here.
		/// </summary>
		public void Cancel()
		{
			Log.Debug("PageECUUpdate.Cancel");
			if (_checkForECUUpdate != null)
			{
				_checkForECUUpdate.Cancel();
			}
			
			if (_checkReflashAuthorization != null)
			{
				_checkReflashAuthorization.Dispose();
			}
			
			if (_downloader != null)
			{
				// A failure while disposing the downloader is shown and logged so that the rest of
				// the reset still runs.
				try
				{
					_downloader.Dispose();
				}
				catch(Exception e)
				{
					MessageBox.Show("Error in Downloader_Closing", e.Message);
					Log.DebugException("Error in Downloader_Closing", e);
				}
			}
			
			if (_beginReflash != null)
			{
				_beginReflash.Dispose();
			}
			
			if (_endReflash != null)
			{
				_endReflash.Dispose();
			}
			
			lstECUs.Items.Clear();			
			txtStep.Text = "";
			_authorized = false;
	        _required = false;
	        _aborted = false;
	        _selectedUpdateVersionItem = null;
            _fullpath = "";
            _destpath = "";
            _sessionguid = "";
            _calname = "";
            _selectedECU = null;
			RegistrationRequired = false;
			stkProgress.Visibility = Visibility.Hidden;
			prgReflash.Value = 0;
			_reflashStartTime = 0;
			_cycleCount = 0;
			txtDescription.Text = "";
			spinner.Visibility = Visibility.Hidden;
	        rectNoData.Visibility = Visibility.Hidden;
	        lblNoData.Visibility = Visibility.Hidden;
			EnablePage(true);
		}
		
		/// <summary>
		/// Used after a PIN write fails. It resets only the progress UI, keeping the selected ECU,
		/// queue and session, and asks for login again so the same update can be authorized and
		/// retried.
		/// </summary>
		public void RestartReflash()
		{
			stkProgress.Visibility = Visibility.Hidden;
			prgReflash.Value = 0;
			_reflashStartTime = 0;
			_cycleCount = 0;
			txtDescription.Text = "";
			txtStep.Text = "";
			spinner.Visibility = Visibility.Hidden;
	        rectNoData.Visibility = Visibility.Hidden;
	        lblNoData.Visibility = Visibility.Hidden;		
			EnablePage(true);
			new LogInDialogBox(AuthorizeReflash, true);
		}
		
		/// <summary>
		/// Starts an update check only if no check or update is running on this page or on the
		/// identify page, and only if the check button is enabled. Without a known and connected
		/// vehicle it clears the page and shows the no-data message.
		/// </summary>
		private void DoUpdateCheck()
		{
			Log.Debug("PageECUUpdate.DoUpdateCheck _checkingForECUUpdates=" + _checkingForECUUpdates.ToString() +
			          ", _updateInProgress=" + _updateInProgress.ToString() +
			          ", App.TheMainWindow.pageIdentify.CheckingForECUUpdates=" + App.TheMainWindow.pageIdentify.CheckingForECUUpdates.ToString() +
			          ", App.TheMainWindow.pageIdentify.ShowingECUUpdateDialogBox=" + App.TheMainWindow.pageIdentify.ShowingECUUpdateDialogBox.ToString());
			
			//prevent new ecu update checks if an ecu update is currently alread being executed		
			if (_checkingForECUUpdates || _updateInProgress || App.TheMainWindow.pageIdentify.CheckingForECUUpdates || App.TheMainWindow.pageIdentify.ShowingECUUpdateDialogBox)
			{
				return;
			}
			
			Log.Debug("PageECUUpdate.DoUpdateCheck continuing");
						
			if (App.TheTool.CurrentVehicleId > 0 && App.TheTool.ConnectedVehicle != null)
			{
				//if the check for updates button is enabled
				if (btnCheckForUpdates.IsEnabled)
				{
					lstECUs.Items.Clear();		
					txtStep.Text = "";
					txtDescription.Text = "";
					stkProgress.Visibility = Visibility.Hidden;	
					spinner.Visibility =  Visibility.Visible;
	        		rectNoData.Visibility = Visibility.Visible;
	        		lblNoData.Visibility = Visibility.Visible;
					lblNoData.Content = Properties.Resources.PleaseWait;
					_checkingForECUUpdates = true;	
					// The worker reports back through OnECUUpdateAvailableResult or
					// OnCheckECUUpdateError. The page stays disabled until one of them runs.
					_checkForECUUpdate = new CheckForECUUpdateDealerWebServiceWorker(App.TheTool.CurrentVehicleId,
						OnCheckECUUpdateError, OnECUUpdateAvailableResult);
					EnablePage(false);
				}
			}
			else
			{
				Cancel();
                lstECUs.Items.Clear();
                lblNoData.Content = Properties.Resources.NoDataAvailable;
                rectNoData.Visibility = Visibility.Visible;
                lblNoData.Visibility = Visibility.Visible;
			}
		}
		
		void lstECUs_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Any change of selection clears the description text, whether or not an item is
			// selected.
			ECUVersionsItem soft = (ECUVersionsItem)lstECUs.SelectedItem;
			if (soft != null)
			{	
				txtDescription.Text = "";
			}
			else
			{
				txtDescription.Text = "";
			}
		}
		
		private void btnCheckForUpdates_Click(object sender, RoutedEventArgs e)
		{
			DoUpdateCheck();			
		}
		
		/// <summary>
		/// Starts the EPS units broadcasting again after an engine (M3D) or gauge flash, or when that
		/// flash ends without a Done or Error event.
		/// </summary>
		private void StartEPSBroadcasts()
		{
			// Only these two flashes turn EPS broadcasts off in DoReflash, so only they turn them
			// back on here; for any other selected ECU this does nothing. _selectedECU must be
			// non-null.
			if (_selectedECU.ECUDBIdentifier == (int) ECUDBIdentifiers.EngineM3D ||
				_selectedECU.ECUDBIdentifier == (int) ECUDBIdentifiers.Gauge)
			{
				ArrayList ecus = App.TheTool.ECUs;

				lock (ecus)
				{
					foreach (IECU ecu in ecus)
					{
						if (ecu != null)
						{
							if(ecu.ECUDBIdentifier == (int) ECUDBIdentifiers.EPS)
							{
								ecu.StartBroadcast();
							}
						}
					}
				}						
			}	
		}

		/// <summary>
		/// Aborts the running flash and detaches both handlers, so no later Done or Error progress
		/// from this flash reaches ReflashProgress. The UI, the comm-check suspension and the
		/// update flag are then restored here directly.
		/// </summary>
		private void btnAbort_Click(object sender, RoutedEventArgs e)
		{
			_aborted = true;
			_selectedECU.Reflash.AbortFlash();
			_selectedECU.Reflash.Error -= Reflash_Error;
			_selectedECU.Reflash.Progress -= Reflash_Progress;
			StartEPSBroadcasts();
			stkProgress.Visibility = Visibility.Hidden;			
			txtStep.Text = Properties.Resources.Abort;
			lblReflashStatus.Content = "";
			lblOverallProgress.Content = "";
			prgReflash.Value = 0;
			App.Instance.SuspendCommChecks = false;
			EnablePage(true);
			_updateInProgress = false;
		}
		
		/// <summary>
		/// Shared error callback for the update check and the authorization worker. The flags are
		/// cleared first, then the message and UI reset run on the UI thread.
		/// </summary>
		private void OnCheckECUUpdateError(string errmsg, Exception e)
		{		
			_checkingForECUUpdates = false;	
			_updateInProgress = false;
			try
			{
				this.Dispatcher.Invoke(new Action
				       (
				        	delegate
				        	{
								string result = Properties.Resources.UpdateServerNotAvailable;
				bool showEngineering = FeatureLock.IsLocked("engineering");
				if (e != null)
				{
					// An unreachable endpoint marks the internet as unavailable and sends the user
					// back to the identify page instead of re-enabling this one.
					if (e.GetType() == typeof(System.ServiceModel.EndpointNotFoundException))
					{
						App.Instance.InternetEnabled = false;
						PRIVIVANMessageBox.Show(result, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
						App.TheMainWindow.OpenIdentifyPage(true);
					}
					else if (e.Message.Equals("Fentanex VIN Not Found"))
					{								
						result = Properties.Resources.EnterVINContinue;	
						PRIVIVANMessageBox.Show(result, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
						App.TheMainWindow.OpenIdentifyPage(true);
					}
					else 
					{
						PRIVIVANMessageBox.Show(result, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
						rectNoData.Visibility = Visibility.Hidden;	
	        			lblNoData.Visibility = Visibility.Hidden;
						spinner.Visibility = Visibility.Hidden;
						EnablePage(true);
					}
				}
				else
				{
					PRIVIVANMessageBox.Show(result, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
					rectNoData.Visibility = Visibility.Hidden;	
	        		lblNoData.Visibility = Visibility.Hidden;
					spinner.Visibility = Visibility.Hidden;
					EnablePage(true);
				}
			}));
			}catch(Exception ex)
			{
				Log.DebugException("Error in OnCheckECUUpdateError.", ex);
			}
		}
		
		/// <summary>
		/// Handles the update-check result on the UI thread, and only while the internet is marked
		/// available. A non-empty list is stored and loaded into the ECU list; a null or empty
		/// list, or a failure while reading it, shows a message instead.
		/// </summary>
		private void OnECUUpdateAvailableResult(List<KeyValuePair<int, Dictionary<string, string>>> responses)
		{
			_required = false;
			_checkingForECUUpdates = false;	
			if (App.Instance.InternetEnabled)
			{
				this.Dispatcher.Invoke(new Action
				       (
				        	delegate
				        	{
				        		bool showMessage = false;
				        		try
								{		
									if(responses != null)
									{	
										if(responses.Count > 0)
										{
											txtDescription.Text = "";
											_updates = responses;
											foreach(KeyValuePair<int, Dictionary<string, string>> update in _updates)
									        {
									           // A response that lacks the "recommendation" key
									           // throws here; the catch below reports it as the
									           // update service being unavailable.
									           if (update.Value["recommendation"].Equals("REQUIRED"))
									           {
									           		_required = true;
									           }	
									        }
											LoadECUInfo();
										}
										else
										{
										PRIVIVANMessageBox.Show(Properties.Resources.NoUpdatesAvailableForThisVehicle,
														PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
										showMessage = true;
										}
									}
									else
									{
										PRIVIVANMessageBox.Show(Properties.Resources.NoUpdatesAvailableForThisVehicle,
												PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
										showMessage = true;
									}
								}
								catch(Exception e)
								{
									Log.DebugException("Could not get calibration updates from web service.", e);
									PRIVIVANMessageBox.Show(Properties.Resources.ECUUpdateServiceUnavailable,
													PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
									showMessage = true;
								}
				        		spinner.Visibility =  Visibility.Hidden;
					        	rectNoData.Visibility = Visibility.Hidden;
					        	lblNoData.Visibility = Visibility.Hidden;
								EnablePage(true);
								// Runs after every outcome above, so the main window always learns
								// whether a required update was found, including false when
								// nothing was loaded.
								App.TheMainWindow.ECUUpdateRequired(_required);
								bool connectedWithOEMCable = ( App.TheDataLayer.GetEnhancedAccessForVehicleId( App.TheTool.CurrentVehicleId ) > 0 );
								// When no updates were listed and the enhanced tab is not
								// available, clicking the identify button leaves this page, since
								// nothing here can be used.
								if (showMessage)
								{				
									if (FeatureLock.IsLocked("enhanced_access") || !connectedWithOEMCable)
									{
										App.TheMainWindow.btnIdentify.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
									}
								}
							}));
			}

		}
		
		/// <summary>
		/// Authorization result on the UI thread. "OK" stores the session GUID from responsemsg and
		/// the dealer data, disables the page, shows the connection warning and goes on to the
		/// download. Any other response shows a login error and runs a fresh update check; a null
		/// response only hides the wait overlay.
		/// </summary>
		private void OnCheckAuthorizationResult(string response, string responsemsg)
		{
			this.Dispatcher.Invoke(new Action
			       (
			        	delegate
			        	{
							try
							{		
				
				
								if(response != null)
								{
									if(response.Equals("OK"))
									{ 
										_sessionguid = responsemsg;
										Log.Debug("_sessionguid set.");
										_fentanexDealerID = _checkReflashAuthorization.FentanexDealerID;
										_fentanexUserType = _checkReflashAuthorization.FentanexUserType;
										_authorized = true;
										_aborted = false;
										EnablePage(false);
										PRIVIVANMessageBox.Show(Properties.Resources.ReflashConnectionWarning,
															PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
										// Continues synchronously on the UI thread;
										// DownloadSelectedFile either starts a download or
										// decrypts a file already cached.
										DownloadSelectedFile();
									}
									else
									{
									PRIVIVANMessageBox.Show(Properties.Resources.LoginError + "\n", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
									_updateInProgress = false;
									DoUpdateCheck();
									}
								}	
								
							}
							catch(Exception e)
							{
								Log.DebugException("Could not get authorization from web service.", e);
								PRIVIVANMessageBox.Show(Properties.Resources.ReflashAuthorizationServiceUnavailable,
													PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
								_updateInProgress = false;
							}
							spinner.Visibility =  Visibility.Hidden;
				        	rectNoData.Visibility = Visibility.Hidden;
				        	lblNoData.Visibility = Visibility.Hidden;
						}));

		}
		
		/// <summary>
		/// Locks or unlocks the list, the check button and the main window's button bar together.
		/// When disabling, the Abort button is shown and focused only if the "engineering" feature
		/// is unlocked.
		/// </summary>
		public void EnablePage(bool enable)
		{
			lstECUs.IsEnabled = enable;
			btnCheckForUpdates.IsEnabled = enable;
			App.TheMainWindow.stkButtons.IsEnabled = enable;
        	if (enable)
            {
               btnAbort.Visibility = Visibility.Hidden;
            }
            else
            {
				if (!FeatureLock.IsLocked("engineering"))
				{
               		btnAbort.Visibility = Visibility.Visible;
               		btnAbort.Focus();
				}
            }
		}
		
		/// <summary>
		/// Finds or fetches the update file and then decrypts it. Files already on disk are reused
		/// without downloading. Without a selection it shows a message and ends the update; with a
		/// selection but no authorization it does nothing.
		/// </summary>
		private void DownloadSelectedFile()
		{
			if (_selectedUpdateVersionItem != null)
			{
				if (_authorized)
				{
					// The trailing separator makes GetDirectoryName return the ECUFiles folder
					// itself, so that folder is the one created.
					string path = Path.Combine(App.TheConfig.UserDataPath, "ECUFiles\\");
					if (!Directory.Exists(Path.GetDirectoryName(path)))
						Directory.CreateDirectory(Path.GetDirectoryName(path));
					
					string filename = _selectedUpdateVersionItem.Filename;
					_calname = _selectedUpdateVersionItem.Calname;
					Log.Debug("Updating to " + filename + " (" + _calname +")");
			
					string ext = Path.GetExtension(filename).ToLower();
					Log.Debug("file extension " + ext);

					// These source formats are stored as .bin, so the cache path and download URL
					// both use the .bin name; for example "A1.hex" becomes "A1.bin" and the file
					// is saved as UserDataPath\ECUFiles\A1.bin.
					if (ext.Equals(".mot")||(ext.Equals(".hex")||(ext.Equals(".kds")||(ext.Equals(".phy")))))
					{
						Log.Debug("setting file extension to bin");
						filename = Path.ChangeExtension(filename, "bin");
						Log.Debug("filename is now " + filename);
					}
					
					_fullpath = path + filename;
					Log.Debug("_fullpath=" + _fullpath);

					if (System.IO.File.Exists(_fullpath) == false)
					{
						stkProgress.Visibility = Visibility.Visible;
						lblOverallProgress.Content = "";
						lblReflashStatus.Content = "";
						string downloadUrl = Properties.Settings.Default.ECUFilesLocation + "ECUFiles/" + filename;
						Log.Debug("downloadurl=" + downloadUrl);
						// The downloader reports through DownloadProgress, OnDownloadError and
						// OnDownloadSuccess; Cancel disposes it.
						_downloader = new Downloader(downloadUrl, _fullpath,
						                							DownloadProgress, OnDownloadError,
						                							OnDownloadSuccess);
						
						_downloader.Start();
					}
					else
					{
						Log.Debug("file exists.");
						DecryptFile(_fullpath);
					}
				}
			}
			else
			{
				PRIVIVANMessageBox.Show(Properties.Resources.NoUpdateSelected, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
				EnablePage(true);
				_updateInProgress = false;
			}
		}
		
		/// <summary>
		/// Shows download progress on the reflash progress bar and status label, using the same
		/// controls that the flash uses later.
		/// </summary>
		private void DownloadProgress(Downloader.DownloadState state, float stateProgress)
		{
			Log.Debug(state.ToString() + ": " + stateProgress.ToString("F0") + "%");
			this.Dispatcher.Invoke(new Action
			       (
			        	delegate
			        	{
			        		switch (state)
			        		{
			        			case Downloader.DownloadState.InProgress:
			        				txtStep.Text = Properties.Resources.DownloadingUpdate;
			        				break;
			        				
			        			case Downloader.DownloadState.Error:
			        				txtStep.Text = Properties.Resources.DownloadFailed;
			        				break;
			        			
			        			case Downloader.DownloadState.Done:
			        				txtStep.Text = Properties.Resources.DownloadComplete;
			        				break;			        				
			        		}
							lblReflashStatus.Content = ((int)stateProgress).ToString() + "%";
							prgReflash.Value = (int)stateProgress;
			       		}));
		}
		
		/// <summary>
		/// Deletes the partial file so the next attempt downloads again instead of reusing a broken
		/// cache entry, then reports the failure on the UI thread.
		/// </summary>
		private void OnDownloadError(Downloader sender, Exception e)
		{
			_updateInProgress = false;
			try{
				File.Delete(_downloader.DestPath);
				this.Dispatcher.Invoke(new Action
				       (
				        	delegate
				        	{
								txtStep.Text = Properties.Resources.DownloadFailed;
								_updateInProgress = false;
				if (e != null)
				{
					string result = "";
					// As in the other error handlers, an unreachable endpoint marks the internet
					// unavailable and returns to the identify page.
					if (e.GetType() == typeof(System.ServiceModel.EndpointNotFoundException))
					{
						result = Properties.Resources.ServerNotAvailable;
						txtStep.Text = Properties.Resources.ReflashFailed;
						App.Instance.InternetEnabled = false;
						PRIVIVANMessageBox.Show(Properties.Resources.ReflashFailed + " " + result,
													PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
						App.TheMainWindow.OpenIdentifyPage(true);
					}
					else 
					{
						PRIVIVANMessageBox.Show(Properties.Resources.ReflashFailed + " " + result,
											PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
						EnablePage(true);	
					}
				}
				else
				{
					PRIVIVANMessageBox.Show(Properties.Resources.UpdateServerNotAvailable,
													PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);	
					EnablePage(true);
				}
			}));
			}catch(Exception ex)
			{
				Log.DebugException("Error in OnDownloadError.", ex);
			}
		}
		
		/// <summary>
		/// After a download the file is decrypted on the callback's thread; any exception is shown
		/// as a decryption failure and ends the update.
		/// </summary>
		private void OnDownloadSuccess()
		{
			try
			{
				DecryptFile(_fullpath);
			}
			catch(Exception ex)
			{
				Log.DebugException("Error in OnDownloadSuccess.", ex);
				this.Dispatcher.Invoke(new Action
				       (
				        	delegate
				        	{	
				        		txtStep.Text = Properties.Resources.FileDecryptionFailed;
								PRIVIVANMessageBox.Show(ex.Message,
													PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
								EnablePage(true);
								_updateInProgress = false;
							}));
			}
		}
		
		/// <summary>
		/// Decrypts the update file for the selected ECU and, once that works, starts the
		/// begin-reflash request. M3D, EPS and Gauge images are read as a BinaryFlashImage and
		/// handed to their reflash objects as hex data. Every other type is decrypted into a
		/// temporary file that DoReflash loads. Any exception is shown as a decryption failure.
		/// </summary>
		private void DecryptFile(string fullpath)
		{
			try
			{
				// The password and salt for the generic branch are read from slots of this
				// resource-backed store.
				BitLocker disk = BitLocker.Open(DealerDiagnosticSystem.Properties.Resources.img, BitLocker.OpenOption.None);
				Encryptor enc;
				if (_selectedECU.ECUDBIdentifier == (int)ECUDBIdentifiers.EngineM3D)
				{
				    //Encryption reusult
				    byte[] decrypted;
				    BinaryFlashImage imgFile = null;
				    // The M3D reflash object receives both the hex image and the calibration ID
				    // taken from the decrypted image.
				    enc = new Encryptor(Encryptor.Algorithm.AES, Encryptor.KeySizes.Bits256, "ENCRYPTION_PASSWORD_PLACEHOLDER", new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
				    try
				    {
				        using (FileStream finfo = File.Open(fullpath, FileMode.Open, FileAccess.Read))
				        {
				            decrypted = enc.Decrypt(finfo);
				            imgFile = new BinaryFlashImage();
				            imgFile.Read(new BinaryReader(new MemoryStream(decrypted)));
				        }
				    }
				    catch(Exception e)
				    {
				        throw e;
				    }
				    ((DealerDiagnosticSystem.Models.ECU.FentanexM3DReflash)_selectedECU.Reflash).imgFile = imgFile.ToHexFile();
                    ((DealerDiagnosticSystem.Models.ECU.FentanexM3DReflash)_selectedECU.Reflash).CalID = imgFile.CalID;
				}
                else if (_selectedECU.ECUDBIdentifier == (int)ECUDBIdentifiers.EPS) //need to create byte array and load HexFile for Fentanex EPS
				{
                        // The EPS reflash object loads from a file path, so the hex image is first
                        // saved to a randomly named temporary file.
                        enc = new Encryptor(Encryptor.Algorithm.AES, Encryptor.KeySizes.Bits256, "ENCRYPTION_PASSWORD_PLACEHOLDER", new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                        //Encryption reusult
                        try
                        {
                            using (FileStream finfo = File.Open(fullpath, FileMode.Open, FileAccess.Read))
                            {
                                byte[] decrypted = enc.Decrypt(finfo);
                                BinaryFlashImage imgFileEPS = new BinaryFlashImage();
                                imgFileEPS.Read(new BinaryReader(new MemoryStream(decrypted)));
                                string filePath = Path.GetTempPath() + Path.GetRandomFileName();
                                imgFileEPS.ToHexFile().Save(filePath, 4, 20);
                                ((DealerDiagnosticSystem.Model.ECU.FentanexEPSReflash)_selectedECU.Reflash).LoadImgFile(filePath);
                            }
                        }
                        catch (Exception e)
                        {
                            throw e;
                        }
				}
                else if (_selectedECU.ECUDBIdentifier == (int)ECUDBIdentifiers.Gauge)
                {
                    //Encryptor result
                    byte[] decrypted;
                    BinaryFlashImage imgFile = null;
                    // The Gauge reflash object only receives the hex image; its dealer ID is set
                    // later, in DoReflash.
                    enc = new Encryptor(Encryptor.Algorithm.AES, Encryptor.KeySizes.Bits256, "ENCRYPTION_PASSWORD_PLACEHOLDER", new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                    try
                    {
                        using (FileStream finfo = File.Open(fullpath, FileMode.Open, FileAccess.Read))
                        {
                            decrypted = enc.Decrypt(finfo);
                            imgFile = new BinaryFlashImage();
                            imgFile.Read(new BinaryReader(new MemoryStream(decrypted)));
                        }
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                    ((DealerDiagnosticSystem.Model.ECU.FentanexGaugeReflash)_selectedECU.Reflash).hexFile = imgFile.ToHexFile();
                }
				else 
				{
					// Password and salt both come from the store; the decrypted result goes to a
					// new random temp path kept in _destpath.
					enc = new Encryptor(Encryptor.Algorithm.AES, Encryptor.KeySizes.Bits256, System.Text.Encoding.ASCII.GetString(disk.ReadValue(BitLocker.Slot.EncryptionPassword)), disk.ReadValue(BitLocker.Slot.EncryptionSalt));
					_destpath = Path.GetTempPath() + Path.GetRandomFileName();
					enc.DecryptFile(fullpath, _destpath);
				}
		
				// Request fields for the begin-reflash call, identifying the vehicle, the update
				// file, the ECU and its current calibration, this installation and the session.
				Dictionary<string, string> dictionary = new Dictionary<string, string>();
				dictionary.Add("vin", App.TheLastCase["VIN"].ToString());
				dictionary.Add("vehicleid", App.TheTool.CurrentVehicleId.ToString());
				string mfgnumstring = "";

				if (App.TheTool.ConnectedVehicle != null && App.TheTool.ConnectedVehicle.MfgNum != null)
				{
					mfgnumstring = App.TheTool.ConnectedVehicle.MfgNum;
				}
				dictionary.Add("mfgnum", mfgnumstring);

				dictionary.Add("reflashfilesid", _selectedUpdateVersionItem.ReflashFilesId.ToString());
				dictionary.Add("ecuid", _selectedECU.ECUDBIdentifier.ToString());
				// A null ECU version is stored back on the ECU as an empty string, so the request
				// always has an old calibration ID.
				if (_selectedECU.Version == null)
					_selectedECU.Version = "";
				dictionary.Add("oldcalibrationid", _selectedECU.Version);
				dictionary.Add("registration_guid", SystemInfo.SoftwareRegistrationGUID());
				dictionary.Add("session_guid", _sessionguid);
				// Without a session GUID from authorization the server call is not made and the
				// update ends with a retry message.
				if (_sessionguid.Length < 1)
				{
					Log.Debug("Lost _sessionguid.");
					this.Dispatcher.Invoke(new Action
				       (
				        	delegate
				        	{	
				        		txtStep.Text = Properties.Resources.FileDecryptionFailed;
								PRIVIVANMessageBox.Show(Properties.Resources.Error + "  " + Properties.Resources.UpdateFailedRetry,
													PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
								EnablePage(true);
								_updateInProgress = false;
							}));
				}
				else
				{
					// Continues through OnBeginReflashResult or OnBeginReflashError.
					_beginReflash = new BeginReflashDealerWebServiceWorker(dictionary,
						OnBeginReflashError, OnBeginReflashResult);					
				}
			}
			catch(Exception e)
			{
				Log.DebugException("Could not decrypt file.", e);
				this.Dispatcher.Invoke(new Action
				       (
				        	delegate
				        	{	
				        		txtStep.Text = Properties.Resources.FileDecryptionFailed;
								PRIVIVANMessageBox.Show(Properties.Resources.Error + "  " + e.Message,
													PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
								EnablePage(true);
								_updateInProgress = false;
							}));
			}
		}
		
		/// <summary>
		/// Shows the failure on the UI thread and re-enables the page in every case. An unreachable
		/// endpoint also marks the internet unavailable and returns to the identify page.
		/// </summary>
		private void OnBeginReflashError(string msg, Exception e)
		{
			try
			{
				this.Dispatcher.Invoke(new Action
				       (
				        	delegate
				        	{	
				        		txtStep.Text = Properties.Resources.ReflashFailed;
				if (e != null)
				{
					string result = "";
					if (e.GetType() == typeof(System.ServiceModel.EndpointNotFoundException))
					{
						result = Properties.Resources.ServerNotAvailable;
						txtStep.Text = Properties.Resources.ReflashFailed;
						App.Instance.InternetEnabled = false;
						PRIVIVANMessageBox.Show(Properties.Resources.ReflashFailed + " " + result,
													PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
						_updateInProgress = false;
						App.TheMainWindow.OpenIdentifyPage(true);
					}
					else
					{
						PRIVIVANMessageBox.Show(Properties.Resources.ReflashFailed + " " + result, 
						                    PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
					}
				}
				else
				{
					PRIVIVANMessageBox.Show(Properties.Resources.ReflashFailed,
													PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
				}
				EnablePage(true);
				_updateInProgress = false;
			}));
			}catch(Exception ex)
			{
				Log.DebugException("Error in OnBeginReflashError.", ex);
			}
		}
		
		/// <summary>
		/// On success it refreshes the dealer data and calls DoReflash directly, not through the
		/// Dispatcher; DoReflash marshals its own UI changes. A false result shows errstring.
		/// Nothing happens while the internet is marked unavailable, and the worker is disposed in
		/// every case.
		/// </summary>
		private void OnBeginReflashResult(bool complete, string errstring)
		{
			if (App.Instance.InternetEnabled)
			{
				try
				{
					if (complete)
					{
						_fentanexDealerID = _checkReflashAuthorization.FentanexDealerID;
						_fentanexUserType = _checkReflashAuthorization.FentanexUserType;			
                        DoReflash();
					}
					else
					{
						this.Dispatcher.Invoke(new Action
					       (
					        	delegate
					        	{
									txtStep.Text = Properties.Resources.ReflashFailed;
									PRIVIVANMessageBox.Show(errstring, 
												PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
									EnablePage(true);
									_updateInProgress = false;
					       	}));
					}
				}
				catch(Exception ex)
				{
					Log.DebugException("Error in OnBeginReflashResult.", ex);
					this.Dispatcher.Invoke(new Action
				       (
				        	delegate
				        	{	
				        		txtStep.Text = Properties.Resources.ReflashFailed;
								PRIVIVANMessageBox.Show(ex.Message,
													PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
								EnablePage(true);
								_updateInProgress = false;
							}));
				}
			}
			_beginReflash.Dispose();
		}

		/// <summary>
		/// Attaches the progress and error handlers before anything starts, so no early event is
		/// missed, then loads the image and begins the flash. If a flash is already running it
		/// aborts that flash instead. Every failure path detaches the handlers and lifts the
		/// comm-check suspension.
		/// </summary>
		private void DoReflash()
		{
			//register for reflash events
			_selectedECU.Reflash.Error += Reflash_Error;
			_selectedECU.Reflash.Progress += Reflash_Progress;
			_reflashStartTime = Environment.TickCount;
			_reflashsuccess = false;

			if (!_selectedECU.Reflash.FlashInProgress)
			{
				try
				{
					// M3D, EPS and Gauge images were already given to their reflash objects in
					// DecryptFile; every other type loads the temp file written there.
					if (_selectedECU.ECUDBIdentifier != (int)ECUDBIdentifiers.EngineM3D && _selectedECU.ECUDBIdentifier != (int)ECUDBIdentifiers.EPS && _selectedECU.ECUDBIdentifier != (int)ECUDBIdentifiers.Gauge) //already loaded Fentanex calibrations above
					{
                        _selectedECU.Reflash.LoadImgFile(_destpath, FlashType.AppAndCal);
					}
                    if (_selectedECU.ECUDBIdentifier == (int)ECUDBIdentifiers.Gauge)
                    {
                        ((DealerDiagnosticSystem.Model.ECU.FentanexGaugeReflash)_selectedECU.Reflash).DealerId = _fentanexDealerID;
                    }
                    //turn off broadcast for Fentanex Reflash
					if (_selectedECU.ECUDBIdentifier == (int) ECUDBIdentifiers.EngineM3D ||
						_selectedECU.ECUDBIdentifier == (int) ECUDBIdentifiers.Gauge)
					{
						ArrayList ecus = App.TheTool.ECUs;

						lock (ecus)
						{
							foreach (IECU ecu in ecus)
							{
								if (ecu != null)
								{
									if(ecu.ECUDBIdentifier == (int) ECUDBIdentifiers.EPS)
									{
										ecu.StopBroadcast();
									}
								}
							}
						}						
					}
					// The calibration name is set on the reflash object before BeginFlash.
					_selectedECU.Reflash.SetFlashImage(_calname, "");//prep logging and ECUFlash
					_selectedECU.Reflash.BeginFlash();
					this.Dispatcher.Invoke(new Action
				       (
				        	delegate
				        	{
				       			stkProgress.Visibility = Visibility.Visible;
								txtStep.Text = Properties.Resources.Reflashing;
				       			// Communication checks stay suspended for the whole flash; the
				       			// error, abort and end-report handlers lift the suspension.
				       			App.Instance.SuspendCommChecks = true;
				       		})); 
				}
				catch(Exception e)
				{
					_selectedECU.Reflash.Error -= Reflash_Error;
					_selectedECU.Reflash.Progress -= Reflash_Progress;
					StartEPSBroadcasts();
					this.Dispatcher.Invoke(new Action
				       (
				        	delegate
				        	{
								PRIVIVANMessageBox.Show(Properties.Resources.ReflashCouldNotStart + " " + e.Message,
														PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
								EnablePage(true);
								App.Instance.SuspendCommChecks = false;
								_updateInProgress = false;
				       		}));       				
					Log.DebugException("reflash could not start.",e);

				}
			}
			else
			{
			_selectedECU.Reflash.AbortFlash();
			_selectedECU.Reflash.Error -= Reflash_Error;
			_selectedECU.Reflash.Progress -= Reflash_Progress;
					this.Dispatcher.Invoke(new Action
				       (
				        	delegate
				        	{	
				        		txtStep.Text = Properties.Resources.Abort;
								EnablePage(true);
								App.Instance.SuspendCommChecks = false;
								_updateInProgress = false;
				       		}));
			}
		}
		
		/// <summary>
		/// Reflash event handler. On a Done or Error state it logs the elapsed time and counts the
		/// cycle, then forwards every state to SetProgress on the UI thread. Math.Abs keeps the
		/// logged time positive if the tick counter wrapped between start and finish.
		/// </summary>
		private void Reflash_Progress(flashState state, float stateProgress, float overallProgress)
		{
			if ((state == flashState.Done || state == flashState.Error))
			{
				Log.Debug("Flash took " + Math.Abs(Environment.TickCount - _reflashStartTime).ToString() + "ms");
				_cycleCount++;				
			}	
			this.Dispatcher.Invoke(new Action
			       (
			        	delegate
			        	{
							SetProgress(state, stateProgress, overallProgress);			        	
			        	}));
		}
		
		/// <summary>
		/// Forwards an Error state at 100% through SetProgress, which also sends the end-reflash
		/// report. It then shows the exception and the extra retry text, and returns the page to
		/// idle.
		/// </summary>
		private void Reflash_Error(Exception ex, string addMessage)
		{
			this.Dispatcher.Invoke(new Action
			       (
			        	delegate
			        	{		
						SetProgress(flashState.Error, 100, 100);
						PRIVIVANMessageBox.Show(Properties.Resources.ReflashFailed + " " + ex.Message, 
														PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
						txtDescription.Text = Properties.Resources.ReflashFailed + " " + ex.Message + "\n" + _additionalErrorMsg;
						EnablePage(true);
						_updateInProgress = false;
						App.Instance.SuspendCommChecks = false;
			        	}));
		}

		/// <summary>
		/// Updates the progress labels and bar for each state. On Done or Error it detaches the
		/// handlers, restarts EPS broadcasts and sends the end-of-reflash report. An Error state
		/// also unlocks the page and submits the log directory. A Done state sets _reflashsuccess,
		/// which OnEndReflashResult checks.
		/// </summary>
		private void ReflashProgress(flashState state, float stateProgress, float overallProgress)
		{
			Log.Debug(state.ToString() + ": " + stateProgress.ToString("F0") + "%  Overall: " + overallProgress.ToString("F0") + "%");
		
			this.Dispatcher.Invoke(new Action
			       (
			        	delegate
			        	{
							try
							{
								lblReflashStatus.Content = state.ToString() + ": " + ((int)stateProgress).ToString() + "%";
								lblOverallProgress.Content = overallProgress.ToString("F0") + "%";
								prgReflash.Value = (int)overallProgress;

								switch (state)
								{
								case flashState.Done:
									txtStep.Text = Properties.Resources.ReflashComplete;
									_reflashsuccess = true;
									break;

								case flashState.Error:
									txtStep.Text = Properties.Resources.ReflashFailed + " " + _additionalErrorMsg;
									break;

								default:
									txtStep.Text = Properties.Resources.ReprogrammingInProgress;
									break;
								}
							}
							catch(Exception e)
							{
								Log.Error<Exception>("Error in ReflashProgress UI update.", e);
							}
			       		})); 
			
			if (state == flashState.Done || state == flashState.Error)
			{
				if(_selectedECU != null)
				{
					_selectedECU.Reflash.Error -= Reflash_Error;
					_selectedECU.Reflash.Progress -= Reflash_Progress;
				}

				StartEPSBroadcasts();
				Dictionary<string, string> dictionary = new Dictionary<string, string>();
				// The VIN field falls back to an empty string when the case has no VIN.
				string vin = App.TheLastCase["VIN"];
				if (vin == null)
					vin = "";
				dictionary.Add("vin", vin);
				// Abort takes priority over the final state; for example, an Error arriving after
				// the Abort button was pressed is reported as ABORTED.
				if (_aborted)
					dictionary.Add("state", "ABORTED");
				else if (state == flashState.Done)
					dictionary.Add("state", "COMPLETED");
				else if (state == flashState.Error)
					dictionary.Add("state", "FAILED");
				dictionary.Add("registration_guid", SystemInfo.SoftwareRegistrationGUID());
				dictionary.Add("reflashfilesid", _selectedUpdateVersionItem.ReflashFilesId.ToString());
				dictionary.Add("session_guid", _sessionguid);
				// Continues through OnEndReflashResult or OnEndReflashError.
				_endReflash = new EndReflashDealerWebServiceWorker(dictionary,
						OnEndReflashError, OnEndReflashResult);
			}
			if (state == flashState.Error)
			{
				this.Dispatcher.Invoke(new Action
			       (
			        	delegate
			        	{
							EnablePage(true);
							_updateInProgress = false;
							App.Instance.SuspendCommChecks = false;
			        	}));
				try
				{
					// Failures while submitting the log are ignored so the failed-flash handling
					// still finishes.
					Logging.SubmitLogDir("This is an automatic note.  Reflash failed.");
				}
				catch(Exception)
				{
					
				}
			}
		}
		
		/// <summary>
		/// If the end report fails, the same post-flash steps run as after a successful report: the
		/// TPS and adaptive reset for the engine ECU, and PIN registration where required. A
		/// failure message follows. A failed PIN write restarts the reflash and skips the message.
		/// </summary>
		private void OnEndReflashError(string msg, Exception e)
		{
			try
			{
			this.Dispatcher.Invoke(new Action
		       (
		        	delegate
		        	{
						if (_selectedECU == App.TheTool.EngineECU())
						{
							ResetTPSISA();
							// For engine ECU identifier 2 a model year below 2013 requires PIN
							// registration. A year that cannot be parsed leaves modelyr at 0 and
							// so also takes this path.
							if(_selectedECU.ECUDBIdentifier == 2)
							{
								string modelYear = App.TheDataLayer.GetModelYearFromVehicleId(App.TheTool.CurrentVehicleId,Convert.ToInt32(SystemInfo.VehicleReleaseLevel()));
								int modelyr = 0;
								try
								{int.TryParse(modelYear,out modelyr);}
								catch(Exception ex){}
								if(modelyr < 2013)
								{
									Log.Debug("PageECUUpdate, Registration required.");
									RegistrationRequired = true;
									// WaitOne on a new, unsignalled event simply pauses for the
									// timeout; the pause runs inside Dispatcher.Invoke, so the UI
									// thread is held for that time.
									AutoResetEvent evt = new AutoResetEvent(false);
									evt.WaitOne(500);
									string pin = _selectedECU.ReadPIN();
							
									evt.WaitOne(500);
									// The PIN read from the ECU is written back; a false result
									// counts as a failed registration.
									if (!_selectedECU.SendPin(pin))
									{
										Log.Debug("PageECUUpdate, Registration failed.");
										PRIVIVANMessageBox.Show(Properties.Resources.PINWriteFailed, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
										RestartReflash();
										return;
									}
									else
									{
										Log.Debug("PageECUUpdate, Registered.");
									}
								}
							}	
						}
						if (_selectedECU.ECUDBIdentifier == (int)ECUDBIdentifiers.Cluster || 
							_selectedECU.ECUDBIdentifier == (int)ECUDBIdentifiers.RPMMeter ||
							_selectedECU.ECUDBIdentifier == (int)ECUDBIdentifiers.MeterPanel)
						{
							// For cluster-type meters, registration applies only for one brand,
							// and the first pause is about 10.5 seconds before the PIN is read.
							if(App.Brand.Equals("RALLERIA"))
							{
								Log.Debug("PageECUUpdate, Registration required.");
								RegistrationRequired = true;
								AutoResetEvent evt = new AutoResetEvent(false);
								evt.WaitOne(10500);
								string pin = _selectedECU.ReadPIN();
						
								evt.WaitOne(500);
								if (!_selectedECU.SendPin(pin))
								{
									Log.Debug("PageECUUpdate, Registration failed.");
									PRIVIVANMessageBox.Show(Properties.Resources.PINWriteFailed, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
									RestartReflash();
									return;
								}
								else
								{
									Log.Debug("PageECUUpdate, Registered.");
								}
							}
						}
						
						// Comm checks resume before the failure is reported.
						App.Instance.SuspendCommChecks = false;
						
						if (e != null)
						{
							string result = "";
							if (e.GetType() == typeof(System.ServiceModel.EndpointNotFoundException))
							{
								result = Properties.Resources.ServerNotAvailable;
								txtStep.Text = Properties.Resources.ReflashFailed;
								App.Instance.InternetEnabled = false;
								PRIVIVANMessageBox.Show(Properties.Resources.ReflashFailed + " " + result,
															PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
								App.TheMainWindow.OpenIdentifyPage(true);
							}
							else 
							{							
								PRIVIVANMessageBox.Show(Properties.Resources.ReflashFailed + " " + result, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
								EnablePage(true);
							}
						}
						else
						{
							PRIVIVANMessageBox.Show(Properties.Resources.ReflashFailed + " " + _additionalErrorMsg, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
							EnablePage(true);
						}
						_updateInProgress = false;
			        }));
			}catch(Exception ex)
			{
				App.Instance.SuspendCommChecks = false;				
				Log.DebugException("Error in OnBeginReflashError.", ex);
			}
		}
		
		/// <summary>
		/// Handles the end-report result. The update flag is cleared at once and the abort flag is
		/// reset at the end. Post-flash steps and moving on run only when the server accepted the
		/// report and the flash itself reached Done; a rejected report shows errstring. Nothing
		/// runs while the internet is marked unavailable.
		/// </summary>
		private void OnEndReflashResult(bool complete, string errstring)
		{
			_updateInProgress = false;
			if (App.Instance.InternetEnabled)
			{
				try
				{
					if (complete)
					{
						this.Dispatcher.Invoke(new Action
					       (
					        	delegate
					        	{
									if(_reflashsuccess)
									{
										if (_selectedECU == App.TheTool.EngineECU())
										{
											// The result of ResetTPSISA is not checked, so the
											// page goes on to registration and completion after a
											// failed reset. The failure itself is shown in the
											// message raised inside ResetTPSISA.
											ResetTPSISA();
											if(_selectedECU.ECUDBIdentifier == 2)
											{
												string modelYear = App.TheDataLayer.GetModelYearFromVehicleId(App.TheTool.CurrentVehicleId,Convert.ToInt32(SystemInfo.VehicleReleaseLevel()));
												int modelyr = 0;
												try
												{int.TryParse(modelYear,out modelyr);}
												catch(Exception ex){}
												if(modelyr < 2013)
												{
													Log.Debug("PageECUUpdate, Registration required.");
													RegistrationRequired = true;
													AutoResetEvent evt = new AutoResetEvent(false);
													evt.WaitOne(500);
													string pin = _selectedECU.ReadPIN();
											
													evt.WaitOne(500);
													if (!_selectedECU.SendPin(pin))
													{
														Log.Debug("PageECUUpdate, Registration failed.");
														PRIVIVANMessageBox.Show(Properties.Resources.PINWriteFailed, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
														RestartReflash();
														return;
													}
													else
													{
														Log.Debug("PageECUUpdate, Registered.");
													}
												}
											}	
										}
										if (_selectedECU.ECUDBIdentifier == (int)ECUDBIdentifiers.Cluster || 
											_selectedECU.ECUDBIdentifier == (int)ECUDBIdentifiers.RPMMeter ||
											_selectedECU.ECUDBIdentifier == (int)ECUDBIdentifiers.MeterPanel)
										{
											if(App.Brand.Equals("RALLERIA"))
											{
												Log.Debug("PageECUUpdate, Registration required.");
												RegistrationRequired = true;
												AutoResetEvent evt = new AutoResetEvent(false);
												evt.WaitOne(10500);
												string pin = _selectedECU.ReadPIN();
										
												evt.WaitOne(500);
												if (!_selectedECU.SendPin(pin))
												{
													Log.Debug("PageECUUpdate, Registration failed.");
													PRIVIVANMessageBox.Show(Properties.Resources.PINWriteFailed, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
													RestartReflash();
													return;
												}
												else
												{
													Log.Debug("PageECUUpdate, Registered.");
												}
											}
										}
										// Moves the chain to the next row. With three queued rows
										// and row 0 finished, i is 1 and 3 > 1, so row 1 is
										// selected and downloaded. When row 1 finishes, the loop
										// reaches it with i at 2, selects row 2, and so on. When
										// the last row finishes, i equals Count, so the flag is
										// cleared and the completion page is added.
										if (_fentanexUpdateList.Count > 0)
										{
											int i = 1;
											foreach (ECUVersionsItem dataRow in _fentanexUpdateList)
											{
												if (dataRow.ReflashInProgress)
												{
													if (_fentanexUpdateList.Count > i)
													{
														dataRow.ReflashInProgress = false;
														_fentanexUpdateList[i].ReflashInProgress = true;
														_selectedUpdateVersionItem = (ECUUpdateSelectionItem)_fentanexUpdateList[i].cmbUpdateVersion.Items[0];
														_selectedECU = _selectedUpdateVersionItem.ecu;
														// Authorization from the first login carries over to
														// the next queued ECU, so no new login is asked for;
														// the session GUID is also reused.
														_authorized = true;
														DownloadSelectedFile();
														return;
													}
													else
													{
														dataRow.ReflashInProgress = false;
														((Grid)this.Parent).Children.Add(new ECUUpdateComplete(this));
													}
												}
												i++;
											}													
										}
										else
										{
											((Grid)this.Parent).Children.Add(new ECUUpdateComplete(this));
										}
									}
					        	}));
					}
					else
					{
						this.Dispatcher.Invoke(new Action
					       (
					        	delegate
					        	{	
					        		App.Instance.SuspendCommChecks = false;
									txtStep.Text = Properties.Resources.ReflashFailed + " " + _additionalErrorMsg;
									PRIVIVANMessageBox.Show(errstring, 
												PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
									EnablePage(true);
					        	}));
					}
				}
				catch(Exception ex)
				{
					Log.DebugException("Error in OnEndReflashResult.", ex);
					this.Dispatcher.Invoke(new Action
				       (
				        	delegate
				        	{	
				        		App.Instance.SuspendCommChecks = false;
				        		txtStep.Text = Properties.Resources.ReflashFailed + " " + _additionalErrorMsg;
								PRIVIVANMessageBox.Show(ex.Message,
													PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
								EnablePage(true);
							}));
				}
			}
			_aborted = false;
			_endReflash.Dispose();
		}
		
		/// <summary>
		/// Resets TPS and then adaptive learning when the ECU supports them. It waits 4 seconds
		/// first if either is supported. It returns false and shows a message on the first reset
		/// that fails; when called from a Dispatcher delegate, the sleep holds the UI thread.
		/// </summary>
		private bool ResetTPSISA()
		{
			if (_selectedECU.SupportsResetTPS() || _selectedECU.SupportsResetAdaptive())
			{
				//reset tps after successful ecu update
				//some ecus may power cycle after update,
				//give it 4 seconds to boot up, entire process takes ~30 seconds.
				Thread.Sleep(4000);
			}
			//reset tps after successful ecu update
			if (_selectedECU.SupportsResetTPS() && !_selectedECU.ResetTPS())
			{
				//Display popup for failure to TPS and return so the page doesn't
				//get turned to ECUUpdateComplete page
				this.Dispatcher.Invoke(new Action
				                       (
				                       	delegate
				                       	{
				                       		App.Instance.SuspendCommChecks = false;
				                       		PRIVIVANMessageBox.Show(Properties.Resources.CouldNotResetTPS, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
				                       		_updateInProgress = false;
				                       	}));
				return false;
			}
			//reset adaptive after successful ecu update
			if (_selectedECU.SupportsResetAdaptive() && !_selectedECU.ResetAdaptive())
			{
				//Display popup for failure to reset ISA and return so the page doesn't
				//get turned to ECUUpdateComplete page
				this.Dispatcher.Invoke(new Action
				                       (
				                       	delegate
				                       	{
				                       		App.Instance.SuspendCommChecks = false;
				                       		PRIVIVANMessageBox.Show(Properties.Resources.CouldNotResetISA, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
				                       		_updateInProgress = false;
				                       	}));
				return false;
			}
			return true;
		}

		private void TabControlECUUpdate_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Reacts only to the tab control's own selection changes, not to selection events that
			// bubble up from lists inside the tabs.
			if (e.OriginalSource is TabControl)
			{
				TabItem ti = (TabItem)((TabControl)sender).Items[TabControlECUUpdate.SelectedIndex];
				if (ti == tabEnhancedReflash)
				{
					// Choosing the enhanced reflash tab disables the standard update tab; nothing
					// in this class enables it again.
					tabECUUpdate.IsEnabled = false;
				}
			}
		}

        /// <summary>
        /// Signature shared by the flash progress callbacks: the current state, that state's
        /// percent and the overall percent.
        /// </summary>
        private delegate void SetProgressDel(flashState state, float stateProgress, float overallProgress);
	}

}
