/*
 * Adapts the static WindowsEventLogger to the ILogger instance interface, prefixing every message
 * with the bracketed source name and mapping each level onto one of three event kinds: error,
 * warning or information. Every write is wrapped so that an event log failure is swallowed rather
 * than thrown.
 */
using selrivia.CloudCpmputerN.Common.Log;

namespace CloudComputer.Common.Log
{
    /// <summary>
    /// WindowsEventLoggerWrapper - 一个简单的包装器，将静态WindowsEventLogger包装成实例Logger
    /// </summary>
    public class WindowsEventLoggerWrapper : ILogger
    {
        /// <summary>
        /// Text placed in brackets at the start of every message; for example, source CloudComputer
        /// and LogWarning("disk") writes "[CloudComputer] disk" as a warning.
        /// </summary>
        private readonly string _sourceName;
        
        public WindowsEventLoggerWrapper(string sourceName = "CloudComputer")
        {
            // Guards an explicit null argument, which the default parameter value does not cover.
            _sourceName = sourceName ?? "CloudComputer";
        }
        
        public void LogMessage(string message)
        {
            LogMessage(LogLevel.Info, message);
        }
        
        /// <summary>
        /// Fatal goes through LogFatal below, which writes it as an error.
        /// </summary>
        public void LogMessage(LogLevel level, string message)
        {
            try
            {
                switch (level)
                {
                    case LogLevel.Error:
                        WindowsEventLogger.LogError($"[{_sourceName}] {message}", null);
                        break;
                    case LogLevel.Warning:
                        WindowsEventLogger.LogWarning($"[{_sourceName}] {message}", null);
                        break;
                    case LogLevel.Fatal:
                        LogFatal(message);
                        break;
                    case LogLevel.Info:
                    case LogLevel.Debug:
                    // Debug and any value outside the named levels fall through to an information
                    // entry.
                    default:
                        WindowsEventLogger.LogInformation($"[{_sourceName}] {message}", null);
                        break;
                }
            }
            catch
            {
                // 静默忽略事件日志写入失败
            }
        }

        public void LogError(string message)
        {
            try
            {
                WindowsEventLogger.LogError($"[{_sourceName}] {message}", null);
            }
            catch
            {
                // 静默忽略事件日志写入失败
            }
        }

        public void LogFatal(string message)
        {
            try
            {
                // Fatal has no event kind of its own, so it is written as an error with a [FATAL]
                // marker after the source prefix.
                WindowsEventLogger.LogError($"[{_sourceName}] [FATAL] {message}", null);
            }
            catch
            {
                // 静默忽略事件日志写入失败
            }
        }

        public void LogWarning(string message)
        {
            try
            {
                WindowsEventLogger.LogWarning($"[{_sourceName}] {message}", null);
            }
            catch
            {
                // 静默忽略事件日志写入失败
            }
        }

        public void LogInfo(string message)
        {
            try
            {
                WindowsEventLogger.LogInformation($"[{_sourceName}] {message}", null);
            }
            catch
            {
                // 静默忽略事件日志写入失败
            }
        }

        public void LogDebug(string message)
        {
            // 调试信息也记录为Information级别
            LogInfo($"[DEBUG] {message}");
        }
        
        public bool IsEnabled(LogLevel level)
        {
            return true; // Windows事件日志器总是启用
        }
    }
}
