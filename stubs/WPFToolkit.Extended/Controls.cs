// Stand-in for the Xceed WPF toolkit (assembly WPFToolkit.Extended, xmlns http://schemas.xceed.com/wpf/xaml/toolkit):
// WatermarkTextBox (a TextBox showing its Watermark while empty and unfocused) and IntegerUpDown
// (an int? Value typed in or stepped with up/down buttons). Only the members 001 uses.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Media;

    public class WatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.Register("Watermark", typeof(object), typeof(WatermarkTextBox),
            new PropertyMetadata(null, (d, e) => ((WatermarkTextBox)d).UpdateWatermark()));

        private WatermarkAdorner _adorner;

        public WatermarkTextBox()
        {
            Loaded += (s, e) => UpdateWatermark();
            TextChanged += (s, e) => UpdateWatermark();
            GotKeyboardFocus += (s, e) => UpdateWatermark();
            LostKeyboardFocus += (s, e) => UpdateWatermark();
        }

        public object Watermark
        {
            get { return GetValue(WatermarkProperty); }
            set { SetValue(WatermarkProperty, value); }
        }

        private void UpdateWatermark()
        {
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);
            if (layer == null)
                return;
            bool show = Watermark != null && string.IsNullOrEmpty(Text) && !IsKeyboardFocused;
            if (show && _adorner == null)
            {
                _adorner = new WatermarkAdorner(this);
                layer.Add(_adorner);
            }
            else if (!show && _adorner != null)
            {
                layer.Remove(_adorner);
                _adorner = null;
            }
            else if (_adorner != null)
            {
                _adorner.InvalidateVisual();
            }
        }

        private class WatermarkAdorner : Adorner
        {
            private readonly WatermarkTextBox _box;

            public WatermarkAdorner(WatermarkTextBox box) : base(box)
            {
                _box = box;
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                FormattedText text = new FormattedText(_box.Watermark.ToString(), CultureInfo.CurrentCulture,
                    _box.FlowDirection, new Typeface(_box.FontFamily, _box.FontStyle, _box.FontWeight, _box.FontStretch),
                    _box.FontSize, Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                double top = (_box.ActualHeight - text.Height) / 2;
                drawingContext.DrawText(text, new Point(_box.BorderThickness.Left + _box.Padding.Left + 2, top));
            }
        }
    }

    public class IntegerUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(int?), typeof(IntegerUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((IntegerUpDown)d).ShowValue()));

        private readonly TextBox _text = new TextBox { MinWidth = 40, VerticalContentAlignment = VerticalAlignment.Center };
        private readonly Grid _root = new Grid();

        public IntegerUpDown()
        {
            RepeatButton up = new RepeatButton { Content = "\u25B2", FontSize = 7, Padding = new Thickness(2, 0, 2, 0) };
            RepeatButton down = new RepeatButton { Content = "\u25BC", FontSize = 7, Padding = new Thickness(2, 0, 2, 0) };
            up.Click += (s, e) => Value = (Value ?? 0) + 1;
            down.Click += (s, e) => Value = (Value ?? 0) - 1;
            _text.LostKeyboardFocus += (s, e) => ReadText();
            UniformGrid buttons = new UniformGrid { Rows = 2, Columns = 1 };
            buttons.Children.Add(up);
            buttons.Children.Add(down);
            _root.ColumnDefinitions.Add(new ColumnDefinition());
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(buttons, 1);
            _root.Children.Add(_text);
            _root.Children.Add(buttons);
            AddVisualChild(_root);
        }

        public int? Value
        {
            get { return (int?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        protected override int VisualChildrenCount { get { return 1; } }

        protected override Visual GetVisualChild(int index)
        {
            return _root;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            _root.Measure(constraint);
            return _root.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _root.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        /// <summary>Typed text that is no whole number leaves Value as it was; empty text clears it.</summary>
        private void ReadText()
        {
            int value;
            if (string.IsNullOrWhiteSpace(_text.Text))
                Value = null;
            else if (int.TryParse(_text.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
                Value = value;
            ShowValue();
        }

        private void ShowValue()
        {
            _text.Text = Value.HasValue ? Value.Value.ToString(CultureInfo.CurrentCulture) : string.Empty;
        }
    }
}
