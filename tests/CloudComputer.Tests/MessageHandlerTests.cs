/*
 * Drives a MainWindow that has no SDK client with page messages, then checks replies and side
 * effects: stored values on disk and in the registry Run key, navigation in the webview log, the
 * form's size and top-most state, and the launch of an external browser. Replies reads every
 * postJson line written after an output position, events included, and Reply picks the single one
 * with a given RequestId. Results handled within Send are checked right after it, while navigation
 * and the launched process are awaited with TestHost.PumpUntil. The storage tests write to the
 * user's real application-data folder and registry key.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using selrivia.CloudCpmputerN.Common;
using selrivia.CloudCpmputerN.Storage;

namespace CloudComputer.Tests
{
    /// <summary>Page messages through WebViewService and MessageDispatcher, one test per handler group (PLAN job 5).</summary>
    public class MessageHandlerTests
    {
        // The replies posted to the page since output position `from`.
        private static List<JObject> Replies(MainWindow w, int from = 0) => w.Output.ToString().Substring(from)
            .Split('\n').Where(l => l.StartsWith("[webview] postJson "))
            .Select(l => JObject.Parse(l.Substring("[webview] postJson ".Length))).ToList();

        /// <summary>
        /// Single throws when no reply, or more than one, carries this RequestId, so request ids
        /// within a test must differ.
        /// </summary>
        private static JObject Reply(MainWindow w, string requestId) => Replies(w).Single(r => (string)r["RequestId"] == requestId);

        [Fact]
        public void Storage_SetThenGet_KeepsValuesOnDiskAndSyncsAutoStart()
        {
            using var w = new MainWindow();
            w.Send("{\"action\":\"localStorage_setItem\",\"key\":\"autoStart\",\"value\":true,\"requestId\":\"s1\"}");
            w.Send("{\"action\":\"configStorage_setItem\",\"key\":\"theme\",\"value\":\"dark\",\"requestId\":\"s2\"}");
            w.Send("{\"action\":\"localStorage_getItem\",\"key\":\"autoStart\",\"requestId\":\"g1\"}");
            w.Send("{\"action\":\"configStorage_getAllConfig\",\"requestId\":\"g2\"}");

            Assert.True((bool)Reply(w, "s1")["Success"]);
            // The boolean stored under autoStart comes back as the text True, not as a JSON
            // boolean.
            Assert.Equal("True", (string)Reply(w, "g1")["Data"]);
            Assert.Equal("dark", (string)Reply(w, "g2")["Data"]["theme"]);
            // Config values land in the same localStorage.json file, written with a space after
            // the colon.
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CloudComputer", "localStorage.json");
            Assert.Contains("\"theme\": \"dark\"", File.ReadAllText(file));
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            using (var key = Registry.CurrentUser.OpenSubKey(run))
                Assert.Equal($"\"{Application.ExecutablePath}\"", key?.GetValue(AutoStartHelper.EntryName));

            w.Send("{\"action\":\"localStorage_setItem\",\"key\":\"autoStart\",\"value\":\"no\",\"requestId\":\"s3\"}");
            using (var key = Registry.CurrentUser.OpenSubKey(run))
                Assert.Null(key?.GetValue(AutoStartHelper.EntryName));
        }

        // A fresh application domain loads the storage file again, as the next start of the program does.
        private static string? AfterRestart(CrossAppDomainDelegate action)
        {
            // The new domain shares the current setup, so it finds the same storage file, but it
            // starts with fresh static state and must load that file again.
            var domain = AppDomain.CreateDomain("restart", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(action);
                // The action hands its result back through the domain's data slot named result; an
                // action that sets nothing yields null.
                return (string?)domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void Storage_AfterARestart_ValuesReadBackAsSavedAndAnUnreadableFileIsKept()
        {
            using (var w = new MainWindow())
                w.Send("{\"action\":\"localStorage_setItem\",\"key\":\"quoted\",\"value\":\"\\\"q\\\"\"}");
            // The value contains literal quote characters and must come back as "q" with them,
            // neither unwrapped nor escaped again.
            Assert.Equal("\"q\"", AfterRestart(() => AppDomain.CurrentDomain.SetData("result", LocalStorage.GetItem("quoted"))));

            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CloudComputer", "localStorage.json");
            File.WriteAllText(file, "{\"theme\": \"da"); // cut short by an interrupted save
            AfterRestart(() => LocalStorage.SetItem("k", "v"));
            // Reading the truncated file in the fresh domain must leave its unreadable text in a
            // .bak copy beside it.
            Assert.Equal("{\"theme\": \"da", File.ReadAllText(file + ".bak"));
        }

        [Fact]
        public void Browser_NavigateByPath_ThenGoBackOffTheHomeHostIsCancelled()
        {
            using var w = new MainWindow();
            var home = w.Form.WebView.Source!.AbsoluteUri;
            var page = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".html");
            File.WriteAllText(page, "<p>x</p>");
            var target = new Uri(page).AbsoluteUri;

            w.Send($"{{\"action\":\"navigate\",\"url\":\"{page}\"}}");
            // Navigation events are posted to the UI thread, so the loop is pumped until the
            // completed load is logged.
            TestHost.PumpUntil(() => w.Output.ToString().Contains($"[webview] navigated {target} ok"));
            // Only log lines from this navigation onward are searched, so the document-created
            // scripts found belong to it.
            var pageLog = w.Output.ToString().Substring(w.Output.ToString().IndexOf($"[webview] navigate {target}"));
            Assert.Contains("[webview] script window.sdk = ", pageLog); // the page's bridges
            Assert.Contains("[webview] script window.localStorage = ", pageLog);
            w.Send("{\"action\":\"navigate\",\"url\":\"index.html\"}"); // found under html/
            TestHost.PumpUntil(() => w.Form.WebView.Source!.AbsoluteUri == home);
            // Going back to the temporary file page is refused by the navigation handler, which
            // logs cancelled and keeps the source at home.
            w.Send("{\"action\":\"goBack\"}");
            TestHost.PumpUntil(() => w.Output.ToString().Contains($"[webview] cancelled {target}"));
            Assert.Equal(home, w.Form.WebView.Source!.AbsoluteUri);

            w.Send("{\"action\":\"clearBackHistory\"}");
            // The message carries no requestId, so its reply is found by Action.
            Assert.True((bool)Replies(w).Single(r => (string)r["Action"] == "clearBackHistory")["Success"]);
            var from = w.Output.ToString().Length;
            w.Send("{\"action\":\"goBack\"}"); // nothing is left to go back to
            Assert.DoesNotContain("[webview] navigate ", w.Output.ToString().Substring(from));
            File.Delete(page);
        }

        [Fact]
        public void Window_SetSizeThenStateAndTopMost_ChangeTheForm()
        {
            using var w = new MainWindow();
            w.Send("{\"action\":\"setWindowSize\",\"width\":900,\"height\":600}");
            w.Send("{\"action\":\"getWindowState\"}");
            w.Send("{\"action\":\"setTopMost\",\"topMost\":true}");

            Assert.Equal(new System.Drawing.Size(900, 600), w.Form.Size);
            Assert.True(w.Form.TopMost);
            var r = Replies(w);
            Assert.Equal(600, (int)r.Single(x => (string)x["Action"] == "setWindowSize")["Data"]["height"]);
            Assert.Equal(900, (int)r.Single(x => (string)x["Action"] == "getWindowState")["Data"]["size"]["width"]);
            // The top-most change comes as an event with a lowercase action key, not as a reply
            // with Action.
            Assert.True((bool)r.Single(x => (string)x["action"] == "topMostStatusChanged")["topMost"]);
        }

        [Fact]
        public void External_OpenExternalBrowser_HandsTheUrlToTheDesktop()
        {
            var log = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("XDG_OPEN_LOG", log);
            var path = Environment.GetEnvironmentVariable("PATH");
            // The xdg-open in stubs/xdg-open is found first on PATH and records the URL in the
            // file named by XDG_OPEN_LOG; the colon is the Unix PATH separator.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(TestHost.RepoRoot, "stubs", "xdg-open") + ":" + path);
            try
            {
                using var w = new MainWindow();
                w.Send("{\"action\":\"openExternalBrowser\",\"url\":\"https://example.com/a?b=1\"}");
                Assert.True((bool)Replies(w).Single()["Success"]);
                // The reply comes at once, but the launched process writes the log later, so the
                // file is polled until it holds the URL and a newline.
                TestHost.PumpUntil(() => File.ReadAllText(log) == "https://example.com/a?b=1\n");
            }
            finally
            {
                // PATH and XDG_OPEN_LOG are process-wide, so they are restored even when an
                // assertion fails.
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("XDG_OPEN_LOG", null);
                File.Delete(log);
            }
        }

        [Theory]
        [InlineData("{\"action\":\"navigate\",\"url\":\"\"}", null)]
        [InlineData("{\"action\":\"setWindowSize\",\"width\":900}", "设置窗口大小失败: ")]
        [InlineData("{\"action\":\"openExternalBrowser\"}", "打开外部浏览器失败: ")]
        public void HarmlessMistakes_AreAnsweredWithTheirFailureAndChangeNothing(string message, string? error)
        {
            using var w = new MainWindow();
            var size = w.Form.Size;
            var from = w.Output.ToString().Length;
            w.Send(message);

            var replies = Replies(w, from);
            if (error == null) Assert.Empty(replies);
            else
            {
                Assert.False((bool)replies.Single()["Success"]);
                Assert.StartsWith(error, (string)replies.Single()["Error"]);
            }
            // None of these messages may start a navigation or resize the form.
            Assert.DoesNotContain("[webview] navigate", w.Output.ToString().Substring(from));
            Assert.Equal(size, w.Form.Size);
        }
    }
}
