/*
 * A themed selection tile that shows a label and an optional icon and carries a fixed id plus a
 * settable user id.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;


namespace DealerDiagnosticSystem
{
    public partial class ECUSelectionItem : UserControl
    {
        private int _id;
        public int Id { get { return _id; } }

        public int UserId { get; set; }

        public ECUSelectionItem(String label, String iconfilename, int id, int userId)
        {
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            TextValue.Content = label;
            
            // A null file name leaves the icon unset; otherwise the name is loaded as a relative
            // URI.
            if (iconfilename != null)
            {
                ImageSource iconimage = new  BitmapImage(new Uri(iconfilename, UriKind.Relative));
                Icon.Source = iconimage;
            }
            _id = id;
            UserId = userId;
        }

        /// <summary>
        /// Same as the main constructor with UserId set to 0.
        /// </summary>
        public ECUSelectionItem(String label, String iconfilename, int id) : this(label, iconfilename, id, 0)
        {
        }
    }
}
