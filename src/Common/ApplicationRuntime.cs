/*
 * Shows the startup form and runs a message loop with no main form. When the form asks for
 * initialization, the runtime loads native dependencies, fetches SDK parameters, appKey and
 * partCode, and initializes CloudStreamClient, running the blocking steps on worker threads. The
 * form receives the client and the outcome at the end, whether initialization succeeded or not.
 */
using selrivia.CloudCpmputerN;
using selrivia.CloudCpmputerN.CloudSDK;
using selrivia.CloudCpmputerN.Common;
using selrivia.CloudCpmputerN.Common.Log;

namespace CloudComputer.Common
{
    /// <summary>
    /// 应用程序运行时：显示启动窗口，执行启动初始化，再由启动窗口切换到主窗口
    /// </summary>
    public class ApplicationRuntime
    {
        private readonly ILogger logger;
        private StartupForm? startupForm;

        public ApplicationRuntime(ILogger? logger)
        {
            this.logger = logger ?? LoggerFactory.GetDefaultLogger();
        }

        /// <summary>
        /// 运行启动窗口和消息循环，直到 Application.Exit，返回进程退出码
        /// </summary>
        public int Lunch()
        {
            startupForm = new StartupForm(logger);
            // The task is discarded; InitializeAsync catches its own exceptions, so nothing is
            // lost unobserved.
            startupForm.OnInitializationRequested += () => _ = InitializeAsync(startupForm);
            startupForm.Show();
            // With no form passed, the loop ends only on Application.Exit, so Lunch always returns
            // 0.
            Application.Run();
            return 0;
        }

        /// <summary>
        /// 启动初始化：预加载原生依赖、获取SDK参数与证书、初始化云SDK；无论成败都结束启动窗口
        /// </summary>
        internal async Task InitializeAsync(StartupForm form)
        {
            CloudStreamClient? client = null;
            bool success = false;
            try
            {
                form.UpdateStatus("正在加载原生依赖项...");
                await Task.Run(() => new NativeDependencyLoader(logger).PreloadNativeDependencies());

                form.UpdateStatus("正在获取SDK初始化参数...");
                var (parameters, appKey, partCode) = await SDKConfigurationService.GetCompleteSDKInitializationDataAsync(logger);
                // A client is created only when all three values are present; otherwise success
                // stays false and client stays null.
                if (parameters != null && !string.IsNullOrEmpty(appKey) && !string.IsNullOrEmpty(partCode))
                {
                    form.UpdateStatus("正在初始化云SDK...");
                    client = new CloudStreamClient(logger);
                    success = await Task.Run(() => client.Initialize(parameters.ChannelCode!, parameters.Version, partCode!, appKey!));
                }
                logger.LogMessage($"云SDK初始化{(success ? "成功" : "失败")}: partCode={partCode}");
            }
            catch (Exception ex)
            {
                logger.LogMessage(LogLevel.Error, $"启动初始化失败: {ex.Message}");
            }
            // Reached after failures too: the form gets a null client when data was missing, or a
            // client with success false when Initialize failed.
            form.CompleteInitialization(client, success);
        }
    }
}
