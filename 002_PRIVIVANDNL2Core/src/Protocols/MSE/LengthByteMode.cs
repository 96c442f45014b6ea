/*
 * Same three length-byte modes as Keyword 2000, numbered 0 to 2.
 */
namespace PRIVIVAN.DNL2.Core.Protocols.MSE
{
    public enum LengthByteMode
    {
        AlwaysSend,
        OnlySendIfNeeded,
        Default,
    }
}
