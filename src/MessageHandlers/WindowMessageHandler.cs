/*
 * Turns window-control messages from the page into changes on the hosting form. For most actions
 * it also builds a unified reply. HandleMessageAsync reads the action string and sends it to one
 * private handler per action. Each handler reads its parameters from the dynamic message, makes
 * the form change through SafeInvokeOnUIThread, logs through the context and builds its reply with
 * the private CreateUnifiedResponse wrapper. The eight reply-building handlers catch exceptions
 * and still return a Success result whose reply carries success false and the error text. The
 * top-most and exit handlers return no payload and have no catch of their own. No handler awaits
 * anything, so each returned task has already finished.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace selrivia.CloudCpmputerN.MessageHandlers
{
    /// <summary>
    /// 窗口操作处理器
    /// 处理窗口管理相关的消息，如最小化、最大化、置顶等
    /// </summary>
    public class WindowMessageHandler : BaseMessageHandler
    {
        /// <summary>
        /// 支持窗口操作的消息类型
        /// </summary>
        protected override HashSet<string> SupportedActions => new HashSet<string>
        {
            "minimizeWindow", "maximizeWindow", "restoreWindow", "setWindowSize",
            "setWindowPosition", "getWindowState", "setWindowTitle",
            "setTopMost", "toggleTopMost", "exit", "closeWindow", "keyPressed"
        };

        /// <summary>
        /// 处理器名称
        /// </summary>
        public override string HandlerName => "窗口操作处理器";

        /// <summary>
        /// 本处理器以 actionType 参数名创建统一响应
        /// </summary>
        private UnifiedResponse CreateUnifiedResponse(string actionType, bool success, object? data = null, string? message = null, string? error = null)
            => base.CreateUnifiedResponse(actionType, success, data, message, error);
        
        /// <summary>
        /// 异步处理窗口操作消息
        /// </summary>
        protected override async Task<MessageHandleResult> HandleMessageAsync(dynamic message, IMessageHandleContext context)
        {
            // Reads the action as a string through the dynamic binder. A null action matches no
            // case and falls to the default branch, where the failure text then ends with an empty
            // name.
            string action = message.action;

            // The twelve cases match the twelve names in SupportedActions one for one. Adding an
            // action means adding both a name there and a case here.
            switch (action)
            {
                // Every handler below receives the same message and context, and its result is
                // returned unchanged.
                case "minimizeWindow":
                    return await HandleMinimizeWindow(message, context);

                case "maximizeWindow":
                    return await HandleMaximizeWindow(message, context);

                case "restoreWindow":
                    return await HandleRestoreWindow(message, context);

                case "setWindowSize":
                    return await HandleSetWindowSize(message, context);

                case "setWindowPosition":
                    return await HandleSetWindowPosition(message, context);

                case "getWindowState":
                    return await HandleGetWindowState(message, context);

                case "setWindowTitle":
                    return await HandleSetWindowTitle(message, context);

                case "setTopMost":
                    return await HandleSetTopMostAsync(message, context);

                case "toggleTopMost":
                    return await HandleToggleTopMostAsync(message, context);

                case "exit":
                    return await HandleExitAsync(message, context);

                case "closeWindow":
                    return await HandleCloseWindow(message, context);

                // keyPressed stays supported only so that such messages are accepted quietly with
                // no payload instead of reaching the default failure.
                case "keyPressed":
                    context.LogToFile("收到keyPressed消息，但已移除键盘事件处理逻辑");
                    return MessageHandleResult.Success(null, false);

                // Reached only for an action string that no case above matches. It is the one path
                // in this class that returns a Failure result.
                default:
                    return MessageHandleResult.Failure($"不支持的窗口操作: {action}", false);
            }
        }

        /// <summary>
        /// 处理最小化窗口操作
        /// </summary>
        private async Task<MessageHandleResult> HandleMinimizeWindow(dynamic message, IMessageHandleContext context)
        {
            // The message parameter is not read here. Any exception raised during the state
            // change, the reply build or logging is turned into a reply with success false rather
            // than being thrown to the caller.
            try
            {
                context.LogToFile("最小化窗口");

                // 确保在UI线程中执行最小化
                SafeInvokeOnUIThread(context, () =>
                {
                    // Setting Minimized keeps the form's restore bounds, so a later restoreWindow
                    // brings back its earlier size and place.
                    context.WebViewForm.WindowState = FormWindowState.Minimized;
                }, "uiAction");

                // 创建统一响应格式
                var response = CreateUnifiedResponse(
                    actionType: "minimizeWindow",
                    success: true,
                    data: null,
                    message: "窗口已最小化"
                );

                context.LogToFile("窗口已最小化");
                
                // The second argument is true on every reply-bearing return in this class, error
                // paths included. It is false on the payload-free returns of the keyPressed,
                // top-most and exit paths.
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                string errorMessage = $"最小化窗口失败: {ex.Message}";
                context.LogToFile(errorMessage);

                // 创建统一错误响应格式
                var errorResponse = CreateUnifiedResponse(
                    actionType: "minimizeWindow",
                    success: false,
                    data: null,
                    message: null,
                    error: errorMessage
                );

                // A failure still travels as MessageHandleResult.Success. The outcome lives inside
                // the reply as success false plus the error string, which is the fixed prefix
                // followed by the exception's message.
                return MessageHandleResult.Success(errorResponse, true);
            }
        }

        /// <summary>
        /// 处理最大化窗口操作
        /// </summary>
        private async Task<MessageHandleResult> HandleMaximizeWindow(dynamic message, IMessageHandleContext context)
        {
            // Same shape as the minimize handler. Only the target FormWindowState and the text
            // strings differ.
            try
            {
                context.LogToFile("最大化窗口");

                // 确保在UI线程中执行最大化
                SafeInvokeOnUIThread(context, () =>
                {
                    context.WebViewForm.WindowState = FormWindowState.Maximized;
                }, "uiAction");

                // 创建统一响应格式
                var response = CreateUnifiedResponse(
                    actionType: "maximizeWindow",
                    success: true,
                    data: null,
                    message: "窗口已最大化"
                );

                context.LogToFile("窗口已最大化");
                
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                string errorMessage = $"最大化窗口失败: {ex.Message}";
                context.LogToFile(errorMessage);

                // 创建统一错误响应格式
                var errorResponse = CreateUnifiedResponse(
                    actionType: "maximizeWindow",
                    success: false,
                    data: null,
                    message: null,
                    error: errorMessage
                );

                return MessageHandleResult.Success(errorResponse, true);
            }
        }

        /// <summary>
        /// 处理还原窗口操作
        /// </summary>
        private async Task<MessageHandleResult> HandleRestoreWindow(dynamic message, IMessageHandleContext context)
        {
            try
            {
                context.LogToFile("还原窗口");

                // 确保在UI线程中执行还原
                SafeInvokeOnUIThread(context, () =>
                {
                    // Normal undoes both the minimized and the maximized state.
                    context.WebViewForm.WindowState = FormWindowState.Normal;
                }, "uiAction");

                // 创建统一响应格式
                var response = CreateUnifiedResponse(
                    actionType: "restoreWindow",
                    success: true,
                    data: null,
                    message: "窗口已还原"
                );

                context.LogToFile("窗口已还原");
                
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                string errorMessage = $"还原窗口失败: {ex.Message}";
                context.LogToFile(errorMessage);

                // 创建统一错误响应格式
                var errorResponse = CreateUnifiedResponse(
                    actionType: "restoreWindow",
                    success: false,
                    data: null,
                    message: null,
                    error: errorMessage
                );

                return MessageHandleResult.Success(errorResponse, true);
            }
        }

        /// <summary>
        /// 处理关闭窗口操作
        /// </summary>
        private async Task<MessageHandleResult> HandleCloseWindow(dynamic message, IMessageHandleContext context)
        {
            // closeWindow does not end the application. It only hides the form through HideToTray,
            // so the process keeps running; the exit action is the one that calls
            // Application.Exit.
            try
            {
                context.LogToFile("=== WindowMessageHandler: 收到closeWindow消息 ===");
                // Logs the whole incoming message through its string form, which helps tell apart
                // close requests from different places in the page.
                context.LogToFile($"消息内容: {message}");
                context.LogToFile("开始执行关闭窗口操作");

                // 确保在UI线程中执行隐藏到托盘
                SafeInvokeOnUIThread(context, () =>
                {
                    context.LogToFile("在UI线程中执行隐藏到托盘");
                    try
                    {
                        // A HideToTray failure is logged and rethrown, so the outer catch answers
                        // the page with a failure instead of "hidden to tray".
                        context.WebViewForm.HideToTray();
                    }
                    catch (Exception ex)
                    {
                        context.LogToFile($"隐藏到托盘失败: {ex.Message}");
                        // A bare throw rethrows the same exception with its original stack trace.
                        throw;
                    }
                }, "uiAction");

                // 创建统一响应格式
                var response = CreateUnifiedResponse(
                    actionType: "closeWindow",
                    success: true,
                    data: null,
                    message: "窗口已隐藏到托盘"
                );

                context.LogToFile("=== WindowMessageHandler: closeWindow消息处理完成 ===");
                
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                // The failure is logged twice: once framed with the same markers used at entry and
                // completion, and once as the plain text that is also sent to the page.
                string errorMessage = $"关闭窗口失败: {ex.Message}";
                context.LogToFile($"=== WindowMessageHandler: closeWindow处理失败: {errorMessage} ===");
                context.LogToFile(errorMessage);

                // 创建统一错误响应格式
                var errorResponse = CreateUnifiedResponse(
                    actionType: "closeWindow",
                    success: false,
                    data: null,
                    message: null,
                    error: errorMessage
                );

                return MessageHandleResult.Success(errorResponse, true);
            }
        }

        /// <summary>
        /// 处理设置窗口大小操作
        /// </summary>
        private async Task<MessageHandleResult> HandleSetWindowSize(dynamic message, IMessageHandleContext context)
        {
            try
            {
                // Both values go through the dynamic conversion to int. A missing field makes that
                // conversion throw before the form is touched, and the catch below answers with an
                // error reply.
                int width = message.width;
                int height = message.height;

                context.LogToFile($"设置窗口大小: {width}x{height}");

                SafeInvokeOnUIThread(context, () =>
                {
                    // The numbers are passed on as given, and the form still applies its own
                    // minimum and maximum size limits. The width and height echoed in the reply
                    // are therefore the requested ones and may differ from the final size.
                    context.WebViewForm.Size = new System.Drawing.Size(width, height);
                }, "uiAction");

                // 创建统一响应格式
                var response = CreateUnifiedResponse(
                    actionType: "setWindowSize",
                    success: true,
                    data: new { width = width, height = height },
                    message: $"窗口大小已设置为 {width}x{height}"
                );

                // For a request of 800 by 600 the reply data is {width: 800, height: 600} and the
                // log and reply message both read 800x600.
                context.LogToFile($"窗口大小已设置为 {width}x{height}");
                
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                string errorMessage = $"设置窗口大小失败: {ex.Message}";
                context.LogToFile(errorMessage);

                // 创建统一错误响应格式
                var errorResponse = CreateUnifiedResponse(
                    actionType: "setWindowSize",
                    success: false,
                    data: null,
                    message: null,
                    error: errorMessage
                );

                return MessageHandleResult.Success(errorResponse, true);
            }
        }

        /// <summary>
        /// 处理设置窗口位置操作
        /// </summary>
        private async Task<MessageHandleResult> HandleSetWindowPosition(dynamic message, IMessageHandleContext context)
        {
            try
            {
                // The pair becomes the form's top-left corner in screen coordinates. Negative
                // values pass through unchanged, so (-10, 40) is applied and echoed back as data
                // {x: -10, y: 40}.
                int x = message.x;
                int y = message.y;

                context.LogToFile($"设置窗口位置: ({x}, {y})");

                SafeInvokeOnUIThread(context, () =>
                {
                    context.WebViewForm.Location = new System.Drawing.Point(x, y);
                }, "uiAction");

                // 创建统一响应格式
                var response = CreateUnifiedResponse(
                    actionType: "setWindowPosition",
                    success: true,
                    data: new { x = x, y = y },
                    message: $"窗口位置已设置为 ({x}, {y})"
                );

                context.LogToFile($"窗口位置已设置为 ({x}, {y})");
                
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                string errorMessage = $"设置窗口位置失败: {ex.Message}";
                context.LogToFile(errorMessage);

                // 创建统一错误响应格式
                var errorResponse = CreateUnifiedResponse(
                    actionType: "setWindowPosition",
                    success: false,
                    data: null,
                    message: null,
                    error: errorMessage
                );

                return MessageHandleResult.Success(errorResponse, true);
            }
        }

        /// <summary>
        /// 处理获取窗口状态操作
        /// </summary>
        private async Task<MessageHandleResult> HandleGetWindowState(dynamic message, IMessageHandleContext context)
        {
            try
            {
                context.LogToFile("获取窗口状态");

                // Reads the form's current values directly, without SafeInvokeOnUIThread, into a
                // nested object. state is the enum name (Normal, Minimized or Maximized), for
                // example state Normal, size {width: 1024, height: 768}, position {x: 100, y: 80}
                // and the current title.
                var windowState = new
                {
                    state = context.WebViewForm.WindowState.ToString(),
                    size = new
                    {
                        width = context.WebViewForm.Size.Width,
                        height = context.WebViewForm.Size.Height
                    },
                    position = new
                    {
                        x = context.WebViewForm.Location.X,
                        y = context.WebViewForm.Location.Y
                    },
                    title = context.WebViewForm.Text
                };

                // 创建统一响应格式
                var response = CreateUnifiedResponse(
                    actionType: "getWindowState",
                    success: true,
                    data: windowState,
                    message: "窗口状态获取成功"
                );

                context.LogToFile("窗口状态获取成功");
                
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                string errorMessage = $"获取窗口状态失败: {ex.Message}";
                context.LogToFile(errorMessage);

                // 创建统一错误响应格式
                var errorResponse = CreateUnifiedResponse(
                    actionType: "getWindowState",
                    success: false,
                    data: null,
                    message: null,
                    error: errorMessage
                );

                return MessageHandleResult.Success(errorResponse, true);
            }
        }

        /// <summary>
        /// 处理设置窗口标题操作
        /// </summary>
        private async Task<MessageHandleResult> HandleSetWindowTitle(dynamic message, IMessageHandleContext context)
        {
            try
            {
                // A missing title converts to null. The form then shows an empty caption, while
                // the reply data echoes title as null.
                string title = message.title;

                context.LogToFile($"设置窗口标题: {title}");

                SafeInvokeOnUIThread(context, () =>
                {
                    context.WebViewForm.Text = title;
                }, "uiAction");

                // 创建统一响应格式
                var response = CreateUnifiedResponse(
                    actionType: "setWindowTitle",
                    success: true,
                    data: new { title = title },
                    message: $"窗口标题已设置为: {title}"
                );

                context.LogToFile($"窗口标题已设置为: {title}");
                
                return MessageHandleResult.Success(response, true);
            }
            catch (Exception ex)
            {
                string errorMessage = $"设置窗口标题失败: {ex.Message}";
                context.LogToFile(errorMessage);

                // 创建统一错误响应格式
                var errorResponse = CreateUnifiedResponse(
                    actionType: "setWindowTitle",
                    success: false,
                    data: null,
                    message: null,
                    error: errorMessage
                );

                return MessageHandleResult.Success(errorResponse, true);
            }
        }

        /// <summary>
        /// 处理设置窗口置顶状态消息
        /// </summary>
        private async Task<MessageHandleResult> HandleSetTopMostAsync(dynamic message, IMessageHandleContext context)
        {
            // The ?? operator gives false when topMost is absent or null, so a bare setTopMost
            // clears top-most. A value that cannot convert to bool makes this assignment throw,
            // and with no catch here the exception leaves this method.
            bool topMost = message.topMost ?? false;
            context.LogToFile($"处理设置窗口置顶请求，置顶状态: {topMost}");
            
            // 执行UI操作
            SafeInvokeOnUIThread(context, () =>
            {
                // Here the third argument to SafeInvokeOnUIThread is a descriptive label rather
                // than the uiAction used by the handlers above.
                context.WebViewForm.SetTopMost(topMost);
                context.LogToFile($"窗口置顶状态已设置为: {topMost}");
            }, "设置窗口置顶");
            
            // No reply object is built, so the new top-most state shows up only in the log.
            // getWindowState does not report it either.
            return MessageHandleResult.Success(null, false);
        }

        /// <summary>
        /// 处理切换窗口置顶状态消息
        /// </summary>
        private async Task<MessageHandleResult> HandleToggleTopMostAsync(dynamic message, IMessageHandleContext context)
        {
            context.LogToFile("处理切换窗口置顶状态请求");
            
            // 执行UI操作
            SafeInvokeOnUIThread(context, () =>
            {
                // TopMost is read before and after ToggleTopMost inside the same callback, so the
                // log line shows the actual change, for example False to True.
                bool oldState = context.WebViewForm.TopMost;
                context.WebViewForm.ToggleTopMost();
                context.LogToFile($"窗口置顶状态已从 {oldState} 切换为 {context.WebViewForm.TopMost}");
            }, "切换窗口置顶");
            
            return MessageHandleResult.Success(null, false);
        }

        /// <summary>
        /// 处理窗口退出消息
        /// </summary>
        private async Task<MessageHandleResult> HandleExitAsync(dynamic message, IMessageHandleContext context)
        {
            // Only the exit case calls this method, so action is always exit here. It is read
            // again only for the log line.
            string action = message.action;
            context.LogToFile($"处理窗口关闭请求，动作: {action}");
            
            // 在UI线程上执行关闭操作
            SafeInvokeOnUIThread(context, () =>
            {
                context.LogToFile("开始退出应用程序");
                // Application.Exit asks the message loops to stop and closes the application's
                // forms. Unlike closeWindow, this ends the application instead of hiding it to the
                // tray.
                Application.Exit();
            }, "退出应用程序");
            
            // No reply object is built for exit, so the page gets no confirmation, and any
            // exception raised above leaves this method uncaught.
            return MessageHandleResult.Success(null, false);
        }
    }
}
