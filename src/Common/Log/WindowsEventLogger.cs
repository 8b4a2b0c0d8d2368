/*
 * Writes entries to the Windows Application event log under a fixed source name, at error, warning
 * or information level. Each public method goes through LogEvent, which adds any exception details
 * to the message. All failures are swallowed, so callers such as the logger fallback path can use
 * it without extra handling.
 */
using System;
using System.Diagnostics;

namespace selrivia.CloudCpmputerN.Common.Log
{
    /// <summary>
    /// Windows 事件日志记录器
    /// </summary>
    public static class WindowsEventLogger
    {
        /// <summary>
        /// Every entry from this class is written under this one source name.
        /// </summary>
        private const string EventSourceName = "BelteRen";

        /// <summary>
        /// 记录错误信息到 Windows 事件日志
        /// </summary>
        /// <param name="message">错误消息</param>
        /// <param name="exception">异常对象（可选）</param>
        public static void LogError(string message, Exception exception = null)
        {
            LogEvent(message, exception, EventLogEntryType.Error);
        }

        /// <summary>
        /// 记录警告信息到 Windows 事件日志
        /// </summary>
        /// <param name="message">警告消息</param>
        /// <param name="exception">异常对象（可选）</param>
        public static void LogWarning(string message, Exception exception = null)
        {
            LogEvent(message, exception, EventLogEntryType.Warning);
        }

        /// <summary>
        /// 记录信息到 Windows 事件日志
        /// </summary>
        /// <param name="message">信息内容</param>
        /// <param name="exception">异常对象（可选）</param>
        public static void LogInformation(string message, Exception exception = null)
        {
            LogEvent(message, exception, EventLogEntryType.Information);
        }

        private static void LogEvent(string message, Exception exception, EventLogEntryType entryType)
        {
            try
            {
                string eventMessage = message;
                
                // Entries are built as extra lines: the exception message, then the stack trace if
                // there is one, then only the message of the first inner exception.
                if (exception != null)
                {
                    eventMessage += "\n异常详情: " + exception.Message;
                    if (!string.IsNullOrEmpty(exception.StackTrace))
                    {
                        eventMessage += "\n堆栈跟踪: " + exception.StackTrace;
                    }
                    if (exception.InnerException != null)
                    {
                        eventMessage += "\n内部异常: " + exception.InnerException.Message;
                    }
                }

                // 使用 .NET Core 兼容的方式写入事件日志
                using (var eventLog = new EventLog("Application"))
                {
                    // Any exception from opening the log, setting the source or writing the entry
                    // is caught below and dropped.
                    eventLog.Source = EventSourceName;
                    eventLog.WriteEntry(eventMessage, entryType);
                }
            }
            catch
            {
                // 如果事件日志写入失败，不应该影响主程序运行
            }
        }

        /// <summary>
        /// 检查事件日志功能是否可用
        /// </summary>
        /// <returns>是否可用</returns>
        public static bool CanWriteEventLog()
        {
            try
            {
                using (var eventLog = new EventLog("Application"))
                {
                    eventLog.Source = EventSourceName;
                    // The check writes a real information entry each time it is called; the answer
                    // is true only if that write succeeds.
                    eventLog.WriteEntry("事件日志功能测试", EventLogEntryType.Information);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
