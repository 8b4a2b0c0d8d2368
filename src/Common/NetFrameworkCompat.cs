/*
 * Supplies on .NET Framework 4.8 what newer WinForms and runtime APIs would provide: the
 * template's default visual-style setup, a NativeLibrary that loads and frees native libraries
 * through LoadLibraryW/FreeLibrary on Windows or dlopen/dlclose elsewhere, and a PNG save shortcut
 * for Bitmap.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace selrivia.CloudCpmputerN
{
    /// <summary>
    /// net48 没有 .NET 6 模板生成的 ApplicationConfiguration，这里给出同样的默认设置
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}

namespace selrivia.CloudCpmputerN.Common
{
    /// <summary>
    /// net48 没有 System.Runtime.InteropServices.NativeLibrary，这里按平台调用系统的加载函数
    /// </summary>
    internal static class NativeLibrary
    {
        /// <summary>
        /// Anything other than Win32NT takes the libdl path, which needs libdl.so.2 to be present.
        /// </summary>
        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        [DllImport("kernel32", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr handle);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string path, int flags);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlerror();

        [DllImport("libdl.so.2")]
        private static extern int dlclose(IntPtr handle);

        public static IntPtr Load(string libraryPath)
        {
            // RTLD_NOW resolves all symbols at load time, so a missing dependency fails here
            // rather than at the first call.
            var handle = IsWindows ? LoadLibrary(libraryPath) : dlopen(libraryPath, 2 /* RTLD_NOW */);
            if (handle == IntPtr.Zero)
            {
                // SetLastError on the import keeps the Win32 error for GetLastWin32Error; dlerror
                // gives the text of the last dlopen failure.
                var reason = IsWindows ? $"错误码 {Marshal.GetLastWin32Error()}" : Marshal.PtrToStringAnsi(dlerror());
                throw new DllNotFoundException($"无法加载 {libraryPath}: {reason}");
            }
            return handle;
        }

        public static void Free(IntPtr handle)
        {
            // The return values are ignored, so a failed free goes unreported.
            if (IsWindows) FreeLibrary(handle); else dlclose(handle);
        }
    }

    internal static class BitmapExtensions
    {
        public static void SavePng(this Bitmap bitmap, string path) => bitmap.Save(path, ImageFormat.Png);
    }
}
