/*
 * Wraps one HttpClient so callers can send GET requests, JSON POST requests and header-only
 * downloads, and get back an HttpResponseResult. Transport and read failures come back as a result
 * with IsSuccess false and the exception attached. The first constructor builds its own client
 * with a timeout and a fixed set of default headers, partly taken from Versions. The second
 * constructor uses the caller's client as it is. Headers set through AddHeader or AddHeaders apply
 * to every later request, while the dictionary passed to PostJsonAsync goes only on that one
 * request through SendAsync. The generic PostJsonAsync adds JSON deserialization on top of the
 * plain one.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using selrivia.CloudCpmputerN.Common.Log;

namespace selrivia.CloudCpmputerN.Common
{
    /// <summary>
    /// HTTP客户端服务类，用于发起POST和GET请求
    /// </summary>
    public class HttpClientService : IDisposable
    {
        /// <summary>
        /// Shared by every request this service sends. Dispose disposes it even when it came from
        /// the second constructor, so the caller's client ends with this service.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// May be null; every log call goes through ?. so a missing logger only silences logging.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Set by the first Dispose(true), so a second Dispose call does nothing.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="logger">日志记录器</param>
        /// <param name="timeoutSeconds">请求超时时间（秒）</param>
        public HttpClientService(ILogger logger = null, int timeoutSeconds = 30)
        {
            _logger = logger;
            _httpClient = new HttpClient();
            // With the default completion option this limit covers sending the request and reading
            // the whole body, for example 30 seconds for the default argument. HttpClient rejects
            // zero or negative values.
            _httpClient.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
            
            // 设置默认请求头
            SetDefaultHeaders();
        }

        /// <summary>
        /// 构造函数，使用自定义HttpClient
        /// </summary>
        /// <param name="httpClient">自定义的HttpClient</param>
        /// <param name="logger">日志记录器</param>
        public HttpClientService(HttpClient httpClient, ILogger logger = null)
        {
            // Unlike the other constructor, no timeout or default headers are applied; requests
            // carry whatever the given client already has.
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _logger = logger;
        }

        /// <summary>
        /// 设置默认请求头
        /// </summary>
        private void SetDefaultHeaders()
        {
            // Clearing first means only the headers below are sent by default.
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "CloudComputer/1.0");
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
            _httpClient.DefaultRequestHeaders.Add("X-Client-Type", "PC");
            _httpClient.DefaultRequestHeaders.Add("X-Package-Name", "com.ld.ldypc");
            _httpClient.DefaultRequestHeaders.Add("X-Channel", "20800");
            _httpClient.DefaultRequestHeaders.Add("X-SubChannel", "20801");
            // Both version headers come from the executing assembly's file version; for example,
            // file version 1.2.3 gives X-Client-Version 123 and X-Client-Version-Name 1.2.3.
            _httpClient.DefaultRequestHeaders.Add("X-Client-Version", Versions.GetCurrentVersionCode().ToString());
            _httpClient.DefaultRequestHeaders.Add("X-Client-Version-Name", Versions.GetCurrentVersion());
        }

        /// <summary>
        /// 添加请求头
        /// </summary>
        /// <param name="name">头部名称</param>
        /// <param name="value">头部值</param>
        public void AddHeader(string name, string value)
        {
            // Removing first makes this a replace, since Add on an existing name would append a
            // second value or throw, depending on the header. The change affects every later
            // request through this client.
            if (_httpClient.DefaultRequestHeaders.Contains(name))
            {
                _httpClient.DefaultRequestHeaders.Remove(name);
            }
            _httpClient.DefaultRequestHeaders.Add(name, value);
        }

        /// <summary>
        /// 批量添加请求头
        /// </summary>
        /// <param name="headers">请求头字典</param>
        public void AddHeaders(Dictionary<string, string> headers)
        {
            // A null dictionary is ignored; each entry goes through AddHeader, so an existing
            // default with the same name is replaced.
            if (headers == null) return;
            
            foreach (var header in headers)
            {
                AddHeader(header.Key, header.Value);
            }
        }

        /// <summary>
        /// 设置请求超时时间
        /// </summary>
        /// <param name="timeoutSeconds">超时时间（秒）</param>
        public void SetTimeout(int timeoutSeconds)
        {
            // HttpClient only accepts a new Timeout before its first request has started; after
            // that this setter throws InvalidOperationException.
            _httpClient.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
        }

        /// <summary>
        /// 发起GET请求
        /// </summary>
        /// <param name="url">请求URL</param>
        /// <returns>HTTP响应结果</returns>
        public async Task<HttpResponseResult> GetAsync(string url)
        {
            try
            {
                _logger?.LogMessage(LogLevel.Debug, $"发送GET请求到: {url}");
                
                // The default completion option buffers the whole body before returning, so the
                // read below comes from memory.
                var response = await _httpClient.GetAsync(url);
                var content = await response.Content.ReadAsStringAsync();
                
                _logger?.LogMessage(LogLevel.Debug, $"GET响应状态: {response.StatusCode}");
                _logger?.LogMessage(LogLevel.Debug, $"GET响应内容: {content}");
                
                // Non-2xx statuses are returned, not thrown: IsSuccess is true only for 200–299,
                // and Response stays on the result for callers that need its headers.
                return new HttpResponseResult
                {
                    IsSuccess = response.IsSuccessStatusCode,
                    StatusCode = response.StatusCode,
                    Content = content,
                    Response = response
                };
            }
            catch (Exception ex)
            {
                // Timeouts, connection errors and invalid URLs end here. StatusCode keeps its
                // default of 0 and Content stays null, so callers should check IsSuccess or
                // Exception before reading them.
                _logger?.LogMessage($"GET请求异常: {ex.Message}");
                return new HttpResponseResult
                {
                    IsSuccess = false,
                    ErrorMessage = ex.Message,
                    Exception = ex
                };
            }
        }

        /// <summary>
        /// 发起HTTP请求
        /// </summary>
        /// <param name="method">请求方法</param>
        /// <param name="url">请求URL</param>
        /// <param name="content">请求内容</param>
        /// <param name="headers">请求头（可选）</param>
        /// <returns>HTTP响应结果</returns>
        private async Task<HttpResponseResult> SendAsync(HttpMethod method, 
            string url,
            HttpContent content = null,
            Dictionary<string, string> headers = null
            )
        {
            try
            {
                _logger?.LogMessage(LogLevel.Debug, $"发送{method}请求到: {url}");
                
                if (content != null)
                {
                    // The outgoing body is read once just for logging; the StringContent built by
                    // PostJsonAsync is buffered and can still be sent afterwards.
                    var requestContent = await content.ReadAsStringAsync();
                    _logger?.LogMessage(LogLevel.Debug, $"请求内容: {requestContent}");
                }

                // 所有请求使用HttpMethod和HttpRequestMessage
                using var request = new HttpRequestMessage(method, url)
                {
                    Content = content
                };

                // 动态添加请求头（兼容多种类型）
                if (headers != null)
                {
                    // Each per-call header is tried on the request first. Names that only belong
                    // on content, such as Content-Type, fail there and go to the content headers;
                    // when there is no content, they are dropped without error.
                    foreach (var header in headers)
                    {
                        // 优先添加到请求头
                        if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                        {
                            // 仅当请求头添加失败且存在Content时，尝试添加到Content头（如CL、CT类头）
                            request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                    }
                }
                
                // 发送请求
                var response = await _httpClient.SendAsync(request);
                // When the request is disposed at the end of this block, it also disposes the
                // content passed in, so each HttpContent given here is used once.
                var responseContent = await response.Content.ReadAsStringAsync();
                
                _logger?.LogMessage(LogLevel.Debug, $"POST响应状态: {response.StatusCode}");
                _logger?.LogMessage(LogLevel.Debug, $"POST响应内容: {responseContent}");
                
                return new HttpResponseResult
                {
                    IsSuccess = response.IsSuccessStatusCode,
                    StatusCode = response.StatusCode,
                    Content = responseContent,
                    Response = response
                };
            }
            catch (Exception ex)
            {
                // Same failure shape as GetAsync: no status, no content, and the exception kept
                // for the caller.
                _logger?.LogMessage($"请求异常: {ex.Message}");
                return new HttpResponseResult
                {
                    IsSuccess = false,
                    ErrorMessage = ex.Message,
                    Exception = ex
                };
            }
        }

        /// <summary>
        /// 发送JSON格式的POST请求
        /// </summary>
        /// <param name="url">请求URL</param>
        /// <param name="data">要发送的对象</param>
        /// <param name="headers">额外的请求头</param>
        /// <returns>HTTP响应结果</returns>
        public async Task<HttpResponseResult> PostJsonAsync(
            string url, 
            object data, 
            Dictionary<string, string> headers = null)
        {
            // The object is serialized with Newtonsoft's default settings into a UTF-8 body with
            // Content-Type application/json. Serialization runs before SendAsync's try block, so
            // an exception thrown by it reaches the caller.
            var jsonContent = new StringContent(
                JsonConvert.SerializeObject(data), 
                Encoding.UTF8,
                "application/json"
                );
            
            return await SendAsync(HttpMethod.Post, url, jsonContent, headers);
        }

        /// <summary>
        /// 发送JSON格式的POST请求并返回反序列化的对象
        /// </summary>
        /// <typeparam name="T">返回对象类型</typeparam>
        /// <param name="url">请求URL</param>
        /// <param name="data">要发送的对象</param>
        /// <param name="headers">额外的请求头</param>
        /// <returns>反序列化的对象</returns>
        public async Task<HttpResponseResult<T>> PostJsonAsync<T>(
            string url, 
            object data, 
            Dictionary<string, string> headers = null) where T : class
        {
            var response = await PostJsonAsync(url, data, headers);
            
            // Deserialization runs only for a 2xx response with a non-empty body. A 2xx response
            // with an empty body falls through to the copy at the end and returns IsSuccess true
            // with Data null.
            if (response.IsSuccess && !string.IsNullOrEmpty(response.Content))
            {
                try
                {
                    // A body whose JSON does not fit T throws here; the JSON literal null gives
                    // Data null with IsSuccess still true.
                    var result = JsonConvert.DeserializeObject<T>(response.Content);
                    return new HttpResponseResult<T>
                    {
                        IsSuccess = true,
                        StatusCode = response.StatusCode,
                        Content = response.Content,
                        Data = result,
                        Response = response.Response
                    };
                }
                catch (Exception ex)
                {
                    _logger?.LogMessage($"JSON解析异常: {ex.Message}");
                    // A parse failure turns the result into a failure but keeps the status code,
                    // raw body and response, so the caller can still see what the server sent.
                    return new HttpResponseResult<T>
                    {
                        IsSuccess = false,
                        StatusCode = response.StatusCode,
                        Content = response.Content,
                        ErrorMessage = $"JSON解析失败: {ex.Message}",
                        Exception = ex,
                        Response = response.Response
                    };
                }
            }
            
            // Non-2xx responses and transport failures are copied field by field into the generic
            // result, leaving Data null.
            return new HttpResponseResult<T>
            {
                IsSuccess = response.IsSuccess,
                StatusCode = response.StatusCode,
                Content = response.Content,
                ErrorMessage = response.ErrorMessage,
                Exception = response.Exception,
                Response = response.Response
            };
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="url">文件URL</param>
        /// <returns>HTTP响应结果（仅读取响应头）</returns>
        public async Task<HttpResponseResult> DownloadAsync(string url)
        {
            try
            {
                _logger?.LogMessage(LogLevel.Debug, $"开始下载文件: {url}");
                
                // ResponseHeadersRead returns as soon as the headers arrive and leaves the body
                // unread on Response for the caller to stream. Content stays null, and the timeout
                // covers only the wait for the headers.
                var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                _logger?.LogMessage(LogLevel.Debug, $"下载响应状态: {response.StatusCode}");
                
                return new HttpResponseResult
                {
                    IsSuccess = response.IsSuccessStatusCode,
                    StatusCode = response.StatusCode,
                    Response = response
                };
            }
            catch (Exception ex)
            {
                // Failure results carry no Response, so callers must check IsSuccess before
                // streaming.
                _logger?.LogMessage($"下载文件异常: {ex.Message}");
                return new HttpResponseResult
                {
                    IsSuccess = false,
                    ErrorMessage = ex.Message,
                    Exception = ex
                };
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // No finalizer is declared here, so GC.SuppressFinalize only matters to a subclass
            // that adds one.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放资源的保护方法
        /// </summary>
        /// <param name="disposing">是否正在释放托管资源</param>
        protected virtual void Dispose(bool disposing)
        {
            // Releases the client once; later use of this service then fails with
            // ObjectDisposedException from the disposed HttpClient.
            if (!_disposed && disposing)
            {
                _httpClient?.Dispose();
                _disposed = true;
            }
        }
    }

    /// <summary>
    /// HTTP响应结果类
    /// </summary>
    public class HttpResponseResult
    {
        /// <summary>
        /// 请求是否成功
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// HTTP状态码
        /// </summary>
        public System.Net.HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// 响应内容
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// 错误消息
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// 异常对象
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// HTTP响应消息
        /// </summary>
        public HttpResponseMessage Response { get; set; }
    }

    /// <summary>
    /// HTTP响应结果类（带数据模型）
    /// </summary>
    /// <typeparam name="T">数据模型类型</typeparam>
    public class HttpResponseResult<T> : HttpResponseResult where T : class
    {
        /// <summary>
        /// 反序列化的数据
        /// </summary>
        public T Data { get; set; }
    }
}
