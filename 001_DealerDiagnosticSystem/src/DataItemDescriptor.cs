using System;
using System.Collections.Generic;
using System.Globalization;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// A data item as the ECU classes and pages use it: the shared definition plus whether it is
    /// polled, how often, and when it was last read.
    /// </summary>
    public class DataItemDescriptor : DataItemBase
    {
        public bool Active { get; set; }

        /// <summary>
        /// Poll interval in milliseconds.
        /// </summary>
        public int Interval { get; set; }

        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Value in the units the user chose (Units setting), formatted with DefaultFormatString.
        /// Items that are not numbers (enums, text, "--") are returned as they are.
        /// </summary>
        public string UnitsConvertedValueString()
        {
            decimal number;
            if (Value == null || EnumItems != null && EnumItems.Count > 0 || IsErrorValue
                || !decimal.TryParse(Value, NumberStyles.Float, CultureInfo.CreateSpecificCulture("en-US"), out number))
                return Value;

            bool metric = Properties.Settings.Default["Units"].ToString().ToLower().Equals("metric");
            List<object[]> unitsmaps = App.TheDataLayer.DataItemsMapToUnits(Id);
            if (unitsmaps.Count == 0 || DefaultUnit == null)
                return Value;

            string metricUnit = unitsmaps[0][1].ToString();
            string englishUnit = unitsmaps[0][2].ToString();
            bool isDefaultUnitMetric = DefaultUnit.ToLower().Equals(metricUnit.ToLower());
            decimal value = DecimalValue;
            if (isDefaultUnitMetric && !metric)
                value = App.TheDataLayer.UnitConvert(DecimalValue, metricUnit, englishUnit);
            else if (!isDefaultUnitMetric && metric)
                value = App.TheDataLayer.UnitConvert(DecimalValue, englishUnit, metricUnit);
            else
                return Value;
            return value.ToString(DefaultFormatString, CultureInfo.CreateSpecificCulture("en-US"));
        }
    }
}
