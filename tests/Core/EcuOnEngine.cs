using System.Reflection;
using DealerDiagnosticSystem.Models.ECU;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;

namespace Tests.Core
{
    /// <summary>An ECU that only talks ISO 14229 over the given engine; it keeps the requests it sent.</summary>
    public class EcuOnEngine : DispatchProxy
    {
        public Iso14229Engine Engine;
        public List<byte[]> Sent = new List<byte[]>();

        protected override object Invoke(MethodInfo method, object[] args)
        {
            if (method.Name == "get_Protocol")
                return Engine;
            if (method.Name != nameof(IECU.Iso14229SendAndWait))
                throw new NotSupportedException(method.Name);
            Sent.Add((byte[])args[3]);
            return Engine.SendAndWait((int)args[0], (int)args[1], (Iso14229Service)args[2], (byte[])args[3]);
        }
    }
}
