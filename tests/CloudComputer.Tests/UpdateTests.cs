/*
 * Drives the update feature through page messages to a MainWindow while a StubServer process
 * serves update.json and package.zip from a temp folder. The constructor points UpdateManager's
 * static AppDir, RestartInfo and StartAndExit at a temp program folder, a shell command that
 * creates a marker file, and a recorder. Dispose puts the saved originals back and deletes the
 * temp tree. xUnit makes a new instance for each test case, so each case gets its own folders. The
 * tests then compare app.txt and sub/x.txt in the program folder against the package contents.
 */
using System.Diagnostics;
using System.IO.Compression;
using selrivia.CloudCpmputerN.UI;
using selrivia.CloudCpmputerN.Update;

namespace CloudComputer.Tests
{
    /// <summary>
    /// Job 8 through the page messages: the stub server offers a package from a temp folder, the update is
    /// applied to a temp program folder, and the restart/exit is recorded instead of done.
    /// </summary>
    public sealed class UpdateTests : IDisposable
    {
        /// <summary>
        /// Static initializers run before any constructor replaces these members, so they hold the
        /// program's real values for every Dispose to restore.
        /// </summary>
        private static readonly string OriginalAppDir = UpdateManager.AppDir;
        private static readonly Func<ProcessStartInfo> OriginalRestart = UpdateManager.RestartInfo;
        private static readonly Action<ProcessStartInfo> OriginalStartAndExit = UpdateManager.StartAndExit;

        private readonly string root = Path.Combine(Path.GetTempPath(), "UpdateTests-" + Guid.NewGuid().ToString("N"));
        private readonly string serverDir, appDir;
        private readonly ProcessStartInfo restart;
        private ProcessStartInfo? started;

        public UpdateTests()
        {
            serverDir = Directory.CreateDirectory(Path.Combine(root, "server")).FullName;
            appDir = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
            File.WriteAllText(Path.Combine(appDir, "app.txt"), "old");
            // The restart command only creates a marker file under root, so the scripted paths can
            // be seen to finish when that file appears.
            restart = new ProcessStartInfo("/bin/sh", $"-c \"touch '{root}/restarted'\"") { UseShellExecute = false };
            UpdateManager.AppDir = appDir;
            UpdateManager.RestartInfo = () => restart;
            // Instead of starting a process and exiting, the update hands its ProcessStartInfo to
            // this recorder; tests wait for started to become non-null.
            UpdateManager.StartAndExit = psi => started = psi;
        }

        public void Dispose()
        {
            UpdateManager.AppDir = OriginalAppDir;
            UpdateManager.RestartInfo = OriginalRestart;
            UpdateManager.StartAndExit = OriginalStartAndExit;
            Directory.Delete(root, true);
        }

        /// <summary>update.json plus a package holding app.txt and sub/x.txt, both "new".</summary>
        private void Offer(int versionCode, bool force = false)
        {
            // Doubled braces are literal braces in the interpolated string; isForceUpdate is
            // written as lowercase true or false so the result stays valid JSON.
            File.WriteAllText(Path.Combine(serverDir, "update.json"),
                $"{{\"versionCode\":{versionCode},\"versionName\":\"1.0.1\",\"title\":\"测试更新\",\"description\":\"说明\",\"isForceUpdate\":{(force ? "true" : "false")}}}");
            // Creating root/package/sub and taking its parent gives root/package, with app.txt at
            // its top and x.txt in sub.
            var content = Directory.CreateDirectory(Path.Combine(root, "package", "sub")).Parent!.FullName;
            File.WriteAllText(Path.Combine(content, "app.txt"), "new");
            File.WriteAllText(Path.Combine(content, "sub", "x.txt"), "new");
            // Without the base directory flag the archive entries are app.txt and sub/x.txt at the
            // root, matching the program folder's layout.
            ZipFile.CreateFromDirectory(content, Path.Combine(serverDir, "package.zip"));
        }

        private string Read(string name) => File.ReadAllText(Path.Combine(appDir, name));
        private static UpdateConfirmForm? Dialog() => Application.OpenForms.OfType<UpdateConfirmForm>().FirstOrDefault();

