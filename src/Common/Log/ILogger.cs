/*
 * Logging contract: a plain message, a message at a given level, one shortcut per level from debug
 * to fatal, and IsEnabled to test a level beforehand.
 */
namespace selrivia.CloudCpmputerN.Common.Log
{
    /// <summary>
    /// 日志记录器接口
    /// </summary>
    public interface ILogger
    {
        void LogMessage(string message);
        void LogMessage(LogLevel level, string message);
        void LogDebug(string message);
        void LogInfo(string message);
        void LogWarning(string message);
        void LogError(string message);
        void LogFatal(string message);
        bool IsEnabled(LogLevel level);
    }
}
