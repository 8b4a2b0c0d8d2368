/*
 * Routes four web-page actions to the host window: opening a URL in an external browser, and three
 * drag steps forwarded to the form. Each handler runs its work through the base class's UI-thread
 * invoke, builds a unified response named after the action, logs the outcome and returns a
 * successful result that requests a reply. Failures and exceptions also come back as successful
 * results, with success false and the error text in the response payload.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace selrivia.CloudCpmputerN.MessageHandlers
{
    public class ExternalMessageHandler : BaseMessageHandler
    {
        /// <summary>
        /// The drag messages go to this form. The constructor rejects null, so the drag path always
        /// has a form to call.
        /// </summary>
        private readonly WebViewForm webViewForm;

        public ExternalMessageHandler(WebViewForm webViewForm)
        {
            this.webViewForm = webViewForm ?? throw new ArgumentNullException(nameof(webViewForm));
        }

        /// <summary>
        /// This is expression-bodied, so each read builds a new set. The four names match the cases
        /// in HandleMessageAsync.
        /// </summary>
        protected override HashSet<string> SupportedActions => new HashSet<string>
        {
            "openExternalBrowser", "startDrag", "dragMove", "endDrag"
        };

        public override string HandlerName => "ExternalMessageHandler";

        protected override async Task<MessageHandleResult> HandleMessageAsync(dynamic message, IMessageHandleContext context)
        {
            string action = message.action;

            switch (action)
            {
                case "openExternalBrowser":
                    return await HandleOpenExternalBrowser(message, context);

                case "startDrag":
                case "dragMove":
                case "endDrag":
                    return await HandleDragMessage(action, message, context);

                // Any other action gets a Failure result with no reply. The handlers below, by
                // contrast, always request a reply.
                default:
                    return MessageHandleResult.Failure($"不支持的外部操作: {action}");
            }
        }

        /// <summary>
        /// 处理打开外部浏览器请求
        /// </summary>
        private async Task<MessageHandleResult> HandleOpenExternalBrowser(dynamic message, IMessageHandleContext context)
        {
            try
            {
                // A missing or null url becomes an empty string, which is still logged and passed
                // to the browser helper.
                string browserUrl = message.url ?? "";
                context.LogToFile($"处理openExternalBrowser请求，URL: {browserUrl}");

                // 在UI线程中执行浏览器打开操作（确保线程安全）
                bool success = false;
                // The lambda sets success, and the code reads it after this call returns.
                SafeInvokeOnUIThread(context, () =>
                {
                    // 使用BrowserHelper打开外部浏览器
                    success = Common.BrowserHelper.OpenExternalBrowser(browserUrl, true, context.LogToFile);
                }, "uiAction");

                // On failure the same text is sent again as the error field. On success that field
                // is null.
                var response = CreateUnifiedResponse("openExternalBrowser", success,
                    new { url = browserUrl }, success ? $"已成功打开外部浏览器: {browserUrl}" : $"打开外部浏览器失败: {browserUrl}",
                    success ? null : $"打开外部浏览器失败: {browserUrl}");

                context.LogToFile(success ? $"已成功打开外部浏览器: {browserUrl}" : $"打开外部浏览器失败: {browserUrl}");
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                string errorMessage = $"打开外部浏览器异常: {ex.Message}";
                context.LogToFile(errorMessage);
                // An exception still yields IsSuccess true with a reply, so the page learns of the
                // failure only from the payload.
                return MessageHandleResult.Success(
                    CreateUnifiedResponse("openExternalBrowser", false, null, null, errorMessage),
                    true);
            }
        }

        /// <summary>
        /// 处理拖动相关消息
        /// </summary>
        private async Task<MessageHandleResult> HandleDragMessage(string action, dynamic message, IMessageHandleContext context)
        {
            try
            {
                context.LogToFile($"处理拖动消息: {action}");

                // 在UI线程中处理拖动消息（因为涉及窗体操作）
                SafeInvokeOnUIThread(context, () =>
                {
                    webViewForm.HandleDragMessage(action, message);
                }, "uiAction");

                // Success is reported whenever the form call returns without throwing. The form's
                // own outcome is not checked.
                var response = CreateUnifiedResponse(action, true, null, $"已处理拖动消息: {action}");

                context.LogToFile($"已处理拖动消息: {action}");
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                string errorMessage = $"处理拖动消息失败: {action}, 错误: {ex.Message}";
                context.LogToFile(errorMessage);
                return MessageHandleResult.Success(
                    CreateUnifiedResponse(action, false, null, null, errorMessage),
                    true);
            }
        }
    }
}
