/*
 * Writes Offset to the engine ECU as its oil pump offset and returns that call's result.
 */
using Convert = System.Convert;

namespace DealerDiagnosticSystem
{
    public class OilPumpOffsetWriteTransaction
    {
        public ushort Offset { get; set; }
        public bool Write()
        {
            return App.TheTool.EngineECU().WriteOilPumpOffset(Offset);
        }
    }
}
