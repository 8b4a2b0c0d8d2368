namespace selrivia.CloudCpmputerN.Common.Log
{
    /// <summary>
    /// 日志级别枚举
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// 调试信息 - 用于开发和调试阶段
        /// </summary>
        Debug = 0,

        /// <summary>
        /// 一般信息 - 记录程序正常运行状态
        /// </summary>
        Info = 1,

        /// <summary>
        /// 警告信息 - 记录潜在问题但不影响程序运行
        /// </summary>
        Warning = 2,

        /// <summary>
        /// 错误信息 - 记录程序错误但可以继续运行
        /// </summary>
        Error = 3,

        /// <summary>
        /// 致命错误 - 记录严重错误可能导致程序停止
        /// </summary>
        Fatal = 4
    }
}
