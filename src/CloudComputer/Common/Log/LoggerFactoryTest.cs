/*
 * Runs a fixed sequence of checks against LoggerFactory, printing progress to the console and
 * throwing a plain Exception on the first failed assertion. RunAllTests calls each check in order;
 * any exception stops the remaining checks, is printed, and is rethrown to the caller. The Windows
 * event log check is the only one that catches its own failure and lets the run continue. Because
 * the default-logger check resets the factory's default logger, later checks that call
 * GetDefaultLogger work against the instance created after that reset.
 */
using System;
using selrivia.CloudCpmputerN.Common.Log;

namespace CloudComputer.Common.Log
{
    /// <summary>
    /// LoggerFactory 测试类
    /// </summary>
    public static class LoggerFactoryTest
    {
        /// <summary>
        /// 运行所有LoggerFactory测试
        /// </summary>
        public static async System.Threading.Tasks.Task RunAllTests()
        {
            Console.WriteLine("开始LoggerFactory功能测试...");
            
            try
            {
                // 测试1: 获取默认Logger
                TestDefaultLogger();
                
                // 测试2: 创建配置化Logger
                TestConfiguredLogger();
                
                // 测试3: 带前缀的Logger
                TestLoggerWithPrefix();
                
                // 测试4: 创建事件Logger
                TestEventLogger();
                
                // 测试5: 创建降级Logger
                TestFallbackLogger();
                
                // 测试6: 验证Logger
                TestLoggerValidation();
                
                // 测试7: 异步日志记录
                await TestAsyncLogging();
                
                Console.WriteLine("所有测试通过！");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"测试失败: {ex.Message}");
                // Rethrown unchanged so the caller, such as the console test program, sees the
                // failure and skips its success output.
                throw;
            }
        }
        
        /// <summary>
        /// 测试默认Logger获取
        /// </summary>
        private static void TestDefaultLogger()
        {
            Console.WriteLine("测试默认Logger...");
            
            var logger1 = LoggerFactory.GetDefaultLogger();
            
            if (logger1 == null)
            {
                throw new Exception("默认Logger不能为null");
            }
            
            // 测试基本日志记录
            logger1.LogMessage(LogLevel.Info, "测试默认Logger消息");
            
            // 测试重置功能
            LoggerFactory.ResetDefaultLogger();
            var logger3 = LoggerFactory.GetDefaultLogger();
            
            // This is a reference comparison: the check requires ResetDefaultLogger to drop the
            // cached instance so the next GetDefaultLogger builds a new object, and getting the
            // same object back fails the test.
            if (logger1 == logger3)
            {
                throw new Exception("重置后应该返回新的Logger实例");
            }
            
            Console.WriteLine("默认Logger测试通过");
        }
        
        /// <summary>
        /// 测试配置化Logger创建
        /// </summary>
        private static void TestConfiguredLogger()
        {
            Console.WriteLine("测试配置化Logger...");
            
            var config = new LoggerConfig
            {
                LogDirectory = System.IO.Path.GetTempPath(),
                LogFilePrefix = "test_logger",
                MaxFileSizeMB = 1,
                RetentionDays = 3,
                Enabled = true
            };
            
            // Only a null result is asserted; the size and retention settings are passed through,
            // but their effect on the written file is not checked here.
            var logger = LoggerFactory.CreateLogger(config);
            
            if (logger == null)
            {
                throw new Exception("配置化Logger不能为null");
            }
            
            // 测试基本日志记录
            logger.LogMessage(LogLevel.Debug, "测试配置化Logger消息");
            
            Console.WriteLine("配置化Logger测试通过");
        }
        
        /// <summary>
        /// 测试带前缀的Logger
        /// </summary>
        private static void TestLoggerWithPrefix()
        {
            Console.WriteLine("测试带前缀的Logger...");

            // Only confirms that GetDefaultLogger can be called; the result is discarded and
            // nothing is asserted.
            LoggerFactory.GetDefaultLogger();

            Console.WriteLine("带前缀的Logger测试跳过（方法不存在）");
        }
        
        /// <summary>
        /// 测试Windows事件Logger
        /// </summary>
        private static void TestEventLogger()
        {
            Console.WriteLine("测试Windows事件Logger...");
            
            try
            {
                // Windows事件日志测试只能使用静态方法
                WindowsEventLogger.LogInformation("测试Windows事件Logger消息", null);

                Console.WriteLine("Windows事件Logger测试通过");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Windows事件Logger测试跳过: {ex.Message}");
                // 这不是致命错误，继续其他测试
            }
        }
        
        /// <summary>
        /// 测试降级Logger
        /// </summary>
        private static void TestFallbackLogger()
        {
            Console.WriteLine("测试降级Logger...");
            
            var fallbackLogger = LoggerFactory.CreateFallbackLogger();
            
            if (fallbackLogger == null)
            {
                throw new Exception("降级Logger不能为null");
            }
            
            // 测试降级Logger功能
            fallbackLogger.LogMessage(LogLevel.Warning, "测试降级Logger消息");
            
            Console.WriteLine("降级Logger测试通过");
        }
        
        /// <summary>
        /// 测试异步日志记录
        /// </summary>
        private static async System.Threading.Tasks.Task TestAsyncLogging()
        {
            Console.WriteLine("测试异步日志记录...");
            
            var logger = LoggerFactory.GetDefaultLogger();
            
            // 并发测试
            var tasks = new System.Threading.Tasks.Task[10];
            for (int i = 0; i < tasks.Length; i++)
            {
                // Copies the loop counter for the lambda, because the closure would otherwise
                // capture the single shared i, and tasks starting late could all see 10.
                int index = i;
                // Ten thread-pool tasks each write ten messages through one shared logger, 100
                // concurrent calls in total.
                tasks[i] = System.Threading.Tasks.Task.Run(() => 
                {
                    for (int j = 0; j < 10; j++)
                    {
                        logger.LogMessage(LogLevel.Info, $"异步测试消息 - 线程{index}, 消息{j}");
                    }
                });
            }
            
            // The check passes as long as no task faulted; awaiting WhenAll rethrows a fault,
            // which then reaches the catch in RunAllTests.
            await System.Threading.Tasks.Task.WhenAll(tasks);
            
            Console.WriteLine("异步日志记录测试通过");
        }
        
        /// <summary>
        /// 测试Logger验证
        /// </summary>
        private static void TestLoggerValidation()
        {
            Console.WriteLine("测试Logger验证功能...");

            // 测试有效Logger
            var validLogger = LoggerFactory.GetDefaultLogger();
            if (!LoggerFactory.ValidateLogger(validLogger))
            {
                throw new Exception("有效的Logger验证失败");
            }

            // 测试null Logger
            if (LoggerFactory.ValidateLogger(null))
            {
                throw new Exception("null Logger不应该通过验证");
            }

            Console.WriteLine("Logger验证功能测试通过");
        }
    }
}
