/*
 * Exercises the program's logging, settings, start-up sequence, splash test mode, frame-stepping
 * image form and a separate logger self-test executable, mostly from the outside: it reads files,
 * open forms, event-log entries and child-process output rather than internal state. Tests that
 * change process-wide state (an environment variable, a static flag, a shipped resource file) put
 * it back in a finally block. This matters because these tests run one at a time in one process
 * and share forms, settings and the Resources folder.
 */
using System.Diagnostics;
using CloudComputer.Common;
using CloudComputer.Common.Log;
using selrivia.CloudCpmputerN;
using selrivia.CloudCpmputerN.CloudSDK;
using selrivia.CloudCpmputerN.Common.Log;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace CloudComputer.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Each call makes a fresh, empty folder named by a new GUID under the system temp path, so
        /// no test sees another's log or event files; the folders are left behind afterwards.
        /// </summary>
        private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public void FileLoggerWritesEachLevelToItsDatedFileAndDropsLevelsBelowTheMinimum()
        {
            var dir = NewFolder();
            // SplitByLevel puts each level in its own subfolder, and a minimum of Info means the
            // debug call below must leave no trace at all, not even an empty debug folder.
            var logger = new FileLogger(new LoggerConfig { LogDirectory = dir, SplitByLevel = true, MinimumLevel = LogLevel.Info });
            logger.LogError("磁盘已满");
            logger.LogDebug("调试细节");
            // The file name carries the local date, so a run that crosses midnight between the
            // LogError call and this line would look for the wrong file.
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            var errorFile = Path.Combine(dir, "error", $"BelteRen{today}_error.log");
            Assert.Contains("[ERROR] 磁盘已满", File.ReadAllText(errorFile));
            Assert.False(Directory.Exists(Path.Combine(dir, "debug")));
        }

        [Fact]
        public void FileLoggerRotatesAFileOverTheSizeLimit()
        {
            var dir = Directory.CreateDirectory(Path.Combine(NewFolder(), "app.log")).FullName; // only the file's own extension is rotated
            var config = new LoggerConfig { LogDirectory = dir, MaxFileSizeMB = 1 };
            // Pre-writes 1024 * 1024 + 1 = 1048577 bytes at the current log path, one byte over
            // the 1 MB limit, so the next write must move this file aside before appending.
            File.WriteAllBytes(config.GetLogFilePath(), new byte[1024 * 1024 + 1]);
            new FileLogger(config).LogInfo("轮转后的第一行");
            // Two matching files remain: the renamed oversized one and a new current file that
            // holds only the line logged after rotation.
            Assert.Equal(2, Directory.GetFiles(dir, "BelteRen*.log").Length);
            Assert.Contains("轮转后的第一行", File.ReadAllText(config.GetLogFilePath()));
        }

        [Fact]
        public void EventLogWrapperWritesAFatalMessageAsAnError()
        {
            // Mono keeps a local event log in the folder this variable names.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + NewFolder());
            try
            {
                // EventLogEntryType has no fatal value, so the Fatal level is checked to land as
                // an Error entry, read back through the same Application log.
                new WindowsEventLoggerWrapper().LogMessage(LogLevel.Fatal, "服务已崩溃");
                using var log = new EventLog("Application");
                // Single fails on zero or several matches; the fresh event folder set above keeps
                // earlier runs' entries out.
                var entry = log.Entries.Cast<EventLogEntry>().Single(e => e.Message.Contains("服务已崩溃"));
                Assert.Equal(EventLogEntryType.Error, entry.EntryType);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }

        [Fact]
        public void ShippedSettingsReachTheLoggerAndTheSdkParameters()
        {
            // LogDirectory is expected as an absolute path under the program's base directory, not
            // the relative value a settings file would hold.
            var loggerConfig = LoggerConfig.LoadFromAppConfig();
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"), loggerConfig.LogDirectory);
            Assert.Equal("BelteRen", loggerConfig.LogFilePrefix);

            // The null-forgiving operator means a null result shows up as a NullReferenceException
            // on the next line rather than as an assertion failure.
            var parameters = SDKConfigurationService.GetSDKInitializationParameters(TestHost.Logger)!;
            Assert.Equal("20800", parameters.ChannelCode);
            Assert.Equal(1, parameters.Version);
            // Port 18765 is StubServer.Port, so tests that start StubServer are reached through
            // this shipped address.
            Assert.Equal("http://127.0.0.1:18765/api/certificate", parameters.ServerApi);
        }

        [Fact]
        public void LunchShowsTheMainWindowAfterTheSplashEvenWhenInitialisationFails()
        {
            // No stub server runs here, so the certificate request fails.
            var log = new RecordingLogger();
            var watch = Stopwatch.StartNew();
            WebViewForm? shown = null;
            var splashVisible = true;
            // A WinForms timer ticks on this thread inside the message loop that Lunch runs, so it
            // can inspect open forms and end that loop with Application.Exit; without it Lunch
            // would not return.
            var poll = new System.Windows.Forms.Timer { Interval = 100 };
            poll.Tick += (s, e) =>
            {
                shown = Application.OpenForms.OfType<WebViewForm>().FirstOrDefault(f => f.Visible);
                splashVisible = Application.OpenForms.OfType<StartupForm>().Any(f => f.Visible);
                // The 20-second cap ends the loop even if no main window appears, so the test then
                // fails at the NotNull assertion instead of hanging.
                if (shown != null || watch.ElapsedMilliseconds > 20000) Application.Exit();
            };
            poll.Start();

            // Lunch returns only after the timer calls Application.Exit, and it still returns 0
            // although initialisation failed.
            Assert.Equal(0, new ApplicationRuntime(log).Lunch());

            poll.Dispose();
            Assert.NotNull(shown);
            // At least 5000 ms must have passed, so the splash stays up for a minimum time even
            // when initialisation fails at once.
            Assert.True(watch.ElapsedMilliseconds >= 5000);
            // splashVisible holds the value from the last tick, the one that saw the main window
            // visible.
            Assert.False(splashVisible);
            Assert.True(log.Has("云SDK初始化失败"));
            Assert.True(log.Has("WebViewForm created with cloudClient: False, success: False"));
            // Ending the message loop leaves the shown form undisposed, so it is disposed here.
            shown!.Dispose();
        }

        [Fact]
        public void TestLoopModeAnimatesWithoutRequestingInitialisation()
        {
            // The flag is static and read by every StartupForm, so it is reset in finally for
            // later tests.
            StartupForm.IsAnimationLoopTestMode = true;
            try
            {
                using var splash = new StartupForm(TestHost.Logger);
                var requested = false;
                splash.OnInitializationRequested += () => requested = true;
                splash.Show();
                // One DoEvents pass lets the handlers queued by Show run; in loop mode none of
                // them may raise OnInitializationRequested.
                Application.DoEvents();
                Assert.False(requested);
            }
            finally
            {
                StartupForm.IsAnimationLoopTestMode = false;
            }
        }

        [Fact]
        public void Form1StepsThroughTheFramesOfAMultiFrameImageAndSavesTheFirst()
        {
            var resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
            var animation = Path.Combine(resources, "loading_animation.webp");
            // The shared resource file is overwritten below, so its bytes are kept to restore it
            // in finally.
            var original = File.ReadAllBytes(animation);
            try
            {
                // Builds three 8×8 frames (white root, then red, then blue) and saves them as GIF
                // data under the .webp name, so the test relies on the form reading the file by
                // content.
                using (var gif = new Image<Rgba32>(8, 8, new Rgba32(255, 255, 255)))
                {
                    gif.Frames.AddFrame(new Image<Rgba32>(8, 8, new Rgba32(255, 0, 0)).Frames.RootFrame);
                    gif.Frames.AddFrame(new Image<Rgba32>(8, 8, new Rgba32(0, 0, 255)).Frames.RootFrame);
                    gif.SaveAsGif(animation);
                }
                // Deleting first.png first means the check below reads a file written during this
                // run.
                File.Delete(Path.Combine(resources, "first.png"));
                using var form = new Form1();
                form.Show();
                var label = form.Controls.OfType<Label>().Single();
                // The label shows index/count; seeing 1/3 and then 0/3 proves the form advanced
                // past the first frame and wrapped back after the third.
                TestHost.PumpUntil(() => label.Text == "1/3");
                TestHost.PumpUntil(() => label.Text == "0/3");
                using (var first = new System.Drawing.Bitmap(Path.Combine(resources, "first.png")))
                    Assert.Equal(System.Drawing.Color.White.ToArgb(), first.GetPixel(0, 0).ToArgb()); // white stays opaque
            }
            finally
            {
                File.WriteAllBytes(animation, original);
            }
        }

        [Fact]
        public void SecondProgramRunsTheLoggerFactorySelfTests()
        {
            // The net48 build is run through mono, so the path points at the .exe that mono loads.
            var exe = Path.Combine(TestHost.RepoRoot, "tools/TestLoggerFactory/bin/Debug/net48/TestLoggerFactory.exe");
            var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            })!;
            // Input is written before the output is read, so a read of standard input in the child
            // cannot block ReadToEnd.
            process.StandardInput.Write("x");
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Contains("所有测试通过！", output);
            Assert.Contains("LoggerFactory已成功创建并通过所有测试！", output);
        }
    }
}
