using System;

namespace DealerDiagnosticSystem.Models.Vehicle
{
    /// <summary>
    /// One trouble code on the vehicle report (DataSet2): the ECU it was read from, the code
    /// number, its status text and description.
    /// </summary>
    [Serializable]
    public class ReportTroubleCode
    {
        public String ECUName { get; set; }
        public String CodeNumber { get; set; }
        public String Status { get; set; }
        public String Description { get; set; }
    }
}
