// Stand-in for Microsoft.Reporting.WinForms (assembly Microsoft.ReportViewer.WinForms): ReportViewer, LocalReport,
// ReportDataSource, DisplayMode, ZoomMode; only the members 001 calls.
// RefreshReport renders the loaded report definition (RDL/RDLC) plainly: each body Textbox with a constant
// value as a line of text, each Tablix as a grid whose column headers are its constant rows and whose
// detail rows ("=Fields!Name.Value" cells; a tablix without constant rows has no header) repeat once per item of the data source bound to its DataSetName.
// A field is read from the item's public property of the DataField's name. Other expressions are shown as written.
namespace Microsoft.Reporting.WinForms
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using System.Xml.Linq;

    public enum DisplayMode
    {
        PrintLayout
    }

    public enum ZoomMode
    {
        FullPage
    }

    public class ReportDataSource
    {
        public ReportDataSource(string name, IEnumerable dataSourceValue)
        {
            Name = name;
            Value = dataSourceValue;
        }

        public string Name { get; set; }
        /// <summary>
        /// Value is an IEnumerable here, while ReportDataSource.Value in the library is an object
        /// that can also hold a DataTable; a DataTable is not an IEnumerable, so it cannot be
        /// passed to this stub.
        /// </summary>
        public IEnumerable Value { get; set; }
    }

    public class LocalReport
    {
        public LocalReport()
        {
            DataSources = new Collection<ReportDataSource>();
        }

        public Collection<ReportDataSource> DataSources { get; private set; }

        internal XDocument Definition { get; private set; }

        public void LoadReportDefinition(Stream report)
        {
            Definition = XDocument.Load(report);
        }
    }

    public class ReportViewer : UserControl
    {
        private static readonly Regex FieldExpression = new Regex(@"^=\s*Fields!(\w+)\.Value\s*$");
        private readonly FlowLayoutPanel _page = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.White
        };

        public ReportViewer()
        {
            LocalReport = new LocalReport();
            Controls.Add(_page);
            _page.Resize += (s, e) => FitWidths();
        }

        public LocalReport LocalReport { get; private set; }
        /// <summary>
        /// This value is stored but never read, so no zoom is applied; in ReportViewer this
        /// property sets how the rendered page is scaled, and FullPage fits the whole page in view.
        /// </summary>
        public ZoomMode ZoomMode { get; set; }

        /// <summary>PrintLayout, the one mode there is: the page on grey with a margin.</summary>
        public void SetDisplayMode(DisplayMode mode)
        {
            BackColor = Color.Gray;
            _page.Margin = new Padding(10);
        }

        public void RefreshReport()
        {
            _page.Controls.Clear();
            XDocument definition = LocalReport.Definition;
            // With no definition loaded, this stub leaves a blank page, whereas ReportViewer shows
            // an error that the report definition has not been specified.
            if (definition == null)
                return;
            XElement body = definition.Descendants().FirstOrDefault(e => e.Name.LocalName == "Body");
            if (body == null)
                return;
            Render(body);
            FitWidths();
        }

        private void Render(XElement container)
        {
            foreach (XElement item in container.Elements())
            {
                if (item.Name.LocalName == "Tablix")
                    _page.Controls.Add(Table(item));
                else if (item.Name.LocalName == "Textbox")
                {
                    string text = Value(item, null);
                    if (!string.IsNullOrEmpty(text))
                        _page.Controls.Add(new Label { Text = text, AutoSize = true, Font = new Font(Font.FontFamily, 11, FontStyle.Bold) });
                }
                else
                    Render(item);
            }
        }

        private Control Table(XElement tablix)
        {
            XElement name = tablix.Elements().FirstOrDefault(e => e.Name.LocalName == "DataSetName");
            ReportDataSource source = name == null ? null : LocalReport.DataSources.FirstOrDefault(d => d.Name == name.Value);
            // A DataSetName with no matching data source gives a table with no detail rows here,
            // whereas ReportViewer reports that no data source instance was supplied.
            IList<object> items = source == null || source.Value == null ? new List<object>() : source.Value.Cast<object>().ToList();
            DataGridView grid = new DataGridView
            {
                ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, ScrollBars = ScrollBars.None,
                ColumnHeadersVisible = false
            };
            foreach (XElement row in tablix.Descendants().Where(e => e.Name.LocalName == "TablixRow"))
            {
                XElement[] cells = row.Descendants().Where(e => e.Name.LocalName == "Textbox").ToArray();
                while (grid.Columns.Count < cells.Length)
                    grid.Columns.Add("c" + grid.Columns.Count, string.Empty);
                bool detail = cells.Any(c => FieldExpression.IsMatch(Expression(c)));
                if (!detail)
                {
                    grid.ColumnHeadersVisible = true;
                    for (int i = 0; i < cells.Length; i++)
                        grid.Columns[i].HeaderText = Value(cells[i], null);
                    continue;
                }
                foreach (object item in items)
                    grid.Rows.Add(cells.Select(c => (object)Value(c, item)).ToArray());
            }
            grid.Height = (grid.ColumnHeadersVisible ? grid.ColumnHeadersHeight : 0) + grid.Rows.Cast<DataGridViewRow>().Sum(r => r.Height) + 3;
            return grid;
        }

        private static string Expression(XElement textbox)
        {
            XElement value = textbox.Descendants().FirstOrDefault(e => e.Name.LocalName == "Value");
            return value == null ? string.Empty : value.Value;
        }

        /// <summary>A textbox's text: a constant as written, a field read from the item, another expression as written.</summary>
        private static string Value(XElement textbox, object item)
        {
            string expression = Expression(textbox);
            Match field = FieldExpression.Match(expression);
            if (!field.Success)
                return expression;
            if (item == null)
                return string.Empty;
            PropertyDescriptor property = TypeDescriptor.GetProperties(item).Find(field.Groups[1].Value, false);
            object value = property == null ? null : property.GetValue(item);
            return value == null ? string.Empty : value.ToString();
        }

        private void FitWidths()
        {
            foreach (Control control in _page.Controls)
            {
                if (control is DataGridView)
                    control.Width = Math.Max(100, _page.ClientSize.Width - 25);
            }
        }
    }
}
