using System;

namespace DealerDiagnosticSystem.Models.Vehicle
{
    /// <summary>
    /// One service bulletin on the vehicle report (DataSet5).
    /// </summary>
    [Serializable]
    public class ReportBulletinItem
    {
        public String Description { get; set; }
        public String ClaimNumber { get; set; }
        public String RepairDate { get; set; }
    }
}
