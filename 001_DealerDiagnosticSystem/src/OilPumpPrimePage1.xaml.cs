/*
 * Runs the engine ECU oil pump prime and shows its outcome in txtStatus. The prime is started once
 * when the page is built and again on each Continue click, each time with OilPumpPrimeStatus as
 * the callback; an exception while starting it is only logged. The callback maps Completed to the
 * success text and both Failed and NoResponse to the failure text.
 */
using System.Windows;
using System.Windows.Controls;

using DealerDiagnosticSystem.Models.ECU;

using static DealerDiagnosticSystem.Logging;

namespace DealerDiagnosticSystem
{
	public partial class OilPumpPrimePage1 : UserControl
	{
		private PageProcedures _page;

		public OilPumpPrimePage1(PageProcedures page)
		{
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

			InitializeComponent();

			_page = page;

            try
            {
                App.TheTool.EngineECU().OilPumpPrime(OilPumpPrimeStatus);
            }
            catch(System.Exception e)
            {
                Log.DebugException("Error in OilPumpPrimePage1.",e);
            }
		}

		private void btnContinue1_Click(object sender, RoutedEventArgs e)
		{
            try
            {
                App.TheTool.EngineECU().OilPumpPrime(OilPumpPrimeStatus);
            }
            catch (System.Exception ex)
            {
                Log.DebugException("Error in OilPumpPrimePage1.btnContinue1_Click.", ex);
            }
		}

        /// <summary>
        /// The switch has no default, so any other status value leaves txtStatus unchanged.
        /// </summary>
        private void OilPumpPrimeStatus(OilPumpPrimeStatus status)
        {
            // Dispatcher.Invoke runs the update on the page's UI thread and blocks the caller
            // until it has finished.
            Dispatcher.Invoke((System.Action)(() =>
            {
                switch (status)
                {
                    case Models.ECU.OilPumpPrimeStatus.Completed:
                    {
                        txtStatus.Text = Properties.Resources.OilPumpPrimeSuccess;
                        break;
                    }
                    case Models.ECU.OilPumpPrimeStatus.Failed:
                    {
                        txtStatus.Text = Properties.Resources.OilPumpPrimeFailed;
                        break;
                    }
                    case Models.ECU.OilPumpPrimeStatus.NoResponse:
                    {
                        txtStatus.Text = Properties.Resources.OilPumpPrimeFailed;
                        break;
                    }
                }
            }));
        }
	}
}
