using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using DealerDiagnosticSystem.Models.ECU;
using static DealerDiagnosticSystem.Logging;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Interaction logic for ServiceLampPage1.xaml
    /// </summary>
    public partial class ServiceLampPage1 : UserControl
    {
        /// <summary>
        /// Set once in the constructor; the same object is handed to the ServiceLampPage0 created
        /// on timeout or reconnect, and its AbortTests event is how this page gets stopped.
        /// </summary>
        private PageTests _pageTests;

        // This page is a "go-away" page: it's active until the user turns the ignition
        // back on at which time the code will swap out this page for the next once it
        // is able to read ECU responses again...
        private bool _aborted = false;
        /// <summary>
        /// Started by the constructor. It is the only thread that starts _watchForReconnectThread,
        /// so the two watchers never run at the same time.
        /// </summary>
        private Thread _watchForDisconnectThread = null;
        private DateTime _startedWatchForDisconnect;
        /// <summary>
        /// Seconds. The technician has 30 seconds after this page appears to switch the ignition
        /// off before the page falls back to ServiceLampPage0.
        /// </summary>
        private const int WatchForDisconnectTimeout = 30;

        private Thread _watchForReconnectThread = null;
        private DateTime _startedWatchForReconnect;
        /// <summary>
        /// Seconds, counted from the moment the disconnect was seen, not from page creation. The
        /// whole off/on cycle can therefore take up to about 60 seconds.
        /// </summary>
        private const int WatchForReconnectTimeout = 30;

        public ServiceLampPage1(PageTests pagetests)
        {
            // Select the active theme before calling InitializeComponent so that if the User Control
            // uses theme specific resources they are properly set up...
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            _pageTests = pagetests;
            _pageTests.AbortTests += new PageTests.AbortDel(AbortTest);
            _aborted = false;
            _watchForDisconnectThread = new Thread(WatchForDisconnect);
            _watchForDisconnectThread.Name = "Service Lamp Watch for Device Disconnect";
            _watchForDisconnectThread.IsBackground = true;
            _watchForDisconnectThread.Start();
        }

        /// <summary>
        /// Raised through PageTests.AbortTests. Whichever watcher is running sees _aborted on its
        /// next pass, at most about 100 ms later, and clears the flag as it exits.
        /// </summary>
        public void AbortTest()
        {
            _aborted = true;
            // Unsubscribing with a new delegate works because delegate equality compares target
            // and method. Without it, a later abort would call back into a page that has already
            // been removed.
            _pageTests.AbortTests -= new PageTests.AbortDel(AbortTest);
            ((Grid)this.Parent).Children.Remove(this);
        }

        private bool WatchForDisconnectTimedOut()
        {
            DateTime now = DateTime.Now;
            // 30 s * 10,000,000 ticks per second = 300,000,000 ticks. DateTime.Now is local time,
            // so a clock change during the wait shortens or lengthens the window.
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
        /// Polls every 100 ms. It ends in one of three ways: abort, timeout (back to
        /// ServiceLampPage0), or any state other than Connected (hands off to WatchForReconnect).
        /// The background flag means it will not keep the process alive.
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
                            // Runs on the UI thread through Invoke, so the modal box blocks this
                            // worker until it is dismissed. The page switch happens only after the
                            // technician acknowledges.
                            UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.KeyOffTimeout, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            if (this.Parent == null)
                                return;
                            ServiceLampPage0 prev_page = new ServiceLampPage0(_pageTests);
                            ((Grid)this.Parent).Children.Add(prev_page);
                            // The new page's own capture thread is already running from its
                            // constructor. This call then selects the lamp data item and restarts
                            // ECU updates that were stopped before the reset.
                            prev_page.StartUpdateServiceLampInfo();
                        }));
                    break;
                }

                // Check for devices being disconnected (as we should be since we want the engine off)...
                if (App.TheTool.VehicleConnectionState != Tool.VehicleConnectionStateChange.Connected)
                {
                    // update the label to read "turn keys on"
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        lblTurnKeyOff.Text = Properties.Resources.TurnKeyOnServiceLamp;
                    }));
                    // Commence watching for device reconnect...
                    App.TheTool.WatchingForNewECUReconnect = true;
                    _watchForReconnectThread = new Thread(WatchForReconnect);
                    _watchForReconnectThread.Name = "Service Lamp Watch for Device Reconnect";
                    _watchForReconnectThread.IsBackground = true;
                    _watchForReconnectThread.Start();
                    break;
                }

                // Wait to give other threads a chance to run...
                var waitToGiveOtherTasksTimeToRun = new AutoResetEvent(false);
                // A fresh event that is never signalled, so this is simply a 100 ms sleep.
                waitToGiveOtherTasksTimeToRun.WaitOne(100);
            }
        }

        /// <summary>
        /// Ends on abort, on timeout, or once Connected is seen again. In every case it falls
        /// through to clear WatchingForNewECUReconnect.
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
                        UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.KeyOnTimeout, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        if (this.Parent == null)
                            return;
                        ServiceLampPage0 prev_page = new ServiceLampPage0(_pageTests);
                        ((Grid)this.Parent).Children.Add(prev_page);
                        prev_page.StartUpdateServiceLampInfo();
                    }));
                    break;
                }

                // Check for device being reconnected (as we should be since we want the engine started)...
                if (App.TheTool.VehicleConnectionState == Tool.VehicleConnectionStateChange.Connected)
                {
                    // We wait a bit in case the device doesn't actually
                    // respond to a broadcast as soon as it is connected...  
                    Thread.Sleep(1800);
                    // Switch to new page...
                    this.Dispatcher.Invoke((Action)(() =>
                        {
                            if (this.Parent == null)
                                return;
                            ServiceLampPage0 prev_page = new ServiceLampPage0(_pageTests);
                            ((Grid)this.Parent).Children.Add(prev_page);
                            prev_page.StartUpdateServiceLampInfo();
                        }));
                    break;
                }

                // Wait to give other threads a chance to run...
                var waitToGiveOtherTasksTimeToRun = new AutoResetEvent(false);
                waitToGiveOtherTasksTimeToRun.WaitOne(100);
            }
            // Kill the checking for device being in diag mode flag...
            App.TheTool.WatchingForNewECUReconnect = false;
        }
    }
}
