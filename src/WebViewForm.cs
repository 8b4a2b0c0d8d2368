/*
 * Hosts a borderless, rounded 1280x800 WinForms window that embeds a WebView2 browser, a tray icon
 * and a two-way message bridge between the loaded page and WebViewService. On first show it checks
 * for the runtime and creates the WebView2 control. It then hands the control to the service,
 * creates a browser environment with a per-user data folder, injects script objects that post JSON
 * messages, navigates to the configured or default page and asks the service for updates. Messages
 * from the page pass through CoreWebView2_WebMessageReceived to the service, while the service's
 * status, progress and navigation events are marshalled back to the UI thread as script calls or
 * navigations. A user close minimises the window, and the tray menu's exit item ends the
 * application; other members offer top-most, maximise, tray hiding, page-driven dragging and
 * awaited navigation.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using selrivia.CloudCpmputerN.Common;
using selrivia.CloudCpmputerN.Common.Log;
using selrivia.CloudCpmputerN.Services;
using static selrivia.CloudCpmputerN.UI.UpdateConfirmForm;

namespace selrivia.CloudCpmputerN
{
    /// <summary>
    /// WebView窗口，用于显示云电脑客户端
    /// </summary>
    public class WebViewForm : Form
    {
        /// <summary>
        /// Set non-null by the constructor, which throws ArgumentNullException when no logger is
        /// given.
        /// </summary>
        private readonly ILogger? logger;
        /// <summary>
        /// Created in CreateWebView2Control during the Shown handler, so it stays null until the
        /// form is first shown; members reached from outside or from service events check it or its
        /// CoreWebView2 for null before use.
        /// </summary>
        private WebView2? webView;
        private NotifyIcon? trayIcon;
        /// <summary>
        /// True between a startDrag and an endDrag message from the page; dragMove messages are
        /// ignored while it is false.
        /// </summary>
        private bool isDragging = false;
        private Point lastCursorPos;
        private Point lastMousePosition;
        private Point initialWindowLocation;
        private Point lastValidLocation;
        /// <summary>
        /// Time of the last dragMove that passed the throttle; startDrag resets it to MinValue so
        /// the first move of a drag is never throttled.
        /// </summary>
        private DateTime lastDragMoveTime = DateTime.MinValue;
        /// <summary>
        /// A move arriving less than 16 ms after the last accepted one is dropped, which caps
        /// window moves at about 62 per second.
        /// </summary>
        private const int dragMoveThrottleMs = 16; // 拖动移动事件节流时间(毫秒) - 提高响应性

        // 添加拖动优化相关字段
        private const int minDragDistance = 2; // 最小拖拽距离(像素)
        /// <summary>
        /// Supplied by the constructor and disposed in Dispose, so this form owns it; it receives
        /// the WebView2 instance in InitializeWebViewAsync and gets every message the page posts.
        /// </summary>
        private WebViewService? webViewService;
        /// <summary>
        /// Window state stored at the end of the previous deferred Resize pass; it starts as Normal
        /// and lets that pass detect a restore from minimised.
        /// </summary>
        private FormWindowState _lastWindowState;
        /// <summary>
        /// Created once in the Load handler and hidden together with the form in HideToTray.
        /// </summary>
        private selrivia.CloudCpmputerN.UI.ShadowForm? shadowForm;
        private System.ComponentModel.IContainer? components;


        /// <summary>
        /// Order matters: InitializeComponent loads the icon from resources before InitializeUI
        /// builds the tray icon from this.Icon, and service events are subscribed only after the UI
        /// is set up.
        /// </summary>
        public WebViewForm(ILogger logger, WebViewService webViewService)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.webViewService = webViewService ?? throw new ArgumentNullException(nameof(webViewService));

            InitializeComponent();
            InitializeUI();
            SubscribeToServiceEvents();
        }

        /// <summary>
        /// Null until the form has been shown and CreateWebView2Control has run.
        /// </summary>
        public WebView2? WebView => webView;

        private void InitializeUI()
        {
            // 设置窗口属性
            Text = AppConfigManager.Instance.GetGlobalConfig().trayIconText ?? "solbelor.云电脑";
            // Sets the outer size; with the border removed in InitializeComponent this equals the
            // 1280x800 client size, and ForceWindowSize applies it again when the form is shown.
            Size = new Size(1280, 800);
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = true;
            ShowInTaskbar = true;
            BackColor = Color.Black;
            // The 2-pixel padding matches the 2-pixel inset that CreateWebView2Control gives the
            // browser, leaving a black band around it.
            Padding = new Padding(2);

            // 配置窗体样式以支持阴影效果
            SetControlStyles();

            // 添加托盘图标
            AddTrayIcon();

            // 注册事件
            Shown += WebViewForm_Shown;
            // Handled so that a user close only minimises the window instead of ending the
            // program.
            FormClosing += WebViewForm_FormClosing;
            Load += WebViewForm_Load;
            Resize += WebViewForm_Resize;
            LocationChanged += WebViewForm_LocationChanged;
        }

        /// <summary>
        /// Makes the form paint itself only in WM_PAINT, double-buffered, and repaint fully on
        /// every resize, which limits flicker while the rounded region is rebuilt during resizing.
        /// </summary>
        private void SetControlStyles()
        {
            // 禁用背景擦除
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);

            // 启用用户绘制
            SetStyle(ControlStyles.UserPaint, true);

            // 启用双缓冲绘制
            SetStyle(ControlStyles.DoubleBuffer, true);

            // 调整大小时重绘
            SetStyle(ControlStyles.ResizeRedraw, true);


        }

        /// <summary>
        /// Builds the notification-area icon, which stays visible for the form's lifetime and is
        /// disposed in Dispose. Its menu shows the window or calls Application.Exit; a left click
        /// toggles between ShowForm and HideToTray, and a double click always shows.
        /// </summary>
        private void AddTrayIcon()
        {
            // 创建托盘图标
            trayIcon = new NotifyIcon
            {
                Icon = this.Icon,
                Text = AppConfigManager.Instance.GetGlobalConfig().trayIconText ?? "solbelor.云电脑",
                Visible = true
            };

            // 创建托盘菜单
            var contextMenu = new ContextMenuStrip();
            contextMenu.Items.Add("显示", null, (s, e) => ShowForm());
            // A lone "-" is turned into a menu separator by ToolStripItemCollection.
            contextMenu.Items.Add("-");
            // Application.Exit closes forms with CloseReason.ApplicationExitCall, so
            // WebViewForm_FormClosing lets it through instead of cancelling it as it does for user
            // closes.
            contextMenu.Items.Add("退出", null, (s, e) => Application.Exit());
            trayIcon.ContextMenuStrip = contextMenu;

            // 双击托盘图标显示窗口
            trayIcon.DoubleClick += (s, e) => ShowForm();

            // 处理鼠标点击事件，确保左键单击也能显示窗口
            trayIcon.MouseClick += (s, e) =>
            {
                // 左键单击
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    // 如果窗口最小化或隐藏，则显示；否则将其隐藏到托盘
                    if (WindowState == FormWindowState.Minimized || !Visible || !ShowInTaskbar)
                    {
                        // Reached when the form is minimised, hidden, or out of the taskbar as
                        // HideToTray leaves it.
                        ShowForm();
                    }
                    else
                    {
                        // A visible, non-minimised window goes to the tray, so repeated left
                        // clicks alternate between showing and hiding.
                        HideToTray();
                    }
                }
            };
        }

        /// <summary>
        /// 订阅服务事件
        /// </summary>
        private void SubscribeToServiceEvents()
        {
            // The three service events feed the page: status text and progress become script
            // calls, and navigation requests become direct navigations.
            if (webViewService != null)
            {
                webViewService.OnStatusUpdate += HandleStatusUpdate;
                webViewService.OnProgressUpdate += HandleProgressUpdate;
                webViewService.OnNavigationRequested += HandleNavigationRequested;
            }
        }

        /// <summary>
        /// 处理状态更新事件
        /// </summary>
        private void HandleStatusUpdate(string status)
        {
            // The service may raise this off the UI thread; BeginInvoke queues the work on the UI
            // thread and returns at once, and the update is skipped if the browser core does not
            // exist yet.
            BeginInvoke(() =>
            {
                try
                {
                    if (webView?.CoreWebView2 != null)
                    {
                        // Serialising the status as JSON yields a quoted, escaped JavaScript
                        // string literal, so quotes, backslashes and line breaks reach the page's
                        // updateStatus unchanged instead of breaking the script.
                        webView.CoreWebView2.ExecuteScriptAsync($"updateStatus({Newtonsoft.Json.JsonConvert.SerializeObject(status)})");
                    }
                }
                catch (Exception ex)
                {
                    logger?.LogMessage($"[WebViewForm] 更新状态失败: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// 处理进度更新事件
        /// </summary>
        private void HandleProgressUpdate(int step)
        {
            BeginInvoke(() =>
            {
                try
                {
                    if (webView?.CoreWebView2 != null)
                    {
                        // Each step counts as 20 percent: step 3 sends updateProgress(60) and step
                        // 5 sends 100; the value is not clamped, so step 6 would send 120.
                        int progress = step * 20;
                        webView.CoreWebView2.ExecuteScriptAsync($"updateProgress({progress})");
                    }
                }
                catch (Exception ex)
                {
                    logger?.LogMessage($"[WebViewForm] 更新进度失败: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// 处理导航请求事件
        /// </summary>
        private void HandleNavigationRequested(string url)
        {
            // Navigates directly on the UI thread; a request that arrives before the core exists
            // is dropped, not queued.
            BeginInvoke(() =>
            {
                if (webView?.CoreWebView2 != null)
                {
                    webView.CoreWebView2.Navigate(url);
                }
            });
        }

        /// <summary>
        /// async void because it is an event handler; InitializeWebViewAsync catches and reports
        /// its own errors, so they do not reach the message loop.
        /// </summary>
        private async void WebViewForm_Shown(object? sender, EventArgs e)
        {
            // 强制设置窗口大小并居中
            ForceWindowSize();

            // 初始化WebView2（加载本地HTML文件）
            await InitializeWebViewAsync();
        }

        /// <summary>
        /// Load runs before the first Shown, so the rounded region and the shadow exist before the
        /// window appears; the null check keeps one ShadowForm per form.
        /// </summary>
        private void WebViewForm_Load(object? sender, EventArgs e)
        {
            // 设置窗口为圆角矩形形状
            ApplyRoundedCorners();

            // 在窗口加载后初始化阴影，确保窗口尺寸已经确定
            if (shadowForm == null)
            {
                shadowForm = new selrivia.CloudCpmputerN.UI.ShadowForm(this, 20);
            }
        }

        /// <summary>
        /// DWMWA_WINDOW_CORNER_PREFERENCE and DWMWCP_ROUND are the attribute and value that
        /// ApplyRoundedCorners passes to DwmSetWindowAttribute.
        /// </summary>
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWA_BORDER_COLOR = 34;
        private const int DWMWCP_ROUND = 2;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        /// <summary>
        /// ApplyRoundedCorners builds a native rounded region with CreateRoundRectRgn and frees
        /// that handle with DeleteObject once the form holds its own Region.
        /// </summary>
        [DllImport("Gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
        private static extern IntPtr CreateRoundRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect,
            int nWidthEllipse, int nHeightEllipse);

        [DllImport("Gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr hObject);

        [DllImport("dwmapi.dll", EntryPoint = "DwmExtendFrameIntoClientArea")]
        public static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref MARGINS pMarInset);

        /// <summary>
        /// Called with an int passed by reference and a size of 4, the byte size of that int.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        [DllImport("dwmapi.dll", EntryPoint = "DwmIsCompositionEnabled")]
        public static extern int DwmIsCompositionEnabled(ref int pfEnabled);

        public struct MARGINS
        {
            public int leftWidth;
            public int rightWidth;
            public int topHeight;
            public int bottomHeight;
        }

        /// <summary>
        /// Deferred with BeginInvoke so it runs after the current Resize event returns, when Width,
        /// Height and WindowState already hold their new values.
        /// </summary>
        private void WebViewForm_Resize(object? sender, EventArgs e)
        {
            BeginInvoke(() =>
            {
                // 窗口大小改变时重新应用圆角效果
                ApplyRoundedCorners();

                // 窗口处于正常状态时重绘
                if (WindowState == FormWindowState.Normal)
                {
                    Invalidate();

                    // 如果从最小化状态恢复，激活窗口以修复 WebView 显示问题
                    if (_lastWindowState == FormWindowState.Minimized)
                    {
                        // Trace: a minimise stores Minimized in _lastWindowState; the next restore
                        // finds Normal with Minimized stored, so it activates once and then stores
                        // Normal.
                        Activate();
                    }
                }

                // Stored on every pass, Maximized included, so only a direct change from Minimized
                // to Normal triggers Activate.
                _lastWindowState = WindowState;
            });
        }

        private void WebViewForm_LocationChanged(object? sender, EventArgs e)
        {
        }

        private void WebViewForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Only user closes such as the title-bar button, Alt+F4 or the taskbar's close are
                // cancelled; other reasons, e.g. Application.Exit or Windows shutdown, close the
                // form normally.
                e.Cancel = true;
                // 不关闭窗口，而是最小化
                this.WindowState = FormWindowState.Minimized;
            }
        }

        /// <summary>
        /// Reapplies the 1280x800 size and centres the window on its current screen when the form
        /// is first shown.
        /// </summary>
        private void ForceWindowSize()
        {
            Size = new Size(1280, 800);
            CenterToScreen();
        }

        /// <summary>
        /// Each step needs the previous one: the runtime must exist before a control is made, and
        /// the control must exist before the service gets it. The core must be created before
        /// scripts are added, and scripts must be registered before the first navigation so the
        /// main page gets them. A failure before the update check stops the chain and shows an
        /// error box; the update check has its own try, so its failure is only logged.
        /// </summary>
        private async Task InitializeWebViewAsync()
        {
            try
            {
                logger?.LogMessage("[WebViewForm] 开始初始化WebView2");

                await EnsureWebView2Runtime();
                CreateWebView2Control();

                // 将WebView2实例传递给WebViewService
                if (webViewService != null)
                {
                    // The service receives the control while its CoreWebView2 is still null; it
                    // learns that the core is usable later through OnCoreWebView2Ready, called
                    // from the initialisation-completed handler.
                    webViewService.SetWebView(webView, this);
                }

                // Creating the core raises CoreWebView2InitializationCompleted, which calls
                // WebView_CoreWebView2InitializationCompleted.
                await ConfigureWebView2Environment();

                await InjectJavaScriptInterfaces();

                NavigateToMainPage();

                logger?.LogMessage("[WebViewForm] WebView2初始化完成");

                // 初始化完成后执行初步更新检查
                try
                {
                    // Runs only after navigation to the main page has been started; the result is
                    // only logged here.
                    var hasUpdate = await CheckForUpdatesAsync();
                    logger?.LogMessage($"[WebViewForm] 完整更新检查完成，是否有更新: {hasUpdate}");
                }
                catch (Exception ex)
                {
                    logger?.LogMessage($"[WebViewForm] 完整更新检查失败: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewForm] WebView2初始化失败: {ex.Message}");
                MessageBox.Show($"WebView2初始化失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Contains no await, so it runs synchronously. GetAvailableBrowserVersionString throws
        /// WebView2RuntimeNotFoundException when no runtime is installed, and the rethrow ends
        /// InitializeWebViewAsync at its outer catch, which logs and shows its own error box after
        /// this one.
        /// </summary>
        private async Task EnsureWebView2Runtime()
        {
            try
            {
                var availableVersion = CoreWebView2Environment.GetAvailableBrowserVersionString();
                logger?.LogMessage($"[WebViewForm] WebView2运行时版本: {availableVersion}");
            }
            catch (WebView2RuntimeNotFoundException)
            {
                logger?.LogMessage("[WebViewForm] WebView2运行时未找到，尝试安装");
                MessageBox.Show("WebView2运行时未安装，请先安装WebView2运行时。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                throw;
            }
        }

        private void CreateWebView2Control()
        {
            // The 2-pixel offset and 4-pixel shrink leave a 2-pixel black band on each side: a
            // 1280x800 client area gives a 1276x796 browser at (2,2), and the four-sided anchor
            // keeps those margins as the form resizes.
            webView = new WebView2
            {
                Dock = DockStyle.None, // 不使用DockStyle
                BackColor = Color.Black,
                Location = new Point(2, 2), // 留出边距以显示边框和圆角
                Size = new Size(ClientSize.Width - 4, ClientSize.Height - 4), // 调整大小以适应边距
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right // 自动调整大小
            };

            // Handlers are attached before the control is added or its core created, so no
            // initialisation or navigation event is missed.
            webView.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompleted;
            webView.NavigationCompleted += WebView_NavigationCompleted;
            webView.SourceChanged += WebView_SourceChanged;

            Controls.Add(webView);
        }

        /// <summary>
        /// 处理 WebView 导航开始事件，用于拦截历史回退等情况下出现的 about:blank#blocked 页面
        /// 当导航类型为历史导航，且目标不是主站时，取消该导航，避免出现“此页面已被屏蔽”提示
        /// </summary>
        private void WebView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            var uri = e.Uri ?? string.Empty;
            if (string.IsNullOrEmpty(uri)) return;

            if (e.NavigationKind == CoreWebView2NavigationKind.BackOrForward)
            {
                // 如果历史导航目标不在我们允许的范围，则取消
                try
                {
                    var target = new Uri(uri);
                    if (!string.Equals(target.Host, "web.belteren.example", StringComparison.OrdinalIgnoreCase))
                    {
                        e.Cancel = true;
                        logger!.LogMessage($"[UrlMonitorService] 已拦截非 web.belteren.example 的历史导航: {uri}");
                    }
                }
                catch (Exception ex)
                {
                    logger!.LogMessage($"[UrlMonitorService] URL解析失败: {ex.Message}");
                }
            }
        }

        private async Task ConfigureWebView2Environment()
        {
            // A fixed folder under the user's roaming AppData, e.g.
            // %AppData%\CloudComputer\WebView2, so the browser profile data persists across runs.
            string userDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CloudComputer", "WebView2");

            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: userDataPath);
            await webView!.EnsureCoreWebView2Async(environment);

            // Turns off the page's right-click menu and developer tools; this needs the core,
            // which the await above guarantees.
            webView!.CoreWebView2!.Settings.AreDefaultContextMenusEnabled = false;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
        }

        private async Task InjectJavaScriptInterfaces()
        {
            // Returns without adding anything when the core was not created; the caller still
            // navigates, and the page then lacks the bridge objects.
            if (webView?.CoreWebView2 == null) return;

            // These scripts run in every document created from now on, so the main page and each
            // later navigation get these objects.
            var sdkScript = @"
                window.sdk = {
                    exit: function() {
                        window.chrome.webview.postMessage({
                            action: 'sdk',
                            method: 'exit'
                        });
                    }
                };
            ";

            // Each window.windowControl call posts {action:'windowControl', method} for
            // CoreWebView2_WebMessageReceived to forward to the service; none of them changes the
            // window by itself.
            var windowScript = @"
                window.windowControl = {
                    minimize: function() {
                        window.chrome.webview.postMessage({
                            action: 'windowControl',
                            method: 'minimize'
                        });
                    },
                    toggleTopMost: function() {
                        window.chrome.webview.postMessage({
                            action: 'windowControl',
                            method: 'toggleTopMost'
                        });
                    },
                    close: function() {
                        window.chrome.webview.postMessage({
                            action: 'windowControl',
                            method: 'close'
                        });
                    }
                };
            ";

            // Each getItem posts a request tagged with a requestId made from the time and a random
            // number. It returns a Promise that resolves with result from the first window
            // 'message' event carrying that same requestId, after which its listener removes
            // itself. No timeout is set, so the Promise stays pending until a matching reply
            // arrives. setItem only posts; the two objects differ only in the action name.
            var storageScript = @"
                window.localStorage = {
                    getItem: function(key) {
                        return new Promise((resolve) => {
                            const requestId = 'req_' + Date.now() + '_' + Math.random();
                            window.chrome.webview.postMessage({
                                action: 'localStorage',
                                method: 'getItem',
                                key: key,
                                requestId: requestId
                            });
                            // 监听响应
                            window.addEventListener('message', function handler(event) {
                                if (event.data.requestId === requestId) {
                                    window.removeEventListener('message', handler);
                                    resolve(event.data.result);
                                }
                            });
                        });
                    },
                    setItem: function(key, value) {
                        window.chrome.webview.postMessage({
                            action: 'localStorage',
                            method: 'setItem',
                            key: key,
                            value: value
                        });
                    }
                };

                window.configStorage = {
                    getItem: function(key) {
                        return new Promise((resolve) => {
                            const requestId = 'req_' + Date.now() + '_' + Math.random();
                            window.chrome.webview.postMessage({
                                action: 'configStorage',
                                method: 'getItem',
                                key: key,
                                requestId: requestId
                            });
                            // 监听响应
                            window.addEventListener('message', function handler(event) {
                                if (event.data.requestId === requestId) {
                                    window.removeEventListener('message', handler);
                                    resolve(event.data.result);
                                }
                            });
                        });
                    },
                    setItem: function(key, value) {
                        window.chrome.webview.postMessage({
                            action: 'configStorage',
                            method: 'setItem',
                            key: key,
                            value: value
                        });
                    }
                };
            ";

            webView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Document);
            // Each add is awaited: only then is the script sure to run in the main page that is
            // navigated to next.
            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(sdkScript);
            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(windowScript);
            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(storageScript);
            // Attached after the scripts but still before NavigateToMainPage, so no message from
            // the main page is missed.
            webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
        }

        /// <summary>
        /// Picks the start page from the 'index' global setting: an absolute http, https or file
        /// URI is navigated as given, and anything else is treated as a file path, relative ones
        /// resolved against the program folder. An empty setting, a missing file or any exception
        /// falls back to html/index.html.
        /// </summary>
        private void NavigateToMainPage()
        {
            try
            {
                // 从配置管理器获取主页地址
                var indexUrl = AppConfigManager.Instance.GetGlobalSetting("index")?.Trim();
                // 如果配置为空，直接使用默认页面
                if (string.IsNullOrWhiteSpace(indexUrl))
                {
                    NavigateToDefaultIndex();
                    return;
                }

                // 判断是否为 URL
                if (Uri.TryCreate(indexUrl, UriKind.Absolute, out var uri) &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFile))
                {
                    // 如果是 URL，直接导航
                    webView!.CoreWebView2.Navigate(uri.AbsoluteUri);
                    logger?.LogMessage($"[WebViewForm] 导航到URL: {uri.AbsoluteUri}");
                }
                else
                {
                    // 假定为本地文件路径（支持绝对路径或相对于程序目录）
                    string fullPath;
                    if (Path.IsPathRooted(indexUrl))
                    {
                        fullPath = indexUrl;
                    }
                    else
                    {
                        // 取程序目录作为相对路径基准
                        var appDir = Application.StartupPath;
                        // For example, an index of ui/start.html is joined to
                        // Application.StartupPath.
                        fullPath = Path.Combine(appDir, indexUrl);
                    }
                    // 如果文件不存在，回退到原逻辑（html/index.html）
                    if (File.Exists(fullPath))
                    {
                        var fileUri = new Uri(fullPath).AbsoluteUri;
                        webView!.CoreWebView2.Navigate(fileUri);
                        logger?.LogMessage($"[WebViewForm] 导航到本地文件: {fullPath}");
                    }
                    else
                    {
                        // 不存在或不是文件路径，回退到原逻辑
                        logger?.LogMessage($"[WebViewForm] 配置的文件不存在: {fullPath}，使用默认页面");
                        NavigateToDefaultIndex();
                    }
                }
            }
            catch (Exception ex)
            {
                // 如果读取配置失败或导航失败，回退到原逻辑（本地 html 文件）
                logger?.LogMessage($"[WebViewForm] 导航到主页失败: {ex.Message}，使用默认页面路径");
                // Also catches failures of the navigations above, such as Navigate rejecting a
                // malformed URI.
                NavigateToDefaultIndex();
            }
        }

        /// <summary>
        /// 导航到默认的 index.html 文件
        /// </summary>
        private void NavigateToDefaultIndex()
        {
            // Expects html/index.html next to the executable; when it is missing nothing is
            // navigated and the browser is left without a page.
            var exePath = Path.Combine(Application.StartupPath, "html", "index.html");
            if (File.Exists(exePath))
            {
                webView!.CoreWebView2.Navigate(new Uri(exePath).AbsoluteUri);
                logger?.LogMessage($"[WebViewForm] 使用默认页面: {exePath}");
            }
            else
            {
                logger?.LogMessage($"[WebViewForm] 默认页面不存在: html/index.html");
            }
        }

        /// <summary>
        /// Raised when core creation ends; on success the service is told it may run scripts, and
        /// on failure only the exception message is logged and the service is never notified.
        /// </summary>
        private void WebView_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                logger?.LogMessage("[WebViewForm] WebView2核心初始化成功");

                // 确保 WebViewService 在页面真正可用之前不会执行脚本
                webViewService?.OnCoreWebView2Ready();
            }
            else
            {
                logger?.LogMessage($"[WebViewForm] WebView2核心初始化失败: {e.InitializationException?.Message}");
            }
        }

        /// <summary>
        /// Logging only; NavigateAndWaitAsync attaches its own handler when a result is needed.
        /// </summary>
        private void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                logger?.LogMessage($"[WebViewForm] 页面导航完成: {webView?.Source}");
            }
            else
            {
                logger?.LogMessage($"[WebViewForm] 页面导航失败: {e.WebErrorStatus}, URL: {webView?.Source}");
            }
        }

        private void WebView_SourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
        {
            // 输出页面地址变更的详细调试信息
            logger?.LogMessage($"[WebViewForm] 页面地址已变更(SourceChanged): {webView?.Source}");
        }

        /// <summary>
        /// async void handler with an outer try, so errors from the service are logged with their
        /// stack trace and never reach the message loop. A message whose content cannot be read, or
        /// that is empty or longer than 10000 characters, is dropped with a log line.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string messageJson;
                try
                {
                    // The JSON text of the object the page passed to postMessage, e.g.
                    // {"action":"sdk","method":"exit"} from window.sdk.exit().
                    messageJson = e.WebMessageAsJson;
                }
                catch (ArgumentException ex)
                {
                    logger?.LogMessage($"[WebViewForm] 获取WebView消息内容失败 (参数错误): {ex.Message}");
                    return;
                }
                catch (InvalidOperationException ex)
                {
                    logger?.LogMessage($"[WebViewForm] 获取WebView消息内容失败 (操作无效): {ex.Message}");
                    return;
                }
                catch (Exception ex)
                {
                    logger?.LogMessage($"[WebViewForm] 获取WebView消息内容失败 (未知错误): {ex.Message}");
                    return;
                }

                // 检查消息是否为空
                if (string.IsNullOrEmpty(messageJson))
                {
                    logger?.LogMessage($"[WebViewForm] 收到空的WebView消息，跳过处理");
                    return;
                }

                // 检查消息长度，避免过长的日志记录
                if (messageJson.Length > 10000) // 一般事件消息不会太长，超过一万字符肯定有异常
                {
                    logger?.LogMessage($"[WebViewForm] 收到过长的WebView消息 ({messageJson.Length} 字符)，跳过处理");
                    return;
                }

                logger?.LogMessage($"[WebViewForm] 收到WebView消息: {messageJson}");

                // The whole JSON string is forwarded, and the service does the dispatching on
                // action and method.
                await webViewService!.HandleWebViewMessage(messageJson);
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewForm] 处理WebView消息失败: {ex.Message}");
                logger?.LogMessage($"[WebViewForm] 异常堆栈: {ex.StackTrace}");
            }
        }


        /// <summary>
        /// 设置窗口置顶状态
        /// </summary>
        /// <param name="topMost">是否置顶</param>
        public void SetTopMost(bool topMost)
        {
            // TopMost is set first, so the payload below reports the state actually applied; the
            // page receives {action:'topMostStatusChanged', topMost} as a web message, and nothing
            // is sent before the core exists.
            TopMost = topMost;
            // 同步到H5页面
            if (webView?.CoreWebView2 != null)
            {
                // 创建需要发送的数据对象
                var payload = new
                {
                    action = "topMostStatusChanged",  // 操作类型
                    topMost = TopMost  // 顶置状态
                };

                // 将数据序列化并发送到WebView
                webView.CoreWebView2.PostWebMessageAsJson(Newtonsoft.Json.JsonConvert.SerializeObject(payload));
            }
        }

        /// <summary>
        /// 切换窗口置顶状态
        /// </summary>
        public void ToggleTopMost()
        {
            // Flips the current state and, through SetTopMost, tells the page.
            SetTopMost(!TopMost);
        }

        /// <summary>
        /// 获取当前置顶状态
        /// </summary>
        /// <returns>是否置顶</returns>
        public bool GetTopMostStatus()
        {
            return TopMost;
        }

        /// <summary>
        /// 最大化窗口
        /// </summary>
        public void MaximizeWindow()
        {
            try
            {
                // Here and in RestoreWindow, exceptions from the state change are logged, not
                // thrown.
                WindowState = FormWindowState.Maximized;
                logger?.LogMessage("[WebViewForm] 窗口已最大化");
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewForm] 最大化窗口失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 还原窗口
        /// </summary>
        public void RestoreWindow()
        {
            try
            {
                WindowState = FormWindowState.Normal;
                logger?.LogMessage("[WebViewForm] 窗口已还原");
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewForm] 还原窗口失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 切换窗口最大化状态
        /// </summary>
        public void ToggleMaximize()
        {
            try
            {
                // Maximized goes to Normal; Normal or Minimized goes to Maximized.
                if (WindowState == FormWindowState.Maximized)
                {
                    RestoreWindow();
                }
                else
                {
                    MaximizeWindow();
                }
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewForm] 切换最大化失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理从JavaScript发来的拖动消息
        /// </summary>
        public void HandleDragMessage(string action, Newtonsoft.Json.Linq.JObject data)
        {
            // Drives window dragging from page messages. startDrag records the pointer and window
            // position as a baseline and suspends layout, dragMove shifts the window by the
            // pointer's travel, and endDrag clears the flag and resumes layout. Unknown actions
            // are ignored. Coordinates are read with explicit int casts, so a message lacking a
            // field throws to the caller.
            switch (action)
            {
                case "startDrag":
                    logger?.LogMessage($"JavaScript拖动开始: {data["x"]}, {data["y"]}");
                    isDragging = true;
                    lastCursorPos = new Point((int)data["x"]!, (int)data["y"]!);
                    // The x and y from startDrag are the baseline for the first dragMove delta,
                    // which is computed from screenX and screenY, so the page must send both in
                    // the same screen coordinates.
                    lastMousePosition = new Point((int)data["x"]!, (int)data["y"]!);
                    initialWindowLocation = Location;
                    lastValidLocation = Location;
                    // Cleared so the first dragMove after this start is never throttled.
                    lastDragMoveTime = DateTime.MinValue;

                    // 暂停布局计算，提高拖拽性能
                    SuspendLayout();
                    break;

                case "dragMove":
                    if (isDragging)
                    {
                        // 避免处理过于频繁的事件，应用节流
                        var now = DateTime.Now;
                        // Example: after a move accepted at 0 ms, one at 10 ms is dropped and one
                        // at 20 ms, past 16 ms, goes on.
                        if ((now - lastDragMoveTime).TotalMilliseconds < dragMoveThrottleMs)
                            return;

                        // Stamped before the distance check, so a move dropped as too small still
                        // starts a new 16 ms window.
                        lastDragMoveTime = now;

                        // 计算新位置 - 优化的版本，应用最小移动距离过滤
                        var currentMousePos = new Point((int)data["screenX"]!, (int)data["screenY"]!);
                        // Deltas are taken from the last applied mouse position, not from the drag
                        // start, so each accepted move shifts the window by the pointer's travel
                        // since the previous applied move.
                        int deltaX = currentMousePos.X - lastMousePosition.X;
                        int deltaY = currentMousePos.Y - lastMousePosition.Y;

                        // 应用最小移动距离过滤，避免微小抖动
                        if (Math.Abs(deltaX) < minDragDistance && Math.Abs(deltaY) < minDragDistance)
                            return;

                        // Moves with both |deltaX| and |deltaY| under 2 were dropped above; for
                        // example, lastValidLocation (100,100), last mouse (500,300) and a move to
                        // (510,305) give a new location of (110,105).
                        var newLocation = new Point(
                            lastValidLocation.X + deltaX,
                            lastValidLocation.Y + deltaY);

                        // 直接在UI线程中更新位置，避免最小化问题
                        BeginInvoke(() =>
                        {
                            // Location and both baselines are updated together on the UI thread,
                            // so the next delta is measured from where the window was actually
                            // placed.
                            Location = newLocation;
                            lastValidLocation = newLocation;
                            lastMousePosition = currentMousePos;
                        });
                    }
                    break;

                case "endDrag":
                    logger?.LogMessage("JavaScript拖动结束");
                    // Layout suspended in startDrag stays suspended until this message arrives;
                    // ResumeLayout(true) then runs any pending layout.
                    isDragging = false;
                    // 恢复布局计算
                    ResumeLayout(true);
                    break;
            }
        }

        /// <summary>
        /// 计算并应用浏览器缩放因子，确保在1280x800窗口中完美显示内容
        /// </summary>
        private void CalculateAndApplyZoom()
        {
            try
            {
                const double targetWidth = 1280.0;  // 目标设计宽度
                const double targetHeight = 800.0; // 目标设计高度（适应为16:10比例）

                // 当前窗口内容区域尺寸
                double currentWidth = ClientSize.Width;
                double currentHeight = ClientSize.Height;

                // 宽度和高度比例
                double widthRatio = currentWidth / targetWidth;
                double heightRatio = currentHeight / targetHeight;

                // 统一缩放比例，保持1280x800的纵横比
                double optimalScale = Math.Min(widthRatio, heightRatio);

                // 应用超严格的Zoom因子调整逻辑，解决嵌入边框问题
                double zoomFactor;
                string scaleReason;

                // 对于任何接近1280x800的窗口，都使用严格的1.0缩放
                if (optimalScale >= 0.9) // 放宽阈值到90%
                {
                    // 当计算出的缩放比例接近或大于90%时，强制使用1.0缩放避免边框显示
                    zoomFactor = 1.0;
                    scaleReason = "使用1.0缩放因子（避免边框）";
                }
                else
                {
                    // 有限的保守缩放，基本不启用，避免弹框
                    zoomFactor = Math.Min(optimalScale * 0.98, 1.0);  // 最大不超过1.0，最小也不调整太大
                    scaleReason = $"使用计算缩放因子={zoomFactor:F3}";
                }

                // 记录当前状态
                logger?.LogMessage(LogLevel.Debug, $"WebView缩放调试: 窗口尺寸={currentWidth}x{currentHeight}, 目标尺寸={targetWidth}x{targetHeight}, " +
                       $"scaleX={widthRatio:F3}, scaleY={heightRatio:F3}, optimalScale={optimalScale:F3}, {scaleReason}");

                // 应用缩放因子到WebView2控件
                webView!.ZoomFactor = zoomFactor;
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewForm] 计算缩放失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 重写CreateParams以保留系统菜单和最小化功能
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                // The form uses FormBorderStyle.None, so the base style lacks these bits; OR-ing
                // them in keeps the system menu and the taskbar minimise working for the
                // borderless window.
                var cp = base.CreateParams;
                cp.Style |= 0xA0000; // WS_SYSMENU | WS_MINIMIZEBOX
                return cp;
            }
        }
        /// <summary>
        /// 显示窗口并确保阴影正确显示
        /// </summary>
        public void ShowForm()
        {
            // ShowInTaskbar and Show undo HideToTray, setting Normal undoes a minimise, and
            // Activate brings the window to the front; a maximised window also comes back as
            // Normal.
            ShowInTaskbar = true;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();


        }

        /// <summary>
        /// 隐藏窗口到托盘
        /// </summary>
        public void HideToTray()
        {
            try
            {
                // Leaves ShowInTaskbar false, which the tray left-click handler treats as hidden
                // and answers with ShowForm.
                ShowInTaskbar = false;
                Hide();
                if (shadowForm != null)
                {
                    shadowForm.Hide();
                }
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewForm] 隐藏到托盘失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 调用JavaScript函数
        /// </summary>
        public async Task CallJavaScriptAsync(string functionName, params object[] args)
        {
            try
            {
                // Delegates to the service; any exception is logged and swallowed, so callers
                // cannot tell whether the call failed.
                await webViewService!.CallJavaScriptAsync(functionName, args);
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewForm] 调用JavaScript失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理WebView导航请求
        /// </summary>
        /// <param name="url">要导航到的URL</param>
        public void Navigate(string url)
        {
            // Does nothing while the service is null.
            webViewService?.Navigate(url);
        }

        /// <summary>
        /// 检查更新
        /// </summary>
        /// <returns>是否有更新</returns>
        public async Task<bool> CheckForUpdatesAsync()
        {
            // Resolves false when there is no service; otherwise it returns the service's result
            // and lets the service's exceptions propagate, which InitializeWebViewAsync catches
            // and logs.
            var result = await (webViewService?.CheckForUpdatesAsync() ?? Task.FromResult(false));
            return result;
        }

        /// <summary>
        /// 显示更新窗口
        /// </summary>
        public void ShowUpdateWindow()
        {
            webViewService?.ShowUpdateWindow();
        }

        /// <summary>
        /// 清除WebView导航历史和当前页面
        /// </summary>
        public async Task<bool> ClearBackForwardHistoryAsync()
        {
            // Resets back/forward history with the DevTools Protocol method
            // Page.resetNavigationHistory, then waits 100 ms before logging the new CanGoBack
            // value. Returns false when the core is missing or both attempts fail.
            try
            {
                if (webView?.CoreWebView2 == null)
                    return false;

                logger?.LogMessage($"[WebViewForm] 开始清除导航历史. 当前CanGoBack: {webView.CoreWebView2.CanGoBack}, Source: {webView.Source}");

                // 使用DevTools Protocol来重置导航历史
                await webView.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.resetNavigationHistory", "{}");

                // 等待短暂的延迟确保历史被清除
                await Task.Delay(100);

                logger?.LogMessage($"[WebViewForm] 已清除导航历史和当前页面. 清除后CanGoBack: {webView.CoreWebView2.CanGoBack}");
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewForm] 清除导航历史失败: {ex.Message}");
                // 如果DevTools Protocol方法失败，再次尝试重置历史
                try
                {
                    if (webView?.CoreWebView2 == null)
                        return false;

                    logger?.LogMessage($"[WebViewForm] 尝试使用回退方案: 导航到about:blank并重置历史");
                    // The fallback repeats the same DevTools call once.
                    await webView.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.resetNavigationHistory", "{}");
                    logger?.LogMessage($"[WebViewForm] 通过回退方案清除导航历史成功. 当前CanGoBack: {webView.CoreWebView2.CanGoBack}");
                    return true;
                }
                catch (Exception innerEx)
                {
                    logger?.LogMessage($"[WebViewForm] 清除导航历史回退方案失败: {innerEx.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// 导航到URL并等待导航完成
        /// </summary>
        public async Task<bool> NavigateAndWaitAsync(string url, int timeoutMs = 10000)
        {
            // Returns true only when the next NavigationCompleted reports success within
            // timeoutMs, 10 seconds by default; a failure, a timeout, a missing core or an
            // exception returns false. The handler removes itself on its first call, and the
            // timeout and exception paths remove it too, so none is left attached.
            if (webView?.CoreWebView2 == null)
                return false;

            var tcs = new TaskCompletionSource<bool>();
            EventHandler<CoreWebView2NavigationCompletedEventArgs>? handler = null;

            try
            {
                // Reacts to the first NavigationCompleted after subscription, whichever navigation
                // raised it.
                handler = (s, e) =>
                {
                    webView.NavigationCompleted -= handler;
                    if (e.IsSuccess)
                    {
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        logger?.LogMessage($"[WebViewForm] 导航失败: {e.WebErrorStatus}");
                        tcs.TrySetResult(false);
                    }
                };

                webView.NavigationCompleted += handler;
                webView.CoreWebView2.Navigate(url);

                // 等待导航完成或超时
                var timeoutTask = Task.Delay(timeoutMs);
                var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

                if (completedTask == timeoutTask)
                {
                    webView.NavigationCompleted -= handler;
                    logger?.LogMessage($"[WebViewForm] 导航超时 ({timeoutMs}ms): {url}");
                    return false;
                }

                // tcs.Task has already completed here, so this await only unwraps its result.
                return await tcs.Task;
            }
            catch (Exception ex)
            {
                webView.NavigationCompleted -= handler;
                logger?.LogMessage($"[WebViewForm] 导航异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 导航当前标签页到URL并等待导航完成
        /// </summary>
        public async Task<bool> NavigateAndClearHistoryAsync(string url)
        {
            // Returns true whenever no exception escapes, even when NavigateAndWaitAsync reports a
            // failure or a timeout; history itself is not touched here.
            try
            {
                // 直接导航并等待
                await NavigateAndWaitAsync(url);

                return true;
            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewForm] NavigateAndClearHistoryAsync 失败: {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// 应用圆角矩形效果
        /// </summary>
        private void ApplyRoundedCorners()
        {
            // 检查窗口状态，不对最小化窗口应用圆角
            if (WindowState == FormWindowState.Minimized)
                return;

            // Runs on Load and on each deferred Resize, so the region always matches the current
            // Width and Height; a maximised window gets the rounded region too.
            try
            {
                // 设置圆角半径
                int cornerRadius = 12;

                // 创建圆角矩形区域
                var region = CreateRoundRectRgn(0, 0, Width, Height, cornerRadius, cornerRadius);
                // CreateRoundRectRgn returns zero on failure, and the form then keeps its previous
                // region.
                if (region != IntPtr.Zero)
                {
                    // Region.FromHrgn copies the region, so the native handle is deleted after it.
                    // A new one is built on every resize.
                    Region = Region.FromHrgn(region);
                    DeleteObject(region);
                }

                // Windows 11 上设置系统窗口圆角效果
                if (Environment.OSVersion.Version.Major >= 10 && Environment.OSVersion.Version.Build >= 22000)
                {
                    // 设置窗口角效果为圆角（不影响窗口本身的状态）
                    int CORNER = DWMWCP_ROUND;
                    // Asks DWM for system-rounded corners only on builds 22000 and later; the
                    // region above is applied on every version.
                    DwmSetWindowAttribute(Handle, DWMWA_WINDOW_CORNER_PREFERENCE,
                        ref CORNER, 4);
                }


            }
            catch (Exception ex)
            {
                logger?.LogMessage($"[WebViewForm] 应用圆角效果失败: {ex.Message}");
            }
        }
        #region 资源清理
        /// <summary>
        /// Besides the designer components, this disposes the tray icon, the browser control and
        /// the WebViewService passed to the constructor, so that service must not be used after the
        /// form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // 清理托管资源
            if (disposing)
            {
                trayIcon?.Dispose();
                webViewService?.Dispose();
                webView?.Dispose();
            }

            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// Runs first from the constructor: a borderless 1280x800 client area, no automatic
        /// scaling, and the icon loaded from the form's resources, which AddTrayIcon later reuses.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(WebViewForm));
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.Black;
            ClientSize = new Size(1280, 800);
            FormBorderStyle = FormBorderStyle.None;
            Icon = (Icon)resources.GetObject("$this.Icon")!;
            Name = "WebViewForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Web浏览器";
            ResumeLayout(false);
        }
    }
}
