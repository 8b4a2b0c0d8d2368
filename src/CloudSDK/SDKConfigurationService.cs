/*
 * Builds the settings the SDK needs to start: it reads the channel code, version, API address and
 * AES key and IV from the app configuration, then posts a certificate request to that API and
 * decrypts the reply to get the app key and partner id. GetCompleteSDKInitializationDataAsync runs
 * these two steps in order, because the second step needs the address, key and IV from the first.
 * Each method catches its own exceptions, logs them through the optional logger and reports
 * failure with null values instead of throwing.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using selrivia.CloudCpmputerN.Common;
using selrivia.CloudCpmputerN.Common.Log;

namespace selrivia.CloudCpmputerN.CloudSDK
{
    /// <summary>
    /// SDK初始化参数类
    /// </summary>
    public class SDKInitializationParameters
    {
        /// <summary>
        /// Filled in by GetSDKInitializationParameters, which rejects empty values, so a set
        /// returned from there has all five fields present.
        /// </summary>
        public string? ChannelCode { get; set; }
        public int Version { get; set; }
        public string? ServerApi { get; set; }
        public string? DecryptKey { get; set; }
        public string? DecryptIv { get; set; }
    }

    /// <summary>
    /// SDK配置和API服务
    /// </summary>
    public static class SDKConfigurationService
    {
        /// <summary>
        /// 从app.config获取SDK初始化参数
        /// </summary>
        /// <param name="logger">日志记录器</param>
        /// <returns>SDK参数，失败时返回null</returns>
        public static SDKInitializationParameters? GetSDKInitializationParameters(ILogger? logger)
        {
            try
            {
                var sdkConfig = AppConfigManager.Instance.GetSdkConfig();

                var channelCode = sdkConfig.channelCode;
                var version = sdkConfig.version;
                var serverApi = sdkConfig.ServerApi;
                var decryptKey = sdkConfig.decrypt.key;
                var decryptIv = sdkConfig.decrypt.iv;

                // All five values must be non-empty; a single missing value fails the whole read
                // with null rather than returning a partly filled result.
                if (string.IsNullOrEmpty(channelCode) || string.IsNullOrEmpty(version) ||
                    string.IsNullOrEmpty(serverApi) || string.IsNullOrEmpty(decryptKey) || string.IsNullOrEmpty(decryptIv))
                {
                    logger?.LogMessage("app.config中缺少必要的配置参数");
                    return null;
                }

                // 解析版本号
                if (!int.TryParse(version, out int versionNumber))
                {
                    // Version must be a whole number: "3" gives 3, while "3.1" or "v3" fails
                    // TryParse and the method returns null.
                    logger?.LogMessage($"无法解析version参数: {version}");
                    return null;
                }

                logger?.LogMessage($"从app.config获取: channelCode={channelCode}, version={versionNumber}");
                logger?.LogMessage($"API地址: {serverApi}");

                return new SDKInitializationParameters
                {
                    ChannelCode = channelCode,
                    Version = versionNumber,
                    ServerApi = serverApi,
                    DecryptKey = decryptKey,
                    DecryptIv = decryptIv
                };
            }
            catch (Exception ex)
            {
                // Exceptions raised while reading the configuration are logged and reported as
                // null, the same way a failed check is.
                logger?.LogMessage($"获取SDK初始化参数时发生错误: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 获取appKey和partCode
        /// </summary>
        /// <param name="apiUrl">API地址</param>
        /// <param name="decryptKey">解密密钥</param>
        /// <param name="decryptIv">解密向量</param>
        /// <param name="logger">日志记录器</param>
        /// <returns>元组(appKey, partCode)，失败时返回(null, null)</returns>
        public static async Task<(string? appKey, string? partCode)> GetAppKeyAndPartCodeAsync(string apiUrl, string decryptKey, string? decryptIv, ILogger? logger = null)
        {
            try
            {
                // 使用HttpClientService发送POST请求
                using var httpService = new HttpClientService(null, 30);
                httpService.SetTimeout(30); // 设置30秒超时

                // The request body carries only the command field; the reply is read below for a
                // code, a msg and an encrypted data.info.value.
                var requestData = new { comd = "sdk_certificate" };

                logger?.LogMessage($"发送HTTP POST请求到: {apiUrl}");
                logger?.LogMessage($"请求数据: {JsonConvert.SerializeObject(requestData)}");

                var response = await httpService.PostJsonAsync<object>(apiUrl, requestData);

                if (response.IsSuccess && response.Data != null)
                {
                    logger?.LogMessage($"收到API响应: {response.Content}");

                    // 解析API响应，检查code和msg字段
                    dynamic responseObj = response.Data;
                    // A non-zero code means the API refused the request, so its msg is logged and
                    // both results come back null.
                    if (responseObj.code != 0)
                    {
                        logger?.LogMessage($"API返回错误: {responseObj.msg}");
                        return (null, null);
                    }

                    // 解密数据字段
                    string encryptedData = responseObj.data.info.value;
                    logger?.LogMessage($"获取到加密数据: {encryptedData}");

                    // 使用 AES 解密
                    var decryptedJson = AesCryptoHelper.Decrypt(encryptedData, decryptKey, decryptIv);

                    // A null or empty decryption result counts as failure and ends the call with
                    // (null, null).
                    if (string.IsNullOrEmpty(decryptedJson))
                    {
                        logger?.LogMessage($"AES解密失败");
                        return (null, null);
                    }

                    logger?.LogMessage($"解密后的响应长度: {decryptedJson.Length}");

                    // 解析解密后的数据
                    dynamic? info = JsonConvert.DeserializeObject(decryptedJson);
                    // The decrypted JSON must hold appKey and partnerId, and partnerId is returned
                    // as partCode. If the parse yields null, reading a member of the null dynamic
                    // throws, and the catch below returns (null, null).
                    string appKey = info!.appKey;
                    string partCode = info!.partnerId;

                    return (appKey, partCode);
                }

                // Reached when the HTTP call failed or returned no parsed body.
                logger?.LogMessage($"HTTP请求失败: {response.StatusCode} - {response.ErrorMessage}");
                return (null, null);
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"获取appKey和partCode时发生异常: {ex.Message}");
                return (null, null);
            }
        }

        /// <summary>
        /// 获取完整的SDK初始化数据
        /// </summary>
        /// <param name="logger">日志记录器</param>
        /// <returns>完整的SDK初始化数据，失败时返回null</returns>
        public static async Task<(SDKInitializationParameters? parameters, string? appKey, string? partCode)> GetCompleteSDKInitializationDataAsync(ILogger? logger = null)
        {
            try
            {
                // 1. 从app.config获取参数
                var parameters = GetSDKInitializationParameters(logger);
                // A null here covers both missing config values and an unparsable version. When
                // the parameters are not null, ServerApi, DecryptKey and DecryptIv are known to be
                // non-empty, which is why they are passed on with the null-forgiving operator.
                if (parameters == null)
                {
                    logger?.LogMessage("无法获取SDK初始化参数");
                    return (null, null, null);
                }

                // 2. 从API获取appKey和partCode
                var (appKey, partCode) = await GetAppKeyAndPartCodeAsync(parameters.ServerApi!, parameters.DecryptKey!, parameters.DecryptIv, logger);

                // The parameters are still returned when the keys are missing, so a caller can
                // tell an API failure (parameters set) from a config failure (all three null).
                if (string.IsNullOrEmpty(appKey) || string.IsNullOrEmpty(partCode))
                {
                    logger?.LogMessage("无法获取appKey和partCode");
                    return (parameters, null, null);
                }

                logger?.LogMessage($"成功获取完整的SDK初始化数据: partCode={partCode}");
                return (parameters, appKey, partCode);
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"获取完整SDK初始化数据时发生异常: {ex.Message}");
                return (null, null, null);
            }
        }
    }
}
