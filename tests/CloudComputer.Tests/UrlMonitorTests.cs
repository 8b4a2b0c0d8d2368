/*
 * Checks URL monitoring rules through page messages sent to a MainWindow. Navigating to a URL that
 * matches a built-in or added rule triggers its action, such as restoring the window and opening
 * the recover URL. Messages to list, add, remove and clear rules change the set. The constructor
 * sets CloudSessionContext's static session fields before it builds the window, and Dispose clears
 * them after the window is gone. Results are read from the navigate, navigated, cancelled and
 * postJson lines that the window captures from the console.
 */
using Newtonsoft.Json.Linq;
using selrivia.CloudCpmputerN.CloudSDK;

namespace CloudComputer.Tests
{
    /// <summary>URL monitoring (job 7) and its rule messages, through page messages to the main window.</summary>
    public class UrlMonitorTests : IDisposable
    {
        private const string Page = "http://127.0.0.1:18765/page/";
        private const string Recover = "https://recover.example/home";
        private readonly MainWindow w;

        public UrlMonitorTests()
        {
            // These fields are static, so Dispose must null them or the next test would inherit
            // this session.
            CloudSessionContext.AuthJson = "{\"token\":\"t1\",\"uid\":\"u1\"}";
            CloudSessionContext.RecoverUrl = "recover.example/home";
            CloudSessionContext.SessionDataJson = "{\"cloudId\":\"c1\"}";
            CloudSessionContext.RecoverDataJson = "{\"cloudId\":\"c1\"}";
            w = new MainWindow();
        }

        public void Dispose()
        {
            w.Dispose();
            CloudSessionContext.AuthJson = CloudSessionContext.RecoverUrl = null;
            CloudSessionContext.SessionDataJson = CloudSessionContext.RecoverDataJson = null;
        }

        private string Out => w.Output.ToString();

        /// <summary>
        /// Task.Delay is wrapped to give a Task&lt;bool&gt;, so Wait can pump the message loop for
        /// the whole delay instead of blocking it.
        /// </summary>
        private static void Pump(int ms) => TestHost.Wait(Task.Delay(ms).ContinueWith(_ => true));

        /// <summary>Navigates as the page does and pumps until the navigation and the actions it queued are done.</summary>
        private void Navigate(string url)
        {
            w.Send(new JObject { ["action"] = "navigate", ["url"] = url }.ToString());
            TestHost.PumpUntil(() => Out.Contains("[webview] navigated " + url));
            // The extra 200 ms lets actions that the navigation queued, such as rule actions, run
            // before the caller counts lines.
            Pump(200);
        }

        private JObject Ask(string json)
        {
            w.Send(json);
            // The newest postJson line is the reply to the message just sent; the JSON starts
            // right after the prefix.
            var line = Out.Split('\n').Last(l => l.StartsWith("[webview] postJson "));
            return JObject.Parse(line.Substring("[webview] postJson ".Length));
        }

        /// <summary>
        /// Whole trimmed lines are compared, so a navigate line with a query string, or a navigated
        /// line, does not count toward this.
        /// </summary>
        private int Count(string text) => Out.Split('\n').Count(l => l.TrimEnd() == text);

        [Fact]
        public void ConnectedStartsTheSessionThatExitEndsWithDurationAndCoins()
        {
            // The session start and destroy requests need the server.
            using var server = new StubServer();
            // Without a started session the server refuses the destroy: the reply has no data, yet the window is
            // restored and the recover URL opened, with nothing to report.
            w.Form.WindowState = FormWindowState.Minimized;
            Navigate(Page + "exit");
            // With no session the duration and coins values arrive empty, and type=1 is still
            // appended.
            TestHost.PumpUntil(() => Out.Contains("[webview] navigate " + Recover + "?sessionDuration=&consumedCoins=&type=1"));
            Assert.Equal(FormWindowState.Normal, w.Form.WindowState);

            Navigate(Page + "connected");
            // The session start runs in the background; exit is repeated until it finds the session.
            TestHost.PumpUntil(() => { Navigate(Page + "exit"); Pump(300); return Out.Contains("sessionDuration=0分"); }, 20000);
            // A session this short reports zero minutes, some seconds and zero coins.
            Assert.Matches(@"\[webview\] navigate https://recover\.example/home\?sessionDuration=0分\d+秒&consumedCoins=0&type=1", Out);
        }

