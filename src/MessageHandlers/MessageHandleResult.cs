/*
 * Carries a handler's outcome: a success flag, error text, response data and whether a reply
 * should be sent. Instances are built through the two factories.
 */
namespace selrivia.CloudCpmputerN.MessageHandlers
{
    /// <summary>
    /// 消息处理结果
    /// </summary>
    public class MessageHandleResult
    {
        /// <summary>
        /// 处理是否成功
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// 响应数据
        /// </summary>
        public object ResponseData { get; set; }

        /// <summary>
        /// 是否需要发送响应
        /// </summary>
        public bool NeedResponse { get; set; }

        /// <summary>
        /// 创建成功结果
        /// </summary>
        public static MessageHandleResult Success(object responseData = null, bool needResponse = false)
        {
            // ErrorMessage is left null. needResponse defaults to false, so a handler that wants a
            // reply must pass true.
            return new MessageHandleResult
            {
                IsSuccess = true,
                ResponseData = responseData,
                NeedResponse = needResponse
            };
        }

        /// <summary>
        /// 创建失败结果
        /// </summary>
        public static MessageHandleResult Failure(string errorMessage, bool needResponse = false)
        {
            // ResponseData is left null, so a failure sent as a reply carries only the error text.
            return new MessageHandleResult
            {
                IsSuccess = false,
                ErrorMessage = errorMessage,
                NeedResponse = needResponse
            };
        }
    }
}
