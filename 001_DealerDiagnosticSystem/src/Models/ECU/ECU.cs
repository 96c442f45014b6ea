using System;
using System.Collections.Generic;
using System.Xml;

using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using PRIVIVAN.DNL2.Core.Protocols.Iso15765;
using PRIVIVAN.DNL2.Core.Protocols.J1939;
using PRIVIVAN.DNL2.Core.Protocols.Keyword2000;



namespace DealerDiagnosticSystem.Models.ECU
{
    /// <summary>
    /// Handler for Connection State Changed events.
    /// </summary>
    /// <param name="ecu">The ECU object sending the notification.</param>
    /// <param name="reasontag">A string, stating the reasons the change in state. For error handling</param>
    /// <param name="e">In the event of an error, the exception object related to the error events.</param>
    public delegate void ECUConnectionStateChangedDelegate(IECU ecu, string reasontag, Exception e);

     // Methods and Properties that should be implemented by every ECU
    public interface IECU
    {
        event ECUConnectionStateChangedDelegate ECUConnectionStateChanged;

        #region IECU properties

        /// <summary>
        /// Passed to DisplayECUIDs to choose which identifiers are shown.
        /// </summary>
        int AccessLevel { get; }

        /// <summary>
        /// Determine whether updates to DataItems are
        /// currently suspended, due to writing data items or
        /// reading other information. 
        /// </summary>
        bool DataUpdateSuspended { get; set; }

        /// <summary>
        /// Returns the list of DataItems as
        /// a list.
        /// </summary>
        List<DataItemDescriptor> DataItems { get; }
        List<DataItemDescriptor> TestDataItems { get; }
        List<FreezeFrameItem> FreezeFrameItems { get; }
        List<HistoricalDataItem> HistoricalDataItems { get; }
        List<TroubleCode> TroubleCodes { get; }

        string IconFilename { get; set; }

        /// <summary>
        /// The path that gets loaded or stored in files.
        /// <remarks>
        /// ECUs can differ by unique CAN ID.
        /// </remarks>
        /// </summary>
        int ECUDBIdentifier { get; set; }
        EngineType EngineType { get; set; }
        IProtocolEngine Protocol { get; set; }
        
        string Description { get; set; }
        string TypeName { get; set; }

        /// <summary>
        /// Only ecustateConnected yields live values in getDataItemValue; every other state reports
        /// "--".
        /// </summary>
        ECUStateEnum ECUState { get;  }
        string UniqueId { get; }
        int SourceAddress { get; }
        int DestinationAddress { get; }
        string Version { get; set; }
        ECUID EcuId { get; }

        Dictionary<string, string> ECUIDs { get; }
        bool ECUIDFetched { get; set; }

        ECUApplicationEnum Application { get; }

        // Holds per ECU storage of reflash information that keeps track of available USB cable(s)
        IReflash Reflash { get; }
        #endregion

        #region static declarations


        #endregion static declarations

        /// <summary>
        /// Get a logical representation of this ECU type
        /// </summary>
        /// <returns>String representing the ECU type</returns>
        string ToString();

        void InitializeECUProtocol();

        /// <summary>
        /// Receive a PDU or wait until timeout.
        /// </summary>
        /// <param name="ms"></param>
        /// <returns></returns>
        CANPacket CANSendAndWait(int msTimeout, int numRetries, CANPacket reqPkt, int listenAddr);
        /// <summary>
        /// Each SendAndWait variant sends one request and waits up to msTimeout milliseconds for a
        /// reply, retrying numRetries times.
        /// </summary>
        Iso14229Packet Iso14229SendAndWait(int msTimeout, int numRetries, Iso14229Service service, params byte[] data);
        Iso15765Packet Iso15765SendAndWait(int msTimeout, int numRetries, Iso15765Service service, params byte[] data);
        J1939Packet J1939SendAndWait(int msTimeout, int numRetries, J1939Packet reqPkt, int listenPgn);
        Keyword2000Packet Keyword2000SendAndWait(int msTimeout, int numRetries, Service service, params byte[] data);

        

        Dictionary <string, string> DisplayECUIDs(int AccessLevel, bool forcerefresh = false);

        // Service-Related (based)
        bool SupportsVehicleRegistration();
        bool SupportsInjectorReplacement();
        bool SupportsOilPumpPrime();
        bool SupportsOilPumpReplacement();
        bool SupportsResetAdaptive();
        bool SupportsResetTPS();

        // Generic Bikes, data item over HTML
        bool SupportsHistoricalData();

        bool IdentityVerified();

        /// <summary>
        /// Returns a string describing the check.
        /// </summary>
        String CheckForNewValidECU();

        /// <summary>
        /// Clears the stored trouble codes; the script bridge calls this on every ECU and ignores
        /// the result.
        /// </summary>
        bool ClearTroubleCodes();

        String LookForVIN();
        String LookForModelNumber(); // Assume String Representation for now, need a subclass to parse single byte-based output.

        bool ResetAdaptive();
        bool ResetTPS();

        bool ResetO2();
        bool ResetEngineBreakInHours();
        
        bool DisableEngineBreakIn();
        bool ResetSpeedLimitPIN();

        bool SendPin(string pin);

