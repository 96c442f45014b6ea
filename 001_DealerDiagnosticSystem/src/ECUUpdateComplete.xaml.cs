/*
 * Shows the last step of an ECU update and runs background threads that watch the vehicle
 * connection. The first thread waits for the disconnect that follows turning the key off, or
 * removing the negative lead for that ECU role, and the second waits for the reconnect that
 * follows turning it back on. The constructor picks the instruction text and starts the disconnect
 * watcher, which hands over to the reconnect watcher; each polls about every 100 ms with a
 * 30-second limit. All screen changes go through Dispatcher.Invoke, which blocks the watcher until
 * the UI work, including any modal message, is finished. On reconnect the UI thread checks vehicle
 * registration when the update page asks for it, reports the result and returns the main window to
 * the identify page.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DealerDiagnosticSystem.UI.Windows;
using static DealerDiagnosticSystem.Logging;
using DealerDiagnosticSystem.Models.ECU;
using System.Threading;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Interaction logic for ECUUpdateComplete.xaml
    /// </summary>
    public partial class ECUUpdateComplete : UserControl
    {
        /// <summary>
        /// Must run on the UI thread because it builds the control and sets label text; the watcher
        /// thread is started last, so every field it reads is already set.
        /// </summary>
        public ECUUpdateComplete(PageECUUpdate pageecuupdate)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            this._pageECUUpdate = pageecuupdate;
            this._aborted = false;

            // The engine ECU decides the wording here and in every later message; when it is null
            // or has any other role, the key-off and key-on texts are used.
            this._selectedECU = App.TheTool.EngineECU();
            if (this._selectedECU != null && this._selectedECU.ECUDBIdentifier == (short)ECUList.ECUDBIdentByRole.NegativeLead)
            {
                this.lblTurnKeyOff.Text = DealerDiagnosticSystem.Properties.Resources.DisconnectNegativeLeadComplete;
            }
            else
            {
                this.lblTurnKeyOff.Text = DealerDiagnosticSystem.Properties.Resources.TurnKeyOff;
            }

            // Raised on the tool before watching starts and lowered only at the end of
            // WatchForReconnect, so it stays up across the disconnect-then-reconnect cycle.
            App.TheTool.WatchingForNewECUReconnect = true;
            // the thread will notify the user of the update complete
            this._watchForDisconnectThread = new Thread(WatchForDisconnect);
            this._watchForDisconnectThread.Name = "ECU Update Watch for Device Disconnect";
            // A background thread, so it does not keep the process alive if the window closes
            // while it is still polling.
            this._watchForDisconnectThread.IsBackground = true;
            this._watchForDisconnectThread.Start();
        }

        private PageECUUpdate _pageECUUpdate;

        // adding a thread to monitor for the disconnect then reconnect
        private const int WatchForDisconnectTimeout = 30;
        /// <summary>
        /// Both limits are in seconds, counted from the start time each watcher records when it
        /// begins and compared with DateTime.Now.
        /// </summary>
        private const int WatchForReconnectTimeout = 30;
        /// <summary>
        /// Set by AbortECUUpdate and cleared by the watcher that notices it, so one abort is
        /// consumed by the first loop that polls it.
        /// </summary>
        private bool _aborted;
        /// <summary>
        /// Reset at the start of each reconnect watch and set once the connected branch has run.
        /// </summary>
        private bool _gotAConnect;
        private IECU _selectedECU;
        
        private Thread _watchForDisconnectThread;
        private DateTime _startedWatchForDisconnect;

        private Thread _watchForReconnectThread;
        private DateTime _startedWatchForReconnect;

        /// <summary>
        /// Sets the flag for the running watcher and removes this control from its parent, which
        /// must be a Grid; the watcher stops on its next poll, within about 100 ms.
        /// </summary>
        public void AbortECUUpdate()
        {
            this._aborted = true;
            ((Grid)this.Parent).Children.Remove(this);
        }

        /// <summary>
        /// True once more than 30 s have passed since the recorded start; for example, with a start
        /// at t=0, a check at t=30.1 s returns true and a check at t=29.9 s returns false.
        /// </summary>
        private bool WatchForDisconnectTimedOut()
        {
            if (DateTime.Now - this._startedWatchForDisconnect > TimeSpan.FromSeconds(WatchForDisconnectTimeout))
            {
                return true;
            }
            return false;
        }

        private bool WatchForReconnectTimedOut()
        {
            if (DateTime.Now - this._startedWatchForReconnect > TimeSpan.FromSeconds(WatchForReconnectTimeout))
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Checks abort first, then the timeout, then the connection state on each pass, so an
        /// abort still wins after the time limit has passed.
        /// </summary>
        private void WatchForDisconnect()
        {
            this._startedWatchForDisconnect = DateTime.Now;
            while (true)
            {
                if (this._aborted)
                {
                    this._aborted = false;
                    return;
                }

                // On timeout, the synchronous Invoke holds this thread until the user dismisses
                // the modal message; the UI thread then resets the start time and starts a fresh
                // watcher, and this thread returns.
                if (this.WatchForDisconnectTimedOut())
                {
                    // the turn key off timed out, alert the user, and start watching for the disconnect again
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (this._selectedECU != null && this._selectedECU.ECUDBIdentifier == (short)ECUList.ECUDBIdentByRole.NegativeLead)
                        {
                            PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.DisconnectNegativeLeadTimeoutComplete, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                        }
                        else
                        {
                            PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.KeyOffTimeoutComplete, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                        }
                        this._startedWatchForDisconnect = DateTime.Now;
                        this._watchForDisconnectThread = new Thread(WatchForDisconnect);
                        this._watchForDisconnectThread.Name = "ECU Update Watch for Device Disconnect Retry";
                        this._watchForDisconnectThread.IsBackground = true;
                        this._watchForDisconnectThread.Start();
                    }));
                    return;
                }
                // Any state other than Connected counts as the disconnect.
                if (App.TheTool.VehicleConnectionState != Tool.VehicleConnectionStateChange.Connected)
                {
                    // the vehicle disconnected, we assume that at this point the ignition key is off
                    // so, update the user to turn the key back on and switch to watching for the reconnect
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (this._selectedECU != null && this._selectedECU.ECUDBIdentifier == (short)ECUList.ECUDBIdentByRole.NegativeLead)
                        {
                            this.lblTurnKeyOff.Text = DealerDiagnosticSystem.Properties.Resources.ConnectNegativeLeadComplete;
                        }
                        else
                        {
                            this.lblTurnKeyOff.Text = DealerDiagnosticSystem.Properties.Resources.TurnKeyOnComplete;
                        }
                    }));
                    // Raised again just before the handover, so the reconnect watcher starts with
                    // the flag up even if something lowered it in the meantime.
                    App.TheTool.WatchingForNewECUReconnect = true;
                    this._watchForReconnectThread = new Thread(WatchForReconnect);
                    this._watchForReconnectThread.Name = "ECU Update Watch for Device Reconnect";
                    this._watchForReconnectThread.IsBackground = true;
                    this._watchForReconnectThread.Start();
                    return;
                }
                // A new, never-signalled event waits out its full 100 ms, so these lines act as
                // the poll delay.
                AutoResetEvent autoResetEvent = new AutoResetEvent(false);
                autoResetEvent.WaitOne(100);
            }
        }

        /// <summary>
        /// The key-on counterpart of WatchForDisconnect. Every exit breaks out of the loop so the
        /// tool flag is lowered at the end, and each exit path also lifts the SuspendCommChecks
        /// setting.
        /// </summary>
        private void WatchForReconnect()
        {
            this._startedWatchForReconnect = DateTime.Now;
            this._gotAConnect = false;
            while (true)
            {
                if (this._aborted)
                {
                    this._aborted = false;
                    App.Instance.SuspendCommChecks = false;
                    break;
                }
                // On timeout the UI thread shows the message, re-enables the main window buttons,
                // clears ECUIDFetched, clears the update-required state and opens the identify
                // page.
                if (this.WatchForReconnectTimedOut())
                {
                    // the key on for scan timed out, alert the user, close the scan UI
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (this._selectedECU != null && this._selectedECU.ECUDBIdentifier == (short)ECUList.ECUDBIdentByRole.NegativeLead)
                        {
                            PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.ConnectNegativeLeadTimeoutComplete, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                        }
                        else
                        {
                            PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.KeyOnTimeoutComplete, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                        }
                        App.TheMainWindow.stkButtons.IsEnabled = true;
                        if (this._selectedECU != null)
                        {
                            this._selectedECU.ECUIDFetched = false;
                        }
                        App.TheMainWindow.ECUUpdateRequired(false);
                        App.TheMainWindow.OpenIdentifyPage(false);
                        App.Instance.SuspendCommChecks = false;
                    }));
                    break;
                }
                if (App.TheTool.VehicleConnectionState == Tool.VehicleConnectionStateChange.Connected)
                {
                    if (this._gotAConnect)
                    {
                        break;
                    }
                    this._gotAConnect = true;
                    // the ECU is connected, notify the user the update is complete
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        App.Instance.SuspendCommChecks = false;

                        // This block runs on the UI thread while the watcher waits for it, so the
                        // 4000 ms wait also holds the UI for four seconds before the registration
                        // flag is read.
                        if (this._pageECUUpdate.RegistrationRequired && this._selectedECU != null)
                        {
                            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
                            autoResetEvent.WaitOne(4000);

                            // Like the other uses of _selectedECU here, this call is guarded by a
                            // null check.
                            bool regFlagStatus = this._selectedECU.VehicleRegistrationFlag();
                            Log.Debug("ECUUpdateComplete, Registration Flag = " + regFlagStatus.ToString());
                            // A false flag ends the update as failed: the control removes itself,
                            // the update page restarts the reflash, and the return skips the
                            // success message and the move to the identify page.
                            if (regFlagStatus == false)
                            {
                                PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.RegistrationFailed, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                                ((Grid)this.Parent).Children.Remove(this);

                                _pageECUUpdate.RestartReflash();
                                
                                return;
                            }
                        }

                        PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.UpdateComplete, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                        
                        if (this._selectedECU != null)
                        {
                            if ((this._selectedECU.ECUDBIdentifier == (short)ECUList.ECUDBIdentByRole.TCC) || 
                                (this._selectedECU.ECUDBIdentifier == (short)ECUList.ECUDBIdentByRole.AT2TCC))
                            {
                                // The PIN prompt is shown only for the TCC and AT2TCC roles and
                                // never for the RALLERIA brand.
                                if (!App.Brand.Equals("RALLERIA"))    // Ralleria coding does not require a PIN, see EPIC-12104
                                {
                                    PRIVIVANMessageBox.Show(DealerDiagnosticSystem.Properties.Resources.PINEntryRequired, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                                }
                            }
                        }
                       
                        // Same cleanup as the timeout path, plus a calibration update check on the
                        // identify page; SuspendCommChecks was already cleared at the top of this
                        // call.
                        App.TheMainWindow.stkButtons.IsEnabled = true;
                        if (this._selectedECU != null)
                        {
                            this._selectedECU.ECUIDFetched = false;
                        }
                        App.TheMainWindow.ECUUpdateRequired(false);
                        App.TheMainWindow.OpenIdentifyPage(false);
                        App.TheMainWindow.pageIdentify.CheckForCalUpdates();
                    }));
                    break;
                }
                AutoResetEvent autoResetEvent2 = new AutoResetEvent(false);
                autoResetEvent2.WaitOne(100);
            }
            // Reached after every exit from the loop, so the flag raised in the constructor and
            // before the handover is lowered whichever way the watch ends.
            App.TheTool.WatchingForNewECUReconnect = false;
        }
    }
}
