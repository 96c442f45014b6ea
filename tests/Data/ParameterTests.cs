using System.Collections;
using PRIVIVAN.Data;
using Xunit;

namespace Tests.Data
{
    public class ParameterTests
    {
        [Fact]
        public void DataItemsForEcusFollowAccessLevelAndDefaultFlag()
        {
            using var db = new TestDatabase(TestDatabase.Sample);
            var layer = db.Layer;

            Assert.Equal(new[] { 10 }, layer.GetAllDataItemsForECUs(new ArrayList { 2, 3 }, 1));
            Assert.Equal(new[] { 10, 11 }, layer.GetAllDataItemsForECUs(new ArrayList { 2, 3 }, 2).OrderBy(i => i));
            Assert.Equal(new[] { 10 }, layer.GetDefaultDataItemsForECUs(new ArrayList { 2, 3 }, 2));
            Assert.Empty(layer.GetAllDataItemsForECUs(new ArrayList(), 2));
        }

        [Fact]
        public void DataItemRowsHaveTheShapeTheDescriptorsRead()
        {
            using var db = new TestDatabase(TestDatabase.Sample);
            var layer = db.Layer;

            var row = Assert.Single(layer.GetAllDataItems(2, 1));
            Assert.Equal(22, row.Length);
            Assert.Equal("Engine speed", row[0]);
            Assert.Equal("10", row[1].ToString());
            Assert.Equal(0.25, Convert.ToDouble(row[7]));
            // Flags come back as 1, which DataItemsCollection's int.TryParse reads as true.
            Assert.Equal("1", row[16].ToString());
            Assert.Equal(row, layer.GetDataItem(10));
            Assert.Null(layer.GetDataItem(12));   // AccessLevel 0
            var items = layer.GetDataItems(new List<int> { 10, 12 });
            Assert.Equal(2, items.Count);
            Assert.Null(items[1]);
            // By address (the data log reader's lookup): the same row without Signed.
            Assert.Equal(row.Take(21), Assert.Single(layer.GetDataItems(4096)));
            Assert.Null(layer.GetDataItems(4098));   // only an AccessLevel 0 item there
        }

        [Fact]
        public void FieldsServiceLampAndIconOfADataItem()
        {
            using var db = new TestDatabase(TestDatabase.Sample +
                "INSERT INTO ECUs VALUES (5,'NOAPP',9,'J1939',0,0,'7E5',0); INSERT INTO ECUsMapToDataItems VALUES (5,13,0);");
            var layer = db.Layer;

            Assert.Equal("8", layer.GetFieldForDataItem("GaugeDivisions", 10));
            Assert.Equal("", layer.GetFieldForDataItem("Id FROM Vehicles --", 10));
            Assert.Equal(11, layer.GetServiceLampDataItemId(3));
            Assert.Equal("gauge.png", layer.GetECUIconFromDataItemId(11));
            foreach (var other in new[] { layer, db.Open<Solnera_DataLayer_DB3>(), db.Open<CATTII_DataLayer_DB3>() })
                Assert.Null(other.GetECUIconFromDataItemId(13));   // its ECU has no application row
        }

        [Fact]
        public void EnumsUnitsAndUnitConversion()
        {
            using var db = new TestDatabase(TestDatabase.Sample);
            var layer = db.Layer;

            Assert.Equal(new Dictionary<int, string> { { 0, "Off" }, { 1, "On" } }, layer.GetAllEnums(11));
            var units = Assert.Single(layer.DataItemsMapToUnits(10));
            Assert.Equal(new[] { "kPa", "psi" }, new[] { units[1], units[2] });
            Assert.Equal(212m, layer.UnitConvert(100m, "c", "F"));
            Assert.Equal(0m, layer.UnitConvert(1m, "C", "K"));
        }

        [Fact]
        public void TableLookupInterpolatesBetweenTheNeighbouringRows()
        {
            using var db = new TestDatabase("INSERT INTO data_item_conversion VALUES ('T',0,0), ('T',10,100), ('T',20,150), ('T',30,300);");
            foreach (var layer in new[] { db.Layer, db.Open<Solnera_DataLayer_DB3>(), db.Open<CATTII_DataLayer_DB3>(), db.Open<Brivetia_EFI_DataLayer_DB3>() })
            {
                Assert.Equal(125, layer.GetDataItemTableLookupValue("T", 15));
                Assert.Equal(150, layer.GetDataItemTableLookupValue("T", 20));   // a table point gives its value
            }
        }

        [Fact]
        public void FreezeFrameAndHistoricalItems()
        {
            using var db = new TestDatabase(TestDatabase.Sample);
            var layer = db.Layer;

            var frame = Assert.Single(layer.GetAllFreezeFrameItems(2, 1));
            Assert.Equal(19, frame.Length);
            Assert.Equal("Engine speed", frame[0]);
            Assert.Equal(new Dictionary<int, string> { { 1, "On" } }, layer.GetAllFreezeFrameEnums(20));

            // Sorted by address, then byte offset.
            var history = layer.GetAllHistoricalDataItems(2, 1);
            Assert.Equal(new[] { "RPM", "HOURS" }, history.Select(r => r[2].ToString()));
            Assert.Empty(layer.GetAllHistoricalDataItems(2, 0));
        }
    }
}
