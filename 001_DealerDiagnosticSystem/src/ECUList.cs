namespace DealerDiagnosticSystem
{
    /// <summary>
    /// ECU database identifiers by the role that changes how an update ends (ECUUpdateComplete):
    /// a unit powered from the battery's negative lead, and the units that need their PIN
    /// entered again. No ECU row of this program's database has these roles, so the values are
    /// negative and match no database identifier.
    /// </summary>
    public static class ECUList
    {
        public enum ECUDBIdentByRole
        {
            NegativeLead = -1,
            TCC = -2,
            AT2TCC = -3
        }
    }
}
