/*
 * A themed control for a single data value identified by an id, a name tag and a default unit. The
 * constructor applies the theme and loads the XAML first, then stores the three values. They are
 * read-only afterwards and are not written into any control here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace DealerDiagnosticSystem
{
    public partial class SingleDataItem : UserControl
    {
        private int _id;
        private string _nametag;
        private string _defaultUnit;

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

        public SingleDataItem(int id, string nametag, string defaultunit)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
            _id = id;
            _nametag = nametag;
            _defaultUnit = defaultunit;
        }
    }
}
