// Logging helpers of the service: each writes one entry through SaciLog with the given
// severity, titled with the name of the calling class T.
using SaciLog;

namespace AllaZa
{
    /// <summary>
    /// Holds no state; the type argument only supplies the name typeof(T).Name that write attaches
    /// to each entry, so each closed type, such as LoggerMessage&lt;Storage&gt;, logs under its own
    /// class name.
    /// </summary>
    public static class LoggerMessage<T>
    {
        public static void loggerCritical(string methodName, string message, T instance)
        {
            write(methodName, message, TraceEventType.Critical);
        }

        public static void loggerError(string methodName, string message, T instance)
        {
            write(methodName, message, TraceEventType.Error);
        }

        public static void loggerInfo(string methodName, string message, T instance)
        {
            write(methodName, message, TraceEventType.Information);
        }

        public static void loggerStart(string methodName, string message, T instance)
        {
            write(methodName, message, TraceEventType.Start);
        }

        public static void loggerStop(string methodName, string message, T instance)
        {
            write(methodName, message, TraceEventType.Stop);
        }

        public static void loggerVerbose(string methodName, string message, T instance)
        {
            write(methodName, message, TraceEventType.Verbose);
        }

        /// <summary>
        /// All six public helpers funnel here and differ only in the severity they pass, so a
        /// change to the entry format applies to every level at once.
        /// </summary>
        private static void write(string methodName, string message, TraceEventType severity)
        {
            // The text joins method and message with " - ", so loggerError("Open", "failed", x)
            // writes "Open - failed" at Error severity with the class name as its title.
            Logger.Write(new LogEntry(methodName + " - " + message, "Trace", 0, 1, severity, typeof(T).Name, null));
        }
    }
}
