using System.Windows.Controls;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// A list or combo box entry: either its Content is set, or the text of its txtItem; Tag holds
    /// the value behind the entry.
    /// </summary>
    public partial class PRIVIVANListBoxItem : ListBoxItem
    {
        public PRIVIVANListBoxItem()
        {
            InitializeComponent();
        }
    }
}
