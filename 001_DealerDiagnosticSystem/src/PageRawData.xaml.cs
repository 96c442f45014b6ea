/*
 * Shows live packet traffic from the connected tool and lets the user send a hand-built command
 * frame. Incoming packets reach tool_PacketReceived, which throttles them and stores the latest
 * packet and payload under a lock. A background thread started in the constructor checks every 10
 * ms and, once StartUpdate has enabled it, calls RefreshData to render that snapshot on the UI
 * thread. StopUpdate only pauses rendering; the thread keeps looping. buildpacket encodes the
 * typed address, command and data, and also records the destination and command that RefreshData
 * later uses to let replies past the filter and to collect matching responses.
 */
using System;
using System.Collections.ObjectModel;
using PRIVIVAN.DNL2.Core;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Tool = DealerDiagnosticSystem.Tool;
using mkLibrary.ThemeSelector;

namespace DealerDiagnosticSystem
{
    public partial class PageRawData : UserControl
    {
        #region Properties
        /// <summary>
        /// Backs the rolling list shown in lstCANPackets; RefreshData keeps it at no more than 11
        /// entries.
        /// </summary>
        public static readonly DependencyProperty PacketItemsProperty = DependencyProperty.Register(
            "PacketItems",
            typeof(ObservableCollection<SLPacketListBoxItem>), typeof(PageRawData), new UIPropertyMetadata(null)
            );

        private ObservableCollection<SLPacketListBoxItem> PacketItems
        {
            get { return (ObservableCollection<SLPacketListBoxItem>)GetValue(PacketItemsProperty); }
            set { SetValue(PacketItemsProperty, value); }
        }
        #endregion

        /// <summary>
        /// Cleared by the FREEZE button, so the packet handler stops storing new snapshots while
        /// the screen is held.
        /// </summary>
        bool addToListBox;

        /// <summary>
        /// Latest packet and payload handed from the packet handler to the capture thread; both are
        /// read and written only inside lock (this).
        /// </summary>
        private Byte[] _packet;
        private Byte[] _payload;
        /// <summary>
        /// Command byte from the last sent frame; RefreshData lists a packet as a reply when
        /// payload byte 6 or 7 equals this value plus 0x40.
        /// </summary>
        private Int32 _cancmd;
        /// <summary>
        /// Address typed as destination for the last sent frame; packets from it are shown even
        /// when the source filter would reject them. Starts at -1 so no address matches before a
        /// frame is sent.
        /// </summary>
        private Int32 _waitingfor;
        /// <summary>
        /// Counts received packets so that, unless a checkbox is set, only every 50th one is
        /// stored.
        /// </summary>
        private Int32 _tempiterator;

        /// <summary>
        /// Copies of the checkbox states, kept as plain fields so the packet handler can read them
        /// without touching the UI controls.
        /// </summary>
        private Boolean _chkShowAllPacketsIsChecked;
        private Boolean _chkFilterIsChecked;

        /// <summary>
        /// Set when a new snapshot is stored and cleared once RefreshData takes it, so each
        /// snapshot is rendered at most once.
        /// </summary>
        private Boolean _newpacketdata;

        private Thread _captureThread;
        private Boolean _captureThreadShouldRun;

        #region Initializers
        public PageRawData()
        {
            MkThemeSelector.SelectTheme(this);
            InitializeComponent();

            PacketItems = new ObservableCollection<SLPacketListBoxItem>();
            lstCANPackets.ItemsSource = PacketItems;

            addToListBox = true;
            btnStop.Content = "FREEZE";
            _waitingfor = -1;

            // The background thread keeps neither the process nor shutdown waiting; it starts at
            // once but does no work until StartUpdate sets the run flag.
            _captureThread = new Thread(CaptureData);
            _captureThread.Name = "PageRawData CaptureData";
            _captureThread.IsBackground = true;
            _captureThread.Start();
            _captureThreadShouldRun = false;
        }
        #endregion

