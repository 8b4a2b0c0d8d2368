using System.Diagnostics;

namespace selrivia.CloudCpmputerN.Common
{
    /// <summary>
    /// 用系统默认程序打开外部链接
    /// </summary>
    public static class BrowserHelper
    {
        public static bool OpenExternalBrowser(string url, bool useShellExecute, Action<string>? log = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    log?.Invoke("[BrowserHelper] URL为空，无法打开外部浏览器");
                    return false;
                }
                // Mono does not hand a URL to the desktop's handler through ShellExecute, so on Unix
                // that handler (xdg-open) is named.
                var startInfo = Environment.OSVersion.Platform == PlatformID.Unix
                    ? new ProcessStartInfo("xdg-open", $"\"{url}\"")
                    : new ProcessStartInfo(url);
                startInfo.UseShellExecute = useShellExecute;
                Process.Start(startInfo);
                log?.Invoke($"[BrowserHelper] 已交给默认程序打开: {url}");
                return true;
            }
            catch (Exception ex)
            {
                log?.Invoke($"[BrowserHelper] 打开外部浏览器失败: {ex.Message}");
                return false;
            }
        }
    }
}
