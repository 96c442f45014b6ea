/*
 * Shows one ECU's current version and a drop-down of the update rows that match it, then hands the
 * chosen row to the update page. The constructor reads the version and keeps only the update rows
 * whose key equals the ECU's ECUDBIdentifier, turning each into an ECUUpdateSelectionItem. It then
 * switches between the drop-down and a no-updates label, and may start a required update at once.
 * Selecting an entry copies its message into _message and onto the page's description box. The
 * button passes the selected item and that message to PageECUUpdate.StartUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DealerDiagnosticSystem.Models.ECU;

namespace DealerDiagnosticSystem
{
    public partial class ECUVersionsItem : UserControl
    {
        private IECU _ecu;
        private List<KeyValuePair<int, Dictionary<string, string>>> _updates; //KeyValuePair<ECUDBIdentifier, row containing current version info.>
	    private PageECUUpdate _pageECUUpdate;
	    private string _message;
		private bool _reflashinprogress;

		public string Message
		{
				get { return _message; }
		}

		public bool ReflashInProgress
		{
				get { return _reflashinprogress; }
				set { _reflashinprogress = value; }
		}

        public ECUVersionsItem(IECU ecu, List<KeyValuePair<int, Dictionary<string, string>>> updates, PageECUUpdate pageECUUpdate)
        {
		    mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();

		    ReflashInProgress = false;

			if (ecu.IconFilename != null)
			{
				ImageSource img = new System.Windows.Media.Imaging.BitmapImage(new Uri(ecu.IconFilename, UriKind.Relative));
				this.imgECU.Source = img;
			}
			string version;

			this.txtApplication.Content = ecu.ToString();
			// Reading Version can throw. The failure is shown as text, "UNKNOWN " followed by the
			// exception message, instead of aborting construction.
			try
			{
				version = ecu.Version;
			}
			catch (Exception ex)
			{
				version = "UNKNOWN " + ex.Message;
			}
            this.txtCurrentVersion.Content = version;
			_pageECUUpdate = pageECUUpdate;
		

			this._ecu = ecu;

			foreach (KeyValuePair<int, Dictionary<string, string>> kvp in updates)
			{
					if (kvp.Key == ecu.ECUDBIdentifier)
					{
						// Each matching row must contain the keys reflashfilesid,
						// reflashfilechecksum, versionname, recommendation, message and
						// reflashfilename, or the dictionary indexer throws. An id or checksum
						// that fails to parse becomes 0.
						int reflashfileid = 0;
						int.TryParse(kvp.Value["reflashfilesid"], out reflashfileid);

						int checksum = 0;
						int.TryParse(kvp.Value["reflashfilechecksum"], out checksum);

						this.cmbUpdateVersion.Items.Add(new ECUUpdateSelectionItem(kvp.Value["versionname"], reflashfileid, kvp.Value["recommendation"], kvp.Value["message"], kvp.Value["reflashfilename"], checksum, ecu, kvp.Value["versionname"]));
					}

					// This check runs once per row, matching or not, so the final visibility
					// reflects the item count after the last row. With an empty updates list none
					// of it runs.
					if (this.cmbUpdateVersion.Items.Count < 1) //there are no updates for this ECU
					{
							this.cmbUpdateVersion.Visibility = System.Windows.Visibility.Hidden;
							this.txtUpdateVersion.Visibility = System.Windows.Visibility.Visible;
							this.txtUpdateVersion.Content = Properties.Resources.NoUpdatesAvailable;
							this.btnGotoUpdate.Visibility = System.Windows.Visibility.Hidden;
							this.IsEnabled = false;
					}
					else //There is at least one ECU update available
					{
							this.cmbUpdateVersion.Visibility = System.Windows.Visibility.Visible;
							this.txtUpdateVersion.Visibility = System.Windows.Visibility.Hidden;
							this.btnGotoUpdate.Visibility = System.Windows.Visibility.Visible;
							this.cmbUpdateVersion.SelectedIndex = 0;
							this.IsEnabled = true;


							//Start the update right away when there is only one required update
							if (((cmbUpdateVersion.Items.Count == 1) && (updates.Count == 1) && 
								(kvp.Value["recommendation"].Equals("REQUIRED")) &&
			                     ((ecu.ECUDBIdentifier != 41) && (ecu.ECUDBIdentifier != 42) && (ecu.ECUDBIdentifier != 43))))
							{
						    // Auto-start requires all of the following: exactly one matching item,
						    // exactly one row in the whole list, a recommendation equal to
						    // "REQUIRED" (case-sensitive), and an identifier other than 41, 42 or
						    // 43. In every other case the user starts the update with
						    // btnGotoUpdate.
						    _pageECUUpdate.StartUpdate((ECUUpdateSelectionItem) cmbUpdateVersion.SelectedItem, Message);
                	}
            	}
			}

			// The list is stored only after the loop; the constructor itself reads the updates
			// parameter.
			_updates = updates;
      }

        private void btnGotoUpdate_Click(object sender, RoutedEventArgs e)
        {
            _pageECUUpdate.StartUpdate((ECUUpdateSelectionItem)cmbUpdateVersion.SelectedItem, Message);
        }

        private void cmbUpdateVersion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // SelectedIndex is -1 when nothing is selected, and in that case _message keeps its
            // previous value.
            if (cmbUpdateVersion.SelectedIndex >= 0)
            {
			    _message = ((ECUUpdateSelectionItem) cmbUpdateVersion.SelectedItem).Message.ToString();
                //if the message isn't empty, show it in the description textbox
                if (!_message.Equals(string.Empty))
                {
                    // An empty message leaves the description box showing whatever text it already
                    // held.
                    _pageECUUpdate.txtDescription.Text = _message;
               
                }
            }
        }
    }
}
