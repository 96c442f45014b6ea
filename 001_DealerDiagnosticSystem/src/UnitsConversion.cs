using System;
using System.Collections.Generic;
using System.Linq;
using DealerDiagnosticSystem;

namespace DealerDiagnosticSystem
{
    public class UnitsConversion
    {
        /// <summary>
        /// Returns the unit text for the user's Units setting, preferring its description and
        /// otherwise the unit tag itself.
        /// </summary>
        public static string ConvertedUnitString(int dataitemid, string defaultunit)
        {
            string unit = defaultunit;
            bool metric = true;

            string currentUnits = Properties.Settings.Default["Units"].ToString().ToLower();
            // Any setting other than "metric", in any letter case, counts as imperial.
            if ((currentUnits != null && (!currentUnits.Equals("metric")))) { metric = false; }

            // Get a list of the units that are mapped from the dataitemid
            List<object[]> lstUnits = App.TheDataLayer.DataItemsMapToUnits(dataitemid);
            // Only the first mapping row is used; column 1 is the metric unit and column 2 the
            // non-metric one. With no row the default unit is kept.
            if (lstUnits.Count > 0)
            {
                string metricUnit = lstUnits[0][1].ToString();
                string nonmetricUnit = lstUnits[0][2].ToString();

                // A default unit matching neither column is swapped for the metric unit when the
                // setting is metric.
                bool isDefaultUnitMetric = defaultunit.ToLower().Equals(metricUnit.ToLower());


                if (isDefaultUnitMetric && !metric)
                {
                    // need to convert to non-metric
                    unit = nonmetricUnit;
                }
                else if (!isDefaultUnitMetric && metric)
                {
                    // need to convert to metric
                    unit = metricUnit;
                }

            }

            string desc = "";


            // Get the unit description for a 'unit' (ignore any exception)
            try
            {
                desc = App.TheDataLayer.GetDescriptionByTagName(unit, unit);
            }
            catch { }
            // An empty or null description, or a failed lookup, falls back to the unit tag.
            if (desc != null && desc.Length > 0)
                return desc;

            return unit;
        }
    }
}
