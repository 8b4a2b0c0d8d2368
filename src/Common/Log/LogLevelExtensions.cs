/*
 * Maps log levels to a display label and a console color, and compares two levels by their
 * underlying numbers. The switch arms cover the five defined levels. Any other numeric value falls
 * through to UNKNOWN or White.
 */
using System;

namespace selrivia.CloudCpmputerN.Common.Log
{
    /// <summary>
    /// 日志级别扩展方法
    /// </summary>
    public static class LogLevelExtensions
    {
        /// <summary>
        /// 获取日志级别的显示名称
        /// </summary>
        /// <param name="level">日志级别</param>
        /// <returns>显示名称</returns>
        public static string GetDisplayName(this LogLevel level)
        {
            // These labels appear in log lines, and lowercased they name the per-level folders.
            // For example, Warning gives "WARN", and an undefined value such as (LogLevel)7 gives
            // "UNKNOWN".
            return level switch
            {
                LogLevel.Debug => "DEBUG",
                LogLevel.Info => "INFO",
                LogLevel.Warning => "WARN",
                LogLevel.Error => "ERROR",
                LogLevel.Fatal => "FATAL",
                _ => "UNKNOWN"
            };
        }

        /// <summary>
        /// 获取日志级别的控制台颜色
        /// </summary>
        /// <param name="level">日志级别</param>
        /// <returns>控制台颜色</returns>
        public static ConsoleColor GetConsoleColor(this LogLevel level)
        {
            return level switch
            {
                LogLevel.Debug => ConsoleColor.Gray,
                LogLevel.Info => ConsoleColor.White,
                LogLevel.Warning => ConsoleColor.Yellow,
                LogLevel.Error => ConsoleColor.Red,
                LogLevel.Fatal => ConsoleColor.DarkRed,
                _ => ConsoleColor.White
            };
        }

        /// <summary>
        /// 检查日志级别是否应该记录
        /// </summary>
        /// <param name="currentLevel">当前日志级别设置</param>
        /// <param name="messageLevel">消息级别</param>
        /// <returns>是否应该记录</returns>
        public static bool ShouldLog(this LogLevel currentLevel, LogLevel messageLevel)
        {
            // The check compares the enum numbers. With currentLevel Warning (2), an Info message
            // (1) gives false and an Error message (3) gives true.
            return messageLevel >= currentLevel;
        }
    }
}
