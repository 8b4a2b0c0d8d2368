namespace selrivia.CloudCpmputerN.Services
{
    /// <summary>
    /// URL 监控规则定义
    /// </summary>
    public class UrlMonitorRule
    {
        /// <summary>
        /// 规则ID（唯一）
        /// </summary>
        public string Id { get; set; } = null!;

        /// <summary>
        /// 进行匹配的模式字符串
        /// </summary>
        public string Pattern { get; set; } = null!;

        /// <summary>
        /// 匹配类型（包含/全匹配）
        /// </summary>
        public MatchType MatchType { get; set; }

        /// <summary>
        /// 内置动作标识（例如：connected / away / cancel / exit / none）
        /// </summary>
        public string BuiltInAction { get; set; } = null!;

        /// <summary>
        /// 自定义回调标记（由 WebForm 层进行绑定，服务仅进行路由）
        /// </summary>
        public object? CustomData { get; set; }
    }
}
