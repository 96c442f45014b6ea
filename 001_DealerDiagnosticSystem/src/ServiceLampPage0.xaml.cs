using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DealerDiagnosticSystem.Models.ECU;
using static DealerDiagnosticSystem.Logging;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Interaction logic for ServiceLampPage0.xaml
    /// </summary>
    public partial class ServiceLampPage0 : UserControl
    {
        /// <summary>
        /// Needed by RefreshTestInfo to tell whether the service lamp tab is the selected one, and
        /// passed on to ServiceLampPage1.
        /// </summary>
        private PageTests _pageTests;

        // Thread stuff...
        private bool _captureThreadShouldRun;
        /// <summary>
        /// Started at construction and again by StartUpdateServiceLampInfo; runs until
        /// StopUpdateServiceLampInfo clears _captureThreadShouldRun or a newer thread replaces it.
        /// The flag is read only at the top of each loop pass, so one more refresh can still happen
        /// after the stop.
        /// </summary>
        private Thread _captureThread;

        // We need to gain access to the children of the Data Items pane which we keep in 
        // a collection of type ObservableCollection<DataItem>
        public static readonly DependencyProperty DataItemsProperty =
            DependencyProperty.Register("TestDataItems", typeof(ObservableCollection<DataItem>), typeof(PageTests));
        private ObservableCollection<DataItem> DataItemsObservedCollection
        {
            get { return (ObservableCollection<DataItem>)GetValue(DataItemsProperty); }
            set { SetValue(DataItemsProperty, value); }
        }

        public ServiceLampPage0(PageTests pagetests)
        {
            // Select the active theme before calling InitializeComponent so that if the User Control
            // uses theme specific resources they are properly set up...
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();

            // Give local field for class access...
            _pageTests = pagetests;

            DataItemsObservedCollection = new ObservableCollection<DataItem>();

            // Thread stuff...
            StartCaptureThread();
        }

        /// <summary>
        /// Starts a fresh capture thread; any earlier one sees it is no longer current and ends.
        /// </summary>
        private void StartCaptureThread()
        {
            _captureThread = new Thread(CaptureTestInfo); 
            _captureThread.Name = "PageTests CaptureTestInfo";
            _captureThread.IsBackground = true;
            _captureThreadShouldRun = true;
            _captureThread.Start();
        }

        /// <summary>
        /// Must be called on the UI thread, because it clears and fills the bound collection. If
        /// there is no engine ECU, nothing is shown and updating is not started.
        /// </summary>
        public void StartUpdateServiceLampInfo()
        {
            List<int> DataItemIdList = new List<int>();

            StartCaptureThread();

            // Failures are only logged. The page then stays empty, and the capture thread keeps
            // polling with nothing to match.
            try
            {
                IECU engineecu = App.TheTool.EngineECU();
                if (engineecu != null)
                {
                    // Service Lamp...
                    int datadescriptorlampid = App.TheDataLayer.GetServiceLampDataItemId(engineecu.ECUDBIdentifier);
                    DataItemIdList.Add(datadescriptorlampid);

                    DataItemsCollection items = new DataItemsCollection(DataItemIdList);
                    DataItemsObservedCollection.Clear();

                    foreach (DataItemDescriptor dataitemdescriptor in items)
                    {
                        AddDataItemDescriptorToObservedCollection(dataitemdescriptor);
                    }
                    // Runs on the thread pool so the ECU calls do not block the UI thread.
                    // Resuming DataUpdateSuspended comes before StartUpdatingTestInfo.
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        engineecu.DataUpdateSuspended = false;
                        engineecu.StartUpdatingTestInfo();
                    });
                }
            }
            catch (Exception ex)
            {
                Log.DebugException("Error in StartUpdateServiceLampInfo(). ", ex);
            }
        }

        /// <summary>
        /// Stops two things: the ECU updates, asynchronously on the pool, and this page's capture
        /// loop, which ends after its current pass.
        /// </summary>
        public void StopUpdateServiceLampInfo()
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                IECU engineecu = App.TheTool.EngineECU();
                if (engineecu != null)
                {
                    engineecu.StopUpdatingTestInfo();
                }
            });

            // Stop the thread that reads and displays the object info...
            _captureThreadShouldRun = false;
        }

        /// <summary>
        /// Each pass makes up to two blocking Dispatcher.Invoke calls, so a busy UI thread slows
        /// the 100 ms cadence.
        /// </summary>
        private void CaptureTestInfo()
        {
            while (_captureThreadShouldRun && _captureThread == Thread.CurrentThread)
            {
                lock (this)
                {
                    RefreshTestInfo();
                }

                // Wait to give other threads a chance to run...
                var waitToGiveOtherTasksTimeToRun = new AutoResetEvent(false);
                waitToGiveOtherTasksTimeToRun.WaitOne(100);
            }
        }

        /// <summary>
        /// Called by CaptureTestInfo() each time the thread runs.  It updates 
        /// the values in the data items list to reflect the new item values...
        /// </summary>
        private void RefreshTestInfo()
        {
            object selectedtab = null;

            this.Dispatcher.Invoke((Action)(() =>
            {
                // The tab is read on the UI thread. Values are only pushed while the service lamp
                // tab is showing, which saves UI work when the technician is elsewhere.
                selectedtab = _pageTests.TabControlTests.SelectedItem;
            }));

            // Update the Engine ECU...
            IECU engineecu = App.TheTool.EngineECU();
            if (engineecu != null)
            {
                List<DataItemDescriptor> ecudataitems = engineecu.TestDataItems;
                if ((ecudataitems != null) && (selectedtab == _pageTests.tabServiceLamp))
                {
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        foreach (DataItem dataitem in DataItemsObservedCollection)
                        {
                            // Match the item in the test data items list to the dataitem in the physical test item descriptor. 
                            DataItemDescriptor matchingecudataitem = ecudataitems.Find(delegate(DataItemDescriptor d) { return d.Id == dataitem.Id; });

                            if (matchingecudataitem != null)
                            {
                                // Everything added to the test data item collection should
                                // be active, so the item is forced to become active...
                                matchingecudataitem.Active = true;

                                // Update it's value!!!
                                if (matchingecudataitem.Active)
                                {
                                    dataitem.txtValue.Text = matchingecudataitem.DecimalValue.ToString();

                                    //finds if the data item selectd is service lamp and displays it's value
                                    if(matchingecudataitem.Id == 92)
                                    {
                                        if(matchingecudataitem.Value != null)
                                        {
                                            if (matchingecudataitem.Value.ToString().ToUpper().Equals("ON"))
                                            {
                                                lblServiceLampStatus.Content = Properties.Resources.ServiceLampIsCurrentlyOn;
                                            }
                                            else if (matchingecudataitem.Value.ToString().ToUpper().Equals("OFF"))
                                            {
                                                lblServiceLampStatus.Content = Properties.Resources.ServiceLampIsCurrentlyOff;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }));
                }
            }
        }

        private void AddDataItemDescriptorToObservedCollection(DataItemDescriptor item)
        {
            // Create a new observable DataItem...
            DataItem observabledataitem = new DataItem(item.Id, item.NameTag, item.DefaultUnit, item, null);

            // Setup the data item's visible aspects...
            observabledataitem.txtName.Text = item.Name;
            observabledataitem.txtDescription.Text = item.Description;
            observabledataitem.txtValue.Text = item.Value;
            observabledataitem.FullScreenIcon.Visibility = Visibility.Collapsed;

            // Units are left blank on purpose for this page.
            observabledataitem.txtUnit.Text = "";

            string iconpath = App.TheDataLayer.GetECUIconFromDataItemId(item.Id);
            if (iconpath != null)
            {
                // A relative Uri is resolved against the application's base.
                ImageSource source = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconpath, UriKind.Relative));
                observabledataitem.Icon.Source = source;
            }
            
            // Add the observable data item to our ObservableCollection of DataItems for this page...
            DataItemsObservedCollection.Add(observabledataitem);
        }

        /// <summary>
        /// The button stays disabled until an error path re-enables it. On success this page is
        /// removed, so it never needs re-enabling.
        /// </summary>
        private void btnResetServiceLamp_Click(object sender, RoutedEventArgs e)
        {
            IECU engineecu;

            btnResetServiceLamp.IsEnabled = false;

            //defined a queue thread 
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    engineecu = App.TheTool.EngineECU();
                    if (engineecu != null)
                    {
                        // Updates are stopped, then there is a one-second wait, before the output
                        // test is sent. This keeps polling traffic from overlapping the reset
                        // command.
                        this.StopUpdateServiceLampInfo();
                        new AutoResetEvent(false).WaitOne(1000);
                        // The ECU call runs on the pool thread. Every UI change that follows it
                        // goes through Dispatcher.Invoke.
                        if (!engineecu.RunOutputStateTest(20, 7, 1, 0))
                        {
                            this.Dispatcher.Invoke((Action)(() =>
                            {
                                Log.Debug("RunOutputStateTest failed in btnResetServiceLamp_Click.");
                                //display this error message in screen
                                UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ErrorResetingServiceLamp, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                                btnResetServiceLamp.IsEnabled = true;
                                this.StartUpdateServiceLampInfo();
                            }));
                        }
                        else //command succeeded
                        {
                            this.Dispatcher.Invoke((Action)(() =>
                                {
                                    ((Grid)this.Parent).Children.Add(new ServiceLampPage1(_pageTests));
                                    this.StopUpdateServiceLampInfo();
                                    ((Grid)this.Parent).Children.Remove(this);
                                }));
                        }
                    }
                    else
                    {
                        Log.Debug("No valid ecu, failed to start test.");
                        this.Dispatcher.Invoke((Action)(() =>
                        {
                            //display this error message in screen
                            UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ErrorResetingServiceLamp, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                            btnResetServiceLamp.IsEnabled = true;
                        }));
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorException("Failed to start test.", ex);
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        //display this error message in screen
                        UI.Windows.PRIVIVANMessageBox.Show(Properties.Resources.ErrorResetingServiceLamp + " " + ex.Message, UI.Windows.PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                        btnResetServiceLamp.IsEnabled = true;
                        this.StartUpdateServiceLampInfo();
                    }));

                }
            });
        }
    }
}
