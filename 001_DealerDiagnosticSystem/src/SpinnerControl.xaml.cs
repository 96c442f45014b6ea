using System.Windows.Controls;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// A turning ring shown while a page waits; callers only show and hide it.
    /// </summary>
    public partial class SpinnerControl : UserControl
    {
        public SpinnerControl()
        {
            InitializeComponent();
        }
    }
}
