/*
 * Reads appconfig.json from the program folder once into a JSON tree and returns typed sections,
 * which Json.NET builds afresh on every call. Instance is the shared copy, created lazily; the
 * public constructor reads any other path. The classes below give the shape of each section.
 */
using Newtonsoft.Json.Linq;

namespace selrivia.CloudCpmputerN.Common
{
    /// <summary>
    /// 统一配置管理器：读取程序目录下的 appconfig.json
    /// </summary>
    public class AppConfigManager
    {
        public const string ConfigFileName = "appconfig.json";

        /// <summary>
        /// Lazy reads the file on the first use of Instance and builds it once, even when the first
        /// calls run at the same time; a parse error is thrown from that first use.
        /// </summary>
        private static readonly Lazy<AppConfigManager> instance = new Lazy<AppConfigManager>(
            () => new AppConfigManager(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName)));

        public static AppConfigManager Instance => instance.Value;

        private readonly JObject root;

        public AppConfigManager(string configPath)
        {
            // A missing settings file leaves every section empty.
            root = File.Exists(configPath) ? JObject.Parse(File.ReadAllText(configPath)) : new JObject();
        }

        public GlobalConfig GetGlobalConfig() => GetSection<GlobalConfig>("global");

        /// <summary>
        /// Returns one value under global as text, or null when the section or the key is missing.
        /// </summary>
        public string? GetGlobalSetting(string key) => (string?)root["global"]?[key];

        public LoggingConfig GetLoggingConfig() => GetSection<LoggingConfig>("logging");

        public SdkConfig GetSdkConfig() => GetSection<SdkConfig>("sdk");

        public UrlMonitorDefaultsConfig GetUrlMonitorDefaults() => GetSection<UrlMonitorDefaultsConfig>("urlMonitorDefaults");

        /// <summary>
        /// A section that is missing or set to null gives a new instance with default values, so
        /// the section itself is never null, but nested members such as decrypt or rules can still
        /// be null.
        /// </summary>
        private T GetSection<T>(string name) where T : class, new() => root[name]?.ToObject<T>() ?? new T();
    }

    public class GlobalConfig
    {
        public string? trayIconText { get; set; }
    }

    public class LoggingConfig
    {
        public string LogDirectory { get; set; }
        public string LogFilePrefix { get; set; }
        public bool SplitByDate { get; set; }
        public string TimestampFormat { get; set; }
        public string DateFormat { get; set; }
        public int MaxFileSizeMB { get; set; }
        public int RetentionDays { get; set; }
        public bool Enabled { get; set; }
        public string MinimumLevel { get; set; }
        public bool IncludeLogLevel { get; set; }
        public bool SplitByLevel { get; set; }
    }

    public class SdkConfig
    {
        public string? channelCode { get; set; }
        public string? version { get; set; }
        public string? ServerApi { get; set; }
        public DecryptConfig decrypt { get; set; }
        public string? SessionStart { get; set; }
        public string? SessionDestroy { get; set; }
    }

    public class DecryptConfig
    {
        public string? key { get; set; }
        public string? iv { get; set; }
    }

    public class UrlMonitorDefaultsConfig
    {
        public bool enabled { get; set; }
        public UrlMonitorRuleConfig[] rules { get; set; }
    }

    public class UrlMonitorRuleConfig
    {
        public string pattern { get; set; }
        public string? matchType { get; set; }
        public string? builtInAction { get; set; }
        /// <summary>
        /// Json.NET fills an object-typed member with the JSON as read, so customData keeps
        /// whatever shape the file gives it.
        /// </summary>
        public object? customData { get; set; }
    }
}
