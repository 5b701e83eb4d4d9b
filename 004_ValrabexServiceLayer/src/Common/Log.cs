using log4net;
using System;

namespace Valrabex.Common
{
    //------------------------------------------------------------------------------
    /// <summary>
    /// Shared log4net logger, as the add-on logs, and the helpers that write to it.
    /// </summary>
    public static class Log
    {
        public static readonly ILog Logger = LogManager.GetLogger("Valrabex");

        /// <summary>
        /// Line breaks are replaced, so a logged text cannot start a forged log line. Null stays null.
        /// </summary>
        public static string SanitizeForLog(string text)
        {
            return text?.Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Logs the exception; with throwException it is thrown again to the caller.
        /// </summary>
        public static void LogError(this Exception ex, bool throwException = false)
        {
            Logger.Error(SanitizeForLog(ex.Message), ex);
            if (throwException) throw ex;
        }

        public static void LogError(this string msg, Exception ex)
        {
            Logger.Error(SanitizeForLog(msg), ex);
        }
    }
}
