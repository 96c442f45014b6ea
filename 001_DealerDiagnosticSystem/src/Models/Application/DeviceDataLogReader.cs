/*
 * Reads a device's trip log over the tool connection and exports it as raw page dumps, per-trip
 * CSV files of CAN frames, or per-trip CLG files of decoded data-item values. GetTripList turns
 * the trip index page into page ranges, and each export then streams those pages through a byte
 * queue that rebuilds 20-byte packets, even where a packet crosses a page boundary. Exports run on
 * BackgroundWorker threads and switch the tool to Command log mode first. Progress reaches the
 * caller's handler from the worker thread, and handler exceptions are swallowed so a failing
 * callback cannot stop an export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.ComponentModel;
using DealerDiagnosticSystem.Models.ECU;
using System.Reflection;



namespace DealerDiagnosticSystem.Models.Application
{
    /// <summary>
    /// Holds no state of its own; every operation goes through App.TheTool, and CLG decoding also
    /// goes through App.TheDataLayer.
    /// </summary>
    public class DeviceDataLogReader
    {
        /// <summary>
        /// CSV is accepted only by SaveAllTrips and CLG by both SaveTrip and SaveAllTrips; neither
        /// accepts RAW, which throws NotSupportedException, so raw output goes through DumpRaw.
        /// </summary>
        public enum OutputFormat
        {
            CSV,
            RAW,
            CLG
        }

        public void ConfigForLogging()
        {
            App.TheTool.SetLogMode(Tool.LogMode.Logging);
        }

        public void ConfigForReporting()
        {
            App.TheTool.SetLogMode(Tool.LogMode.Reporting);
        }

        public void EraseAllTrips()
        {
            App.TheTool.EraseLogPages(0);
        }

        /// <summary>
        /// Builds the trip list from the index page at 0x100, which holds 4-byte little-endian
        /// end-page numbers. Trips are contiguous from page 0x2000: end words 0x2010, 0x2020, 0
        /// give trips (start 0x2000, length 17) and (start 0x2011, length 16). Returns null only
        /// when the device gives no reply, and an empty list when the first word is zero.
        /// </summary>
        public List<TripInfo> GetTripList()
        {
            List<TripInfo> TripInfo = new List<TripInfo>();
            byte[] LogPages = App.TheTool.ReadLogPages(0x100, 1);
            if (LogPages == null)
            {
                App.Log.Error("DeviceDataLogReader: GetTripList() failed. No response from Device.");
                return null;
            }
            int StartPage = 0x2000;
            // Steps one 32-bit word at a time; the bound leaves the page's final word unread.
            for (int i = 0; i < LogPages.Length - 4; i += 4)
            {
                int EndPage = (LogPages[i] | (LogPages[i + 1] << 8) | (LogPages[i + 2] << 16) | (LogPages[i + 3] << 24));
                // A zero word marks the end of the used index entries.
                if (EndPage == 0)
                    break;
                TripInfo.Add(new TripInfo(StartPage, EndPage - StartPage + 1));
                // The next trip begins on the page after this one's inclusive end page.
                StartPage = EndPage + 1;
            }
            return TripInfo;
        }


        /// <summary>
        /// Returns at once for CLG and writes the file in the background; the handler is called
        /// from the worker thread, with UserState set to {1, 1}.
        /// </summary>
        public void SaveTrip(TripInfo trip, OutputFormat format, string filename, ProgressChangedEventHandler handler)
        {
            if (format == OutputFormat.CLG)
            {
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += new DoWorkEventHandler((o, doWorkArgs) =>
                    {
                       SaveTripCLG(trip, filename, handler);
                    });
                worker.RunWorkerAsync();
            }
            else
            {
                throw new NotSupportedException("Output format " + format.ToString() + " not supported.");
            }
        }

        /// <summary>
        /// Each branch starts its own background worker and returns before any file is written.
        /// </summary>
        public void SaveAllTrips(OutputFormat format, string filename, ProgressChangedEventHandler handler)
        {
            switch (format)
            {
                case OutputFormat.CSV:
                    SaveAllTripsCSV(filename, handler);
                    break;
                case OutputFormat.CLG:
                    SaveAllTripsCLG(filename, handler);
                    break;
                default:
                    throw new NotSupportedException("Output format " + format.ToString() + " not supported.");
            }
        }

        /// <summary>
        /// Copies pages 0 to numPages-1 byte for byte into one file, with no trip parsing. Progress
        /// fires every 10 pages, e.g. numPages 50 gives 20, 40, 60, 80, 100, then a final 100.
        /// </summary>
        public void DumpRaw(int numPages, string filename, ProgressChangedEventHandler handler)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler((o, args) =>
                {
                    // The tool is put in Command mode before page reads, as every export here
                    // does.
                    App.TheTool.SetLogMode(Tool.LogMode.Command);
                    FileStream fs = new FileStream(filename, FileMode.Create);
                    int n = 0;
                    for (int i = 0; i < numPages; i++)
                    {                        
                        byte[] pageData = App.TheTool.ReadLogPages((uint)(i), 1);                        
                        fs.Write(pageData, 0, pageData.Length);
                        n++;
                        // The empty catch also absorbs the NullReferenceException raised when
                        // handler is null.
                        try
                        {
                            if ((n % 10) == 0)
                                handler(this, new ProgressChangedEventArgs(n * 100 / numPages, null));
                        }
                        catch{}
                    }
                    try 
                    {
                        handler(this, new ProgressChangedEventArgs(100, null));
                    }
                    catch { }
                    fs.Close();
                });
            worker.ProgressChanged += new ProgressChangedEventHandler((o, args) =>
                {
                    if (handler != null)
                        handler(o, args);
                });
            worker.RunWorkerAsync();
        }

        public void InitializeFilesystem()
        {
            App.TheTool.InitLogFilesystem();
        }

        /// <summary>
        /// Treats the log filesystem as set up when page 0 begins with the eight ASCII bytes
        /// "TRIPLOGS"; a missing reply counts as not set up.
        /// </summary>
        private bool logFsInitialized()
        {
            byte[] pg = App.TheTool.ReadLogPages(0x0, 1);
            if (pg != null && Encoding.ASCII.GetString(pg, 0, 8) == "TRIPLOGS")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes CAN frames as CSV, starting a new numbered file whenever a trip-start packet
        /// appears. Output names add "_N" before the extension, so "log.csv" becomes "log_1.csv",
        /// "log_2.csv" and so on.
        /// </summary>
        private void SaveAllTripsCSV(string filename, ProgressChangedEventHandler handler)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler((o, args) =>
                {
                    string dir = Path.GetDirectoryName(filename);
                    // Path parts are split so the trip number can go between the name and the
                    // extension.
                    string baseFilename = dir + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(filename);
                    string fileExtension = Path.GetExtension(filename);
                    App.TheTool.SetLogMode(Tool.LogMode.Command);
                    // GetTripList also calls the tool, so it runs here on the worker thread after
                    // the mode switch.
                    List<TripInfo> info = GetTripList();
                    if (info == null)
                    {
                        App.Log.Info("DeviceDataLogReader: Trip List is Empty.");
                        return ;
                    }
                    int tripNum = 1;
                    // The first file is opened before any packet is read, so it exists even when
                    // no trip-start packet comes before the data.
                    StreamWriter file = new StreamWriter(baseFilename + "_" + tripNum.ToString() + fileExtension);
                    file.WriteLine("Timestamp, Bus, CAN ID, DLC, D0, D1, D2, D3, D4, D5, D6, D7");

                    // The queue keeps leftover bytes between pages, so a packet split across two
                    // pages is rebuilt once the next page is appended.
                    Queue<byte> PktQueue = new Queue<byte>(532);
                    int numPages = 0;
                    int n = 0;
                    foreach (TripInfo t in info)
                    {
                        // The total page count across trips is the denominator for the progress
                        // percentage.
                        numPages += t.Length;
                    }
                    foreach (TripInfo t in info)
                    {
                        for (int page = t.StartPage; page < t.StartPage + t.Length; page++)                                                                
                        {
                            byte[] logPage = App.TheTool.ReadLogPages((uint)page, 1);
                            foreach (byte i in logPage)
                            {
                                PktQueue.Enqueue(i);
                            }

                            byte[] m = new byte[20];
                            // Leftover bytes under 20 wait for the next page; bytes left after the
                            // final page are dropped.
                            while (PktQueue.Count >= 20)
                            {
                                for (int j = 0; j < m.Length; j++)
                                {
                                    m[j] = PktQueue.Dequeue();
                                }
                                // A 20-byte block without the 0xb5 0x0d header is thrown away
                                // whole, with no attempt to resync on a shifted offset.
                                if (m[0] == 0xb5 && m[1] == 0x0d)
                                {
                                    CAN_DataFrame pkt = new CAN_DataFrame();
                                    // Bytes 2 to 5 are a little-endian timestamp that is written
                                    // divided by 1000, so 12345 prints as 12.345.
                                    pkt.Timestamp = (UInt32)(m[2] | (Int32)(m[3] << 8)
                                                        | (Int32)(m[4] << 16) | (Int32)(m[5] << 24));
                                    // Flag byte 6 selects the packet kind: 0x01 opens the next
                                    // trip file, 0x02 writes an end-of-trip row, and any other
                                    // value is a CAN frame.
                                    if (m[6] == 0x01)
                                    {
                                        tripNum++;
                                        file.Close();
                                        file = new StreamWriter(baseFilename + "_" + tripNum.ToString() + fileExtension);
                                        file.WriteLine("Timestamp, Bus, CAN ID, DLC, D0, D1, D2, D3, D4, D5, D6, D7");
                                        // The start-of-trip packet itself writes no row.
                                        continue;
                                    }
                                    else if (m[6] == 0x02)
                                    {
                                        file.WriteLine(((float)pkt.Timestamp / 1000f).ToString() + ",, END OF TRIP");
                                    }
                                    else 
                                    {
                                        // The low bit of the flags gives bus 1 or 2, so flags 0x00
                                        // gives bus 1 and 0x03 gives bus 2.
                                        byte db = (byte)((m[6] & 0x01) + 0x01);
                                        pkt.ID = (UInt32)(m[7] | (Int32)(m[8] << 8)
                                                            | (Int32)(m[9] << 16) | (Int32)(m[10] << 24));
                                        pkt.FM = m[11];
                                        pkt.CD = new byte[]{m[12],m[13],m[14],m[15],m[16],m[17],m[18],m[19]};
                                        string cd = "";
                                        foreach (byte i in pkt.CD)
                                        {
                                            cd = cd + i.ToString() + ", ";
                                        }
                                        // Only the low nibble of byte 11 is written, as the DLC
                                        // column. All eight data bytes are always written,
                                        // whatever the DLC, and each row ends with a trailing ",
                                        // ".
                                        file.WriteLine(((float)pkt.Timestamp / 1000f).ToString() + ", " + db.ToString() + ", " + pkt.ID.ToString() + ", " + (pkt.FM & 0x0F).ToString() + ", " + cd);
                                    }
                                }
                            }

                            // Progress counts pages across all trips, e.g. 200 total pages reports
                            // 5% after page 10.
                            n++;
                            try
                            {
                                if ((n % 10) == 0)
                                    handler(this, new ProgressChangedEventArgs(n * 100 / numPages, null));
                            }
                            catch { }
                        }                        
                    }
                    try
                    {
                        handler(this, new ProgressChangedEventArgs(100, null));
                    }
                    catch { }                    
                    file.Close();
                });

            worker.ProgressChanged += new ProgressChangedEventHandler((o, args) =>
            {
                if (handler != null)
                    handler(o, args);
            });
            worker.RunWorkerAsync();
        }    

        /// <summary>
        /// Writes one CLG file per trip, named with "-N" before the extension, by running
        /// SaveTripCLG for each trip in turn on a single worker.
        /// </summary>
        private void SaveAllTripsCLG(string filename, ProgressChangedEventHandler handler)
        {
            string dir = Path.GetDirectoryName(filename);
            string baseFilename = dir + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(filename);
            string fileExtension = Path.GetExtension(filename);
            List<TripInfo> info = null;
            int tripNum = 1;

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler((o, doWorkArgs) =>
            {
                App.TheTool.SetLogMode(Tool.LogMode.Command);
                info = GetTripList();
                if (info == null)
                {
                    App.Log.Info("DeviceDataLogReader: Trip List is Empty.");
                    return;
                }
                foreach (TripInfo t in info)
                {
                    // Calls run one after another on this worker, so trip files are written in
                    // index order.
                    SaveTripCLG(t, baseFilename + "-" + tripNum.ToString() + fileExtension, (sender, args) =>
                        {
                            // The wrapper replaces UserState with {trip number, trip count}.
                            // Because the inner save calls it synchronously, the captured tripNum
                            // still holds the current trip's number when it runs.
                            ProgressChangedEventArgs ang = new ProgressChangedEventArgs(args.ProgressPercentage, new int[] { tripNum, info.Count });
                            if (handler != null)
                                handler(o, ang);
                        });
                    tripNum++;
                }                
            });
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Decodes one trip's CAN frames into data-item values and writes one row per value. All
        /// rows go to a temp file first, because the header lists every data-item Id seen, which is
        /// known only once the whole trip has been read.
        /// </summary>
        private void SaveTripCLG(TripInfo t, string filename, ProgressChangedEventHandler handler)
        {                       
            // Keyed by data-item Id; holds the first descriptor seen for each Id and, from it, the
            // latest value and converted text used for the end-of-trip snapshot.
            Dictionary<int, DataItemBase> dataItems = new Dictionary<int, DataItemBase>();
            // CAN IDs with no data items in the data layer, printed once the file is written.
            List<int> unknownIds = new List<int>();
            Queue<byte> PktQueue = new Queue<byte>(532);
            // Rows are buffered in a temp file, to be copied under the header once the Id set is
            // complete.
            string tempFile = System.IO.Path.GetTempFileName();
            StreamWriter file = new StreamWriter(tempFile, false);
            App.TheTool.SetLogMode(Tool.LogMode.Command);

            int totPagesInTrip = t.Length;
            int numPg = 0;

            for (int page = t.StartPage; page < t.StartPage + t.Length; page++)
            {
                byte[] logPage = App.TheTool.ReadLogPages((uint)page, 1);
                foreach (byte i in logPage)
                {
                    PktQueue.Enqueue(i);
                }
                byte[] m = new byte[20];  
                while (PktQueue.Count >= 20)
                {
                    for (int j = 0; j < m.Length; j++)
                    {
                        m[j] = PktQueue.Dequeue();
                    }
                    if (m[0] == 0xb5 && m[1] == 0x0d)
                    {
                        CAN_DataFrame pkt = new CAN_DataFrame();
                        pkt.Timestamp = (UInt32)(m[2] | (Int32)(m[3] << 8)
                                            | (Int32)(m[4] << 16) | (Int32)(m[5] << 24));
                        byte flags = m[6];
                        // An end-of-trip packet writes the last known value of each item seen so
                        // far, stamped with this packet's timestamp.
                        if (flags == 0x02)
                        {
                            foreach (int id in dataItems.Keys)
                            {
                                file.WriteLine(pkt.Timestamp.ToString() + "," + dataItems[id].Id + "," + dataItems[id].Value + "," + dataItems[id].DefaultUnit);
                            }
                            // This break leaves only the packet loop for the current page; bytes
                            // still queued are decoded once the next page is appended.
                            break;
                        }
                        pkt.ID = (UInt32)(m[7] | (Int32)(m[8] << 8)
                                            | (Int32)(m[9] << 16) | (Int32)(m[10] << 24));
                        pkt.FM = m[11];
                        pkt.CD = new byte[]{m[12],m[13],m[14],m[15],m[16],m[17],m[18],m[19]};
                        // Gets every descriptor row mapped to this CAN ID; a null result marks the
                        // ID as unknown.
                        List<object[]> dataItems_bpni = App.TheDataLayer.GetDataItems((int)pkt.ID);
                        if (dataItems_bpni != null)
                        {                                                      
                            // Built afresh for each frame so that two descriptors over the same
                            // bit field of one frame give only one row.
                            Dictionary<string,DataItemDescriptor> duplicateCheck = new Dictionary<string,DataItemDescriptor>();
                            foreach (object[] item in dataItems_bpni)
                            {                                
                                DataItemDescriptor dItem = GetDataItem(item);
                                if (dItem.Broadcast == false)
                                    continue;
                                // The duplicate key joins byte offset, size, bit offset and bit
                                // size, e.g. "2-2-0-16".
                                string id = dItem.ByteOffset.ToString() + "-" + dItem.Size.ToString() + "-" + dItem.BitOffset.ToString() + "-" + dItem.BitSize.ToString();
                                if (duplicateCheck.ContainsKey(id))
                                    continue;
                                else
                                    duplicateCheck.Add(id, dItem);                                
                                // Only the first descriptor for an Id is stored; later frames
                                // update its Value and DefaultUnit.
                                if (!dataItems.ContainsKey((int)dItem.Id))                                
                                    dataItems.Add((int)dItem.Id, dItem);                                                                                                
                                dItem.RawBytes = pkt.CD;

                                // The conversion routine is looked up by name on DataItemDisplayAs
                                // and run through reflection, so the DisplayAsFunction text must
                                // match a public method name there.
                                Type cls = Type.GetType("DealerDiagnosticSystem.Models.ECU.DataItemDisplayAs");
                                object obj = Activator.CreateInstance(cls);
                                MethodInfo method;
                                switch (dItem.DisplayAsFunction)
                                {
                                    // Enum conversions are decoded as plain linear values with
                                    // multiplier 1 and offset 0, so the raw number is logged, not
                                    // the enum text.
                                    case "EnumConvertValue":
                                        dItem.Multiplier = 1;
                                        dItem.Offset = 0;
                                        method = cls.GetMethod("LinearConvertValue");
                                        break;
                                    case "EnumConvertBitValue":
                                        dItem.Multiplier = 1;
                                        dItem.Offset = 0;
                                        method = cls.GetMethod("LinearConvertBitValue");
                                        break;
                                    default:
                                        method = cls.GetMethod(dItem.DisplayAsFunction);
                                        break;
                                }
                                // An unknown function name falls back to GetDataItemValue.
                                if (method == null)
                                    method = cls.GetMethod("GetDataItemValue");
                                // The called routine is handed the descriptor and its RawBytes;
                                // the code then reads dItem.Value as the result.
                                method.Invoke(obj, new object[] { null, dItem, false });
                                string outEntry = "";
                                List<object[]> units = App.TheDataLayer.DataItemsMapToUnits(dItem.Id);

                                #region Convert to Metric
                                // When a unit mapping exists, the value is converted from the
                                // first mapping's source unit to its target unit and formatted
                                // with the item's format string; otherwise the last column stays
                                // empty.
                                if (units.Count > 0)
                                {
                                    decimal value;
                                    try
                                    {
                                        value = Decimal.Parse(dItem.Value);
                                        value = App.TheDataLayer.UnitConvert(value, units[0][1].ToString(), units[0][2].ToString());
                                    }
                                    catch
                                    {
                                        // A value that will not parse as a decimal, or a failed
                                        // conversion, is written as 0, not skipped.
                                        value = 0;
                                    }
                                    outEntry = value.ToString(dItem.DefaultFormatString);
                                }
                                #endregion

                                file.WriteLine(pkt.Timestamp.ToString() + "," + dItem.Id + "," + dItem.Value + "," + outEntry);
                                // DefaultUnit on the stored descriptor is reused to hold the
                                // converted text that the end-of-trip snapshot writes.
                                dataItems[dItem.Id].Value = dItem.Value;
                                dataItems[dItem.Id].DefaultUnit = outEntry; 
                            }
                            duplicateCheck = null;
                        }
                        else
                        {
                            if (!unknownIds.Contains((int)pkt.ID))
                                unknownIds.Add((int)pkt.ID);
                        }

                    }
                }
                numPg++;
                try
                {
                    // Periodic progress stops before 100, so the only 100 report comes after the
                    // final file has been written.
                    if ((numPg % 10) == 0 && numPg < totPagesInTrip)
                        handler(this, new ProgressChangedEventArgs(numPg * 100 / totPagesInTrip, new int[] { 1, 1 }));
                }
                catch { }
            }
            file.Close();
            // The final file is the header line of item Ids, each followed by ", ", and then the
            // whole temp file.
            file = new StreamWriter(filename, false);
            string idHeader = "";
            foreach (int id in dataItems.Keys)
            {
                idHeader = idHeader + id.ToString() + ", ";
            }
            file.WriteLine(idHeader);
            file.Write(File.ReadAllText(tempFile));
            file.Close();
            if (handler != null)
                handler(this, new ProgressChangedEventArgs(100, new int[] { 1, 1}));
            string badIDs = "";
            foreach (int id in unknownIds)
            {
                // Unknown IDs are printed in hexadecimal with at least two digits.
                badIDs += id.ToString("X2") + ", ";
            }
            Console.WriteLine("DeviceDataLogReader: Unknown CAN IDs " + badIDs);

        }

        /// <summary>
        /// Maps one data-layer row, by column position, into a descriptor; columns 3 and 13 are not
        /// read. A numeric field that fails to parse is left as 0 by TryParse.
        /// </summary>
        private DataItemDescriptor GetDataItem(object[] item)
        {
            if (item == null)
                return null;
            DataItemDescriptor dataItem = new DataItemDescriptor();
            dataItem.NameTag = item[2].ToString();
            // An empty display name falls back to the name tag in column 2.
            dataItem.Name = item[0].ToString().Length == 0? item[2].ToString() :  item[0].ToString();
            int temp = 0;
            Int32.TryParse(item[1].ToString(), out temp);
            dataItem.Id = temp;
            temp = 0;
            Int32.TryParse(item[4].ToString(), out temp);
            dataItem.Address = temp;
            temp = 0;
            Int32.TryParse(item[5].ToString(), out temp);
            dataItem.ByteOffset = temp;
            temp = 0;
            Int32.TryParse(item[6].ToString(), out temp);
            dataItem.Size = temp;
            double temp2 = 0;
            Double.TryParse(item[7].ToString(), out temp2);
            dataItem.Multiplier = temp2;
            temp2 = 0;
            Double.TryParse(item[8].ToString(), out temp2);
            dataItem.Offset = temp2;
            dataItem.DefaultUnit = item[9].ToString();
            dataItem.DefaultFormatString = item[10].ToString();
            dataItem.DisplayAsFunction = item[11].ToString();
            temp = 0;
            Int32.TryParse(item[12].ToString(), out temp);
            dataItem.AccessLevel = temp;
            temp2 = 0;
            Double.TryParse(item[14].ToString(), out temp2);
            dataItem.MaxValue = temp2;
            temp2 = 0;
            Double.TryParse(item[15].ToString(), out temp2);
            dataItem.MinValue = temp2;
            temp = 0;
            Int32.TryParse(item[16].ToString(), out temp);
            // The flag fields are true only when the column parses to exactly 1.
            dataItem.CheckBounds = temp == 1 ? true : false;
            temp = 0;
            Int32.TryParse(item[17].ToString(), out temp);
            dataItem.BigEndian = temp == 1 ? true : false;
            temp = 0;
            Int32.TryParse(item[18].ToString(), out temp);
            dataItem.BitOffset = temp;
            temp = 0;
            Int32.TryParse(item[19].ToString(), out temp);
            dataItem.BitSize = temp;
            temp = 0;
            Int32.TryParse(item[20].ToString(), out temp);
            dataItem.Broadcast = temp == 1 ? true : false;

            // Enum entries are loaded by the parsed Id, so a row whose Id fails to parse looks up
            // Id 0.
            dataItem.EnumItems = App.TheDataLayer.GetAllEnums(dataItem.Id);
            return dataItem;
        }
    }
}
