using System.Windows;
using System.Windows.Controls;

namespace DealerDiagnosticSystem.UI.Windows
{
    /// <summary>
    /// Two sliders over one range (Minimum to Maximum) that choose a start and an end; the lower
    /// one never passes the upper one.
    /// </summary>
    public partial class RangeSlider : UserControl
    {
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(RangeSlider), new PropertyMetadata(0d, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(RangeSlider), new PropertyMetadata(1d, OnRangeChanged));

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public RangeSlider()
        {
            InitializeComponent();
            OnRangeChanged(this, new DependencyPropertyChangedEventArgs());
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RangeSlider me = (RangeSlider)d;
            if (me.LowerSlider == null)
                return;
            // The maximum is set first so a minimum above the old maximum is not pulled down.
            me.LowerSlider.Maximum = me.UpperSlider.Maximum = me.Maximum;
            me.LowerSlider.Minimum = me.UpperSlider.Minimum = me.Minimum;
        }

        private void LowerSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UpperSlider != null && UpperSlider.Value < LowerSlider.Value)
            {
                UpperSlider.Value = LowerSlider.Value;
            }
        }

        private void UpperSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (LowerSlider != null && LowerSlider.Value > UpperSlider.Value)
            {
                LowerSlider.Value = UpperSlider.Value;
            }
        }
    }
}
