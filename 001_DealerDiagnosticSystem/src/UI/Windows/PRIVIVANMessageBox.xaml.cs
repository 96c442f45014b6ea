/*
 * Shows a modal message window and returns which button closed it. Every public Show and
 * ShowWithCheckbox overload goes through InitAndShow. InitAndShow builds the window, reveals the
 * requested buttons through EnableButton using the _buttonProps table, and fills either a text
 * block or a web browser with the message before blocking in ShowDialog. button_Click maps the
 * clicked button's Tag back to a result and closes the window. When the acknowledgement checkbox
 * is shown, Ok closes only if the box is ticked.
 */
using System.Windows;
using System.Windows.Controls;
using DealerDiagnosticSystem.Properties;
using System.Windows.Input;
using System;
using System.Collections.Generic;
using mkLibrary.ThemeSelector;
using System.Text;

namespace DealerDiagnosticSystem.UI.Windows
{
    /// <summary>
    /// Interaction logic for PRIVIVANMessageBox.xaml
    /// </summary>
    public partial class PRIVIVANMessageBox : Window
    {
        /// <summary>
        /// One entry per button enum value: the caption, the name of the XAML control that displays
        /// it, and the result stored when it is clicked.
        /// </summary>
        private struct ButtonProperties
        {
            public Image Image;
            public string Text;
            public string ButtonName;
            public PRIVIVANMessageBoxResult Result;
        }

        /// <summary>
        /// Starts as Abort in the constructor and only changes in button_Click, so closing the
        /// window any other way returns Abort.
        /// </summary>
        private PRIVIVANMessageBoxResult _result;

        /// <summary>
        /// Several values share one control: Yes reuses buttonOk, and No and Ignore reuse
        /// buttonCancel. When two of them are enabled, the one enabled later sets the caption and
        /// Tag.
        /// </summary>
        private Dictionary<PRIVIVANMessageBoxButton, ButtonProperties> _buttonProps = new Dictionary<PRIVIVANMessageBoxButton, ButtonProperties> {
            {PRIVIVANMessageBoxButton.Ok, new ButtonProperties(){Image = null, Text = Properties.Resources.OK, ButtonName = "buttonOk", Result = PRIVIVANMessageBoxResult.Ok}},
            {PRIVIVANMessageBoxButton.Cancel, new ButtonProperties{Image = null, Text = Properties.Resources.Cancel, ButtonName = "buttonCancel", Result = PRIVIVANMessageBoxResult.Cancel}},
            {PRIVIVANMessageBoxButton.Yes, new ButtonProperties(){Image = null, Text = Properties.Resources.Yes, ButtonName = "buttonOk", Result = PRIVIVANMessageBoxResult.Yes}},
            {PRIVIVANMessageBoxButton.No, new ButtonProperties{Image = null, Text = Properties.Resources.No, ButtonName = "buttonCancel", Result = PRIVIVANMessageBoxResult.No}},
            {PRIVIVANMessageBoxButton.Retry, new ButtonProperties(){Image = null, Text = Properties.Resources.Retry, ButtonName = "buttonRetry", Result = PRIVIVANMessageBoxResult.Retry}},
            {PRIVIVANMessageBoxButton.Abort, new ButtonProperties{Image = null, Text = Properties.Resources.Abort, ButtonName = "buttonAbort", Result = PRIVIVANMessageBoxResult.Abort}},
            {PRIVIVANMessageBoxButton.Ignore, new ButtonProperties{Image = null, Text = Properties.Resources.Ignore, ButtonName = "buttonCancel", Result = PRIVIVANMessageBoxResult.Ignore}}
       };

        [Flags]
        public enum PRIVIVANMessageBoxButton
        {
            Ok =        0,
            Cancel =    1,
            Yes =       2,
            No =        3,
            Retry =     4,
            Abort =     5,
            Ignore =    6
        }

        public enum PRIVIVANMessageBoxResult
        {
            Ok =        0,
            Cancel =    1,
            Yes =       2,
            No =        3,
            Retry =     4,
            Abort =     5,
            Ignore =    6
        }

        public static PRIVIVANMessageBoxResult Show(string text, PRIVIVANMessageBoxButton buttons, bool isHTML = false)
        {
            // NaN width and height leave the window sized automatically by WPF.
            return InitAndShow(text, null, buttons, double.NaN, double.NaN, isHTML);
        }

        public static PRIVIVANMessageBoxResult Show(string text, PRIVIVANMessageBoxButton buttons, double width, double height, bool isHTML = false)
        {
            return InitAndShow(text, null, buttons, width, height, isHTML);
        }

        public static PRIVIVANMessageBoxResult ShowWithCheckbox(string text, string checkboxMessage, PRIVIVANMessageBoxButton buttons, bool isHTML = false)
        {
            return InitAndShow(text, checkboxMessage, buttons, Double.NaN, Double.NaN, isHTML);
        }

        public static PRIVIVANMessageBoxResult ShowWithCheckbox(string text, string checkboxMessage, PRIVIVANMessageBoxButton buttons, double width, double height, bool isHTML = false)
        {
            return InitAndShow(text, checkboxMessage, buttons, width, height, isHTML);
        }