        #region Update Management
        /// <summary>
        /// Fills the vehicle labels and ECU list, then enables the capture thread so snapshots
        /// start being rendered.
        /// </summary>
        public void StartUpdate()
        {
            var theString = App.TheTool.CurrentVehicleId.ToString();
            if ((App.TheTool.ConnectedVehicle != null) && (App.TheTool.ConnectedVehicle.MfgNum != null))
            {
                theString = theString + " " + App.TheTool.ConnectedVehicle.MfgNum;
            }
            lblVehicleId.Content = theString;
            lblVehicleDescription.Content = App.TheDataLayer.GetModelYearFromVehicleId(
                    App.TheTool.CurrentVehicleId,
                    Convert.ToInt32(SystemInfo.VehicleReleaseLevel())
                ) +
                " " +
                App.TheDataLayer.GetModelFromVehicleId(
                    App.TheTool.CurrentVehicleId,
                    Convert.ToInt32(SystemInfo.VehicleReleaseLevel())
                );

            lstECUs.Items.Clear();
            foreach (Models.ECU.IECU theECU in App.TheTool.ECUs)
            {
                if (theECU.Protocol != null)
                {
                    // The protocol text is added only when one is set, so ECUs without a protocol
                    // are listed by identifier and name alone.
                    lstECUs.Items.Add(theECU.ECUDBIdentifier.ToString() + " - " + theECU.ToString() + " -   " + ((object)theECU.Protocol).ToString());
                }
                else
                {
                    lstECUs.Items.Add(theECU.ECUDBIdentifier.ToString() + " - " + theECU.ToString());
                }
            }

            _captureThreadShouldRun = true;
        }

        public void StopUpdate()
        {
            _captureThreadShouldRun = false;
        }
        #endregion

        #region Event Handlers
        private void pageRawData_Initialized(object sender, EventArgs e)
        {
            // Subscribed once at initialization; the handler itself drops packets while the page
            // is not visible.
            App.TheTool.PacketReceived += tool_PacketReceived;
        }

