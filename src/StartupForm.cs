/*
 * Shows a borderless, top-most splash whose pixels go straight to a layered window through
 * UpdateLayeredWindow, plays a loading animation in it, then hands over to a WebViewForm. On Load
 * it records the start time and runs StartInitialization once. That loads the WebP file, else the
 * GIF, else a transparent placeholder, then raises OnInitializationRequested unless test mode is
 * set. Outside code answers through CompleteInitialization from any thread. That call moves to the
 * UI thread, holds the splash until five seconds after Load, then SwitchToWebView stops the timer,
 * shows the web view and hides this form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json;
using selrivia.CloudCpmputerN.Services;
using selrivia.CloudCpmputerN.Common;
using selrivia.CloudCpmputerN.CloudSDK;
using selrivia.CloudCpmputerN.Common.Log;

namespace selrivia.CloudCpmputerN
{
    public class StartupForm : Form
    {
        /// <summary>
        /// Created only for an animated WebP with more than one frame; SwitchToWebView and
        /// CleanupResources stop, dispose and null it.
        /// </summary>
        private System.Windows.Forms.Timer? animationTimer;
        private WebViewForm? webViewForm;
        /// <summary>
        /// One-shot guard for StartInitialization, so the animation is loaded and the request
        /// raised at most once per form.
        /// </summary>
        private bool isInitialized = false;
        private Image? animationImage;
        private bool isWebPAnimation = false;
        private WebPWrapper? webpWrapper;
        /// <summary>
        /// Index of the WebP frame on screen; it starts at 0 because the first frame is drawn at
        /// load, so the first tick shows frame 1.
        /// </summary>
        private int currentFrame = 0;
        private ILogger logger;
        /// <summary>
        /// Set in StartupForm_Load; if CompleteInitialization runs before Load it is still default,
        /// the elapsed time is huge and the switch happens at once.
        /// </summary>
        private DateTime startTime; // Track when the form started showing
        
        // Animation settings
        private const string WEBP_ANIMATION_FILE = "Resources/loading_animation.webp";
        private const string GIF_ANIMATION_FILE = "Resources/loading_animation.gif";
        /// <summary>
        /// Every WebP frame is held for one tick, so a 24-frame file loops in 2.4 seconds.
        /// </summary>
        private const int ANIMATION_INTERVAL = 100; // ms
        /// <summary>
        /// Counted from Load: if initialization finishes 1200 ms after Load, the switch waits
        /// another 3800 ms.
        /// </summary>
        private const int MINIMUM_DISPLAY_TIME_MS = 5000; // Minimum 5 seconds display time

        /// <summary>
        /// When true, StartInitialization never raises OnInitializationRequested, so this form
        /// never asks for initialization and the animation keeps looping until the form is closed.
        /// </summary>
        public static bool IsAnimationLoopTestMode = false;

        /// <summary>
        /// These imports let SetBitmap build a memory DC compatible with the screen, hold a 32-bit
        /// DIB in it and give its pixels to the layered window.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", ExactSpelling = true, SetLastError = true)]
        private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref Point pptDst, ref Size psize, IntPtr hdcSrc, ref Point pptSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);

        [DllImport("user32.dll", EntryPoint = "GetDC", ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ReleaseDC", ExactSpelling = true)]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC", ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr CreateCompatibleDC(IntPtr hDC);

        [DllImport("gdi32.dll", EntryPoint = "DeleteDC", ExactSpelling = true, SetLastError = true)]
        private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll", EntryPoint = "SelectObject", ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);

        [DllImport("gdi32.dll", EntryPoint = "DeleteObject", ExactSpelling = true, SetLastError = true)]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// SetBitmap passes 0 (DIB_RGB_COLORS) as the usage; ppvBits receives the DIB's pixel
        /// memory, which SetBitmap fills by hand.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "CreateDIBSection", SetLastError = true)]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, [In] ref BITMAPINFO pbmi, uint pile, out IntPtr ppvBits, IntPtr hSection, uint dwOffset);

        /// <summary>
        /// Mirrors the native header field for field in default sequential layout; SetBitmap leaves
        /// every field it does not set at zero.
        /// </summary>
        private struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        private struct BITMAPINFO
        {
            public BITMAPINFOHEADER bmiHeader;
            /// <summary>
            /// One int slot for the colour table, which a 32-bit BI_RGB bitmap does not read.
            /// </summary>
            public int bmiColors;
        }

        /// <summary>
        /// Pack = 1 keeps the four bytes in a row so the struct passed by ref matches the native
        /// layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BLENDFUNCTION
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // WS_EX_LAYERED must be present when the handle is created, or UpdateLayeredWindow
                // fails for this window.
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_LAYERED;
                return cp;
            }
        }

        private const int WS_EX_LAYERED = 0x80000;
        /// <summary>
        /// ULW_ALPHA makes UpdateLayeredWindow blend with the BLENDFUNCTION; AC_SRC_ALPHA there
        /// tells it to use each pixel's alpha.
        /// </summary>
        private const int ULW_ALPHA = 0x02;
        private const byte AC_SRC_OVER = 0x00;
        private const byte AC_SRC_ALPHA = 0x01;

        /// <summary>
        /// Replaces the whole window image with the bitmap: convert to premultiplied ARGB, copy
        /// into a top-down DIB selected into a memory DC, then call UpdateLayeredWindow, which also
        /// sizes the window to the bitmap.
        /// </summary>
        private void SetBitmap(Bitmap bitmap)
        {
            // A null bitmap leaves the window's current image unchanged.
            if (bitmap == null) return;

            // Ensure the bitmap is 32bpp premultiplied ARGB
            Bitmap tempBitmap = bitmap;
            bool disposeTemp = false;
            // Per-pixel alpha in UpdateLayeredWindow expects premultiplied colour, so other
            // formats are redrawn into a 32bppPArgb copy that this method owns and disposes.
            if (bitmap.PixelFormat != PixelFormat.Format32bppPArgb)
            {
                tempBitmap = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format32bppPArgb);
                using (Graphics g = Graphics.FromImage(tempBitmap))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    // Clearing first keeps untouched areas at alpha 0, so they stay see-through.
                    g.Clear(Color.Transparent);
                    g.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                }
                disposeTemp = true;
            }

            Size size = tempBitmap.Size;
            BITMAPINFO bmpInfo = new BITMAPINFO();
            bmpInfo.bmiHeader.biSize = Marshal.SizeOf(typeof(BITMAPINFOHEADER));
            bmpInfo.bmiHeader.biWidth = size.Width;
            // A negative height makes the DIB top-down, so its rows come in the same order as
            // LockBits rows and can be copied as one block.
            bmpInfo.bmiHeader.biHeight = -size.Height; // Negative height for top-down DIB
            bmpInfo.bmiHeader.biPlanes = 1;
            bmpInfo.bmiHeader.biBitCount = 32;
            bmpInfo.bmiHeader.biCompression = 0; // BI_RGB

            // The screen DC serves both as the template for the memory DC and as the destination
            // DC for UpdateLayeredWindow.
            IntPtr bmpHandle = GetDC(IntPtr.Zero);
            IntPtr memDc = CreateCompatibleDC(bmpHandle);
            IntPtr dib = IntPtr.Zero;
            
            // Create a DIB section
            IntPtr hBitmap = CreateDIBSection(memDc, ref bmpInfo, 0, out dib, IntPtr.Zero, 0);
            // The DIB must be selected into memDc, because UpdateLayeredWindow reads the source
            // pixels from that DC; the old bitmap is kept so it can be put back.
            IntPtr oldBitmap = SelectObject(memDc, hBitmap);

            try
            {
                // Copy bitmap data directly
                BitmapData bmpData = tempBitmap.LockBits(
                    new Rectangle(0, 0, size.Width, size.Height),
                    ImageLockMode.ReadOnly,
                    PixelFormat.Format32bppPArgb);

                // For 32 bits per pixel the stride is width times 4 with no padding, matching the
                // DIB row size: a 300x300 bitmap gives 1200 bytes per row and 360000 bytes in all.
                int srcStride = Math.Abs(bmpData.Stride);
                int totalBytes = srcStride * size.Height;

                byte[] pixelData = new byte[totalBytes];
                // Copies through a managed array: first from the locked GDI+ bits, then into the
                // DIB memory.
                Marshal.Copy(bmpData.Scan0, pixelData, 0, totalBytes);
                Marshal.Copy(pixelData, 0, dib, totalBytes);
                
                tempBitmap.UnlockBits(bmpData);

                Point destPoint = new Point(0, 0);
                // The window's current screen position is kept as the destination, and the source
                // starts at the DIB's origin.
                Point sourcePoint = new Point(this.Left, this.Top);
                
                BLENDFUNCTION blend = new BLENDFUNCTION();
                blend.BlendOp = AC_SRC_OVER;
                blend.BlendFlags = 0;
                // 255 leaves the per-pixel alpha as the only transparency.
                blend.SourceConstantAlpha = 255; // Global alpha
                blend.AlphaFormat = AC_SRC_ALPHA; // Per-pixel alpha

                UpdateLayeredWindow(this.Handle, bmpHandle, ref sourcePoint, ref size, memDc, ref destPoint, 0, ref blend, ULW_ALPHA);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the window keeps its previous image.
                LogToFile("SetBitmap error: " + ex.Message);
            }
            finally
            {
                // The old bitmap is selected back before the DIB is deleted, because a bitmap
                // still selected into a DC cannot be deleted.
                ReleaseDC(IntPtr.Zero, bmpHandle);
                SelectObject(memDc, oldBitmap);
                DeleteObject(hBitmap);
                DeleteDC(memDc);
                if (disposeTemp) tempBitmap.Dispose();
            }
        }

        /// <summary>
        /// OnInitializationRequested is raised synchronously on the UI thread from
        /// StartInitialization.
        /// </summary>
        public event Action? OnInitializationRequested;
        public event Action<CloudStreamClient?, bool>? OnInitializationComplete;
        
        public StartupForm(ILogger logger)
        {
            // Both setup methods run before Load is wired, so the first Show triggers
            // StartupForm_Load and with it the whole start-up flow.
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            InitializeLoadingForm();
            InitializeStartupWindow();
            this.Load += StartupForm_Load;
        }

        private void LogToFile(string message)
        {
            // Prefixes every line so splash messages can be told apart in the shared log.
            logger?.LogMessage($"[StartupUI] {message}");
        }

        private void LogToFile(LogLevel level, string message)
        {
            logger?.LogMessage(level, $"[StartupUI] {message}");
        }

        /// <summary>
        /// Only logs the status; nothing on the window changes.
        /// </summary>
        public void UpdateStatus(string status)
        {
            LogToFile($"状态更新: {status}");
        }

        /// <summary>
        /// Can be called from any thread; the elapsed time since Load decides whether to switch now
        /// or after a delay.
        /// </summary>
        public void CompleteInitialization(CloudStreamClient? cloudClient, bool success)
        {
            if (this.InvokeRequired)
            {
                // Invoke blocks the caller until the UI-thread call, including any immediate
                // switch, has finished.
                this.Invoke(new Action<CloudStreamClient?, bool>(CompleteInitialization), cloudClient, success);
                return;
            }

            LogToFile($"初始化完成，成功: {success}");

            // Check if minimum display time has elapsed
            TimeSpan elapsed = DateTime.Now - startTime;
            // Elapsed 1200 ms gives 5000 - 1200 = 3800 ms left; elapsed 6000 ms gives -1000, so
            // the else branch switches at once.
            int remainingTime = MINIMUM_DISPLAY_TIME_MS - (int)elapsed.TotalMilliseconds;

            if (remainingTime > 0)
            {
                LogToFile($"Initialization completed quickly. Waiting for {remainingTime}ms to meet minimum display time.");
                // The continuation is not tied to the UI thread, so it checks InvokeRequired
                // before touching the form.
                Task.Delay(remainingTime).ContinueWith(t =>
                {
                    if (this.InvokeRequired)
                    {
                        this.Invoke(new Action(() => SwitchToWebView(cloudClient, success)));
                    }
                    else
                    {
                        SwitchToWebView(cloudClient, success);
                    }
                });
            }
            else
            {
                // Already displayed long enough, switch immediately
                SwitchToWebView(cloudClient, success);
            }
        }

        /// <summary>
        /// Runs once, on first show; start time and initialization are both tied to it.
        /// </summary>
        private void StartupForm_Load(object? sender, EventArgs e)
        {
            LogToFile("StartupForm_Load called");
            LogToFile($"Form bounds: {this.Bounds}");
            LogToFile($"Form visible: {this.Visible}");
            LogToFile($"Form TopMost: {this.TopMost}");
            LogToFile($"Form ShowInTaskbar: {this.ShowInTaskbar}");
            // Recorded before StartInitialization so the animation load counts toward the minimum
            // display time.
            this.startTime = DateTime.Now; // Record the time when form loads
            StartInitialization();
        }

        /// <summary>
        /// 初始化启动窗体UI（加载动画）
        /// </summary>
        private void InitializeLoadingForm()
        {
            // Sets window style, size, position and icon; SetBitmap later resizes the window to
            // the size of the bitmap it shows.
            LogToFile("InitializeLoadingForm started");
            
            this.SuspendLayout();
            
            // 基本窗体设置
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            // Once UpdateLayeredWindow has supplied the pixels, the window shows that bitmap
            // instead of a painted background, so these colour settings are not what users see.
            this.TransparencyKey = Color.Empty; // 清除透明键
            this.BackColor = SystemColors.Control;
            this.ClientSize = new Size(300, 300); // 长宽300px
            
            this.FormBorderStyle = FormBorderStyle.None; // 无边框
            this.Name = "StartupForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "演示云桌面";
            
            // 确保窗体始终显示在最前面
            this.TopMost = true;
            this.ShowInTaskbar = false;
            
            // Set Icon from resources
            try 
            {
                // A failure here is logged and the form keeps its default icon.
                this.Icon = selrivia.CloudCpmputerN.Properties.Resources.app_icon;
                LogToFile("StartupForm icon set successfully from resources");
            }
            catch (Exception ex)
            {
                LogToFile("Failed to set StartupForm icon from resources: " + ex.Message);
            }
            
            this.ResumeLayout(false);
            
            LogToFile("InitializeLoadingForm completed");
        }

        /// <summary>
        /// 初始化启动窗口UI
        /// </summary>
        private void InitializeStartupWindow()
        {
            LogToFile("InitializeStartupWindow started");
            // Applies the same style again; with no border, an outer size of 300x300 equals the
            // client size set earlier.
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ShowInTaskbar = false;
            this.Size = new Size(300, 300);
            this.TopMost = true;
            LogToFile("InitializeStartupWindow completed");
        }

        /// <summary>
        /// 启动初始化流程
        /// </summary>
        private void StartInitialization()
        {
            LogToFile("StartInitialization started");
            try
            {
                // Guards against a second run if Load is raised again.
                if (isInitialized)
                {
                    return;
                }
                
                // Set before the animation loads, so an exception below still counts as the one
                // attempt.
                isInitialized = true;
                
                // 启动动画显示
                LogToFile("Loading animation...");
                LoadAnimation();
                
                // Check for test mode flag before triggering external initialization
                if (IsAnimationLoopTestMode)
                {
                    LogToFile("【测试模式】已启用动画循环测试模式，跳过初始化请求，将无限播放启动动画。");
                    return;
                }

                // 通知外部服务开始初始化
                LogToFile("Requesting initialization from external service...");
                // Handlers run on the UI thread; a handler that blocks also halts the animation
                // timer and window messages until it returns.
                OnInitializationRequested?.Invoke();
            }
            catch (Exception ex)
            {
                LogToFile("StartInitialization error: " + ex.Message);
            }
        }

        /// <summary>
        /// 加载启动动画
        /// </summary>
        private void LoadAnimation()
        {
            // Chooses the animation source, with the placeholder as the fallback for missing files
            // and for any exception.
            LogToFile("LoadAnimation started");
            try
            {
                // 尝试加载WebP动画
                string webpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WEBP_ANIMATION_FILE);
                string gifPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GIF_ANIMATION_FILE);
                
                LogToFile($"Checking WebP file: {webpPath}");
                LogToFile($"WebP file exists: {File.Exists(webpPath)}");
                LogToFile($"Checking GIF file: {gifPath}");
                LogToFile($"GIF file exists: {File.Exists(gifPath)}");
                
                if (File.Exists(webpPath))
                {
                    LogToFile("Loading WebP animation");
                    LoadWebPAnimation(webpPath);
                }
                else if (File.Exists(gifPath))
                {
                    LogToFile("Loading GIF animation");
                    LoadGifAnimation(gifPath);
                }
                else
                {
                    // 如果没有找到动画文件，创建一个简单的动画
                    LogToFile("No animation files found, creating placeholder");
                    CreatePlaceholderAnimation();
                }
            }
            catch (Exception ex)
            {
                LogToFile("LoadAnimation error: " + ex.Message);
                // 创建占位动画
                CreatePlaceholderAnimation();
            }
        }

        /// <summary>
        /// 创建占位动画
        /// </summary>
        private void CreatePlaceholderAnimation()
        {
            // Sets a 1x1 fully transparent image, which also shrinks the layered window to 1x1, so
            // nothing is visible.
            LogToFile("CreatePlaceholderAnimation started");
            try
            {
                // Create a transparent 1x1 bitmap for the layered window
                using Bitmap dummyBitmap = new Bitmap(1, 1);
                using (Graphics g = Graphics.FromImage(dummyBitmap))
                {
                    g.Clear(Color.Transparent);
                }
                SetBitmap(dummyBitmap);
                LogToFile("Placeholder animation created (Transparent)");
            }
            catch (Exception ex)
            {
                LogToFile("CreatePlaceholderAnimation error: " + ex.Message);
            }
        }

        /// <summary>
        /// 加载WebP动画
        /// </summary>
        private void LoadWebPAnimation(string filePath)
        {
            // Decodes the file through WebPWrapper, shows the first frame at once, and starts the
            // frame timer only for animated content with more than one frame.
            LogToFile($"LoadWebPAnimation started: {filePath}");
            try
            {
                LogToFile("Creating WebPWrapper...");
                webpWrapper = new WebPWrapper();
                
                LogToFile("Reading WebP file bytes...");
                byte[] webpBytes = File.ReadAllBytes(filePath);
                LogToFile($"WebP file size: {webpBytes.Length} bytes");
                
                LogToFile("Loading WebP from bytes...");
                // A null result leads to the placeholder below.
                Bitmap firstBitmap = webpWrapper.LoadFromBytes(webpBytes);
                
                LogToFile($"WebP loaded, frame count: {webpWrapper.FrameCount}");
                LogToFile($"WebP is animated: {webpWrapper.IsAnimated}");
                
                if (firstBitmap != null)
                {
                    LogToFile("Setting first frame as image...");
                    
                    isWebPAnimation = true;
                    // The first frame is kept in animationImage so CleanupResources can dispose
                    // it.
                    animationImage = firstBitmap;
                    SetBitmap((Bitmap)animationImage);
                    
                    LogToFile("First frame set successfully");
                    
                    // Start animation timer if it's animated
                    if (webpWrapper.IsAnimated && webpWrapper.FrameCount > 1)
                    {
                        LogToFile("Starting animation timer...");
                        animationTimer = new System.Windows.Forms.Timer();
                        animationTimer.Interval = ANIMATION_INTERVAL;
                        // Ticks run on the UI thread, so SetBitmap uses the handle directly
                        // without marshalling.
                        animationTimer.Tick += (s, e) => {
                            try
                            {
                                // CleanupResources nulls the wrapper, so a tick after cleanup does
                                // nothing.
                                if (webpWrapper != null && webpWrapper.FrameCount > 0)
                                {
                                    currentFrame++;
                                    // With 24 frames, index 23 becomes 24 and wraps to 0, giving
                                    // an endless loop.
                                    if (currentFrame >= webpWrapper.FrameCount)
                                    {
                                        currentFrame = 0;
                                    }
                                    
                                    Bitmap? frame = webpWrapper.GetFrame(currentFrame);
                                    if (frame != null)
                                    {
                                        SetBitmap(frame);
                                        LogToFile(LogLevel.Debug, $"显示第 {currentFrame + 1}/{webpWrapper.FrameCount} 帧");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed frame is logged and the next tick tries the frame after
                                // it.
                                LogToFile("Animation timer error: " + ex.Message);
                            }
                        };
                        animationTimer.Start();
                        LogToFile("WebP animation timer started");
                    }
                    else
                    {
                        LogToFile("WebP is static image");
                    }
                }
                else
                {
                    LogToFile("Failed to load WebP, creating placeholder");
                    CreatePlaceholderAnimation();
                }
            }
            catch (Exception ex)
            {
                LogToFile("LoadWebPAnimation error: " + ex.Message);
                LogToFile("LoadWebPAnimation stack trace: " + ex.StackTrace);
                // Any decode or file error falls back to the transparent placeholder.
                CreatePlaceholderAnimation();
            }
        }

        /// <summary>
        /// 加载GIF动画
        /// </summary>
        private void LoadGifAnimation(string filePath)
        {
            // Shows the GIF's first frame once; no timer is created on this path.
            LogToFile($"LoadGifAnimation started: {filePath}");
            try
            {
                // GDI+ keeps the file open until the image is disposed; CleanupResources disposes
                // it.
                animationImage = Image.FromFile(filePath);
                
                // new Bitmap copies the current (first) frame, and it can be freed right away
                // because SetBitmap has already copied its pixels into the layered window.
                using (var firstFrame = new Bitmap(animationImage))
                {
                    SetBitmap(firstFrame);
                }
                
                isWebPAnimation = false;
                
                LogToFile("GIF animation loaded");
            }
            catch (Exception ex)
            {
                LogToFile("LoadGifAnimation error: " + ex.Message);
                CreatePlaceholderAnimation();
            }
        }

        /// <summary>
        /// 切换到WebView界面
        /// </summary>
        private void SwitchToWebView(CloudStreamClient? cloudClient, bool initializationSuccess)
        {
            // Runs on the UI thread in every call path from CompleteInitialization.
            LogToFile("SwitchToWebView started");
            try
            {
                // Stop animation
                if (animationTimer != null)
                {
                    animationTimer.Stop();
                    animationTimer.Dispose();
                    animationTimer = null;
                    LogToFile("Animation timer stopped");
                }
                
                // Create WebView form using CloudStreamClient
                WebViewService webViewService = new WebViewService(logger, cloudClient);
                webViewForm = new WebViewForm(logger, webViewService);
                LogToFile($"WebViewForm created with cloudClient: {cloudClient != null}, success: {initializationSuccess}");
                
                webViewForm.Show();
                LogToFile("WebViewForm shown");
                
                // Hide rather than Close keeps this form and its animation objects alive; they are
                // released only when the form is disposed.
                this.Hide();
                LogToFile("StartupForm hidden");
            }
            catch (Exception ex)
            {
                // Without a main window the top-most splash would stay forever, so the program
                // ends instead.
                LogToFile("SwitchToWebView error: " + ex.Message);
                Application.Exit();
            }
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        private void CleanupResources()
        {
            // Each member is nulled after disposal, so a second call finds nothing left to
            // release.
            LogToFile("StartupForm CleanupResources called");
            try
            {
                if (animationTimer != null)
                {
                    animationTimer.Stop();
                    animationTimer.Dispose();
                    animationTimer = null;
                }
                if (animationImage != null)
                {
                    animationImage.Dispose();
                    animationImage = null;
                }
                if (webpWrapper != null)
                {
                    webpWrapper.Dispose();
                    webpWrapper = null;
                }
            }
            catch (Exception ex)
            {
                LogToFile("CleanupResources error: " + ex.Message);
            }
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The container is freed only on an explicit dispose; CleanupResources then runs on
            // both paths, before the base form releases the window.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            CleanupResources();
            base.Dispose(disposing);
        }

        private IContainer components = null;

        /// <summary>
        /// 初始化启动窗体组件
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(300, 300);
            this.Text = "启动窗口";
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.TopMost = true;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        }
    }
}
