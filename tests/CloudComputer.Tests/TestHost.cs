using System.Diagnostics;
using System.Collections.Generic;
using selrivia.CloudCpmputerN;
using selrivia.CloudCpmputerN.CloudSDK;
using selrivia.CloudCpmputerN.Common.Log;
using selrivia.CloudCpmputerN.Services;

// Forms, the console and the settings are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudComputer.Tests
{
    internal static class TestHost
    {
        public static readonly string RepoRoot = FindRepoRoot();
        public static ILogger Logger => LoggerFactory.GetDefaultLogger();

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
            return dir.FullName;
        }

        /// <summary>Runs the WinForms message loop of this thread until the condition holds.</summary>
        public static void PumpUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("condition not reached");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>Waits for a task while pumping the message loop its continuations need.</summary>
        public static T Wait<T>(Task<T> task)
        {
            PumpUntil(() => task.IsCompleted, 30000);
            return task.GetAwaiter().GetResult();
        }
    }

    /// <summary>The stub server of stubs/server on the port the shipped settings name.</summary>
    public sealed class StubServer : IDisposable
    {
        public const int Port = 18765;
        private readonly Process process;

        public StubServer(string? updateDir = null)
        {
            var dll = Path.Combine(TestHost.RepoRoot, "stubs/server/bin/Debug/net10.0/StubServer.dll");
            var args = $"\"{dll}\" --port {Port}" + (updateDir == null ? "" : $" --update-dir \"{updateDir}\"");
            process = Process.Start(new ProcessStartInfo("dotnet", args) { UseShellExecute = false, RedirectStandardOutput = true })!;
            // Its own "listening" line, not a probe: a connection during HttpListener.Start crashes it on Linux.
            var listening = new ManualResetEventSlim();
            process.OutputDataReceived += (s, e) => { if (e.Data?.StartsWith("StubServer listening") == true) listening.Set(); };
            process.BeginOutputReadLine();
            var watch = Stopwatch.StartNew();
            while (!listening.Wait(100))
            {
                if (process.HasExited) throw new InvalidOperationException($"stub server exited: port {Port} in use?");
                if (watch.ElapsedMilliseconds > 20000) throw new TimeoutException("stub server did not start");
            }
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// The main window as StartupForm.SwitchToWebView joins it: a WebViewService with the start-up client, a
    /// WebViewForm shown, its page loaded; what the stand-in WebView2 writes for the page is captured.
    /// </summary>
    public sealed class MainWindow : IDisposable
    {
        private readonly TextWriter originalOut = Console.Out;
        public readonly StringWriter Output = new StringWriter();
        public readonly WebViewService Service;
        public readonly WebViewForm Form;

        public MainWindow(CloudStreamClient? client = null)
        {
            Console.SetOut(TextWriter.Synchronized(Output));
            Service = new WebViewService(TestHost.Logger, client!);
            Form = new WebViewForm(TestHost.Logger, Service);
            Form.Show();
            TestHost.PumpUntil(() => Output.ToString().Contains("[webview] navigated "));
        }

        /// <summary>Hands one page message to the service, as WebViewForm does on WebMessageReceived.</summary>
        public void Send(string messageJson)
        {
            TestHost.Wait(Service.HandleWebViewMessage(messageJson).ContinueWith(t => true));
            Application.DoEvents();
        }

        public void Dispose()
        {
            Console.SetOut(originalOut);
            Form.Dispose();
        }
    }

    /// <summary>A logger that keeps its lines, for tests that read what the program logged.</summary>
    internal sealed class RecordingLogger : ILogger
    {
        public readonly List<string> Lines = new List<string>();
        public void LogMessage(string message) { lock (Lines) Lines.Add(message); }
        public void LogMessage(LogLevel level, string message) => LogMessage(message);
        public void LogDebug(string message) => LogMessage(message);
        public void LogInfo(string message) => LogMessage(message);
        public void LogWarning(string message) => LogMessage(message);
        public void LogError(string message) => LogMessage(message);
        public void LogFatal(string message) => LogMessage(message);
        public bool IsEnabled(LogLevel level) => true;
        public bool Has(string text) { lock (Lines) return Lines.Any(l => l.Contains(text)); }
    }
}
