/*
 * Builds sample update objects, serializes them with Newtonsoft.Json in indented form, and prints
 * the results to the console. Nothing is asserted: a reader judges correctness by comparing the
 * printed values with the inputs. RunAllTests calls the three checks in a fixed order, with no
 * exception handling.
 */
using selrivia.CloudCpmputerN.Update;
using selrivia.CloudCpmputerN.Common;
using Newtonsoft.Json;
using System;

namespace selrivia.CloudCpmputerN.Test
{
    /// <summary>
    /// UpdateManager 测试类
    /// </summary>
    public static class UpdateManagerTest
    {
        /// <summary>
        /// 测试 UpdateInfo 序列化和反序列化
        /// </summary>
        public static void TestUpdateInfoSerialization()
        {
            // The first check round-trips an UpdateInfo through JSON, so a property that fails to
            // serialize shows up as a default value in the printout.
            Console.WriteLine("=== UpdateInfo 序列化测试 ===");
            
            // 创建测试数据
            var updateInfo = new UpdateInfo
            {
                Id = 1,
                PackageName = "CloudComputer",
                VersionName = "1.0.1",
                VersionCode = 101,
                Title = "版本更新",
                Description = "优化了系统性能\n修复了已知问题",
                IsForceUpdate = false,
                DownloadUrl = "https://example.com/updates/app-1.0.1.zip",
                Md5 = "d41d8cd98f00b204e9800998ecf8427e",
                PackageSize = 52428800
            };

            // 序列化
            var json = JsonConvert.SerializeObject(updateInfo, Formatting.Indented);
            Console.WriteLine("序列化结果:");
            Console.WriteLine(json);

            // 反序列化
            var deserialized = JsonConvert.DeserializeObject<UpdateInfo>(json);
            // Each field is printed next to its label so it can be compared by eye with the values
            // set above; a mismatch there points at the serialization mapping.
            Console.WriteLine("\n反序列化验证:");
            Console.WriteLine($"ID: {deserialized.Id}");
            Console.WriteLine($"包名: {deserialized.PackageName}");
            Console.WriteLine($"版本名: {deserialized.VersionName}");
            Console.WriteLine($"版本代码: {deserialized.VersionCode}");
            Console.WriteLine($"标题: {deserialized.Title}");
            Console.WriteLine($"描述: {deserialized.Description}");
            Console.WriteLine($"强制更新: {deserialized.IsForceUpdate}");
            Console.WriteLine($"下载地址: {deserialized.DownloadUrl}");
            Console.WriteLine($"MD5: {deserialized.Md5}");
            Console.WriteLine($"文件大小: {deserialized.PackageSize} 字节");
        }

        /// <summary>
        /// 测试 CheckUpdateRequest 序列化
        /// </summary>
        public static void TestCheckUpdateRequest()
        {
            // The leading newline separates this section from the previous test's output.
            Console.WriteLine("\n=== CheckUpdateRequest 序列化测试 ===");
            
            // CurrentVersion is read at run time, so this output depends on the build being run,
            // while the other fields are fixed.
            var request = new CheckUpdateRequest
            {
                CurrentVersion = Versions.GetCurrentVersion(),
                ClientType = "windows",
                AppId = "CloudComputer",
                DeviceId = "test-device-id"
            };

            var json = JsonConvert.SerializeObject(request, Formatting.Indented);
            Console.WriteLine("请求参数:");
            Console.WriteLine(json);
        }

        /// <summary>
        /// 测试 ApiResponse 包装
        /// </summary>
        public static void TestApiResponse()
        {
            Console.WriteLine("\n=== ApiResponse 序列化测试 ===");
            
            // Wraps an UpdateInfo in the response envelope to show how Code, Message and Data
            // serialize together.
            var response = new ApiResponse<UpdateInfo>
            {
                Code = 200,
                Message = "success",
                Data = new UpdateInfo
                {
                    Id = 1,
                    PackageName = "CloudComputer",
                    VersionName = "1.0.1",
                    VersionCode = 101,
                    Title = "版本更新",
                    Description = "优化了系统性能",
                    IsForceUpdate = false,
                    DownloadUrl = "https://example.com/updates/app-1.0.1.zip",
                    Md5 = "d41d8cd98f00b204e9800998ecf8427e",
                    PackageSize = 52428800
                }
            };

            var json = JsonConvert.SerializeObject(response, Formatting.Indented);
            Console.WriteLine("API响应:");
            Console.WriteLine(json);
            // IsSuccess is computed by ApiResponse and only printed here, so its rule is not
            // checked against Code.
            Console.WriteLine($"是否成功: {response.IsSuccess}");
        }

        /// <summary>
        /// 运行所有测试
        /// </summary>
        public static void RunAllTests()
        {
            Console.WriteLine("开始 UpdateManager 测试...\n");
            
            // The order is fixed and there is no try/catch, so an exception in one check skips the
            // ones after it.
            TestUpdateInfoSerialization();
            TestCheckUpdateRequest();
            TestApiResponse();
            
            Console.WriteLine("\n=== 测试完成 ===");
        }
    }
}
