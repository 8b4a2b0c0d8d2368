/*
 * Gives a message handler the logger, the WebView that sent the message and the owning form, plus
 * helpers for logging, replying and running code on the UI thread. MessageDispatcher creates a new
 * instance for each message.
 */
using System;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using selrivia.CloudCpmputerN.Common.Log;

namespace selrivia.CloudCpmputerN.MessageHandlers
{
    /// <summary>
    /// 消息处理上下文实现
    /// 为消息处理器提供统一的上下文环境
    /// </summary>
    public class MessageHandleContext : IMessageHandleContext
    {
        private readonly ILogger logger;
        private readonly CoreWebView2 webView;
        private readonly WebViewForm webViewForm;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="logger">日志服务</param>
        /// <param name="webView">WebView2实例</param>
        /// <param name="webViewForm">WebViewForm实例</param>
        public MessageHandleContext(ILogger logger, CoreWebView2 webView, WebViewForm webViewForm)
        {
            // Every dependency is required, so a dispatch without a WebView fails here, before any
            // handler runs.
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.webView = webView ?? throw new ArgumentNullException(nameof(webView));
            this.webViewForm = webViewForm ?? throw new ArgumentNullException(nameof(webViewForm));
        }

        /// <summary>
        /// WebViewForm实例
        /// </summary>
        public WebViewForm WebViewForm => webViewForm;

        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public void LogToFile(string message)
        {
            // Adds no prefix, so handler log lines look the same as the dispatcher's own log
            // lines.
            logger.LogMessage(message);
        }

        /// <summary>
        /// 发送响应到 WebView2
        /// </summary>
        /// <param name="response">响应对象</param>
        public void SendResponse(object response)
        {
            try
            {
                // Serialization and posting share one try block, so a failure in either is logged
                // and never thrown back to the handler.
                string responseJson = JsonConvert.SerializeObject(response);
                // Posting as JSON lets the page receive an already parsed object rather than a
                // string.
                webView.PostWebMessageAsJson(responseJson);
            }
            catch (Exception ex)
            {
                logger.LogMessage($"发送响应失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 在UI线程上执行操作
        /// </summary>
        /// <param name="action">要执行的操作</param>
        public void InvokeOnUIThread(Action action)
        {
            if (webViewForm.InvokeRequired)
            {
                // BeginInvoke queues the action and returns at once, so the caller cannot assume
                // the action has run, and its exceptions are raised on the UI thread.
                webViewForm.BeginInvoke(action);
            }
            else
            {
                // On the UI thread the action runs synchronously before this method returns.
                action();
            }
        }
    }
}
