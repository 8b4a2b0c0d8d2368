/*
 * Wraps the service's JSON envelope: Json.NET binds code, msg and data, and IsSuccess is left out
 * of serialization and is true only for code 200.
 */
using Newtonsoft.Json;

namespace selrivia.CloudCpmputerN.Common
{
    /// <summary>
    /// 服务接口的统一返回格式
    /// </summary>
    public class ApiResponse<T>
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("msg")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public T Data { get; set; }

        /// <summary>
        /// 接口以 code 200 表示成功
        /// </summary>
        [JsonIgnore]
        public bool IsSuccess => Code == 200;
    }
}
