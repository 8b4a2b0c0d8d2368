/*
 * Checks before the SDK is used that its native DLLs can be loaded from the application's folders.
 * PreloadNativeDependencies first appends the Steamsdk folder to this process's PATH. For each
 * core and optional DLL it then calls TryLoadNative, which tries every candidate folder by full
 * path and finally the bare name, loading the library and freeing it at once. Failures are logged
 * rather than thrown, and the boolean result reflects only how many core DLLs loaded.
 */
using System;
using System.Runtime.InteropServices;
using selrivia.CloudCpmputerN.Common.Log;

namespace selrivia.CloudCpmputerN.Common
{
    /// <summary>
    /// 原生依赖项加载器，管理云电脑SDK所需的所有原生依赖项
    /// </summary>
    public class NativeDependencyLoader
    {
        /// <summary>
        /// Never null, because the constructor rejects null, so the log calls below need no null
        /// checks.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="logger">日志记录器</param>
        public NativeDependencyLoader(ILogger logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 预加载所有原生依赖项
        /// </summary>
        /// <returns>核心依赖项是否基本加载成功</returns>
        public bool PreloadNativeDependencies()
        {
            try
            {
                logger.LogMessage("开始预加载云电脑SDK原生依赖项");
                
                // 定义核心依赖项（这些是SDK正常运行必需的）
                var coreDependencies = new string[]
                {
                    "StreamCore.dll",        // 流处理核心
                    "SDL2.dll",              // 多媒体支持
                    "D3DX9_43.dll"           // 图形支持
                };

                // 可选依赖项（加载失败不会阻止程序运行）
                var optionalDependencies = new string[]
                {
                    "libcurl_debug.dll"   // 调试版本的libcurl - 可选，不影响正常功能
                };

                // 候选目录优先：业务Steamsdk > runtimes/win-x86/native > 程序根目录
                var candidateDirs = new[]
                {
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Steamsdk"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtimes", "win-x86", "native"),
                    AppDomain.CurrentDomain.BaseDirectory
                };

                // 将Steamsdk目录加入PATH
                var sdkDir = candidateDirs[0];
                // PATH is changed for this process only. This lets the load by name below, and
                // Windows' own search for DLLs those libraries depend on, find files in Steamsdk.
                // A missing folder leaves PATH unchanged.
                if (System.IO.Directory.Exists(sdkDir))
                {
                    var currentPath = Environment.GetEnvironmentVariable("PATH") ?? "";
                    // A substring test, so calling this method again does not append the folder a
                    // second time.
                    if (!currentPath.Contains(sdkDir))
                    {
                        Environment.SetEnvironmentVariable("PATH", currentPath + ";" + sdkDir);
                        logger.LogMessage($"已将Steamsdk目录添加到PATH: {sdkDir}");
                    }
                }

                bool allCoreLoaded = true;
                int corePreloadedCount = 0;
                
                // 优先加载核心依赖项
                foreach (var depName in coreDependencies)
                {
                    // Core DLLs are probed in the order listed, and one failure does not stop the
                    // rest from being tried.
                    if (TryLoadNative(depName, candidateDirs))
                    {
                        corePreloadedCount++;
                    }
                    else
                    {
                        allCoreLoaded = false;
                        logger.LogMessage($"警告：核心依赖项 {depName} 加载失败");
                    }
                }
                
                // 尝试加载可选依赖项（失败不影响主流程）
                int optionalPreloadedCount = 0;
                foreach (var depName in optionalDependencies)
                {
                    // The optional DLL only changes the counts in the log, never the return value.
                    if (TryLoadNative(depName, candidateDirs))
                    {
                        optionalPreloadedCount++;
                    }
                    else
                    {
                        logger.LogMessage($"信息：可选依赖项 {depName} 加载失败，但不影响程序运行");
                    }
                }
                
                var totalLoaded = corePreloadedCount + optionalPreloadedCount;
                var totalDeps = coreDependencies.Length + optionalDependencies.Length;
                
                // The percentage is over all DLLs; for example, 2 core plus 1 optional loaded out
                // of 4 logs 3/4 (75.0%).
                logger.LogMessage($"原生依赖项预加载完成，成功率: {totalLoaded}/{totalDeps} ({(double)totalLoaded/totalDeps*100:F1}%)");
                logger.LogMessage($"核心依赖项: {corePreloadedCount}/{coreDependencies.Length}, 可选依赖项: {optionalPreloadedCount}/{optionalDependencies.Length}");
                
                // A failed core DLL is only logged. The returned value is true when at most one
                // core DLL failed, so with three core DLLs two successful loads are enough.
                if (!allCoreLoaded)
                {
                    logger.LogMessage("警告：部分核心依赖项加载失败，但继续初始化流程");
                }
                
                // 核心依赖项加载成功率决定返回值，但不影响初始化流程
                return corePreloadedCount >= coreDependencies.Length - 1; // 允许至多失败1个核心依赖项
            }
            catch (Exception ex)
            {
                logger.LogMessage($"预加载原生依赖项时发生错误: {ex.Message}");
                // Any exception outside TryLoadNative's own handlers is logged and reported as
                // false.
                return false;
            }
        }

        /// <summary>
        /// 尝试加载原生依赖项（通过路径或名称）
        /// </summary>
        /// <param name="name">原生依赖项名称</param>
        /// <param name="candidateDirs">候选目录列表</param>
        /// <returns>是否成功加载</returns>
        private bool TryLoadNative(string name, string[] candidateDirs)
        {
            // 先按完整路径探测
            foreach (var candidateDir in candidateDirs)
            {
                // Folders are tried in order: Steamsdk, then runtimes\win-x86\native, then the
                // base directory. A folder without the file is skipped without any load attempt.
                var fullPath = System.IO.Path.Combine(candidateDir, name);
                if (!System.IO.File.Exists(fullPath)) continue;
                
                try
                {
                    var handle = NativeLibrary.Load(fullPath);
                    logger.LogMessage($"✓ 成功按路径加载 {fullPath}");
                    // The handle is released at once. The call only proves that the DLL and the
                    // DLLs it depends on can be loaded from this path, and this probe keeps no
                    // reference of its own.
                    NativeLibrary.Free(handle);
                    return true;
                }
                catch (Exception ex)
                {
                    // A file that exists but cannot be loaded, for example one built for another
                    // processor architecture, moves the search on to the next folder.
                    logger.LogMessage($"✗ 按路径加载 {fullPath} 失败: {ex.Message}");
                }
            }
            
            // 兜底：按名称加载（依赖PATH）
            try
            {
                // Last resort: the runtime's normal search by name, which includes the PATH entry
                // added earlier.
                var handle = NativeLibrary.Load(name);
                logger.LogMessage($"✓ 成功按名称加载 {name}");
                NativeLibrary.Free(handle);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogMessage($"✗ 按名称加载 {name} 失败: {ex.Message}");
                return false;
            }
        }
    }
}
