using System.Windows.Controls;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// One output-state test of the Tests page: its name in txtItem, its database id, its
    /// description and the warning to acknowledge before it runs (empty for none).
    /// </summary>
    public partial class TestListBoxItem : ListBoxItem
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public string WarningMessage { get; set; }

        public TestListBoxItem()
        {
            InitializeComponent();
        }
    }
}
