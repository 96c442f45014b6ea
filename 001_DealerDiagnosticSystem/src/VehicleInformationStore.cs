using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Class representing a dictionary of vehicle information meant to
    /// be serialized into a records file for each vehicle
    /// </summary>
    public class VehicleInformationStore : Dictionary<string, Dictionary<string, string>>
    {
        /// <summary>
        /// A null path means the store has no backing file, and Commit then returns without
        /// writing.
        /// </summary>
        private string _filepath;

        /// <summary>
        /// Gets path of backing file for dictionary items.
        /// </summary>
        /// <value>The file path.</value>
        public string FilePath { get { return _filepath; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="VehicleInformationStore"/> class.
        /// </summary>
        public VehicleInformationStore() : base()
        {
            // A store built this way is never written by Commit.
            _filepath = null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VehicleInformationStore"/> class.
        /// </summary>
        /// <param name="vehicleinfo">The vehicleinfo.</param>
        public VehicleInformationStore(Dictionary<string,Dictionary<string,string> > vehicleinfo) : base()
        {
            // Only the outer entries are copied. The inner dictionaries are the same objects as in
            // vehicleinfo, so changes to either show in both.
            foreach (KeyValuePair<string,Dictionary<string,string>> kvp in vehicleinfo)
                this.Add(kvp.Key, kvp.Value);
            // Requires vehicleinfo["VEHICLE"]["VIN"], and a missing key throws
            // KeyNotFoundException. This must build the file name the same way as the VIN
            // constructor, or a stored vehicle will not be found again.
            string filename = PathSanitizer.SanitizeFilename(vehicleinfo["VEHICLE"]["VIN"],'X',17);
            _filepath = Path.Combine(App.TheConfig.UserDataPath, @"VehicleInfo\" + filename + ".xml");
            if (!Directory.Exists(Path.GetDirectoryName(_filepath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filepath));
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VehicleInformationStore" /> class.
        /// </summary>
        /// <param name="vin">The vin.</param>
        public VehicleInformationStore(string vin)
            : base()
        {
            _filepath = null;
            // Non-ASCII characters are dropped (empty replacement fallback) and the rest are
            // counted. For example, a 10-character VIN with two accented letters keeps 8 and is
            // rejected. A null vin throws from GetBytes.
            if(Encoding.ASCII.GetString(Encoding.Convert(Encoding.UTF8,Encoding.GetEncoding(Encoding.ASCII.EncodingName,new EncoderReplacementFallback(""),new DecoderExceptionFallback()),Encoding.UTF8.GetBytes(vin))).Length < 9)
                throw new Exception("VIN Not Valid");

            string filename = PathSanitizer.SanitizeFilename(vin, 'X', 17);
            _filepath = Path.Combine(App.TheConfig.UserDataPath, @"VehicleInfo\" + filename + ".xml");
            VehicleInformationStore vis;
            // The record file must already exist. Otherwise StreamReader throws and no store is
            // created.
            using (StreamReader reader = new StreamReader(_filepath))
                vis = SerializationExtensions.Deserialize<VehicleInformationStore>(reader.ReadToEnd());

            foreach (KeyValuePair<string, Dictionary<string, string>> kvp in vis)
                this.Add(kvp.Key, kvp.Value);
        }

        /// <summary>
        /// Commits this instance to disk.
        /// </summary>
        public void Commit()
        {
            // Stores from the parameterless constructor have no file, so this is a no-op for them.
            if (_filepath == null)
                return;
            if (File.Exists(_filepath))
                File.Delete(_filepath);

            StreamWriter writer = File.CreateText(_filepath);
            writer.Write(SerializationExtensions.Serialize<VehicleInformationStore>(this));
            writer.Close();
        }
    }
}