        /// <summary>
        /// WPF windows need a single-threaded apartment thread, so the check runs before any UI
        /// object is created. The three named buttons start collapsed, so only those that
        /// EnableButton reveals are shown.
        /// </summary>
        private PRIVIVANMessageBox()
        {
            if (System.Threading.Thread.CurrentThread.GetApartmentState() != System.Threading.ApartmentState.STA)
            {
                throw new System.Exception("PRIVIVANMessageBox can only be used from a single threaded apartment thread.");
            }
            
            MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            Logging.Log.Debug("PRIVIVANMessageBox");

            Title = App.WindowTitle(Title);
            
            buttonAbort.Visibility = Visibility.Collapsed;
            buttonOk.Visibility = Visibility.Collapsed;
            buttonCancel.Visibility = Visibility.Collapsed;

            _result = PRIVIVANMessageBoxResult.Abort;
        }
            
        /// <summary>
        /// The order of the checks below matters for shared controls: Cancel, Abort, Ignore, No,
        /// Retry and then Yes. Each later call overrides the caption and Tag of a shared control
        /// and takes focus.
        /// </summary>
        private static PRIVIVANMessageBoxResult InitAndShow(string text, string checkboxMessage, PRIVIVANMessageBoxButton buttons, double width, double height, bool isHTML = false)
        {
            var me = new PRIVIVANMessageBox();

            // A null message keeps the checkbox hidden; any other string, including an empty one,
            // shows it.
            if (null != checkboxMessage)
            {
                me.chkAcknowledgement.Content = checkboxMessage;
                me.chkAcknowledgement.Visibility = Visibility.Visible;
            }

            if (0 == (buttons & PRIVIVANMessageBoxButton.Ok))
            {
                EnableButton(me, PRIVIVANMessageBoxButton.Ok);
            }

            if (PRIVIVANMessageBoxButton.Cancel == (buttons & PRIVIVANMessageBoxButton.Cancel))
            {
                EnableButton(me, PRIVIVANMessageBoxButton.Cancel);
            }

            if (PRIVIVANMessageBoxButton.Abort == (buttons & PRIVIVANMessageBoxButton.Abort))
            {
                EnableButton(me, PRIVIVANMessageBoxButton.Abort);
            }

            if (PRIVIVANMessageBoxButton.Ignore == (buttons & PRIVIVANMessageBoxButton.Ignore))
            {
                EnableButton(me, PRIVIVANMessageBoxButton.Ignore);
            }

            if (PRIVIVANMessageBoxButton.No == (buttons & PRIVIVANMessageBoxButton.No))
            {
                EnableButton(me, PRIVIVANMessageBoxButton.No);
            }

            if (PRIVIVANMessageBoxButton.Retry == (buttons & PRIVIVANMessageBoxButton.Retry))
            {
                EnableButton(me, PRIVIVANMessageBoxButton.Retry);
            }

            if (PRIVIVANMessageBoxButton.Yes == (buttons & PRIVIVANMessageBoxButton.Yes))
            {
                EnableButton(me, PRIVIVANMessageBoxButton.Yes);
            }

            if(isHTML)
            {
                StringBuilder html = new StringBuilder();
                html.Append("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">");
                html.Append("<html><head><meta charset=\"UTF-8\">");
                html.Append("</head><body>");
                html.Append("<p align=center>");
                // The text is inserted as is, so markup in it is rendered by the browser.
                html.Append(text);
                html.Append("</p>");
                html.Append("</body></html>");

                // The text block is swapped for the browser control, and the window stops sizing
                // itself to content.
                me.SizeToContent = SizeToContent.Manual;
                me.txtBlockMessage.Visibility = Visibility.Collapsed;
                me.webBrowserMessage.Visibility = Visibility.Visible;
                me.webBrowserMessage.NavigateToString(html.ToString());
            }
            else
            {
                me.SizeToContent = SizeToContent.WidthAndHeight;
                me.txtBlockMessage.Visibility = Visibility.Visible;
                me.webBrowserMessage.Visibility = Visibility.Collapsed;
                me.txtBlockMessage.Text = text;
            }

            // Width and height are applied last and are NaN for the overloads that take no size.
            me.Width = width;
            me.Height = height;

            if (false == me.IsVisible)
            {
                me.ShowDialog();
            }

            // This is the result stored by button_Click, or Abort if no button closed the window.
            return me._result;
        }

        private static void EnableButton(PRIVIVANMessageBox me, PRIVIVANMessageBoxButton button)
        {
            // The control is looked up by its XAML name from the table. If no control has that
            // name, nothing happens.
            var ctrl = (Button)me.FindName(me._buttonProps[button].ButtonName);
            if (null != ctrl)
            {
                ctrl.Visibility = Visibility.Visible;
                ctrl.Content = me._buttonProps[button].Text;
                ctrl.Tag = button;
                // Focus moves on every call, so the last button enabled in InitAndShow ends up
                // focused.
                FocusManager.SetFocusedElement(me, ctrl);
            }
        }

        private void PRIVIVANMessageBox_Closed(object sender, EventArgs e)
        {
        }


        private void button_Click(object sender, EventArgs e)
        {
            // Tag holds the enum value stored by EnableButton, which for a shared control is the
            // last value enabled on it.
            var pressed = (PRIVIVANMessageBoxButton)((Button)sender).Tag;
            _result = _buttonProps[pressed].Result;

            // The checkbox only gates Ok. With the box unticked, Ok records its result but leaves
            // the window open, while every other button closes it at once.
            if ((Visibility.Visible == chkAcknowledgement.Visibility) && (PRIVIVANMessageBoxButton.Ok == pressed))
            {
                if (true == chkAcknowledgement.IsChecked)
                {
                    Close();
                }
            }
            else
            {
                Close();
            }
        }
    }
}
