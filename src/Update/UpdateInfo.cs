using Newtonsoft.Json;

namespace selrivia.CloudCpmputerN.Update
{
    /// <summary>
    /// 更新信息模型
    /// </summary>
    public class UpdateInfo
    {
        /// <summary>
        /// 更新记录ID
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// 包名
        /// </summary>
        [JsonProperty("packageName")]
        public string PackageName { get; set; }

        /// <summary>
        /// 版本名
        /// </summary>
        [JsonProperty("versionName")]
        public string VersionName { get; set; }

        /// <summary>
        /// 版本号
        /// </summary>
        [JsonProperty("versionCode")]
        public int VersionCode { get; set; }

        /// <summary>
        /// 更新标题
        /// </summary>
        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>
        /// 更新描述
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// 是否强制升级
        /// </summary>
        [JsonProperty("isForceUpdate")]
        public bool IsForceUpdate { get; set; }

        /// <summary>
        /// 下载地址
        /// </summary>
        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; }

        /// <summary>
        /// MD5校验值
        /// </summary>
        [JsonProperty("md5")]
        public string Md5 { get; set; }

        /// <summary>
        /// 包大小（字节）
        /// </summary>
        [JsonProperty("packageSize")]
        public long PackageSize { get; set; }
    }

    /// <summary>
    /// 检查更新请求参数
    /// </summary>
    public class CheckUpdateRequest
    {
        /// <summary>
        /// 客户端类型
        /// </summary>
        [JsonProperty("clientType")]
        public string ClientType { get; set; } = "windows";

        /// <summary>
        /// 当前版本号
        /// </summary>
        [JsonProperty("currentVersion")]
        public string CurrentVersion { get; set; }

        /// <summary>
        /// 应用ID
        /// </summary>
        [JsonProperty("appId")]
        public string? AppId { get; set; }

        /// <summary>
        /// 设备ID
        /// </summary>
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }
    }

    /// <summary>
    /// 更新信息响应数据
    /// </summary>
    public class UpdateInfoData
    {
        /// <summary>
        /// 更新信息
        /// </summary>
        [JsonProperty("info")]
        public UpdateInfo Info { get; set; }
    }
}
