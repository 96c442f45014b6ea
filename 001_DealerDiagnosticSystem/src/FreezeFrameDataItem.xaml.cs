/*
 * A themed control for one freeze-frame value that holds the captured item along with its id, name
 * tag and default unit. The constructor stores all four before it applies the theme and loads the
 * XAML, and none of them are written into the layout's controls here. They are read-only
 * afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace DealerDiagnosticSystem
{
    public partial class FreezeFrameDataItem : UserControl
    {
        private FreezeFrameItem _item;
        private int _id;
        private string _nametag;
        private string _defaultUnit;

        public FreezeFrameItem Item
        {
            get { return _item; }
        }

        public int Id
        {
            get { return _id; }
        }

        public string NameTag
        {
            get { return _nametag; }
        }

        public string DefaultUnit
        {
            get { return _defaultUnit; }
        }

        public FreezeFrameDataItem(int id, string nametag, string defaultunit, FreezeFrameItem item)
        {
            _item = item;
            _id = id;
            _nametag = nametag;
            _defaultUnit = defaultunit;
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
        }
    }
}
