/*
 * Shows one data item's live value in its own window. The constructor builds a SingleDataItem
 * control with the item's name and converted unit, then starts a background thread. Every 100 ms
 * the thread scans all ECUs, under a lock on the shared ECU collection, for a descriptor with the
 * same id. It writes the value text on the UI thread, or "--" when that ECU is not connected.
 * Closing sets IsClosing and aborts the thread.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace DealerDiagnosticSystem
{
    public partial class SingleDataItemWindow : Window
    {
        /// <summary>
        /// Width divided by height at load time; a 400×200 window gives 2.0.
        /// </summary>
        double aspectRatio;
        
        /// <summary>
        /// Written on the UI thread and polled by the capture thread to end its loop.
        /// </summary>
        bool IsClosing;

        DataItemDescriptor _did = null;
        SingleDataItem _singleDataItem = null;
        System.Threading.Thread _captureThread;

        public SingleDataItemWindow(DataItemDescriptor did)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            Logging.Log.Debug("SingleDataItemWindow");

            Title = App.WindowTitle(Title);

            _did = did;

            _singleDataItem = new SingleDataItem(did.Id, did.Name, did.DefaultUnit);
            _singleDataItem.txtName.Text = did.Name;
            _singleDataItem.txtUnit.Text = UnitsConversion.ConvertedUnitString(did.Id, did.DefaultUnit);


            LayoutRoot.Children.Add(_singleDataItem);

            IsClosing = false;
            _captureThread = new System.Threading.Thread(new System.Threading.ThreadStart(CaptureData));
            _captureThread.Name = "SingleDataItem CaptureData " + _singleDataItem.Name;
            // A background thread does not keep the process alive if the window is never closed.
            _captureThread.IsBackground = true;
            _captureThread.Start();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            aspectRatio = this.ActualWidth / this.ActualHeight;
        }

        private void CaptureData()
        {
            while (!IsClosing)
            {
                RefreshData();
                System.Threading.AutoResetEvent waitHandle = new System.Threading.AutoResetEvent(false);
                // The event is never signalled, so WaitOne always times out and acts as a 100 ms
                // pause between refreshes.
                waitHandle.WaitOne(100);
            }
        }


        void RefreshData()
        {
            // Dispatcher.Invoke is synchronous, so the lock stays held until the UI thread has
            // finished each text update.
            lock (App.TheTool.ECUs)
            {
                foreach (DealerDiagnosticSystem.Models.ECU.IECU ecu in App.TheTool.ECUs)
                {
                    System.Collections.Generic.List<DataItemDescriptor> deviceDiditems = ecu.DataItems;
                    if (deviceDiditems != null)
                    {
                        // Each ECU is searched separately. If several ECUs carry the same id, each
                        // one writes in turn, and the last ECU in the collection sets the text for
                        // that pass.
                        DataItemDescriptor did = deviceDiditems.Find(f => f.Id == _singleDataItem.Id);
                        if (did != null)
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                // The connection state is read on the UI thread when the update
                                // runs, not when the descriptor was found.
                                if (ecu.ECUState == DealerDiagnosticSystem.Models.ECU.ECUStateEnum.ecustateConnected)
                                {
                                    _singleDataItem.txtValue.Text = did.UnitsConvertedValueString();
                                }
                                else
                                {
                                    _singleDataItem.txtValue.Text = "--";
                                }
                            }));
                        }
                    }
                }
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The flag is set before the abort so the loop would also end on its next check.
            IsClosing = true;
            _captureThread.Abort();
            base.OnClosing(e);
        }

    }
}
