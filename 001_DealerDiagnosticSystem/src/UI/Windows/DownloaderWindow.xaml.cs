/*
 * A window that downloads an installer to the temp folder, shows progress, and then runs the
 * installer and exits the application. A Downloader is created with three callbacks: progress,
 * error and success. DownloadAndRun starts it, and its callbacks drive the rest. Progress and
 * error callbacks touch controls only through the window's Dispatcher. In forced mode the user
 * cannot cancel, and a failed download exits the application. Closing the window disposes the
 * downloader and calls Authenticate on the InitialWindow it was given.
 */
namespace DealerDiagnosticSystem.UI.Windows
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using System.Windows.Shapes;
    using DealerDiagnosticSystem.UI.Windows;

    /// <summary>
    /// Interaction logic for DownloaderWindow.xaml
    /// </summary>
    public partial class DownloaderWindow : Window
    {
        private Downloader _downloader;
        private InitialWindow _initwin;
        /// <summary>
        /// Set only by the Cancel button. It stops the failure message from being shown when the
        /// user stopped the download on purpose.
        /// </summary>
        private bool _explicitlyCancelled = false;
        /// <summary>
        /// Forced update: the Cancel button is hidden, and a download error ends the application
        /// instead of returning to it.
        /// </summary>
        private bool _force;

        public DownloaderWindow(string downloadurl, string version, InitialWindow initwin, bool force)
        {
            // select the correct theme for our UI
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            Logging.Log.Debug("DownloaderWindow");
            Title = App.WindowTitle(Title);
            lblDownloadStatus.Content = "0%";
            
            // The destination is the temp folder, then the entry assembly's name, then
            // "Installer-", the version and ".exe". For example, version "2.1" gives
            // "<temp>\<AppName>Installer-2.1.exe".
            string destPath = System.IO.Path.GetTempPath() + Assembly.GetEntryAssembly().GetName().Name + "Installer-" + version + ".exe";
            this._downloader = new Downloader(downloadurl, destPath, Progress, OnDownloadError, OnDownloadSuccess);
            this._initwin = initwin;
            _force = force;
            if (_force)
            {
                btnCancel.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Call after construction; all later progress and completion arrive through the callbacks
        /// passed to the Downloader.
        /// </summary>
        public void DownloadAndRun()
        {
            _downloader.Start();
        }

        private void Progress(Downloader.DownloadState state, float stateProgress)
        {
            Logging.Log.Debug(state.ToString() + ": " + stateProgress.ToString("F0") + "%");

            // Dispatcher.Invoke runs the update on the window's UI thread, so the labels can be
            // set whatever thread the downloader reports from. Exceptions are logged, not thrown
            // back into the downloader.
            this.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    switch (state)
                    {
                        case Downloader.DownloadState.InProgress:
                            lblTitle.Content = Properties.Resources.DownloadingUpdate;
                            break;

                        case Downloader.DownloadState.Error:
                            lblTitle.Content = Properties.Resources.DownloadFailed;
                            break;

                        case Downloader.DownloadState.Done:
                            lblTitle.Content = Properties.Resources.DownloadComplete;
                            break;
                    }
                    // The percentage is cut down, not rounded, so 57.9 shows as "57%" and sets the
                    // bar to 57.
                    lblDownloadStatus.Content = ((int)stateProgress).ToString() + "%";
                    prgDownload.Value = (int)stateProgress;
                }
                catch (Exception e)
                {
                    Logging.Log.DebugException("Error in Progress.", e);
                }
            }));
        }

        private void OnDownloadError(Downloader sender, Exception e)
        {
            try
            {
                // A partly written installer is deleted on every error path, whether the user
                // cancelled or the download failed.
                File.Delete(this._downloader.DestPath);
                if (!_explicitlyCancelled && !_force)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        lblTitle.Content = Properties.Resources.DownloadFailed;

                        if (e != null)
                        {
                            PRIVIVANMessageBox.Show(Properties.Resources.UpdateServerNotAvailable + "  " + e.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        }
                        else
                        {
                            PRIVIVANMessageBox.Show(Properties.Resources.UpdateServerNotAvailable, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        }
                    }));
                }
                // In forced mode the application cannot continue without the update, so it closes
                // the main tool and ends the process.
                if (_force)
                {
                    App.TheTool.Close();
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in OnDownloadError.", ex);
            }
        }

        private void OnDownloadSuccess()
        {
            try
            {
                // Waits three seconds on the callback's thread before starting the installer. The
                // application then exits, leaving the installer running on its own.
                Thread.Sleep(3000);
                System.Diagnostics.Process.Start(this._downloader.DestPath);
                App.TheTool.Close();
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                Logging.Log.DebugException("Error in OnDownloadSuccess.", ex);
            }
        }

        /// <summary>
        /// Runs for any close, including Cancel. The download is released, and control returns to
        /// the initial window's authentication step.
        /// </summary>
        private void Downloader_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                _downloader.Dispose();
                _initwin.Authenticate();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error in Downloader_Closing", ex.Message);
                Logging.Log.DebugException("Error in Downloader_Closing", ex);
            }
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            // Recorded before Close, so the resulting download error, if any, does not show a
            // failure message.
            _explicitlyCancelled = true;
            Close();
        }
    }
}
