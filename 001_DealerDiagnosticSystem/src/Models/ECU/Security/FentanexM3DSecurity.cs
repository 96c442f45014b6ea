namespace DealerDiagnosticSystem.Models.ECU
{
    /// <summary>
    /// Security access to the Fentanex M3D engine controller: the same as M3DSecurity.
    /// </summary>
    public class FentanexM3DSecurity : M3DSecurity
    {
        public FentanexM3DSecurity(IECU ecu, bool develMode)
            : base(ecu, develMode)
        {
        }
    }
}
