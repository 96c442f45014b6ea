/*
 * Numbers CAN1 to CAN4 as 0 to 3, with Unknown as -1.
 */
namespace PRIVIVAN.DNL2.Core.Protocols
{
    public enum BusNumber
    {
        Unknown = -1,
        CAN1 = 0,
        CAN3 = 2,
        CAN4 = 3,
        CAN2 = 1
    }
}
