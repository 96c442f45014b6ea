/*
 * Three modes for sending the length byte, numbered 0 to 2 in declaration order.
 */
namespace PRIVIVAN.DNL2.Core.Protocols.Keyword2000
{
    public enum LengthByteMode
    {
        AlwaysSend,
        OnlySendIfNeeded,
        Default
    }
}
