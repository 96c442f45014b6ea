/*
 * Takes a VIN, checks it through a vehicle-ID web service, and resolves and validates a model
 * number. It then asks an ECU-replacement web service for a calibration file before opening
 * ECUReplacementPage2. Both services report back through error and result callbacks, which run UI
 * work on the dispatcher and re-enable the page that GetModelForVIN disabled. Results go into the
 * ECUReplacementController passed in from the previous page: VIN, model number, PIN, offsets,
 * reflash file name and calibration name. An abort from PageTests unsubscribes the page and
 * removes it from its parent grid, and the shared _aborted flag suppresses callbacks that arrive
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DealerDiagnosticSystem.Properties;
using DealerDiagnosticSystem.UI.Windows;

namespace DealerDiagnosticSystem
{
	/// <summary>
	/// Interaction logic for ECUReplacementPage1.xaml
	/// </summary>
	public partial class ECUReplacementPage1
	{
		private ECUReplaceDealerWebServiceWorker _ECUReplace;
		private VehicleIdWebServiceWorker _ModelForVIN;
		private string _VIN;
		private PageTests _pageTests;
		/// <summary>
		/// Set by AbortTest. Each web-service callback checks it and then clears it, so only the
		/// callback in flight when the abort came is suppressed.
		/// </summary>
		private bool _aborted;
		private ECUReplacementController _ecuReplacementController;
		/// <summary>
		/// Holds the last non-empty response list from the ECU-replacement service.
		/// </summary>
		private List<KeyValuePair<int,Dictionary<string,string>>> _updates;

		public ECUReplacementPage1(ECUReplacementController ecuReplacementController, PageTests pagetests)
		{
			mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

			InitializeComponent();

			_pageTests = pagetests;
			_pageTests.AbortTests += AbortTest;
			_aborted = false;
			_ecuReplacementController = ecuReplacementController;

			//if the VIN field on the home page is populated and valid, use that
			txtMessage.Text = Properties.Resources.EnterVINContinue;
			// When the identify page exists, its VIN is copied in upper case and trimmed. A valid
			// one starts the lookup at once, without waiting for the continue button.
			if (App.TheMainWindow.pageIdentify != null)
			{
				txtVIN.Text = App.TheMainWindow.pageIdentify.txtVIN.Text.ToUpper().Trim();

				if (txtVIN.Text.IsAValidVIN())
				{
					//Go ahead and get model from VIN
					GetModelForVIN();

				}
			}

			this.Loaded += ECUReplacementPage1_OnLoaded;
		}

		public void AbortTest()
		{
			_aborted = true;
			_pageTests.AbortTests -= AbortTest;

			((Grid)this.Parent).Children.Remove(this);
		}

		private void ECUReplacementPage1_OnLoaded(object sender, RoutedEventArgs e)
		{
			//set focus to VIN box
			FocusManager.SetFocusedElement(this, txtVIN);
		}

		/// <summary>
		/// Does nothing when the tool's current vehicle id is zero or less. Otherwise the VIN is
		/// captured in _VIN, so later edits to the text box do not change what the callbacks store.
		/// The page stays disabled until one of the two callbacks re-enables it.
		/// </summary>
		private void GetModelForVIN()
		{
			//check VIN value against web service again
			if (App.TheTool.CurrentVehicleId > 0)
			{
				_VIN = txtVIN.Text;
				_ModelForVIN = new VehicleIdWebServiceWorker(OnModelForVINError, OnModelForVINResult, _VIN);
				_pageTests.EnablePage(false);
			}
		}

		// Limit input on txtVIN
		private void EnterClicked(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// Keys outside D0–D9 and A–Z are blocked unless they are arrows, Delete, Backspace or
			// a number-pad digit. Number-pad digits pass only while the text is under 17
			// characters. Return is blocked but runs the continue handler.
			if ((e.Key < Key.D0 || e.Key > Key.D9) && (e.Key < Key.A || e.Key > Key.Z))
			{
				//block all but specified input
				e.Handled = true;

				if (e.Key == Key.Return)
				{
					btnContinueECUReplacement1_Click(sender, e);
				}

				if ((e.Key == Key.Left) || (e.Key == Key.Right) || (e.Key == Key.Delete) || (e.Key == Key.Back)) { e.Handled = false; }
				if ((e.Key == Key.NumPad0) && (((TextBox)sender).Text.Length < 17)) { e.Handled = false; }
				if ((e.Key == Key.NumPad1) && (((TextBox)sender).Text.Length < 17)) { e.Handled = false; }
				if ((e.Key == Key.NumPad2) && (((TextBox)sender).Text.Length < 17)) { e.Handled = false; }
				if ((e.Key == Key.NumPad3) && (((TextBox)sender).Text.Length < 17)) { e.Handled = false; }
				if ((e.Key == Key.NumPad4) && (((TextBox)sender).Text.Length < 17)) { e.Handled = false; }
				if ((e.Key == Key.NumPad5) && (((TextBox)sender).Text.Length < 17)) { e.Handled = false; }
				if ((e.Key == Key.NumPad6) && (((TextBox)sender).Text.Length < 17)) { e.Handled = false; }
				if ((e.Key == Key.NumPad7) && (((TextBox)sender).Text.Length < 17)) { e.Handled = false; }
				if ((e.Key == Key.NumPad8) && (((TextBox)sender).Text.Length < 17)) { e.Handled = false; }
				if ((e.Key == Key.NumPad9) && (((TextBox)sender).Text.Length < 17)) { e.Handled = false; }
			}
			else
			{
				//block more than 17 charactors
				if (((TextBox)sender).Text.Length >= 17)
				{
					// Top-row digits and letters are limited to 17 characters: at 16 a key goes
					// through, at 17 it is swallowed.
					e.Handled = true;
				}
				else
				{
					e.Handled = false;
				}
			}
		}

		/// <summary>
		/// Pages are stacked: a fresh ECUReplacementPage0 is added to the same parent grid, and
		/// this page is not removed.
		/// </summary>
		private void btnCancelECUReplacement1_Click(object sender, RoutedEventArgs e)
		{
			((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
		}

		private void btnContinueECUReplacement1_Click(object sender, RoutedEventArgs e)
		{
			// Normalised before validation, so lower-case or padded input is judged and stored as
			// upper-case trimmed text.
			txtVIN.Text = txtVIN.Text.ToUpper().Trim();

			if (!txtVIN.Text.IsAValidVIN())
			{
				//only a valid VIN if 17 char in length and has no I,O,Q
				txtMessage.Text = Properties.Resources.VINInvalid + " " + Properties.Resources.EnterVINContinue;
			}
			else //VIN is valid
			{
				GetModelForVIN();
			}
		}

		#region VehicleInfo WS

		/// <summary>
		/// An exception of exactly EndpointNotFoundException, not a subclass, turns internet access
		/// off and returns to the identify page without re-enabling this one. Any other exception,
		/// or none, shows the server message and re-enables the page. Only a null exception appends
		/// errmsg to the message.
		/// </summary>
		private void OnModelForVINError(string errmsg, Exception e)
		{
			try
			{
				if (!_aborted)
				{
					this.Dispatcher.Invoke(new System.Action(() =>
					{
						if (e != null)
						{
							if (e.GetType() == typeof(System.ServiceModel.EndpointNotFoundException))
							{
								App.Instance.InternetEnabled = false;
								UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.UpdateServerNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
								App.TheMainWindow.OpenIdentifyPage(true);
							}
							else
							{
								UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.UpdateServerNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
								_pageTests.EnablePage(true);
							}
						}
						else
						{
							UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.UpdateServerNotAvailable + " " + errmsg, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
							_pageTests.EnablePage(true);
						}
					}));
				}
			}
			catch (Exception ex)
			{
				Logging.Log.DebugException("Error in OnVerifyVINError.", ex);
			}
			// Cleared even when the callback was suppressed, so the next request reports normally.
			_aborted = false;
		}

		/// <summary>
		/// A missing "mfgnum" key throws and is swallowed, leaving mfgnum as "", which leads to the
		/// cannot-validate message. A null value instead gives the server-not-available message.
		/// Nothing in this method runs while internet access is switched off.
		/// </summary>
		private void OnModelForVINResult(Dictionary<string, string> vehicleInfo)
		{
			string mfgnum = "";
			try
			{
				mfgnum = vehicleInfo["mfgnum"];
			}
			catch { }

			if (App.Instance.InternetEnabled)
			{
				if (mfgnum != null)
				{
					if (mfgnum.Equals(""))
					{
						this.Dispatcher.Invoke(new System.Action(() =>
						{
							Logging.Log.Debug("OnModelForVINResult, mfgnum blank.");
							UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.CannotValidateVIN, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
							_pageTests.EnablePage(true);
						}));
					}
					else
					{
						// The model number comes from the local data layer, not from the web
						// service.
						string modelnumber = App.TheDataLayer.GetModelNumberFromMfgNum(mfgnum);
						// A blank model number is reported as invalid.
						if (!string.IsNullOrEmpty(modelnumber))
						{
							if (!modelnumber.Equals(""))
							{
								this.Dispatcher.Invoke(new System.Action(() =>
								{
									// Both checks run, so a model number that fails both shows two
									// message boxes before the page is re-enabled.
									bool proceed = true;
									if (!modelnumber.IsAValidModelNumber())
									{
										txtMessage.Text = Properties.Resources.EnterVINModel;
										UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.NoValidModelNumberAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
										proceed = false;
									}
									if (!App.TheDataLayer.IsAValidModelNumber(modelnumber.ToUpper()))
									{
										txtMessage.Text = Properties.Resources.EnterVINModel;
										UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.NoValidModelNumberAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
										proceed = false;
									}

									if (proceed)
									{
										_ecuReplacementController.VIN = _VIN;
										_ecuReplacementController.ModelNumber = modelnumber;
										// Defaults are set first because the reads below stop at
										// the first missing key or bad number. For example, a
										// present "pin" with a non-numeric "magoffset" keeps the
										// PIN but leaves all three offsets at 0.
										_ecuReplacementController.PIN = "";
										_ecuReplacementController.MAGOffset = 0;
										_ecuReplacementController.PTOOffset = 0;
										_ecuReplacementController.OilPumpOffset = 0;
										try
										{
											_ecuReplacementController.PIN = vehicleInfo["pin"];
											_ecuReplacementController.MAGOffset = Convert.ToInt32(vehicleInfo["magoffset"]);
											_ecuReplacementController.PTOOffset = Convert.ToInt32(vehicleInfo["ptooffset"]);
											_ecuReplacementController.OilPumpOffset = Convert.ToInt32(vehicleInfo["oilpumpoffset"]);
										}
										catch { }

										// Built with the two callbacks below, which carry the flow
										// on to page 2 or back to the identify page.
										_ECUReplace = new ECUReplaceDealerWebServiceWorker(
											mfgnum, App.TheTool.CurrentVehicleId,
											_VIN, modelnumber,
											OnECUReplaceError,
											OnECUReplaceAvailableResult);
									}
									else
									{
										_pageTests.EnablePage(true);
									}
								}));
							}
						}
						else
						{
							this.Dispatcher.Invoke(new System.Action(() =>
							{
								Logging.Log.Debug("Cannot get model number for mfgnum=" + mfgnum);
								UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ModelNumberInvalid, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
								_pageTests.EnablePage(true);
							}));
						}
					}
				}
				else
				{
					this.Dispatcher.Invoke(new System.Action(() =>
					{
						UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.UpdateServerNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
						_pageTests.EnablePage(true);
					}));
				}
			}
		}

		#endregion

		#region ECUReplace WS

		/// <summary>
		/// Follows the same rules as OnModelForVINError, except that errmsg is never shown.
		/// </summary>
		private void OnECUReplaceError(string errmsg, Exception e)
		{
			try
			{
				if (!_aborted)
				{
					this.Dispatcher.Invoke(new System.Action(() =>
					{
						if (e != null)
						{
							if (e.GetType() == typeof(System.ServiceModel.EndpointNotFoundException))
							{
								App.Instance.InternetEnabled = false;
								UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.UpdateServerNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
								App.TheMainWindow.OpenIdentifyPage(true);
							}
							else
							{
								UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.UpdateServerNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
								_pageTests.EnablePage(true);
							}
						}
						else
						{
							UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.UpdateServerNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
							_pageTests.EnablePage(true);
						}
					}));
				}
			}
			catch (Exception ex)
			{
				Logging.Log.DebugException("Error in OnECUReplaceError.", ex);
			}
			_aborted = false;
		}

		private void OnECUReplaceAvailableResult(List<KeyValuePair<int, Dictionary<string, string>>> responses)
		{
			// UI work is skipped when the page was aborted or internet access is off, but the flag
			// is still cleared at the end.
			if (!_aborted && App.Instance.InternetEnabled)
			{
				this.Dispatcher.Invoke(new System.Action(() =>
				{
					bool abort = false;
					try
					{
						if (responses != null)
						{
							if (responses.Count > 0)
							{
								_updates = responses;
								//get new calibration file
								bool found = false;
								// A response without a "reflashfilename" or "versionname" key
								// throws KeyNotFoundException, which the catch below treats as the
								// service being unavailable.
								foreach (KeyValuePair<int, Dictionary<string, string>> update in _updates)
								{
									Dictionary<string, string> updatevalues = update.Value;
									// Only 12-character file names are taken, and when several
									// match the last one wins; if none match, the flow aborts.
									if (updatevalues["reflashfilename"].Length == 12)
									{
										_ecuReplacementController.ReflashFilename = updatevalues["reflashfilename"];
										_ecuReplacementController.CalName = updatevalues["versionname"];
										found = true;
									}
								}
								if (!found)
								{
									UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.CannotContinueECUCalibrationFileNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
									abort = true;
								}
							}
							else
							{
								UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.CannotContinueECUCalibrationFileNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
								abort = true;
							}
						}
						else
						{
							UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.CannotContinueECUCalibrationFileNotAvailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
							abort = true;
						}
					}
					catch (Exception exception)
					{
						Logging.Log.DebugException("Could not get calibration file from web service.", exception);
						UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ECUUpdateServiceUnavailable, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
						abort = true;
					}

					// On failure, a click is raised on the identify button to return home. On
					// success, page 2 is stacked on the parent grid with the filled-in controller.
					if (abort)
					{
						//update check not successful, return to home page
						App.TheMainWindow.btnIdentify.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
					}
					else
					{
						((Grid)this.Parent).Children.Add(new ECUReplacementPage2(_ecuReplacementController, _pageTests));
					}
				}));
			}

			// Runs after the branch above whether or not it failed, and even for an aborted page,
			// as long as internet access is on.
			if (App.Instance.InternetEnabled)
			{
				this.Dispatcher.Invoke(new System.Action(() =>
				{
					_pageTests.EnablePage(true);
				}));
			}

			_aborted = false;
		}

		#endregion

	}
}
