/*
 * Routes update-related messages, identified by their action string, to the UpdateManager and
 * wraps each outcome in a unified response. HandleMessageAsync reads the action from the dynamic
 * message and switches to one private handler per action. Each handler logs through the context,
 * calls the manager, logs again and returns. The two check actions await the manager directly,
 * while the start, postpone, window and restart actions go through SafeInvokeOnUIThread. An
 * exception inside a handler becomes a response with success false, so only an unrecognized action
 * yields a Failure result.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.Json;
using selrivia.CloudCpmputerN.Update;

namespace selrivia.CloudCpmputerN.MessageHandlers
{
    /// <summary>
    /// 处理更新相关的消息
    /// </summary>
    public class UpdateMessageHandler : BaseMessageHandler
    {
        #region 字段

        /// <summary>
        /// Shared by every handler below: checks, the three start variants, postponing, window
        /// control and restart are all delegated to it.
        /// </summary>
        private readonly UpdateManager updateManager;
        private readonly WebViewForm webViewForm;

        #endregion

        #region 构造函数

        /// <summary>
        /// Both dependencies are mandatory; passing null for either throws ArgumentNullException
        /// before any message can be handled.
        /// </summary>
        public UpdateMessageHandler(UpdateManager updateManager, WebViewForm webViewForm)
        {
            this.updateManager = updateManager ?? throw new ArgumentNullException(nameof(updateManager));
            this.webViewForm = webViewForm ?? throw new ArgumentNullException(nameof(webViewForm));
        }

        #endregion

        /// <summary>
        /// 本处理器以 msg / errorMsg 参数名创建统一响应
        /// </summary>
        private UnifiedResponse CreateUnifiedResponse(string action, bool success, object? data = null, string? msg = null, string? errorMsg = null)
            => base.CreateUnifiedResponse(action, success, data, msg, errorMsg);

        #region 属性

        /// <summary>
        /// 支持的操作类型
        /// </summary>
        protected override HashSet<string> SupportedActions => new HashSet<string>
        {
            "checkForUpdates", "checkUpdateAvailable", "startUpdate", "startUpdateScriptOnly", 
            "startUpdateHybrid", "postponeUpdate", "closeUpdateWindow", "showUpdateWindow", 
            "restartApplication"
        };

        /// <summary>
        /// 处理器名称
        /// </summary>
        public override string HandlerName => "UpdateMessageHandler";

        #endregion

        #region 消息处理

        /// <summary>
        /// 异步处理更新消息
        /// </summary>
        protected override async Task<MessageHandleResult> HandleMessageAsync(object message, IMessageHandleContext context)
        {
            // 解析请求
            string action = ((dynamic)message).action;

            // Each case name also appears in SupportedActions, so adding an action means editing
            // both places; an action missing from this switch falls to the default case.
            switch (action)
            {
                // Both check cases call the same CheckForUpdatesAsync. This one discards the
                // result, while checkUpdateAvailable returns it as data.
                case "checkForUpdates":
                    return await HandleCheckForUpdates(message, context);
                case "checkUpdateAvailable":
                    return await HandleCheckUpdateAvailable(message, context);
                case "startUpdate":
                    return await HandleStartUpdate(message, context);
                case "startUpdateScriptOnly":
                    return await HandleStartUpdateScriptOnly(message, context);
                case "startUpdateHybrid":
                    return await HandleStartUpdateHybrid(message, context);
                case "postponeUpdate":
                    return await HandlePostponeUpdate(message, context);
                case "closeUpdateWindow":
                    return await HandleCloseUpdateWindow(message, context);
                case "showUpdateWindow":
                    return await HandleShowUpdateWindow(message, context);
                case "restartApplication":
                    return await HandleRestartApplication(message, context);
                default:
                    // The only path that returns a Failure result. The message embeds the action
                    // name, and a null action interpolates as empty text.
                    return MessageHandleResult.Failure($"不支持的操作: {action}", false);
            }
        }

        #endregion

        #region 具体处理方法

        /// <summary>
        /// 处理检查更新
        /// </summary>
        private async Task<MessageHandleResult> HandleCheckForUpdates(object message, IMessageHandleContext context)
        {
            try
            {
                context.LogToFile("开始检查更新");
                // The awaited result is not used, so a caller of checkForUpdates learns only
                // whether the check threw, not whether a new version exists.
                await updateManager.CheckForUpdatesAsync();
                
                // data is null and the message says the request was handled, not what the check
                // found.
                var response = CreateUnifiedResponse("checkForUpdates", true, null, "检查更新请求已处理");
                context.LogToFile("检查更新请求已处理");
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                var errorMsg = $"检查更新失败: {ex.Message}";
                context.LogToFile(errorMsg);
                // A thrown check is still returned as Success, wrapping a response whose success
                // flag is false and whose errorMsg is the prefix plus ex.Message; callers must
                // read the response flag rather than the result kind.
                return MessageHandleResult.Success(CreateUnifiedResponse("checkForUpdates", false, errorMsg: errorMsg), true);
            }
        }

        /// <summary>
        /// 处理检查更新可用状态
        /// </summary>
        private async Task<MessageHandleResult> HandleCheckUpdateAvailable(object message, IMessageHandleContext context)
        {
            try
            {
                context.LogToFile("开始检查是否有更新");
                // hasUpdate is a bool, since it drives the ternary below and is sent back
                // unchanged as the response data.
                var hasUpdate = await updateManager.CheckForUpdatesAsync();
                
                // Example: when the manager returns true, data is true and msg is 发现新版本; when it
                // returns false, data is false and msg is 当前已是最新版本.
                var response = CreateUnifiedResponse("checkUpdateAvailable", true, hasUpdate,
                    hasUpdate ? "发现新版本" : "当前已是最新版本");
                // Logs the raw value as formatted by bool.ToString, i.e. True or False.
                context.LogToFile($"检查是否有更新完成: {hasUpdate}");
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                var errorMsg = $"检查更新状态失败: {ex.Message}";
                context.LogToFile(errorMsg);
                // Same error shape as checkForUpdates: Success result, inner success false, and
                // only the errorMsg named argument set.
                return MessageHandleResult.Success(CreateUnifiedResponse("checkUpdateAvailable", false, errorMsg: errorMsg), true);
            }
        }

        /// <summary>
        /// 处理开始更新
        /// </summary>
        private async Task<MessageHandleResult> HandleStartUpdate(object message, IMessageHandleContext context)
        {
            try
            {
                context.LogToFile("开始更新应用程序");
                // The lambda drops whatever StartUpdate returns, so the success response below
                // only means SafeInvokeOnUIThread returned without throwing. The third argument is
                // a label passed to that helper.
                SafeInvokeOnUIThread(context, () => updateManager.StartUpdate(), "开始更新");
                
                var response = CreateUnifiedResponse("startUpdate", true, msg: "开始更新请求已处理");
                context.LogToFile("开始更新请求已处理");
                // No await occurs on this path, so the task this async method returns is already
                // complete when the method returns.
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                var errorMsg = $"开始更新失败: {ex.Message}";
                context.LogToFile(errorMsg);
                // Reached only by exceptions that escape SafeInvokeOnUIThread or the logging and
                // response calls around it.
                return MessageHandleResult.Success(CreateUnifiedResponse("startUpdate", false, errorMsg: errorMsg), true);
            }
        }

        /// <summary>
        /// 处理脚本方式更新
        /// </summary>
        private async Task<MessageHandleResult> HandleStartUpdateScriptOnly(object message, IMessageHandleContext context)
        {
            try
            {
                context.LogToFile("开始脚本方式更新应用程序");
                // Same shape as startUpdate, differing only in the manager method called, the
                // action name echoed back and the log and message text.
                SafeInvokeOnUIThread(context, () => updateManager.StartUpdateScriptOnly(), "脚本方式更新");
                
                var response = CreateUnifiedResponse("startUpdateScriptOnly", true, msg: "开始脚本方式更新请求已处理");
                context.LogToFile("开始脚本方式更新请求已处理");
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                var errorMsg = $"开始脚本方式更新失败: {ex.Message}";
                context.LogToFile(errorMsg);
                // The action name in the error response matches the request action, so a caller
                // can pair the reply with its request.
                return MessageHandleResult.Success(CreateUnifiedResponse("startUpdateScriptOnly", false, errorMsg: errorMsg), true);
            }
        }

        /// <summary>
        /// 处理混合方式更新
        /// </summary>
        private async Task<MessageHandleResult> HandleStartUpdateHybrid(object message, IMessageHandleContext context)
        {
            try
            {
                context.LogToFile("开始混合方式更新应用程序");
                // Follows the startUpdate pattern but dispatches StartUpdateHybrid; the reply
                // still does not report whether the hybrid update began.
                SafeInvokeOnUIThread(context, () => updateManager.StartUpdateHybrid(), "混合方式更新");
                
                var response = CreateUnifiedResponse("startUpdateHybrid", true, msg: "开始混合方式更新请求已处理");
                context.LogToFile("开始混合方式更新请求已处理");
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                var errorMsg = $"开始混合方式更新失败: {ex.Message}";
                context.LogToFile(errorMsg);
                // Same error wrapping as the other start variants.
                return MessageHandleResult.Success(CreateUnifiedResponse("startUpdateHybrid", false, errorMsg: errorMsg), true);
            }
        }

        /// <summary>
        /// 处理推迟更新
        /// </summary>
        private async Task<MessageHandleResult> HandlePostponeUpdate(object message, IMessageHandleContext context)
        {
            try
            {
                context.LogToFile("推迟更新");
                // PostponeUpdate goes through the same UI-thread helper as the start actions; its
                // result, if any, is not captured.
                SafeInvokeOnUIThread(context, () => updateManager.PostponeUpdate(), "推迟更新");
                
                var response = CreateUnifiedResponse("postponeUpdate", true, msg: "推迟更新请求已处理");
                context.LogToFile("推迟更新请求已处理");
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                var errorMsg = $"推迟更新失败: {ex.Message}";
                context.LogToFile(errorMsg);
                // A failure to postpone is reported inside a Success result, like every handler
                // here.
                return MessageHandleResult.Success(CreateUnifiedResponse("postponeUpdate", false, errorMsg: errorMsg), true);
            }
        }

        /// <summary>
        /// 处理关闭更新窗口
        /// </summary>
        private async Task<MessageHandleResult> HandleCloseUpdateWindow(object message, IMessageHandleContext context)
        {
            try
            {
                context.LogToFile("关闭更新窗口");
                // Closing the window is dispatched like the other window and update actions, and
                // success means only that dispatch did not throw.
                SafeInvokeOnUIThread(context, () => updateManager.CloseUpdateWindow(), "关闭更新窗口");
                
                var response = CreateUnifiedResponse("closeUpdateWindow", true, msg: "关闭更新窗口请求已处理");
                context.LogToFile("关闭更新窗口请求已处理");
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                var errorMsg = $"关闭更新窗口失败: {ex.Message}";
                context.LogToFile(errorMsg);
                // Error response keeps the closeUpdateWindow action name with the failure prefix
                // and exception message.
                return MessageHandleResult.Success(CreateUnifiedResponse("closeUpdateWindow", false, errorMsg: errorMsg), true);
            }
        }

        /// <summary>
        /// 处理显示更新窗口
        /// </summary>
        private async Task<MessageHandleResult> HandleShowUpdateWindow(object message, IMessageHandleContext context)
        {
            try
            {
                context.LogToFile("显示更新窗口");
                // Mirrors closeUpdateWindow with ShowUpdateWindow as the dispatched call.
                SafeInvokeOnUIThread(context, () => updateManager.ShowUpdateWindow(), "显示更新窗口");
                
                var response = CreateUnifiedResponse("showUpdateWindow", true, msg: "显示更新窗口请求已处理");
                context.LogToFile("显示更新窗口请求已处理");
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                var errorMsg = $"显示更新窗口失败: {ex.Message}";
                context.LogToFile(errorMsg);
                // Same error wrapping as closeUpdateWindow, under the showUpdateWindow action
                // name.
                return MessageHandleResult.Success(CreateUnifiedResponse("showUpdateWindow", false, errorMsg: errorMsg), true);
            }
        }

        /// <summary>
        /// 处理重启应用程序
        /// </summary>
        private async Task<MessageHandleResult> HandleRestartApplication(object message, IMessageHandleContext context)
        {
            try
            {
                context.LogToFile("重启应用程序");
                // Calls the manager's HandleRestartRequest, not a method named after the action;
                // the reply is built only after that call has been handed to SafeInvokeOnUIThread.
                SafeInvokeOnUIThread(context, () => updateManager.HandleRestartRequest(), "重启应用程序");
                
                var response = CreateUnifiedResponse("restartApplication", true, msg: "重启应用程序请求已处理");
                context.LogToFile("重启应用程序请求已处理");
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                var errorMsg = $"重启应用程序失败: {ex.Message}";
                context.LogToFile(errorMsg);
                // Same error wrapping as the other handlers, keyed by restartApplication.
                return MessageHandleResult.Success(CreateUnifiedResponse("restartApplication", false, errorMsg: errorMsg), true);
            }
        }

        #endregion
    }
}
