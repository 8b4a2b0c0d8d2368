/*
 * Declares the native streaming entry points as cdecl P/Invoke imports and adds two managed
 * helpers. Strings go in as ANSI LPStr. Results come back as out pointer-and-length pairs that
 * PtrToString decodes as UTF-8. Failures are described by a separate last-error call that
 * GetLastError wraps into enums and a message. The client drives these calls in order: first the
 * init call that returns the token and registers callbacks, then session, connection and query
 * calls keyed by that token, and finally the close call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using selrivia.CloudCpmputerN.Common.Log;

namespace selrivia.CloudCpmputerN.CloudSDK;

/// <summary>
/// 云流客户端SDK包装类
/// 封装 StreamCore.dll 的所有功能
/// </summary>
public static class CloudStreamSDK
{
    /// <summary>
    /// The relative path is resolved by the runtime's native library loading at the first call to
    /// any import; if the file is missing, that first call fails with DllNotFoundException.
    /// </summary>
    private const string DLL_NAME = "Steamsdk\\StreamCore.dll";

    /// <summary>
    /// Lazy, so the logger is fetched on the first PtrToString log line rather than when the class
    /// is first used by an import.
    /// </summary>
    private static readonly Lazy<ILogger?> _logger = new Lazy<ILogger?>(() =>
    {
        // The ILogger? type lets this be null, which is why every use goes through Value?.
        return selrivia.CloudCpmputerN.Common.Log.LoggerFactory.GetDefaultLogger();
    });

    // ==================== 基础功能 ====================

    /// <summary>
    /// 获取最近系统错误信息，接口测试调试使用
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern void DLGetLastError(
        out int pErrType,
        out int pErrCode,
        StringBuilder pErrMsgBuf,
        int iBufLen);

    /// <summary>
    /// 初始化客户端，获取信息（新接口)
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int InitStreamClientCore2(
        [MarshalAs(UnmanagedType.LPStr)] string pChannelCode,
        int iVersion,
        [MarshalAs(UnmanagedType.LPStr)] string pPartCode,
        [MarshalAs(UnmanagedType.LPStr)] string pAppKey,
        out IntPtr ppToken,
        out int pTokenLen,
        CommonCallback cmCallback,
        OpenUrlCallback openUrlCallback);

    /// <summary>
    /// 关闭云流客户端
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CloseStreamClientCore(
        [MarshalAs(UnmanagedType.LPStr)] string pToken);

    // ==================== 应用功能 ====================

    /// <summary>
    /// 设置会话用户信息
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SetUsrInfo(
        [MarshalAs(UnmanagedType.LPStr)] string pToken,
        [MarshalAs(UnmanagedType.LPStr)] string pAccount,
        int vip,
        [MarshalAs(UnmanagedType.LPStr)] string pEmail,
        [MarshalAs(UnmanagedType.LPStr)] string pMobile,
        [MarshalAs(UnmanagedType.LPStr)] string pUsrName,
        [MarshalAs(UnmanagedType.LPStr)] string pNickName,
        [MarshalAs(UnmanagedType.LPStr)] string pAvatar);

    /// <summary>
    /// App应用登录
    /// </summary>
    /// <param name="pToken">令牌</param>
    /// <param name="pUsrName">用户名</param>
    /// <param name="pUsrPwd">密码(选填)</param>
    /// <param name="pChannelId">渠道id(选填)</param>
    /// <param name="RegistrationId">设备id(选填)</param>
    /// <param name="pSignToken">下单时返回的sign(选填)</param>
    /// <param name="ppUsrInfo">返回账号信息JSON字符串或错误信息</param>
    /// <param name="pInfoLen">返回用户信息长度</param>
    /// <returns>0：成功登录，其他登录失败</returns>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LoginApp(
        [MarshalAs(UnmanagedType.LPStr)] string pToken,
        [MarshalAs(UnmanagedType.LPStr)] string pUsrName,
        [MarshalAs(UnmanagedType.LPStr)] string pUsrPwd,
        [MarshalAs(UnmanagedType.LPStr)] string pChannelId,
        [MarshalAs(UnmanagedType.LPStr)] string RegistrationId,
        [MarshalAs(UnmanagedType.LPStr)] string pSignToken,
        out IntPtr ppUsrInfo,
        out int pInfoLen);

    /// <summary>
    /// App 注销
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LogoutApp(
        [MarshalAs(UnmanagedType.LPStr)] string pToken);

    /// <summary>
    /// 获取产品状态信息
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int GetProductStatus(
        [MarshalAs(UnmanagedType.LPStr)] string pToken,
        out IntPtr ppStatus,
        out int pLen);

    // ==================== IDC功能（会话列表） ====================

    /// <summary>
    /// 获取产品下的会话列表
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int GetIDCList2(
        [MarshalAs(UnmanagedType.LPStr)] string pToken,
        out IntPtr ppIdcList,
        out int pLen,
        [MarshalAs(UnmanagedType.LPStr)] string pProductCode);

    /// <summary>
    /// 设置产品默认会话
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SetDefaultIdc2(
        [MarshalAs(UnmanagedType.LPStr)] string pToken,
        int idcId,
        int resId);

    /// <summary>
    /// 调度会话网速
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int IdcSpeedTest2(
        [MarshalAs(UnmanagedType.LPStr)] string pToken,
        out IntPtr ppIdcList,
        out int pLen);

    // ==================== 连接功能 ====================

    /// <summary>
    /// 设置连接参数
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SetConnectParam(
        [MarshalAs(UnmanagedType.LPStr)] string pToken,
        int iStreamProtocol = 1,
        int iFrapsLevel = 1,
        int iQualityLevel = 3,
        int iOpenHwaccel = 0,
        int isTexture = 0);

    /// <summary>
    /// 创建and连接会话一体化接口
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ConnectServer(
        [MarshalAs(UnmanagedType.LPStr)] string pToken,
        [MarshalAs(UnmanagedType.LPStr)] string pProductCode,
        ConnectingServerCallback connecting,
        [MarshalAs(UnmanagedType.LPStr)] string pGameMark,
        bool isTimeSlot);

    /// <summary>
    /// 排队状态查询
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int DeQueue(
        [MarshalAs(UnmanagedType.LPStr)] string pToken);

    /// <summary>
    /// 动态调整画质（码率）
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ChangeBitrate(
        [MarshalAs(UnmanagedType.LPStr)] string pToken,
        int iQualityLevel);

    /// <summary>
    /// 重连会话
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int RestartServer(
        [MarshalAs(UnmanagedType.LPStr)] string pToken,
        [MarshalAs(UnmanagedType.LPStr)] string pProductCode);

    /// <summary>
    /// 结束会话
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LogoutServer(
        [MarshalAs(UnmanagedType.LPStr)] string pToken,
        [MarshalAs(UnmanagedType.LPStr)] string pProductCode);

    /// <summary>
    /// 关闭当前会话连接
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CloseServer(
        [MarshalAs(UnmanagedType.LPStr)] string pToken);

    // ==================== 信息查询功能 ====================

    /// <summary>
    /// 获取会话信息
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int GetUserInfo(
        [MarshalAs(UnmanagedType.LPStr)] string pToken,
        out IntPtr ppBuf,
        out int pLen);

    /// <summary>
    /// 获取已用时间
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int GetCurrentUsed(
        [MarshalAs(UnmanagedType.LPStr)] string pToken,
        out IntPtr ppUsedInfo,
        out int pLen);

    /// <summary>
    /// 获取连接状态
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int GetConnectStatus(
        [MarshalAs(UnmanagedType.LPStr)] string pToken,
        out int pStatus,
        [MarshalAs(UnmanagedType.LPStr)] string pProductCode);

    // ==================== 辅助方法 ====================

    /// <summary>
    /// 获取最后的错误信息
    /// </summary>
    public static (ErrorType type, ErrorCode code, string message) GetLastError()
    {
        // The buffer's capacity is passed as iBufLen so the native side knows how much it may
        // write; ToString reads the text up to the terminator it wrote.
        var buffer = new StringBuilder(1024);
        DLGetLastError(out int type, out int code, buffer, buffer.Capacity);
        // The raw ints are cast to the enums unchecked, so unknown codes come back as unnamed
        // values.
        return ((ErrorType)type, (ErrorCode)code, buffer.ToString());
    }

    /// <summary>
    /// IntPtr转UTF-8字符串
    /// 支持中文等Unicode字符
    /// </summary>
    /// <param name="ptr">指向UTF-8字符串的指针</param>
    /// <param name="length">字符串长度（字节数）</param>
    /// <returns>解码后的字符串</returns>
    public static string PtrToString(IntPtr ptr, int length)
    {
        // A null pointer and a zero or negative length all return an empty string; this is what
        // the client's methods get when a native call succeeds but returns no data.
        if (ptr == IntPtr.Zero || length <= 0)
        {
            return string.Empty;
        }

        try
        {
            // 限制最大长度，防止过大内存读取
            const int maxLength = 1024 * 1024; // 1MB
            // A length of 3,000,000, for example, is clamped to 1,048,576 bytes. The string is
            // then only a prefix, and a multibyte character cut at the end decodes as U+FFFD.
            if (length > maxLength)
            {
                _logger.Value?.LogMessage(LogLevel.Warning, $"PtrToString: 长度过大 {length}，限制为 {maxLength}");
                length = maxLength;
            }

            // 尝试读取内存，如果失败会抛异常
            byte[] bytes = new byte[length];
            // Exactly length bytes are copied and decoded; a NUL inside that range stays in the
            // result, unlike OnConnectingCallback, which trims trailing NULs.
            Marshal.Copy(ptr, bytes, 0, length);
            
            // 解码为UTF-8字符串
            return Encoding.UTF8.GetString(bytes);
        }
        catch (AccessViolationException ex)
        {
            // Has its own log text; like the general catch below, it returns an empty string.
            _logger.Value?.LogMessage(LogLevel.Error, $"PtrToString内存访问违规: ptr={ptr}, length={length}, error={ex.Message}");
            return string.Empty;
        }
        catch (Exception ex)
        {
            // Every failure yields an empty string, so a caller cannot tell a failed read from
            // empty data except through the log.
            _logger.Value?.LogMessage(LogLevel.Error, $"PtrToString异常: ptr={ptr}, length={length}, error={ex.Message}");
            return string.Empty;
        }
    }
}
