/*
 * Starts and destroys a remote computer session by posting JSON to the start and destroy URLs from
 * the SDK config, through one HTTP client per service instance. Each call parses the auth JSON,
 * sets X-Token and X-Uid headers on that shared client, logs the URL and uid with the token
 * masked, then posts the data. Dispose releases the client.
 */
using selrivia.CloudCpmputerN.Common;
using selrivia.CloudCpmputerN.Common.Log;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace selrivia.CloudCpmputerN.CloudSDK {
    /// <summary>
    /// 计算机会话服务
    /// </summary>
    public class ComputerSessionService : IDisposable {
        /// <summary>
        /// Created once in the constructor and used by both calls, so headers are set on it per
        /// call.
        /// </summary>
        private readonly HttpClientService _http;
        private readonly ILogger _logger;

        /// <summary>
        /// 初始化计算机会话服务
        /// </summary>
        /// <param name="logger">日志记录器实例，如果不提供则创建默认实例</param>
        public ComputerSessionService(ILogger logger = null) {
            _logger = logger ?? LoggerFactory.CreateLogger();
            _http = new HttpClientService(_logger, 30);
            _http.SetTimeout(30);
        }

        /// <summary>
        /// 启动计算机
        /// </summary>
        public async Task<HttpResponseResult<ApiResponse<object>>> StartSessionAsync(string auth, object data = null) {
            string url = AppConfigManager.Instance.GetSdkConfig().SessionStart;
            // auth must be JSON text with token and uid, e.g. {"token":"t","uid":"7"} gives X-Uid
            // 7; malformed JSON throws before any header is added.
            dynamic auth_D = JsonConvert.DeserializeObject(auth);
            // 添加认证头
            _http.AddHeader("X-Token", (string)auth_D.token);
            _http.AddHeader("X-Uid", (string)auth_D.uid);
            _logger?.LogMessage($"调用接口: {url},token:***,uid:{auth_D.uid}");
            return await _http.PostJsonAsync<ApiResponse<object>>(url, data: data);
        }
        /// <summary>
        /// 关闭计算机
        /// </summary>
        public async Task<HttpResponseResult<ApiResponse<dynamic>>> DestroySessionAsync(object auth, object data = null) {
            string url = AppConfigManager.Instance.GetSdkConfig().SessionDestroy;
            // Bound at run time, so auth must hold a string here or the call fails to bind.
            dynamic auth_D = JsonConvert.DeserializeObject<dynamic>((dynamic)auth);
            // 添加认证头
            _http.AddHeader("X-Token", (string)auth_D.token);
            _http.AddHeader("X-Uid", (string)auth_D.uid);
            _logger?.LogMessage($"调用接口: {url},token:***,uid:{auth_D.uid}");
            return await _http.PostJsonAsync<ApiResponse<dynamic>>(url, data: data);
        }
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose() {
            _http?.Dispose();
        }
    }
}
