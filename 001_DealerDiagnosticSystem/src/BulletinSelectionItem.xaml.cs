/*
 * Shows one bulletin as a selectable list entry. The constructor applies the theme, loads the
 * XAML, puts the bulletin's description in the label and keeps the bulletin for later lookup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace DealerDiagnosticSystem
{
    public partial class BulletinSelectionItem : UserControl
    {
        private Bulletin _bulletin;
        public Bulletin Bulletin
        {
            get { return _bulletin; }
        }


        public BulletinSelectionItem(Bulletin bulletin)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            TextValue.Content = bulletin.bulletinDescription;
            _bulletin = bulletin;
        }
    }
}
