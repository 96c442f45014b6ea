/*
 * A marker on the data logger timeline that carries an id, a time in ticks and a note that
 * defaults to empty. The id and the ticks are set once in the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace DealerDiagnosticSystem
{
    public partial class DataLoggerMark : UserControl
    {
        private int _id;
        private long _ticks;
        private string _note;

        public int Id
        {
            get { return _id; }
        }

        public long Ticks
        {
            get { return _ticks; }
        }

        public string Note
        {
            get { return _note; }
            // The note is the only value that can change after construction.
            set { _note = value; }
        }

        public DataLoggerMark(int id, long ticks, string note = "")
        {
            _id = id;
            _ticks = ticks;
            _note = note;
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            InitializeComponent();
        }
    }
}
