/*
 * Runs each WindowsEventLogger entry point once and prints a tick after each call. A tick means
 * only that no exception was thrown, and the actual entries must be checked by hand in the Windows
 * Application event log.
 */
using selrivia.CloudCpmputerN.Common.Log;

namespace selrivia.CloudCpmputerN.Test
{
    /// <summary>
    /// WindowsEventLogger 测试类
    /// </summary>
    public static class WindowsEventLoggerTest
    {
        /// <summary>
        /// 测试 Windows 事件日志记录
        /// </summary>
        public static void RunTests()
        {
            System.Console.WriteLine("开始测试 WindowsEventLogger...");
            
            // One catch covers every step, so the first exception ends the run and the remaining
            // checks are skipped.
            try
            {
                // 测试基本错误记录
                WindowsEventLogger.LogError("这是一个测试错误消息");
                System.Console.WriteLine("✓ 基本错误记录测试通过");
                
                // 测试带异常的错误记录
                try
                {
                    // A real exception is thrown and caught so the logger receives one with a
                    // populated stack trace.
                    throw new System.InvalidOperationException("这是一个测试异常");
                }
                catch (System.Exception ex)
                {
                    WindowsEventLogger.LogError("捕获到测试异常", ex);
                    System.Console.WriteLine("✓ 带异常的错误记录测试通过");
                }
                
                // 测试警告记录
                WindowsEventLogger.LogWarning("这是一个测试警告消息");
                System.Console.WriteLine("✓ 警告记录测试通过");
                
                // 测试信息记录
                WindowsEventLogger.LogInformation("这是一个测试信息消息");
                System.Console.WriteLine("✓ 信息记录测试通过");
                
                // 检查事件日志可用性
                bool canWrite = WindowsEventLogger.CanWriteEventLog();
                // The availability check comes after the writes, so the earlier calls run whether
                // or not the log is writable.
                System.Console.WriteLine($"✓ 事件日志可用性检查: {(canWrite ? "可用" : "不可用")}");
                
                System.Console.WriteLine("所有 WindowsEventLogger 测试完成！");
                System.Console.WriteLine("请检查 Windows 事件查看器 -> Windows 日志 -> 应用程序，查找来源为 'BelteRen' 的事件。");
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine($"✗ 测试过程中发生错误: {ex.Message}");
            }
        }
    }
}
