using System;
using System.IO;
using System.IO.Packaging;
using System.Threading;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// The program's logging: the NLog logger every class writes to (Logging.Log), the debug
    /// (communication) log that the Ctrl+Shift+C hot key switches on and off, and the submission
    /// of the log folder to the dealer web service.
    /// Files: %LOCALAPPDATA%\PRIVIVAN\DealerDiagnosticSystem\Logs\DealerDiagnosticSystem.log
    /// (Debug and above) and CommLog.log (the 002 library loggers DNL2.Lib, DNL2.Com, DNL2.CAN,
    /// DNL2.J1939 at Trace, written only while debug logging is on).
    /// </summary>
    public class Logging
    {
        private const string CommLogRule = "commlog";

        private static readonly Logger _log;
        private static bool _debugLogEnabled;

        /// <summary>
        /// Called with the zipped log folder; App sets it to start a DebugLogUploadWebServiceWorker.
        /// </summary>
        public static Action<byte[]> LogUploader;

        static Logging()
        {
            LoggingConfiguration config = new LoggingConfiguration();

            FileTarget appLog = new FileTarget("applog")
            {
                FileName = Path.Combine(LogDirectory, "DealerDiagnosticSystem.log"),
                Layout = "${longdate} ${level:uppercase=true} [${threadname}] ${logger} ${message} ${exception:format=tostring}",
                ArchiveAboveSize = 5 * 1024 * 1024,
                MaxArchiveFiles = 3
            };
            FileTarget commLog = new FileTarget("commlog")
            {
                FileName = Path.Combine(LogDirectory, "CommLog.log"),
                Layout = "${longdate} ${logger} ${message} ${exception:format=tostring}",
                ArchiveAboveSize = 20 * 1024 * 1024,
                MaxArchiveFiles = 2
            };
            config.AddTarget(appLog);
            config.AddTarget(commLog);

            // The library's traffic loggers go to the comm log only while debug logging is on.
            LoggingRule comm = new LoggingRule("DNL2.*", commLog) { RuleName = CommLogRule };
            config.LoggingRules.Add(comm);
            config.LoggingRules.Add(new LoggingRule("DNL2.Lib", LogLevel.Debug, appLog));
            config.LoggingRules.Add(new LoggingRule("DealerDiagnosticSystem", LogLevel.Debug, appLog));

            LogManager.Configuration = config;
            _log = LogManager.GetLogger("DealerDiagnosticSystem");
        }

        public Logging()
        {
            _log.Debug("Logging started, " + LogDirectory);
        }

        /// <summary>
        /// The logger of the program.
        /// </summary>
        public static Logger Log
        {
            get { return _log; }
        }

        public static string LogDirectory
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIVIVAN", "DealerDiagnosticSystem", "Logs");
            }
        }

        public static bool DebugLogEnabled
        {
            get { return _debugLogEnabled; }
        }

        public static void StartDebugLogging()
        {
            LogManager.Configuration.FindRuleByName(CommLogRule).EnableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);
            LogManager.ReconfigExistingLoggers();
            _debugLogEnabled = true;
            _log.Debug("Debug logging started.");
        }

        /// <summary>
        /// Stops the comm log and submits the log folder with it.
        /// </summary>
        public static void StopDebugLogging()
        {
            LogManager.Configuration.FindRuleByName(CommLogRule).DisableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);
            LogManager.ReconfigExistingLoggers();
            _debugLogEnabled = false;
            _log.Debug("Debug logging stopped.");
            SubmitLogDir("Debug log.");
        }

        /// <summary>
        /// Submits the log folder; with wait the upload is started before this returns (used where
        /// the program closes right after), otherwise on a pool thread.
        /// </summary>
        public static void SubmitLogDir(bool wait)
        {
            if (wait)
                Submit(null);
            else
                ThreadPool.QueueUserWorkItem(state => Submit(null));
        }

        /// <summary>
        /// Submits the log folder with the user's notes (as notes.txt) on a pool thread.
        /// </summary>
        public static void SubmitLogDir(string notes)
        {
            ThreadPool.QueueUserWorkItem(state => Submit(notes));
        }

        private static void Submit(string notes)
        {
            try
            {
                LogManager.Flush();
                string tempfile = Path.GetTempFileName();
                string notesfile = null;
                using (Package package = Package.Open(tempfile, FileMode.Create, FileAccess.ReadWrite))
                {
                    if (Directory.Exists(LogDirectory))
                        foreach (string file in Directory.GetFiles(LogDirectory))
                            AddFileToZip(file, package);
                    if (notes != null)
                    {
                        notesfile = Path.Combine(Path.GetTempPath(), "notes.txt");
                        File.WriteAllText(notesfile, notes);
                        AddFileToZip(notesfile, package);
                    }
                }
                byte[] data = File.ReadAllBytes(tempfile);
                File.Delete(tempfile);
                if (notesfile != null)
                    File.Delete(notesfile);

                if (LogUploader != null)
                    LogUploader(data);
            }
            catch (Exception ex)
            {
                _log.DebugException("Could not submit the log folder.", ex);
            }
        }

        /// <summary>
        /// Adds the file as a part named after it to the package (the log file open for writing is
        /// read shared).
        /// </summary>
        public static void AddFileToZip(string file, Package package)
        {
            Uri partUri = PackUriHelper.CreatePartUri(new Uri(Uri.EscapeDataString(Path.GetFileName(file)), UriKind.Relative));
            if (package.PartExists(partUri))
                package.DeletePart(partUri);
            PackagePart part = package.CreatePart(partUri, System.Net.Mime.MediaTypeNames.Application.Zip, CompressionOption.Normal);
            using (FileStream source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (Stream destination = part.GetStream())
                source.CopyTo(destination);
        }
    }
}
