// Stand-in for the SaciLog library: log entries written as lines to standard error.
using System;
using System.Collections.Generic;

namespace SaciLog
{
    public enum TraceEventType
    {
        Critical,
        Error,
        Information,
        Verbose,
        Start,
        Stop
    }

    public class LogEntry
    {
        public string Message { get; set; }
        public TraceEventType Severity { get; set; }
        public string Title { get; set; }

        public LogEntry(object message = null, string category = "", int priority = 0, int eventId = 0,
            TraceEventType severity = TraceEventType.Information, string title = "", IDictionary<string, object> properties = null)
        {
            Message = message == null ? string.Empty : message.ToString();
            Severity = severity;
            Title = title;
        }
    }

    public static class Logger
    {
        private static readonly object sync = new object();

        public static void Write(LogEntry entry)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}",
                DateTime.Now, entry.Severity, entry.Title, entry.Message);
            lock (sync)
            {
                Console.Error.WriteLine(line);
            }
        }
    }
}
