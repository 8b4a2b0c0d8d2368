/*
 * Reads the executing assembly's file version as major.minor.build and folds it into a small
 * integer code, with fixed fallback values when reading or parsing fails.
 */
using System.Diagnostics;
using System.Reflection;

namespace selrivia.CloudCpmputerN.Common
{
    /// <summary>
    /// 版本管理类
    /// </summary>
    public class Versions
    {
        /// <summary>
        /// 获取当前版本号
        /// </summary>
        public static string GetCurrentVersion()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
                return $"{versionInfo.FileMajorPart}.{versionInfo.FileMinorPart}.{versionInfo.FileBuildPart}";
            }
            catch
            {
                return "1.0.0";
            }
        }

        /// <summary>
        /// 获取当前版本代码
        /// </summary>
        public static int GetCurrentVersionCode()
        {
            try
            {
                var version = GetCurrentVersion();
                var parts = version.Split('.');
                if (parts.Length >= 3 && 
                    int.TryParse(parts[0], out int major) && 
                    int.TryParse(parts[1], out int minor) && 
                    int.TryParse(parts[2], out int build))
                {
                    // Each part has a fixed weight: 2.1.5 gives 200 + 10 + 5 = 215, and the
                    // fallback version 1.0.0 gives 100, the same value as the failure returns
                    // below.
                    return major * 100 + minor * 10 + build;
                }
                return 100;
            }
            catch
            {
                return 100;
            }
        }
    }
}
