/*
 * Wraps a native cloud streaming library in an instance that owns the session token the library
 * hands back. Initialize must succeed first: it registers the message and URL callbacks and stores
 * the token, and every later call passes that token to the native side. Until then, most methods
 * throw InvalidOperationException, while LogoutApp and CloseServer return false. A native result
 * of zero counts as success. On failure, string-returning methods read the library's last error
 * and throw, and bool-returning ones return false. Native callbacks are raised as OnMessage and
 * OnConnecting events, and Dispose logs out, closes the core and resets all state.
 */
using System;
using selrivia.CloudCpmputerN.Common.Log;
using System.Diagnostics;

namespace selrivia.CloudCpmputerN.CloudSDK;

/// <summary>
/// 云流客户端SDK封装类
/// 提供完整的云流连接功能，包括连接管理、用户认证、流控制等
/// </summary>
public class CloudStreamClient : IDisposable
{
    /// <summary>
    /// Decoded from the pointer Initialize receives; passed as the first argument of every native
    /// call and set to null by Dispose.
    /// </summary>
    private string? _token;
    /// <summary>
    /// Byte length reported by the native side together with the token; kept as reported, not
    /// recomputed from the decoded string.
    /// </summary>
    private int _tokenLen;
    private bool _isInitialized;
    /// <summary>
    /// Set only by a successful LoginApp and cleared by LogoutApp or Dispose; Dispose reads it to
    /// decide whether to log out before closing the core.
    /// </summary>
    private bool _isLoggedIn;
    /// <summary>
    /// Marked volatile because OnConnectingCallback reads it on the thread the native library calls
    /// back on, while Dispose writes it under the lock.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Only Dispose takes this lock; the other methods run unsynchronized.
    /// </summary>
    private readonly object _lockObject = new object();
    private readonly ILogger? _logger;

    // 事件委托
    public event Action<MessageType, string, int, int>? OnMessage;
    /// <summary>
    /// Raised from OnConnectingCallback for every connection step, Confirm included, with the
    /// decoded step message.
    /// </summary>
    public event Action<ConnectionStep, string>? OnConnecting;

    // 回调委托引用（防止GC）
    private CommonCallback? _commonCallbackRef;
    /// <summary>
    /// Delegates handed to native code are kept in fields so the garbage collector cannot reclaim
    /// them while the library may still call through its stored function pointers.
    /// </summary>
    private OpenUrlCallback? _openUrlCallbackRef;
    private ConnectingServerCallback? _connectingCallbackRef;

    /// <summary>
    /// 是否已初始化
    /// </summary>
    public bool IsInitialized => _isInitialized;

    /// <summary>
    /// 是否已登录
    /// </summary>
    public bool IsLoggedIn => _isLoggedIn;

    /// <summary>
    /// 当前Token
    /// </summary>
    public string? Token => _token;

    /// <summary>
    /// Token长度
    /// </summary>
    public int TokenLen => _tokenLen;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="logger">日志接口</param>
    public CloudStreamClient(ILogger? logger = null)
    {
        // A null argument is replaced by the factory logger.
        _logger = logger ?? LoggerFactory.CreateLogger();
    }

