/*
 * A handler reports through CanHandle which actions it takes and processes a dynamic message in
 * HandleAsync, using the context to reach the form, log, send replies and run code on the UI
 * thread.
 */
using System;
using System.Threading.Tasks;

namespace selrivia.CloudCpmputerN.MessageHandlers
{
    /// <summary>
    /// 消息处理器接口
    /// </summary>
    public interface IMessageHandler
    {
        bool CanHandle(string action);
        Task<MessageHandleResult> HandleAsync(dynamic message, IMessageHandleContext context);
    }

    /// <summary>
    /// 消息处理上下文接口
    /// </summary>
    public interface IMessageHandleContext
    {
        WebViewForm WebViewForm { get; }
        void LogToFile(string message);
        void SendResponse(object response);
        void InvokeOnUIThread(Action action);
    }
}
