using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using DealerDiagnosticSystem.Models.ECU;
using static DealerDiagnosticSystem.Logging;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Interaction logic for VehicleRegistrationPage2.xaml
    /// </summary>
    public partial class VehicleRegistrationPage2 : UserControl
    {
        // This page is a "go-away" page: it's active until the user turns the ignition
        // back on at which time the code will swap out this page for the next once it
        // is able to read ECU responses again...
        private bool _aborted = false;

        /// <summary>
        /// Used only when the engine ECU is not type 5. For type 5 the disconnect step is skipped
        /// and the page starts waiting for reconnect straight away.
        /// </summary>
        private Thread _watchForDisconnectThread = null;
        private DateTime _startedWatchForDisconnect;
        /// <summary>
        /// Seconds allowed for the ignition to be switched off: 30 s, or 300,000,000 ticks.
        /// </summary>
        private const int WatchForDisconnectTimeout = 30;

        private Thread _watchForReconnectThread = null;
        private DateTime _startedWatchForReconnect;
        /// <summary>
        /// Seconds allowed for reconnect, counted from when watching for reconnect begins.
        /// </summary>
        private const int WatchForReconnectTimeout = 30;

        private PageProcedures _page;

        private IECU _engineecu;

        /// <summary>
        /// engineecu must not be null, because its ECUDBIdentifier is read right away. Later, it is
        /// also the unit whose registration flag decides the outcome.
        /// </summary>
        public VehicleRegistrationPage2(IECU engineecu, PageProcedures page)
        {
            // Select the active theme before calling InitializeComponent so that if the User Control
            // uses theme specific resources they are properly set up...
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();

            _engineecu = engineecu;
            _page = page;
            _page.AbortTests += new PageProcedures.AbortDel(AbortTest);
            _aborted = false;

            // Type 5 goes straight to the reconnect watch, so comm checks are suspended at once
            // instead of after a disconnect.
            if (_engineecu.ECUDBIdentifier == 5)
            {
                // We don't want to imply to the tech that turning off the ignition will wake
                // up the chime...
                lblTurnKeyOff.Text = "";

                // Suspend (!!important) ping communication checks to cause the period message to be sent...
                App.Instance.SuspendCommChecks = true;

                // Commence watching for device reconnect...
                App.TheTool.WatchingForNewECUReconnect = true;
                _watchForReconnectThread = new Thread(WatchForReconnect);
                _watchForReconnectThread.Name = "Vehicle Registration Watch for Device Reconnect";
                _watchForReconnectThread.IsBackground = true;
                _watchForReconnectThread.Start();
            }
            else
            {
                _watchForDisconnectThread = new Thread(WatchForDisconnect);
                _watchForDisconnectThread.Name = "Vehicle Registration Watch for Device Disconnect";
                _watchForDisconnectThread.IsBackground = true;
                _watchForDisconnectThread.Start();
            }

            
        }

        /// <summary>
        /// Same abort pattern as the service lamp page: a watcher exits within about 100 ms. Here,
        /// WatchForReconnect's exit also restores comm checks.
        /// </summary>
        public void AbortTest()
        {
            _aborted = true;
            _page.AbortTests -= new PageProcedures.AbortDel(AbortTest);
            ((Grid)this.Parent).Children.Remove(this);
        }

        /// <summary>
        /// Comm checks are restored here, and _aborted is set so a running watcher stops
        /// instead of adding another page.
        /// </summary>
        private void btnCancelVehicleRegistration2_Click(object sender, RoutedEventArgs e)
        {
            _aborted = true;
            App.Instance.SuspendCommChecks = false;
            ((Grid)this.Parent).Children.Add(new VehicleRegistrationPage0(_page));
        }

        private bool WatchForDisconnectTimedOut()
        {
            DateTime now = DateTime.Now;
            TimeSpan timeout = new TimeSpan(WatchForDisconnectTimeout * TimeSpan.TicksPerSecond);
            if (now - _startedWatchForDisconnect > timeout)
                return (true);
            return (false);
        }

        private bool WatchForReconnectTimedOut()
        {
            DateTime now = DateTime.Now;
            TimeSpan timeout = new TimeSpan(WatchForReconnectTimeout * TimeSpan.TicksPerSecond);
            if (now - _startedWatchForReconnect > timeout)
                return (true);
            return (false);
        }

        /// <summary>
        /// Same three exits as the service lamp version. A timeout returns to
        /// VehicleRegistrationPage0, and leaving Connected hands off to the reconnect watch.
        /// </summary>
        private void WatchForDisconnect()
        {
            _startedWatchForDisconnect = DateTime.Now;
            while (true)
            {
                // If _aborted is true it means that this test was aborted, or stopped, before the
                // needed disconnect/reconnect sequence completed.  Note: setting _aborted to true
                // will kill this thread...
                if (_aborted == true)
                {
                    _aborted = false;
                    break;
                }

                // _startedWatchForDisconnect was set to DateTime.Now when we started watching for
                // disconnect...  we give the disconnect a certain amount of time to start as indicated
                // by the WatchForDisconnectTimeout value...  If the expiration time expires without
                // a disconnect starting then we declare a time out and switch back to the prior page...
                if (WatchForDisconnectTimedOut() == true)
                {
                    // Switch to new page...
                    this.Dispatcher.Invoke((Action)(() =>
                        {
                            UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.KeyOffTimeout, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            if (this.Parent == null)
                                return;
                            ((Grid)this.Parent).Children.Add(new VehicleRegistrationPage0(_page));
                        }));
                    break;
                }

                // Check for devices being disconnected (as we should be since we want the engine off)...
                if (App.TheTool.VehicleConnectionState != Tool.VehicleConnectionStateChange.Connected)
                {
                    // update the label to read "turn keys on"
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        lblTurnKeyOff.Text = Properties.Resources.TurnKeyOn;
                    }));
                    // Suspend (!!important) ping communication checks to cause the period message to be sent...
                    App.Instance.SuspendCommChecks = true;

                    // Commence watching for device reconnect...
                    App.TheTool.WatchingForNewECUReconnect = true;
                    _watchForReconnectThread = new Thread(WatchForReconnect);
                    _watchForReconnectThread.Name = "Vehicle Registration Watch for Device Reconnect";
                    _watchForReconnectThread.IsBackground = true;
                    _watchForReconnectThread.Start();
                    break;
                }
                
                // Wait to give other threads a chance to run...
                var waitToGiveOtherTasksTimeToRun = new AutoResetEvent(false);
                waitToGiveOtherTasksTimeToRun.WaitOne(100);
            }
        }

        /// <summary>
        /// On reconnect, the outcome comes from reading the ECU's registration flag after a 1.8 s
        /// settle. If it is set, the tool returns to the identify page; if not, it goes back to
        /// VehicleRegistrationPage1 to try again.
        /// </summary>
        private void WatchForReconnect()
        {
            _startedWatchForReconnect = DateTime.Now;
            while (true)
            {
                // If _aborted is true it means that this test was aborted, or stopped, before the
                // needed disconnect/reconnect sequence completed.  Note: setting _aborted to true
                // will kill this thread...
                if (_aborted == true)
                {
                    _aborted = false;
                    break;
                }

                // _startedWatchForReconnect was set to DateTime.Now when we started watching for
                // reconnect...  we give the reconnect a certain amount of time to start as indicated
                // by the WatchForReconnectTimeout value...  If the expiration time expires without
                // a reconnect starting then we declare a time out and switch back to the prior page...
                if (WatchForReconnectTimedOut() == true)
                {
                    // Switch to new page...
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        // Turn comm checks back on!
                        App.Instance.SuspendCommChecks = false;

                        UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.KeyOnTimeout, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        if (this.Parent == null)
                            return;
                        ((Grid)this.Parent).Children.Add(new VehicleRegistrationPage0(_page));
                    }));
                    break;
                }

                // Check for device being reconnected (as we should be since we want the engine started)...
                if (App.TheTool.VehicleConnectionState == Tool.VehicleConnectionStateChange.Connected)
                {
                    // We wait a bit in case the device doesn't actually
                    // respond to a broadcast as soon as it is connected...  
                    Thread.Sleep(1800);

                    if (_aborted == true)
                    {
                        _aborted = false;
                        break;
                    }

                    // Read on this worker thread rather than the UI thread, so a slow ECU reply
                    // does not freeze the screen.
                    if (_engineecu.VehicleRegistrationFlag())
                    {
                        // Switch to new page...
                        this.Dispatcher.Invoke((Action)(() =>
                        {
                            // Turn comm checks back on!
                            App.Instance.SuspendCommChecks = false;

                            UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.PINWritten, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            App.TheMainWindow.OpenIdentifyPage(false);
                        }));
                    }
                    else
                    {
                        this.Dispatcher.Invoke((Action)(() =>
                        {
                            // Turn comm checks back on!
                            App.Instance.SuspendCommChecks = false;

                            UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.VehicleRegistrationFailed, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            if (this.Parent == null)
                                return;
                            ((Grid)this.Parent).Children.Add(new VehicleRegistrationPage1(_page));
                        }));
                    }
                    break;
                }
                
                // Wait to give other threads a chance to run...
                var waitToGiveOtherTasksTimeToRun = new AutoResetEvent(false);
                waitToGiveOtherTasksTimeToRun.WaitOne(100);
            }
            // Turn comm checks back on!
            App.Instance.SuspendCommChecks = false;
            // Kill the checking for device being in diag mode flag...
            App.TheTool.WatchingForNewECUReconnect = false;
        }
    }
}
