/*
 * Names six address formats, numbered 1 to 6 and stored in one byte.
 */
namespace PRIVIVAN.DNL2.Core.Protocols.Iso14229
{
    public enum AddressFormat : byte
    {
        Normal11bit = 1,
        Normal29bit = 2,
        NormalFixed = 3,
        Extended11bit = 4,
        Extended29bit = 5,
        Mixed = 6
    }
}
