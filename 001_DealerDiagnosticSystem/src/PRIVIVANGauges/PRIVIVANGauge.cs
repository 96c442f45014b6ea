/*
 * Draws a self-rendered meter and turns mouse input into drag and highlight events. Value,
 * TextValue and ChangeSettings only schedule a redraw. OnRender then lays out the border, the dial
 * arc with ticks and needle, and the text from the current properties. A left press captures the
 * mouse and records the pointer relative to the parent. Each move of at least one unit raises
 * OnDragDelta, and the release toggles GaugeHighlighted only if no drag step was reported.
 * GaugeHighlighted raises OnHighlighted only when the state actually changes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PRIVIVANGauges
{
    /// <summary>
    /// Raised when a gauge is highlighted (selected) or loses its highlight.
    /// </summary>
    public class HighlightEventArgs : EventArgs
    {
        /// <summary>
        /// True when the gauge has just become highlighted, false when it has just lost the
        /// highlight.
        /// </summary>
        public bool Highlighted { get; private set; }

        public HighlightEventArgs(bool highlighted)
        {
            Highlighted = highlighted;
        }
    }

    /// <summary>
    /// A meter for one data item on the Sensor Data page. A Dial draws an arc from StartAngle to
    /// EndAngle (degrees, 0 = left, 180 = right) with MajorTickCount ticks between MinValue and
    /// MaxValue and a needle at Value; a Digital gauge shows only the text. TextValue is the shown
    /// value text (Enum items show text only). A click toggles the highlight; dragging raises
    /// OnDragDelta with the pointer's move, and the host moves the gauge.
    /// </summary>
    public class PRIVIVANGauge : Control
    {
        public enum GaugeType
        {
            Dial = 0,
            Digital = 1
        }

        public delegate void DragDeltaDel(Control sender, DragDeltaEventArgs e);
        public delegate void HighlightedDel(Control sender, HighlightEventArgs e);

        public event DragDeltaDel OnDragDelta;
        public event HighlightedDel OnHighlighted;

        /// <summary>
        /// Not clamped to MinValue..MaxValue, so a value outside the range puts the needle past the
        /// arc's ends.
        /// </summary>
        private double _value;
        private string _textValue = "";
        private bool _highlighted;
        /// <summary>
        /// The pointer position, in the parent's coordinates, at the last reported drag step.
        /// </summary>
        private Point _lastPoint;
        /// <summary>
        /// Set once a drag step is reported after a press, so the release can tell a click from a
        /// drag.
        /// </summary>
        private bool _moved;

        public int Id { get; set; }
        public string Title { get; set; }
        public string Units { get; set; }
        public string Label { get; set; }
        public bool Enum { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public int MajorTickCount { get; set; }
        public GaugeType GaugeStyle { get; set; }
        public string HighlightColor { get; set; }

        public double Value
        {
            get { return _value; }
            set { _value = value; InvalidateVisual(); }
        }

        public string TextValue
        {
            get { return _textValue; }
            set { _textValue = value ?? ""; InvalidateVisual(); }
        }

        public bool GaugeHighlighted
        {
            get { return _highlighted; }
            set
            {
                // Assigning the current state does nothing: no redraw and no OnHighlighted, so the
                // event reports only real changes.
                if (_highlighted == value)
                    return;
                _highlighted = value;
                InvalidateVisual();
                if (OnHighlighted != null)
                    OnHighlighted(this, new HighlightEventArgs(value));
            }
        }

        /// <summary>
        /// Defaults give 7 ticks from StartAngle 0 to EndAngle 180, a half circle through the top.
        /// The transparent background makes the whole rectangle hit-testable, so clicks between the
        /// drawn lines reach the control.
        /// </summary>
        public PRIVIVANGauge()
        {
            Title = "";
            Units = "";
            Label = "";
            HighlightColor = "#439827";
            MajorTickCount = 7;
            EndAngle = 180;
            Background = Brushes.Transparent;
        }

        /// <summary>
        /// Redraws after the range, ticks or units were changed.
        /// </summary>
        public void ChangeSettings()
        {
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Measuring against the parent keeps the deltas right while the host moves the gauge
            // under the pointer.
            _lastPoint = e.GetPosition(Parent as IInputElement);
            _moved = false;
            // Capture keeps move and release events coming when the pointer leaves the gauge
            // during a drag, and Handled stops the press from reaching the host.
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!IsMouseCaptured)
                return;
            Point p = e.GetPosition(Parent as IInputElement);
            Vector delta = p - _lastPoint;
            // Moves under one unit leave _lastPoint in place, so small moves add up until they
            // reach 1 and a shaky click still counts as a click.
            if (delta.Length < 1)
                return;
            _lastPoint = p;
            _moved = true;
            if (OnDragDelta != null)
                OnDragDelta(this, new DragDeltaEventArgs(delta.X, delta.Y));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // A release without capture, such as a press that began elsewhere, is ignored.
            if (!IsMouseCaptured)
                return;
            ReleaseMouseCapture();
            if (!_moved)
                GaugeHighlighted = !GaugeHighlighted;
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            Brush fore = Foreground ?? Brushes.Black;
            dc.DrawRectangle(Background, _highlighted ? new Pen(ColorBrush(HighlightColor), 3) : null, new Rect(0, 0, w, h));

            // Example: 200 by 100 gives a center at (100, 60) and a radius of min(100, 60) - 10 =
            // 50.
            Point center = new Point(w / 2, h * 0.6);
            double radius = Math.Max(0, Math.Min(w / 2, h * 0.6) - 10);

            // Digital gauges, Enum items and gauges too small for a positive radius get only the
            // title and value text.
            if (GaugeStyle == GaugeType.Dial && !Enum && radius > 0)
            {
                Pen arcPen = new Pen(fore, 2);
                int ticks = MajorTickCount;
                for (int i = 0; i < ticks; i++)
                {
                    // Angles and labels are spaced evenly. With 7 ticks, angles 0 to 180 and a
                    // range of 0 to 60, ticks fall at 0, 30, …, 180 degrees, labelled 0, 10, …,
                    // 60.
                    double a = StartAngle + (EndAngle - StartAngle) * i / (ticks - 1);
                    dc.DrawLine(arcPen, PointAt(center, radius, a), PointAt(center, radius - 8, a));
                    double tickValue = MinValue + (MaxValue - MinValue) * i / (ticks - 1);
                    FormattedText ft = Text(tickValue.ToString("0.#", CultureInfo.CurrentCulture), 9, fore);
                    Point tp = PointAt(center, radius - 18, a);
                    dc.DrawText(ft, new Point(tp.X - ft.Width / 2, tp.Y - ft.Height / 2));
                }
                // The arc is drawn as 60 straight segments between the same two angles.
                for (int i = 0; i < 60; i++)
                {
                    double a1 = StartAngle + (EndAngle - StartAngle) * i / 60;
                    double a2 = StartAngle + (EndAngle - StartAngle) * (i + 1) / 60;
                    dc.DrawLine(arcPen, PointAt(center, radius, a1), PointAt(center, radius, a2));
                }
                double span = MaxValue - MinValue;
                // Example: range 0 to 100, Value 25, angles 0 to 180 gives frac 0.25 and a needle
                // at 45 degrees. A zero span puts the needle at StartAngle.
                double frac = span == 0 ? 0 : (Value - MinValue) / span;
                double na = StartAngle + (EndAngle - StartAngle) * frac;
                dc.DrawLine(new Pen(Brushes.Red, 3), center, PointAt(center, radius - 4, na));
            }

            FormattedText title = Text(Title, 12, fore);
            dc.DrawText(title, new Point((w - title.Width) / 2, 2));
            // Trim removes the spaces left by an empty value, unit or label. The line sits just
            // below the center but never past the bottom edge.
            FormattedText value = Text((TextValue + " " + Units + " " + Label).Trim(), 14, fore);
            dc.DrawText(value, new Point((w - value.Width) / 2, Math.Min(h - value.Height, center.Y + 4)));
        }

        private static Point PointAt(Point center, double radius, double angle)
        {
            // 0 degrees points left and 180 right, through the top.
            double rad = angle * Math.PI / 180;
            // Example: angle 90 gives (center.X, center.Y - radius), straight above the center.
            return new Point(center.X - radius * Math.Cos(rad), center.Y - radius * Math.Sin(rad));
        }

        private FormattedText Text(string s, double size, Brush brush)
        {
            return new FormattedText(s ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), size, brush);
        }

        private static Brush ColorBrush(string color)
        {
            // The string goes through WPF's ColorConverter, for example the default "#439827".
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }
    }
}