    /// <summary>
    /// 初始化SDK
    /// </summary>
    /// <param name="channelCode">渠道编号</param>
    /// <param name="version">版本号</param>
    /// <param name="partCode">分区Code</param>
    /// <param name="appKey">应用密钥</param>
    /// <returns>成功返回true，失败抛出异常</returns>
    public bool Initialize(string channelCode, int version, string partCode, string appKey)
    {
        // A repeat call after success returns true without registering callbacks again or fetching
        // a new token, so any differing arguments are ignored.
        if (_isInitialized)
        {
            return true;
        }

        try
        {
            // 创建回调委托（保持引用防止GC）
            _commonCallbackRef = OnCommonCallback;
            _openUrlCallbackRef = OnOpenUrlCallback;

            // The callbacks are passed from the fields, so the very delegate objects given to
            // native code stay reachable through this instance after the call returns.
            int result = CloudStreamSDK.InitStreamClientCore2(
                channelCode, version, partCode, appKey,
                out nint pToken, out int pTokenLen,
                _commonCallbackRef, _openUrlCallbackRef);

            // Success needs both a zero result and a non-null token pointer; a zero result with a
            // null pointer falls through to the error path.
            if (result == 0 && pToken != IntPtr.Zero)
            {
                _token = CloudStreamSDK.PtrToString(pToken, pTokenLen);
                _tokenLen = pTokenLen;
                _isInitialized = true;
                return true;
            }

            // 获取错误信息
            var (errType, errCode, errMsg) = CloudStreamSDK.GetLastError();
            // This exception is caught just below and wrapped again, so callers get an outer
            // exception whose InnerException carries the native error type, code and text.
            throw new Exception($"初始化失败: {errType} - {errCode} - {errMsg}");
        }
        catch (Exception ex)
        {
            throw new Exception($"初始化SDK时发生异常: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 设置用户信息
    /// </summary>
    public bool SetUserInfo(string account, int vip = 0, string email = "", string mobile = "",
        string userName = "", string nickName = "", string avatar = "")
    {
        if (!_isInitialized)
        {
            throw new InvalidOperationException("SDK未初始化");
        }

        // The token is non-null here because _isInitialized is only ever true together with a
        // stored token; Dispose clears both.
        int result = CloudStreamSDK.SetUsrInfo(_token!, account, vip, email, mobile, userName, nickName, avatar);
        // Failure comes back only as false; the native last error is not read.
        return result == 0;
    }

    /// <summary>
    /// 应用登录
    /// </summary>
    /// <param name="userName">用户名</param>
    /// <param name="password">密码（选填）</param>
    /// <param name="channelId">渠道ID（选填）</param>
    /// <param name="registrationId">设备ID（选填）</param>
    /// <param name="signToken">下单返回的sign（选填）</param>
    /// <returns>返回账号信息JSON字符串，登录失败时抛出异常</returns>
    public string LoginApp(string userName, string password = "", string channelId = "",
        string registrationId = "", string signToken = "")
    {
        if (!_isInitialized)
        {
            throw new InvalidOperationException("SDK未初始化");
        }

        int result = CloudStreamSDK.LoginApp(_token!, userName, password, channelId,
            registrationId, signToken, out nint pUsrInfo, out int pInfoLen);

        // On success the info pointer is decoded with the reported byte length; a null pointer or
        // zero length gives an empty string rather than an exception.
        if (result == 0)
        {
            _isLoggedIn = true;
            return CloudStreamSDK.PtrToString(pUsrInfo, pInfoLen);
        }

        var (errType, errCode, errMsg) = CloudStreamSDK.GetLastError();
        throw new Exception($"登录失败: {errType} - {errCode} - {errMsg}");
    }

    /// <summary>
    /// 应用注销
    /// </summary>
    public bool LogoutApp()
    {
        // Returns false instead of throwing when uninitialized; Dispose only calls this while
        // still initialized, so the check passes there.
        if (!_isInitialized)
        {
            return false;
        }

        int result = CloudStreamSDK.LogoutApp(_token!);
        if (result == 0)
        {
            // Login state changes only on a zero result; a failed logout leaves IsLoggedIn true.
            _isLoggedIn = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// 获取产品状态
    /// </summary>
    /// <returns>返回产品状态JSON字符串，调用失败时抛出异常</returns>
    public string GetProductStatus()
    {
        if (!_isInitialized)
        {
            throw new InvalidOperationException("SDK未初始化");
        }

        int result = CloudStreamSDK.GetProductStatus(_token!, out nint pStatus, out int pLen);
        if (result == 0)
        {
            return CloudStreamSDK.PtrToString(pStatus, pLen);
        }

        var (errType, errCode, errMsg) = CloudStreamSDK.GetLastError();
        throw new Exception($"获取产品状态失败: {errType} - {errCode} - {errMsg}");
    }

    /// <summary>
    /// 获取会话列表（类似大区节点选择）
    /// </summary>
    /// <param name="productCode">产品Code</param>
    /// <returns>会话列表JSON</returns>
    public string GetIDCList(string productCode)
    {
        if (!_isInitialized)
        {
            throw new InvalidOperationException("SDK未初始化");
        }

        // The native argument order puts the out pointer and length before productCode.
        int result = CloudStreamSDK.GetIDCList2(_token!, out nint pIdcList, out int pLen, productCode);
        if (result == 0)
        {
            return CloudStreamSDK.PtrToString(pIdcList, pLen);
        }

        var (errType, errCode, errMsg) = CloudStreamSDK.GetLastError();
        throw new Exception($"获取IDC列表失败: {errType} - {errCode} - {errMsg}");
    }

    /// <summary>
    /// 设置连接参数
    /// </summary>
    /// <param name="streamProtocol">流协议：1-udp 2-tcp</param>
    /// <param name="frapsLevel">FRAPS帧率限制：1-8帧 2-15帧 3-25帧 4-30帧 5-60帧 6-90帧 7-120帧</param>
    /// <param name="qualityLevel">画质：1-2Mbps 2-4Mbps 3-6Mbps</param>
    /// <param name="openHwaccel">硬件解码：0-关闭 1-打开</param>
    /// <param name="isTexture">渲染模式EXE：0-原模式 1-tex模式</param>
    public bool SetConnectParam(int streamProtocol = 1, int frapsLevel = 1,
        int qualityLevel = 3, int openHwaccel = 0, int isTexture = 0)
    {
        if (!_isInitialized)
        {
            throw new InvalidOperationException("SDK未初始化");
        }

        // Values are forwarded unchecked; a level the library rejects shows up only as a false
        // return.
        int result = CloudStreamSDK.SetConnectParam(_token!, streamProtocol, frapsLevel,
            qualityLevel, openHwaccel, isTexture);
        return result == 0;
    }

    /// <summary>
    /// 连接服务器
    /// </summary>
    /// <param name="productCode">产品Code</param>
    /// <param name="gameMark">游戏标识（选填）</param>
    /// <param name="isTimeSlot">True，期间最后一次使用的节点……Flase，期间里面最好线路最全的一个节点</param>
    /// <returns>成功返回true</returns>
    public bool ConnectServer(string productCode, string gameMark = "", bool isTimeSlot = false)
    {
        if (!_isInitialized)
        {
            _logger?.LogMessage(LogLevel.Error, "[ConnectServer] SDK未初始化");
            throw new InvalidOperationException("SDK未初始化");
        }

        // Because Dispose also clears _isInitialized, a disposed client normally fails the first
        // check and gets InvalidOperationException before reaching this one.
        if (_disposed)
        {
            _logger?.LogMessage(LogLevel.Error, "[ConnectServer] 对象已释放");
            throw new ObjectDisposedException(nameof(CloudStreamClient));
        }

        if (string.IsNullOrEmpty(productCode))
        {
            _logger?.LogMessage(LogLevel.Error, "[ConnectServer] 产品代码为空");
            throw new ArgumentException("产品代码不能为空", nameof(productCode));
        }

        if (string.IsNullOrEmpty(_token))
        {
            _logger?.LogMessage(LogLevel.Error, "[ConnectServer] Token无效");
            throw new InvalidOperationException("Token无效，请重新初始化SDK");
        }

        // A null gameMark becomes empty, so the LPStr marshaller passes an empty string instead of
        // a null pointer.
        gameMark ??= "";

        try
        {
            // The token is masked in the log line; the other arguments are written as given.
            _logger?.LogMessage(LogLevel.Debug,
                $"[ConnectServer] 调用SDK ConnectServer方法。_token：***,productCode:{productCode},gameMark:{gameMark},isTimeSlot:{isTimeSlot}");

            // 创建回调委托（保持引用防止GC）
            _connectingCallbackRef = OnConnectingCallback;

            // 调用SDK方法
            int result = CloudStreamSDK.ConnectServer(_token, productCode, _connectingCallbackRef, gameMark, isTimeSlot);

            // A nonzero code is logged and returned as false; unlike Initialize, the native last
            // error is not fetched here.
            bool success = result == 0;

            if (!success)
            {
                _logger?.LogMessage(LogLevel.Warning, $"[ConnectServer] 连接服务器失败，返回码: {result}");
            }
            else
            {
                _logger?.LogMessage(LogLevel.Info, "[ConnectServer] 连接服务器成功");
            }

            return success;
        }
        catch (System.Runtime.InteropServices.SEHException sehEx)
        {
            // SEHException derives from ExternalException, so its catch has to come first to be
            // reached. Each catch logs, then rethrows a plain Exception with the original as
            // InnerException.
            _logger?.LogMessage(LogLevel.Error, $"[ConnectServer] SDK内部SEH异常: {sehEx.Message}");
            _logger?.LogMessage(LogLevel.Error, $"[ConnectServer] 错误代码: 0x{sehEx.ErrorCode:X8}");
            throw new Exception($"SDK内部异常: {sehEx.Message} (错误代码: 0x{sehEx.ErrorCode:X8})", sehEx);
        }
        catch (System.Runtime.InteropServices.ExternalException extEx)
        {
            _logger?.LogMessage(LogLevel.Error, $"[ConnectServer] SDK外部异常: {extEx.Message}");
            _logger?.LogMessage(LogLevel.Error, $"[ConnectServer] 错误代码: 0x{extEx.ErrorCode:X8}");
            throw new Exception($"SDK外部异常: {extEx.Message} (错误代码: 0x{extEx.ErrorCode:X8})", extEx);
        }
        catch (AccessViolationException avEx)
        {
            _logger?.LogMessage(LogLevel.Error, $"[ConnectServer] 访问冲突异常: {avEx.Message}");
            throw new Exception($"SDK访问冲突: {avEx.Message}", avEx);
        }
        catch (TypeInitializationException tiEx)
        {
            _logger?.LogMessage(LogLevel.Error, $"[ConnectServer] 类型初始化异常: {tiEx.Message}");
            _logger?.LogMessage(LogLevel.Error, $"[ConnectServer] 内部异常: {tiEx.InnerException?.Message}");
            throw new Exception($"SDK类型初始化失败，可能是显卡驱动问题: {tiEx.Message}", tiEx);
        }
        catch (Exception ex)
        {
            // Any other exception type is logged with its type name and stack trace before being
            // wrapped.
            _logger?.LogMessage(LogLevel.Error, $"[ConnectServer] 连接服务器异常: {ex.GetType().Name} - {ex.Message}");
            _logger?.LogMessage(LogLevel.Error, $"[ConnectServer] 堆栈跟踪: {ex.StackTrace}");
            throw new Exception($"调用ConnectServer时发生异常: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 获取连接状态
    /// </summary>
    /// <param name="productCode">产品Code</param>
    /// <returns>状态值</returns>
    public int GetConnectStatus(string productCode)
    {
        if (!_isInitialized)
        {
            throw new InvalidOperationException("SDK未初始化");
        }

        // pStatus is returned only when the call reports zero; otherwise the last error is thrown.
        int result = CloudStreamSDK.GetConnectStatus(_token!, out int pStatus, productCode);
        if (result == 0)
        {
            return pStatus;
        }

        var (errType, errCode, errMsg) = CloudStreamSDK.GetLastError();
        throw new Exception($"获取连接状态失败: {errType} - {errCode} - {errMsg}");
    }

    /// <summary>
    /// 关闭服务器连接
    /// </summary>
    public bool CloseServer()
    {
        if (!_isInitialized)
        {
            return false;
        }

        // Nonzero native results become false, with no error details read.
        int result = CloudStreamSDK.CloseServer(_token!);
        return result == 0;
    }

    // ==================== 回调处理 ====================

    private int OnCommonCallback(int msgType, IntPtr pMsg, int iLen, int rdata1, int rdata2)
    {
        // Any exception, including one thrown by an OnMessage handler, is swallowed and reported
        // to native code as -1, so no managed exception propagates into the library.
        try
        {
            string message = CloudStreamSDK.PtrToString(pMsg, iLen);
            // The raw type is cast to MessageType without a range check, so unknown values reach
            // handlers as unnamed enum values.
            OnMessage?.Invoke((MessageType)msgType, message, rdata1, rdata2);
            return 0;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// The URL comes from native code. Only absolute http or https addresses reach the shell, so
    /// other schemes are never launched by file association. A failure to start the browser is
    /// logged, never thrown back into the native caller.
    /// </summary>
    private void OnOpenUrlCallback(string url)
    {
        // 使用默认浏览器打开URL（仅支持http/https地址）
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            _logger?.LogMessage(LogLevel.Warning, $"[OnOpenUrlCallback] 不支持的URL: {url}");
            return;
        }

        // AbsoluteUri launches the parsed, normalized form rather than the raw input;
        // UseShellExecute lets the operating system pick the default handler for the scheme.
        var processInfo = new ProcessStartInfo
        {
            FileName = uri.AbsoluteUri,
            UseShellExecute = true
        };
        try
        {
            Process.Start(processInfo);
        }
        catch (Exception ex)
        {
            _logger?.LogMessage(LogLevel.Error, $"[OnOpenUrlCallback] 打开URL失败: {url} - {ex.Message}");
        }
    }

    /// <summary>
    /// Returns 0 after handling any step, and -1 when disposed, when the length is negative, or on
    /// an unexpected exception.
    /// </summary>
    private int OnConnectingCallback(int iStep, IntPtr pMsgBuf, int iLen)
    {
        try
        {
            // 添加调试日志
            _logger?.LogMessage(LogLevel.Debug, $"[OnConnectingCallback] iStep: {iStep}, pMsgBuf: {pMsgBuf}, iLen: {iLen}");

            // 检查对象是否已释放
            if (_disposed)
            {
                _logger?.LogMessage(LogLevel.Warning, "[OnConnectingCallback] 对象已释放");
                return -1;
            }

            // 验证长度参数
            if (iLen < 0)
            {
                _logger?.LogMessage(LogLevel.Warning, $"[OnConnectingCallback] 无效的长度参数: {iLen}");
                return -1;
            }

            string message = string.Empty;

            // 安全地处理字符串
            if (pMsgBuf != IntPtr.Zero && iLen > 0)
            {
                try
                {
                    // Copies exactly iLen bytes and trims trailing NULs, so a 6-byte buffer
                    // holding "hello" plus its terminator yields "hello".
                    byte[] bytes = new byte[iLen];
                    System.Runtime.InteropServices.Marshal.Copy(pMsgBuf, bytes, 0, iLen);
                    message = System.Text.Encoding.UTF8.GetString(bytes).TrimEnd('\0');
                }
                catch (Exception ex)
                {
                    _logger?.LogMessage(LogLevel.Error, $"[OnConnectingCallback] 字符串转换失败: {ex.Message}");
                    message = string.Empty;
                }
            }

            _logger?.LogMessage(LogLevel.Info, $"[OnConnectingCallback] 连接步骤: {iStep}, 消息: {message}");

            // 特殊处理Confirm步骤，确保总是返回0（确认继续）
            if (iStep == (int)selrivia.CloudCpmputerN.CloudSDK.ConnectionStep.Confirm)
            {
                _logger?.LogMessage(LogLevel.Info, "[OnConnectingCallback] 收到Confirm消息，自动确认继续连接");

                // 触发事件通知上层应用（可选）
                try
                {
                    // Handler exceptions are caught here, so a failing subscriber still lets 0 be
                    // returned for the step.
                    OnConnecting?.Invoke((ConnectionStep)iStep, message);
                }
                catch (Exception ex)
                {
                    _logger?.LogMessage(LogLevel.Error, $"[OnConnectingCallback] 事件触发异常: {ex.Message}");
                }

                _logger?.LogMessage(LogLevel.Info, "[OnConnectingCallback] Confirm步骤处理完成，返回0（确认继续）");
                return 0; // 返回0表示确认继续
            }

            // 对于其他步骤，也触发事件并返回0
            try
            {
                OnConnecting?.Invoke((ConnectionStep)iStep, message);
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(LogLevel.Error, $"[OnConnectingCallback] 事件触发异常: {ex.Message}");
            }

            _logger?.LogMessage(LogLevel.Info, $"[OnConnectingCallback] 步骤 {iStep} 处理完成，返回0");
            return 0;
        }
        catch (Exception ex)
        {
            _logger?.LogMessage(LogLevel.Error, $"[OnConnectingCallback] 异常: {ex.Message}");
            return -1;
        }
    }

    // ==================== 资源释放 ====================

    ~CloudStreamClient()
    {
        // With disposing false, event subscribers are left in place, but the native logout and
        // core close still run.
        Dispose(false);
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        // Explicit disposal already did the teardown, so the finalizer is suppressed.
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The lock and the _disposed check together let repeated or concurrent Dispose calls run
        // the teardown only once.
        lock (_lockObject)
        {
            if (_disposed)
                return;

            _logger?.LogMessage(LogLevel.Info, $"[CloudStreamClient] 开始释放资源 - disposing: {disposing}");

            if (_isInitialized)
            {
                try
                {
                    // 注销登录
                    if (_isLoggedIn)
                    {
                        _logger?.LogMessage(LogLevel.Info, "[CloudStreamClient] 注销应用");
                        // LogoutApp's own initialization check passes, because the flags are
                        // cleared only after these native calls.
                        LogoutApp();
                    }

                    // 关闭SDK核心
                    _logger?.LogMessage(LogLevel.Info, "[CloudStreamClient] 关闭SDK核心");
                    // The core is closed whether or not logout succeeded; exceptions from either
                    // call are logged and do not stop the state reset below.
                    CloudStreamSDK.CloseStreamClientCore(_token!);
                }
                catch (Exception ex)
                {
                    _logger?.LogMessage(LogLevel.Error, $"[CloudStreamClient] 释放资源时异常: {ex.Message}");
                }
            }

            // The state is reset even if the native teardown threw; after this point most public
            // methods throw InvalidOperationException.
            _disposed = true;
            _isInitialized = false;
            _isLoggedIn = false;
            _token = null;
            _tokenLen = 0;

            // 清理事件订阅
            if (disposing)
            {
                // Subscribers are dropped only on explicit Dispose; the finalizer path leaves the
                // event fields untouched.
                OnMessage = null;
                OnConnecting = null;
            }

            _logger?.LogMessage(LogLevel.Info, "[CloudStreamClient] 资源释放完成");
        }
    }
}
