/*
 * Checks per-level log file splitting. It loads the logger config and prints, for each of the five
 * levels, the path GetLogFilePath resolves and whether that level is listed in SeparateLevels. It
 * then writes one message per level through a FileLogger on the same config. Finally it lists the
 * .log files in the configured log directory with size and last write time, so the printed paths
 * can be matched against the files actually written.
 */
using System;
using System.IO;
using System.Linq;
using selrivia.CloudCpmputerN.Common.Log;

namespace selrivia.CloudCpmputerN.Test
{
    public static class LogLevelTest
    {
        public static void TestLogLevelFiles()
        {
            try
            {
                Console.WriteLine("=== 日志级别文件测试 ===");

                // 创建日志配置
                var config = LoggerConfig.LoadFromAppConfig();
                Console.WriteLine($"SplitByLevel: {config.SplitByLevel}");
                Console.WriteLine($"SeparateLevels: [{string.Join(", ", config.SeparateLevels)}]");

                // 测试不同级别的文件路径
                Console.WriteLine("\n=== 文件路径测试 ===");
                foreach (LogLevel level in new[] { LogLevel.Debug, LogLevel.Info, LogLevel.Warning, LogLevel.Error, LogLevel.Fatal })
                {
                    string path = config.GetLogFilePath(level);
                    // Marks which levels the config lists for their own file; the path printed
                    // beside it shows where that level actually resolves.
                    bool isSeparate = config.SeparateLevels.Contains(level);
                    Console.WriteLine($"{level}: {path} (单独文件: {isSeparate})");
                }

                // 测试通用文件路径
                string generalPath = config.GetLogFilePath();
                Console.WriteLine($"通用文件: {generalPath}");

                // 创建文件日志记录器并写入测试消息
                Console.WriteLine("\n=== 实际写入测试 ===");
                var fileLogger = new FileLogger(config);

                // 写入不同级别的日志
                fileLogger.LogMessage(LogLevel.Debug, "这是一条Debug消息");
                fileLogger.LogMessage(LogLevel.Info, "这是一条Info消息");
                fileLogger.LogMessage(LogLevel.Warning, "这是一条Warning消息");
                fileLogger.LogMessage(LogLevel.Error, "这是一条Error消息");
                fileLogger.LogMessage(LogLevel.Fatal, "这是一条Fatal消息");

                // 检查生成的文件
                Console.WriteLine("\n=== 生成的文件检查 ===");
                string logDir = config.LogDirectory;
                // If the directory does not exist, the listing is skipped without any message.
                if (Directory.Exists(logDir))
                {
                    // Only the top level of the log directory is searched, and only names ending
                    // in .log are listed.
                    string[] files = Directory.GetFiles(logDir, "*.log");
                    foreach (string file in files)
                    {
                        string fileName = Path.GetFileName(file);
                        FileInfo fileInfo = new FileInfo(file);
                        Console.WriteLine($"{fileName} (大小: {fileInfo.Length} 字节, 修改时间: {fileInfo.LastWriteTime})");
                    }
                }

                Console.WriteLine("\n=== 测试完成 ===");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"测试失败: {ex.Message}");
                Console.WriteLine($"堆栈跟踪: {ex.StackTrace}");
            }
        }
    }
}
