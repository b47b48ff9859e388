/*
 * Writes a message, and an optional exception, at Warn level only when the config is non-null and
 * its DebugMode is on. A null config is treated as debug off.
 */
using System;
using NLog;

namespace Dynamic_Economy.Utils
{
    using static Dynamic_Economy.Config.Dynamic_EconomyConfig;

    public static class LoggerHelper
    {
        public static void DebugLog(Logger log, Config.Dynamic_EconomyConfig config, string message, Exception exception = null)
        {
            if (config?.DebugMode ?? false)
            {
                if (exception == null)
                {
                    log.Warn(message);
                }
                else
                {
                    log.Warn(exception, message);
                }
            }
        }
    }
}
