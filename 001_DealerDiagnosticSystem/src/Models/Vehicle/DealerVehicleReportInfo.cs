/*
 * Holds the vehicle report's header values as one row object. The constructor takes every field as
 * a string and stores it unchanged, and because the setters are private, the constructor is the
 * only place a value is set, so a row stays fixed once built.
 */
using System;

namespace DealerDiagnosticSystem.Models.Vehicle
{
    /// <summary>
    /// The report's single header row (DataSet1), built by Vehicle.GetDealerVehicleReportInfo.
    /// OdometerEngineHours is the combined "odometer/hours" text; EngineHours is the raw hours.
    /// </summary>
    public class DealerVehicleReportInfo
    {
        /// <summary>
        /// Every field is text, the timestamp and dates included, so each keeps whatever format the
        /// caller gave it; nothing here parses or checks it.
        /// </summary>
        public String TimeStamp { get; private set; }
        public String ProductLine { get; private set; }
        public String ModelYear { get; private set; }
        public String VIN { get; private set; }
        public String Model { get; private set; }
        public String OdometerEngineHours { get; private set; }
        public String DealerInfo { get; private set; }
        public String Notes { get; private set; }
        public String VehicleInfo { get; private set; }
        public String VirtualGaugeInfo { get; private set; }
        public String VirtualHistoricalGaugeInfo { get; private set; }
        public String TroubleCodes { get; private set; }
        public String TroubleCodeSnapshotData { get; private set; }
        public String CalibrationUpdates { get; private set; }
        public String InstrumentClusterUpdates { get; private set; }
        public String PowerSteeringUpdates { get; private set; }
        public String ReportType { get; private set; }
        public String EngineHours { get; private set; }
        public String FactoryWarrantyExpirationDate { get; private set; }
        public String ExtendedServiceContractEndDate { get; private set; }
        public String CustomerInfo { get; private set; }

        /// <summary>
        /// All 21 parameters are strings in the same order as the properties, so swapping two
        /// arguments still compiles and quietly puts a value under the wrong heading. Callers must
        /// keep the order exactly.
        /// </summary>
        public DealerVehicleReportInfo(String timeStamp, String productLine, String modelYear, String vin, String model,
            String odometerEngineHours, String dealerInfo, String notes,
            String vehicleInfo, String virtualGaugeInfo, String virtualHistoricalGaugeInfo, String troubleCodes, String troubleCodeSnapshotData,
            String calibrationUpdates, String instrumentClusterUpdates, String powerSteeringUpdates, String reportType, String engineHours,
            String factoryWarrantyExpirationDate, String extendedServiceContractEndDate, String customerInfo)
        {
            // Each value, null or empty included, goes straight to its property with no checks or
            // defaults, so a missing value reaches the report as given.
            TimeStamp = timeStamp;
            ProductLine = productLine;
            ModelYear = modelYear;
            VIN = vin;
            Model = model;
            OdometerEngineHours = odometerEngineHours;
            DealerInfo = dealerInfo;
            Notes = notes;
            VehicleInfo = vehicleInfo;
            VirtualGaugeInfo = virtualGaugeInfo;
            VirtualHistoricalGaugeInfo = virtualHistoricalGaugeInfo;
            TroubleCodes = troubleCodes;
            TroubleCodeSnapshotData = troubleCodeSnapshotData;
            CalibrationUpdates = calibrationUpdates;
            InstrumentClusterUpdates = instrumentClusterUpdates;
            PowerSteeringUpdates = powerSteeringUpdates;
            ReportType = reportType;
            EngineHours = engineHours;
            FactoryWarrantyExpirationDate = factoryWarrantyExpirationDate;
            ExtendedServiceContractEndDate = extendedServiceContractEndDate;
            CustomerInfo = customerInfo;
        }
    }
}
