// Stand-in for the Xceed WPF toolkit (assembly WPFToolkit.Extended, xmlns http://schemas.xceed.com/wpf/xaml/toolkit):
// WatermarkTextBox (a TextBox showing its Watermark while empty and unfocused) and IntegerUpDown
// (a control holding an int? Value). Only the members 001 uses.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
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

    /// <summary>
    /// IntegerUpDown here is a bare Control whose Value is a plain property: it cannot be bound or
    /// styled and raises no change notice. In the toolkit, Value is a dependency property shown in
    /// a text box with spin buttons.
    /// </summary>
    public class IntegerUpDown : Control
    {
        public int? Value { get; set; }
    }
}
