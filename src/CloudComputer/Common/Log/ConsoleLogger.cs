/*
 * Writes each log call as one timestamped console line, sending Error and Fatal to standard error
 * and every other level to standard output. The single-message overload and each level shortcut
 * all funnel into LogMessage(level, message), and IsEnabled reports true for every level, so
 * nothing is filtered.
 */
using System;
using selrivia.CloudCpmputerN.Common.Log;

namespace CloudComputer.Common.Log
{
    /// <summary>
    /// Console日志记录器 - 用于开发和调试
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public void LogMessage(string message)
        {
            LogMessage(LogLevel.Info, message);
        }
        
        public void LogMessage(LogLevel level, string message)
        {
            // Any failure writing to the console is swallowed, so logging never throws into the
            // caller.
            try
            {
                // 格式化并输出到控制台
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                // The enum name is upper-cased, so Warning prints as WARNING and a line reads like
                // [yyyy-MM-dd HH:mm:ss.fff] [WARNING] text, in local time to the millisecond.
                string levelText = level.ToString().ToUpper();
                string formattedMessage = $"[{timestamp}] [{levelText}] {message}";

                // 根据级别选择输出流
                if (level == LogLevel.Error || level == LogLevel.Fatal)
                {
                    Console.Error.WriteLine(formattedMessage);
                }
                else
                {
                    Console.WriteLine(formattedMessage);
                }
            }
            catch
            {
                // 控制台输出失败，静默忽略
            }
        }

        public void LogDebug(string message)
        {
            LogMessage(LogLevel.Debug, message);
        }

        public void LogInfo(string message)
        {
            LogMessage(LogLevel.Info, message);
        }

        public void LogWarning(string message)
        {
            LogMessage(LogLevel.Warning, message);
        }

        public void LogError(string message)
        {
            LogMessage(LogLevel.Error, message);
        }

        public void LogFatal(string message)
        {
            LogMessage(LogLevel.Fatal, message);
        }
        
        public bool IsEnabled(LogLevel level)
        {
            return true; // Console日志器总是启用
        }
    }
}