        /// <summary>
        /// The cases place the boundary between 100 and 101: an equal version code counts as no
        /// update, and a failed request with no server also answers false.
        /// </summary>
        [Theory]
        [InlineData(101, true)]
        [InlineData(100, false)]
        [InlineData(null, false)] // no server
        public void CheckUpdateAvailable_IsTrueOnlyWhenTheServerOffersANewerVersion(int? offered, bool expected)
        {
            if (offered != null) Offer(offered.Value);
            // A using declaration on null is allowed and disposes nothing, so the no-server case
            // simply starts no process.
            using var server = offered == null ? null : new StubServer(serverDir);
            using var window = new MainWindow();
            window.Send("{\"action\":\"checkUpdateAvailable\"}");
            // Takes the last matching reply, since the captured output can hold earlier postJson
            // lines.
            var reply = window.Output.ToString().Split('\n').Last(l => l.Contains("postJson") && l.Contains("checkUpdateAvailable"));
            Assert.Contains($"\"Data\":{(expected ? "true" : "false")}", reply);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpdateWindow_OpensByItselfAndCannotBePostponedOnlyWhenForced(bool force)
        {
            Offer(101, force);
            using var server = new StubServer(serverDir);
            using var window = new MainWindow();
            window.Send("{\"action\":\"checkForUpdates\"}");
            // A forced update opens the dialog by itself after the check; otherwise no dialog
            // exists until the page asks with showUpdateWindow.
            if (force) TestHost.PumpUntil(() => Dialog() != null);
            else
            {
                Assert.Null(Dialog());
                window.Send("{\"action\":\"showUpdateWindow\"}");
            }
            // Searches one level down, the children of the dialog's top-level controls; only a
            // non-forced dialog has a button with this text.
            var buttons = Dialog()!.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).Select(c => c.Text);
            Assert.Equal(!force, buttons.Contains("稍后"));
            // Postponing closes a non-forced dialog but leaves a forced one open;
            // closeUpdateWindow then closes it either way.
            window.Send("{\"action\":\"postponeUpdate\"}");
            Assert.Equal(force, Dialog() != null);
            window.Send("{\"action\":\"closeUpdateWindow\"}");
            Assert.Null(Dialog());
        }

        [Theory]
        [InlineData("startUpdate")]
        [InlineData("startUpdateScriptOnly")]
        [InlineData("startUpdateHybrid")]
        public void StartUpdate_DownloadsVerifiesAndAppliesThePackage(string action)
        {
            Offer(101);
            // A file where the package has a folder can't be replaced now: hybrid leaves sub/x.txt to the script.
            if (action == "startUpdateHybrid") File.WriteAllText(Path.Combine(appDir, "sub"), "in the way");
            using var server = new StubServer(serverDir);
            using var window = new MainWindow();
            window.Send($"{{\"action\":\"{action}\"}}");
            // Waits until the update has handed over its restart or script process.
            TestHost.PumpUntil(() => started != null);
            Assert.Contains("{\"action\":\"updateProgress\",\"percent\":100,", window.Output.ToString());
            // The script-only path leaves app.txt untouched until its script runs; the other two
            // replace it in place.
            Assert.Equal(action == "startUpdateScriptOnly" ? "old" : "new", Read("app.txt"));
            // The plain update restarts with the exact ProcessStartInfo that RestartInfo returned;
            // the other two start something else, a script.
            if (action == "startUpdate") Assert.Same(restart, started);
            else
            {
                Assert.NotSame(restart, started);
                // Removing the blocking file lets the script create the sub folder.
                File.Delete(Path.Combine(appDir, "sub"));
                // Run the script as after the program has exited: with a process id that no longer exists.
                var psi = new ProcessStartInfo(started!.FileName, started.Arguments.Replace($" {Process.GetCurrentProcess().Id}", " 2147483647"));
                Process.Start(psi)!.WaitForExit();
                // The run counts as finished once the marker made by the restart command exists.
                TestHost.PumpUntil(() => File.Exists(Path.Combine(root, "restarted")));
            }
            // Whichever path ran, the program folder must end up with both files from the package.
            Assert.Equal("new", Read("app.txt"));
            Assert.Equal("new", Read("sub/x.txt"));
        }

        [Fact]
        public void StartUpdate_StopsWithAnErrorToThePage_WhenThePackageDoesNotMatchItsMd5()
        {
            Offer(101);
            using var server = new StubServer(serverDir);
            using var window = new MainWindow();
            window.Send("{\"action\":\"checkForUpdates\"}");
            // Appending bytes after the check changes the package, so the download no longer
            // matches the MD5 obtained during the check.
            File.AppendAllText(Path.Combine(serverDir, "package.zip"), "changed since the check");
            window.Send("{\"action\":\"startUpdateScriptOnly\"}");
            TestHost.PumpUntil(() => window.Output.ToString().Contains("\"action\":\"updateError\""));
            Assert.Contains("MD5", window.Output.ToString().Split('\n').Single(l => l.Contains("updateError")));
            // Nothing was handed over to restart, and app.txt still has its old contents, so a
            // failed check leaves the program folder as it was.
            Assert.Null(started);
            Assert.Equal("old", Read("app.txt"));
        }
    }
}
