/*
 * Provides one process-wide NLog logger and a central exception handler that logs an error and
 * then calls an optional host callback.
 */
using System;

namespace DravaZo
{
    static public class Log
    {
        public static NLog.Logger? Instance { get; private set; }
        static public System.Action<Exception>? ErrorAction { get; set; } = null;

        /// <summary>
        /// Runs on first use of Log; it reapplies the current NLog configuration to existing
        /// loggers before creating this one, then logs that configuration.
        /// </summary>
        static Log()
        {
            NLog.LogManager.ReconfigExistingLoggers();
            Instance = NLog.LogManager.GetCurrentClassLogger();
            Instance.Info("Logger Started.  " + Instance?.Factory?.Configuration?.ToString());
        }

        /// <summary>
        /// Logs at Error level first, so the exception is recorded even if ErrorAction throws.
        /// </summary>
        static public void ExceptionHandler(Exception ex)
        {
            Instance!.Error(ex);
            if (ErrorAction != null)
            {
                ErrorAction(ex);
            }
        }

    }
}
