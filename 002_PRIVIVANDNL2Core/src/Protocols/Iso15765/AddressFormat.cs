/*
 * Repeats the ISO 14229 AddressFormat values 1 to 6 as a separate byte type, so converting between
 * the two needs a cast.
 */
namespace PRIVIVAN.DNL2.Core.Protocols.Iso15765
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
