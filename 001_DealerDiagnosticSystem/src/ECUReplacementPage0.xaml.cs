/*
 * Reads the engine ECU's registration flag and PIN on a background worker once continue is
 * clicked, stores them in a shared ECUReplacementController, and then hands that controller to
 * ECUReplacementPage1. The page is disabled while the worker runs and re-enabled when it
 * completes. An abort from PageTests sets a flag and requests cancellation, so the completion
 * handler does not move to the next page. The flag is cleared after every completion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DealerDiagnosticSystem
{
	/// <summary>
	/// Interaction logic for ECUReplacementPage0.xaml
	/// </summary>
	public partial class ECUReplacementPage0
	{
		private PageTests _pageTests;
		/// <summary>
		/// Set by AbortTest and read in the completion handler, which clears it so the next run
		/// starts unaborted.
		/// </summary>
		private bool _aborted;
		/// <summary>
		/// Created once per page and filled by the worker, then passed on to the next page.
		/// </summary>
		private ECUReplacementController _ecuReplacementController;
		private BackgroundWorker _getVINModelBackgroundWorker;

		public ECUReplacementPage0(PageTests pagetests)
		{
			mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

			InitializeComponent();

			_pageTests = pagetests;
			_pageTests.AbortTests += AbortTest;
			
			_getVINModelBackgroundWorker = new BackgroundWorker();
			_getVINModelBackgroundWorker.WorkerSupportsCancellation = true;
			_getVINModelBackgroundWorker.DoWork += _getVINModelBackgroundWorker_DoWork;
			_getVINModelBackgroundWorker.RunWorkerCompleted += _getVINModelBackgroundWorker_RunWorkerCompleted;

			_aborted = false;
			_ecuReplacementController = new ECUReplacementController();
		}

		public void AbortTest()
		{
			_aborted = true;
			_getVINModelBackgroundWorker.CancelAsync();
		}

		/// <summary>
		/// Runs off the UI thread. When no engine ECU is found, nothing is written to the
		/// controller.
		/// </summary>
		private void _getVINModelBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			//read registration status from ECU
			Models.ECU.IECU engineECU = App.TheTool.EngineECU();
			if (engineECU != null)
			{
				//read registration flag from ECU.
				Dictionary<string, string> responses = engineECU.DisplayECUIDs(3, true);
				if (responses != null)
				{
					if (responses.Count > 0)
					{
						foreach (KeyValuePair<string, string> recvd in responses)
						{
							Logging.Log.Debug("Read " + recvd.Key + "=" + recvd.Value);
							if (recvd.Key.Equals("RegistrationFlag"))
							{
								try
								{
									// The status is reset first, so a value that Convert.ToInt32
									// rejects leaves it blank rather than stale. For example, "2"
									// gives "1", "0" gives "0", and "abc" throws and leaves "".
									_ecuReplacementController.RegistrationStatus = ""; 
									if (Convert.ToInt32(recvd.Value) > 0) // 1 does NOT need to be registered
									{
										_ecuReplacementController.RegistrationStatus = "1"; 
									}
									else
									{
										_ecuReplacementController.RegistrationStatus = "0"; 
									}
								}
								catch (Exception g)
								{
									Logging.Log.DebugException("Could not get registration flag value", g);
								}
							}
						}
					}
					else
					{
						Logging.Log.Debug("Could not read engineECUIDs");
					}
				}
				else
				{
					Logging.Log.Debug("Could not read engineECUIDs");
				}

				//find PIN
				_ecuReplacementController.PIN = "";
				string pin = engineECU.ReadPIN();
				if (pin!=null)
				{
					if (pin.Length>0)
					{
						_ecuReplacementController.PIN = pin;
					}
					Logging.Log.Debug("ReadPIN " + pin);
				}
				else
				{
					Logging.Log.Debug("Could not read pin.");
				}

				_ecuReplacementController.EngineHours = "";
				_ecuReplacementController.Mileage = "";
			}
		}

		private void _getVINModelBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			this.Dispatcher.Invoke(new System.Action(() =>
			{
				_pageTests.EnablePage(true);
			}));

			// The next page is built only when no abort arrived while the worker ran.
			if (!_aborted)
			{
				this.Dispatcher.Invoke(new System.Action(() =>
				{
					_pageTests.EnablePage(true);
					try
					{
						((Grid)this.Parent).Children.Add(new ECUReplacementPage1(_ecuReplacementController, _pageTests));
					}
					catch (Exception exception)
					{
						Logging.Log.DebugException("Error in _getVINBackgroundWorker_RunWorkerCompleted.", exception);
					}
				}));
			}

			_aborted = false;
		}


		private void btnContinueECUReplacement0_Click(object sender, RoutedEventArgs e)
		{
			// A second click while a read is running is ignored.
			if (!_getVINModelBackgroundWorker.IsBusy)
			{
				_pageTests.EnablePage(false);
				_getVINModelBackgroundWorker.RunWorkerAsync();
			}
		}
	}
}
