/*
 * Starts or stops broadcast on the ECU passed to the constructor, whose IECU is kept in a field
 * for both buttons. Each click queues the ECU call on a thread pool thread and then shows a
 * confirmation box at once, without waiting for the call to finish. If the background call throws,
 * the message is passed back through the Dispatcher and shown as a separate box, which may appear
 * after the confirmation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using DealerDiagnosticSystem.Models.ECU;
using mkLibrary.ThemeSelector;
using DealerDiagnosticSystem.UI.Windows;
using PRIVIVAN.DNL2.Core;
using DealerDiagnosticSystem.Properties;
using System.Threading;
using System;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Write Data procedure content for Fentanex EPS system.
    /// </summary> 
    public partial class WriteDataFentanexEPS : System.Windows.Controls.UserControl
    {

        private IECU _selectedECU;


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="selectedECU"></param>
        public WriteDataFentanexEPS(IECU selectedECU)
        {
            MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            this._selectedECU = selectedECU;
        }

        /// <summary>
        /// Runs StartBroadcast in the background, so the UI thread is not blocked while the ECU
        /// call runs.
        /// </summary>
        private void btnStartBroadcast_Click(object sender, RoutedEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object state)
            {
                try
                {
                    _selectedECU.StartBroadcast();
                }
                catch (Exception ex)
                {
                    // The worker thread cannot show WPF windows itself, so the error box is posted
                    // to the UI thread; BeginInvoke returns without waiting for it.
                    Dispatcher.BeginInvoke(new Action(() => PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok)));
                }
            }));

            // Shown right after queuing, so it appears whether or not StartBroadcast later
            // succeeds.
            PRIVIVANMessageBox.Show(Properties.Resources.StartBroadcast, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);

        }

        private void btnStopBroadcast_Click(object sender, RoutedEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object state)
            {
                try
                {
                    _selectedECU.StopBroadcast();
                }
                catch (Exception ex)
                {
                    Dispatcher.BeginInvoke(new Action(() => PRIVIVANMessageBox.Show(ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok)));
                }
            }));

            // As with start, this confirmation does not reflect the outcome of StopBroadcast.
            PRIVIVANMessageBox.Show(Properties.Resources.StopBroadcast, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);

        }

    }
}
