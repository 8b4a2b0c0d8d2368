/*
 * Wraps a native cloud-streaming client behind async methods that return CloudSDKResult objects,
 * next to a static CloudSessionContext holding process-wide session strings that the service in
 * this file never reads or writes. InitializeAsync builds a fresh CloudStreamClient and
 * initializes it. The other SDK methods first check IsInitialized, which reads through that
 * client, and skip the native call when it is false. Every async method holds the same one-permit
 * semaphore, so calls made from different threads reach the client one at a time. Client callbacks
 * are logged and re-raised as this service's OnMessage and OnConnecting events, through handlers
 * attached in SetCloudClient.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using selrivia.CloudCpmputerN.Common.Log;

namespace selrivia.CloudCpmputerN.CloudSDK
{
    /// <summary>
    /// 云电脑会话上下文（统一的会话数据传递对象）
    /// </summary>
    public static class CloudSessionContext
    {
        /// <summary>
        /// 云电脑接口地址
        /// </summary>
        public static string? CloudUrl { get; set; }

        /// <summary>
        /// 恢复云电脑数据接口地址
        /// </summary>
        public static string? RecoverUrl { get; set; }

        /// <summary>
        /// 完整的会话数据JSON（从浏览器获取）
        /// </summary>
        public static string? SessionDataJson { get; set; }

        /// <summary>
        /// 鉴权认证数据JSON（Huawei_Auth_SDK_Param）
        /// </summary>
        public static string? AuthJson { get; set; }

        /// <summary>
        /// 恢复云电脑数据JSON（用于恢复会话）
        /// </summary>
        public static string? RecoverDataJson { get; set; }

        /// <summary>
        /// 请求ID
        /// </summary>
        public static string? RequestId { get; set; }
    }

    /// <summary>
    /// 云电脑SDK服务封装
    /// 用于在WinForms项目中包装CloudSDK的P/Invoke调用
    /// </summary>
    public class CloudSDKService : IDisposable
    {
        /// <summary>
        /// Null until InitializeAsync or SetCloudClient assigns it, and null again after Dispose;
        /// IsInitialized reports false whenever it is null.
        /// </summary>
        private CloudStreamClient? cloudClient;
        private CoreWebView2? webView;
        private readonly ILogger logger;
        /// <summary>
        /// One permit, so at most one SDK call runs at a time and the rest wait their turn. Each
        /// method releases it in finally, so a thrown exception does not leave later calls blocked.
        /// </summary>
        private readonly SemaphoreSlim sdkCallSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set by the first Dispose, which makes any later Dispose call do nothing.
        /// </summary>
        private bool isDisposed = false;

        /// <summary>
        /// SDK消息回调事件
        /// </summary>
        public event Action<MessageType, string, int, int>? OnMessage;

        /// <summary>
        /// SDK连接状态回调事件
        /// </summary>
        public event Action<ConnectionStep, string>? OnConnecting;

        /// <summary>
        /// SDK响应回调事件（用于发送消息到前端）
        /// 参数：type（消息类型）、success（是否成功）、message（消息内容）、data（附加数据）
        /// </summary>
        public event Action<string, bool, string, object?>? OnResponse;

        /// <summary>
        /// 构造函数
        /// </summary>
        public CloudSDKService(ILogger logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 是否已初始化
        /// </summary>
        public bool IsInitialized => cloudClient?.IsInitialized ?? false;

        /// <summary>
        /// 获取详细的初始化状态报告
        /// </summary>
        public object GetDetailedInitializationStatus()
        {
            // IsInitialized is read once, so Status and both token fields are picked from the same
            // answer.
            var isInit = IsInitialized;

            // When not initialized, Token is null and TokenLength is 0. The timestamp uses local
            // time, formatted when the report is built.
            return new
            {
                IsInitialized = isInit,
                Status = isInit ? "已初始化" : "未初始化",
                Token = isInit ? cloudClient?.Token : (string?)null,
                TokenLength = isInit ? cloudClient?.TokenLen : (int?)0,
                Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
        }

        /// <summary>
        /// 初始化SDK
        /// </summary>
        /// <param name="channelCode">渠道代码</param>
        /// <param name="version">版本号</param>
        /// <param name="partCode">合作方代码</param>
        /// <param name="appKey">应用密钥</param>
        /// <returns>初始化是否成功</returns>
        public async Task<bool> InitializeAsync(
            string channelCode,
            int version,
            string partCode,
            string appKey)
        {
            // The wait sits before the try, so the Release in finally only runs once the permit is
            // actually held.
            await sdkCallSemaphore.WaitAsync();
            try
            {
                logger.LogMessage("开始异步初始化SDK流程");
                
                // The new client replaces the old one through SetCloudClient, which unsubscribes
                // the old client's handlers, so only the new client stays wired to this service.
                SetCloudClient(new CloudStreamClient(null));

                // From here on, IsInitialized and every other method read this new client rather
                // than any earlier one.
                var result = cloudClient.Initialize(channelCode, version, partCode, appKey);
                
                if (result)
                {
                    logger.LogMessage("初始化SDK成功");
                }
                else
                {
                    logger.LogMessage("初始化SDK失败");
                }
                
                return result;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The caller gets false, the same answer as
                // a plain initialization failure.
                logger.LogMessage($"异步初始化SDK发生异常: {ex.Message}");
                return false;
            }
            finally
            {
                sdkCallSemaphore.Release();
            }
        }

        /// <summary>
        /// 设置WebView（用于发送消息到前端）
        /// </summary>
        public void SetWebView(CoreWebView2 webView)
        {
            this.webView = webView;
        }

        /// <summary>
        /// 设置云客户端实例（用于委托调用）
        /// </summary>
        public void SetCloudClient(CloudStreamClient client)
        {
            // The previous client loses this service's handlers and the new one gets them, so only
            // its callbacks reach the events.
            if (this.cloudClient != null)
            {
                this.cloudClient.OnMessage -= CloudClient_OnMessage;
                this.cloudClient.OnConnecting -= CloudClient_OnConnecting;
            }
            this.cloudClient = client;
            // A null client is accepted: the old client is unhooked and the service then reports
            // itself uninitialized.
            if (client != null)
            {
                client.OnMessage += CloudClient_OnMessage;
                client.OnConnecting += CloudClient_OnConnecting;
            }
        }

        /// <summary>
        /// 登录到云端
        /// </summary>
        /// <param name="userName">用户名</param>
        /// <param name="signToken">认证签名</param>
        /// <returns>登录结果（JSON字符串）</returns>
        public async Task<CloudSDKResult> LoginAsync(string userName, string signToken)
        {
            await sdkCallSemaphore.WaitAsync();
            try
            {
                logger.LogMessage($"开始登录流程 - 用户名: {userName}");

                // Fails without touching the SDK, so LoginAsync called before a successful
                // InitializeAsync just returns this failure.
                if (!IsInitialized)
                {
                    return CloudSDKResult.CreateFailure("SDK未初始化");
                }

                // The last three arguments are passed as empty strings; the raw string the SDK
                // returns becomes the result's Data unchanged.
                var result = cloudClient!.LoginApp(userName, signToken, "", "", "");

                CloudSDKResult finalResult;
                // Any non-empty return counts as a successful login; null or "" becomes a failure
                // with no data.
                if (!string.IsNullOrEmpty(result))
                {
                    finalResult = CloudSDKResult.CreateSuccess("登录成功", result);
                }
                else
                {
                    finalResult = CloudSDKResult.CreateFailure("登录失败");
                }

                logger.LogMessage($"登录流程结果: {finalResult.Success} - {finalResult.Message}");
                return finalResult;
            }
            catch (Exception ex)
            {
                logger.LogMessage($"登录流程发生异常: {ex.Message}");
                // Unlike InitializeAsync, the exception message itself becomes the failure message
                // returned to the caller.
                return CloudSDKResult.CreateFailure(ex.Message);
            }
            finally
            {
                sdkCallSemaphore.Release();
            }
        }

        /// <summary>
        /// 退出登录
        /// </summary>
        public async Task<CloudSDKResult> LogoutAsync()
        {
            await sdkCallSemaphore.WaitAsync();
            try
            {
                if (!IsInitialized)
                {
                    return CloudSDKResult.CreateFailure("SDK未初始化");
                }

                var result = cloudClient!.LogoutApp();
                // The SDK's boolean maps directly to success or failure; a successful logout
                // carries no data.
                return result ? CloudSDKResult.CreateSuccess("登出成功", null) : CloudSDKResult.CreateFailure("登出失败");
            }
            catch (Exception ex)
            {
                return CloudSDKResult.CreateFailure(ex.Message);
            }
            finally
            {
                sdkCallSemaphore.Release();
            }
        }

        /// <summary>
        /// 获取产品状态
        /// </summary>
        public async Task<CloudSDKResult> GetProductStatusAsync()
        {
            await sdkCallSemaphore.WaitAsync();
            try
            {
                if (!IsInitialized)
                {
                    return CloudSDKResult.CreateFailure("SDK未初始化");
                }

                var result = cloudClient!.GetProductStatus();
                // The SDK value is wrapped in an object with a single data property, so callers
                // read it as Data.data rather than as Data itself. GetIDCListAsync and
                // GetConnectStatusAsync do the same.
                var data = new { data = result };
                return CloudSDKResult.CreateSuccess("获取成功", data);
            }
            catch (Exception ex)
            {
                return CloudSDKResult.CreateFailure(ex.Message);
            }
            finally
            {
                sdkCallSemaphore.Release();
            }
        }

        /// <summary>
        /// 获取IDC列表
        /// </summary>
        public async Task<CloudSDKResult> GetIDCListAsync(string productCode)
        {
            await sdkCallSemaphore.WaitAsync();
            try
            {
                if (!IsInitialized)
                {
                    return CloudSDKResult.CreateFailure("SDK未初始化");
                }

                var result = cloudClient!.GetIDCList(productCode);
                var data = new { data = result };
                return CloudSDKResult.CreateSuccess("获取成功", data);
            }
            catch (Exception ex)
            {
                return CloudSDKResult.CreateFailure(ex.Message);
            }
            finally
            {
                sdkCallSemaphore.Release();
            }
        }

        /// <summary>
        /// 连接服务器
        /// </summary>
        public async Task<CloudSDKResult> ConnectServerAsync(string productCode, string gameMark, bool isTimeSlot = false)
        {
            await sdkCallSemaphore.WaitAsync();
            try
            {
                logger.LogMessage($"[ConnectServerAsync] 开始连接服务器流程 - productCode: {productCode}, gameMark: {gameMark}, isTimeSlot: {isTimeSlot}");
                
                if (!IsInitialized)
                {
                    logger.LogMessage($"[ConnectServerAsync] 警告: SDK未初始化");
                    return CloudSDKResult.CreateFailure("SDK未初始化");
                }

                if (cloudClient == null)
                {
                    logger.LogMessage($"[ConnectServerAsync] 错误: cloudClient为null");
                    return CloudSDKResult.CreateFailure("云客户端未初始化");
                }

                logger.LogMessage($"[ConnectServerAsync] SDK状态检查通过 - IsInitialized: {IsInitialized}, Token长度: {cloudClient.TokenLen}");

                logger.LogMessage($"[ConnectServerAsync] 设置连接参数");
                // The result is only logged; a false return does not stop the ConnectServer call
                // that follows.
                bool paramResult = cloudClient.SetConnectParam(1, 1, 3, 0, 0);
                logger.LogMessage($"[ConnectServerAsync] 设置连接参数结果: {paramResult}");

                logger.LogMessage($"[ConnectServerAsync] 调用ConnectServer");
                
                bool connectResult = false;
                // This inner try gives native-call failures their own messages, each with the
                // error code in eight hex digits; for example, an ErrorCode of -1 prints as
                // 0xFFFFFFFF.
                try
                {
                    connectResult = cloudClient.ConnectServer(productCode, gameMark, isTimeSlot);
                    logger.LogMessage($"[ConnectServerAsync] ConnectServerִ�н��: {connectResult}");
                }
                catch (System.Runtime.InteropServices.SEHException sehEx)
                {
                    logger.LogMessage($"[ConnectServerAsync] SDK内部SEH异常: {sehEx.Message}");
                    logger.LogMessage($"[ConnectServerAsync] 错误码: 0x{sehEx.ErrorCode:X8}");
                    return CloudSDKResult.CreateFailure($"SDK内部异常: {sehEx.Message} (错误码: 0x{sehEx.ErrorCode:X8})");
                }
                catch (System.Runtime.InteropServices.ExternalException extEx)
                {
                    logger.LogMessage($"[ConnectServerAsync] SDK外部异常: {extEx.Message}");
                    logger.LogMessage($"[ConnectServerAsync] 错误码: 0x{extEx.ErrorCode:X8}");
                    return CloudSDKResult.CreateFailure($"SDK外部异常: {extEx.Message} (错误码: 0x{extEx.ErrorCode:X8})");
                }
                catch (System.AccessViolationException avEx)
                {
                    logger.LogMessage($"[ConnectServerAsync] 访问冲突异常: {avEx.Message}");
                    return CloudSDKResult.CreateFailure($"SDK访问冲突: {avEx.Message}");
                }
                catch (System.TypeInitializationException tiEx)
                {
                    logger.LogMessage($"[ConnectServerAsync] 类型初始化异常: {tiEx.Message}");
                    logger.LogMessage($"[ConnectServerAsync] 内部异常: {tiEx.InnerException?.Message}");
                    return CloudSDKResult.CreateFailure($"SDK类型初始化失败，可能由加载问题导致: {tiEx.Message}");
                }
                catch (Exception ex)
                {
                    // 捕获其他任何异常
                    logger.LogMessage($"[ConnectServerAsync] SDK运行异常: {ex.GetType().Name} - {ex.Message}");
                    return CloudSDKResult.CreateFailure($"SDK运行异常: {ex.Message}");
                }

                CloudSDKResult finalResult;
                if (connectResult)
                {
                    finalResult = CloudSDKResult.CreateSuccess("连接服务器成功");
                }
                else
                {
                    finalResult = CloudSDKResult.CreateFailure("连接服务器失败");
                }

                logger.LogMessage($"[ConnectServerAsync] 处理结果: {finalResult.Success} - {finalResult.Message}");
                return finalResult;
            }
            catch (Exception ex)
            {
                logger.LogMessage($"[ConnectServerAsync] 异常: {ex.GetType().Name} - {ex.Message}");
                logger.LogMessage($"[ConnectServerAsync] 堆栈: {ex.StackTrace}");
                return CloudSDKResult.CreateFailure($"连接服务器过程中发生未预期异常: {ex.Message}");
            }
            finally
            {
                sdkCallSemaphore.Release();
            }
        }

        /// <summary>
        /// 断开服务器连接
        /// </summary>
        public async Task<CloudSDKResult> DisconnectServerAsync()
        {
            await sdkCallSemaphore.WaitAsync();
            try
            {
                if (!IsInitialized)
                {
                    return CloudSDKResult.CreateFailure("SDK未初始化");
                }

                // Disconnecting goes through CloseServer. Its boolean result maps to success or
                // failure with no data.
                var result = cloudClient!.CloseServer();
                return result ? CloudSDKResult.CreateSuccess("断开连接成功", null) : CloudSDKResult.CreateFailure("断开连接失败");
            }
            catch (Exception ex)
            {
                return CloudSDKResult.CreateFailure(ex.Message);
            }
            finally
            {
                sdkCallSemaphore.Release();
            }
        }

        /// <summary>
        /// 获取连接状态
        /// </summary>
        public async Task<CloudSDKResult> GetConnectStatusAsync(string productCode)
        {
            await sdkCallSemaphore.WaitAsync();
            try
            {
                if (!IsInitialized)
                {
                    return CloudSDKResult.CreateFailure("SDK未初始化");
                }

                var result = cloudClient!.GetConnectStatus(productCode);
                var data = new { data = result };
                return CloudSDKResult.CreateSuccess("获取成功", data);
            }
            catch (Exception ex)
            {
                return CloudSDKResult.CreateFailure(ex.Message);
            }
            finally
            {
                sdkCallSemaphore.Release();
            }
        }

        /// <summary>
        /// 设置用户信息
        /// </summary>
        public void SetUserInfo(string account)
        {
            // When the SDK is not initialized this returns without any error or result. It also
            // runs outside the semaphore, unlike the async methods.
            if (IsInitialized)
            {
                cloudClient!.SetUserInfo(account, 0, "", "", "", "", "");
            }
        }

        // ==================== SDK 回调事件处理 ====================

        private void CloudClient_OnMessage(MessageType msgType, string message, int rdata1, int rdata2)
        {
            // Logged before it is re-raised, so every client message reaches the log even when
            // nothing subscribes to OnMessage.
            logger.LogMessage($"SDK消息: {msgType} - {message}");
            OnMessage?.Invoke(msgType, message, rdata1, rdata2);
        }

        private void CloudClient_OnConnecting(ConnectionStep step, string message)
        {
            // Connection steps are logged the same way before they go out through OnConnecting.
            logger.LogMessage($"连接状态: {step} - {message}");
            OnConnecting?.Invoke(step, message);
        }

        // ==================== IDisposable 实现 ====================

        public void Dispose()
        {
            // Both release steps live in Dispose(bool); SuppressFinalize is called after it.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing only unhooks the client's events and drops the reference; nothing here
        /// disposes the client or the semaphore. When disposing is false, the only step is setting
        /// the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    if (cloudClient != null)
                    {
                        cloudClient.OnMessage -= CloudClient_OnMessage;
                        cloudClient.OnConnecting -= CloudClient_OnConnecting;
                        // After this, IsInitialized is false, so any later SDK method returns the
                        // "not initialized" failure.
                        cloudClient = null;
                    }
                }

                isDisposed = true;
            }
        }
    }

    /// <summary>
    /// CloudSDK操作结果类
    /// </summary>
    public class CloudSDKResult
    {
        /// <summary>
        /// 操作是否成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 结果消息
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// 结果数据（可选）
        /// </summary>
        public object? Data { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public CloudSDKResult(bool success, string message, object? data = null)
        {
            Success = success;
            Message = message;
            Data = data;
        }

        /// <summary>
        /// 创建成功结果
        /// </summary>
        public static CloudSDKResult CreateSuccess(string message, object? data = null)
        {
            // Data is optional, so a success may carry no payload, as logout and disconnect do.
            return new CloudSDKResult(true, message, data);
        }

        /// <summary>
        /// 创建失败结果
        /// </summary>
        public static CloudSDKResult CreateFailure(string message)
        {
            // A failure never carries data; Message is the only detail it passes to the caller.
            return new CloudSDKResult(false, message, null);
        }
    }
}
