using System;

namespace DealerDiagnosticSystem.Models.Vehicle
{
    /// <summary>
    /// One data item value on the vehicle report (DataSet3 for live items, DataSet4 for historical
    /// items). Vehicle.GetReportDataItems keeps the items whose AccessLevel is at or below the
    /// tool's access level.
    /// </summary>
    [Serializable]
    public class ReportDataItem
    {
        public String ECUName { get; set; }
        public String Name { get; set; }
        public String Value { get; set; }
        public String Unit { get; set; }
        public Int32 AccessLevel { get; set; }
    }
}
