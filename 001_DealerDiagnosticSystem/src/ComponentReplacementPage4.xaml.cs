/*
 * Shows the chosen component with a reset-complete message and records procedure state 4 on the
 * shared controller. Done re-enables the main buttons and replaces this page in its parent Grid
 * with a new ComponentReplacementPage0, which starts the procedure again with the same PageTests.
 */
using System.Windows;
using System.Windows.Controls;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Last page of a component replacement: the reports before and after were sent; Done
    /// starts over on ComponentReplacementPage0.
    /// </summary>
    public partial class ComponentReplacementPage4 : UserControl
    {
        private ComponentReplacementController _componentReplacementController;
        private PageTests _pageTests;

        public ComponentReplacementPage4(ComponentReplacementController componentReplacementController, PageTests pageTests)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();

            _componentReplacementController = componentReplacementController;
            _pageTests = pageTests;
            _componentReplacementController.setProcedureState(4);
            // Relies on SelectedComponent still holding the component chosen on the first page.
            txtComponent.Text = _componentReplacementController.SelectedComponent + ": " + Properties.Resources.AdaptationVariableResetComplete;
        }

        private void btnDoneComponentReplacement4_Click(object sender, RoutedEventArgs e)
        {
            App.TheMainWindow.EnableButtons(true, false);
            Grid parentGrid = (Grid)this.Parent;
            parentGrid.Children.Clear();
            parentGrid.Children.Add(new ComponentReplacementPage0(_pageTests));
        }
    }
}
