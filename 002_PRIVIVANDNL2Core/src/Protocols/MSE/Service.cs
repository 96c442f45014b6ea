/*
 * Gives one-byte MSE service identifiers: five protocol-specific codes first, then request and
 * response identifiers that reuse the Keyword 2000 names and values.
 */
namespace PRIVIVAN.DNL2.Core.Protocols.MSE
{
    public enum Service : byte
    {
        ReadDataItem = 0x01,
        ClearDiagnosticTroubleCodes = 0x05,
        ReadDiagnosticTroubleCodes = 0x07,
        TPSAutoLearn = 0x13,
        /// <summary>
        /// reqIgnAngle and StartRoutineByAddress share 0x38, so a byte cast to this enum compares
        /// equal to both, and ToString may print either name.
        /// </summary>
        reqIgnAngle = 0x38,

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
        /// <summary>
        /// 0x7F marks a negative response; each later member is a positive response equal to its
        /// request plus 0x40, such as ECUReset 0x11 to 0x51.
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
