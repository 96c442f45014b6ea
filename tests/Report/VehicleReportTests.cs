using System.Runtime.CompilerServices;
using System.Xml.Linq;
using DealerDiagnosticSystem.Models.Vehicle;
using Newtonsoft.Json;
using Xunit;

namespace Tests.Report
{
    public class VehicleReportTests
    {
        // ReportPage1 binds these lists to the data sets of Resources\VehicleReport.rdlc by name.
        private static readonly (string DataSet, Type Row)[] Bindings =
        {
            ("DataSet1", typeof(DealerVehicleReportInfo)),
            ("DataSet2", typeof(ReportTroubleCode)),
            ("DataSet3", typeof(ReportDataItem)),
            ("DataSet4", typeof(ReportDataItem)),
            ("DataSet5", typeof(ReportBulletinItem)),
        };

        [Fact]
        public void ReportDefinitionFieldsAreTheBoundRowsProperties()
        {
            XDocument report = XDocument.Load(ReportDefinitionPath());
            XNamespace rdl = "http://schemas.microsoft.com/sqlserver/reporting/2008/01/reportdefinition";
            foreach (var (dataSet, row) in Bindings)
            {
                XElement set = report.Descendants(rdl + "DataSet").Single(d => (string)d.Attribute("Name") == dataSet);
                string[] fields = set.Descendants(rdl + "DataField").Select(f => f.Value).ToArray();
                Assert.NotEmpty(fields);
                foreach (string field in fields)
                    Assert.True(row.GetProperty(field)?.GetGetMethod() != null, dataSet + " field " + field + " is no property of " + row.Name);
            }
            // Every field a tablix shows is declared by the data set the tablix names.
            foreach (XElement tablix in report.Descendants(rdl + "Tablix"))
            {
                string dataSet = tablix.Element(rdl + "DataSetName").Value;
                var declared = report.Descendants(rdl + "DataSet").Single(d => (string)d.Attribute("Name") == dataSet)
                    .Descendants(rdl + "Field").Select(f => (string)f.Attribute("Name")).ToHashSet();
                foreach (string value in tablix.Descendants(rdl + "Value").Select(v => v.Value).Where(v => v.StartsWith("=Fields!")))
                    Assert.Contains(value.Substring("=Fields!".Length).Replace(".Value", ""), declared);
            }
        }

        [Fact]
        public void SavedReportKeepsTheVehiclesReportCollections()
        {
            // The vehicle is built without its constructor, which needs the running program's data layer.
            var vehicle = (Vehicle)RuntimeHelpers.GetUninitializedObject(typeof(Vehicle));
            vehicle.ReportTroubleCodes = new List<ReportTroubleCode> { new ReportTroubleCode { ECUName = "ENGINE CONTROL MODULE", CodeNumber = "P0335", Status = "Active", Description = "Crank sensor" } };
            vehicle.ReportDataItems = new List<ReportDataItem> { new ReportDataItem { ECUName = "ENGINE CONTROL MODULE", Name = "Engine speed", Value = "850", Unit = "rpm", AccessLevel = 2 } };
            vehicle.ReportBulletinItems = new List<ReportBulletinItem> { new ReportBulletinItem { Description = "Update ECM", ClaimNumber = "C-17", RepairDate = "2026-12-01" } };

            // ReportPage1 writes the vehicle as indented JSON and reads the archive back into a vehicle.
            string saved = JsonConvert.SerializeObject(vehicle, Formatting.Indented);
            var archived = (Vehicle)RuntimeHelpers.GetUninitializedObject(typeof(Vehicle));
            JsonConvert.PopulateObject(saved, archived);

            ReportBulletinItem bulletin = Assert.Single(archived.GetReportBulletinItems());
            Assert.Equal(("Update ECM", "C-17", "2026-12-01"), (bulletin.Description, bulletin.ClaimNumber, bulletin.RepairDate));
            ReportTroubleCode code = Assert.Single(archived.ReportTroubleCodes);
            Assert.Equal(("ENGINE CONTROL MODULE", "P0335", "Active", "Crank sensor"), (code.ECUName, code.CodeNumber, code.Status, code.Description));
            ReportDataItem item = Assert.Single(archived.ReportDataItems);
            Assert.Equal(("Engine speed", "850", "rpm", 2), (item.Name, item.Value, item.Unit, item.AccessLevel));
        }

        private static string ReportDefinitionPath()
        {
            for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string path = Path.Combine(dir.FullName, "001_DealerDiagnosticSystem", "src", "Resources", "VehicleReport.rdlc");
                if (File.Exists(path))
                    return path;
            }
            throw new FileNotFoundException("VehicleReport.rdlc not found above " + AppContext.BaseDirectory);
        }
    }
}
