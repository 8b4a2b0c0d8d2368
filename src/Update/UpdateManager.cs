/*
 * Checks a server for a newer version, shows a confirm window and installs the package.
 * CheckForUpdatesAsync caches the server's UpdateInfo, which ShowUpdateWindow, PostponeUpdate and
 * UpdateAsync all read. UpdateAsync downloads the package to a temp folder, checks its MD5 and
 * unpacks it to a staging folder. Depending on the mode, it then copies files over AppDir at once
 * or leaves them to a generated cmd or sh script that runs after this process exits. Progress and
 * errors reach the page as WebView2 JSON messages, marshalled onto the form's UI thread by OnUi.
 */
using System.Diagnostics;
using System.IO.Compression;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using selrivia.CloudCpmputerN.Common;
using selrivia.CloudCpmputerN.Common.Log;
using selrivia.CloudCpmputerN.UI;

namespace selrivia.CloudCpmputerN.Update
{
    /// <summary>
    /// 更新管理器：检查更新、更新窗口、下载校验更新包、三种方式应用更新、重启
    /// 页面消息: {action:"updateProgress", percent, bytesRead, totalBytes} 和 {action:"updateError", error}
    /// </summary>
    public class UpdateManager
    {
        private enum ApplyMode { InPlace, Script, Hybrid }

        /// <summary>
        /// Shared temp folder for the package, the staging files and the script; each update
        /// overwrites the package file and rebuilds the staging folder.
        /// </summary>
        private static readonly string WorkDir = Path.Combine(Path.GetTempPath(), "CloudComputerUpdate");
        // The program folder the package is unpacked over, and how the program is restarted and left;
        // tests point these elsewhere.
        internal static string AppDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
        internal static Func<ProcessStartInfo> RestartInfo = CurrentProgram;
        /// <summary>
        /// The new process is started before the message loop is told to exit, so the script can
        /// wait on this process's ID.
        /// </summary>
        internal static Action<ProcessStartInfo> StartAndExit = psi => { Process.Start(psi); Application.Exit(); };

        private readonly WebViewForm webViewForm;
        private readonly WebView2 webView;
        private readonly HttpClientService http;
        private readonly FileDownloader downloader;
        private readonly AppConfigManager config;
        private readonly ILogger logger;
        private UpdateInfo? cachedInfo;
        private UpdateConfirmForm? window;

        public UpdateManager(WebViewForm webViewForm, WebView2 webView, HttpClientService httpClientService, FileDownloader fileDownloader,
            HttpClient httpClient, AppConfigManager config, ILogger logger)
        {
            this.webViewForm = webViewForm;
            this.webView = webView;
            this.logger = logger;
            http = httpClientService ?? new HttpClientService(logger);
            downloader = fileDownloader ?? new FileDownloader(httpClient ?? new HttpClient(), logger);
            this.config = config ?? AppConfigManager.Instance;
            // Starting at -1 lets the first 0 through, and repeats of the same percent are
            // dropped. A download of unknown size, whose percent is always 0, therefore posts only
            // once. The value lives in the closure and carries over between downloads made by this
            // instance.
            int lastPercent = -1;
            downloader.ProgressChanged += (read, total, percent) =>
            {
                if (percent == lastPercent) return;
                lastPercent = percent;
                Post(new { action = "updateProgress", percent, bytesRead = read, totalBytes = total });
            };
        }

        /// <summary>
        /// 向服务器检查更新并缓存更新信息；服务器版本高于当前版本时返回 true，任何失败返回 false
        /// </summary>
        public async Task<bool> CheckForUpdatesAsync()
        {
            try
            {
                var request = new CheckUpdateRequest { CurrentVersion = Versions.GetCurrentVersion(), DeviceId = Environment.MachineName };
                // The URL comes from global.updateCheckUrl; result.Data is the parsed envelope,
                // and any code other than 200 counts as failure.
                var result = await http.PostJsonAsync<ApiResponse<UpdateInfoData>>(config.GetGlobalSetting("updateCheckUrl"), request);
                if (result.Data?.IsSuccess != true)
                {
                    logger?.LogMessage($"[UpdateManager] 检查更新失败: {result.ErrorMessage ?? result.Data?.Message ?? result.StatusCode.ToString()}");
                    return false;
                }
                // Info can be null even on success, and IsNewer then gives false.
                cachedInfo = result.Data.Data?.Info;
                bool newer = IsNewer(cachedInfo);
                logger?.LogMessage($"[UpdateManager] 服务器版本: {cachedInfo?.VersionCode}, 当前版本: {Versions.GetCurrentVersionCode()}, 有更新: {newer}");
                return newer;
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[UpdateManager] 检查更新异常: {ex.Message}");
                return false;
            }
        }

