using System.Windows.Controls;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// The button of one test command; the Tests page sets its label and click handler.
    /// </summary>
    public partial class TestButton : UserControl
    {
        public TestButton()
        {
            InitializeComponent();
        }
    }
}
