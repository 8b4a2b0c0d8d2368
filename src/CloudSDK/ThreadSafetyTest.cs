/*
 * Exercises one shared CloudSDKService with overlapping calls and prints what happens to the
 * console. TestConcurrentCalls spreads ten calls over four service methods on thread-pool threads,
 * waits for all of them and lists each failed result. TestRapidSequentialCalls starts five status
 * requests one after another without waiting between them. Both return true once every call has
 * finished, whatever the individual results, and false only when an exception escapes the awaited
 * tasks.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace selrivia.CloudCpmputerN.CloudSDK
{
    /// <summary>
    /// 线程安全测试类 - 验证SDK的线程安全性
    /// </summary>
    public class ThreadSafetyTest
    {
        /// <summary>
        /// Every task in both tests calls into this single service instance, so they all share its
        /// state.
        /// </summary>
        private readonly CloudSDKService _sdkService;

        public ThreadSafetyTest(CloudSDKService sdkService)
        {
            _sdkService = sdkService;
        }

        /// <summary>
        /// 测试并发调用的线程安全性
        /// </summary>
        /// <returns>测试结果</returns>
        public async Task<bool> TestConcurrentCalls()
        {
            try
            {
                Console.WriteLine("开始测试SDK并发调用的线程安全性...");

                // 创建多个并发任务
                var tasks = new List<Task<CloudSDKResult>>();

                // 10个任务，轮流调用四个接口
                for (int i = 0; i < 10; i++)
                {
                    // A for loop shares one i across all iterations, so each lambda gets its own
                    // copy; without it, tasks could log a later value of i, often 10.
                    int index = i;
                    // index % 4 picks the method: 0, 4 and 8 query product status, 1, 5 and 9 the
                    // IDC list, 2 and 6 the connect status, and 3 and 7 disconnect, so disconnects
                    // run while other calls are still in flight.
                    switch (index % 4)
                    {
                        case 0:
                            tasks.Add(Task.Run(async () =>
                            {
                                Console.WriteLine($"线程 {index}: 调用 GetProductStatusAsync");
                                return await _sdkService.GetProductStatusAsync();
                            }));
                            break;
                        case 1:
                            tasks.Add(Task.Run(async () =>
                            {
                                Console.WriteLine($"线程 {index}: 调用 GetIDCListAsync");
                                return await _sdkService.GetIDCListAsync("test");
                            }));
                            break;
                        case 2:
                            tasks.Add(Task.Run(async () =>
                            {
                                Console.WriteLine($"线程 {index}: 调用 GetConnectStatusAsync");
                                return await _sdkService.GetConnectStatusAsync("test");
                            }));
                            break;
                        case 3:
                            tasks.Add(Task.Run(async () =>
                            {
                                Console.WriteLine($"线程 {index}: 调用 DisconnectServerAsync");
                                return await _sdkService.DisconnectServerAsync();
                            }));
                            break;
                    }
                }

                // 等待所有任务完成
                var results = await Task.WhenAll(tasks);

                // WhenAll keeps the order of the tasks list, so results[i] belongs to the task
                // with index i, which the failure listing below relies on.
                Console.WriteLine($"所有任务完成，共 {results.Length} 个结果");

                // 检查结果
                var successCount = results.Count(r => r.Success);
                var failureCount = results.Count(r => !r.Success);

                Console.WriteLine($"成功: {successCount}, 失败: {failureCount}");

                // 输出失败的结果详情
                for (int i = 0; i < results.Length; i++)
                {
                    if (!results[i].Success)
                    {
                        Console.WriteLine($"任务 {i} 失败: {results[i].Message}");
                    }
                }

                Console.WriteLine("线程安全性测试完成");
                // Failed SDK results don't fail the test; only an exception makes it return false.
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"测试过程中发生异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 测试快速连续调用
        /// </summary>
        /// <returns>测试结果</returns>
        public async Task<bool> TestRapidSequentialCalls()
        {
            try
            {
                Console.WriteLine("开始测试快速连续调用...");

                var tasks = new List<Task<CloudSDKResult>>();

                // 快速连续调用
                for (int i = 0; i < 5; i++)
                {
                    // Each call starts at once on the calling thread without Task.Run and runs
                    // until its first await, so all five are in flight before any of them is
                    // awaited.
                    tasks.Add(_sdkService.GetProductStatusAsync());
                }

                var results = await Task.WhenAll(tasks);

                Console.WriteLine($"快速连续调用完成，共 {results.Length} 个结果");

                foreach (var result in results)
                {
                    Console.WriteLine($"结果: {(result.Success ? "成功" : "失败")} - {result.Message}");
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"快速连续调用测试中发生异常: {ex.Message}");
                return false;
            }
        }
    }
}
