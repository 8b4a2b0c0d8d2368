/*
 * Gives message handlers a shared frame: CanHandle checks an action name against the subclass's
 * SupportedActions, and HandleAsync wraps the subclass's HandleMessageAsync with start and finish
 * logging. HandleAsync sends the result's response data through the context when NeedResponse is
 * set, and turns any exception into a failure result. The protected helpers build response objects
 * and run UI-thread work with logging. All output goes through the IMessageHandleContext passed
 * into each call.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace selrivia.CloudCpmputerN.MessageHandlers
{
    /// <summary>
    /// 消息处理器基类
    /// 提供通用的消息处理框架和助手方法
    /// </summary>
    public abstract class BaseMessageHandler : IMessageHandler
    {
        /// <summary>
        /// 支持的action集合（子类需要实现）
        /// </summary>
        protected abstract HashSet<string> SupportedActions { get; }

        /// <summary>
        /// 处理器名称（子类需要实现）
        /// </summary>
        public abstract string HandlerName { get; }

        /// <summary>
        /// 判断是否支持处理指定的action
        /// </summary>
        /// <param name="action">消息动作</param>
        /// <returns>是否支持处理</returns>
        public virtual bool CanHandle(string action)
        {
            // A null or empty action returns false before SupportedActions is read, so that
            // property is never touched for such input; otherwise matching follows the comparer
            // the subclass's set was built with.
            return !string.IsNullOrEmpty(action) && SupportedActions.Contains(action);
        }

        /// <summary>
        /// 异步处理消息（模板方法）
        /// </summary>
        /// <param name="message">消息对象</param>
        /// <param name="context">处理上下文</param>
        /// <returns>处理结果</returns>
        public async Task<MessageHandleResult> HandleAsync(dynamic message, IMessageHandleContext context)
        {
            try
            {
                // Because message is dynamic, this member read is bound at run time; a message
                // without an action member, or one whose value can't convert to string, throws
                // here and ends in the catch below as a failure result.
                string action = message.action;
                context.LogToFile($"[{HandlerName}] 开始处理消息: {action}");

                var result = await HandleMessageAsync(message, context);
                
                context.LogToFile($"[{HandlerName}] 消息处理完成: {action}, 成功: {result.IsSuccess}");
                
                // 如果需要响应，发送响应
                if (result.NeedResponse)
                {
                    // An exception thrown while sending is also caught below, so a handler result
                    // that was a success is then replaced by a failure result.
                    context.SendResponse(result.ResponseData);
                }
                
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from the subclass, the context or the dynamic read all become a
                // failure result instead of reaching the caller; only a throw from LogToFile
                // inside this block would still escape.
                var errorMsg = $"[{HandlerName}] 处理消息时发生异常: {ex.Message}";
                context.LogToFile(errorMsg);
                return MessageHandleResult.Failure(errorMsg);
            }
        }

        /// <summary>
        /// 处理具体消息的抽象方法（子类必须实现）
        /// </summary>
        /// <param name="message">消息对象</param>
        /// <param name="context">处理上下文</param>
        /// <returns>处理结果</returns>
        protected abstract Task<MessageHandleResult> HandleMessageAsync(dynamic message, IMessageHandleContext context);

        /// <summary>
        /// 创建标准响应格式（旧版本兼容）
        /// </summary>
        /// <param name="requestId">请求ID</param>
        /// <param name="success">是否成功</param>
        /// <param name="data">响应数据</param>
        /// <param name="error">错误信息</param>
        /// <returns>响应对象</returns>
        protected object CreateResponse(string? requestId, bool success, object? data = null, string? error = null)
        {
            // The anonymous object keeps camelCase member names as written, and the timestamp uses
            // local time with milliseconds.
            return new
            {
                requestId = requestId,
                success = success,
                data = data,
                error = error,
                timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
            };
        }
        
        /// <summary>
        /// 创建统一响应格式
        /// </summary>
        /// <param name="action">操作类型</param>
        /// <param name="success">是否成功</param>
        /// <param name="data">响应数据</param>
        /// <param name="message">成功消息</param>
        /// <param name="error">错误信息</param>
        /// <param name="requestId">请求ID</param>
        /// <returns>统一响应对象</returns>
        protected UnifiedResponse CreateUnifiedResponse(string action, bool success, object? data = null, 
            string? message = null, string? error = null, string? requestId = null)
        {
            if (success)
            {
                return UnifiedResponse.CreateSuccess(action, data, message, requestId);
            }
            else
            {
                // When no error text is given, the failure carries the default text "操作失败".
                return UnifiedResponse.CreateFailure(action, error ?? "操作失败", message, requestId);
            }
        }

        /// <summary>
        /// 安全执行UI操作的助手方法
        /// </summary>
        /// <param name="context">消息处理上下文</param>
        /// <param name="action">要执行的操作</param>
        /// <param name="actionName">操作名称（用于日志）</param>
        protected void SafeInvokeOnUIThread(IMessageHandleContext context, Action action, string actionName = "uiAction")
        {
            try
            {
                context.InvokeOnUIThread(action);
                // Success is logged only after InvokeOnUIThread returns without throwing.
                context.LogToFile($"[{HandlerName}] {actionName} 执行成功");
            }
            catch (Exception ex)
            {
                context.LogToFile($"[{HandlerName}] {actionName} 执行失败: {ex.Message}");
                // The bare throw keeps the original stack trace, so the caller gets the same
                // exception after it has been logged.
                throw;
            }
        }
    }
}
