/*
 * Guides the step of an ECU replacement where the vehicle connection must drop and then come back,
 * polling the tool's connection state from background threads. The constructor sets the prompt and
 * starts a disconnect watcher. Once the connection drops, that watcher changes the prompt, starts
 * a reconnect watcher and exits, so only one polling loop runs at a time. Each loop polls about
 * every 100 ms, stops when the shared _aborted flag is set, and gives up after 30 seconds with a
 * message and page 4. After reconnection, the engine ECU's registration flag and the controller's
 * RegistrationStatus choose the message and whether page 0 or page 4 is added on top.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using System.Threading;
using System.ServiceModel;
using NLog;
using System.Windows.Threading;
using DealerDiagnosticSystem.UI.Windows;
using DealerDiagnosticSystem.Models.ECU;

namespace DealerDiagnosticSystem
{
    public partial class ECUReplacementPage5 : UserControl
    {
        /// <summary>
        /// Seconds each watcher waits for its connection change before giving up; the TimedOut
        /// helpers compare against it with a strict greater-than.
        /// </summary>
        const int WatchForDisconnectTimeout = 30; // seconds
        const int WatchForReconnectTimeout = 30; // seconds

        PageTests _pageTests = null;
        /// <summary>
        /// Shared between the UI thread and the watcher threads: AbortTest or Cancel sets it, and
        /// whichever watcher loop is running reads it and resets it to false.
        /// </summary>
        bool _aborted = false;
        ECUReplacementController _ecuReplacementController;

        /// <summary>
        /// Engine ECU captured at construction; an ECUDBIdentifier of 5 selects the lead-based
        /// prompts and messages instead of the key-based ones everywhere on this page.
        /// </summary>
        IECU _selectedECU = null;
        Thread _watchForDisconnectThread = null;
        /// <summary>
        /// Stays MinValue until WatchForDisconnect starts, then marks the start of its 30-second
        /// window.
        /// </summary>
        DateTime _startedWatchForDisconnect = DateTime.MinValue;

        Thread _watchForReconnectThread = null;
        DateTime _startedWatchForReconnect = DateTime.MinValue;

        public ECUReplacementPage5(ECUReplacementController ecuReplacementController, PageTests pagetests)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            this.InitializeComponent();
            _pageTests = pagetests;
            // AbortTest removes this handler again when it runs.
            _pageTests.AbortTests += new PageTests.AbortDel(AbortTest);
            _aborted = false;
            _ecuReplacementController = ecuReplacementController;

            _selectedECU = App.TheTool.EngineECU();
            if (_selectedECU != null && _selectedECU.ECUDBIdentifier == 5)
            {
                lblTurnKeyOff.Text = Properties.Resources.DisconnectNegativeLeadComplete;
            }
            else
            {
                lblTurnKeyOff.Text = Properties.Resources.TurnKeyOff;
            }

            // Polling starts straight from the constructor; as a background thread it does not
            // keep the process alive on exit.
            _watchForDisconnectThread = new Thread(WatchForDisconnect);
            _watchForDisconnectThread.Name = "ECU Replacement Watch for Device Disconnect";
            _watchForDisconnectThread.IsBackground = true;
            _watchForDisconnectThread.Start();
        }

        public void AbortTest()
        {
            // The running watcher loop sees this on its next poll and stops.
            _aborted = true;
            // A new delegate with the same target and method compares equal, so this removes the
            // handler added in the constructor.
            _pageTests.AbortTests -= new PageTests.AbortDel(AbortTest);
            ((Grid)this.Parent).Children.Remove(this);
        }

        /// <summary>
        /// Stops this page's watcher and adds page 4 on top of this page without removing this page.
        /// </summary>
        private void btnCancelVehicleRegistration2_Click(object sender, RoutedEventArgs e)
        {
            // Cancel returns to Page 4
            _aborted = true;
            // When the page is already detached, Cancel only stops the watcher.
            if (this.Parent != null)
            {
                ((Grid)this.Parent).Children.Add(new ECUReplacementPage4(_ecuReplacementController, _pageTests));
            }
        }

        private bool WatchForDisconnectTimedOut()
        {
            // Strictly greater: with 30 s elapsed this returns false, and with 31 s it returns
            // true.
            if ((DateTime.Now - _startedWatchForDisconnect) > TimeSpan.FromSeconds(WatchForDisconnectTimeout))
            {
                return true;
            }
            return false;
        }

        private bool WatchForReconnectTimedOut()
        {
            // Same rule for the reconnect window, which WatchForReconnect restarts from zero.
            if ((DateTime.Now - _startedWatchForReconnect) > TimeSpan.FromSeconds(WatchForReconnectTimeout))
            {
                return true;
            }
            return false;
        }

        private void WatchForDisconnect()
        {
            // Runs on the disconnect watcher thread, so the window starts here rather than when
            // the page was built.
            _startedWatchForDisconnect = DateTime.Now;

            while (true)
            {
                if (_aborted)
                {
                    // Resetting the flag means this loop alone consumes the abort.
                    _aborted = false;
                    break;
                }

                if (WatchForDisconnectTimedOut())
                {
                    // Invoke is synchronous, so this thread waits until the message box is
                    // dismissed; page 4 is then added over this page, which stays in the Grid.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (_selectedECU != null && _selectedECU.ECUDBIdentifier == 5)
                        {
                            PRIVIVANMessageBox.Show(Properties.Resources.DisconnectNegativeLeadTimeoutComplete, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                        }
                        else
                        {
                            PRIVIVANMessageBox.Show(Properties.Resources.KeyOffTimeout, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                        }

                        if (this.Parent != null)
                        {
                            ((Grid)this.Parent).Children.Add(new ECUReplacementPage4(_ecuReplacementController, _pageTests));
                        }
                    }), null);
                    break;
                }

                // Any state other than Connected counts as the disconnect.
                if (App.TheTool.VehicleConnectionState != Tool.VehicleConnectionStateChange.Connected)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (_selectedECU != null && _selectedECU.ECUDBIdentifier == 5)
                        {
                            lblTurnKeyOff.Text = Properties.Resources.ConnectNegativeLeadComplete;
                        }
                        else
                        {
                            lblTurnKeyOff.Text = Properties.Resources.TurnKeyOn;
                        }
                    }), null);
                    
                    // Cleared again at the end of WatchForReconnect, which that loop reaches on
                    // every exit path.
                    App.TheTool.WatchingForNewECUReconnect = true;

                    // The reconnect watcher starts only after the disconnect, and this loop breaks
                    // right after, so the two loops never poll together.
                    _watchForReconnectThread = new Thread(WatchForReconnect);
                    _watchForReconnectThread.Name = "ECU Replacement Watch for Device Reconnect";
                    _watchForReconnectThread.IsBackground = true;
                    _watchForReconnectThread.Start();

                    break;
                }

                // Nothing signals this event, so WaitOne(100) acts as a 100 ms pause between
                // polls.
                AutoResetEvent _event = new AutoResetEvent(false);
                _event.WaitOne(100);
            }
        }

        /// <summary>
        /// Monitor for device to be reconnected.
        /// </summary>
        private void WatchForReconnect()
        {
            // The window starts when the disconnect was seen, giving a further full 30 seconds.
            _startedWatchForReconnect = DateTime.Now;

            while (true)
            {
                if (_aborted)
                {
                    _aborted = false;
                    break;
                }

                if (WatchForReconnectTimedOut())
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        App.Instance.SuspendCommChecks = false;
                        if (_selectedECU != null && _selectedECU.ECUDBIdentifier == 5)
                        {
                            PRIVIVANMessageBox.Show(Properties.Resources.ConnectNegativeLeadTimeoutComplete, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);   
                        }
                        else
                        {
                            PRIVIVANMessageBox.Show(Properties.Resources.KeyOnTimeout, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);   
                        }

                        if (this.Parent != null)
                        {
                            ((Grid)this.Parent).Children.Add(new ECUReplacementPage4(_ecuReplacementController, _pageTests));
                        }
                    }), null);
                    break;
                }

                // Checked after the timeout, so a reconnect seen in the same poll that passes the
                // 30-second limit is still handled as a timeout.
                if (App.TheTool.VehicleConnectionState == Tool.VehicleConnectionStateChange.Connected)
                {
                    // Waits 1.8 s after the connection returns before querying the ECU.
                    Thread.Sleep(1800);

                    // Device is reconnected. Read flag to see if new ECU needs registration
                    if (_selectedECU.VehicleRegistrationFlag())
                    {
                        // Vehicle Registration required. Return to Page 0
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            App.Instance.SuspendCommChecks = false;
                            PRIVIVANMessageBox.Show(Properties.Resources.PINWritten, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                            
                            if (this.Parent != null)
                            {
                                ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                            }
                        }), null);
                    }
                    else if (_ecuReplacementController.RegistrationStatus.Equals("0"))
                    {
                        // Registration Status == 0. End test. Return to Page 0
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            App.Instance.SuspendCommChecks = false;
                            PRIVIVANMessageBox.Show(Properties.Resources.UpdateComplete, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                            // Page 0 is built from the page tests only, unlike page 4, which also
                            // receives the controller.
                            if (this.Parent != null)
                            {
                                ((Grid)this.Parent).Children.Add(new ECUReplacementPage0(_pageTests));
                            }
                        }), null);
                    }
                    else
                    {
                        // Registration failure. Return to Page 04
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            App.Instance.SuspendCommChecks = false;
                            PRIVIVANMessageBox.Show(Properties.Resources.VehicleRegistrationFailed, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                            
                            if (this.Parent != null)
                            {
                                ((Grid)this.Parent).Children.Add(new ECUReplacementPage4(_ecuReplacementController, _pageTests));
                            }
                        }), null);
                    }
                    // Every reconnect outcome leaves the loop; otherwise only an abort or a
                    // timeout does.
                    break;
                }

                AutoResetEvent _event = new AutoResetEvent(false);
                _event.WaitOne(100);
            }

            // Reached after every break, so abort, timeout and reconnect all resume comm checks
            // and clear the reconnect watch.
            App.Instance.SuspendCommChecks = false;
            App.TheTool.WatchingForNewECUReconnect = false;
        }
    }
}
