namespace DealerDiagnosticSystem.Models.ECU
{
    /// <summary>
    /// Security access to the Synerject M3C engine controller: the same as M3DSecurity.
    /// </summary>
    public class M3CSecurity : M3DSecurity
    {
        public M3CSecurity(IECU ecu, bool develMode)
            : base(ecu, develMode)
        {
        }
    }
}
