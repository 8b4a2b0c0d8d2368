/*
 * Holds logger settings with built-in defaults, and builds them from a JSON file or from the
 * app-wide configuration. It can also save them back to JSON and build log file paths from the
 * directory, prefix, date and level. Load failures never throw: each loader falls back to a
 * default-constructed instance.
 */
using System;
using System.IO;
using System.Text.Json;

namespace selrivia.CloudCpmputerN.Common.Log
{
    /// <summary>
    /// 日志配置类
    /// </summary>
    public class LoggerConfig
    {
        /// <summary>
        /// 日志目录路径
        /// </summary>
        public string LogDirectory { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// 日志文件前缀
        /// </summary>
        public string LogFilePrefix { get; set; } = "BelteRen";

        /// <summary>
        /// 是否按日期分割文件
        /// </summary>
        public bool SplitByDate { get; set; } = true;

        /// <summary>
        /// 时间戳格式
        /// </summary>
        public string TimestampFormat { get; set; } = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// 日期格式（用于文件命名）
        /// </summary>
        public string DateFormat { get; set; } = "yyyy-MM-dd";

        /// <summary>
        /// 文件保留天数（0表示永久保留）
        /// </summary>
        public int RetentionDays { get; set; } = 30;

        /// <summary>
        /// 最大文件大小（MB，0表示不限制）
        /// </summary>
        public int MaxFileSizeMB { get; set; } = 0;

        /// <summary>
        /// 是否启用日志
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// 最小日志级别
        /// </summary>
        public LogLevel MinimumLevel { get; set; } = LogLevel.Info;

        /// <summary>
        /// 是否在日志中包含级别标识
        /// </summary>
        public bool IncludeLogLevel { get; set; } = true;

        /// <summary>
        /// 是否按级别分割日志文件
        /// </summary>
        public bool SplitByLevel { get; set; } = false;

        /// <summary>
        /// 需要单独输出的日志级别
        /// </summary>
        public LogLevel[] SeparateLevels { get; set; } = { LogLevel.Error, LogLevel.Fatal };

        /// <summary>
        /// 从JSON文件加载配置
        /// </summary>
        /// <param name="configPath">配置文件路径</param>
        /// <returns>日志配置</returns>
        public static LoggerConfig LoadFromFile(string configPath)
        {
            // A missing file, unreadable text or malformed JSON all end in the default
            // configuration below, with no error reported.
            try
            {
                if (File.Exists(configPath))
                {
                    var json = File.ReadAllText(configPath);
                    var options = new System.Text.Json.JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        WriteIndented = true
                    };
                    // Property names match regardless of case, and properties absent from the JSON
                    // keep their initializer defaults. A file containing just null deserializes to
                    // null, which is replaced by defaults.
                    return System.Text.Json.JsonSerializer.Deserialize<LoggerConfig>(json, options) ?? new LoggerConfig();
                }
            }
            catch
            {
                // 配置加载失败，返回默认配置
            }

            return new LoggerConfig();
        }

        /// <summary>
        /// 从统一配置系统加载日志配置
        /// </summary>
        /// <returns>日志配置</returns>
        public static LoggerConfig LoadFromAppConfig()
        {
            try
            {
                // Any exception, whether from the app configuration or from the mapping below, is
                // swallowed, and defaults are returned.
                var loggingConfig = AppConfigManager.Instance.GetLoggingConfig();
                return FromLoggingConfig(loggingConfig);
            }
            catch
            {
                // 配置加载失败，返回默认配置
            }

            return new LoggerConfig();
        }

        /// <summary>
        /// 从LoggingConfig对象创建LoggerConfig对象
        /// </summary>
        /// <param name="loggingConfig">日志配置对象</param>
        /// <returns>LoggerConfig对象</returns>
        private static LoggerConfig FromLoggingConfig(LoggingConfig loggingConfig)
        {
            var logDir = loggingConfig.LogDirectory;
            // A relative directory is resolved against the folder of the executing assembly, not
            // the current working directory, so "logs" becomes a logs folder beside the assembly.
            if (!Path.IsPathRooted(logDir))
            {
                logDir = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), logDir);
            }

            return new LoggerConfig
            {
                LogDirectory = logDir,
                LogFilePrefix = loggingConfig.LogFilePrefix,
                SplitByDate = loggingConfig.SplitByDate,
                TimestampFormat = loggingConfig.TimestampFormat,
                DateFormat = loggingConfig.DateFormat,
                MaxFileSizeMB = loggingConfig.MaxFileSizeMB,
                RetentionDays = loggingConfig.RetentionDays,
                Enabled = loggingConfig.Enabled,
                MinimumLevel = Enum.TryParse<LogLevel>(loggingConfig.MinimumLevel, true, out var level) ? level : LogLevel.Info,
                IncludeLogLevel = loggingConfig.IncludeLogLevel,
                SplitByLevel = loggingConfig.SplitByLevel,
                SeparateLevels = new[] { LogLevel.Error, LogLevel.Fatal, LogLevel.Warning, LogLevel.Info, LogLevel.Debug }
            };
        }

        /// <summary>
        /// 保存配置到文件
        /// </summary>
        /// <param name="configPath">配置文件路径</param>
        /// <returns>是否保存成功</returns>
        public bool SaveToFile(string configPath)
        {
            try
            {
                // Every public property is written, including SeparateLevels and MinimumLevel; any
                // write failure returns false.
                var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
                var json = System.Text.Json.JsonSerializer.Serialize(this, options);
                File.WriteAllText(configPath, json);
                return true;
            }
            catch
            {
                // 配置保存失败，返回 false
                return false;
            }
        }

        /// <summary>
        /// 获取日志文件路径
        /// </summary>
        /// <returns>日志文件路径</returns>
        public string GetLogFilePath()
        {
            // A null level means no level suffix or level folder, even when SplitByLevel is on.
            return GetLogFilePath(null);
        }

        /// <summary>
        /// 获取日志文件路径（支持按级别分割）
        /// </summary>
        /// <param name="level">日志级别（用于按级别分割）</param>
        /// <returns>日志文件路径</returns>
        public string GetLogFilePath(LogLevel? level)
        {
            string fileName;
            string levelSuffix = "";
            string? levelDirectory = null;

            // 按级别分割
            if (SplitByLevel && level.HasValue)
            {
                // The lowercased display name is used for both the suffix and the folder name, so
                // Warning gives "_warn" and a "warn" folder.
                var levelName = level.Value.GetDisplayName().ToLower();
                levelSuffix = $"_{levelName}";
                levelDirectory = levelName; // 按级别分文件夹
            }

            if (SplitByDate)
            {
                // The date comes from the local clock on each call, so a path built after midnight
                // names the new day's file.
                var today = DateTime.Now.ToString(DateFormat);
                // With prefix "BelteRen", date "2024-01-05" and level Error, this gives
                // BelteRen2024-01-05_error.log, inside the "error" folder.
                fileName = $"{LogFilePrefix}{today}{levelSuffix}.log";
            }
            else
            {
                // Without date splitting, the file name is fixed, for example the prefix followed
                // by "_error.log", or just the prefix plus ".log" when there is no level.
                fileName = $"{LogFilePrefix}{levelSuffix}.log";
            }

            // 如果按级别分割，使用对应的级别目录
            if (!string.IsNullOrEmpty(levelDirectory))
            {
                // Level files go in a subfolder of LogDirectory; nothing here creates that folder.
                var levelBasedDir = Path.Combine(LogDirectory, levelDirectory);
                return Path.Combine(levelBasedDir, fileName);
            }
            else
            {
                return Path.Combine(LogDirectory, fileName);
            }
        }
    }
}
