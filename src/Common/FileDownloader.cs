/*
 * Streams a URL to a file in a folder, raising ProgressChanged after each chunk it writes, and
 * checks a file's MD5 through Md5Helper, logging both steps.
 */
using selrivia.CloudCpmputerN.Common.Log;

namespace selrivia.CloudCpmputerN.Common
{
    /// <summary>
    /// 文件下载器：流式下载到本地目录，报告进度，校验MD5
    /// </summary>
    public class FileDownloader
    {
        private readonly HttpClient httpClient;
        private readonly ILogger logger;

        /// <summary>
        /// 下载进度（已下载字节, 总字节(未知为0), 百分比）
        /// </summary>
        public event Action<long, long, int>? ProgressChanged;

        public FileDownloader(HttpClient httpClient, ILogger logger)
        {
            this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            this.logger = logger;
        }

        /// <summary>
        /// 下载文件到指定目录，返回保存路径；文件名默认取URL的最后一段
        /// </summary>
        public async Task<string> DownloadFileAsync(string url, string directory, string? fileName = null)
        {
            // Creates the folder and any missing parents; an existing folder is left as it is.
            Directory.CreateDirectory(directory);
            // The name is the last segment of the unescaped path, ignoring the query:
            // /pkg/app%20v2.zip gives "app v2.zip". A path ending in / gives an empty name, and
            // the file is then saved as "download".
            fileName ??= Path.GetFileName(Uri.UnescapeDataString(new Uri(url).AbsolutePath));
            var path = Path.Combine(directory, string.IsNullOrEmpty(fileName) ? "download" : fileName);
            logger?.LogMessage($"[FileDownloader] 开始下载: {url} -> {path}");

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in 80
            // KB chunks instead of being buffered whole; a non-success status throws before any
            // file is created.
            using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length makes total 0, and every progress percent is then 0.
            long total = response.Content.Headers.ContentLength ?? 0, read = 0;
            using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var output = File.Create(path))
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer, 0, n).ConfigureAwait(false);
                    read += n;
                    // Example: 40960 of 81920 bytes gives 50; read*100 is computed in long, so
                    // large files do not overflow.
                    ProgressChanged?.Invoke(read, total, total > 0 ? (int)(read * 100 / total) : 0);
                }
            }
            logger?.LogMessage($"[FileDownloader] 下载完成: {path} ({read} 字节)");
            return path;
        }

        /// <summary>
        /// 校验文件MD5（忽略大小写）
        /// </summary>
        public bool VerifyFileMd5(string filePath, string expectedMd5)
        {
            bool ok = Md5Helper.VerifyFileMd5(filePath, expectedMd5);
            logger?.LogMessage($"[FileDownloader] MD5校验{(ok ? "通过" : "失败")}: {filePath}");
            return ok;
        }
    }
}
