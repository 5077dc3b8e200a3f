using System.IO;

namespace Brironix.ERPAnalyser.Core
{
    public class LogFileWriter
    {
        public string FilePath { get; }

        private object WriteLock { get; } = new object();

        public LogFileWriter(string filePath)
        {
            this.FilePath = filePath;
        }

        /// <summary>
        /// Entries arrive from parallel probes, so each line is written under a lock. The folder is
        /// created when missing, because entries can be written before startup or after cleanup.
        /// </summary>
        public void Add(LogEntry entry)
        {
            lock (WriteLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.AppendAllText(FilePath, $"[{entry.TimeStamp:yyyy-MM-dd HH:mm:ss}] [{entry.Severity}] {entry.Message}\r\n");
            }
        }
    }
}
