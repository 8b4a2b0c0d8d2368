/*
 * Routes the page's cloud-computer actions to CloudSDKService and stores the session data the page
 * sends in the static CloudSessionContext. Each handled action, including one that throws, becomes
 * a CloudSDKResult. That result is logged and wrapped by CreateUnifiedResponse with the same
 * action and requestId, so the page can match each reply to its request.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using selrivia.CloudCpmputerN.CloudSDK;

namespace selrivia.CloudCpmputerN.MessageHandlers
{
    /// <summary>
    /// 云SDK消息处理器：把页面的云电脑请求交给 CloudSDKService，并保存页面传来的会话上下文；
    /// 每个请求都以统一响应答复（SDK的失败信息放在 error 中）。
    /// </summary>
    public class CloudMessageHandler : BaseMessageHandler
    {
        private readonly CloudSDKService cloudSDKService;

        public CloudMessageHandler(CloudSDKService cloudSDKService)
        {
            this.cloudSDKService = cloudSDKService ?? throw new ArgumentNullException(nameof(cloudSDKService));
        }

        /// <summary>
        /// A new set is built on every read; it lists exactly the ten actions handled by the switch
        /// below.
        /// </summary>
        protected override HashSet<string> SupportedActions => new HashSet<string>
        {
            "login", "logout", "getProductStatus", "getIDCList", "connectServer", "disconnectServer",
            "getConnectStatus", "setUserInfo", "getInitializationStatus", "setSessionContext"
        };

        public override string HandlerName => "云SDK处理器";

        protected override async Task<MessageHandleResult> HandleMessageAsync(dynamic message, IMessageHandleContext context)
        {
            string action = message.action;
            // requestId is echoed in every unified response and is also stored for
            // setSessionContext.
            string requestId = message.requestId;
            CloudSDKResult result;
            try
            {
                switch (action)
                {
                    case "login":
                        // The casts fix each dynamic field to the service's parameter type; a
                        // conversion that fails throws into the catch below, which answers with a
                        // failure.
                        result = await cloudSDKService.LoginAsync((string)message.userName, (string)message.signToken);
                        break;
                    case "logout":
                        result = await cloudSDKService.LogoutAsync();
                        break;
                    case "getProductStatus":
                        result = await cloudSDKService.GetProductStatusAsync();
                        break;
                    case "getIDCList":
                        result = await cloudSDKService.GetIDCListAsync((string)message.productCode);
                        break;
                    case "connectServer":
                        result = await cloudSDKService.ConnectServerAsync((string)message.productCode,
                            (string)message.gameMark, (bool?)message.isTimeSlot ?? false);
                        break;
                    case "disconnectServer":
                        result = await cloudSDKService.DisconnectServerAsync();
                        break;
                    case "getConnectStatus":
                        result = await cloudSDKService.GetConnectStatusAsync((string)message.productCode);
                        break;
                    case "setUserInfo":
                        // The service skips the call silently when the SDK is not initialised; the page is told.
                        cloudSDKService.SetUserInfo((string)message.account);
                        result = cloudSDKService.IsInitialized
                            ? CloudSDKResult.CreateSuccess("设置用户信息成功")
                            : CloudSDKResult.CreateFailure("SDK未初始化");
                        break;
                    case "getInitializationStatus":
                        // Always reported as success; the detailed status object goes in data for
                        // the page to inspect.
                        result = CloudSDKResult.CreateSuccess("获取成功", cloudSDKService.GetDetailedInitializationStatus());
                        break;
                    case "setSessionContext":
                        // Each field is overwritten, so a field that arrives as null replaces the
                        // stored value with null.
                        CloudSessionContext.CloudUrl = Text(message.cloudUrl);
                        CloudSessionContext.RecoverUrl = Text(message.recoverUrl);
                        CloudSessionContext.SessionDataJson = Text(message.sessionData);
                        CloudSessionContext.AuthJson = Text(message.auth);
                        CloudSessionContext.RecoverDataJson = Text(message.recoverData);
                        CloudSessionContext.RequestId = requestId;
                        result = CloudSDKResult.CreateSuccess("会话上下文已保存");
                        break;
                    default:
                        // Unlike every other outcome here, this one is not wrapped in a unified
                        // response.
                        return MessageHandleResult.Failure($"不支持的云SDK操作: {action}");
                }
            }
            catch (Exception ex)
            {
                // An exception becomes a failure result, so the page still gets a reply that
                // carries its requestId.
                result = CloudSDKResult.CreateFailure($"{action} 处理异常: {ex.Message}");
            }

            context.LogToFile($"[{HandlerName}] {action}: {result.Success} - {result.Message}");
            // On success, Message fills the message slot and error is null; on failure, Message
            // becomes the error and the message slot is null.
            var response = CreateUnifiedResponse(action, result.Success, result.Data,
                result.Success ? result.Message : null, result.Success ? null : result.Message, requestId);
            return MessageHandleResult.Success(response, true);
        }

        /// <summary>
        /// 页面字段转文本：字符串原样保存，对象/数组保存为紧凑JSON，缺失或null为null
        /// </summary>
        private static string? Text(JToken? value) =>
            value == null || value.Type == JTokenType.Null ? null
            : value.Type == JTokenType.String ? (string?)value : value.ToString(Formatting.None);
    }
}
