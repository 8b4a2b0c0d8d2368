/*
 * Loads the logging settings through the app configuration manager and through the logger's own
 * loader, printing SplitByLevel, SplitByDate and LogFilePrefix from each so they can be compared.
 * It then prints the general, Error and Info log paths, writes no log entries, and waits for a key
 * before returning.
 */
using System;
using selrivia.CloudCpmputerN.Common;
using selrivia.CloudCpmputerN.Common.Log;

namespace selrivia.CloudCpmputerN.Test
{
    public class TestConfig
    {
        public static void TestMain(string[] args)
        {
            Console.WriteLine("=== 配置加载测试 ===");
            
            try
            {
                // 测试LoggingConfig
                var loggingConfig = AppConfigManager.Instance.GetLoggingConfig();
                Console.WriteLine($"LoggingConfig.SplitByLevel: {loggingConfig.SplitByLevel}");
                Console.WriteLine($"LoggingConfig.SplitByDate: {loggingConfig.SplitByDate}");
                Console.WriteLine($"LoggingConfig.LogFilePrefix: {loggingConfig.LogFilePrefix}");
                
                // 测试LoggerConfig
                var loggerConfig = LoggerConfig.LoadFromAppConfig();
                Console.WriteLine($"LoggerConfig.SplitByLevel: {loggerConfig.SplitByLevel}");
                Console.WriteLine($"LoggerConfig.SplitByDate: {loggerConfig.SplitByDate}");
                Console.WriteLine($"LoggerConfig.LogFilePrefix: {loggerConfig.LogFilePrefix}");
                
                // 测试文件路径生成
                Console.WriteLine("\n=== 文件路径测试 ===");
                Console.WriteLine($"通用日志文件: {loggerConfig.GetLogFilePath()}");
                Console.WriteLine($"Error级别日志文件: {loggerConfig.GetLogFilePath(LogLevel.Error)}");
                Console.WriteLine($"Info级别日志文件: {loggerConfig.GetLogFilePath(LogLevel.Info)}");
                
                Console.WriteLine("\n=== 测试完成 ===");
            }
            catch (Exception ex)
            {
                // Errors are printed and swallowed, so the key prompt below is still reached.
                Console.WriteLine($"测试失败: {ex.Message}");
                Console.WriteLine($"堆栈跟踪: {ex.StackTrace}");
            }
            
            Console.WriteLine("按任意键退出...");
            // ReadKey blocks until a key is pressed and sits outside the try, so this entry point
            // needs an interactive console.
            Console.ReadKey();
        }
    }
}
