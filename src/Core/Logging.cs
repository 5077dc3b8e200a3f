using System;

namespace Brironix.ERPAnalyser.Core
{
    public enum LoggingEventType
    {
        Information,
        Warning,
        Error
    }

    public interface ILogger
    {
        void Log(LogEntry entry);
    }

    public class LogEntry
    {
        public LoggingEventType Severity { get; }
        public string Message { get; }
        public Exception Exception { get; }
        /// <summary>
        /// Set when the entry is made, not when it is written, so entries from background threads
        /// keep the time they happened.
        /// </summary>
        public DateTime TimeStamp { get; } = DateTime.Now;

        public LogEntry(LoggingEventType severity, string message, Exception exception)
        {
            this.Severity = severity;
            this.Message = message;
            this.Exception = exception;
        }
    }
}
