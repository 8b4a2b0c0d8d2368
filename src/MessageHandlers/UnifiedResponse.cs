/*
 * Defines the common reply shape that carries an action name, a success flag, optional message,
 * data or error, a Unix-millisecond timestamp and an optional request id. The two factories fill
 * the fields in complementary ways: a success response has no error, and a failure response has no
 * data.
 */
using System;

namespace selrivia.CloudCpmputerN.MessageHandlers
{
    /// <summary>
    /// 统一响应格式
    /// </summary>
    public class UnifiedResponse
    {
        /// <summary>
        /// 操作类型
        /// </summary>
        public string Action { get; set; }
        
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool Success { get; set; }
        
        /// <summary>
        /// 消息
        /// </summary>
        public string Message { get; set; }
        
        /// <summary>
        /// 数据载荷
        /// </summary>
        public object Data { get; set; }
        
        /// <summary>
        /// 错误信息
        /// </summary>
        public string Error { get; set; }
        
        /// <summary>
        /// 时间戳
        /// </summary>
        public long Timestamp { get; set; }

        /// <summary>
        /// 可选：原始请求 requestId（若请求携带）
        /// </summary>
        public string RequestId { get; set; }

        public UnifiedResponse()
        {
            // Milliseconds since the Unix epoch in UTC, so one second after the epoch is stored as
            // 1000.
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// 创建成功响应
        /// </summary>
        public static UnifiedResponse CreateSuccess(string action, object data = null, string message = null, string requestId = null)
        {
            // The object initializer runs after the constructor, so the response keeps the
            // timestamp of the moment it was created.
            return new UnifiedResponse
            {
                Action = action,
                Success = true,
                Message = message,
                Data = data,
                Error = null,
                RequestId = requestId
            };
        }

        /// <summary>
        /// 创建失败响应
        /// </summary>
        public static UnifiedResponse CreateFailure(string action, string error, string message = null, string requestId = null)
        {
            // Data is always cleared for a failure, even though the caller may pass a message and
            // a requestId.
            return new UnifiedResponse
            {
                Action = action,
                Success = false,
                Message = message,
                Data = null,
                Error = error,
                RequestId = requestId
            };
        }
    }
}
