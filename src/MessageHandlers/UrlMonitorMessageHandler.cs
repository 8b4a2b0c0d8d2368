/*
 * Lets the page edit UrlMonitorService's rules by message. Every call is answered with a unified
 * response that carries the action and requestId, including when the service throws.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using selrivia.CloudCpmputerN.Services;

namespace selrivia.CloudCpmputerN.MessageHandlers
{
    /// <summary>
    /// URL监控规则处理器：页面通过消息添加、移除、清空、列出 UrlMonitorService 的规则；每个请求都有统一响应
    /// </summary>
    public class UrlMonitorMessageHandler : BaseMessageHandler
    {
        private readonly UrlMonitorService urlMonitorService;

        public UrlMonitorMessageHandler(UrlMonitorService urlMonitorService)
        {
            this.urlMonitorService = urlMonitorService ?? throw new ArgumentNullException(nameof(urlMonitorService));
        }

        protected override HashSet<string> SupportedActions => new HashSet<string>
        {
            "addUrlMonitorRule", "removeUrlMonitorRule", "clearUrlMonitorRules", "listUrlMonitorRules"
        };

        public override string HandlerName => "URL监控处理器";

        protected override async Task<MessageHandleResult> HandleMessageAsync(dynamic message, IMessageHandleContext context)
        {
            string action = message.action;
            string requestId = message.requestId;
            try
            {
                object? data = null;
                bool success = true;
                switch (action)
                {
                    // The response data is whatever AddRule returns; customData is passed through
                    // without a type.
                    case "addUrlMonitorRule":
                        // matchType is read as the default rules in the settings are
                        data = urlMonitorService.AddRule((string)message.pattern, WebViewService.ParseMatchType((string)message.matchType),
                            (string)message.builtInAction, (object)message.customData);
                        break;
                    case "removeUrlMonitorRule":
                        // An unknown ruleId makes success false, and the response then carries the
                        // error 规则不存在 and no message.
                        success = urlMonitorService.RemoveRule((string)message.ruleId);
                        break;
                    case "clearUrlMonitorRules":
                        // Clearing always reports success.
                        urlMonitorService.ClearRules();
                        break;
                    // Any other action that reaches this point is treated as a list request.
                    default: // listUrlMonitorRules
                        data = urlMonitorService.ListRules();
                        break;
                }
                context.LogToFile($"[{HandlerName}] {action} 完成, 成功: {success}");
                return MessageHandleResult.Success(
                    CreateUnifiedResponse(action, success, data, success ? $"{action} 成功" : null, success ? null : "规则不存在", requestId), true);
            }
            catch (Exception ex)
            {
                context.LogToFile($"[{HandlerName}] {action} 失败: {ex.Message}");
                // A service exception is still answered, with success false and the exception text
                // as the error, so the page gets a reply.
                return MessageHandleResult.Success(CreateUnifiedResponse(action, false, null, null, ex.Message, requestId), true);
            }
        }
    }
}
