namespace DealerDiagnosticSystem.Models.ECU
{
    /// <summary>
    /// Ids of ECUs in the ECUs table (IECU.ECUDBIdentifier). EngineM3D, EPS and Gauge are the
    /// Fentanex units that Tool.getECUFromId makes for 41, 42 and 43. The tree names no id for
    /// Cluster, PowerSteering, MeterPanel and RPMMeter; they take ids that Tool.getECUFromId does
    /// not make (30 to 33), so their branches stay unused until the ECUs table says otherwise.
    /// </summary>
    public enum ECUDBIdentifiers
    {
        Cluster = 30,
        PowerSteering = 31,
        MeterPanel = 32,
        RPMMeter = 33,
        EngineM3D = 41,
        EPS = 42,
        Gauge = 43
    }
}
