/*
 * Checks that a newly fitted engine ECU is present and carries no VIN, then asks for a login. Once
 * credentials come back, it opens ECUReplacementPage3 with them and the shared
 * ECUReplacementController. The check runs on a background worker started by the continue button.
 * The page is disabled during the check and re-enabled when the worker completes, whatever the
 * outcome. An abort from PageTests cancels the worker, unsubscribes and removes the page, and sets
 * a flag that stops the login dialog from appearing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DealerDiagnosticSystem
{
	/// <summary>
	/// Interaction logic for ECUReplacementPage2.xaml
	/// </summary>
	public partial class ECUReplacementPage2
	{
		private PageTests _pageTests;
		private bool _aborted;
		private ECUReplacementController _ecuReplacementController;
		private BackgroundWorker _updateECUIDBackgroundWorker;

		public ECUReplacementPage2(
			ECUReplacementController ecuReplacementController,
			PageTests pagetests)
		{
			mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

			InitializeComponent();

			_pageTests = pagetests;
			_pageTests.AbortTests += AbortTest;
			_aborted = false;
			_ecuReplacementController = ecuReplacementController;

			_updateECUIDBackgroundWorker = new BackgroundWorker();
			_updateECUIDBackgroundWorker.WorkerSupportsCancellation = true;
			_updateECUIDBackgroundWorker.DoWork += _updateECUIDBackgroundWorker_DoWork;
			_updateECUIDBackgroundWorker.RunWorkerCompleted += _updateECUIDBackgroundWorker_RunWorkerCompleted;
		}

		/// <summary>
		/// Passed to LogInDialogBox as its callback. The credentials go straight to page 3, which
		/// is stacked on the same parent grid.
		/// </summary>
		public void AuthorizeReflash(string username, string password)
		{
			((Grid)this.Parent).Children.Add(new ECUReplacementPage3(_ecuReplacementController, _pageTests, username, password));
		}

		public void AbortTest()
		{
			_aborted = true;
			_updateECUIDBackgroundWorker.CancelAsync();
			_pageTests.AbortTests -= AbortTest;

			((Grid)this.Parent).Children.Remove(this);
		}

		private void EnterClicked(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Return)
			{
				btnContinueECUReplacement2_Click(sender, e);
				e.Handled = true;
			}
		}

		private void btnBackECUReplacement2_Click(object sender, RoutedEventArgs e)
		{
			((Grid)this.Parent).Children.Add(new ECUReplacementPage1(_ecuReplacementController, _pageTests));
		}

		/// <summary>
		/// The page is disabled before the busy check, so a click during a run relies on the
		/// running worker's completion to re-enable it.
		/// </summary>
		private void btnContinueECUReplacement2_Click(object sender, RoutedEventArgs e)
		{
			_pageTests.EnablePage(false);
			if (!_updateECUIDBackgroundWorker.IsBusy)
			{
				_updateECUIDBackgroundWorker.RunWorkerAsync();
			}
		}

		private void _updateECUIDBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			string response = App.TheTool.CheckForNewValidEngineECU();
			// An empty or no-data response counts as no new unit detected; a QT0220 response is
			// handled by the branch below.
			if ((response.Equals("NoDataAvailable")) || (response == null) || (response.Equals("")))
			{
				this.Dispatcher.Invoke(new System.Action(() =>
				{
					UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.NewECUNotDetected, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
				}));
			}
			else if (response.Contains("QT0220"))
			{
				this.Dispatcher.Invoke(new System.Action(() =>
				{
					UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.NotAValidReplacementECU, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
				}));
			}
			else
			{
				// If no engine ECU object is available, the VIN check is skipped and ready stays
				// true, so the login still opens.
				bool ready = true;
				//check that it doesn't have a VIN
				Models.ECU.IECU engineECU = App.TheTool.EngineECU();
				if (engineECU != null)
				{
					string vin = engineECU.LookForVIN();
					// A unit that already holds a non-blank VIN is rejected as a replacement.
					if ((vin != null) && (vin.Trim().Length > 0))
					{
						ready = false;

						this.Dispatcher.Invoke(new System.Action(() =>
						{
							UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.NotAValidReplacementECU, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
						}));
					}
				}

				if (ready && !_aborted)
				{
					this.Dispatcher.Invoke(new System.Action(() =>
					{
						new UI.Windows.LogInDialogBox(AuthorizeReflash,false);
					}));
				}
			}
		}

		private void _updateECUIDBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			this.Dispatcher.Invoke(new System.Action(() =>
			{
				_pageTests.EnablePage(true);
			}));

			// Cleared after every run, so a later click is not treated as aborted.
			_aborted = false;
		}
	}
}
