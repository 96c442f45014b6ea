/*
 * A drop-down entry for one available reflash. It shows a label and carries the reflash file id,
 * checksum, file name, message, calibration name and target ECU for whoever starts the update.
 * Every value is fixed in the constructor and exposed through get-only properties, and the theme
 * is applied before InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DealerDiagnosticSystem.Models.ECU;

namespace DealerDiagnosticSystem
{
		public partial class ECUUpdateSelectionItem : UserControl
		{
				private int _reflashfilesid = 0;
				private int _checksum = 0;
				private string _filename = "";
				private string _recommendation = "";
				private string _message = "";
				private string _calname = "";
				private IECU _ecu;

				public int ReflashFilesId
				{
						get { return _reflashfilesid; }
				}

				public string Message
				{
						get { return _message; }
				}

				public int Checksum
				{
						get { return _checksum; }
				}

				public string Filename
				{
						get { return _filename; }
				}

				public IECU ecu
				{
						get { return _ecu; }
				}

				public string Calname
				{
						get { return _calname; }
				}

				/// <summary>
				/// ECUVersionsItem passes the version name as both the label and the calname. It
				/// passes 0 for an id or checksum that failed to parse.
				/// </summary>
				public ECUUpdateSelectionItem(string label, int reflashfilesid, string recommendation, string message, string filename, int checksum, IECU ecu, string calname)
				{
						mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

						this.InitializeComponent();
						this.TextValue.Content = label;
						this._reflashfilesid = reflashfilesid;
						this._recommendation = recommendation;
						_filename = filename;
						_checksum = checksum;
						_message = message;
						_ecu = ecu;
						_calname = calname;
				}
		}
}
