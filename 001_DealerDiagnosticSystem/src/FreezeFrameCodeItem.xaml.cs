/*
 * A themed list entry that pairs an id with a trouble code. Both are set in the constructor before
 * the theme is applied and stay settable afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace DealerDiagnosticSystem
{
    public partial class FreezeFrameCodeItem : UserControl
    {
        public int Id { get; set; }
        public TroubleCode Code { get; set; }

        public FreezeFrameCodeItem(int id, TroubleCode code)
        {
            Id = id;
            Code = code;
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
        }
    }
}
