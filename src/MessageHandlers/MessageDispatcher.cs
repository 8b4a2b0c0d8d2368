/*
 * Routes JSON messages sent from WebView2 to one of a fixed set of handlers and reports whether
 * handling succeeded. The constructor builds the cloud SDK and URL monitor services first, then
 * registers handlers that hold those services. Each call to DispatchMessageAsync parses the
 * message, reads its action, builds a fresh MessageHandleContext and awaits the first handler that
 * accepts the action. SetWebView passes the WebView instance to both services, and the helpers at
 * the end forward URL-monitor rule operations to the shared UrlMonitorService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using selrivia.CloudCpmputerN.CloudSDK;
using selrivia.CloudCpmputerN.Common.Log;
using selrivia.CloudCpmputerN.Services;
using selrivia.CloudCpmputerN.Update;

namespace selrivia.CloudCpmputerN.MessageHandlers
{
    /// <summary>
    /// 消息分发器（协调者）
    /// 负责将 WebView2 消息路由到相应的处理器
    /// </summary>
    public class MessageDispatcher
    {
        /// <summary>
        /// Order in this list is the priority order, because dispatch picks the first handler whose
        /// CanHandle returns true.
        /// </summary>
        private readonly List<IMessageHandler> handlers;
        private readonly ILogger logger;
        private readonly WebViewForm webViewForm;
        private readonly UpdateManager updateManager;
        private readonly CloudSDKService cloudSDKService;
        private readonly UrlMonitorService urlMonitorService;

        public MessageDispatcher(ILogger logger, WebViewForm webViewForm, UpdateManager updateManager, CloudStreamClient cloudClient)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.webViewForm = webViewForm ?? throw new ArgumentNullException(nameof(webViewForm));
            this.updateManager = updateManager ?? throw new ArgumentNullException(nameof(updateManager));

            // 创建服务
            cloudSDKService = new CloudSDKService(logger);
            // The client is handed over without a null check here, so any check depends on
            // SetCloudClient.
            cloudSDKService.SetCloudClient(cloudClient);

            urlMonitorService = new UrlMonitorService(logger, webViewForm);

            // 初始化处理器列表
            handlers = new List<IMessageHandler>();
            // Must run after both services exist, because the cloud and URL-monitor handlers
            // capture them in their constructors.
            RegisterHandlers();
        }

        /// <summary>
        /// 注册所有消息处理器
        /// </summary>
        private void RegisterHandlers()
        {
            // 按优先级添加处理器
            handlers.Add(new ConfigMessageHandler(updateManager));
            // If two handlers accept the same action, the one added earlier always wins and the
            // later one is never reached.
            handlers.Add(new BrowserMessageHandler());
            handlers.Add(new WindowMessageHandler());
            handlers.Add(new UpdateMessageHandler(updateManager, webViewForm));
            handlers.Add(new ExternalMessageHandler(webViewForm));
            handlers.Add(new CloudMessageHandler(cloudSDKService));
            handlers.Add(new DragMessageHandler(webViewForm));
            handlers.Add(new UrlMonitorMessageHandler(urlMonitorService));
        }

        /// <summary>
        /// 设置 WebView 实例
        /// </summary>
        public void SetWebView(CoreWebView2 webView)
        {
            // The per-message context gets its WebView from the DispatchMessageAsync argument
            // instead, so this call only affects the two services.
            cloudSDKService.SetWebView(webView);
            urlMonitorService.AttachWebView(webView);
        }

        /// <summary>
        /// 分发消息到相应的处理器
        /// </summary>
        public async Task<bool> DispatchMessageAsync(string messageJson, CoreWebView2 webView)
        {
            try
            {
                // The raw message text is written to the log in full, before any parsing.
                logger.LogMessage($"MessageDispatcher,收到消息: {messageJson}");

                // 解析消息
                dynamic message = JsonConvert.DeserializeObject(messageJson);
                // The parsed JSON is read dynamically, so an absent action property yields null
                // rather than an exception.
                string action = message?.action;

                // For example, {"action":""} or {} both stop here and return false without
                // reaching any handler.
                if (string.IsNullOrEmpty(action))
                {
                    logger.LogMessage(LogLevel.Warning, "消息中缺少action字段");
                    return false;
                }

                // 创建消息处理上下文
                var context = new MessageHandleContext(logger, webView, webViewForm);

                // 查找能处理该消息的处理器
                var handler = handlers.FirstOrDefault(h => h.CanHandle(action));
                
                // An action that no registered handler accepts is logged as a warning and counted
                // as a failure.
                if (handler == null)
                {
                    logger.LogMessage(LogLevel.Warning, $"未找到能处理消息的处理器: {action}");
                    return false;
                }

                logger.LogMessage($"找到处理器: {handler.GetType().Name}");

                // 执行处理
                var result = await handler.HandleAsync(message, context);
                
                logger.LogMessage($"MessageDispatcher: 消息处理完成，结果: {result.IsSuccess}");
                // Only the handler's IsSuccess flag reaches the caller; any response data has to
                // be sent by the handler through the context.
                return result.IsSuccess;
            }
            catch (Exception ex)
            {
                // Covers invalid JSON, a null webView rejected by the MessageHandleContext
                // constructor, and exceptions thrown by the handler; each is logged and returned
                // as false.
                logger.LogMessage($"MessageDispatcher: 分发消息失败: {ex.Message}");
                return false;
            }
        }

        #region Public helpers for WebViewForm static accessors

        public string AddUrlMonitorRule(string pattern, MatchType matchType, string builtInAction = null, object customData = null)
        {
            // Adding a rule throws when the service is missing, whereas the remove, clear and list
            // helpers below quietly do nothing.
            if (urlMonitorService == null) throw new InvalidOperationException("UrlMonitorService 未初始化");
            return urlMonitorService.AddRule(pattern, matchType, builtInAction, customData);
        }

        public bool RemoveUrlMonitorRule(string ruleId)
        {
            // Comparing with true gives false both when removal fails and when there is no
            // service.
            return urlMonitorService?.RemoveRule(ruleId) == true;
        }

        public void ClearUrlMonitorRules()
        {
            urlMonitorService?.ClearRules();
        }

        public IReadOnlyList<UrlMonitorRule> ListUrlMonitorRules()
        {
            // Callers receive an empty list instead of null when no service exists.
            return urlMonitorService?.ListRules() ?? Array.Empty<UrlMonitorRule>();
        }

        #endregion
    }
}
