/*
 * Reads and rewrites a comma-separated data log laid out as an optional comment block between two
 * delimiter lines, an optional "<display>" line of ids, a header line of data item ids, then one
 * "milliseconds,id,value[,english]" line per sample. The constructor loads all lines and parses
 * the samples with setDataLogItems. HeaderLineNumber and DisplayItemsLineNumber find the sections
 * by rescanning _alllines on each call. Setting Comments or DisplayItems, and AddMarker or
 * RemoveMarker through Comments, rewrite the whole file, then reload and re-parse it. SaveCropped
 * writes a filtered copy to another file, and DataLogItem holds one parsed sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace DealerDiagnosticSystem
{
    class DataLogFile
    {
        /// <summary>
        /// Must match a whole line exactly. The first occurrence opens the comment block and the
        /// second closes it.
        /// </summary>
        private const string COMMENTS_DELIM = "+++++++++++++++++++++++++++++++++++";

        private string _filename;
        private string[] _alllines;
        private DataLogItem[] _datalogitems;
        /// <summary>
        /// Bounds of the sample times in ticks (milliseconds × 10000). With no samples they stay at
        /// long.MinValue and long.MaxValue.
        /// </summary>
        private long _maxticks;
        private long _minticks;

        public long MinTicks { get { return _minticks; } }
        public long MaxTicks { get { return _maxticks; } }

        public string Comments
        {
            // Returns the lines between the first and second delimiter, each followed by "\n", or
            // "" when the file has no delimiter. An empty file throws IndexOutOfRangeException
            // because _alllines[0] is read before any length check.
            get
            {
                string c = "";
                bool done = false;
                bool incomments = false;
                int n = 0;
                while (done == false)
                {
                    string s = _alllines[n];
                    if (incomments)
                    {
                        if (s.Equals(COMMENTS_DELIM))
                        {
                            done = true;
                        }
                        else
                        {
                            c = c + _alllines[n] + "\n";
                        }
                    }
                    else
                    {
                        if (s.Equals(COMMENTS_DELIM))
                            incomments = true;
                    }
                    n++;
                    if (n >= _alllines.Length)
                        done = true;
                }
                return c;
            }
            // Rebuilds the file as delimiter, the given lines, delimiter, the existing display
            // line (or a bare "<display>"), then everything from the header line on. Positions
            // come from the old lines, taken before the write. Carriage returns are stripped and
            // empty lines dropped.
            set
            {
                string[] strs = value.Split(new char[] { '\n' });

                int h = HeaderLineNumber();
                int d = DisplayItemsLineNumber();
                List<string> clist = new List<string>();
                clist.Add(COMMENTS_DELIM);
                foreach (string s in strs)
                {
                    string s2 = s.Replace("\n", String.Empty);
                    s2 = s.Replace("\r", String.Empty);
                    if (s2.Length > 0)
                        clist.Add(s2);
                }
                clist.Add(COMMENTS_DELIM);
                if (d >= 0)
                    clist.Add(_alllines[d]);
                else
                    clist.Add("<display>");
                bool done = false;
                int n = h;
                while (done == false)
                {
                    if (n < _alllines.Length)
                    {
                        clist.Add(_alllines[n++]);
                    }
                    else
                    {
                        done = true;
                    }
                }
                File.WriteAllLines(_filename, clist);
                // Reloading and re-parsing keeps _alllines, the tick bounds and DataLogItems in
                // step with what was just written.
                _alllines = File.ReadAllLines(_filename);
                setDataLogItems();
            }
        }

        public int[] DisplayItems
        {
            // Reads the line right after the closing delimiter and, if it starts with "<display>",
            // takes the text after those 9 characters as comma-separated ids. Non-numeric entries
            // and ids of 0 or less are skipped, so "<display>3,0,x,7" gives [3, 7]. No comment
            // block or no display line gives an empty array.
            get
            {
                string d = "";
                bool done = false;
                bool incomments = false;
                int n = 0;
                while (done == false)
                {
                    string s = _alllines[n];
                    if (incomments)
                    {
                        if (s.Equals(COMMENTS_DELIM))
                        {
                            done = true;
                            n++;
                            if (_alllines[n].StartsWith("<display>"))
                                d = _alllines[n].Substring(9);
                        }
                    }
                    else
                    {
                        if (s.Equals(COMMENTS_DELIM))
                            incomments = true;
                    }
                    n++;
                    if (n >= _alllines.Length)
                        done = true;
                }
                List<int> itms = new List<int>();
                if (d.Length > 0)
                {
                    string[] strs = d.Split(new char[] { ',' });
                    foreach (string str in strs)
                    {
                        try
                        {
                            int i = Convert.ToInt32(str);
                            if (i > 0)
                                itms.Add(i);
                        }
                        catch
                        {
                        }
                    }
                }

                return itms.ToArray();
            }
            // Keeps the current comments, header and samples and replaces only the display line,
            // so [4, 9] is written as "<display>4,9". An empty array writes a bare "<display>",
            // which reads back as no ids. Comments is read before _alllines changes, so it
            // reflects the file as it was.
            set
            {
                int[] display_ids = value;
                string[] strs = Comments.Split(new char[] { '\n' });

                int h = HeaderLineNumber();
                int d = DisplayItemsLineNumber();
                List<string> clist = new List<string>();
                clist.Add(COMMENTS_DELIM);
                foreach (string s in strs)
                {
                    string s2 = s.Replace("\n", String.Empty);
                    if (s2.Length > 0)
                        clist.Add(s2);
                }
                clist.Add(COMMENTS_DELIM);
                string d2 = "<display>";
                if (display_ids.Length > 0)
                {
                    foreach (int dt_id in display_ids)
                    {
                        try
                        {
                            d2 = d2 + dt_id + ",";
                        }
                        catch
                        {
                        }
                    }
                    d2 = d2.TrimEnd(new char[] { ',' });
                }
                clist.Add(d2);
                bool done = false;
                int n = h;
                while (done == false)
                {
                    if (n < _alllines.Length)
                    {
                        clist.Add(_alllines[n++]);
                    }
                    else
                    {
                        done = true;
                    }
                }
                  
                File.WriteAllLines(_filename, clist);
                _alllines = File.ReadAllLines(_filename);
                setDataLogItems();
            }
        }

        public int DataLogLength
        {
            get
            {
                // Counts the header line plus every line after it, so the result is one more than
                // the number of samples.
                return _alllines.Length - HeaderLineNumber();
            }
        }
        public DataLogItem[] DataLogItems
        {
            get
            {
                return _datalogitems;
            }
        }

        public List<int> DataItemIds
        {
            get
            {
                // The header line lists the logged data item ids. Each is looked up in the data
                // layer and filtered on element 12 of the returned record, and ids that fail to
                // convert or look up are logged and left out.
                string[] tmp = _alllines[HeaderLineNumber()].Split(new char[] { ',' });
                List<int> fixedlist = new List<int>();
                foreach (string str in tmp)
                {
                    try
                    {
                        int id = Convert.ToInt32(str);
                        int englishonly = Convert.ToInt32((((Object[])App.TheDataLayer.GetDataItem(id))[12]));
                        // With the "engineering" feature locked, only items whose element-12 value
                        // is below 3 are kept; otherwise the limit is below 4.
                        if (FeatureLock.IsLocked("engineering"))
                        {
                            if (englishonly < 3)
                                fixedlist.Add(Convert.ToInt32(str));
                        }
                        else
                        {
                            if (englishonly < 4)
                                fixedlist.Add(Convert.ToInt32(str));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Log.DebugException("DataItemIds " + str, ex);
                    }
                }
                return fixedlist;
            }
        }

        private void setDataLogItems()
        {
            // Every line after the header is treated as a sample, so a trailing blank line fails
            // to parse and throws.
            int length = _alllines.Length - HeaderLineNumber() - 1;
            if (Properties.Settings.Default["Units"].ToString().ToLower() != null)
                _maxticks = long.MinValue;

            // Reset so that a re-parse after a rewrite does not keep the previous minimum.
            _minticks = long.MaxValue;
            _datalogitems = new DataLogItem[length];
            int hln = HeaderLineNumber();
            for (int i = 0; i < length; i++)
            {
                try
                {
                    string[] parts = _alllines[hln + 1 + i].Split(new char[] { ',' });
                    // Milliseconds become 100 ns ticks, so 1500 ms gives 15,000,000, the same unit
                    // as SaveCropped's bounds.
                    long t = Int32.Parse(parts[0]) * 10000L;
                    if (t > _maxticks)
                        _maxticks = t;
                    if (t < _minticks)
                        _minticks = t;
                    // When the fourth column is missing or empty, the raw value is used as the
                    // english value as well.
                    if (parts.Length > 3)
                    {
                        if (parts[3].Equals(string.Empty))
                        {
                            _datalogitems[i] = new DataLogItem(Int32.Parse(parts[0]), Int32.Parse(parts[1]),
                                    parts[2], parts[2]);
                        }
                        else
                        {
                            _datalogitems[i] = new DataLogItem(Int32.Parse(parts[0]), Int32.Parse(parts[1]), parts[2], parts[3]);
                        }
                    }
                    else
                    {
                        _datalogitems[i] = new DataLogItem(Int32.Parse(parts[0]), Int32.Parse(parts[1]),
                                    parts[2], parts[2]);
                    }
                }
                catch (Exception ex)
                {
                    // Any bad sample line aborts the whole parse. The zero-based line index is put
                    // in the message and the original exception type is lost.
                    throw new Exception("Line " + (hln + 1 + i) + " :: " + ex.Message);
                }

            }
        }

        /// <summary>
        /// Exceptions from reading or parsing propagate, so a malformed file yields no object.
        /// </summary>
        public DataLogFile(string filename)
        {
            _filename = filename;
            _alllines = File.ReadAllLines(_filename);
            Logging.Log.Debug("Read file _alllines length=" + _alllines.Length);
            _maxticks = long.MinValue;
            _minticks = long.MaxValue;
            setDataLogItems();
        }
        /// <summary>
        /// start_time and end_time are ticks (milliseconds × 10000) and are inclusive for samples.
        /// A sample is kept only if its id is in data_item_ids. The copy gets the comment block,
        /// the existing display line, a header rebuilt from data_item_ids and the kept samples with
        /// all four columns.
        /// </summary>
        public void SaveCropped(int[] data_item_ids, long start_time, long end_time, string filename)
        {
            List<DataLogItem> loglist = new List<DataLogItem>();
            foreach (DataLogItem item in _datalogitems)
            {
                long ticks = item.Milliseconds * 10000L;
                if ((ticks >= start_time) && (ticks <= end_time))
                {
                    foreach (int dt in data_item_ids)
                    {
                        if (item.DataItemId == dt)
                        {
                            loglist.Add(item);
                            break;
                        }
                    }
                }
            }
            List<string> lines = new List<string>();
            string[] comments_parts = Comments.Split(new char[] { '\n' });
            // Split always returns at least one element, so the delimiters are written even when
            // there are no comments.
            if (comments_parts.Length > 0)
            {
                lines.Add(COMMENTS_DELIM);
                foreach (string ss in comments_parts)
                {
                    // A marker "[HH:mm:ss.fff]text" is parsed as a time of day on 1/1/0001, so its
                    // Ticks equal that time in ticks; "[00:00:01.500]" gives 15,000,000. Markers
                    // are kept only strictly inside the range, while unparsable markers and other
                    // lines are always kept.
                    if (ss.StartsWith("["))
                    {
                        try
                        {
                            string[] sss = ss.Split(new char[] { ']' });
                            string tm = sss[0].TrimStart(new char[] { '[' });
                            tm = "1/1/0001 " + tm;
                            var t = DateTime.ParseExact(tm, "d/M/yyyy HH:mm:ss.fff", global::System.Globalization.CultureInfo.InvariantCulture);
                            var text_slot = sss[1];
                            double ticks = t.Ticks;

                            if ((ticks > start_time) && (ticks < end_time))
                            {
                               lines.Add(ss);
                            }
                        }
                        catch
                        {
                            lines.Add(ss);
                        }
                    }
                    else
                    {
                        lines.Add(ss);
                    }
                }
                lines.Add(COMMENTS_DELIM);
            }
            int cropped_dlist_line = DisplayItemsLineNumber();
            if (cropped_dlist_line >= 0)
                lines.Add(_alllines[cropped_dlist_line]);
            string dl = "";
            foreach (int a in data_item_ids)
            {
                dl = dl + a + ",";
            }
            dl = dl.TrimEnd(new char[] { ',' });

            // The new header lists exactly the requested ids in the given order, whether or not
            // any sample for them was kept.
            lines.Add(dl);

            foreach (DataLogItem dli in loglist)
            {
                string li = dli.Milliseconds + "," + dli.DataItemId + "," + dli.DataValue + "," + dli.EnglishValue;
                lines.Add(li);
            }
            File.WriteAllLines(filename, lines);
        }

        /// <summary>
        /// Builds "[location]notes", with newlines in notes turned into spaces so it stays one
        /// comment line. It replaces every comment line starting with "[location]", or is appended
        /// if none does. Empty lines are dropped and the result is written back through Comments,
        /// which rewrites the file.
        /// </summary>
        public void AddMarker(string location, string notes)
        {
            string notes2 = notes.Replace('\n', ' ');
            string newmarker = "[" + location + "]" + notes2;
            List<string> lines = new List<string>();
            string[] comments_parts = Comments.Split(new char[] { '\n' });
            if (comments_parts.Length > 0)
            {
                bool madereplacement = false;
                foreach (string s in comments_parts)
                {
                    if (s.StartsWith("[" + location + "]"))
                    {
                        madereplacement = true;
                        lines.Add(newmarker);
                    }
                    else
                    {
                        lines.Add(s);
                    }
                }
                if (!madereplacement)
                    lines.Add(newmarker);
            }
            string com = "";
            foreach (string s in lines)
            {
                if (s.Length > 0)
                    com = com + s + "\n";
            }
            Comments = com;
        }
        /// <summary>
        /// Drops every comment line starting with "[location]" and writes the rest back through
        /// Comments. An unmatched location still rewrites the file.
        /// </summary>
        public void RemoveMarker(string location)
        {
            List<string> lines = new List<string>();
            string[] comments_parts = Comments.Split(new char[] { '\n' });
            if (comments_parts.Length > 0)
            {
                foreach (string s in comments_parts)
                {
                    if (!s.StartsWith("[" + location + "]"))
                    {
                        lines.Add(s);
                    }
                }
            }
            string com = "";
            foreach (string s in lines)
            {
                if (s.Length > 0)
                    com = com + s + "\n";
            }
            Comments = com;
        }

        /// <summary>
        /// Returns the header line's index. If the first line is not a delimiter there is no
        /// comment block and the answer is 0. Otherwise it is the line after the closing delimiter,
        /// or the one after that when it is a "&lt;display&gt;" line. For delimiter, "note",
        /// delimiter, "&lt;display&gt;1,2", "5,6" the header is at 4, and without a closing
        /// delimiter the result is 0.
        /// </summary>
        private int HeaderLineNumber()
        {
            int headerline = 0;
            bool done = false;
            bool incomments = false;
            int n = 0;
            while (done == false)
            {
                string s = _alllines[n];
                if (incomments)
                {
                    if (s.Equals(COMMENTS_DELIM))
                    {
                        done = true;
                        n++;
                        if (_alllines[n].StartsWith("<display>"))
                            n++;
                        headerline = n;
                    }
                }
                else
                {
                    if (s.Equals(COMMENTS_DELIM))
                        incomments = true;
                    else
                    {
                        headerline = n;
                        return headerline;
                    }
                }
                n++;
                if (n >= _alllines.Length)
                    done = true;
            }
            return headerline;
        }

        /// <summary>
        /// Returns the index of a "&lt;display&gt;" line directly after the closing delimiter, or
        /// -1. A closing delimiter on the last line makes the lookahead read past the end and
        /// throw.
        /// </summary>
        private int DisplayItemsLineNumber()
        {
            int displayitemslinenum = -1;
            bool done = false;
            bool incomments = false;
            int n = 0;
            while (done == false)
            {
                string s = _alllines[n];
                if (incomments)
                {
                    if (s.Equals(COMMENTS_DELIM))
                    {
                        done = true;
                        n++;
                        if (_alllines[n].StartsWith("<display>"))
                        {
                            displayitemslinenum = n;
                        }
                    }
                }
                else
                {
                    if (s.Equals(COMMENTS_DELIM))
                        incomments = true;
                }
                n++;
                if (n >= _alllines.Length)
                    done = true;
            }
            return displayitemslinenum;
        }
    }

    /// <summary>
    /// Holds one sample line as read: time in milliseconds, data item id, raw value and english
    /// value, with no setters after construction.
    /// </summary>
    class DataLogItem
    {
        private int _ms_time;
        private int _data_item_id;
        private string _data_value;
        private string _english_value;

        public int Milliseconds { get { return _ms_time; } }
        public int DataItemId { get { return _data_item_id; } }
        public string DataValue { get { return _data_value; } }
        public string EnglishValue { get { return _english_value; } }

        public DataLogItem(int ms_time, int data_item_id, string data_value, string english_value)
        {
            _ms_time = ms_time;
            _data_item_id = data_item_id;
            _data_value = data_value;
            _english_value = english_value;
        }
    }
}
