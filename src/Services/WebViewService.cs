/*
 * Connects a WebView2 page to a cloud streaming client and an update manager. The constructor
 * subscribes to the client's message and connection events. SetWebView then builds the
 * UpdateManager and MessageDispatcher around the control. OnCoreWebView2Ready hands the dispatcher
 * the CoreWebView2 and loads default URL monitor rules from app config. Cloud messages go to the
 * page as JSON, connection steps become progress and status events for the host, and page messages
 * are checked as JSON before the dispatcher handles them. Most failures are logged and swallowed,
 * so callers see skipped work rather than exceptions.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using selrivia.CloudCpmputerN.Common;
using selrivia.CloudCpmputerN.Common.Log;
using selrivia.CloudCpmputerN.MessageHandlers;
using selrivia.CloudCpmputerN.Update;

namespace selrivia.CloudCpmputerN.Services
{
    /// <summary>
    /// WebView服务 - 负责处理WebView相关的业务逻辑
    /// </summary>
    public class WebViewService : IDisposable
    {
        private readonly ILogger logger;
        /// <summary>
        /// May be null, in which case no cloud events are subscribed and the dispatcher is built
        /// with a null client as well.
        /// </summary>
        private readonly CloudSDK.CloudStreamClient cloudClient;
        /// <summary>
        /// Stays null until SetWebView runs, so update calls made earlier fail on this field.
        /// </summary>
        private UpdateManager updateManager;
        /// <summary>
        /// Stays null until SetWebView runs, so AddUrlMonitorRule throws before then and
        /// HandleWebViewMessage only logs that it cannot dispatch.
        /// </summary>
        private MessageDispatcher messageDispatcher;
        /// <summary>
        /// Set by SetWebView; every WebView action also checks its CoreWebView2, which exists only
        /// after the control has finished initializing.
        /// </summary>
        private WebView2 webView;

        /// <summary>
        /// 状态更新事件
        /// </summary>
        public event Action<string> OnStatusUpdate;

        /// <summary>
        /// 进度更新事件
        /// </summary>
        public event Action<int> OnProgressUpdate;

        /// <summary>
        /// JavaScript调用事件
        /// </summary>
        public event Action<string, object[]> OnJavaScriptCall;

        /// <summary>
        /// 页面导航事件
        /// </summary>
        public event Action<string> OnNavigationRequested;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="logger">日志记录器</param>
        /// <param name="cloudClient">云SDK客户端</param>
        public WebViewService(ILogger logger, CloudSDK.CloudStreamClient cloudClient)
        {
            // The logger is required here, yet later calls still use the null-conditional operator
            // on it.
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.cloudClient = cloudClient;
            // Subscribing in the constructor means cloud events can arrive before SetWebView.
            // Until then, SDK messages are dropped because webView is null, while connection steps
            // still raise the host's progress and status events.
            SubscribeToCloudClientEvents();
        }

        /// <summary>
        /// 设置WebView控件
        /// </summary>
        /// <param name="webView">WebView2控件</param>
        /// <param name="webViewForm">WebView窗体引用</param>
        public void SetWebView(WebView2 webView, WebViewForm webViewForm)
        {
            // The control is stored before the managers are built, and both managers are rebuilt
            // on every call. SetWebView has to run before OnCoreWebView2Ready, or that callback
            // finds no dispatcher and does nothing.
            this.webView = webView;
            
            // 初始化更新管理器
            updateManager = new UpdateManager(webViewForm, webView, null!, null!, null!, null!, logger);
            
            // 初始化消息分发器 - 传入云SDK客户端以支持SDK状态推送
            messageDispatcher = new MessageDispatcher(logger, webViewForm, updateManager, cloudClient);
        }

        /// <summary>
        /// CoreWebView2 实例在 UI 线程就绪后回调，安全执行需 UI 线程操作的初始化。
        /// </summary>
        public void OnCoreWebView2Ready()
        {
            // If either the dispatcher or the CoreWebView2 is missing, the whole method is a no-op
            // and no default rules are loaded. The callback must therefore come after SetWebView
            // and after WebView2 initialization.
            if (messageDispatcher != null && webView?.CoreWebView2 != null)
            {
                // The dispatcher receives the CoreWebView2 before any default rules are registered
                // through it.
                messageDispatcher.SetWebView(webView.CoreWebView2);
                try
                {
                    // LoadDefaultUrlMonitorRules already catches its own exceptions, so this catch
                    // is only a second safety net.
                    LoadDefaultUrlMonitorRules();
                }
                catch (Exception ex)
                {
                    logger?.LogMessage($"[WebViewService] 加载默认规则失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 订阅云端客户端事件
        /// </summary>
        private void SubscribeToCloudClientEvents()
        {
            // With no client, nothing is subscribed, and Dispose skips the matching unsubscribe.
            if (cloudClient != null)
            {
                // 订阅HTML5WSSDK的消息和连接事件
                cloudClient.OnMessage += HandleCloudMessage;
                cloudClient.OnConnecting += HandleCloudConnecting;
            }
        }

        /// <summary>
        /// 处理云端消息事件
        /// </summary>
        /// <param name="messageType">消息类型</param>
        /// <param name="message">消息内容</param>
        /// <param name="param1">参数1</param>
        /// <param name="param2">参数2</param>
        private void HandleCloudMessage(CloudSDK.MessageType messageType, string message, int param1, int param2)
        {
            // Only the message text is used; messageType, param1 and param2 are ignored, and no
            // filtering by type takes place.
            try
            {
                logger?.LogMessage(LogLevel.Debug, $"[WebViewService] 收到云端消息: {message}");
                
                // 直接转发SDK消息到前端，不进行状态判断逻辑
                NotifyFrontendSDKStatus(message);
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewService] 处理云端消息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理云端连接状态事件
        /// </summary>
        /// <param name="step">连接步骤</param>
        /// <param name="message">状态消息</param>
        private void HandleCloudConnecting(CloudSDK.ConnectionStep step, string message)
        {
            // Everything is wrapped so that an exception in a handler never propagates back into
            // the cloud client's event invocation.
            try
            {
                logger?.LogMessage(LogLevel.Debug, $"[WebViewService] 云端连接步骤: {step}, 消息: {message}");
                
                // 特殊处理Confirm步骤的消息内容，解析出价格信息
                if (step == CloudSDK.ConnectionStep.Confirm && !string.IsNullOrEmpty(message))
                {
                    // A parse failure is caught here, in its own try, so the progress and status
                    // events below still fire for the Confirm step.
                    try
                    {
                        // 尝试解析JSON格式的Confirm消息
                        dynamic confirmData = Newtonsoft.Json.JsonConvert.DeserializeObject(message);
                        // The parsed price fields are only written to the log; nothing else in
                        // this class reads them.
                        logger?.LogMessage(LogLevel.Debug, 
                            $"[WebViewService] Confirm数据解析成功: mould={confirmData?.mould}, vip_price={confirmData?.vip_price}, notvip_price={confirmData?.notvip_price}");
                    }
                    catch (Exception parseEx)
                    {
                        logger?.LogMessage($"[WebViewService] Confirm消息JSON解析失败: {parseEx.Message}");
                    }
                }

                // 更新进度
                OnProgressUpdate?.Invoke((int)step);

                // 根据连接步骤更新状态文本
                string status = GetConnectingStatus((int)step);
                // Progress is raised before status, and both come from the same raw step integer.
                // For example, a step whose integer value is 10 raises progress 10 and then the
                // text from case 10.
                OnStatusUpdate?.Invoke(status);
                
                logger?.LogMessage(LogLevel.Debug, $"[WebViewService] 连接状态处理完成: {status}");
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewService] 处理云端连接状态失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 根据连接步骤获取连接状态描述
        /// </summary>
        /// <param name="step">连接步骤索引</param>
        /// <returns>状态描述</returns>
        private string GetConnectingStatus(int step)
        {
            // Any integer outside 1 to 15, including 0 or a negative value, falls to the generic
            // default text.
            switch (step)
            {
                case 1: return "正在验证用户权限...";                    // WaitUserBasic
                case 2: return "检测到已有资源...";                      // HaveOld (已有资源)
                case 3: return "正在进入队列...";                        // JoinServerQueue
                case 4: return "显示连接信息...";                        // ShowConnectData
                case 5: return "连接出现错误...";                        // Error
                case 6: return "正在排队中...";                          // WaitQueue
                case 7: return "排队成功...";                            // QueuingSuccess
                case 8: return "正在退出队列...";                        // QuitServerQueue
                case 9: return "退出队列成功...";                        // QuitQueueSuccess
                case 10: return "等待用户确认是否继续...";               // Confirm
                case 11: return "直接获取队列资源...";                   // GetQueueResource
                case 12: return "正在进行速度测试...";                   // Detect
                case 13: return "正在处理计费...";                       // UserOrTimeRemind
                case 14: return "检测到坏资源...";                       // BadResource
                case 15: return "网络选择中...";                         // NetworkSelection
                default: return "正在连接服务器...";
            }
        }

        /// <summary>
        /// 通过WebView向前端发送SDK状态消息
        /// </summary>
        /// <param name="message">状态消息</param>
        private void NotifyFrontendSDKStatus(string message)
        {
            try
            {
                // When the CoreWebView2 is not ready, the message is dropped silently, with no log
                // entry.
                if (webView?.CoreWebView2 != null)
                {
                    // 发送SDK状态消息到前端
                    var messageObj = new 
                    { 
                        type = "sdkMessage",
                        message = message
                    };
                    
                    // A message "ok" becomes {"type":"sdkMessage","message":"ok"}. Because it is
                    // posted as JSON, the page receives a parsed object in event.data rather than
                    // a string.
                    var jsonMessage = JsonConvert.SerializeObject(messageObj);
                    webView.CoreWebView2.PostWebMessageAsJson(jsonMessage);
                }
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewService] 通知前端SDK状态失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理WebView消息
        /// </summary>
        /// <param name="messageJson">消息JSON</param>
        public async Task HandleWebViewMessage(string messageJson)
        {
            // Empty input, invalid JSON and a missing dispatcher all return early with only a log
            // line, so the page gets no reply in those cases.
            try
            {
                // 检查消息内容是否有效
                if (string.IsNullOrWhiteSpace(messageJson))
                {
                    logger?.LogMessage("[WebViewService] 收到空的消息内容，跳过处理");
                    return;
                }
                
                // 尝试解析JSON以验证格式有效性
                try
                {
                    // The parse only checks validity: its result is discarded, and the original
                    // string is what goes to the dispatcher.
                    var parsedContent = Newtonsoft.Json.JsonConvert.DeserializeObject(messageJson);
                    // The JSON literal null parses without error to a null result, so it is
                    // skipped here rather than dispatched.
                    if (parsedContent == null)
                    {
                        logger?.LogMessage("[WebViewService] 消息JSON解析结果为null，跳过处理");
                        return;
                    }
                }
                catch (Newtonsoft.Json.JsonException jsonEx)
                {
                    // Only JsonException is caught at this level; any other exception from the
                    // parse reaches the outer catch, which also logs the stack trace.
                    logger?.LogMessage($"[WebViewService] 消息JSON格式无效: {jsonEx.Message}");
                    logger?.LogMessage($"[WebViewService] 无效的JSON内容: {messageJson}");
                    return; // 直接跳过无效的JSON消息
                }
                
                logger?.LogMessage(LogLevel.Debug, $"[WebViewService] 收到WebView消息: {messageJson}");

                // 使用消息分发器处理消息
                if (messageDispatcher != null && webView?.CoreWebView2 != null)
                {
                    // The dispatcher receives the current CoreWebView2 on every call, together
                    // with the raw message text.
                    await messageDispatcher.DispatchMessageAsync(messageJson, webView.CoreWebView2);
                }
                else
                {
                    logger?.LogMessage("[WebViewService] MessageDispatcher或WebView未初始化，无法处理消息");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown, so a caller awaiting this task always sees it
                // complete normally.
                logger?.LogMessage($"[WebViewService] 处理WebView消息失败: {ex.Message}");
                logger?.LogMessage($"[WebViewService] 异常堆栈: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// 添加URL监控规则
        /// </summary>
        /// <param name="pattern">匹配模式</param>
        /// <param name="matchType">匹配类型</param>
        /// <param name="builtInAction">内置操作</param>
        /// <param name="customData">自定义数据</param>
        /// <returns>规则ID</returns>
        public string AddUrlMonitorRule(string pattern, MatchType matchType, string builtInAction = null, object customData = null)
        {
            // Throws until SetWebView has created the dispatcher; the caller is expected to handle
            // this.
            if (messageDispatcher == null)
            {
                throw new InvalidOperationException("MessageDispatcher 未初始化");
            }

            // The returned ID comes from the dispatcher, which holds the rule.
            return messageDispatcher.AddUrlMonitorRule(pattern, matchType, builtInAction, customData);
        }

        /// <summary>
        /// 加载默认URL监控规则配置
        /// </summary>
        private void LoadDefaultUrlMonitorRules()
        {
            try
            {
                // Configuration is read through the shared AppConfigManager instance on every
                // call, so each call re-reads the current defaults.
                var config = AppConfigManager.Instance.GetUrlMonitorDefaults();
                // A missing config, or one with enabled set to false, loads nothing.
                if (config == null || !config.enabled)
                {
                    logger?.LogMessage("[WebViewService] 默认URL规则未启用或配置为空，跳过加载");
                    return;
                }

                if (config.rules == null || config.rules.Length == 0)
                {
                    logger?.LogMessage("[WebViewService] 默认URL规则列表为空，跳过加载");
                    return;
                }

                // The catch sits outside the loop, so an exception on one rule stops the remaining
                // rules. Rules added before it stay registered.
                foreach (var ruleConfig in config.rules)
                {
                    // Rules with a blank pattern are skipped without a log line.
                    if (!string.IsNullOrWhiteSpace(ruleConfig.pattern))
                    {
                        var matchType = ParseMatchType(ruleConfig.matchType);
                        // This relies on OnCoreWebView2Ready having checked the dispatcher first;
                        // otherwise AddUrlMonitorRule would throw and the catch below would log
                        // it.
                        var ruleId = AddUrlMonitorRule(ruleConfig.pattern, matchType, ruleConfig.builtInAction, ruleConfig.customData);
                        logger?.LogMessage($"[WebViewService] 已加载默认URL规则: {ruleId} - {ruleConfig.pattern} ({ruleConfig.matchType})");
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewService] 加载默认URL监控规则失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 解析匹配类型字符串为枚举值
        /// </summary>
        /// <param name="matchType">匹配类型字符串</param>
        /// <returns>匹配类型枚举</returns>
        internal static MatchType ParseMatchType(string matchType)
        {
            // Null, empty or whitespace-only input gives Contains.
            if (string.IsNullOrWhiteSpace(matchType))
            {
                return MatchType.Contains; // 默认使用 Contains
            }

            // Matching is trimmed and case-insensitive: " Exact " gives Exact. Any unknown text,
            // such as "regex", quietly becomes Contains.
            switch (matchType.Trim().ToLowerInvariant())
            {
                case "exact":
                    return MatchType.Exact;
                case "contains":
                default:
                    return MatchType.Contains;
            }
        }

        /// <summary>
        /// 发送响应到WebView
        /// </summary>
        /// <param name="requestId">请求ID</param>
        /// <param name="result">结果</param>
        private async Task SendResponse(string requestId, object result)
        {
            try
            {
                if (webView?.CoreWebView2 != null && !string.IsNullOrEmpty(requestId))
                {
                    var response = new
                    {
                        requestId = requestId,
                        result = result
                    };

                    string responseJson = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                    webView.CoreWebView2.PostWebMessageAsString(responseJson);
                }
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewService] 发送响应失败: {ex.Message}");
                throw;
            }
        }

        #region Storage 实现

        private async Task<string> GetLocalStorageItem(string key)
        {
            await Task.CompletedTask;
            return null;
        }

        private async Task SetLocalStorageItem(string key, string value)
        {
            await Task.CompletedTask;
        }

        private async Task RemoveLocalStorageItem(string key)
        {
            await Task.CompletedTask;
        }

        private async Task ClearLocalStorage()
        {
            await Task.CompletedTask;
        }

        private async Task<string> GetConfigStorageItem(string key)
        {
            await Task.CompletedTask;
            return null;
        }

        private async Task SetConfigStorageItem(string key, string value)
        {
            await Task.CompletedTask;
        }

        private async Task RemoveConfigStorageItem(string key)
        {
            await Task.CompletedTask;
        }

        private async Task ClearConfigStorage()
        {
            await Task.CompletedTask;
        }
        #endregion
        
        /// <summary>
        /// 调用JavaScript函数
        /// </summary>
        /// <param name="functionName">函数名</param>
        /// <param name="args">参数</param>
        public async Task CallJavaScriptAsync(string functionName, params object[] args)
        {
            try
            {
                if (webView?.CoreWebView2 != null)
                {
                    // Arguments are joined with their ToString output and no quoting. For example,
                    // functionName "f" with args 1 and 2 produces the script "f(1,2)". The
                    // script's return value is discarded.
                    string script = $"{functionName}({string.Join(",", args)})";
                    await webView.CoreWebView2.ExecuteScriptAsync(script);
                }
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewService] 执行JavaScript失败: {ex.Message}");
                // Unlike most methods here, this one rethrows after logging, so callers must
                // handle script failures.
                throw;
            }
        }

        /// <summary>
        /// 导航到指定URL
        /// </summary>
        /// <param name="url">URL</param>
        public void Navigate(string url)
        {
            // No navigation happens here; the URL only goes to the OnNavigationRequested
            // subscribers, and with none attached the call does nothing.
            OnNavigationRequested?.Invoke(url);
        }


        /// <summary>
        /// 检查更新
        /// </summary>
        public async Task<bool> CheckForUpdatesAsync()
        {
            try
            {
                // Before SetWebView, updateManager is null; the resulting exception is caught
                // below and reported as false.
                bool result = await updateManager.CheckForUpdatesAsync();

                // 检查是否需要强制更新，如果是则自动打开更新窗口
                try
                {
                    // This separate try ensures that a failure while handling a forced update
                    // still returns the check result.
                    var updateInfo = updateManager.GetCachedUpdateInfo();
                    // The window opens only when the check returned true and the cached info marks
                    // the update as forced; a null info counts as not forced.
                    if (result && updateInfo?.IsForceUpdate == true)
                    {
                        logger?.LogMessage("[WebViewService] 检测到强制更新，自动打开更新窗口");
                        updateManager.ShowUpdateWindow();
                    }
                }
                catch (Exception ex)
                {
                    logger?.LogMessage($"[WebViewService] 处理强制更新逻辑时出错: {ex.Message}");
                }

                return result;
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewService] 检查更新失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 显示更新窗口
        /// </summary>
        public void ShowUpdateWindow()
        {
            // Requires SetWebView to have run first. Unlike CheckForUpdatesAsync, this method has
            // no catch.
            updateManager.ShowUpdateWindow();
        }

        #region IDisposable Support

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // 取消事件订阅
            if (cloudClient != null)
            {
                // Removes the same two handlers that SubscribeToCloudClientEvents added, so the
                // client stops calling into this instance.
                cloudClient.OnMessage -= HandleCloudMessage;
                cloudClient.OnConnecting -= HandleCloudConnecting;
            }
        }

        #endregion
    }
}
