/*
 * Gives one-byte Keyword 2000 service identifiers, requests first and then responses, for casting
 * a message's service byte. Every name here also appears in the ISO 15765 service enum with the
 * same value, so one byte means the same service in both.
 */
namespace PRIVIVAN.DNL2.Core.Protocols.Keyword2000
{
    public enum Service : byte
    {
        TesterPresent = 0x3E,
        StartDiagnosticSession = 0x10,
        ClearDiagnosticInformation = 0x14,
        ReadDiagnosticTroubleCodesByStatus = 0x18,
        StopDiagnosticSession = 0x20,
        RequestSecuritySeed = 0x27,
        AccessTimingParameters = 0x83,
        RequestDownloadService = 0x34,
        TransferDataRequest = 0x36,
        RequestTransferExit = 0x37,
        StartRoutineByAddress = 0x38,
        StartRoutineByLocalId = 0x31,
        ECUReset = 0x11,
        ReadDataByLocalId = 0x21,
        ReadMemoryByAddress = 0x23,
        ECUID = 0x1a,
        WriteDataByLocalId = 0x3B,
        IoControlByLocalId = 0x30,
        /// <summary>
        /// 0x7F marks a negative response; every member after it is a positive response whose value
        /// is its request plus 0x40, such as StartRoutineByAddress 0x38 to 0x78.
        /// </summary>
        NegativeAcknowlege = 0x7F,
        TesterPresentResponse = 0x7E,
        StartDiagnosticSessionResponse = 0x50,
        ClearDiagnosticInformationResponse = 0x54,
        ReadDiagnosticTroubleCodesByStatusResponse = 0x58,
        StopDiagnosticSessionResponse = 0x60,
        RequestSecuritySeedResponse = 0x67,
        AccessTimingParametersResponse = 0xC3,
        RequestDownloadServiceResponse = 0x74,
        TransferDataRequestResponse = 0x76,
        RequestTransferExitResponse = 0x77,
        StartRoutineByAddressResponse = 0x78,
        StartRoutineByLocalIdResponse = 0x71,
        ECUResetResponse = 0x51,
        ReadDataByLocalIdResponse = 0x61,
        WriteDataByLocalIdResponse = 0x7B
    }
}
