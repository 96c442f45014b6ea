/*
 * Builds one row that shows an ECU update: the theme is applied before InitializeComponent, then
 * the label and optional icon are shown, and the ECU id, reflash file id and message are kept in
 * private fields. The message line joins the version name and the message, so "2.1" and
 * "Recommended" display as "2.1 - Recommended".
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using DealerDiagnosticSystem.Models.ECU;

namespace DealerDiagnosticSystem
{
		/// <summary>
		/// Interaction logic for ECUUpdateItem.xaml
		/// </summary>
		public partial class ECUUpdateItem : UserControl
		{
				private int _ecuid = 0;
				private int _reflashfilesid = 0;
				private string _calupdatemessage = "";

				public ECUUpdateItem(string label, string iconfilename, int ecuid, string calupdatemessage, int reflashfilesid, string versionname)
				{
						mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

						this.InitializeComponent();

						this.txtApplication.Content = label;

						// A null icon name leaves the image empty; a non-null name is loaded as a
						// URI relative to the application.
						if (iconfilename != null)
						{
								ImageSource img = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconfilename, UriKind.Relative));
								this.imgECU.Source = img;
						}

						this._ecuid = ecuid;
						this._reflashfilesid = reflashfilesid;
						this._calupdatemessage = calupdatemessage;
						this.txtMessage.Text = versionname + " - " + calupdatemessage;
				}
		}
}
