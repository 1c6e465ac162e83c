/*
 * Routes stitch manager log messages at four severity levels to the shared logging service and
 * tags each one with the stitch manager originator.
 */
using System;
using Maps.Common.Services;
using Maps.Common.Services.Logging;

namespace Rendario.Applications.Perseus.StitchManager.Properties
{
   internal static class Log
    {
        /// <summary>
        /// The getter runs on every access, so each log call looks the service up again instead of
        /// keeping a reference to it.
        /// </summary>
        private static ILoggingService loggingService => MapsServices.GetService<ILoggingService>();
        public static void Info(string logMessage) =>
    loggingService.LogInfo(logMessage, Originator.StitchManager);

        public static void Warning(string logMessage) =>
            loggingService.LogWarning(logMessage, Originator.StitchManager);

        public static void Error(string logMessage, Exception exception = null) =>
            loggingService.LogError(logMessage, Originator.StitchManager, exception);

        public static void Trace(string logMessage, Exception exception = null) =>
            loggingService.LogTrace(logMessage, Originator.StitchManager, exception);

    }
}