        public UpdateInfo? GetCachedUpdateInfo() => cachedInfo;

        /// <summary>
        /// Compares only the numeric version codes, so a server code equal to the current one is
        /// not an update.
        /// </summary>
        private static bool IsNewer(UpdateInfo? info) => info != null && info.VersionCode > Versions.GetCurrentVersionCode();

        public void ShowUpdateWindow() => OnUi(() =>
        {
            if (cachedInfo == null)
            {
                logger?.LogMessage("[UpdateManager] 没有更新信息，不显示更新窗口");
                return;
            }
            // Only one window exists at a time: an open window is just brought to the front, and a
            // disposed one is rebuilt from the current cachedInfo.
            if (window == null || window.IsDisposed)
            {
                window = new UpdateConfirmForm(cachedInfo, StartUpdate, PostponeUpdate);
                // Modeless, with the main form as owner, so the page keeps running while the
                // window is open.
                window.Show(webViewForm);
            }
            window.Activate();
        });

        public void CloseUpdateWindow() => OnUi(() =>
        {
            window?.Close();
            window = null;
        });

        /// <summary>原地更新：立即替换文件后重启</summary>
        public void StartUpdate() => _ = UpdateAsync(ApplyMode.InPlace);

        /// <summary>脚本更新：程序退出后由脚本覆盖文件并重新启动</summary>
        public void StartUpdateScriptOnly() => _ = UpdateAsync(ApplyMode.Script);

        /// <summary>混合更新：能替换的文件立即替换，其余交给脚本</summary>
        public void StartUpdateHybrid() => _ = UpdateAsync(ApplyMode.Hybrid);

        public void PostponeUpdate()
        {
            // A forced update keeps its window open and sends the page an error instead.
            if (cachedInfo?.IsForceUpdate == true)
            {
                logger?.LogMessage("[UpdateManager] 强制更新不可推迟");
                Post(new { action = "updateError", error = "强制更新不可推迟" });
                return;
            }
            logger?.LogMessage("[UpdateManager] 推迟更新");
            CloseUpdateWindow();
        }

        public void HandleRestartRequest()
        {
            logger?.LogMessage("[UpdateManager] 重启应用程序");
            // Starts a fresh copy with the current arguments and exits this one; nothing is
            // installed.
            StartAndExit(RestartInfo());
        }

        private async Task UpdateAsync(ApplyMode mode)
        {
            try
            {
                CloseUpdateWindow();
                // The package offered by the last check is the one installed.
                if (!IsNewer(cachedInfo) && !await CheckForUpdatesAsync()) throw new InvalidOperationException("没有可用的更新");
                // Either branch above leaves a newer, non-null cachedInfo, which is why the
                // null-forgiving access holds.
                var info = cachedInfo!;
                var package = await downloader.DownloadFileAsync(info.DownloadUrl, WorkDir);
                // On a mismatch the package is deleted so that a later attempt downloads it again;
                // the error reaches the page through the catch below.
                if (!downloader.VerifyFileMd5(package, info.Md5))
                {
                    File.Delete(package);
                    throw new InvalidDataException($"更新包MD5校验失败，期望 {info.Md5}");
                }
                var staging = Path.Combine(WorkDir, "files");
                // Files left from an earlier, partly applied update are removed, so only this
                // package's files are copied.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                ZipFile.ExtractToDirectory(package, staging);
                // Script mode copies nothing here. In InPlace mode the first file that fails ends
                // the update through the outer catch, and files already replaced stay replaced. In
                // Hybrid mode a file that fails stays in staging.
                if (mode != ApplyMode.Script)
                    foreach (var file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            // Maps each file by its path relative to staging: files/bin/a.dll
                            // becomes AppDir/bin/a.dll.
                            Replace(file, Path.Combine(AppDir, file.Substring(staging.Length + 1)));
                            // Deleting a copied file marks it done, so whatever remains in staging
                            // is what the script must copy.
                            File.Delete(file);
                        }
                        catch (Exception ex) when (mode == ApplyMode.Hybrid)
                        {
                            logger?.LogMessage($"[UpdateManager] 文件留给脚本更新: {file} ({ex.Message})");
                        }
                    }
                // Only files are counted, so empty folders do not bring in the script; a package
                // with no files restarts directly, even in Script mode.
                bool allReplaced = Directory.GetFiles(staging, "*", SearchOption.AllDirectories).Length == 0;
                logger?.LogMessage($"[UpdateManager] 更新包 {info.VersionName} 已就绪，{(allReplaced ? "重启" : "由脚本完成更新")}");
                StartAndExit(allReplaced ? RestartInfo() : WriteScript(staging));
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[UpdateManager] 更新失败: {ex.Message}");
                Post(new { action = "updateError", error = ex.Message });
            }
        }

