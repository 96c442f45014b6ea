/*
 * Represents one logged data channel in the data logger view: its id, name, unit, series index and
 * colour swatch, plus the chart series that hold its samples. Assigning Graph rescans that series
 * to record the earliest and latest sample times in ticks, which MinTicks and MaxTicks then
 * report. ValueForTick reads a sample value from the same series for a given time. FullGraph is
 * stored separately and has no effect on the tick range.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DealerDiagnosticSystem
{
    public partial class DataLoggerDataItem : UserControl
    {
        private int _series_index;
        private int _id;
        private string _nametag;
        private string _defaultUnit;
        private Visiblox.Charts.DataSeries<DateTime,double> _graph;
        private Visiblox.Charts.DataSeries<DateTime, double> _fullgraph;
        private long _maxticks;
        private long _minticks;

        public int Id
        {
            get { return _id; }
        }

        public string NameTag
        {
            get{ return _nametag; }
        }

        public string DefaultUnit
        {
            get { return _defaultUnit; }
        }

        public int SeriesIndex
        {
            get { return _series_index; }
        }

        public Visiblox.Charts.DataSeries<DateTime, double> Graph
        {
            get { return _graph; }
            set 
            {
                _graph = value;
                // Both bounds start at the opposite extremes so that the first point sets them. An
                // empty series leaves the minimum at long.MaxValue and the maximum at
                // long.MinValue.
                _minticks = long.MaxValue;
                _maxticks = long.MinValue;

                foreach (Visiblox.Charts.DataPoint<DateTime, double> point in _graph)
                {
                    if (point.X.Ticks > _maxticks)
                        _maxticks = point.X.Ticks;
                    if (point.X.Ticks < _minticks)
                        _minticks = point.X.Ticks;
                }
            }
        }

        public Visiblox.Charts.DataSeries<DateTime, double> FullGraph
        {
            get { return _fullgraph; }
            set { _fullgraph = value; }
        }

        public long MaxTicks
        {
            get { return _maxticks; }
        }

        public long MinTicks
        {
            get { return _minticks; }
        }

        /// <summary>
        /// Scans Graph in its stored order and returns the Y value of the first point strictly
        /// later than ticks. It returns "--" when Graph is null or when no point is later. For
        /// example, with points at ticks 10, 20 and 30, a query of 20 returns the value at 30.
        /// </summary>
        public string ValueForTick(long ticks)
        {
            string retVal = "--";
            if (_graph == null)
                return retVal;

            foreach (Visiblox.Charts.DataPoint<DateTime, double> point in _graph)
            {
                if (point.X.Ticks > ticks)
                {
                    retVal = point.Y.ToString();
                    break;
                }
            }

            return retVal;
        }

        public DataLoggerDataItem(int id, string nametag, string defaultunit, int series_index, System.Windows.Media.Brush brush)
        {
            _series_index = series_index;
            _id = id;
            _nametag = nametag;
            _defaultUnit = defaultunit;
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            colorIndicator.Fill = brush;
            txtDescription.Text = nametag;
            txtUnits.Content = defaultunit;
        }
    }
}
