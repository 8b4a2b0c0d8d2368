using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace selrivia.CloudCpmputerN.CloudSDK
{
    // ==================== Delegate 枚举定义 ====================

    /// <summary>
    /// 连接流程信息枚举
    /// </summary>
    public enum ConnectionStep
    {
        /// <summary>限制连接(0 拒绝，1允许)</summary>
        Restrict = 1,
        /// <summary>获取资源成功</summary>
        HaveResource = 2,
        /// <summary>排队中(此时获取当前用户的实时位置)</summary>
        GotoQueue = 3,
        /// <summary>排队消息更新</summary>
        Information = 4,
        /// <summary>出现错误</summary>
        Error = 5,
        /// <summary>进入排队</summary>
        InQueue = 6,
        /// <summary>成功进入排队</summary>
        InQueueSuccess = 7,
        /// <summary>离开队列</summary>
        OutQueue = 8,
        /// <summary>成功离开队列</summary>
        OutQueueSuccess = 9,
        /// <summary>android 连接确认</summary>
        Confirm = 10,
        /// <summary>获取当前用户的排队情况(排在第几个)</summary>
        GetQueue = 11,
        /// <summary>速度测试</summary>
        SpeedTest = 12,
        /// <summary>充值提示</summary>
        Charge = 13,
        /// <summary>进入阶段测试，带宽过低</summary>
        BadResource = 14,
        /// <summary>阶段测试结束，网络质量较差但可以用</summary>
        BadNetwork = 15,
        /// <summary>即时连接模式</summary>
        SyncMode = 16,
        /// <summary>多联网模式</summary>
        MultiUse = 17,
        /// <summary>连接时长限制</summary>
        TimeSlot = 18,
        /// <summary>切换时长，快到时长了提示用户进行切换</summary>
        SwitchTimeSlot = 19,
        /// <summary>连接成功</summary>
        Success = 20,
        /// <summary>当前网络最差，但能用</summary>
        NetworkWorse = 21,
        /// <summary>启动游戏时选择的线路id</summary>
        IdcId = 22,
        /// <summary>连接时的网络质量</summary>
        SpeedResult = 23
    }

    /// <summary>
    /// SDK错误码枚举
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>成功</summary>
        Success = 0,
        /// <summary>无效token</summary>
        InvalidToken = 4097,
        /// <summary>登录失败</summary>
        LoginFailed = 4098,
        /// <summary>获取用户信息失败</summary>
        UserInfoFailed = 4099,
        /// <summary>挑线失败</summary>
        AllocFailed = 4100,
        /// <summary>获取推荐线路失败</summary>
        OftenListFailed = 4101,
        /// <summary>获取推荐线路列表详情失败</summary>
        DetailsFailed = 4102,
        /// <summary>获取banner消息失败</summary>
        BannersFailed = 4103,
        /// <summary>获取加速模式失败</summary>
        SpeedModeFailed = 4104,
        /// <summary>获取线路列表失败</summary>
        ListIdcFailed = 4105,
        /// <summary>切换地域失败</summary>
        SwitchIntlFailed = 4112,
        /// <summary>速度测试超时</summary>
        SpeedTestTimeout = 4113,
        /// <summary>服务器数据为空</summary>
        ServerDataError = 4114,
        /// <summary>无效额度</summary>
        AnliangInvalid = 4115,
        /// <summary>确认连接失败</summary>
        ConfirmConnectFailed = 4116,
        /// <summary>获取当前连接用户信息失败</summary>
        CurrentUsedFailed = 4117,
        /// <summary>设置关闭时间失败</summary>
        SetCloseTimeFailed = 4118,
        /// <summary>重启失败</summary>
        RestartFailed = 4119,
        /// <summary>下线失败</summary>
        LogoutFailed = 4120,
        /// <summary>设置角色信息出错</summary>
        SetInfoFailed = 4121,
        /// <summary>参数错误</summary>
        ParamInvalid = 4128,
        /// <summary>需要短信验证登录</summary>
        RequestSms = 4129
    }

    /// <summary>
    /// 错误类型枚举
    /// </summary>
    public enum ErrorType
    {
        /// <summary>成功</summary>
        Success = 0,
        /// <summary>服务器错误</summary>
        Server = 1,
        /// <summary>http错误</summary>
        Http = 2,
        /// <summary>文件错误</summary>
        File = 3,
        /// <summary>token错误</summary>
        Token = 4,
        /// <summary>系统错误</summary>
        System = 5
    }

    /// <summary>
    /// 消息类型枚举
    /// </summary>
    public enum MessageType
    {
        /// <summary>显示码率</summary>
        Bitrate = 1,
        /// <summary>显示帧率</summary>
        Fps = 2,
        /// <summary>帧率</summary>
        FpsValue = 3,
        /// <summary>显示延时</summary>
        Delay = 4,
        /// <summary>显示网速</summary>
        NetFlow = 5,
        /// <summary>显示消息</summary>
        ImmMsgTip = 6,
        /// <summary>消息框</summary>
        ImmMsgBox = 7,
        /// <summary>刷新排队信息</summary>
        QueUpdate = 8,
        /// <summary>排队支持向上支付</summary>
        QueSuccess = 9,
        /// <summary>重启</summary>
        Restart = 10,
        /// <summary>其它终端登录</summary>
        Logout = 11,
        /// <summary>切换时长</summary>
        SwitchTimeSlot = 12,
        /// <summary>重置服务器</summary>
        ResetServer = 13,
        /// <summary>心跳</summary>
        Heart = 14,
        /// <summary>是否是2.5D或3D</summary>
        Mode23D = 15,
        /// <summary>挂起</summary>
        Suspend = 16,
        /// <summary>重连中</summary>
        Reconnecting = 17,
        /// <summary>扣减剩余时长确认弹窗消息</summary>
        DecutCharge = 18,
        /// <summary>服务器原无效</summary>
        ServerInvalid = 19,
        /// <summary>服务器串流数据就绪</summary>
        ServerReady = 20,
        /// <summary>连接异常</summary>
        ConnectFail = 21,
        /// <summary>顶号</summary>
        LoginInvalid = 22
    }

    // ==================== Delegate 委托类型定义 ====================

    /// <summary>
    /// 通用回调委托 - 用于各种信息反馈
    /// </summary>
    /// <param name="msgType">消息类型</param>
    /// <param name="pMsg">消息指针</param>
    /// <param name="iLen">消息长度</param>
    /// <param name="rdata1">预留字段1</param>
    /// <param name="rdata2">预留字段2</param>
    /// <returns>返回值</returns>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int CommonCallback(int msgType, IntPtr pMsg, int iLen, int rdata1, int rdata2);

    /// <summary>
    /// 连接服务器回调委托 - 连接过程信息
    /// </summary>
    /// <param name="iStep">连接步骤</param>
    /// <param name="pMsgBuf">消息指针</param>
    /// <param name="iLen">消息长度</param>
    /// <returns>返回值</returns>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int ConnectingServerCallback(int iStep, IntPtr pMsgBuf, int iLen);

    /// <summary>
    /// 打开URL回调委托 - 当SDK需要打开外部URL时触发
    /// </summary>
    /// <param name="url">要打开的URL</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OpenUrlCallback(string url);
}
