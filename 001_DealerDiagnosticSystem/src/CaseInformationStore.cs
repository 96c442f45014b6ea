using System.Collections.Generic;
using System.IO;
namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Class representing a dictionary of case information meant to be serialized on disk to
    /// make the last case info easy to find in consecutive runs
    /// </summary>
    public class CaseInformationStore : Dictionary<string, string>
    {
        private string _filepath;

        /// <summary>
        /// Gets path of backing file for dictionary items.
        /// </summary>
        /// <value>The file path.</value>
        public string FilePath { get { return _filepath; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="CaseInformationStore"/> class.
        /// </summary>
        public CaseInformationStore() : base()
        {
            // The directory is created here so that Commit can write the file without checking for
            // it again.
            _filepath = Path.Combine(App.TheConfig.UserDataPath, "LastCase.xml");
            if (!Directory.Exists(Path.GetDirectoryName(_filepath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filepath));
            }
        }

        /// <summary>
        /// Commits this instance to disk.
        /// </summary>
        public void Commit()
        {
            // Each commit replaces the whole file, so after a run it holds only the entries
            // present at the last Commit.
            if (File.Exists(_filepath))
                File.Delete(_filepath);

            StreamWriter writer = File.CreateText(_filepath);
            writer.Write(SerializationExtensions.Serialize<CaseInformationStore>(this));
            writer.Close();

        }
    }

}
