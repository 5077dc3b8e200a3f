using System.Diagnostics;
using System.IO;

namespace Brironix.ERPAnalyser.Core
{
    /// <summary>
    /// One instance for the process. It is usable before startup, so a failure that happens before
    /// Initialise can still be logged.
    /// </summary>
    public class Settings
    {
        public static Settings Current { get; } = new Settings();

        /// <summary>
        /// The process ID keeps two running analysers from cleaning up each other's files.
        /// </summary>
        public string BackupDataDirectory { get; } = Path.Combine(Path.GetTempPath(), $"ERPAnalyser.{Process.GetCurrentProcess().Id}");

        public LogFileWriter LogFileWriter { get; }

        public BrironixEnvironment Environment { get; internal set; }
        public string SiteID { get; internal set; }
        public bool EnvironmentIsProduction { get; internal set; }
        /// <summary>
        /// Null when the environment has no DocLink database.
        /// </summary>
        public string DocLinkConnectionString { get; internal set; }

        private Settings()
        {
            LogFileWriter = new LogFileWriter(Path.Combine(BackupDataDirectory, "ERPAnalyser.log"));
        }

        public void CleanupBackupDirectory()
        {
            if (Directory.Exists(BackupDataDirectory))
            {
                Directory.Delete(BackupDataDirectory, true);
            }
        }
    }
}