        private void tool_PacketReceived(Object sender, PacketReceivedEventArgs e)
        {
            if (!this.IsVisible)
            {
                return;
            }

            Boolean RefreshNow = false;
            // The counter wraps at 50, so packet 1 is stored, packets 2 to 50 are skipped, packet
            // 51 is stored, and so on; either checkbox makes every packet count.
            _tempiterator %= 50;
            if (_tempiterator == 0)
            {
                RefreshNow = true;
            }
            _tempiterator++;

            if (_chkShowAllPacketsIsChecked || _chkFilterIsChecked)
            {
                RefreshNow = true;
            }
            try
            {
                if (addToListBox)
                {
                    if (RefreshNow)
                    {
                        // Only references are stored here; RefreshData clones the arrays before
                        // formatting.
                        lock (this)
                        {
                            _newpacketdata = true;
                            _packet = e.Data.Packet;
                            _payload = e.Data.Payload;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void CaptureData()
        {
            while (true)
            {
                lock (this)
                {
                    if (_captureThreadShouldRun && _newpacketdata)
                    {
                        RefreshData();
                    }
                }
                // A fresh event that is never signalled, so this works as a 10 ms pause between
                // polls.
                new AutoResetEvent(false).WaitOne(10);
            }
        }

        /// <summary>
        /// Called by the capture thread while it holds the lock; it marks the snapshot consumed,
        /// clones it, and does all formatting synchronously through the UI dispatcher.
        /// </summary>
        private void RefreshData()
        {
            if (_payload == null || _packet == null)
            {
                return;
            }
            _newpacketdata = false;

            Byte[] payload = _payload.Clone() as Byte[];
            Byte[] packet = _packet.Clone() as Byte[];

            Dispatcher.Invoke(new Action(() =>
            {
                Int32 i;

                StringBuilder sb = new StringBuilder();

                Int32 theSrc = 0;
                Int32 theFilter1 = 0;
                Int32 theFilter2 = 0;
                Int32 theFilter3 = 0;
                // Payloads shorter than two bytes carry no address, so the whole packet is shown
                // as hex instead.
                if (payload.Length < 2)
                {
                    txtLongPacket.Text = packet.ToHexString();
                    return;
                }

                if (payload.Length >= 2)
                {
                    // Rebuilds the address from eight bits in payload byte 0 and the top three
                    // bits of byte 1, the same layout buildpacket writes. Example: bytes 0x24,
                    // 0x60 give (0x24 << 3) | 3 = 0x123.
                    theSrc = (Int16)((payload[0] << 3) | (payload[1] >> 5 & 0x07));
                }

                try
                {
                    // Filter text that does not parse as hex is reset to "0" and treated as
                    // address 0.
                    theFilter1 = Convert.ToInt16(txtSourceFilter1.Text.ToString(), 16);
                }
                catch (Exception)
                {
                    txtSourceFilter1.Text = "0";
                    theFilter1 = 0;
                }
                try
                {
                    theFilter2 = Convert.ToInt16(txtSourceFilter2.Text.ToString(), 16);
                }
                catch (Exception)
                {
                    txtSourceFilter2.Text = "0";
                    theFilter2 = 0;
                }
                try
                {
                    theFilter3 = Convert.ToInt16(txtSourceFilter3.Text.ToString(), 16);
                }
                catch (Exception)
                {
                    txtSourceFilter3.Text = "0";
                    theFilter3 = 0;
                }
                txtId.Text = theSrc.ToString("X4");
                // With the filter on, a packet is dropped unless its source matches one of the
                // three filter addresses or the destination of the last sent frame.
                if (theSrc != _waitingfor)
                {
                    if (chkFilter.IsChecked == true)
                    {
                        if (theSrc != theFilter1 && theSrc != theFilter2 && theSrc != theFilter3)
                        {
                            return;
                        }
                    }
                }
                // Byte 1 of the packet is taken as its length: above 15 or below 12 the packet is
                // shown only as raw hex, and 12 to 15 is split into header, body and trailer.
                Int32 length = packet[1];
                if (length > 15)
                {
                    txtLongPacket.Text = packet.ToHexString();
                    return;
                }
                else if ((length > 11) && (length < 16))
                {
                    for (i = 0; i < 4; i++)
                    {
                        if (i < packet.Length)
                        {
                            sb.Append(packet[i].ToString("X2") + " ");
                        }
                    }
                    sb.ToString();
                    sb.Clear();

                    // The header spans index 4 up to length - 4; for length 12 that is indices 4
                    // to 7, and the body then runs from index 8 to three bytes before the end.
                    for (i = 4; i < (length - 8 + 4); i++)
                    {
                        if (i < packet.Length)
                        {
                            sb.Append(packet[i].ToString("X2") + " ");
                        }
                    }
                    String msgHdr = sb.ToString();
                    sb.Clear();

                    for (i = (length - 8 + 4); i < packet.Length; i++)
                    {
                        if (i < packet.Length - 2)
                        {
                            sb.Append(packet[i].ToString("X2") + " ");
                        }
                    }
                    String msgBody = sb.ToString();
                    sb.Clear();

                    // The final two bytes form the trailer, which is excluded from the body above.
                    for (i = packet.Length - 2; i < packet.Length; i++)
                    {
                        sb.Append(packet[i].ToString("X2") + " ");
                    }
                    sb.ToString();

                    // Removing one item before adding keeps the list at 11 entries once full.
                    if (PacketItems.Count > 10)
                    {
                        PacketItems.RemoveAt(0);
                    }

                    // The reply list is emptied in one step once it passes 100 items rather than
                    // trimmed.
                    if (lstReply.Items.Count > 100)
                    {
                        lstReply.Items.Clear();
                    }
                    // Reply detection needs at least 11 payload bytes. Example: after sending
                    // command 0x22, a payload with 0x62 at byte 6 or 7 is also added to lstReply.
                    if (payload.Length > 10)
                    {
                        if ((payload[6] == (_cancmd + 0x40)) || (payload[7] == (_cancmd + 0x40)))
                        {
                            var aReplyItem = new SLPacketListBoxItem();
                            aReplyItem.txtHeader.Text = msgHdr;
                            aReplyItem.txtBody.Text = msgBody;
                            aReplyItem.txtAddr.Text = txtId.Text.ToString();
                            aReplyItem.txtTime.Text = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                            lstReply.Items.Add(aReplyItem);
                        }
                    }

                    var aPacketItem = new SLPacketListBoxItem();
                    aPacketItem.txtHeader.Text = msgHdr;
                    aPacketItem.txtBody.Text = msgBody;
                    aPacketItem.txtAddr.Text = txtId.Text.ToString();
                    aPacketItem.txtTime.Text = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    PacketItems.Add(aPacketItem);
                }
                else
                {
                    txtLongPacket.Text = packet.ToHexString();
                }
            }));
        }
        #endregion

        #region Button Click Handlers
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            txtLongPacket.Text = "";
            txtService.Text = "";
            txtSource.Text = "";
            txtDestination.Text = "";
            txtSendData.Text = "";
            lstReply.Items.Clear();
            PacketItems.Clear();
        }

        /// <summary>
        /// Toggles between storing new snapshots (FREEZE shown) and holding the current display
        /// (THAW shown).
        /// </summary>
        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            if (addToListBox)
            {
                btnStop.Content = "THAW";
                addToListBox = false;
                return;
            }
            btnStop.Content = "FREEZE";
            addToListBox = true;
        }

        private void btnSendCmd_Click(object sender, RoutedEventArgs e)
        {
            Byte[] packet = buildpacket();
            if (packet != null)
            {
                // Nothing is sent when buildpacket returns null after an input error.
                App.TheTool.Device.Send(PRIVIVAN.DNL2.Core.Devices.SLDeviceCommand.SendCAN, 0, packet);
            }
        }

        private void btnReboot_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            txtLongPacket.Text = "";
            if (!App.TheTool.TryDeviceReboot())
            {
                txtLongPacket.Text = "Reboot command did not respond.";
            }
            return;
        }
        #endregion

        /// <summary>
        /// Builds a 13-byte frame: bytes 0 and 1 hold the source address, bytes 2 and 3 are zero,
        /// byte 4 is 8, byte 5 is the data count plus one, byte 6 is the command, and bytes 7 to 12
        /// hold data. Example: source 0x123, command 0x22 and data "10 01" give 24 60 00 00 08 03
        /// 22 10 01 00 00 00 00.
        /// </summary>
        private Byte[] buildpacket()
        {
            String[] thedata = txtSendData.Text.ToString().Split(' ');
            Byte[] thebuffer = new Byte[13];
            Int32 src = 0;
            try
            {
                // All three hex fields must parse or the frame is abandoned; destination and
                // command are stored here for RefreshData to match replies.
                src = Convert.ToInt16(txtSource.Text.ToString(), 16);
                _waitingfor = Convert.ToInt16(txtDestination.Text.ToString(), 16);
                _cancmd = (byte)Convert.ToInt16(txtService.Text.ToString(), 16);
            }
            catch (Exception)
            {
                txtLongPacket.Text = "Enter a source address and command.";
                return null;
            }

            thebuffer[0] = (byte)(src >> 3);
            thebuffer[1] = (byte)((src & 0x07) << 5);
            thebuffer[2] = 0;
            thebuffer[3] = 0;
            thebuffer[4] = 8;
            thebuffer[6] = (byte)_cancmd;
            Int32 j = 0;
            // Tokens that fail to parse, such as the empty strings left by repeated spaces, are
            // skipped without advancing j; only six bytes fit, and any later token throws inside
            // the try and is dropped.
            foreach (String s in thedata)
            {
                try
                {
                    Byte b = (byte)Convert.ToInt16(s, 16);
                    thebuffer[j + 7] = b;
                    j++;
                }
                catch (Exception)
                {
                    
                }
            }
            for (Int32 i = j + 7; i < 13; i++)
            {
                thebuffer[i] = 0;
            }
            // Counts the command byte plus the data bytes actually written, so two data bytes give
            // 3.
            thebuffer[5] = (byte)(j + 1);
            return thebuffer;
        }

        #region CheckBox Events
        private void chkShowAllPackets_Checked(object sender, RoutedEventArgs e)
        {
            _chkShowAllPacketsIsChecked = true;
            e.Handled = true;
        }

        private void chkShowAllPackets_Unchecked(object sender, RoutedEventArgs e)
        {
            _chkShowAllPacketsIsChecked = false;
            e.Handled = true;
        }

        private void chkFilter_Checked(object sender, RoutedEventArgs e)
        {
            _chkFilterIsChecked = true;
            e.Handled = true;
        }

        private void chkFilter_Unchecked(object sender, RoutedEventArgs e)
        {
            _chkFilterIsChecked = false;
            e.Handled = true;
        }

        private void TabItem_Click(object sender, RoutedEventArgs e)
        {
            return;
        }
        #endregion
    }
}
