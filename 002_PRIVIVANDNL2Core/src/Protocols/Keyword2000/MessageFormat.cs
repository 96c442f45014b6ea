/*
 * Four message formats, numbered 0 to 3 in declaration order.
 */
namespace PRIVIVAN.DNL2.Core.Protocols.Keyword2000
{
    public enum MessageFormat
    {
        NoAddressInformation,
        ExceptionMode,
        PhysicalAddressing,
        FunctionalAddressing,
    }
}
