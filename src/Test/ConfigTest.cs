/*
 * Prints the logging settings as read through two separate paths, the shared app configuration
 * manager and the logger's own loader, so mismatches in SplitByLevel, SplitByDate or LogFilePrefix
 * show up side by side. It then prints the general, Error and Info log paths from the loader's
 * config. Last, it writes one Error, one Fatal and one Info entry through a FileLogger built from
 * that same config, so the files on disk can be checked against the printed paths.
 */
using System;
using selrivia.CloudCpmputerN.Common;
using selrivia.CloudCpmputerN.Common.Log;

namespace selrivia.CloudCpmputerN.Test
{
    public static class ConfigTest
    {
        public static void TestConfigLoading()
        {
            try
            {
                Console.WriteLine("=== 配置加载测试 ===");

                var loggingConfig = AppConfigManager.Instance.GetLoggingConfig();
                Console.WriteLine($"LoggingConfig.SplitByLevel: {loggingConfig.SplitByLevel}");
                Console.WriteLine($"LoggingConfig.SplitByDate: {loggingConfig.SplitByDate}");
                Console.WriteLine($"LoggingConfig.LogFilePrefix: {loggingConfig.LogFilePrefix}");

                var loggerConfig = LoggerConfig.LoadFromAppConfig();
                Console.WriteLine($"LoggerConfig.SplitByLevel: {loggerConfig.SplitByLevel}");
                Console.WriteLine($"LoggerConfig.SplitByDate: {loggerConfig.SplitByDate}");
                Console.WriteLine($"LoggerConfig.LogFilePrefix: {loggerConfig.LogFilePrefix}");

                Console.WriteLine("\n=== 文件路径测试 ===");
                Console.WriteLine($"通用日志文件: {loggerConfig.GetLogFilePath()}");
                Console.WriteLine($"Error级别日志文件: {loggerConfig.GetLogFilePath(LogLevel.Error)}");
                Console.WriteLine($"Info级别日志文件: {loggerConfig.GetLogFilePath(LogLevel.Info)}");

                Console.WriteLine("\n=== 测试Error级别日志写入 ===");
                var fileLogger = new FileLogger(loggerConfig);
                fileLogger.LogError("这是一条测试Error日志，用于验证按级别分文件功能");
                fileLogger.LogFatal("这是一条测试Fatal日志，用于验证按级别分文件功能");
                fileLogger.LogInfo("这是一条测试Info日志，应该写入通用日志文件");
                Console.WriteLine("已写入测试日志，请检查logs目录");

                Console.WriteLine("\n=== 测试完成 ===");
            }
            catch (Exception ex)
            {
                // Any failure in loading, path resolution or writing ends the run here. The
                // message and stack trace go to the console and nothing is rethrown.
                Console.WriteLine($"测试失败: {ex.Message}");
                Console.WriteLine($"堆栈跟踪: {ex.StackTrace}");
            }
        }
    }
}