        bool VehicleRegistrationFlag();
        bool WriteModelNumber(string modelnumber);
        String ReadPIN();
        String ReadVIN();
        // Write Speed limiting PIN
        bool WritePIN(string pin); 
        bool WriteVIN(string vin);
        bool WritePartNumber(string pn); 

        /// <summary>
        /// All Generations.
        /// </summary>
        /// <param name="param1"></param>
        /// <param name="param2"></param>
        /// <param name="param3"></param>
        /// <param name="param4"></param>
        /// <returns></returns>
        bool RunOutputStateTest(int param1, int param2, int param3, int param4);
        
        /// <summary>
        /// Begin reading DataItems.
        /// </summary>
        void StartUpdatingDataItems();

        /// <summary>
        /// Begin reading TestInfo values
        /// </summary>
        void StartUpdatingTestInfo();

        /// <summary>
        /// Begin reading TroubleCodes.
        /// </summary>
        void StartUpdatingTroubleCodes();

        /// <summary>
        /// Stop reading DataItems.
        /// </summary>
        void StopUpdatingDataItems();

        /// <summary>
        /// Stop reading TestInfo values
        /// </summary>
        void StopUpdatingTestInfo();

        /// <summary>
        /// Stop reading TroubleCodes.
        /// </summary>
        void StopUpdatingTroubleCodes();

        /// <summary>
        /// Begin reading Historical DataItems.
        /// </summary>
        void StartUpdatingHistoricalDataItems();

        /// <summary>
        /// Stop reading Historical DataItems.
        /// </summary>
        void StopUpdatingHistoricalDataItems();

        /// <summary>
        /// Trigger an injector offset write to the ECU.
        /// </summary>
        /// <param name="offset">The offset which has been saved to the config file.</param>
        /// <returns></returns>
        bool WriteInjectorOffset(UInt16 offset);

        /// <summary>
        /// Trigger an injector offset write to the ECU.
        /// </summary>
        /// <param name="offset">The offset which has been saved to the config file.</param>
        /// <returns></returns>
        bool WriteInjectorOffsetPTO(UInt16 offset);


        /// <summary>
        /// Trigger an oil pump offset write to the ECU.
        /// </summary>
        /// <param name="offset">The offset which has been saved to the config file.</param>
        /// <returns></returns>
        bool WriteOilPumpOffset(UInt16 offset);


        bool OilPumpPrime(OilPumpPrimeStatusDelegate statusDelegate);


        /// <summary>
        /// Request the value of a data item from the device. This
        /// method blocks until a response is received.
        /// </summary>
        /// <param name="item">the DataItem to request from and ECU</param>
        /// <returns>If successful, a byte array representing the ECU response.</returns>
        byte[] RequestDataItem(DataItemDescriptor item);

        /// <summary>
        /// Request the historical value of a data item from the device.
        /// </summary>
        /// <param name="item">the historical DataItem to request from an ECU</param>
        /// <returns>If successful, a byte array representing the ECU response.</returns>
        byte[] RequestHistoricalDataItem(HistoricalDataItem item);

        /// <summary>
        /// Obsolete. Use RequestDataItem instead.
        /// Ask the ECU for the Odometer reading.
        /// </summary>
        /// <param name="item">Contains the DID to request.</param>
        /// <returns>A byte[] array that contains the ECU response.</returns>
        byte[] RequestOdometerValue(DataItemDescriptor item);

        /// <summary>
        /// Begin reading ECU broadcast data.
        /// </summary>
        void StartBroadcast();

        /// <summary>
        /// Cancel reading ECU broadcast data.
        /// </summary>
        void StopBroadcast();

        //DTC Functions
        Dictionary<int, TroubleCode> GetDTCSnapshotRecordList();
        List<FreezeFrameItem> GetDTCSnapshotRecord(int recordNumber, TroubleCode code);

        /// <summary>
        /// May return null; callers skip a null list instead of treating it as empty.
        /// </summary>
        List<TroubleCode> GetTroubleCodes();

        // Resource handling
        /// <summary>
        /// Terminate a live connection with the ECU.
        /// </summary>
        void Dispose();
        
    }

    /// <summary>
    /// Explicit values fix which unit each number refers to.
    /// </summary>
    public enum ECUApplicationEnum
    {
        ecuEngine = 0,
        ecuPowerSteering = 1,
        ecuGauge = 2,
        ecuBody = 3,
        ecuHandlebar = 4,
    }

    /// <summary>
    /// The order gives the values, so a new state must go at the end to keep existing numbers.
    /// </summary>
    public enum ECUStateEnum
    {
        ecustateUnknown,        //!< ECU State is unknown. 
        ecustateAvailable,      //!< ECU is available to connect to. 
        ecustateConnected,      //!< ECU is connected and can be communicated to.
        ecustateNotConnected,   //!< ECU cannot be connected to. 
        ecustateUnavailable     //!< ECU is Unavailable to connect to. Something is using it. 
    }

    public enum OilPumpPrimeStatus
    {
        NoResponse,     // pump doesn't support priming
        InProgress,     // priming sequence started
        Completed,      // priming sequence was completed
        Failed          // error aborted priming sequence
    }

    public delegate void OilPumpPrimeStatusDelegate(OilPumpPrimeStatus status);

}