        private static void Replace(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (File.Exists(target))
            {
                // A running program's files can be renamed but not overwritten on Windows; on Unix the
                // running process keeps the renamed file, so it can go at once.
                var old = target + ".old";
                // An .old file from a previous update is removed first, because File.Move throws
                // when the destination exists; if that file is still locked, this throws and the
                // caller handles it by mode.
                File.Delete(old);
                File.Move(target, old);
                // On Windows a running file cannot be deleted, so it stays as .old until the next
                // update removes it.
                try { File.Delete(old); } catch (Exception) { }
            }
            File.Copy(source, target);
        }

        /// <summary>
        /// 写出更新脚本：等待本进程(参数1)退出，把解压好的文件覆盖到程序目录，再启动程序
        /// </summary>
        private static ProcessStartInfo WriteScript(string staging)
        {
            var restart = RestartInfo();
            // The script reuses the restart command word for word, so it starts the program the
            // same way RestartInfo does.
            var command = $"\"{restart.FileName}\" {restart.Arguments}";
            // The directory separator picks the script type: cmd on Windows, sh elsewhere.
            bool windows = Path.DirectorySeparatorChar == '\\';
            var script = Path.Combine(WorkDir, windows ? "update.cmd" : "update.sh");
            // Both scripts check once a second until the PID given as the first argument is gone,
            // copy staging over AppDir recursively, remove staging and start the program detached.
            File.WriteAllText(script, windows
                ? $"@echo off\r\n:wait\r\ntasklist /fi \"PID eq %1\" | find \"%1\" >nul && (timeout /t 1 >nul & goto wait)\r\nxcopy /e /y /q \"{staging}\\*\" \"{AppDir}\\\"\r\nrmdir /s /q \"{staging}\"\r\nstart \"\" {command}\r\n"
                : $"while kill -0 $1 2>/dev/null; do sleep 1; done\ncp -Rf \"{staging}/.\" \"{AppDir}/\"\nrm -rf \"{staging}\"\n{command} &\n");
            // This process's own ID is the script's first argument; the script runs without a
            // window.
            return new ProcessStartInfo(windows ? "cmd.exe" : "/bin/sh", $"{(windows ? "/c " : "")}\"{script}\" {Process.GetCurrentProcess().Id}")
            { UseShellExecute = false, CreateNoWindow = true };
        }

        /// <summary>
        /// 启动本程序的新副本的命令（Mono 下为 mono 加程序路径）
        /// </summary>
        private static ProcessStartInfo CurrentProgram()
        {
            // Skip(1) drops the program path and each remaining argument is quoted again, so the
            // arguments x and "y z" become "x" "y z".
            var args = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => $"\"{a}\""));
            var exe = Application.ExecutablePath;
            // Under Mono, the host executable from MainModule is started with the program path as
            // its first argument.
            return Type.GetType("Mono.Runtime") == null
                ? new ProcessStartInfo(exe, args) { UseShellExecute = false }
                : new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, $"\"{exe}\" {args}") { UseShellExecute = false };
        }

        private void Post(object message) =>
            OnUi(() => webView?.CoreWebView2?.PostWebMessageAsJson(JsonConvert.SerializeObject(message)));

        private void OnUi(Action action)
        {
            // BeginInvoke queues the action without waiting, so calls from download threads return
            // at once; on the UI thread the action runs inline.
            if (webViewForm.InvokeRequired) webViewForm.BeginInvoke(action);
            else action();
        }
    }
}
