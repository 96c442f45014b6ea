/*
 * Same four message formats as Keyword 2000, numbered 0 to 3.
 */
namespace PRIVIVAN.DNL2.Core.Protocols.MSE
{

    public enum MessageFormat
    {
        NoAddressInformation,
        ExceptionMode,
        PhysicalAddressing,
        FunctionalAddressing,
    }
}
