/*
 * Code-behind for a setup page with tabs for device and PC information, connection and display
 * preferences, dealer contact details, sign-in and device firmware updates. Packets raised by the
 * shared App.TheTool object arrive in tool_PacketReceived on a non-UI thread and are copied onto
 * the screen through the Dispatcher. Opening the configuration tab clears the device labels and
 * queues a Boot command, whose replies refill them. Opening the preferences tab reads the endpoint
 * type, sets the radio buttons and then rebuilds the port list, which reconnects the tool. Saving
 * preferences writes the settings, then relaunches the program through a delayed shell command and
 * shuts the current instance down.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Management;
using mkLibrary.ThemeSelector;
using PRIVIVAN.DNL2.Core.Devices;
using PRIVIVAN.DNL2.Core.EndPoints;
using PRIVIVAN.DNL2.Core;
using DealerDiagnosticSystem.UI.Windows;
using Xceed.Wpf.Toolkit;

namespace DealerDiagnosticSystem
{
    using static DealerDiagnosticSystem.Logging;
    /// <summary>
    /// Interaction logic for PageSystemSetup.xaml
    /// </summary>
    public partial class PageSystemSetup : UserControl
    {
        /// <summary>
        /// True when the USB radio is the active connection. It makes btnSave_Click store device
        /// index 0 instead of the port combo's index.
        /// </summary>
        private bool _WinUSB = false;
        /// <summary>
        /// Latest packet from tool_PacketReceived, read back inside the lambdas that the handler
        /// dispatches to the UI thread.
        /// </summary>
        private byte[] _packet;
        /// <summary>
        /// Path of the file picked in btnUpdateModule_Click, which is handed to
        /// App.TheTool.DeviceUpdate.
        /// </summary>
        private string _updatefilename;

        /// <summary>
        /// Applies the theme, builds the XAML controls, preselects the language and units combos
        /// from the current culture and saved settings, and shows the module update button only
        /// above access level 1.
        /// </summary>
        public PageSystemSetup()
        {
            // The theme is selected before InitializeComponent, so it is in place while the XAML
            // controls are created.
            MkThemeSelector.SelectTheme(this);
            InitializeComponent();

            // Set current language from configuration
            var UICulture = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
            // Each item whose Tag equals the lowercased culture name is selected, so the last
            // match wins. With no match, the selection set in XAML is left as it is.
            foreach (ListBoxItem cboItem in cmbLanguage.Items)
            {
                if (cboItem.Tag.Equals(UICulture.ToLower()))
                {
                    cmbLanguage.SelectedItem = cboItem;
                }
            }
            // An empty string is the fallback when the Units setting is missing or null and the
            // empty catch below swallows the error. Then no item matches unless one has an empty
            // tag.
            var units = "";

            try
            {
                units = Properties.Settings.Default["Units"].ToString().ToLower();
            }
            catch
            {
            }

            // Tags are lowercased before comparing, so a stored value of "Metric" matches an item
            // tagged "metric".
            foreach (ListBoxItem cboItem in cmbUnits.Items)
            {
                if (cboItem.Tag.ToString().ToLower().Equals(units))
                {
                    cmbUnits.SelectedItem = cboItem;
                }
            }

            if (App.TheTool.AccessLevel > 1)
            {
                this.btnUpdateModule.Visibility = Visibility.Visible;       // Don't make this a setting in user preferences so that customers cannot set it to a higher access level than they are allowed
            }
            else
            {
                // Hidden, unlike Collapsed, still keeps the button's layout space.
                this.btnUpdateModule.Visibility = Visibility.Hidden;
            }            
        }

        /// <summary>
        /// Subscribes to the tool's packet and login events, then fills the dealer fields from
        /// stored system info when the dealer number label is still empty.
        /// </summary>
        private void pageSystemSetup_Initialized(object sender, EventArgs e)
        {
            // Every packet from the tool reaches tool_PacketReceived, which ignores packets while
            // the page is not visible.
            App.TheTool.PacketReceived += tool_PacketReceived;

            labelInvalidLogin.Visibility = Visibility.Hidden;
            App.TheTool.Authentication.OnUserLogin += Authentication_OnUserLogin;

                     
            // Get default dealer information when the program starts
            //
            if (lblDealerNumber.Content.Equals(""))
            {
                // Stays empty if StoredSysInfo or a key lookup throws. The fields then remain
                // editable, because only the text "true" locks them.
                var dealerInfoReadOnly = "";
                try
                {
                    // The same stored info is read again and written back by
                    // btnSaveDealerInfo_Click.
                    var systemInfo = SystemInfo.StoredSysInfo();

                    this.lblDealerNumber.Content = systemInfo["DealerNumber"];
                    this.lblDealerNumber2.Content = systemInfo["DealerNumber"];

                    this.txtDealerName.Text = systemInfo["DealerName"];
                    this.txtAddress1.Text = systemInfo["DealerAddress1"];
                    this.txtAddress2.Text = systemInfo["DealerAddress2"];
                    this.txtCity.Text = systemInfo["DealerCity"];
                    this.txtState.Text = systemInfo["DealerState"];
                    this.txtCountry.Text = systemInfo["DealerCountry"];
                    this.txtZip.Text = systemInfo["DealerZip"];
                    this.txtPhone.Text = systemInfo["DealerPhone"];
                    this.txtEmail.Text = systemInfo["DealerEmail"];

                    // The read-only flag is compared without case, so "True" and "TRUE" also lock
                    // the form.
                    dealerInfoReadOnly = systemInfo["DealerInfoReadOnly"];
                }
                catch (Exception ex)
                {
                    Log.DebugException("Error initializing PageSystemSetup", ex);
                }
                // Prevent editing when the dealer information is read-only
                if (dealerInfoReadOnly.ToString().ToLower().Equals("true"))
                {
                    // Disabling the save button together with every field keeps the read-only info
                    // from being changed through this page.
                    this.txtDealerName.IsEnabled = false; 
                    this.txtAddress1.IsEnabled = false;
                    this.txtAddress2.IsEnabled = false;
                    this.txtCity.IsEnabled = false;
                    this.txtState.IsEnabled = false;
                    this.txtCountry.IsEnabled = false;
                    this.txtZip.IsEnabled = false;
                    this.txtPhone.IsEnabled = false;
                    this.txtEmail.IsEnabled = false;
                    this.btnSaveDealerInfo.IsEnabled = false;
                }
                else
                {
                    // Focus goes to the first field only when the form is editable.
                    this.txtDealerName.Focus();
                }
            }
        }

        /// <summary>
        /// Called from the authentication component when a login attempt started by btnLogin_Click
        /// finishes. It hides the spinner and re-enables the login button.
        /// </summary>
        private void Authentication_OnUserLogin(object sender, EventArgs e)
        {
            // The event can arrive off the UI thread, so every control change is marshalled
            // through the Dispatcher.
            Dispatcher.Invoke(new Action(() =>
            {
                spinner.Visibility = Visibility.Hidden;
                btnLogin.IsEnabled = true;
                // EventArgs.Empty means success. Any other arguments object is reported as an
                // invalid login.
                if (e.Equals(EventArgs.Empty))
                {
                    var LoginSuccessfulStyle = (Style)FindResource("contentLabelStyle");
                    labelInvalidLogin.Style = LoginSuccessfulStyle;
                    labelInvalidLogin.Content = Properties.Resources.LoginSuccessful;
                    labelInvalidLogin.Visibility = Visibility.Visible;
                }
                else
                {
                    // The error style is looked up through FindResource, which throws if the key
                    // cannot be found in the resource scope.
                    var errorStyle = (Style)FindResource("errorLabelStyle");
                    labelInvalidLogin.Style = errorStyle;
                    labelInvalidLogin.Content = Properties.Resources.InvalidLogin;
                    labelInvalidLogin.Visibility = Visibility.Visible;
                }
            }));
        }

        /// <summary>
        /// Lets the Return key in the login fields act like the login button. The key is marked
        /// handled so no other handler acts on it as well.
        /// </summary>
        private void EnterClicked(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                btnLogin_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Decodes device packets and fills the device information labels. Reading starts at index
        /// 4, and two packet shapes are recognised: one with 0x70 at index 3, and one whose byte at
        /// index 1 is 0x1A (26) or more.
        /// </summary>
        private void tool_PacketReceived(object sender, PRIVIVAN.DNL2.Core.PacketReceivedEventArgs e)
        {
            // Packets are ignored while the page is not on screen, so the labels only change while
            // someone can see them.
            if (!IsVisible)
                return;            

            try
            {
                // Indexing a packet shorter than the offsets used below throws, and the catch at
                // the end shows that message in a message box.
                _packet = e.Data.Packet;   // Save off packet so we don't recreate it many times in below dispatching code

                // SysInfo layout read below: bytes 4 to 5 bootloader version, 6 to 9 serial
                // number, 10 to 11 hardware version, 12 to 21 manufacture date, 26 to 41 hardware
                // name, 42 application ID and 43 to 45 application version. Bytes 22 to 25 are not
                // read.
                if (e.Data.Packet[3] == 0x70)   // Get SysInfo Response
                {
                    // Load the labels in the foreground thread -- even read-only framework elements must
                    // be loaded in the foreground thread.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        //
                        // Bootloader Information
                        //
                        var bootloaderSWVersion = _packet[4] + "." + _packet[5];
                        // Each byte is printed in decimal, so bytes 2 and 7 display as "2.7".
                        this.lblDeviceBootloaderSoftwareVersion.Content = bootloaderSWVersion;

                        // The four bytes form a big-endian number. For example, bytes 0x00, 0x01,
                        // 0x02, 0x03 give 65536 + 512 + 3 = 66051.
                        var _deviceSerialNumber = (long)_packet[6] * 0x1000000 + (long)_packet[7] * 0x10000 + (long)_packet[8] * 0x100 + _packet[9];
                        this.lblDeviceHardwareSerialNumber.Content = _deviceSerialNumber.ToString();

                        //
                        // Hardware Information
                        //
                        var hwVersion = _packet[10] + "." + _packet[11];
                        // Uses the same decimal "major.minor" form as the bootloader version.
                        this.lblDeviceHardwareVersion.Content = hwVersion;

                        // Fixed-width ASCII field of 10 bytes. Any padding bytes stay in the
                        // decoded string because nothing is trimmed.
                        byte[] mfgDate = new byte[10];
                        Array.Copy(_packet, 12, mfgDate, 0, 10);
                        this.lblDeviceHardwareManufactureDate.Content = System.Text.Encoding.ASCII.GetString(mfgDate);

                        // Fixed-width 16-byte ASCII name, decoded without trimming, the same way
                        // as the date.
                        byte[] hwName = new byte[16];
                        Array.Copy(_packet, 26, hwName, 0, 16);
                        this.lblDeviceHardwareName.Content = System.Text.Encoding.ASCII.GetString(hwName);

                        //
                        // Application Information
                        //                            
                        var deviceApplicationID = _packet[42].ToString();
                        // The application ID is a single byte shown as a decimal number.
                        this.lblDeviceApplicationID.Content = deviceApplicationID;

                        // Three bytes all at 255 read as "255.255.255" and are shown as the
                        // localized None text instead of a version.
                        var deviceApplicationVersion = _packet[43] + "." + _packet[44] + "." + _packet[45];
                        if(deviceApplicationVersion.Equals("255.255.255"))
                        {
                            deviceApplicationVersion = Properties.Resources.None;
                        }
                        this.lblDeviceApplicationVersion.Content = deviceApplicationVersion;

                        // After we get sys info, get the rest of the description
                        System.Threading.ThreadPool.QueueUserWorkItem(state =>
                        {
                            // This runs on a pool thread, so the 250 ms pause before ReportInf
                            // does not block the UI thread that is running this lambda.
                            try
                            {
                                // A failed send is only logged, so the build date and part number
                                // labels stay empty.
                                System.Threading.Thread.Sleep(250);
                                App.TheTool.ReportInf();
                            }
                            catch (Exception ex)
                            {
                                DealerDiagnosticSystem.Logging.Log.ErrorException("Failed to send ReportInf.", ex);
                            }
                        });
                    }));
                }
                else if (_packet[1] >= 0x1A)        // The response is large because it contains info on the loader
                {
                    // Load the labels in the foreground thread -- even read-only framework elements must
                    // be loaded in the foreground thread.
                    this.Dispatcher.Invoke(new Action(() =>
                    {                        
                        //
                        // Application Information
                        //
                        byte[] AppBuildDate = new byte[10];
                        // In the larger response, bytes 4 to 13 hold the ASCII build date and
                        // bytes 14 to 29 the ASCII customer part number. Both are decoded without
                        // trimming.
                        Array.Copy(_packet, 4, AppBuildDate, 0, 10);
                        this.lblDeviceApplicationBuildDate.Content = System.Text.Encoding.ASCII.GetString(AppBuildDate);

                        byte[] AppCustPN = new byte[16];
                        Array.Copy(_packet, 14, AppCustPN, 0, 16);
                        this.lblDeviceApplicationCustomerPN.Content = System.Text.Encoding.ASCII.GetString(AppCustPN);
                    }));
                }
            }
            catch (Exception exc)
            {
                System.Windows.MessageBox.Show(exc.Message);
            }
        }

        /// <summary>
        /// Stores language, connection and units preferences, saves them, and then restarts the
        /// application through a hidden shell command.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // This will even work when specific culture strings are used such as "es-MX" 
            // because it's only trying to return the 2 letter language code.
            var culture = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
            // The selected item's Tag becomes the UICulture setting. Nothing is stored if no
            // language item is selected, because the cast result is null and reading Tag throws.
            var uicombo = (ListBoxItem)this.cmbLanguage.SelectedItem;
            Properties.Settings.Default["UICulture"] = uicombo.Tag;

            // Store endpoint type
            if(_WinUSB)
            {
                // USB always uses index 0, which matches the selectedIndex that PopulateCOMPort
                // uses in USB mode.
                Properties.Settings.Default["DefaultDeviceIndex"] = 0;     // Win USB device index is 0
            }
            else
            {
                // With nothing selected in the port combo, SelectedIndex is -1, and that value is
                // stored.
                Properties.Settings.Default["DefaultDeviceIndex"] = this.cmbCOMPort.SelectedIndex;
            }

            // Store the selected units of measurement
            var unitscombo = (ListBoxItem)this.cmbUnits.SelectedItem;
            Properties.Settings.Default["Units"] = unitscombo.Tag;

            // Save writes the settings to disk before the relaunch is queued, so the new process
            // can read them when it starts.
            Properties.Settings.Default.Save();

            // Update any controls that are controlled by changed settings.
            // For instance, if the UI culture changed, we need to update the
            // title bar because it shows dealer numbers.
            App.TheMainWindow.ChangedSettings();


            // The ping sends four echo requests about a second apart, which delays the relaunch by
            // roughly three seconds. The && starts the executable again only after ping exits with
            // a zero code. The path is quoted so paths with spaces work.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                //We give the pings batch command many parameters or else the command works each time but results in non-zero exit codes
                Arguments = "/C ping 127.0.0.1 -n 4 && \"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\"",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                FileName = "cmd.exe"
            });
            // Shuts down this instance right away while the hidden shell waits to start the new
            // one.
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Runs when a tab in the setup tab control is clicked and refreshes that tab's contents.
        /// The sender check skips the same routed event when it bubbles up from child controls.
        /// </summary>
        private void TabItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is TabControl)
            {
                // The tab name is looked up with tcSystemSetup's selected index in the sender's
                // item list.
                string name = ((sender as TabControl).Items[this.tcSystemSetup.SelectedIndex] as TabItem).Name;

                if (name == "tabSystemConfig")
                {
                    // The PC software version and registration GUID are read again every time the
                    // configuration tab is opened. The GUID is shown in upper case.
                    this.lblPCSoftwareVersion.Content = SystemInfo.SoftwareVersionInstalled();                    
                    this.lblRegGUID.Content = SystemInfo.SoftwareRegistrationGUID().ToUpper();

                    // Retrieve info about device
                    populateDeviceInfo();
                }
                // The endpoint type saved in the configuration chooses the radios. A name
                // containing "DM" (for example ACDMEndPoint, which radUSB_Checked stores) selects
                // USB, and one containing "Serial" selects serial. With neither, both radios stay
                // unchecked and the port label is hidden.
                if (name == "tabPreferences")
                {
                    // A new configuration object is built each time the tab opens, with null
                    // passed to its constructor.
                    var currentSettings = new DealerDiagnosticSystemConfiguration(null);

                    if(currentSettings.EndPointType.ToString().Contains("DM"))
                    {
                        this._WinUSB = true;
                        this.lblComPort.Content = Properties.Resources.USBPort;
                        this.radUSB.IsChecked = true;
                    }
                    else
                    {
                        this._WinUSB = false;
                        this.radUSB.IsChecked = false;
                    }

                    // For a USB endpoint this else branch hides the port label. PopulateCOMPort
                    // then shows it again because radUSB is checked.
                    if(currentSettings.EndPointType.ToString().Contains("Serial"))
                    {
                        this._WinUSB = false;
                        this.lblComPort.Visibility = Visibility.Visible;
                        this.lblComPort.Content = Properties.Resources.COMPORT;
                        // Checking radSerial when it was not already checked raises
                        // radSerial_Checked, which also calls PopulateCOMPort, so the list can be
                        // rebuilt twice.
                        this.radSerial.IsChecked = true;
                    }
                    else
                    {
                        this.lblComPort.Visibility = Visibility.Hidden;
                        this.radSerial.IsChecked = false;
                    }

                    

                    // Set radio above before calling this method which depends on radio button settings
                    this.PopulateCOMPort();

                    // This will even work when specific culture strings are used such as "es-MX" 
                    // because it's only trying to return the 2 letter language code.
                    var culture = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();

                    // Index 0 is selected first, so a culture with no matching tag falls back to
                    // the first item.
                    cmbLanguage.SelectedIndex = 0;      // The default culture
                    foreach (ListBoxItem cboItem in cmbLanguage.Items)    // Loop through our items and look for match with 2 letter code
                    {
                        if (cboItem.Tag.Equals(culture.ToLower()))
                        {
                            cmbLanguage.SelectedItem = cboItem;
                        }
                    }
                    var units = "";

                    try
                    {
                        units = Properties.Settings.Default["Units"].ToString().ToLower();
                    }
                    catch
                    {
                    }

                    foreach (ListBoxItem cboItem in cmbUnits.Items)
                    {
                        if (cboItem.Tag.ToString().ToLower().Equals(units))
                        {
                            cmbUnits.SelectedItem = cboItem;
                        }
                    }
                }                

                // Only clicks that come from a TabControl are marked handled.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Disconnects the tool, fills the port combo with the devices found, selects the stored
        /// index, and then asks the tool to reconnect.
        /// </summary>
        private void PopulateCOMPort ()
        {
            // The tool is disconnected before the scan. If GetComLinkDevices throws, the method
            // returns early and the tool stays disconnected.
            App.TheTool.Disconnect();
            // save off selected index so we can make sure we reset to this later, also
            // default to "None" (Index 0)
            int selectedIndex;

            //
            // Get active COM devices
            //
            if (radUSB.IsChecked == true)
            {
                // USB mode always selects the first device found.
                _WinUSB = true;
                selectedIndex = 0;
                this.lblComPort.Content = Properties.Resources.USBPort;
                this.lblComPort.Visibility = Visibility.Visible;
            }
            else
            {
                _WinUSB = false;
                // Serial mode reuses the saved DefaultDeviceIndex, for example 2 selects the third
                // port listed.
                selectedIndex = Properties.Settings.Default.DefaultDeviceIndex;
                this.lblComPort.Content = Properties.Resources.COMPORT;
            }

            List<EndPointInfo> foundDevices = null;
            try
            {
                foundDevices = App.TheTool.GetComLinkDevices();
            }
            catch (Exception exc)
            {
                // NoDevices tells the main window that nothing was found, and the old combo
                // contents are left in place.
                Log.DebugException("Error in TabItem_Click() calling App.TheTool.GetComLinkDevices(). ", exc);
                App.TheMainWindow.NoDevices();
                return;
            }
            
            int currentIndex = 0;
            // -1 means nothing is selected. It stays -1 when the stored index is not below the
            // number of devices found, for example index 3 with only 2 ports.
            int selected = -1;

            // Display COM ports in list
            this.cmbCOMPort.Items.Clear();
            // The combo stays disabled while it is being filled and is enabled below only when at
            // least one device was added.
            this.cmbCOMPort.IsEnabled = false;
            foreach (var device in foundDevices)
            {
                // Create a new PRIVIVAN list box item
                var lbi = new PRIVIVANListBoxItem();
                lbi.txtItem.Text = device.ConnectionString;

                this.cmbCOMPort.Items.Add(lbi);

                // If this is the one they selected before, set the index so we'll select it
                if (currentIndex == selectedIndex)
                {
                    // Only the entry whose position equals the stored index is selected. Device
                    // names are not compared.
                    selected = currentIndex;
                }

                currentIndex++;
            }

            // Select the one they had selected before
            this.cmbCOMPort.SelectedIndex = selected;

            // An empty list keeps the combo disabled, so there is nothing to pick.
            if (this.cmbCOMPort.Items.Count > 0)
            {
                this.cmbCOMPort.IsEnabled = true;
            }
            else
            {
                this.cmbCOMPort.IsEnabled = false;
            }

            // Attempt to connect
            App.TheTool.TryToConnect();
        }

        /*
         * Message is handled to avoid allowing user to scroll through
         * available connections
         * */
        private void cmbCOMPort_Click(object sender, RoutedEventArgs e)
        {
            // Marking the event handled stops it from bubbling any further.
            e.Handled = true;
        }

        private void cmbLanguage_Click(object sender, SelectionChangedEventArgs e)
        {
            // This will even work when specific culture strings are used such as "es-MX" 
            // because it's only trying to return the 2 letter language code.
            var culture = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
            // Stores the new culture in the settings without saving them. It is written to disk
            // only when btnSave_Click later calls Save.
            var uicombo = (ListBoxItem)this.cmbLanguage.SelectedItem;
            Properties.Settings.Default["UICulture"] = uicombo.Tag;
            e.Handled = true;
        }

        private void cmbUnits_Click(object sender, RoutedEventArgs e)
        {
            // Saves the units choice at once, passes it to the data layer and asks the main window
            // to refresh.
            int i = cmbUnits.SelectedIndex;
            // A SelectedIndex of -1 makes GetItemAt throw, so this assumes an item is selected.
            ListBoxItem selectedItem = (ListBoxItem)(cmbUnits.Items.GetItemAt(i));

            Properties.Settings.Default["Units"] = selectedItem.Tag;
            Properties.Settings.Default.Save();
            // The data layer receives the tag as text, so values shown after this use the new
            // units without a restart.
            App.TheDataLayer.Units = selectedItem.Tag.ToString();

            // Update any controls that are controlled by changed settings.
            // For instance, if the UI culture changed, we need to update the
            // title bar because it shows dealer numbers.
            App.TheMainWindow.ChangedSettings();

            e.Handled = true;
        }

        

        #region Device Information
        /// <summary>
        /// Clears the device information labels and sends a boot command
        /// to the device from a background thread
        /// </summary>
        private void populateDeviceInfo()
        {
            // Clear old values until we get new ones from the device;
            this.lblDeviceBootloaderSoftwareVersion.Content = "";
            // The labels are cleared first, so values from an earlier device are not mixed with
            // new replies as they arrive.
            this.lblDeviceApplicationVersion.Content = "";

            this.lblDeviceHardwareSerialNumber.Content = "";
            this.lblDeviceHardwareVersion.Content = "";
            this.lblDeviceHardwareName.Content = "";
            this.lblDeviceHardwareManufactureDate.Content = "";

            this.lblDeviceApplicationID.Content = "";
            this.lblDeviceApplicationBuildDate.Content = "";
            this.lblDeviceApplicationCustomerPN.Content = "";

            // The Boot command is sent from a pool thread, so the 300 ms wait does not block the
            // UI thread.
            System.Threading.ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    // The event is never signalled, so WaitOne simply returns after its 300 ms
                    // timeout and works as a delay.
                    var waitEvent = new AutoResetEvent(false);
                    waitEvent.WaitOne(300);

                    // Boot is sent with an empty payload. The labels are filled again only when
                    // replies reach tool_PacketReceived while the page is visible.
                    App.TheTool.Device.Send(SLDeviceCommand.Boot, 0, new byte[] { });
                }
                catch (Exception ex)
                {
                    DealerDiagnosticSystem.Logging.Log.ErrorException("Failed to send Boot.", ex);
                }
            });
        }
        #endregion

        #region Dealer Preferences
        /// <summary>
        /// Clears the status text as soon as any dealer field changes, so an old validation or save
        /// message does not stay on screen.
        /// </summary>
        private void OnFormFieldUpdated(object sender, RoutedEventArgs e)
        {
            this.tbStatus.Text = "";
        }

        private void btnSaveDealerInfo_Click(object sender, RoutedEventArgs e)
        {
            if (this.txtDealerName.Text.Length < 3)
            {
                this.tbStatus.Text = Properties.Resources.MustEnterDealerName;
                e.Handled = true;
                return;
            }

            if (this.txtAddress1.Text.Length < 3)
            {
                this.tbStatus.Text = Properties.Resources.MustEnterDealerAddress;
                e.Handled = true;
                return;
            }

            if (this.txtCity.Text.Length < 3)
            {
                this.tbStatus.Text = Properties.Resources.MustEnterDealerCity;
                e.Handled = true;
                return;
            }

            if (this.txtState.Text.Length < 1)
            {
                this.tbStatus.Text = Properties.Resources.MustEnterDealerState;
                e.Handled = true;
                return;
            }

            if (this.txtZip.Text.Length < 1)
            {
                this.tbStatus.Text = Properties.Resources.MustEnterDealerZip;
                e.Handled = true;
                return;
            }

            if (this.txtPhone.Text.Length < 1)
            {
                this.tbStatus.Text = Properties.Resources.MustEnterDealerPhone;
                e.Handled = true;
                return;
            }

            if (this.txtEmail.Text.Length < 1)
            {
                this.tbStatus.Text = Properties.Resources.MustEnterDealerEmail;
                e.Handled = true;
                return;
            }

            this.tbStatus.Text = "";

            // The stored info is read again and only the dealer fields are overwritten, so entries
            // not set here, such as DealerNumber, keep the values read from storage.
            var saveSystemInfo = SystemInfo.StoredSysInfo();
            saveSystemInfo["DealerName"] = this.txtDealerName.Text.ToString().Trim();
            saveSystemInfo["DealerAddress1"] = this.txtAddress1.Text.ToString().Trim();
            saveSystemInfo["DealerAddress2"] = this.txtAddress2.Text.ToString().Trim();
            saveSystemInfo["DealerCity"] = this.txtCity.Text.ToString().Trim();
            saveSystemInfo["DealerState"] = this.txtState.Text.ToString().Trim();
            saveSystemInfo["DealerCountry"] = this.txtCountry.Text.ToString().Trim();
            saveSystemInfo["DealerZip"] = this.txtZip.Text.ToString().Trim();
            saveSystemInfo["DealerPhone"] = this.txtPhone.Text.ToString().Trim();
            saveSystemInfo["DealerEmail"] = this.txtEmail.Text.ToString().Trim();

            // Values are trimmed before saving, but the length checks above use the untrimmed
            // text.
            SystemInfo.UpdateSystemInfo(saveSystemInfo);

            this.tbStatus.Text = Properties.Resources.DealerSettingsSaved;
            e.Handled = true;
        }
        #endregion

        #region Device Update
        /// <summary>
        /// Lets the user pick a program or firmware file and starts a device update. Progress is
        /// reported back through updateFirmwareProgress.
        /// </summary>
        private void btnUpdateModule_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog();

            // Set filter for file extension and default directory
            dlg.DefaultExt = ".spf";
            // Each filter is a pair of a display label and a pattern separated by "|". The last
            // pair lets any file be chosen.
            dlg.Filter = "PRIVIVAN Device Program Files (.spf)|*.spf|Firmware Image (.bin)|*.bin|All|*.*";
            dlg.RestoreDirectory = true;

            // Display OpenFileDialog by calling ShowDialog method 
            Nullable<bool> result = dlg.ShowDialog();

            // Start the update with the selected file
            if (result == true)
            {
                // The main window is disabled for the whole update. Only the terminal statuses in
                // updateFirmwareProgress enable it again.
                App.TheMainWindow.IsEnabled = false;
                _updatefilename = dlg.FileName;
                this.pgUpdateModule.Maximum = 100;
                this.pgUpdateModule.Value = 0;
                this.pgUpdateModule.Visibility = Visibility.Visible;
                // Progress is shown as a percentage, which is why the bar's maximum is 100.
                App.TheTool.DeviceUpdate(_updatefilename, updateFirmwareProgress);

            }
        }

        /// <summary>
        /// Receives update progress from the tool and applies it on the UI thread. Each of the four
        /// terminal statuses hides the bar and re-enables the main window.
        /// </summary>
        private void updateFirmwareProgress(Object sender, UpdateFirmwareProgressArgs e)
        {
            // Dispatcher.Invoke runs the lambda on the UI thread, so the progress bar and message
            // boxes can be used safely.
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Update the progress bar
                this.pgUpdateModule.Value = e.PercentComplete;

                // Close down when the operation is complete
                switch (e.Status)
                {
                    case UpdateFirmwareProgressArgs.UpdateStatus.Successful:
                        // This sleep runs on the UI thread, so the window stays frozen for 250 ms
                        // before the bar is hidden and the device info is requested again.
                        System.Threading.Thread.Sleep(250);
                        this.pgUpdateModule.Visibility = Visibility.Hidden;
                        App.TheMainWindow.IsEnabled = true;
                        populateDeviceInfo();
                        break;
                    // Each failure status gets its own message so the user can tell at which stage
                    // the update stopped.
                    case UpdateFirmwareProgressArgs.UpdateStatus.FailedInit:
                        this.pgUpdateModule.Visibility = Visibility.Hidden;
                        App.TheMainWindow.IsEnabled = true;
                        PRIVIVANMessageBox.Show("Failed to initialize loader.", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);                        
                        break;
                    case UpdateFirmwareProgressArgs.UpdateStatus.FailedWrite:
                        this.pgUpdateModule.Visibility = Visibility.Hidden;
                        App.TheMainWindow.IsEnabled = true;
                        PRIVIVANMessageBox.Show("Flash write failed.", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                        break;
                    case UpdateFirmwareProgressArgs.UpdateStatus.FailedComplete:
                        this.pgUpdateModule.Visibility = Visibility.Hidden;
                        App.TheMainWindow.IsEnabled = true;
                        PRIVIVANMessageBox.Show("Could not complete reflash.", PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                        break;
                    // Any other status only moves the progress bar, and the main window stays
                    // disabled.
                    default:
                        break;
                }
            }));
        }
        #endregion

        /// <summary>
        /// When serial is chosen, stores the serial endpoint's assembly-qualified type name in the
        /// settings and rebuilds the port list. The setting is written to disk only when Save is
        /// called later.
        /// </summary>
        private void radSerial_Checked(object sender, RoutedEventArgs e)
        {
            if(radSerial.IsChecked == true)
            {
                Properties.Settings.Default["DeviceType"] = "PRIVIVAN.DNL2.Core.EndPoints.SerialEndPoint, PRIVIVAN.DNL2.Core";
                PopulateCOMPort();
            } 

            e.Handled = true;
        }

        /// <summary>
        /// Stores the USB endpoint type name but does not rebuild the port list, unlike
        /// radSerial_Checked.
        /// </summary>
        private void radUSB_Checked(object sender, RoutedEventArgs e)
        {
            if (radUSB.IsChecked == true)
            {
                Properties.Settings.Default["DeviceType"] = "PRIVIVAN.DNL2.Core.EndPoints.ACDMEndPoint, PRIVIVAN.DNL2.Core";
            }

            e.Handled = true;
        }

        /// <summary>
        /// Starts a login with the entered credentials. The result comes back later through
        /// Authentication_OnUserLogin.
        /// </summary>
        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If Login throws, the lines that show the spinner and disable the button are
                // skipped.
                Tool.Instance.Authentication.Login(textboxUsername.Text, passboxPassword.Password);
                labelInvalidLogin.Visibility = Visibility.Hidden;
                // The spinner stays visible and the button stays disabled until
                // Authentication_OnUserLogin resets them.
                spinner.Visibility = Visibility.Visible;
                btnLogin.IsEnabled = false;
            }
            catch (Authentication.AuthenticationException ae)
            {
                // The invalid-login label is shown with the error style, but its text is not set
                // here, so it keeps whatever content it last had.
                var errorStyle = (Style)FindResource("errorLabelStyle");
                labelInvalidLogin.Style = errorStyle;
                labelInvalidLogin.Visibility = Visibility.Visible;
                Log.ErrorException("Invalid user name or password.", ae);
            }
            catch (Exception ex)
            {
                PRIVIVANMessageBox.Show("Server Error - " + ex.Message, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok);
                Log.ErrorException("Server error.", ex);
            }
        }

    }
}
