using System;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using PRIVIVAN.DNL2.Core.Protocols.Iso15765;

namespace DealerDiagnosticSystem.Models.ECU
{
    /// <summary>
    /// The SecurityAccess exchange (service 0x27): the seed is requested at the level's
    /// sub-function and the key is sent at the next one. A negative reply throws NackException
    /// from the engine; no reply throws here.
    /// </summary>
    public abstract class SecurityAccessBase
    {
        private const int Timeout = 2000;
        private const int NumRetries = 2;

        private readonly IECU _ecu;
        private readonly bool _iso15765;

        protected SecurityAccessBase(IECU ecu, bool iso15765)
        {
            _ecu = ecu;
            _iso15765 = iso15765;
        }

        /// <summary>
        /// The family's key for a seed read at the given sub-function.
        /// </summary>
        protected abstract byte[] ComputeKey(byte level, byte[] seed);

        protected void Unlock(byte level)
        {
            byte[] seed = Exchange(level, new byte[0]);
            Exchange((byte)(level + 1), ComputeKey(level, seed));
        }

        /// <summary>
        /// Sends the sub-function and data; returns the reply's payload after the sub-function.
        /// </summary>
        private byte[] Exchange(byte subFunction, byte[] data)
        {
            byte[] request = new byte[1 + data.Length];
            request[0] = subFunction;
            data.CopyTo(request, 1);

            byte[] payload;
            if (_iso15765)
            {
                Iso15765Packet resp = _ecu.Iso15765SendAndWait(Timeout, NumRetries, Iso15765Service.RequestSecuritySeed, request);
                payload = (resp == null) ? null : resp.Payload;
            }
            else
            {
                Iso14229Packet resp = _ecu.Iso14229SendAndWait(Timeout, NumRetries, Iso14229Service.SecurityAccess, request);
                payload = (resp == null) ? null : resp.Payload;
            }
            if (payload == null)
                throw new Exception("No response to SecurityAccess request " + subFunction.ToString("X2") + "!");

            byte[] rest = new byte[Math.Max(payload.Length - 1, 0)];
            Array.Copy(payload, payload.Length - rest.Length, rest, 0, rest.Length);
            return rest;
        }
    }
}
