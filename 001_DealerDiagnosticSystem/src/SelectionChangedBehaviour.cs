/*
 * Attaches a command to a Selector through an attached property and runs it whenever the selection
 * changes inside a chart legend item. Setting the property subscribes the selector to
 * SelectionChanged and Loaded. On load, a ComboBox with no selection is moved to its first item.
 * That selection change also reaches the command. Each change builds a SelectedChartItemChangedArg
 * from the series' integer Tag, the previous and new ChartDataItem, and the ComboBox.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Visiblox.Charts;


namespace DealerDiagnosticSystem
{
    public class SelectionChangedBehaviour
    {
        public static readonly DependencyProperty CommandProperty =
                DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(SelectionChangedBehaviour),
                new PropertyMetadata(PropertyChangedCallback));


        public static ICommand GetCommand(UIElement element)
        {
            return (ICommand)element.GetValue(CommandProperty);
        }

        public static void SetCommand(UIElement element, ICommand command)
        {
            element.SetValue(CommandProperty, command);
        }

        public static void PropertyChangedCallback(DependencyObject depObj, DependencyPropertyChangedEventArgs args)
        {
            var selector = depObj as Selector;
            if (selector != null)
            {
                // Handlers are added only when the target is a Selector; any other element stores
                // the value and never fires the command.
                selector.SelectionChanged += new SelectionChangedEventHandler(SelectionChanged);
                selector.Loaded += new RoutedEventHandler(selector_Loaded);
            }
        }

        static void selector_Loaded(object sender, RoutedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            // SelectedIndex -1 means nothing is selected, so an empty ComboBox starts on item 0.
            // This raises SelectionChanged with no removed items, so the command runs once with
            // Previous null.
            if (cb.SelectedIndex == -1)
                cb.SelectedIndex = 0;
        }

        static void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selector = (Selector)sender;
            // Only selectors created from a control template act, because the series is reached
            // through the TemplatedParent.
            if (selector != null  && selector.TemplatedParent != null)
            {
                // The templated parent is expected to be a LegendItem whose DataContext is the
                // LineSeries the selector belongs to.
                var lineSeries = ((selector.TemplatedParent as LegendItem).DataContext as LineSeries);

                PageSensorData.ChartDataItem removedItem = null;
                // Only the first removed item is used as the previous selection. It stays null
                // when nothing was deselected, as on first load.
                if (e.RemovedItems != null && e.RemovedItems.Count >= 1)
                    removedItem = e.RemovedItems[0] as PageSensorData.ChartDataItem;

                // The command is read when the event fires, so a binding change after attachment
                // takes effect without re-subscribing.
                var command = selector.GetValue(CommandProperty) as ICommand;
                if (command != null)
                    command.Execute(new SelectedChartItemChangedArg((int)lineSeries.Tag, removedItem, selector.SelectedItem as PageSensorData.ChartDataItem, selector as ComboBox));

            }
        }
    }


    /// <summary>
    /// Immutable apart from ComBox, which callers may replace.
    /// </summary>
    public class SelectedChartItemChangedArg
    {
        public PageSensorData.ChartDataItem Previous { get; private set; }
        public PageSensorData.ChartDataItem Selected { get; private set; }
        public int ChartIndex { get; private set; }
        public ComboBox ComBox { get; set; }


        public SelectedChartItemChangedArg(int chartIndex, PageSensorData.ChartDataItem previous, PageSensorData.ChartDataItem selected, ComboBox combobox)
        {
            this.Previous = previous;
            this.Selected = selected;
            this.ChartIndex = chartIndex;
            this.ComBox = combobox;
        }
    }
}
