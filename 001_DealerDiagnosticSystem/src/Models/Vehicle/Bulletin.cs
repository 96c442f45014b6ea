namespace DealerDiagnosticSystem
{
    /// <summary>
    /// A service bulletin as the vehicle lookup returns it (JSON array "bulletins"); the field
    /// names are the JSON names.
    /// </summary>
    public class Bulletin
    {
        public string bulletinDescription { get; set; }
        public string bulletinExpireDate { get; set; }
        public string claimNumber { get; set; }
        public string repairDate { get; set; }
        public string url { get; set; }
    }
}
