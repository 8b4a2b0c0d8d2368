/*
 * Console entry point that runs LoggerFactoryTest.RunAllTests and reports the outcome. On success
 * it prints a fixed summary and usage sample text, then waits for a key press before exiting. On
 * failure it prints the message and the full exception and returns at once, skipping the key wait.
 */
using System;
using CloudComputer.Common.Log;

namespace CloudComputer
{
    /// <summary>
    /// TestLoggerFactory 测试程序
    /// </summary>
    class TestLoggerFactory
    {
        static async System.Threading.Tasks.Task Main(string[] args)
        {
            Console.WriteLine("=== LoggerFactory 功能测试 ===");
            Console.WriteLine();

            try
            {
                // 运行所有测试
                await LoggerFactoryTest.RunAllTests();

                Console.WriteLine();
                Console.WriteLine("=== 测试完成 ===");
                // The lines from here down are constant text; none of them depend on what the
                // tests actually exercised.
                Console.WriteLine("LoggerFactory已成功创建并通过所有测试！");
                Console.WriteLine();
                Console.WriteLine("主要功能:");
                Console.WriteLine("1. 统一的Logger创建接口");
                Console.WriteLine("2. 支持配置文件加载");
                Console.WriteLine("3. 依赖注入友好");
                Console.WriteLine("4. 健壮的降级机制");
                Console.WriteLine("5. 多种Logger类型支持");
                Console.WriteLine("6. 线程安全的实现");
                Console.WriteLine();
                Console.WriteLine("使用示例:");
                Console.WriteLine("// 获取默认Logger");
                Console.WriteLine("var logger = LoggerFactory.GetDefaultLogger();");
                Console.WriteLine();
                Console.WriteLine("// 创建配置化Logger");
                Console.WriteLine("var logger = LoggerFactory.CreateLogger(config);");
                Console.WriteLine();
                Console.WriteLine("// 在构造函数中使用依赖注入");
                Console.WriteLine("public MyClass(ILogger logger = null)");
                Console.WriteLine("{");
                Console.WriteLine("    _logger = logger ?? LoggerFactory.GetDefaultLogger();");
                Console.WriteLine("}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"测试失败: {ex.Message}");
                Console.WriteLine($"详细信息: {ex}");
                // Returning from the catch skips the pause below, so the console may close right
                // after a failure.
                return;
            }

            Console.WriteLine();
            Console.WriteLine("按任意键退出...");
            Console.ReadKey();
        }
    }
}
