/*
 * A dialog for choosing a time range of logged data and a file name for a cropped copy of it. The
 * constructor gets the full range as DateTime tick counts and sets it as the limits of a two-thumb
 * range slider. Each thumb's handler shows its position as a time of day. On OK, the typed name is
 * checked. If it is valid, CreateCroppedFile is raised with the name, the "only displayed items"
 * choice and the two thumb positions as ticks. The dialog never writes the file itself, and it
 * stays open after raising the event.
 */
namespace DealerDiagnosticSystem.UI.Windows
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using System.Windows.Shapes;
    using DealerDiagnosticSystem.UI.Windows;
    using Xceed.Wpf.Toolkit;

    /// <summary>
    /// Interaction logic for DataLoggerCropSaveDialogBox.xaml
    /// </summary>
    public partial class DataLoggerCropSaveDialogBox : Window
    {
        /// <summary>
        /// Subscribers do the actual cropping; if nothing is subscribed, OK only validates the name
        /// and nothing else happens.
        /// </summary>
        public event CropDelegate CreateCroppedFile;   // event

        public delegate void CropDelegate(object sender, DataFileNameEventArgs e);

        /// <summary>
        /// Carries the user's choices to the subscriber. StartTicks and EndTicks are DateTime tick
        /// counts taken from the slider thumbs.
        /// </summary>
        public class DataFileNameEventArgs: EventArgs
        {
            public string DataFileName { get; set; }
            public bool OnlyDisplayedDataItems { get; set; }

            public long StartTicks;
            public long EndTicks;
        }

        /// <summary>
        /// Set once closing has begun, so CloseWindow does not call Close a second time.
        /// </summary>
        private bool IsClosing = false;
        private string _datafilename;
        private string _defaultname;
        /// <summary>
        /// Setting this also copies the value into the filename text box, so it must be set after
        /// InitializeComponent has created the controls.
        /// </summary>
        public string DefaultName
        {
            get
            {
                return _defaultname;
            }
            set
            {
                _defaultname = value;
                this.txtFilename.Text = _defaultname;
            }
        }

        /// <summary>
        /// Both arguments are DateTime ticks (100-nanosecond units). For example, 36,000,000,000
        /// ticks on day zero shows as "01:00:00.000". Only the time of day is shown, so the date
        /// part is not visible in the labels.
        /// </summary>
        public DataLoggerCropSaveDialogBox(Int64 start_time, Int64 end_time)
        {
            // select the correct theme for our UI
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);

            InitializeComponent();

            Logging.Log.Debug("DataLoggerCropSaveDialogBox");
            Title = App.WindowTitle(Title);

            DateTime dtm_start_time = new DateTime(start_time);
            lblStartPosition.Content = dtm_start_time.ToString("HH:mm:ss.fff");

            DateTime dtm_end_time = new DateTime(end_time);
            lblEndPosition.Content = dtm_end_time.ToString("HH:mm:ss.fff");

            // Both thumbs start at the ends of the range, so by default the whole recording is
            // selected. The ValueChanged handlers are attached after the thumbs are set, so they
            // do not fire for these initial values.
            chartRangeSlider.Maximum = end_time;
            chartRangeSlider.Minimum = start_time;
            chartRangeSlider.UpperSlider.Value = end_time;
            chartRangeSlider.LowerSlider.Value = start_time;
            chartRangeSlider.LowerSlider.ValueChanged += sliderStart_ValueChanged;
            chartRangeSlider.UpperSlider.ValueChanged += sliderEnd_ValueChanged;

        }

        /// <summary>
        /// Precondition: _datafilename has been set, which btnOk_Click does right before calling
        /// this. Surrounding whitespace is trimmed, and the trimmed name is what goes to
        /// subscribers.
        /// </summary>
        protected void OnCreateCroppedFile()
        {
            bool error = false;

            _datafilename = _datafilename.Trim();

            // A name is rejected if, after trimming, it contains any character that is invalid in
            // a file name or is empty. Rejection shows a message and leaves the dialog open.
            if (_datafilename.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) != -1)
            {
                error = true;
            }
            if (_datafilename.Equals(string.Empty))
            {
                error = true;
            }

            if (error)
            {
                PRIVIVANMessageBox.Show(Properties.Resources.NotAValidFilename, PRIVIVANMessageBox.PRIVIVANMessageBoxButton.Ok, false);
                return;
            }

            if (CreateCroppedFile!= null)
            {
                DataFileNameEventArgs args = new DataFileNameEventArgs();
                args.DataFileName = _datafilename;
                args.OnlyDisplayedDataItems = (Boolean)chkOnlyDisplayed.IsChecked;
                // Slider values are doubles, and the casts drop any fractional tick.
                args.StartTicks = (long)chartRangeSlider.LowerSlider.Value;
                args.EndTicks = (long)chartRangeSlider.UpperSlider.Value;
                CreateCroppedFile(this, args);
            }
        }

        /// <summary>
        /// Keeps the start label in step with the lower thumb, using the same time-of-day format as
        /// the constructor.
        /// </summary>
        private void sliderStart_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Int64 start_ticks = (Int64)chartRangeSlider.LowerSlider.Value;
            DateTime dtm_start = new DateTime(start_ticks);
            lblStartPosition.Content = dtm_start.ToString("HH:mm:ss.fff");
        }

        private void sliderEnd_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Int64 end_ticks = (Int64)chartRangeSlider.UpperSlider.Value;
            DateTime dtm_end = new DateTime(end_ticks);
            lblEndPosition.Content = dtm_end.ToString("HH:mm:ss.fff");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.CloseWindow();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            _datafilename = this.txtFilename.Text.ToString();
            this.OnCreateCroppedFile();
        }

        private void OnDeactivated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Marks the window as closing whatever started the close (the title bar or CloseWindow),
        /// which keeps CloseWindow from calling Close again.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            IsClosing = true;
            base.OnClosing(e);
        }

        private void CloseWindow()
        {
            if (IsClosing == false)
            {
                IsClosing = true;
                this.Close();
            }
        }
    }
}
