// Stand-in for the maker's logging library Elnerex.IO.Log (not published): the record interface,
// the levels, a writer that logs plainly through System.Diagnostics.Trace, and the add-in's log entry point.
using System;
using System.Diagnostics;

namespace Elnerex.IO.Log
{
    /// <summary>
    /// A record that can be written to the log.
    /// </summary>
    public interface ILogRecord
    {
    }

    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    public class LogWriter
    {
        public void Log(LogLevel level, string message, string category = null, string source = null)
        {
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{category}] {source}: {message}");
        }

        public void LogException(Exception e, LogLevel level, string category = null, string source = null)
        {
            Log(level, e?.ToString(), category, source);
        }
    }

    public static class ClientLogManager
    {
        public static LogWriter LogWriter { get; } = new LogWriter();

        public static void LogExceptionAsError(Exception e, string category, string source)
        {
            LogWriter.LogException(e, LogLevel.Error, category, source);
        }

        public static void LogDebug(string message, string category, string source)
        {
            LogWriter.Log(LogLevel.Debug, message, category, source);
        }
    }
}
