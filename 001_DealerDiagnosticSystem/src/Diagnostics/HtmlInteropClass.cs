/*
 * Bridges a web page shown in a WPF WebBrowser to the tool's connected ECUs. Most calls from the
 * page return "OK" at once and do their work on a thread-pool item or a new thread. That work then
 * switches to the main window's dispatcher and calls a named script function in the page with the
 * result. Trouble-code query and clear results are also stored in dtcStatus, so the page can poll
 * for them instead of waiting for the callback. Every access to App.TheTool.ECUs is done under a
 * lock on that collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;

using DealerDiagnosticSystem.Models.ECU;

namespace DealerDiagnosticSystem.Diagnostics
{
    /// <summary>
    /// COM visibility is what lets browser script reach the public methods through COM interop.
    /// </summary>
    [ComVisible(true)]
    public class HtmlInteropClass
    {

        /// <summary>
        /// showURL joins this prefix and the relative path by plain concatenation, so any separator
        /// between them must come from one of the two strings.
        /// </summary>
        private string _gdURL;
        /// <summary>
        /// Shared by the trouble-code query and the clear. Each resets it to "" when started and
        /// fills it from background work, so a poll returns whichever result was written last.
        /// </summary>
        private string dtcStatus;

        private WebBrowser _webBrowser;

        /// <summary>
        /// Holds only the most recently started worker thread; each start, stop or get call
        /// replaces it.
        /// </summary>
        private Thread thdDataItem;

        public HtmlInteropClass(WebBrowser webBrowser, string gdURL)
        {
            _webBrowser = webBrowser;
            _gdURL = gdURL;
        }

        public int getDeviceCommStatus()
        {
            return (int) App.TheTool.DeviceConnectionState;
        }

        public int getVehicleCommStatus()
        {
            return (int) App.TheTool.VehicleConnectionState;
        }

        /// <summary>
        /// Returns "OK" before the lookup runs. The answer reaches the page through
        /// troubleCodeStatusResponse, or later through getTroubleCodeStatusResponseValue. The code
        /// "any", in any letter case, asks whether any code is ACTIVE or INACTIVE.
        /// </summary>
        public string getTroubleCodeStatus(string pcode)
        {
            dtcStatus = "";
            
            string anyset = "";
            
            ThreadPool.QueueUserWorkItem((s) =>
            {
      
                // fetch TC
                string dtcstatus = null;
                
                // Codes from every ECU are copied under the lock and searched after it is
                // released; an ECU returning null adds nothing.
                List<TroubleCode> tcs = new List<TroubleCode>();
                lock (App.TheTool.ECUs)
                {
                    foreach (IECU ecu in App.TheTool.ECUs)
                    {
                        List<TroubleCode> list = ecu.GetTroubleCodes();
                        if (list != null)
                        {
                            tcs.AddRange(list);
                        }
                    }
                }

                
                foreach (TroubleCode items in tcs)
                {
                    // In "any" mode the first code whose status is exactly ACTIVE or INACTIVE
                    // wins. For statuses null then INACTIVE, the null one is skipped and the
                    // answer is INACTIVE.
                    if (pcode.ToLower().Equals("any"))
                    {
                        dtcstatus = items.GDStatusString;
                        if (dtcstatus != null && (dtcstatus.Equals("ACTIVE") || dtcstatus.Equals("INACTIVE")))
                        {
                            anyset = dtcstatus;

                            break;
                        }
                            
                    }
                    else if (items.CodeNumber.Equals(pcode))
                    {
                        dtcstatus = items.GDStatusString;
                        break;
                    }
                }

                if (pcode.ToLower().Equals("any"))
                {
                    if (!string.IsNullOrEmpty(anyset))
                    {
                        dtcstatus = anyset;
                    }
                    else
                    {
                        dtcstatus = "DTCNOTSET";
                    }
                    
                }
                else if (dtcstatus == null)
                {
                    dtcstatus = "DTCNOTSET";
                }
                // The field is written before the page callback so that a poll made in response to
                // the callback already sees the result.
                dtcStatus = dtcstatus;

                // InvokeScript has to run on the thread that owns the WebBrowser.
                // Dispatcher.Invoke blocks this pool thread until the script call returns, and any
                // script error is swallowed.
                App.TheMainWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
                {
                    try
                    {
                        _webBrowser.InvokeScript("troubleCodeStatusResponse", new Object[] {dtcstatus});
                    }
                    // ReSharper disable EmptyGeneralCatchClause
                    catch (Exception)
                    {
                    }
                }));

            });

            return "OK";
        }

        /// <summary>
        /// An empty string means the most recent query or clear has not finished yet.
        /// </summary>
        public string getTroubleCodeStatusResponseValue()
        {
            return dtcStatus;

        }

        /// <summary>
        /// Runs ClearTroubleCodes on every ECU in the background. An exception from one ECU ends
        /// the loop for the ECUs after it, and its message replaces "OK" as the result.
        /// </summary>
        public string clearTroubleCodes()
        {
            dtcStatus = "";

            ThreadPool.QueueUserWorkItem((state) =>
            {
                
                string message = null;
                try
                {
                    lock (App.TheTool.ECUs)
                    {
                        foreach (IECU ecu in App.TheTool.ECUs)
                        {
                            ecu.ClearTroubleCodes();
                        }
                    }
                    
                }
                catch (Exception ex)
                {
                    Logging.Log.ErrorException("Failed to clear trouble codes.", ex);

                    message = ex.Message;
                    
                }
            
                if (message != null)
                {
                    dtcStatus = message;
                }
                else
                {
                    dtcStatus = "OK";
                }

                App.TheMainWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
                {
                    try
                    {
                        _webBrowser.InvokeScript("clearTroubleCodesResponse", new Object[]{message ?? "OK"});
                    }
                    // ReSharper disable EmptyGeneralCatchClause
                    catch (Exception)
                    {
                    }
                }));
            });

            return "OK";

        }

        public string getClearTroubleCodesResponseValue()
        {
            return dtcStatus;
        }

        /// <summary>
        /// Each call opens a new separate window rather than reusing an existing one.
        /// </summary>
        public void showURL(string relativeurl)
        {
            GD_BrowserWindow ob = new GD_BrowserWindow();
            ob.SetContent(_gdURL + relativeurl);
            ob.Show();
            ob.Focus();
        }

        public void log(string msg)
        {
            Logging.Log.Debug(msg);
        }


        /// <summary>
        /// The work runs on a dedicated thread, which notifies the page through
        /// startDataItemResponse.
        /// </summary>
        public string startGetDataItem(int requestid, string tag)
        {
            string returnvalue = "OK";
            thdDataItem = new Thread(new ThreadStart(delegate { threadStartDataItem(requestid, tag); }));
            thdDataItem.Start();
            return returnvalue;
        }

        public string stopGetDataItem(int requestid, string tag)
        {
            string returnvalue = "OK";
            thdDataItem = new Thread(new ThreadStart(delegate { threadStopDataItem(requestid, tag); }));
            thdDataItem.Start();
            return returnvalue;
        }


        /// <summary>
        /// The result JSON from getDataItemValue reaches the page through dataItemResponse.
        /// </summary>
        public string getDataItem(int requestid, string tag)
        {
            string returnvalue = "OK";
            thdDataItem = new Thread(new ThreadStart(delegate { threadDataItem(requestid, tag); }));
            thdDataItem.Start();
            return returnvalue;
        }


        /// <summary>
        /// The page always gets "OK" once every ECU has been told to start updating.
        /// </summary>
        private void threadStartDataItem(int requestid, string tag)
        {
            lock (App.TheTool.ECUs)
            {
                foreach (IECU ecu in App.TheTool.ECUs)
                {
                    ecu.StartUpdatingDataItems();	
                }
            }

            App.TheMainWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
            {
                try
                {
                    _webBrowser.InvokeScript("startDataItemResponse", new Object[]{"OK"});
                    }
                // ReSharper disable EmptyGeneralCatchClause
                catch (Exception)
                {
                }
            }));
        }

        private void threadStopDataItem(int requestid, string tag)
        {
            lock (App.TheTool.ECUs)
            {
                foreach (IECU ecu in App.TheTool.ECUs)
                {
                    ecu.StopUpdatingDataItems();	
                }
            }

            App.TheMainWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
            {
                try
                {
                    _webBrowser.InvokeScript("stopDataItemResponse", new Object[]{"OK"});
                }
                // ReSharper disable EmptyGeneralCatchClause
                catch (Exception)
                {
                }
            }));
        }


        private void threadDataItem(int requestid, string tag)
        {

            // The whole lookup runs on the UI thread. The nested Dispatcher.Invoke calls in
            // getDataItemValue therefore run inline on that same thread.
            App.TheMainWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
            {
                string returnvalue = getDataItemValue(requestid, tag);
                
                try
                {
                    _webBrowser.InvokeScript("dataItemResponse", new Object[] { returnvalue });
                }
                // ReSharper disable EmptyGeneralCatchClause
                catch (Exception)
                {
                }
            }));
        }

        /// <summary>
        /// Looks the item up by tag when tag is non-empty, otherwise by Id, in every ECU in turn. A
        /// match in a later ECU overwrites values taken from an earlier one. A null tag throws
        /// inside the try, is logged, and leaves the defaults.
        /// </summary>
        public string getDataItemValue(int requestid, string tag = "")
        {
            string returnstr = "";

            string value = "--";
            string units = "";
            string desc = "";
            int intval = 0;

            lock (App.TheTool.ECUs)
            {
                foreach (IECU ecu in App.TheTool.ECUs)
                {
                    List<DataItemDescriptor> ecudataitems = ecu.DataItems;
                    if (ecudataitems != null)
                    {
                        // The list search and the item reads happen on the UI thread.
                        App.TheMainWindow.Dispatcher.Invoke(new Action(delegate
                        {
                            try
                            {
                                DataItemDescriptor item = null;

                                if (tag.Equals(""))
                                {
                                    item = ecudataitems.Find(delegate(DataItemDescriptor DDI) { return DDI.Id == requestid; });
                                }
                                else
                                {
                                    item = ecudataitems.Find(delegate(DataItemDescriptor DDI) { return DDI.NameTag == tag; });
                                }

                                if (item != null)
                                {
                                    units = UnitsConversion.ConvertedUnitString(item.Id, item.DefaultUnit);
                                    desc = item.Description;
                                    // Every item found here is marked Active.
                                    item.Active = true;
                                    if (item.Active == true)
                                    {
                                        // A disconnected ECU yields "--". A connected ECU with a
                                        // null Value leaves value as it was, either the default
                                        // "--" or a value from an earlier ECU.
                                        if (ecu.ECUState == ECUStateEnum.ecustateConnected)
                                        {
                                            if (item.Value != null)
                                            {
                                                if (item.Value.Equals("--"))
                                                {
                                                    value = "--";
                                                }
                                                else
                                                {
                                                    // The display value is unit-converted, but intval
                                                    // comes from the raw Value. A raw value that cannot
                                                    // be converted, such as the text 12.5, gives 0.
                                                    value = item.UnitsConvertedValueString();
                                                    try
                                                    {
                                                        intval = Convert.ToInt32(item.Value);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        intval = 0;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            value = "--";
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Logging.Log.Error("Exception in HtmlInteropClass.getDataItemValue updating data item, " + e.Message);
                            }
                        }));
                    }
                }
            }

            
            // Built by concatenation with every field quoted as a string. For requestid 7 with no
            // tag and no match this yields
            // {"requestid":"7","tag":"","value":"--","intval":"0","units":"","desc":""}.
            returnstr = "{\"requestid\":\"" + requestid +
                       "\",\"tag\":\"" + tag +
                       "\",\"value\":\"" + value +
                       "\",\"intval\":\"" + intval +
                       "\",\"units\":\"" + units +
                       "\",\"desc\":\"" + desc +
                       "\"}";

            return returnstr;

        }



        /// <summary>
        /// Runs on the caller's thread and sets Visibility directly, so it must be called on the
        /// WebBrowser's UI thread.
        /// </summary>
        public void cancel()
        {
            Logging.Log.Debug("javascript cancel");

            lock (App.TheTool.ECUs)
            {
                foreach (IECU ecu in App.TheTool.ECUs)
                {
                    ecu.StopUpdatingDataItems();
                }
            }

            _webBrowser.Visibility = Visibility.Hidden;

        }

    }
}
