using System;
using System.IO;

namespace selrivia.CloudCpmputerN.Common.Log
{
    /// <summary>
    /// 增强的文件日志系统主类
    /// </summary>
    public class FileLogger : ILogger
    {
        /// <summary>
        /// Holds the caller's settings when given; a null config is replaced with defaults, so
        /// every member can read this field without a null check.
        /// </summary>
        private readonly LoggerConfig config;
        private string currentLogFilePath;
        private string currentDate;

        /// <summary>
        /// 构造函数
        /// </summary>
        public FileLogger() : this(new LoggerConfig())
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="config">日志配置</param>
        public FileLogger(LoggerConfig config)
        {
            // A null config falls back to defaults rather than throwing, so FileLogger() and
            // FileLogger(null) behave the same.
            this.config = config ?? new LoggerConfig();

            // 确保日志目录存在
            if (!Directory.Exists(this.config.LogDirectory))
            {
                // Only the base directory is created here; per-level subfolders are created lazily
                // on each write.
                Directory.CreateDirectory(this.config.LogDirectory);
            }

            // 初始化当前日志文件路径
            UpdateLogFilePath();
        }

        /// <summary>
        /// 从配置文件创建Logger
        /// </summary>
        /// <param name="configPath">配置文件路径</param>
        /// <returns>FileLogger实例</returns>
        public static FileLogger FromConfigFile(string configPath)
        {
            var config = LoggerConfig.LoadFromFile(configPath);
            return new FileLogger(config);
        }

        /// <summary>
        /// 更新当前日志文件路径（考虑日期切换）
        /// </summary>
        private void UpdateLogFilePath()
        {
            // Called before every write, so the date rollover is detected on the first message
            // after midnight with no timer needed.
            if (config.SplitByDate)
            {
                var today = DateTime.Now.ToString(config.DateFormat);
                
                // 检查是否需要切换到新的日期文件
                if (currentDate != today)
                {
                    // currentDate starts null, so the first call always counts as a date change
                    // and triggers cleanup once at startup.
                    currentDate = today;
                    // The level is not passed here, so this path is the shared, non-level file
                    // even when SplitByLevel is on.
                    currentLogFilePath = config.GetLogFilePath();
                    
                    // 清理旧文件
                    CleanupOldLogFiles();
                }
            }
            else
            {
                currentLogFilePath = config.GetLogFilePath();
            }
        }

        /// <summary>
        /// 获取指定级别的日志文件路径
        /// </summary>
        /// <param name="level">日志级别</param>
        /// <returns>日志文件路径</returns>
        private string GetLogFilePathForLevel(LogLevel level)
        {
            // Runs even when SplitByLevel is set, so the date rollover and cleanup still happen
            // for per-level writes.
            UpdateLogFilePath();
            
            if (config.SplitByLevel)
            {
                return config.GetLogFilePath(level);
            }
            
            return currentLogFilePath;
        }

        /// <summary>
        /// 清理过期的日志文件
        /// </summary>
        private void CleanupOldLogFiles()
        {
            // A value of zero or less means keep files forever, as the config comment states.
            if (config.RetentionDays <= 0) return;

            try
            {
                // With 30 days, a file created at 09:00 on day 1 is older than the cutoff from
                // 09:00 on day 31 onward.
                var cutoffDate = DateTime.Now.AddDays(-config.RetentionDays);
                // Recursive search also reaches the per-level subfolders, since those files share
                // the same prefix.
                var logFiles = Directory.GetFiles(config.LogDirectory, 
                    config.LogFilePrefix + "*.log", SearchOption.AllDirectories);

                foreach (var file in logFiles)
                {
                    var fileInfo = new FileInfo(file);
                    // Age comes from the creation time, not the date in the file name, so a copied
                    // or restored file counts from when it was made.
                    if (fileInfo.CreationTime < cutoffDate)
                    {
                        File.Delete(file);
                    }
                }
            }
            catch
            {
                // 清理文件时出错，不影响主要功能
            }
        }

