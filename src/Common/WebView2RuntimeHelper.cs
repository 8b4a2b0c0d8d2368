/*
 * Detects the WebView2 runtime and, when it is missing, walks the user through installing it with
 * Windows Forms message boxes. CheckAndInstallWebView2RuntimeAsync checks availability and asks
 * the user. InstallWebView2RuntimeAsync then either runs an installer found next to the app with
 * elevation and checks again, or sends the user to the download page. Availability and version
 * both come from CoreWebView2Environment.GetAvailableBrowserVersionString, with any exception
 * mapped to false or null.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace selrivia.CloudCpmputerN.Common
{
    /// <summary>
    /// WebView2 Runtime 检查和安装辅助类
    /// </summary>
    public static class WebView2RuntimeHelper
    {
        /// <summary>
        /// 检查 WebView2 Runtime 是否已安装
        /// </summary>
        /// <returns>如果已安装返回 true，否则返回 false</returns>
        public static async Task<bool> IsWebView2RuntimeAvailableAsync()
        {
            // There is no await inside, so the returned task is already complete when the method
            // returns.
            try
            {
                // 尝试获取可用的浏览器版本
                var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                // A null or empty version string counts as not installed.
                return !string.IsNullOrEmpty(version);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                return false;
            }
            catch (Exception)
            {
                // Any other failure is treated as not installed as well.
                return false;
            }
        }

        /// <summary>
        /// 获取 WebView2 Runtime 版本信息
        /// </summary>
        /// <returns>版本信息字符串，如果未安装则返回 null</returns>
        public static string GetWebView2RuntimeVersion()
        {
            try
            {
                // Any failure gives null, so callers test for null or empty rather than catching.
                return CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 检查并提示安装 WebView2 Runtime
        /// </summary>
        /// <returns>如果用户选择安装并且安装成功返回 true，否则返回 false</returns>
        public static async Task<bool> CheckAndInstallWebView2RuntimeAsync()
        {
            // If the runtime is already present, the user sees no prompt.
            if (await IsWebView2RuntimeAvailableAsync())
            {
                return true;
            }

            // The dialog blocks until the user answers, and any answer other than Yes ends with
            // false.
            var result = MessageBox.Show(
                "此应用程序需要 Microsoft Edge WebView2 Runtime 才能运行。\n\n" +
                "WebView2 Runtime 是一个免费的组件，用于在应用程序中显示网页内容。\n\n" +
                "是否现在安装？",
                "需要 WebView2 Runtime",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information
            );

            if (result == DialogResult.Yes)
            {
                return await InstallWebView2RuntimeAsync();
            }

            return false;
        }

        /// <summary>
        /// 安装 WebView2 Runtime
        /// </summary>
        /// <returns>安装是否成功</returns>
        private static async Task<bool> InstallWebView2RuntimeAsync()
        {
            try
            {
                // 首先尝试在本地查找安装文件
                var installerPath = FindWebView2Installer();
                
                if (!string.IsNullOrEmpty(installerPath))
                {
                    // Starting through the shell with the runas verb shows the elevation prompt,
                    // and that verb requires UseShellExecute. The arguments ask the installer for
                    // a silent install.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = installerPath,
                        Arguments = "/silent /install",
                        UseShellExecute = true,
                        Verb = "runas" // 请求管理员权限
                    };

                    // If the user declines elevation, Process.Start throws and the outer catch
                    // shows the error box.
                    using (var process = Process.Start(startInfo))
                    {
                        if (process != null)
                        {
                            // Waiting runs on a thread-pool thread so the caller is not blocked
                            // while the installer runs. A fixed two-second pause follows before
                            // the runtime is checked again.
                            await Task.Run(() => process.WaitForExit());
                            
                            // 等待一下确保安装完成
                            await Task.Delay(2000);
                            
                            // 检查是否安装成功
                            return await IsWebView2RuntimeAvailableAsync();
                        }
                    }

                    // Reached only when Process.Start returned no process object.
                    return false;
                }

                // 如果本地没有安装文件，提示用户下载
                var downloadResult = MessageBox.Show(
                    "未找到 WebView2 Runtime 安装程序。\n\n" +
                    "请访问以下网址下载并安装：\n" +
                    "https://developer.microsoft.com/microsoft-edge/webview2/\n\n" +
                    "或者更新您的 Microsoft Edge 浏览器到最新版本。",
                    "需要手动安装",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );

                // 尝试打开浏览器到下载页面
                try
                {
                    // The page opens through the shell's default handler for web addresses. A
                    // failure here is ignored, and the method still returns false.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "https://developer.microsoft.com/microsoft-edge/webview2/",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    // 忽略启动浏览器失败的错误
                }

                // Without a local installer this always returns false, even if the user then
                // installs the runtime from the page. Only a later availability check will see
                // that install.
                return false;
            }
            catch (Exception ex)
            {
                // Errors from finding or starting the installer are shown to the user and reported
                // as false.
                MessageBox.Show(
                    $"安装 WebView2 Runtime 时发生错误：{ex.Message}\n\n" +
                    "请手动下载并安装 WebView2 Runtime：\n" +
                    "https://developer.microsoft.com/microsoft-edge/webview2/",
                    "安装失败",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                return false;
            }
        }

        /// <summary>
        /// 查找本地的 WebView2 安装文件
        /// </summary>
        /// <returns>安装文件路径，如果未找到则返回 null</returns>
        private static string FindWebView2Installer()
        {
            // 可能的安装文件位置
            string[] candidatePaths = {
                Path.Combine(AppContext.BaseDirectory, "WebView2", "MicrosoftEdgeWebview2Setup.exe"),
                Path.Combine(AppContext.BaseDirectory, "MicrosoftEdgeWebview2Setup.exe")
            };

            // Only the app folder is searched: the installer runs elevated, so a file that any
            // program could drop on the desktop or in Downloads is never taken.
            foreach (var fullPath in candidatePaths)
            {
                // The first existing candidate wins, so the WebView2 subfolder is used ahead of
                // the base folder.
                if (File.Exists(fullPath))
                {
                    return fullPath;
                }
            }

            return null;
        }

        /// <summary>
        /// 显示 WebView2 Runtime 信息
        /// </summary>
        public static void ShowWebView2RuntimeInfo()
        {
            // The null-returning lookup is used, so a missing runtime and a failed lookup show the
            // same warning.
            var version = GetWebView2RuntimeVersion();
            
            if (!string.IsNullOrEmpty(version))
            {
                MessageBox.Show(
                    $"WebView2 Runtime 版本：{version}\n\n" +
                    "WebView2 Runtime 已正确安装并可用。",
                    "WebView2 Runtime 信息",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            }
            else
            {
                MessageBox.Show(
                    "未检测到 WebView2 Runtime。\n\n" +
                    "请安装 Microsoft Edge 浏览器或 WebView2 Runtime。",
                    "WebView2 Runtime 信息",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
            }
        }
    }
}
