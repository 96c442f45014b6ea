/*
 * Holds a set of stored records, one per data item, that keep a gauge's position, style and unit,
 * keyed by item id. Commit serializes the whole set and writes it to FilePath, replacing any
 * existing file.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;

using System.Xml.Serialization;
using System.IO;

using PRIVIVANGauges;

namespace DealerDiagnosticSystem.Models.ECU
{
    /// <summary>
    /// The public parameterless constructor lets a serializer create instances.
    /// </summary>
    public class DataItemStoreRecord
    {
        public int Id { get; set; }
        public string NameTag { get; set; }
        public string DefaultUnit { get; set; }
        public double Top { get; set; }
        public double Left { get; set; }
        public PRIVIVANGauge.GaugeType Style { get; set; }
        public DataItemStoreRecord()
        {
        }
    }

    /// <summary>
    /// KeyedCollection indexes records by Id, so adding a second record with an Id already present
    /// throws ArgumentException.
    /// </summary>
    public class DataItemsStoredSet : KeyedCollection<int, DataItemStoreRecord>
    {
        private string _filepath;
        private string _setname;
        private int _vehicleid;

        public string FilePath
        {
            get
            {
                return _filepath;
            }
            set
            {
                _filepath = value;
            }
        }


        public DataItemsStoredSet(string filepath, string setname, int vehicleid)
        {
            _filepath = filepath;
            _setname = setname;
            _vehicleid = vehicleid;
        }
        /// <summary>
        /// Leaves the path empty, so FilePath must be set before Commit can write.
        /// </summary>
        public DataItemsStoredSet()
        {
            _filepath = "";
            _setname = "";
            _vehicleid = 0;
        }
        public void Commit()
        {
            // The old file is deleted before the new one is created, so the output fully replaces
            // earlier content.
            if (File.Exists(_filepath)) File.Delete(_filepath);
            StreamWriter writer = File.CreateText(_filepath);
            writer.Write(SerializationExtensions.Serialize<DataItemsStoredSet>(this));
            writer.Close();
        }
        protected override int GetKeyForItem(DataItemStoreRecord item)
        {
            // The record's Id is its lookup key; a record's Id must not change while it is in the
            // set.
            return item.Id;
        }
    }
}
