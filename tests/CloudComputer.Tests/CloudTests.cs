/*
 * Exercises the cloud SDK path against a StubServer: one test drives the startup form until the
 * web view form opens, and the others drive a MainWindow with page messages, reading its replies
 * back from the logged webview output. StartedClient fetches the SDK initialisation data and
 * initialises a CloudStreamClient while the server runs. Ask sends one message and returns the
 * last reply posted for that action. CloudSessionContext is static, so values stored in the last
 * test remain visible to any later test in the process.
 */
using System.Collections.Generic;
using CloudComputer.Common;
using Newtonsoft.Json.Linq;
using selrivia.CloudCpmputerN;
using selrivia.CloudCpmputerN.CloudSDK;
using selrivia.CloudCpmputerN.Common.Log;

namespace CloudComputer.Tests
{
    public class CloudTests
    {
        // The failure case (no server) is ProgramTests' Lunch test.
        [Fact]
        public void StartupInitialisesTheSdkAgainstTheServer()
        {
            var log = new RecordingLogger();
            using (new StubServer())
            using (var form = new StartupForm(log))
            {
                // As ApplicationRuntime.Lunch joins them: the shown splash asks for the initialisation.
                form.OnInitializationRequested += () => _ = new ApplicationRuntime(log).InitializeAsync(form);
                // Showing the form raises the initialisation request, so the handler has to be
                // attached before this call.
                form.Show();
                try
                {
                    // Pumping the message loop lets the asynchronous initialisation run on this
                    // thread, until the web view form logs that it is shown or the limit of 20000
                    // is reached.
                    TestHost.PumpUntil(() => log.Has("WebViewForm shown"), 20000);
                    Assert.True(log.Has("云SDK初始化成功: partCode=stub-partner-01"));
                    Assert.True(log.Has("WebViewForm created with cloudClient: True, success: True"));
                }
                finally
                {
                    // The web view form is opened by the runtime, not by this test, so it is found
                    // through Application.OpenForms and disposed even when an assertion fails.
                    foreach (var f in Application.OpenForms.OfType<WebViewForm>().ToList()) f.Dispose();
                }
            }
        }

        private static CloudStreamClient StartedClient()
        {
            // The server is disposed when this method returns, so only the initialisation-data
            // fetch and Initialize run while it is up.
            using var server = new StubServer();
            var (p, appKey, partCode) = TestHost.Wait(SDKConfigurationService.GetCompleteSDKInitializationDataAsync(TestHost.Logger));
            var client = new CloudStreamClient(TestHost.Logger);
            Assert.True(client.Initialize(p!.ChannelCode!, p.Version, partCode!, appKey!));
            return client;
        }

        private static JObject Ask(MainWindow window, string json)
        {
            string action = (string)JObject.Parse(json)["action"]!;
            // Only output written after this position is searched, so replies to earlier messages
            // in the same window cannot match.
            int from = window.Output.ToString().Length;
            // The reply is read as soon as Send returns, so this relies on the reply being posted
            // during Send.
            window.Send(json);
            // Replies start with {"Action"; events posted to the page start with another key, such
            // as type. Last throws when no reply names this action, which fails the test.
            return window.Output.ToString().Substring(from).Split('\n')
                .Where(l => l.StartsWith("[webview] postJson {\"Action\""))
                .Select(l => JObject.Parse(l.Substring("[webview] postJson ".Length)))
                .Last(r => (string)r["Action"]! == action);
        }

        [Theory]
        [InlineData("u1", true, "\"user_name\":\"u1\"")]
        [InlineData("", false, "用户名不能为空")]
        public void LoginIsAnsweredWithTheAccountOrTheSdkError(string user, bool ok, string text)
        {
            using var client = StartedClient();
            using var window = new MainWindow(client);
            var reply = Ask(window, $"{{\"action\":\"login\",\"userName\":\"{user}\",\"signToken\":\"t\",\"requestId\":\"r1\"}}");
            Assert.Equal(ok, (bool)reply["Success"]!);
            Assert.Equal("r1", (string)reply["RequestId"]!);
            // On success Data holds the account as JSON text, so user_name is matched as a
            // substring; on failure the SDK message is in Error.
            Assert.Contains(text, ok ? (string)reply["Data"]! : (string)reply["Error"]!);
        }

