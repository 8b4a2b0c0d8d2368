// Stand-in for the WebView2 package (Microsoft.Web.WebView2.Core / .WinForms), which needs Windows and the
// Edge runtime. It renders no page: the control paints the current address, and the page channel is the
// program's standard streams. Each non-empty stdin line (read once the first page has loaded) is a message
// from the page; navigations, scripts and messages to the page go to stdout as "[webview] ..." lines.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Stub type lists aside, note that initialisation in this stub always succeeds and several
    /// calls below return fixed results instead of doing the real work.
    /// </summary>
    public enum CoreWebView2NavigationKind { Reload, BackOrForward, NewDocument }
    public enum CoreWebView2WebResourceContext { All, Document }
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment());

        /// <summary>
        /// Gives a fixed string whatever is installed; the real method reports the version of the
        /// installed runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString() => "stub-1.0";
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Initialisation always reports success here, with no exception; the real event args carry
        /// false and the exception when the runtime fails to start.
        /// </summary>
        public bool IsSuccess => true;
        public Exception? InitializationException => null;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, CoreWebView2NavigationKind kind) { Uri = uri; NavigationKind = kind; }
        public string Uri { get; }
        public CoreWebView2NavigationKind NavigationKind { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok) { IsSuccess = ok; WebErrorStatus = ok ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.CannotConnect; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs { }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 view;
        private readonly SynchronizationContext sync;
        private readonly List<string> history = new List<string>();
        private readonly List<string> documentScripts = new List<string>();
        private int index = -1;
        private Thread? reader;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            this.view = view;
            sync = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public bool CanGoBack => index > 0;
        public bool CanGoForward => index < history.Count - 1;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public void Navigate(string uri)
        {
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out _)) throw new ArgumentException("Invalid URI: " + uri, nameof(uri));
            Start(uri, CoreWebView2NavigationKind.NewDocument, -1);
        }

        public void GoBack() { if (CanGoBack) Start(history[index - 1], CoreWebView2NavigationKind.BackOrForward, index - 1); }
        public void GoForward() { if (CanGoForward) Start(history[index + 1], CoreWebView2NavigationKind.BackOrForward, index + 1); }
        public void Reload() { if (index >= 0) Start(history[index], CoreWebView2NavigationKind.Reload, index); }

        // Events are raised later on the UI thread, as the real control does; target -1 appends a new entry.
        private void Start(string uri, CoreWebView2NavigationKind kind, int target)
        {
            Log("navigate " + uri);
            sync.Post(_ =>
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(uri, kind);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel) { Log("cancelled " + uri); return; }
                if (target < 0)
                {
                    history.RemoveRange(index + 1, history.Count - index - 1);
                    history.Add(uri);
                    target = history.Count - 1;
                }
                index = Math.Min(target, history.Count - 1);
                documentScripts.ForEach(script => Log("script " + script));
                var u = new Uri(uri);
                bool ok = !u.IsFile || File.Exists(u.LocalPath);
                Log("navigated " + uri + (ok ? " ok" : " failed"));
                view.Navigated(u, ok);
                if (ok && reader == null)
                {
                    reader = new Thread(ReadPage) { IsBackground = true };
                    reader.Start();
                }
            }, null);
        }

        private void ReadPage()
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var json = line;
                if (!string.IsNullOrWhiteSpace(json))
                    sync.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)), null);
            }
        }

        /// <summary>
        /// The script is only logged, and the result is always the JSON text null; the real control
        /// runs the script in the page and returns its result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Log("script " + javaScript);
            return Task.FromResult("null");
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            documentScripts.Add(javaScript);
            return Task.FromResult(documentScripts.Count.ToString());
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => Log("postJson " + webMessageAsJson);
        public void PostWebMessageAsString(string webMessageAsString) => Log("postString " + webMessageAsString);
        /// <summary>
        /// Does nothing here; in the real control the filter makes matching requests raise
        /// WebResourceRequested.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { }

        /// <summary>
        /// Only Page.resetNavigationHistory has an effect, cutting history down to the current
        /// entry, and every call answers {}; the real control sends the call to the DevTools
        /// protocol and returns that method's JSON result.
        /// </summary>
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            if (methodName == "Page.resetNavigationHistory" && index >= 0)
            {
                history.RemoveRange(index + 1, history.Count - index - 1);
                history.RemoveRange(0, index);
                index = 0;
            }
            return Task.FromResult("{}");
        }

        private static void Log(string text)
        {
            Console.Out.WriteLine("[webview] " + Regex.Replace(text.Trim(), @"\s*[\r\n]+\s*", " "));
            Console.Out.Flush();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }
        public Uri? Source { get; private set; }
        public double ZoomFactor { get; set; } = 1.0;
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs>? CoreWebView2InitializationCompleted;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
            }
            return Task.CompletedTask;
        }

        internal void Navigated(Uri source, bool ok)
        {
            Source = source;
            Invalidate();
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var brush = new SolidBrush(BackColor.GetBrightness() < 0.5f ? Color.White : Color.Black);
            e.Graphics.DrawString(Source?.ToString() ?? "", Font, brush, ClientRectangle);
        }
    }
}
