/*
 * Turns start-at-logon on or off by writing or removing a value under the current user's Run key,
 * and returns false on any registry error.
 */
using Microsoft.Win32;

namespace selrivia.CloudCpmputerN.Common
{
    /// <summary>
    /// 开机启动：当前用户 Run 注册表项下的程序条目
    /// </summary>
    public static class AutoStartHelper
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string EntryName = "selrivia.CloudComputerN";

        public static bool SetAutoStart(bool enable)
        {
            try
            {
                using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath);
                if (enable)
                {
                    // The path is quoted so that folders with spaces start correctly.
                    runKey.SetValue(EntryName, $"\"{Application.ExecutablePath}\"");
                }
                else
                {
                    // false: no error if the value is already gone.
                    runKey.DeleteValue(EntryName, false);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
