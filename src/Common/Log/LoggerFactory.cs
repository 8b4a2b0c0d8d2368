/*
 * Creates ILogger instances: file loggers from the app configuration or a given config, a cached
 * default logger, an event-log wrapper, and a wrapper that prefixes messages. When creation fails,
 * each path falls back to a file logger built from logger.json in the base directory, or to the
 * default settings. PrefixedLoggerWrapper adds "[prefix] " to every message and forwards it to the
 * wrapped logger.
 */
using System;
using System.IO;

namespace selrivia.CloudCpmputerN.Common.Log
{
    /// <summary>
    /// 日志Logger工厂类
    /// </summary>
    public static class LoggerFactory
    {
        /// <summary>
        /// Created on the first GetDefaultLogger call and kept until ResetDefaultLogger clears it.
        /// </summary>
        private static ILogger _defaultLogger;
        private static readonly object _lock = new();

        /// <summary>
        /// 创建Logger（使用统一配置）
        /// </summary>
        /// <returns>ILogger实例</returns>
        public static ILogger CreateLogger()
        {
            // LoadFromAppConfig already swallows its own errors, so the fallback here runs only
            // when the FileLogger constructor throws, for example when creating the log directory
            // fails.
            try
            {
                var config = LoggerConfig.LoadFromAppConfig();
                return new FileLogger(config);
            }
            catch (Exception ex)
            {
                return CreateFallbackLogger(ex);
            }
        }

        /// <summary>
        /// 创建Logger（使用自定义配置）
        /// </summary>
        /// <param name="config">日志配置</param>
        /// <returns>ILogger实例</returns>
        public static ILogger CreateLogger(LoggerConfig config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            return new FileLogger(config);
        }

        /// <summary>
        /// 获取默认Logger（单例）
        /// </summary>
        /// <returns>默认ILogger实例</returns>
        public static ILogger GetDefaultLogger()
        {
            // The first check avoids taking the lock once the logger exists. The second, inside
            // the lock, stops two racing threads from each creating one.
            if (_defaultLogger == null)
            {
                lock (_lock)
                {
                    if (_defaultLogger == null)
                    {
                        _defaultLogger = CreateLogger();
                    }
                }
            }

            return _defaultLogger;
        }

        /// <summary>
        /// 重置默认Logger（主要用于测试）
        /// </summary>
        public static void ResetDefaultLogger()
        {
            lock (_lock)
            {
                // Only the cache is cleared; loggers already handed out keep working, and the next
                // GetDefaultLogger builds a fresh one.
                _defaultLogger = null;
            }
        }

        /// <summary>
        /// 创建Windows事件日志Logger
        /// </summary>
        /// <param name="sourceName">事件源名称</param>
        /// <returns>ILogger实例</returns>
        public static ILogger CreateWindowsEventLogger(string sourceName = "CloudComputer")
        {
            try
            {
                return new CloudComputer.Common.Log.WindowsEventLoggerWrapper(sourceName);
            }
            catch (Exception ex)
            {
                // The failure is written through the fallback logger, so it ends up in that
                // logger's file.
                var fallbackLogger = CreateFallbackLogger(ex);
                fallbackLogger.LogError("创建Windows事件Logger失败: " + ex.Message);
                return fallbackLogger;
            }
        }

        /// <summary>
        /// 创建降级Logger（当主Logger创建失败时使用）
        /// </summary>
        /// <param name="originalException">原始异常</param>
        /// <returns>降级ILogger实例</returns>
        public static ILogger CreateFallbackLogger(Exception? originalException = null)
        {
            try
            {
                // 尝试从当前目录读取配置文件
                var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logger.json");
                // The file is looked up in the application base directory, not in the working
                // directory.
                if (File.Exists(configPath))
                {
                    return FileLogger.FromConfigFile(configPath);
                }

                // 最终降级，使用最简单的文件日志
                return new FileLogger();
            }
            catch (Exception fallbackException)
            {
                // 即使连默认Logger都创建失败，也要创建一个工作的Logger
                try
                {
                    // The event-log entry records both exception messages, or "无" when no original
                    // exception was passed; any failure writing it is ignored.
                    WindowsEventLogger.LogError("Logger配置加载失败，使用默认配置。主异常: " + (originalException?.Message ?? "无") + ", 降级异常: " + fallbackException.Message);
                }
                catch
                {
                    // 忽略事件日志记录失败
                }

                return new FileLogger(); // 总是返回一个可用的Logger
            }
        }

        /// <summary>
        /// 验证Logger是否可用
        /// </summary>
        /// <param name="logger">要验证的Logger</param>
        /// <returns>是否可用</returns>
        public static bool ValidateLogger(ILogger? logger)
        {
            if (logger == null) return false;

            try
            {
                // A FileLogger swallows its own write errors, so for it this returns true whenever
                // the call returns, even if nothing was written.
                logger.LogMessage(LogLevel.Info, "[LoggerFactory] Logger validation test");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 创建带前缀的Logger包装器
        /// </summary>
        /// <param name="baseLogger">基础Logger</param>
        /// <param name="prefix">前缀</param>
        /// <returns>带前缀的Logger</returns>
        public static ILogger CreatePrefixedLogger(ILogger baseLogger, string prefix)
        {
            if (baseLogger == null)
                throw new ArgumentNullException(nameof(baseLogger));
            // A null or empty prefix returns the base logger itself rather than a wrapper.
            if (string.IsNullOrEmpty(prefix))
                return baseLogger;

            // 使用简单的包装器实现前缀功能
            return new PrefixedLoggerWrapper(baseLogger, prefix);
        }
    }

    /// <summary>
    /// 带前缀的Logger包装器
    /// </summary>
    internal class PrefixedLoggerWrapper : ILogger
    {
        private readonly ILogger _baseLogger;
        private readonly string _prefix;

        public PrefixedLoggerWrapper(ILogger baseLogger, string prefix)
        {
            _baseLogger = baseLogger ?? throw new ArgumentNullException(nameof(baseLogger));
            _prefix = prefix ?? throw new ArgumentNullException(nameof(prefix));
        }

        public void LogMessage(string message)
        {
            // With prefix "SDK" and message "start", the base logger receives "[SDK] start".
            _baseLogger.LogMessage($"[{_prefix}] {message}");
        }

        public void LogMessage(LogLevel level, string message)
        {
            _baseLogger.LogMessage(level, $"[{_prefix}] {message}");
        }

        public void LogDebug(string message)
        {
            _baseLogger.LogDebug($"[{_prefix}] {message}");
        }

        public void LogInfo(string message)
        {
            _baseLogger.LogInfo($"[{_prefix}] {message}");
        }

        public void LogWarning(string message)
        {
            _baseLogger.LogWarning($"[{_prefix}] {message}");
        }

        public void LogError(string message)
        {
            _baseLogger.LogError($"[{_prefix}] {message}");
        }

        public void LogFatal(string message)
        {
            _baseLogger.LogFatal($"[{_prefix}] {message}");
        }

        /// <summary>
        /// Level checks go straight to the base logger, since the prefix does not affect filtering.
        /// </summary>
        public bool IsEnabled(LogLevel level)
        {
            return _baseLogger.IsEnabled(level);
        }
    }
}
