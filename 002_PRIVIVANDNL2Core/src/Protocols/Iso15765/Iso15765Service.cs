/*
 * Lists one-byte request and response identifiers used over the ISO 15765 transport, with
 * local-identifier services such as ReadDataByLocalId beside identifier-based ones such as
 * ReadDataById.
 */
namespace PRIVIVAN.DNL2.Core.Protocols.Iso15765
{
    public enum Iso15765Service : byte
    {
        TesterPresent = 0x3E,
        StartDiagnosticSession = 0x10,
        ReadFreezeFrameData = 0x12,
        ClearDiagnosticInformation = 0x14,
        ReadDiagnosticTroubleCodesByStatus = 0x18,
        StopDiagnosticSession = 0x20,
        RequestSecuritySeed = 0x27,
        AccessTimingParameters = 0x83,
        RequestDownloadService = 0x34,
        TransferDataRequest = 0x36,
        RequestTransferExit = 0x37,
        StartRoutineByAddress = 0x38,
        IoControlByLocalId = 0x30,
        StartRoutineByLocalId = 0x31,
        ECUReset = 0x11,
        ReadDataByLocalId = 0x21,
        ReadMemoryByAddress = 0x23,
        ECUID = 0x1a,
        WriteDataByLocalId = 0x3B,
        ReadDataById = 0x22,
        WriteDataById = 0x2E,
        InputOutputControlByIdentifier = 0x2F,
        WriteMemoryByAddress = 0x3D,
        /// <summary>
        /// RequestCurrentPowertrainDiagnosticData uses 0x01, the same byte that MSE.Service gives
        /// ReadDataItem, so the byte alone does not tell which enum applies.
        /// </summary>
        RequestCurrentPowertrainDiagnosticData = 0x01,
        NegativeAcknowlege = 0x7F,
        TesterPresentResponse = 0x7E,
        /// <summary>
        /// Positive responses add 0x40 to the request: StartDiagnosticSession 0x10 gives 0x50 and
        /// ECUID 0x1A gives 0x5A; the 0x7F just above is the negative response marker.
        /// </summary>
        StartDiagnosticSessionResponse = 0x50,
        ReadFreezeFrameDataResponse = 0x52,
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
        ECUIDResponse = 0x5a,
        WriteDataByLocalIdResponse = 0x7B
    }
}
