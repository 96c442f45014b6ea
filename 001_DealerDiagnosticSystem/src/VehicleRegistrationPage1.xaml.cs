/*
 * First step of vehicle registration: the user types a PIN, which is sent to the engine ECU, and
 * on success step 2 is added to the parent Grid. Cancel adds step 0 instead. Both navigations add
 * a new page on top of the parent's children and require the parent to be a Grid, or the cast
 * throws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using DealerDiagnosticSystem.Models.ECU;
using DealerDiagnosticSystem.UI.Windows;

namespace DealerDiagnosticSystem
{
	public partial class VehicleRegistrationPage1 : UserControl
	{
		PageProcedures _page;

		public VehicleRegistrationPage1(PageProcedures page)
		{
			
			mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

			InitializeComponent();
			_page = page;
			this.Loaded += VehicleRegistrationPage1_OnLoaded;
		}

		private void VehicleRegistrationPage1_OnLoaded(object sender, RoutedEventArgs e)
		{
			// Gives the PIN box logical focus once the page is loaded, so typing lands there.
			System.Windows.Input.FocusManager.SetFocusedElement(this, this.txtPIN);
		}

		private void VehicleRegistrationPage1_Loaded(object sender, RoutedEventArgs e)
		{
			txtPIN.Focus();
		}

		private void btnContinueVehicleRegistration1_Click(object sender, RoutedEventArgs e)
		{

			bool PINentered = false;

			string PINSent = txtPIN.Text;

			IECU MainECU = App.TheTool.EngineECU();

			
			// With no engine ECU the PIN is never sent, and the failure message is shown just as
			// when SendPin returns false.
			if (MainECU == null)
			{
			}
			else
			{
				if (MainECU.SendPin(PINSent))
				{
					PINentered = true;
				}
			}

			if (PINentered)
			{
				((Grid) this.Parent).Children.Add(new VehicleRegistrationPage2(MainECU,_page));
			}
			else
			{
				PRIVIVANMessageBox.Show(Properties.Resources.PINWriteFailed,PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok,false);
			}
		}

		private void btnCancelVehicleRegistration1_Click(object sender, RoutedEventArgs e)
		{
			((Grid)this.Parent).Children.Add(new VehicleRegistrationPage0(_page));
		}

		private void EnterClicked(object sender, KeyEventArgs e)
		{
			// Top-row digits are accepted only while fewer than six characters are present. With
			// "12345" one more digit is allowed; after that, further digits are blocked.
			if (e.Key >= Key.D0 && e.Key <= Key.D9)
			{
				if (((TextBox) sender).Text.Length >= 6)
				{
					e.Handled = true;
				}
				else
				{
					e.Handled = false;
				}
			}
			else
			{
				// Every other key is blocked unless a check below re-allows it. Return still
				// triggers Continue, the arrows, Delete and Backspace pass, and keypad digits
				// follow the same six-character limit.
				e.Handled = true;

				if (e.Key == Key.Return)
				{
					btnContinueVehicleRegistration1_Click(sender, e);
				}

				if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Delete || e.Key == Key.Back)
				{
					e.Handled = false;
				}

				if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9 && ((TextBox) sender).Text.Length < 6)
				{
					e.Handled = false;
				}
			}
		}
	}
}
