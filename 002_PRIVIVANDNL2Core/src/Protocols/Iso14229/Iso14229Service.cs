/*
 * Gives the one-byte ISO 14229 service identifiers for requests and their positive responses, so a
 * message's first byte can be cast to or from this enum. Request members come first, then the
 * negative response marker and the response members.
 */
namespace PRIVIVAN.DNL2.Core.Protocols.Iso14229
{
    public enum Iso14229Service : byte
    {
        DiagnosticSessionControl = 0x10,
        ECUReset = 0x11,
        SecurityAccess = 0x27,
        CommunicationControl = 0x28,
        TesterPresent = 0x3E,
        /// <summary>
        /// Identifiers 0x83 to 0x87 sit above the 0x10 to 0x3E request range, so their responses
        /// fall from 0xC3 to 0xC7.
        /// </summary>
        AccessTimingParameter = 0x83,
        SecuredDataTransmission = 0x84,
        ControlDTCSetting = 0x85,
        ResponseOnEvent = 0x86,
        LinkControl = 0x87,
        ReadDataByLocalIdentifier = 0x21,
        ReadDataByIdentifier = 0x22,
        ReadMemoryByAddress = 0x23,
        ReadScalingDataByIdentifier = 0x24,
        ReadDataByPeriodicIdentifier = 0x2A,
        DynamicallyDefineDataIdentifier = 0x2C,
        WriteDataByIdentifier = 0x2E,
        WriteDataByLocalIdentifier = 0x3B,
        WriteMemoryByAddress = 0x3D,
        ClearDiagnosticInformation = 0x14,
        ReadDTCInformation = 0x19,
        InputOutputControlByIdentifier = 0x2F,
        InputOutputControlByLocalIdentifier = 0x30,
        RoutineControl = 0x31,
        RequestDownload = 0x34,
        RequestUpload = 0x35,
        TransferData = 0x36,
        RequestTransferExit = 0x37,
        /// <summary>
        /// 0x7F marks a negative response; it is not a request plus 0x40, so it stands apart from
        /// the pairs below.
        /// </summary>
        NegativeAcknowlege = 0x7f,
        /// <summary>
        /// Each positive response here is its request identifier plus 0x40:
        /// DiagnosticSessionControl 0x10 becomes 0x50 and AccessTimingParameter 0x83 becomes 0xC3,
        /// so subtracting 0x40 from a response byte gives its request.
        /// </summary>
        DiagnosticSessionControlResponse = 0x50,
        ECUResetResponse = 0x51,
        SecurityAccessResponse = 0x67,
        CommunicationControlResponse = 0x68,
        TesterPresentResponse = 0x7E,
        AccessTimingParameterResponse = 0xC3,
        SecuredDataTransmissionResponse = 0xC4,
        ControlDTCSettingResponse = 0xC5,
        ResponseOnEventResponse = 0xC6,
        LinkControlResponse = 0xC7,
        ReadDataByLocalIdentifierResponse = 0x61,
        ReadDataByIdentifierResponse = 0x62,
        ReadMemoryByAddressResponse = 0x63,
        ReadScalingDataByIdentifierResponse = 0x64,
        ReadDataByPeriodicIdentifierResponse = 0x6A,
        DynamicallyDefineDataIdentifierResponse = 0x6C,
        WriteDataByIdentifierResponse = 0x6E,
        ClearDiagnosticInformationResponse = 0x54,
        ReadDTCInformationResponse = 0x59,
        InputOutputControlByIdentifierResponse = 0x6F,
        RoutineControlResponse = 0x71,
        RequestDownloadResponse = 0x74,
        RequestUploadResponse = 0x75,
        TransferDataResponse = 0x76,
        RequestTransferExitResponse = 0x77,
        WriteDataByLocalIdentifierResponse = 0x7B,
        WriteMemoryByAddressResponse = 0x7D
    }
}
