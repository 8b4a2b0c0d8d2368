/*
 * Exercises the downloader end to end. Each test builds its own HttpClient and FileLogger, hands
 * both to a FileDownloader, awaits a download into a TestDownloads folder under the system temp
 * path, and then deletes the result. The first test also prints progress events and checks the
 * file's MD5. The second passes an explicit file name and prints the expected and actual names for
 * comparison. Both report failures to the console instead of throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using selrivia.CloudCpmputerN.Common;
using selrivia.CloudCpmputerN.Common.Log;

namespace selrivia.CloudCpmputerN.Test
{
    public class FileDownloaderTest
    {
        public static async Task TestDownloadAsync()
        {
            // This is a using declaration, so the client is disposed when the method returns,
            // after the awaited download has finished. The braced block below only groups
            // statements.
            using var httpClient = new HttpClient();
            {
                var logger = new FileLogger();
                var fileDownloader = new FileDownloader(httpClient, logger);
                // The handler is subscribed before the download starts, so progress reported
                // during DownloadFileAsync reaches the console.
                fileDownloader.ProgressChanged += (totalBytesRead, totalBytes, progressPercentage) =>
                {
                    Console.WriteLine($"下载进度: {progressPercentage}% ({totalBytesRead}/{totalBytes} 字节)");
                };

                try
                {
                    string url = "https://example.com/sample-file.zip";
                    string saveDirectory = Path.Combine(Path.GetTempPath(), "TestDownloads");
                    
                    Console.WriteLine("开始下载文件...");
                    string downloadedFilePath = await fileDownloader.DownloadFileAsync(url, saveDirectory);
                    
                    Console.WriteLine($"文件下载完成: {downloadedFilePath}");
                    
                    // 验证文件MD5
                    string expectedMd5 = "d41d8cd98f00b204e9800998ecf8427e"; // 空文件的MD5
                    bool isVerified = fileDownloader.VerifyFileMd5(downloadedFilePath, expectedMd5);
                    Console.WriteLine($"MD5验证结果: {isVerified}");
                    
                    // 清理测试文件
                    if (File.Exists(downloadedFilePath))
                    {
                        // Cleanup happens only after a completed download. An exception earlier in
                        // the try skips it and can leave the file in the temp folder.
                        File.Delete(downloadedFilePath);
                        Console.WriteLine("测试文件已清理");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"下载测试失败: {ex.Message}");
                }
            }
        }

        public static async Task TestCustomFileNameDownloadAsync()
        {
            using var httpClient = new HttpClient();
            {
                var logger = new FileLogger();
                var fileDownloader = new FileDownloader(httpClient, logger);

                try
                {
                    string url = "https://example.com/sample-file.zip";
                    string saveDirectory = Path.Combine(Path.GetTempPath(), "TestDownloads");
                    string customFileName = "MyCustomFile.zip";
                    
                    Console.WriteLine("开始下载文件（自定义文件名）...");
                    // The third argument sets the saved file's name. Path.GetFileName below strips
                    // the directory so only the names are compared.
                    string downloadedFilePath = await fileDownloader.DownloadFileAsync(url, saveDirectory, customFileName);
                    
                    Console.WriteLine($"文件下载完成: {downloadedFilePath}");
                    
                    // 验证文件名
                    string actualFileName = Path.GetFileName(downloadedFilePath);
                    Console.WriteLine($"期望文件名: {customFileName}, 实际文件名: {actualFileName}");
                    
                    // 清理测试文件
                    if (File.Exists(downloadedFilePath))
                    {
                        File.Delete(downloadedFilePath);
                        Console.WriteLine("测试文件已清理");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"自定义文件名下载测试失败: {ex.Message}");
                }
            }
        }
    }
}
