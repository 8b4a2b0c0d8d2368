/*
 * Builds a set of default request headers on a throwaway HttpClient and echoes them together with
 * the version values from Versions, without sending any request. A second method prints the
 * current version name and code next to fixed conversion examples.
 */
namespace selrivia.CloudCpmputerN.Test
{
    using System.Net.Http;
    using selrivia.CloudCpmputerN.Common;

    public static class HeaderTest
    {
        public static void TestHeaders()
        {
            System.Console.WriteLine("=== 请求头测试 ===");

            // 创建并设置请求头
            using (var httpClient = new System.Net.Http.HttpClient())
            {
                // On a fresh client Clear changes nothing, but it keeps the printed list limited
                // to the headers added below.
                httpClient.DefaultRequestHeaders.Clear();
                httpClient.DefaultRequestHeaders.Add("User-Agent", "CloudComputer/1.0");
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                httpClient.DefaultRequestHeaders.Add("X-Client-Type", "PC");
                httpClient.DefaultRequestHeaders.Add("X-Package-Name", "com.example.cloudpc");
                httpClient.DefaultRequestHeaders.Add("X-Channel", "20800");
                httpClient.DefaultRequestHeaders.Add("X-SubChannel", "20801");
                // Add takes string values here, so the numeric version code is converted with
                // ToString.
                httpClient.DefaultRequestHeaders.Add("X-Client-Version", Versions.GetCurrentVersionCode().ToString());
                httpClient.DefaultRequestHeaders.Add("X-Client-Version-Name", Versions.GetCurrentVersion());

                System.Console.WriteLine("设置的请求头:");
                foreach (var header in httpClient.DefaultRequestHeaders)
                {
                    // Each enumerated header carries its values as a sequence, which is joined
                    // with commas for display.
                    System.Console.WriteLine($"{header.Key}: {string.Join(", ", header.Value)}");
                }

                System.Console.WriteLine($"\n版本信息:");
                System.Console.WriteLine($"当前版本号: {Versions.GetCurrentVersion()}");
                System.Console.WriteLine($"当前版本名称: {Versions.GetCurrentVersion()}");
                System.Console.WriteLine($"当前版本代码: {Versions.GetCurrentVersionCode()}");
            }

            System.Console.WriteLine("=== 测试完成 ===");
        }

        public static void TestVersionCode()
        {
            System.Console.WriteLine("=== 版本代码测试 ===");
            System.Console.WriteLine($"当前版本名称: {Versions.GetCurrentVersion()}");
            System.Console.WriteLine($"当前版本代码: {Versions.GetCurrentVersionCode()}");
            System.Console.WriteLine("\n版本代码转换规则:");
            // These mapping lines are literal text, not produced by Versions, so they stay the
            // same whatever the current version is.
            System.Console.WriteLine("1.0.0 -> 100");
            System.Console.WriteLine("1.0.1 -> 101");
            System.Console.WriteLine("1.2.3 -> 123");
            System.Console.WriteLine("=== 版本代码测试完成 ===");
        }
    }
}
