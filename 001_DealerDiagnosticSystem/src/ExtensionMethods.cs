using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Extension methods for VINs, model numbers and byte buffers (WebBrowser.HideScriptErrors is in PageServiceInfo.xaml.cs).
    /// </summary>
    public static class ExtensionMethods
    {
        // World manufacturer identifiers (first three VIN characters) of the brands the program
        // tells apart. The lists are not part of this code base; with a list empty its check is false.
        private static readonly string[] RalleriaSnowWMIs = new string[0];
        private static readonly string[] ObleViaSnowWMIs = new string[0];
        private static readonly string[] YamahaSnowWMIs = new string[0];
        private static readonly string[] JLGWMIs = new string[0];

        /// <summary>
        /// 17 characters, digits and capital letters other than I, O and Q (ISO 3779).
        /// </summary>
        public static bool IsAValidVIN(this string vin)
        {
            return Regex.IsMatch(vin, "^[A-HJ-NPR-Z0-9]{17}$");
        }

        /// <summary>
        /// Letters, digits and dashes, at most 17 characters (the model number field of the ECUs).
        /// </summary>
        public static bool IsAValidModelNumber(this string modelnumber)
        {
            return Regex.IsMatch(modelnumber, "^[A-Za-z0-9-]{1,17}$");
        }

        public static bool CheckForRalleriaSnowVIN(this string vin)
        {
            return HasWMI(vin, RalleriaSnowWMIs);
        }

        public static bool CheckForObleViaSnowVIN(this string vin)
        {
            return HasWMI(vin, ObleViaSnowWMIs);
        }

        public static bool CheckForYamahaSnowVIN(this string vin)
        {
            return HasWMI(vin, YamahaSnowWMIs);
        }

        public static bool CheckForJLGVIN(this string vin)
        {
            return HasWMI(vin, JLGWMIs);
        }

        private static bool HasWMI(string vin, string[] wmis)
        {
            return vin.Length >= 3 && wmis.Contains(vin.Substring(0, 3).ToUpperInvariant());
        }

        /// <summary>
        /// The string's characters as ASCII bytes.
        /// </summary>
        public static byte[] StringToByteArray(this string str)
        {
            return Encoding.ASCII.GetBytes(str);
        }

        /// <summary>
        /// The bytes as two-digit hex numbers separated by spaces, e.g. "0A FF 12".
        /// </summary>
        public static string ToHexString(this byte[] data)
        {
            return PRIVIVAN.DNL2.Core.Utility.ToHexString(data);
        }

        public static string ConvertByteArrayToString(this byte[] data)
        {
            return Encoding.ASCII.GetString(data);
        }

        public static string ConvertByteArrayToString(this byte[] data, int start, int length)
        {
            return Encoding.ASCII.GetString(data, start, length);
        }

        /// <summary>
        /// A copy of length elements from start.
        /// </summary>
        public static T[] Slice<T>(this T[] source, int start, int length)
        {
            T[] result = new T[length];
            Array.Copy(source, start, result, 0, length);
            return result;
        }
    }
}
