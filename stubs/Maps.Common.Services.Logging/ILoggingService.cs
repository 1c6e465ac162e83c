// Stand-in for the host application's logging contract (Maps.Common.Services.Logging).
using System;

namespace Maps.Common.Services.Logging
{
    /// <summary>
    /// Writes log lines.
    /// </summary>
    public interface ILoggingService
    {
        /// <summary>
        /// Logs information.
        /// </summary>
        void LogInfo(string message, Originator originator);

        /// <summary>
        /// Logs a warning.
        /// </summary>
        void LogWarning(string message, Originator originator);

        /// <summary>
        /// Logs an error and its exception, if any.
        /// </summary>
        void LogError(string message, Originator originator, Exception exception);

        /// <summary>
        /// Logs a trace line and its exception, if any.
        /// </summary>
        void LogTrace(string message, Originator originator, Exception exception);
    }

    /// <summary>
    /// The part of the application a log line comes from.
    /// </summary>
    public enum Originator
    {
        /// <summary>The stitch manager plug-in.</summary>
        StitchManager,
    }
}
