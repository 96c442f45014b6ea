namespace DealerDiagnosticSystem
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Dealer TCD Item
    /// </summary>
    public partial class TroubleCodeItem : UserControl
    {
        /// <summary>
        /// Filled once in the constructor from the data layer for the current vehicle; there are no
        /// setters, so the values never refresh if the vehicle changes.
        /// </summary>
        private string _conditions;
        private string _recovery;
        private string _url;

        /// <summary>
        /// Gets the conditions.
        /// </summary>
        public string Conditions { get { return this._conditions; } }

        /// <summary>
        /// Gets the recovery.
        /// </summary>
        public string Recovery { get { return this._recovery; } }

        /// <summary>
        /// Gets the URL.
        /// </summary>
        public string URL { get { return this._url; } }

        private string _code;
        private int _id;
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        public int Id { get { return _id; } set { _id = value; } }

        /// <summary>
        /// Gets or sets the detail.
        /// </summary>
        /// <value>The detail.</value>
        public string Detail { get; set; }

        private bool _diagnosticsAvailable;

        /// <summary>
        /// Gets or sets a value indicating whether [diagnostics available].
        /// </summary>
        /// <value><c>true</c> if [diagnostics available]; otherwise, <c>false</c>.</value>
        public bool DiagnosticsAvailable
        {
            // Also shows or hides the wrench icon, so it must not be set before
            // InitializeComponent has created WrenchIcon.
            get
            {
                return this._diagnosticsAvailable;
            }
            set
            {
                this._diagnosticsAvailable = value;
                if (!this._diagnosticsAvailable)
                {
                    // Hidden rather than Collapsed keeps the icon's column width, so rows stay
                    // aligned whether or not diagnostics exist.
                    this.WrenchIcon.Visibility = Visibility.Hidden;
                }
                else
                {
                    this.WrenchIcon.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TroubleCodeItem" /> class.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="code">The code.</param>
        public TroubleCodeItem(int id, string code)
        {
            this._id = id;
            this._code = code;
            // All four lookups use the vehicle that is current at construction time; an item built
            // before a vehicle switch keeps the old vehicle's text.
            this._conditions = App.TheDataLayer.GetConditionsDTC(code, App.TheTool.CurrentVehicleId);
            this._recovery = App.TheDataLayer.GetRecoveryDTC(code, App.TheTool.CurrentVehicleId);
            this._url = App.TheDataLayer.GetURLDTC(code, App.TheTool.CurrentVehicleId);
            // Detail is looked up by the numeric id, while the other three lookups use the code
            // string.
            this.Detail = App.TheDataLayer.GetTroubleCodeDetailDescription(id, App.TheTool.CurrentVehicleId);
            // The theme is selected before InitializeComponent, so the loaded XAML resolves
            // against that theme.
            mkLibrary.ThemeSelector.MkThemeSelector.SelectTheme(this);
            this.InitializeComponent();
        }

        /// <summary>
        /// Wrenches the mouse left button down.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseButtonEventArgs" /> instance containing the event data.</param>
        private void diagnostics_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The detail and procedure are filled before the tabs are enabled and selected, so the
            // diagnostics tab never shows empty content.
            App.TheMainWindow.pageTroubleCodes.SetTroubleCodeDetail(this);
            App.TheMainWindow.pageTroubleCodes.SetDiagnosticProcedure(this);
            App.TheMainWindow.pageTroubleCodes.tabTroubleCodeDetail.IsEnabled = true;
            App.TheMainWindow.pageTroubleCodes.tabTroubleCodeDiagnostics.IsEnabled = true;
            App.TheMainWindow.pageTroubleCodes.tabTroubleCodeDiagnostics.IsSelected = true;
            // Marks the preview event handled so the press does not tunnel or bubble on to the
            // list row under the icon.
            e.Handled = true;
        }

    }
}
