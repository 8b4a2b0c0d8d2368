/*
 * Routes browser-control messages from the page to methods that drive the form's WebView2 control.
 * HandleMessageAsync reads the message's action string and calls one method per action. Back,
 * forward, refresh, navigate and startup work runs inside SafeInvokeOnUIThread with a label.
 * Clearing history instead awaits the form's own method and reports the outcome in a unified
 * response. Navigation passes http, https and file URLs through unchanged. Any other string is
 * treated as a file path: either a rooted path, or a path relative to the startup folder and then
 * its html subfolder.
 */
using selrivia.CloudCpmputerN;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace selrivia.CloudCpmputerN.MessageHandlers
{
    /// <summary>
    /// 浏览器操作相关消息处理器
    /// 负责处理浏览器控制相关的H5消息，如后退、前进、刷新、导航等
    /// </summary>
    public class BrowserMessageHandler : BaseMessageHandler
    {
        /// <summary>
        /// 支持的消息类型集合
        /// </summary>
        protected override HashSet<string> SupportedActions => new HashSet<string>
        {
            "goBack",
            "goForward",
            "refresh",
            "navigate",
            "startupComplete",
            "clearBackHistory"
        };

        /// <summary>
        /// 处理器名称
        /// </summary>
        public override string HandlerName => "浏览器操作处理器";

        /// <summary>
        /// 处理浏览器操作相关消息
        /// </summary>
        /// <param name="message">消息对象</param>
        /// <param name="context">消息处理上下文</param>
        /// <returns>消息处理结果</returns>
        protected override async Task<MessageHandleResult> HandleMessageAsync(dynamic message, IMessageHandleContext context)
        {
            // The action string alone picks the branch below, and the six names matched there are
            // the same six listed in SupportedActions.
            string action = message.action;

            switch (action)
            {
                case "goBack":
                    return await HandleGoBackAsync(message, context);

                case "goForward":
                    return await HandleGoForwardAsync(message, context);

                case "refresh":
                    return await HandleRefreshAsync(message, context);

                case "navigate":
                    return await HandleNavigateAsync(message, context);

                case "startupComplete":
                    return await HandleStartupCompleteAsync(message, context);

                case "clearBackHistory":
                    return await HandleClearBackHistoryAsync(message, context);

                // Any other action, including an absent or null one, produces a Failure result
                // that names the action instead of throwing.
                default:
                    return MessageHandleResult.Failure($"不支持的浏览器操作: {action}");
            }
        }

        /// <summary>
        /// 处理清除导航历史请求
        /// </summary>
        /// <param name="message">消息对象</param>
        /// <param name="context">消息处理上下文</param>
        /// <returns>消息处理结果</returns>
        private async Task<MessageHandleResult> HandleClearBackHistoryAsync(dynamic message, IMessageHandleContext context)
        {
            context.LogToFile("处理清除导航历史请求");

            // Unlike the other actions, this one awaits the form directly rather than going
            // through SafeInvokeOnUIThread, and the returned boolean selects the reply text.
            var success = await context.WebViewForm.ClearBackForwardHistoryAsync();

            // The outer result is Success even when clearing fails. The failure travels inside the
            // unified response as success false plus the error text, so the page reads the real
            // outcome from that body.
            return MessageHandleResult.Success(
                CreateUnifiedResponse(
                    action: "clearBackHistory",
                    success: success,
                    data: null,
                    message: success ? "已清除导航历史" : null,
                    error: success ? null : "清除导航历史失败"
                ),
                true
            );
        }

        /// <summary>
        /// 处理后退导航请求
        /// </summary>
        /// <param name="message">消息对象</param>
        /// <param name="context">消息处理上下文</param>
        /// <returns>消息处理结果</returns>
        private async Task<MessageHandleResult> HandleGoBackAsync(dynamic message, IMessageHandleContext context)
        {
            context.LogToFile("处理后退导航请求");

            // 在UI线程中执行后退操作
            SafeInvokeOnUIThread(context, () =>
            {
                var webView = context.WebViewForm.WebView;

                // Checking CanGoBack first turns a back request with no history into a logged
                // no-op rather than a navigation call.
                if (webView.CoreWebView2.CanGoBack)
                {
                    webView.CoreWebView2.GoBack();
                    context.LogToFile("执行后退导航成功");
                }
                else
                {
                    context.LogToFile("无法后退：没有可用的历史记录");
                }

            }, "后退导航");

            // An empty Success is returned with no response payload, whether or not the back step
            // actually ran.
            return MessageHandleResult.Success();
        }

        /// <summary>
        /// 处理前进导航请求
        /// </summary>
        /// <param name="message">消息对象</param>
        /// <param name="context">消息处理上下文</param>
        /// <returns>消息处理结果</returns>
        private async Task<MessageHandleResult> HandleGoForwardAsync(dynamic message, IMessageHandleContext context)
        {
            context.LogToFile("处理前进导航请求");

            // 在UI线程中执行前进操作
            SafeInvokeOnUIThread(context, () =>
            {
                var webView = context.WebViewForm.WebView;

                // The same guard as for going back: with no forward entry, only a log line is
                // written.
                if (webView.CoreWebView2.CanGoForward)
                {
                    webView.CoreWebView2.GoForward();
                    context.LogToFile("执行前进导航成功");
                }
                else
                {
                    context.LogToFile("无法前进：没有可用的前进历史记录");
                }

            }, "前进导航");

            // An empty Success comes back here too, regardless of which forward branch the
            // delegate took.
            return MessageHandleResult.Success();
        }

        /// <summary>
        /// 处理页面刷新请求
        /// </summary>
        /// <param name="message">消息对象</param>
        /// <param name="context">消息处理上下文</param>
        /// <returns>消息处理结果</returns>
        private async Task<MessageHandleResult> HandleRefreshAsync(dynamic message, IMessageHandleContext context)
        {
            context.LogToFile("处理页面刷新请求");

            // 在UI线程中执行刷新操作
            SafeInvokeOnUIThread(context, () =>
            {
                var webView = context.WebViewForm.WebView;
                // Reload reloads whatever document is current, so it needs no URL and takes no
                // input from the message.
                webView.CoreWebView2.Reload();
                context.LogToFile("页面刷新执行完成");

            }, "页面刷新");

            return MessageHandleResult.Success();
        }

        /// <summary>
        /// 处理页面导航请求
        /// 支持导航到URL或应用目录下的文件
        /// 支持相对路径和绝对路径
        /// </summary>
        /// <param name="message">消息对象，包含url属性</param>
        /// <param name="context">消息处理上下文</param>
        /// <returns>消息处理结果</returns>
        private async Task<MessageHandleResult> HandleNavigateAsync(dynamic message, IMessageHandleContext context)
        {
            // 获取URL
            string url = message.url;
            // The url is read from the message before the delegate is built, and the closure
            // captures that string value rather than the dynamic message.
            context.LogToFile($"处理导航请求，目标URL: {url}");

            // 在UI线程中执行导航操作
            SafeInvokeOnUIThread(context, () =>
            {
                var webView = context.WebViewForm.WebView;

                // 验证URL是否有效
                string urlString = url?.ToString() ?? string.Empty;
                // A null or blank URL ends only the delegate. The handler itself still goes on to
                // return Success.
                if (string.IsNullOrWhiteSpace(urlString))
                {
                    context.LogToFile("导航失败：URL为空");
                    return;
                }

                // 检查是否为远程URL
                bool isRemoteUrl =
                    urlString.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    urlString.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

                // 检查是否为本地文件URL
                bool isLocalFileUrl = urlString.StartsWith("file://", StringComparison.OrdinalIgnoreCase);

                // The scheme prefixes are matched case-insensitively and such URLs go to Navigate
                // as given. Anything else, such as "C:\docs\a.html" or "pages/home.html", is
                // treated as a file path below.
                if (isRemoteUrl || isLocalFileUrl)
                {
                    // 直接导航到远程URL或本地文件URL
                    webView.CoreWebView2.Navigate(urlString);
                    context.LogToFile($"导航到URL: {urlString}");
                }
                else
                {
                    // 处理本地文件路径
                    // 支持绝对路径和相对路径

                    // 1. 检查是否为绝对路径
                    if (System.IO.Path.IsPathRooted(urlString))
                    {
                        // 绝对路径，直接使用
                        if (System.IO.File.Exists(urlString))
                        {
                            // 转换为文件URL格式
                            string fileUrl = new Uri(urlString).AbsoluteUri;
                            webView.CoreWebView2.Navigate(fileUrl);
                            context.LogToFile($"导航到绝对路径文件成功: {fileUrl}");
                        }
                        else
                        {
                            context.LogToFile($"导航失败：绝对路径文件不存在 - {urlString}");
                            // The exception is thrown from inside the delegate, after the log line
                            // has recorded the missing path.
                            throw new System.IO.FileNotFoundException($"导航目标文件不存在: {urlString}");
                        }
                    }
                    else
                    {
                        // 2. 处理相对路径
                        // 清理路径，确保使用正确的路径分隔符
                        string cleanedPath = urlString.Replace(
                            System.IO.Path.AltDirectorySeparatorChar,
                            System.IO.Path.DirectorySeparatorChar
                        ).TrimStart(System.IO.Path.DirectorySeparatorChar);

                        // 尝试在应用目录中查找文件
                        string appDir = System.Windows.Forms.Application.StartupPath;
                        // The leading separators are trimmed above because Path.Combine returns
                        // its last argument alone when that argument is rooted. With the trim, on
                        // Windows "/pages/home.html" becomes "pages\home.html" and resolves to
                        // appDir\pages\home.html instead of a path at the drive root.
                        string fullPath = System.IO.Path.Combine(appDir, cleanedPath);
                        context.LogToFile($"尝试应用目录相对路径: {fullPath}");

                        // 检查应用目录中的文件是否存在
                        if (System.IO.File.Exists(fullPath))
                        {
                            // 转换为文件URL格式
                            string fileUrl = new Uri(fullPath).AbsoluteUri;
                            webView.CoreWebView2.Navigate(fileUrl);
                            context.LogToFile($"导航到文件成功: {fileUrl}");
                        }
                        else
                        {
                            // 尝试在html子目录中查找文件
                            string htmlPath = System.IO.Path.Combine(appDir, "html", cleanedPath);
                            // As a fallback, the same cleaned path is tried under the html
                            // subfolder, for example appDir\html\pages\home.html. When a file
                            // exists in both places, the startup folder wins because it is checked
                            // first.
                            context.LogToFile($"尝试html子目录路径: {htmlPath}");

                            if (System.IO.File.Exists(htmlPath))
                            {
                                string fileUrl = new Uri(htmlPath).AbsoluteUri;
                                webView.CoreWebView2.Navigate(fileUrl);
                                context.LogToFile($"导航到文件成功: {fileUrl}");
                            }
                            else
                            {
                                context.LogToFile($"导航失败：未找到文件 - {fullPath} 或 {htmlPath}");
                                // The log names both candidate paths, while the exception message
                                // carries only the string the page sent.
                                throw new System.IO.FileNotFoundException($"导航目标文件不存在: {urlString}");
                            }
                        }
                    }

                    }
            }, "页面导航");

            // Success is returned without reading any outcome from the delegate. The empty-URL
            // case and every navigation branch reach this line in the same way once
            // SafeInvokeOnUIThread returns.
            return MessageHandleResult.Success();
        }

        /// <summary>
        /// 处理启动完成消息
        /// </summary>
        /// <param name="message">消息对象</param>
        /// <param name="context">消息处理上下文</param>
        /// <returns>消息处理结果</returns>
        private async Task<MessageHandleResult> HandleStartupCompleteAsync(dynamic message, IMessageHandleContext context)
        {
            context.LogToFile("处理启动完成消息");

            // 在UI线程中执行相关操作
            SafeInvokeOnUIThread(context, () =>
            {
                // The delegate only writes a log entry; no other initialisation work is done by
                // this handler.
                context.LogToFile("启动完成后的初始化操作已执行");

            }, "启动完成初始化");

            // This line is written after SafeInvokeOnUIThread returns, so in the log it follows
            // the entry written inside the delegate.
            context.LogToFile("startupComplete处理完成");
            return MessageHandleResult.Success();
        }
    }
}
