/*
 * Writes injector calibration to the engine ECU for the main or secondary injector. The write is
 * either one offset or, for the secondary injector without OffsetMethod, four separate values.
 */
using DealerDiagnosticSystem.Models.ECU;
using Convert = System.Convert;

namespace DealerDiagnosticSystem
{
    public class InjectorWriteTransaction
    {
        /// <summary>
        /// The injector position.
        /// MAG = main @ 0x5000
        /// PTO = secondary @ 0x5001
        /// </summary>
        public enum InjectorPosition
        {
            MAG = 0x5000,
            PTO = 0x5001
        }

        /// <summary>
        /// Only changes the PTO path: MAG writes Offset through WriteInjectorOffset either way.
        /// </summary>
        public bool OffsetMethod = false;
        public InjectorPosition Injector { get; set; }
        public ushort Offset { get; set; }
        public ushort Value1 { get; set; }
        public ushort Value2 { get; set; }
        public ushort Value3 { get; set; }
        public ushort Value4 { get; set; }

        public bool Write()
        {
            if (OffsetMethod)
            {
                switch (Injector)
                {
                    case InjectorPosition.MAG:
                        return App.TheTool.EngineECU().WriteInjectorOffset(Offset);
                    case InjectorPosition.PTO:
                        return App.TheTool.EngineECU().WriteInjectorOffsetPTO(Offset);
                    // Any other value cast into InjectorPosition returns false without writing.
                    default:
                        return false;
                }
            }
            else
            {
                switch (Injector)
                {
                    case InjectorPosition.MAG:
                        return App.TheTool.EngineECU().WriteInjectorOffset(Offset);
                    case InjectorPosition.PTO:
                        // The engine ECU must be an ECU_Engine_Weldetor_2S_Snow, or the as-cast
                        // yields null and the call throws NullReferenceException. Values go in
                        // order 1 to 4 and stop at the first failed write; earlier writes are not
                        // undone.
                        if (!(App.TheTool.EngineECU() as ECU_Engine_Weldetor_2S_Snow).WritePtoInj1Value(Value1)) return false;
                        if (!(App.TheTool.EngineECU() as ECU_Engine_Weldetor_2S_Snow).WritePtoInj2Value(Value2)) return false;
                        if (!(App.TheTool.EngineECU() as ECU_Engine_Weldetor_2S_Snow).WritePtoInj3Value(Value3)) return false;
                        if (!(App.TheTool.EngineECU() as ECU_Engine_Weldetor_2S_Snow).WritePtoInj4Value(Value4)) return false;
                        return true;
                    default:
                        return false;
                }
            }
        }
    }
}
