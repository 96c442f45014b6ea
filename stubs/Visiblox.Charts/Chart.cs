// Stand-in for Visiblox.Charts' Chart, LineSeries and LegendItem: only the members 001 calls.
// The chart draws each line series (line and points) against its Y axis and the chart's X axis,
// the Y axes (primary and additional primary left, secondary and additional secondary right)
// with their range limits, and a legend of one LegendItem per series (DataContext = the series,
// Template = its LegendItemTemplate). Behaviours act on the mouse wheel.
namespace Visiblox.Charts
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    public class LegendItem : ContentControl
    {
    }

    public class LineSeries : FrameworkElement
    {
        public static readonly DependencyProperty ShowPointsProperty =
            DependencyProperty.Register("ShowPoints", typeof(bool), typeof(LineSeries),
            new PropertyMetadata(false, (d, e) => ((LineSeries)d).OnChanged()));

        private IDataSeries _dataSeries;
        private ControlTemplate _legendItemTemplate;

        public LineSeries()
        {
            LineStroke = Brushes.Black;
            PointFill = Brushes.Black;
            LineStrokeThickness = 1;
            PointSize = 4;
        }

        internal event EventHandler Changed;
        internal event EventHandler LegendChanged;

        public bool ShowPoints
        {
            get { return (bool)GetValue(ShowPointsProperty); }
            set { SetValue(ShowPointsProperty, value); }
        }

        public IDataSeries DataSeries
        {
            get { return _dataSeries; }
            set
            {
                if (_dataSeries != null)
                    _dataSeries.CollectionChanged -= DataSeries_CollectionChanged;
                _dataSeries = value;
                if (_dataSeries != null)
                    _dataSeries.CollectionChanged += DataSeries_CollectionChanged;
                OnChanged();
            }
        }

        public ControlTemplate LegendItemTemplate
        {
            get { return _legendItemTemplate; }
            set
            {
                _legendItemTemplate = value;
                if (LegendChanged != null)
                    LegendChanged(this, EventArgs.Empty);
            }
        }

        public Brush LineStroke { get; set; }
        public Brush PointFill { get; set; }
        public double LineStrokeThickness { get; set; }
        public double PointSize { get; set; }
        public IAxis YAxis { get; set; }

        internal IEnumerable<IDataPoint> Points()
        {
            return _dataSeries == null ? Enumerable.Empty<IDataPoint>() : _dataSeries.OfType<IDataPoint>();
        }

        private void DataSeries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnChanged();
        }

        private void OnChanged()
        {
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }
    }

    public class Chart : ContentControl
    {
        private const double AxisWidth = 50;
        private readonly WrapPanel _legend = new WrapPanel();
        private readonly PlotArea _plot;
        private IAxis _xAxis, _yAxis, _secondaryYAxis;

        public Chart()
        {
            Series = new ObservableCollection<LineSeries>();
            Series.CollectionChanged += Series_CollectionChanged;
            AdditionalPrimaryYAxes = new ObservableCollection<IAxis>();
            AdditionalSecondaryYAxes = new ObservableCollection<IAxis>();
            AdditionalPrimaryYAxes.CollectionChanged += (s, e) => Redraw();
            AdditionalSecondaryYAxes.CollectionChanged += (s, e) => Redraw();
            _xAxis = new ValueAxis();
            _plot = new PlotArea(this);
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(_legend, Dock.Top);
            panel.Children.Add(_legend);
            panel.Children.Add(_plot);
            Content = panel;
        }

        public ObservableCollection<LineSeries> Series { get; private set; }
        public ObservableCollection<IAxis> AdditionalPrimaryYAxes { get; private set; }
        public ObservableCollection<IAxis> AdditionalSecondaryYAxes { get; private set; }
        public BehaviourBase Behaviour { get; set; }

        public IAxis XAxis { get { return _xAxis; } }

        public IAxis YAxis
        {
            get { return _yAxis; }
            set { _yAxis = value; Redraw(); }
        }

        public IAxis SecondaryYAxis
        {
            get { return _secondaryYAxis; }
            set { _secondaryYAxis = value; Redraw(); }
        }

        internal IEnumerable<IAxis> LeftAxes()
        {
            return new[] { YAxis }.Concat(AdditionalPrimaryYAxes).Where(a => a != null);
        }

        internal IEnumerable<IAxis> RightAxes()
        {
            return new[] { SecondaryYAxis }.Concat(AdditionalSecondaryYAxes).Where(a => a != null);
        }

        internal IEnumerable<IAxis> YAxes()
        {
            return LeftAxes().Concat(RightAxes());
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (Behaviour != null && Behaviour.IsEnabled && Behaviour.OnMouseWheel(this, e))
            {
                Redraw();
                e.Handled = true;
            }
        }

        private void Series_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (LineSeries series in e.OldItems)
                {
                    series.Changed -= Series_Changed;
                    series.LegendChanged -= Series_LegendChanged;
                }
            }
            if (e.NewItems != null)
            {
                foreach (LineSeries series in e.NewItems)
                {
                    series.Changed += Series_Changed;
                    series.LegendChanged += Series_LegendChanged;
                }
            }
            RebuildLegend();
            Redraw();
        }

        private void Series_Changed(object sender, EventArgs e)
        {
            Redraw();
        }

        private void Series_LegendChanged(object sender, EventArgs e)
        {
            RebuildLegend();
        }

        private void RebuildLegend()
        {
            _legend.Children.Clear();
            foreach (LineSeries series in Series)
            {
                LegendItem item = new LegendItem { DataContext = series, Margin = new Thickness(4, 0, 4, 0) };
                if (series.LegendItemTemplate != null)
                    item.Template = series.LegendItemTemplate;
                else
                    item.Content = series.DataSeries == null ? null : series.DataSeries.Title;
                _legend.Children.Add(item);
            }
        }

        private void Redraw()
        {
            _plot.InvalidateVisual();
        }

        private static void Limits(IEnumerable<LineSeries> series, bool x, out double min, out double max)
        {
            min = double.PositiveInfinity;
            max = double.NegativeInfinity;
            foreach (IDataPoint point in series.SelectMany(s => s.Points()))
            {
                double? value = AxisValue.ToDouble(x ? point.X : point.Y);
                if (!value.HasValue)
                    continue;
                min = Math.Min(min, value.Value);
                max = Math.Max(max, value.Value);
            }
        }

        private IEnumerable<LineSeries> SeriesOn(IAxis axis)
        {
            return Series.Where(s => (s.YAxis ?? YAxis) == axis);
        }

        private bool YRange(IAxis axis, out double min, out double max)
        {
            double dataMin, dataMax;
            Limits(axis == null ? Series : SeriesOn(axis), false, out dataMin, out dataMax);
            return AxisValue.VisibleRange(axis, dataMin, dataMax, out min, out max);
        }

        private FormattedText Text(string text, Brush brush)
        {
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 11, brush ?? Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        internal void Render(DrawingContext dc, Size size)
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(size));
            IAxis[] left = LeftAxes().ToArray();
            IAxis[] right = RightAxes().ToArray();
            Rect plot = new Rect(new Point(AxisWidth * left.Length, 5),
                new Point(Math.Max(AxisWidth * left.Length + 1, size.Width - AxisWidth * right.Length), Math.Max(6, size.Height - 20)));
            dc.DrawRectangle(null, new Pen(Brushes.Gray, 1), plot);

            double xDataMin, xDataMax, xMin, xMax;
            Limits(Series, true, out xDataMin, out xDataMax);
            if (!AxisValue.VisibleRange(XAxis, xDataMin, xDataMax, out xMin, out xMax))
                return;
            bool dateX = Series.SelectMany(s => s.Points()).Take(1).Any(p => p.X is DateTime);
            Func<double, string> xLabel = v => dateX ? new DateTime((long)v).ToString("HH:mm:ss") : v.ToString("G4");
            dc.DrawText(Text(xLabel(xMin), null), new Point(plot.Left, plot.Bottom + 2));
            FormattedText xMaxText = Text(xLabel(xMax), null);
            dc.DrawText(xMaxText, new Point(plot.Right - xMaxText.Width, plot.Bottom + 2));

            for (int i = 0; i < left.Length + right.Length; i++)
            {
                bool isLeft = i < left.Length;
                IAxis axis = isLeft ? left[i] : right[i - left.Length];
                double yMin, yMax;
                if (!YRange(axis, out yMin, out yMax))
                    continue;
                double x = isLeft ? plot.Left - AxisWidth * i : plot.Right + AxisWidth * (i - left.Length);
                Brush foreground = axis is LinearAxis ? ((LinearAxis)axis).Foreground : null;
                dc.DrawLine(new Pen(foreground ?? Brushes.Black, 1), new Point(x, plot.Top), new Point(x, plot.Bottom));
                for (int tick = 0; tick <= 2; tick++)
                {
                    double value = yMin + (yMax - yMin) * tick / 2;
                    FormattedText label = Text(value.ToString("G4"), foreground);
                    double y = plot.Bottom - plot.Height * tick / 2 - label.Height / 2;
                    dc.DrawText(label, new Point(isLeft ? x - label.Width - 2 : x + 2, y));
                }
            }

            dc.PushClip(new RectangleGeometry(plot));
            foreach (LineSeries series in Series)
            {
                double yMin, yMax;
                if (!YRange(series.YAxis ?? YAxis, out yMin, out yMax))
                    continue;
                List<Point> points = new List<Point>();
                foreach (IDataPoint point in series.Points())
                {
                    double? x = AxisValue.ToDouble(point.X), y = AxisValue.ToDouble(point.Y);
                    if (x.HasValue && y.HasValue)
                        points.Add(new Point(plot.Left + (x.Value - xMin) / (xMax - xMin) * plot.Width,
                            plot.Bottom - (y.Value - yMin) / (yMax - yMin) * plot.Height));
                }
                if (points.Count > 1)
                {
                    StreamGeometry line = new StreamGeometry();
                    using (StreamGeometryContext context = line.Open())
                    {
                        context.BeginFigure(points[0], false, false);
                        context.PolyLineTo(points.Skip(1).ToList(), true, true);
                    }
                    dc.DrawGeometry(null, new Pen(series.LineStroke, series.LineStrokeThickness), line);
                }
                if (series.ShowPoints)
                {
                    foreach (Point point in points)
                        dc.DrawEllipse(series.PointFill, null, point, series.PointSize / 2, series.PointSize / 2);
                }
            }
            dc.Pop();
        }

        private class PlotArea : FrameworkElement
        {
            private readonly Chart _chart;

            public PlotArea(Chart chart)
            {
                _chart = chart;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                _chart.Render(drawingContext, RenderSize);
            }
        }
    }
}