        [Fact]
        public void AwayAndCancelRestoreTheWindowAndGoToTheRecoverUrl()
        {
            w.Form.WindowState = FormWindowState.Minimized;
            Navigate(Page + "away");
            // One away navigation opens the recover URL exactly once and restores the minimized
            // window.
            Assert.Equal(1, Count("[webview] navigate " + Recover));
            Assert.Equal(FormWindowState.Normal, w.Form.WindowState);
        }

        [Fact]
        public void BackOrForwardStaysOnTheHomeHostOnly()
        {
            Navigate("http://web.belteren.example/a");
            Navigate("http://b.example/");
            w.Send("{\"action\":\"goBack\"}");
            // Going back to the first host is allowed, so its navigated line appears a second
            // time; going forward to the other host is cancelled.
            TestHost.PumpUntil(() => Count("[webview] navigated http://web.belteren.example/a ok") == 2);
            w.Send("{\"action\":\"goForward\"}");
            TestHost.PumpUntil(() => Out.Contains("[webview] cancelled http://b.example/"));
        }

        /// <summary>
        /// Cases: the match type is trimmed and case-insensitive, and exact URLs match ignoring
        /// case; an exact rule fails on an added query; contains matches ignoring case; a null
        /// match type on /page/away runs alongside the default away rule, giving two runs.
        /// </summary>
        [Theory]
        [InlineData("http://m.example/p", " EXACT ", "http://M.example/P", 1)]
        [InlineData("http://m.example/p", "exact", "http://m.example/p?x", 0)]
        [InlineData("/P", "contains", "http://m.example/p?x", 1)]
        [InlineData("/page/away", null, Page + "away", 2)] // with the default away rule: both fire
        public void RulesMatchExactlyOrByContainingAndAllMatchingRulesRun(string pattern, string? matchType, string url, int runs)
        {
            var added = Ask(new JObject { ["action"] = "addUrlMonitorRule", ["pattern"] = pattern, ["matchType"] = matchType, ["builtInAction"] = "away" }.ToString());
            Assert.True((bool)added["Success"]!);
            Navigate(url);
            Assert.Equal(runs, Count("[webview] navigate " + Recover));
        }

        [Fact]
        public void RulesAreListedAddedRemovedAndClearedByPageMessage()
        {
            var rules = (JArray)Ask("{\"action\":\"listUrlMonitorRules\"}")["Data"]!;
            // A fresh window starts with four default rules, in this order.
            Assert.Equal(new[] { "connected", "away", "cancel", "exit" }, rules.Select(r => (string)r["BuiltInAction"]!));

            // A successful add returns the new rule's id in Data, and the customData object is
            // stored with the rule.
            var id = (string)Ask("{\"action\":\"addUrlMonitorRule\",\"pattern\":\"/x\",\"builtInAction\":\"exit\",\"customData\":{\"k\":1},\"requestId\":\"r1\"}")["Data"]!;
            var rule = ((JArray)Ask("{\"action\":\"listUrlMonitorRules\"}")["Data"]!).Single(r => (string)r["Id"]! == id);
            Assert.Equal(1, (int)rule["CustomData"]!["k"]!);

            Assert.True((bool)Ask($"{{\"action\":\"removeUrlMonitorRule\",\"ruleId\":\"{id}\"}}")["Success"]!);
            // Removing the same id a second time fails, so the count returns to the four defaults.
            Assert.False((bool)Ask($"{{\"action\":\"removeUrlMonitorRule\",\"ruleId\":\"{id}\"}}")["Success"]!);
            Assert.Equal(4, ((JArray)Ask("{\"action\":\"listUrlMonitorRules\"}")["Data"]!).Count);

            // A pattern of only whitespace is rejected with an error instead of adding a rule.
            var empty = Ask("{\"action\":\"addUrlMonitorRule\",\"pattern\":\" \"}");
            Assert.False((bool)empty["Success"]!);
            Assert.StartsWith("pattern 不能为空", (string)empty["Error"]!);

            // Clearing removes the defaults too, so the away page afterwards opens nothing.
            Ask("{\"action\":\"clearUrlMonitorRules\"}");
            Assert.Empty((JArray)Ask("{\"action\":\"listUrlMonitorRules\"}")["Data"]!);
            Navigate(Page + "away");
            Assert.Equal(0, Count("[webview] navigate " + Recover));
        }
    }
}
