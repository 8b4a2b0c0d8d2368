/*
 * Hands the three drag actions on to the WebView form by queuing them on its UI thread, then
 * answers straight away with a unified success response. If reading the message or queuing the
 * call throws, the error is logged through the context and returned as a failure response.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace selrivia.CloudCpmputerN.MessageHandlers
{
    /// <summary>
    /// 拖拽消息处理器 - 处理拖拽相关消息
    /// 支持：startDrag、dragMove、endDrag
    /// </summary>
    public class DragMessageHandler : BaseMessageHandler
    {
        /// <summary>
        /// The constructor rejects null, so this is always set when messages arrive.
        /// </summary>
        private readonly WebViewForm webViewForm;

        public DragMessageHandler(WebViewForm webViewForm)
        {
            this.webViewForm = webViewForm ?? throw new ArgumentNullException(nameof(webViewForm));
        }

        /// <summary>
        /// A new set is built each time this property is read.
        /// </summary>
        protected override HashSet<string> SupportedActions => new HashSet<string>
        {
            "startDrag", "dragMove", "endDrag"
        };

        public override string HandlerName => "拖拽处理器";

        protected override async Task<MessageHandleResult> HandleMessageAsync(dynamic message, IMessageHandleContext context)
        {
            try
            {
                string action = message.action;
                // Converted here, before queuing, so the UI-thread callback receives a JObject
                // instead of the dynamic message.
                var messageObj = JObject.FromObject(message); // 转换为通用消息对象

                // 在UI线程中处理拖拽消息
                webViewForm.BeginInvoke(new Action(() => 
                    webViewForm.HandleDragMessage(action, messageObj)));

                await Task.CompletedTask; // 标记为异步方法
                // BeginInvoke does not wait, so success means the action was queued, not that the
                // form has finished handling it.
                return MessageHandleResult.Success(
                    CreateUnifiedResponse(action, true,
                        null, $"拖拽操作 {action} 已处理"));
            }
            catch (Exception ex)
            {
                var error = $"处理拖拽消息失败: {ex.Message}";
                context.LogToFile(error);
                return MessageHandleResult.Failure(error,
                    CreateUnifiedResponse(message.action, false,
                        null, null, error));
            }
        }
    }
}
