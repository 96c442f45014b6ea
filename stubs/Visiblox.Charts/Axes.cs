// Stand-in for Visiblox.Charts' axes (IAxis, LinearAxis, DoubleRange, Zoom): only the members 001 calls.
// A range whose limits are unset (or equal) is fitted to the data; Zoom shows the part
// [Offset, Offset + Scale] of the range (Scale 1, Offset 0 shows all of it).
namespace Visiblox.Charts
{
    using System;
    using System.Windows.Media;

    public interface IRange
    {
        object Minimum { get; set; }
        object Maximum { get; set; }
    }

    public interface IAxis
    {
        IRange Range { get; }
        Zoom Zoom { get; set; }
    }

    public class Zoom
    {
        public Zoom()
        {
            Scale = 1.0;
        }

        public double Scale { get; set; }
        public double Offset { get; set; }
    }

    public class DoubleRange : IRange
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; }

        object IRange.Minimum
        {
            get { return Minimum; }
            set { Minimum = Convert.ToDouble(value); }
        }

        object IRange.Maximum
        {
            get { return Maximum; }
            set { Maximum = Convert.ToDouble(value); }
        }
    }

    public class LinearAxis : IAxis
    {
        public LinearAxis()
        {
            Zoom = new Zoom();
            Foreground = Brushes.Black;
        }

        public DoubleRange Range { get; set; }
        public Zoom Zoom { get; set; }
        public Brush Foreground { get; set; }

        IRange IAxis.Range { get { return Range; } }
    }

    /// <summary>The chart's own X axis: its range takes values of any type the series use (DateTime, double).</summary>
    internal class ValueAxis : IAxis, IRange
    {
        public ValueAxis()
        {
            Zoom = new Zoom();
        }

        public object Minimum { get; set; }
        public object Maximum { get; set; }
        public Zoom Zoom { get; set; }

        public IRange Range { get { return this; } }
    }

    internal static class AxisValue
    {
        /// <summary>A plotting value: DateTime as ticks, numbers as double; null when there is none.</summary>
        public static double? ToDouble(object value)
        {
            if (value == null)
                return null;
            if (value is DateTime)
                return ((DateTime)value).Ticks;
            return Convert.ToDouble(value);
        }

        /// <summary>The visible (zoomed) part of an axis' range, or of the data limits when its range is unset.</summary>
        public static bool VisibleRange(IAxis axis, double dataMin, double dataMax, out double min, out double max)
        {
            min = dataMin;
            max = dataMax;
            if (axis != null && axis.Range != null)
            {
                double? rangeMin = ToDouble(axis.Range.Minimum);
                double? rangeMax = ToDouble(axis.Range.Maximum);
                if (rangeMin.HasValue && rangeMax.HasValue && rangeMax.Value > rangeMin.Value)
                {
                    min = rangeMin.Value;
                    max = rangeMax.Value;
                }
            }
            if (double.IsInfinity(min) || double.IsInfinity(max))
                return false;
            if (max <= min)
            {
                min -= 1;
                max += 1;
            }
            if (axis != null && axis.Zoom != null && axis.Zoom.Scale > 0)
            {
                double span = max - min;
                min += axis.Zoom.Offset * span;
                max = min + axis.Zoom.Scale * span;
            }
            return true;
        }
    }
}