        [Fact]
        public void ConnectFlowReachesTheSdkAndForwardsItsEventsToThePage()
        {
            using var client = StartedClient();
            using var window = new MainWindow(client);
            Assert.True((bool)Ask(window, "{\"action\":\"setUserInfo\",\"account\":\"acc\"}")["Success"]!);
            Assert.True((bool)Ask(window, "{\"action\":\"login\",\"userName\":\"u1\"}")["Success"]!);
            Assert.Contains("本地线路1", (string)Ask(window, "{\"action\":\"getIDCList\",\"productCode\":\"p1\"}")["Data"]!["data"]!);

            var connect = Ask(window, "{\"action\":\"connectServer\",\"productCode\":\"p1\",\"gameMark\":\"g\",\"isTimeSlot\":true}");
            // Error is passed as the assertion message, so a failed connect shows its reason.
            Assert.True((bool)connect["Success"]!, (string)connect["Error"]);
            // SDK events arrive after connectServer has replied, so the loop is pumped until the
            // first sdkMessage event reaches the page before the progress and status scripts are
            // checked.
            TestHost.PumpUntil(() => window.Output.ToString().Contains("[webview] postJson {\"type\":\"sdkMessage\""));
            var output = window.Output.ToString();
            Assert.Contains("[webview] script updateProgress(20)", output);
            Assert.Contains("[webview] script updateStatus(\"等待用户确认是否继续...\")", output);
            Assert.Contains("serverReady", output);
            Assert.Equal(1, (int)Ask(window, "{\"action\":\"getConnectStatus\",\"productCode\":\"p1\"}")["Data"]!["data"]!);
            Assert.Contains("\"status\":1", (string)Ask(window, "{\"action\":\"getProductStatus\"}")["Data"]!["data"]!);

            Assert.True((bool)Ask(window, "{\"action\":\"disconnectServer\"}")["Success"]!);
            Assert.Equal(0, (int)Ask(window, "{\"action\":\"getConnectStatus\",\"productCode\":\"p1\"}")["Data"]!["data"]!);
            Assert.True((bool)Ask(window, "{\"action\":\"logout\"}")["Success"]!);
            Assert.Contains("未登录", (string)Ask(window, "{\"action\":\"getProductStatus\"}")["Error"]!);
        }

        [Fact]
        public void WithoutAnSdkTheStatusSaysSoAndTheSessionContextIsStillKept()
        {
            using var window = new MainWindow();
            var status = Ask(window, "{\"action\":\"getInitializationStatus\"}");
            Assert.False((bool)status["Data"]!["IsInitialized"]!);
            Assert.Equal("SDK未初始化", (string)Ask(window, "{\"action\":\"connectServer\",\"productCode\":\"p1\"}")["Error"]!);

            // auth is an object and sessionData a string holding JSON; both are kept as JSON text,
            // {"token":"tk","uid":7} and {"a":1}, while the null recoverData stays null. Ask still
            // needs a reply, though its content is not checked.
            Ask(window, "{\"action\":\"setSessionContext\",\"requestId\":\"r9\",\"recoverUrl\":\"127.0.0.1/back\"," +
                "\"auth\":{\"token\":\"tk\",\"uid\":7},\"sessionData\":\"{\\\"a\\\":1}\",\"recoverData\":null}");
            Assert.Equal("127.0.0.1/back", CloudSessionContext.RecoverUrl);
            Assert.Equal("{\"token\":\"tk\",\"uid\":7}", CloudSessionContext.AuthJson);
            Assert.Equal("{\"a\":1}", CloudSessionContext.SessionDataJson);
            Assert.Null(CloudSessionContext.RecoverDataJson);
            Assert.Equal("r9", CloudSessionContext.RequestId);
        }
    }
}
