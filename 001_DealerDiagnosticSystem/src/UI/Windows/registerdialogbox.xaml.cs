/*
 * A two-step registration dialog. One container holds either the dealer-number page or the
 * dealer-info page. Both pages are created once in the constructor, each holding a reference back
 * to this dialog. ShowDealerNumber and ShowDealerInfo swap which page is shown, playing the
 * "Storyboard1" resource and moving keyboard focus to that page's first field.
 */
namespace DealerDiagnosticSystem.UI.Windows
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using DealerDiagnosticSystem.UI.Windows;

    /// <summary>
    /// Interaction logic for RegisterDialogBox.xaml
    /// </summary>
    public partial class RegisterDialogBox : Window
    {
        PageEnterDealerNumber _pageEnterDealerNumber;
        PageEnterDealerInfo _pageEnterDealerInfo;

        public RegisterDialogBox()
        {
             // select the correct theme for our UI
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

           InitializeComponent();

            Logging.Log.Debug("RegisterDialogBox");
            Title = App.WindowTitle(Title);
            // The pages are kept and reused, so moving back and forth does not recreate them or
            // lose what they hold.
            _pageEnterDealerNumber = new PageEnterDealerNumber(this);
            _pageEnterDealerInfo = new PageEnterDealerInfo(this);

            mainContainer.Children.Add(_pageEnterDealerNumber);
            FocusManager.SetFocusedElement(this, _pageEnterDealerNumber.txtDealerNumber);
        }

        public void ShowDealerNumber()
        {
            (this.Resources["Storyboard1"] as Storyboard).Begin();
            mainContainer.Children.Clear();
            mainContainer.Children.Add(_pageEnterDealerNumber);
            FocusManager.SetFocusedElement(this, _pageEnterDealerNumber.txtDealerNumber);
        }

        /// <summary>
        /// Fills the info page from the given dictionary before showing it, so the page is already
        /// populated when it appears.
        /// </summary>
        public void ShowDealerInfo(Dictionary<string, string> dealerinfo)
        {
            (this.Resources["Storyboard1"] as Storyboard).Begin();
            mainContainer.Children.Clear();
            _pageEnterDealerInfo.SetDealerInfo(dealerinfo);
            mainContainer.Children.Add(_pageEnterDealerInfo);
            FocusManager.SetFocusedElement(this, _pageEnterDealerInfo.txtDealerName);
        }
    }
}
