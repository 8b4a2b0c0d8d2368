/*
 * Process entry point that installs global exception handlers, allows only one running instance
 * through a named mutex, reads an optional --test-loop switch, and then hands control to
 * ApplicationRuntime, whose Lunch result becomes the exit code. All four handlers log through the
 * default logger and swallow their own failures. The AppDomain handler shows a message box when
 * the process is terminating, and the UI-thread handler shows the error and lets the app keep
 * running.
 */
using CloudComputer.Common;
using selrivia.CloudCpmputerN.Common;
using selrivia.CloudCpmputerN.Common.Log;
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace selrivia.CloudCpmputerN
{
    static class Program
    {
        /// <summary>
        /// The mutex is named system-wide, so a second process opening the same name sees it. With
        /// initiallyOwned true, this thread gains ownership only if this process is the one that
        /// creates it.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "selrivia.CloudComputerN.SingleInstanceMutex");

        [STAThread]
        static int Main()
        {
            // 🚨 全局异常处理器设置 - 捕获所有未处理的异常
            SetupGlobalExceptionHandlers();

            // A zero timeout returns at once: the first instance already owns the mutex and
            // succeeds, while a later one whose mutex is held elsewhere gets false.
            if (!mutex.WaitOne(TimeSpan.Zero, true))
            {
                MessageBox.Show("应用程序已经在运行中！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // This return happens before the try, so the finally never releases a mutex this
                // process does not own.
                return 0;
            }

            ApplicationConfiguration.Initialize();

            // 🔍 检查动画循环测试命令行参数
            // 用法：dotnet run -- --test-loop
            string[] args = Environment.GetCommandLineArgs();
            
            for (int i = 0; i < args.Length; i++)
            {
                // Matches case-insensitively anywhere in the argument list; GetCommandLineArgs
                // also includes the executable path at index 0.
                if (args[i].Equals("--test-loop", StringComparison.OrdinalIgnoreCase))
                {
                    StartupForm.IsAnimationLoopTestMode = true;
                    break;
                }
            }

            // 启动应用程序
            try
            {
                var runtime = new ApplicationRuntime(null);
                // The value returned by Lunch is passed straight back as the process exit code; if
                // it throws, the error is reported and mapped to 1.
                return runtime.Lunch();
            }
            catch(Exception ex)
            {
                MessageBox.Show("应用程序启动失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            finally
            {
                // 释放锁
                mutex?.ReleaseMutex();
                // The mutex is released and disposed whether Lunch returned or threw.
                mutex?.Dispose();
            }
        }

        /// <summary>
        /// 🚨 设置全局异常处理器 - 捕获所有未处理的异常
        /// </summary>
        private static void SetupGlobalExceptionHandlers()
        {
            try
            {
                // 1. 捕获应用程序域级别的未处理异常
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

                // 2. 捕获任务调度器级别的未处理异常
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

                // 3. 捕获Windows Forms线程异常
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                // With CatchException mode set above, exceptions on the UI thread arrive here
                // instead of terminating the process.
                Application.ThreadException += OnThreadException;

                // 4. 捕获所有异常（包括已处理的异常中的未处理异常）
                AppDomain.CurrentDomain.FirstChanceException += OnFirstChanceException;

                // 记录设置成功
                LoggerFactory.GetDefaultLogger().LogMessage(LogLevel.Info, "全局异常处理器设置完成");
            }
            catch (Exception ex)
            {
                // 如果异常处理器设置失败，至少记录到事件日志
                WindowsEventLogger.LogError("设置全局异常处理器失败", ex);
            }
        }

        /// <summary>
        /// 处理应用程序域级别的未处理异常
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                var exception = e.ExceptionObject as Exception;
                // ExceptionObject is typed object and may not be an Exception, hence the fallback
                // from the exception text to the object's own text to Unknown.
                var errorMessage = $"[FATAL] 应用程序域未处理异常: {exception?.ToString() ?? e.ExceptionObject?.ToString() ?? "Unknown"}";
                errorMessage += $"\nIsTerminating: {e.IsTerminating}";
                LoggerFactory.GetDefaultLogger().LogMessage(LogLevel.Error, errorMessage);

                // 如果是致命异常，显示用户友好的错误信息
                if (e.IsTerminating)
                {
                    var userMessage = $"程序遇到致命错误即将退出:\n{exception?.Message ?? "未知错误"}";
                    MessageBox.Show(userMessage, "致命错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch
            {
                // 忽略异常处理器中的异常
            }
        }

        /// <summary>
        /// 处理未观察到的任务异常
        /// </summary>
        private static void OnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                var errorMessage = $"[ERROR] 未观察到的任务异常: {e.Exception}";
                LoggerFactory.GetDefaultLogger().LogMessage(LogLevel.Error, errorMessage);

                // 标记异常已被观察，防止后续崩溃
                e.SetObserved();
            }
            catch
            {
                // 忽略异常处理器中的异常
            }
        }

        /// <summary>
        /// 处理Windows Forms线程异常
        /// </summary>
        private static void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            try
            {
                var errorMessage = $"[ERROR] Windows Forms线程异常: {e.Exception}";
                LoggerFactory.GetDefaultLogger().LogMessage(LogLevel.Error, errorMessage);

                // 显示友好的错误信息而不是崩溃
                MessageBox.Show(
                    $"程序遇到错误:\n{e.Exception.Message}",
                    "错误",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
            }
            catch
            {
                // 忽略异常处理器中的异常
            }
        }

        /// <summary>
        /// 处理第一次机会异常（可用于调试）
        /// </summary>
        private static void OnFirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            try
            {
                // 仅记录关键异常，避免日志过多
                if (e.Exception is AccessViolationException
                    || e.Exception is StackOverflowException
                    || e.Exception is OutOfMemoryException
                    || e.Exception is SEHException)
                {
                    var warningMessage = $"[WARNING] 第一次机会异常 ({e.Exception.GetType().Name}): {e.Exception.Message}";
                    LoggerFactory.GetDefaultLogger().LogMessage(LogLevel.Warning, warningMessage);
                }
            }
            catch
            {
                // 忽略异常处理器中的异常
            }
        }
    }
}