        /// <summary>
        /// 检查是否需要轮转日志文件（文件过大）
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns>是否需要轮转</returns>
        private bool ShouldRotateFile(string filePath)
        {
            // A limit of zero or less turns size rotation off.
            if (config.MaxFileSizeMB <= 0) return false;

            try
            {
                if (File.Exists(filePath))
                {
                    var fileInfo = new FileInfo(filePath);
                    // Long arithmetic, so limits of 2048 MB or more do not overflow; 10 MB gives
                    // 10485760 bytes.
                    return fileInfo.Length > (long)config.MaxFileSizeMB * 1024 * 1024;
                }
            }
            catch
            {
                // 检查文件大小失败，忽略
            }

            return false;
        }

        /// <summary>
        /// 检查是否需要轮转日志文件（文件过大）
        /// </summary>
        /// <returns>是否需要轮转</returns>
        private bool ShouldRotateFile()
        {
            return ShouldRotateFile(currentLogFilePath);
        }

        /// <summary>
        /// 记录日志消息（默认INFO级别）
        /// </summary>
        /// <param name="message">日志消息</param>
        public void LogMessage(string message)
        {
            LogMessage(LogLevel.Info, message);
        }

        /// <summary>
        /// 记录指定级别的日志消息
        /// </summary>
        /// <param name="level">日志级别</param>
        /// <param name="message">日志消息</param>
        public void LogMessage(LogLevel level, string message)
        {
            // This is also checked inside IsEnabled; this line returns early when logging is off
            // as a whole.
            if (!config.Enabled) return;
            if (!IsEnabled(level)) return;

            try
            {
                var logFilePath = GetLogFilePathForLevel(level);
                
                // 确保日志文件所在目录存在（对于分级别日志）
                var logDirectory = Path.GetDirectoryName(logFilePath);
                if (!string.IsNullOrEmpty(logDirectory) && !Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }
                
                // 检查是否需要轮转
                if (ShouldRotateFile(logFilePath))
                {
                    // Only the file's extension is replaced, not a ".log" in a folder name; a file
                    // rotated twice in the same second would hit an existing target, so the Move
                    // throws and that message is dropped. Rotated files are then held to the
                    // retention setting, whether or not the log is split by date.
                    var rotatedPath = Path.ChangeExtension(logFilePath, null) + $"_{DateTime.Now:HHmmss}.log";
                    if (File.Exists(logFilePath))
                    {
                        File.Move(logFilePath, rotatedPath);
                        CleanupOldLogFiles();
                    }
                }

                // The timestamp is taken after rotation, so it can differ from the time used in
                // the rotated file name.
                var timestamp = DateTime.Now.ToString(config.TimestampFormat);
                var levelPrefix = config.IncludeLogLevel ? $"[{level.GetDisplayName()}] " : "";
                var logLine = $"[{timestamp}] {levelPrefix}{message}";
                
                // The file is opened and closed on every call, and no lock is taken; writes from
                // several threads can fail and get swallowed.
                File.AppendAllText(logFilePath, logLine + Environment.NewLine);
            }
            catch
            {
                // 日志记录失败时静默处理
            }
        }

        /// <summary>
        /// 记录DEBUG级别日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public void LogDebug(string message)
        {
            LogMessage(LogLevel.Debug, message);
        }

        /// <summary>
        /// 记录INFO级别日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public void LogInfo(string message)
        {
            LogMessage(LogLevel.Info, message);
        }

        /// <summary>
        /// 记录WARNING级别日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public void LogWarning(string message)
        {
            LogMessage(LogLevel.Warning, message);
        }

        /// <summary>
        /// 记录ERROR级别日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public void LogError(string message)
        {
            LogMessage(LogLevel.Error, message);
        }

        /// <summary>
        /// 记录FATAL级别日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public void LogFatal(string message)
        {
            LogMessage(LogLevel.Fatal, message);
        }

        /// <summary>
        /// 检查指定级别是否启用
        /// </summary>
        /// <param name="level">日志级别</param>
        /// <returns>是否启用</returns>
        public bool IsEnabled(LogLevel level)
        {
            // The comparison depends on the enum's numeric order, Debug=0 up to Fatal=4.
            return config.Enabled && level >= config.MinimumLevel;
        }
    }
}
