// Stand-in for the host application's logging service (Rendario.Applications.Perseus.Host).
using System;
using Maps.Common.Services.Logging;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// Writes each log line to the console.
    /// </summary>
    public class LoggingService : ILoggingService
    {
        /// <summary>
        /// Logs information.
        /// </summary>
        public void LogInfo(string message, Originator originator)
        {
            Write("INFO", message, originator, null);
        }

        /// <summary>
        /// Logs a warning.
        /// </summary>
        public void LogWarning(string message, Originator originator)
        {
            Write("WARN", message, originator, null);
        }

        /// <summary>
        /// Logs an error and its exception, if any.
        /// </summary>
        public void LogError(string message, Originator originator, Exception exception)
        {
            Write("ERROR", message, originator, exception);
        }

        /// <summary>
        /// Logs a trace line and its exception, if any.
        /// </summary>
        public void LogTrace(string message, Originator originator, Exception exception)
        {
            Write("TRACE", message, originator, exception);
        }

        private static void Write(string level, string message, Originator originator, Exception exception)
        {
            Console.WriteLine(exception == null
                ? $"{level} [{originator}] {message}"
                : $"{level} [{originator}] {message}: {exception.Message}");
        }
    }
}
