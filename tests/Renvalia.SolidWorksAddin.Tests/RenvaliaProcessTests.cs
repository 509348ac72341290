/*
 * Exercises how the add-in finds a launch command, starts or attaches to a renvalia process,
 * checks it over HTTP and keeps a pane view current through a watchdog, and also covers log
 * rotation and assembly resolution. Each test writes config or instance files under the
 * DataDirTest data folder. It then calls RenvaliaProcess, Watchdog, LaunchCommand, Log or
 * AssemblyResolver and asserts on the returned instances, StartException messages, file contents
 * or what a RecordingView caught from the watchdog thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Renvalia.SolidWorksAddin.Tests
{
    /// <summary>Finding, starting and watching renvalia, with the stand-in renvalia.exe.</summary>
    public class RenvaliaProcessTests : DataDirTest
    {
        [Fact]
        public void ConnectOrStartRunsTheDevConfigCommandAndReturnsTheInstanceThatAnswers()
        {
            // The command is relative and its single argument contains a space, so the launch must
            // resolve the path and keep "a b" as one argument; env adds a marker variable that is
            // checked later.
            File.WriteAllText(Paths.DevConfigFile, "{\"command\": \"../renvalia.exe\", \"args\": [\"a b\"], \"env\": {\"RENVALIA_TEST_MARK\": \"dev config\"}}");
            bool starting = false;
            // The first delegate returns false and the second sets starting, so starting becomes
            // true only if ConnectOrStart launched a process instead of attaching to one.
            var instance = RenvaliaProcess.ConnectOrStart(() => false, () => starting = true);
            Started.Add(instance.Pid);

            Assert.True(starting);
            Assert.True(instance.SameAs(RenvaliaProcess.FindHealthy()));
            // What the add-in handed the process it started.
            var environment = File.ReadAllText("/proc/" + instance.Pid + "/environ");
            Assert.Contains("RENVALIA_TEST_MARK=dev config\0", environment);
            Assert.Contains("RENVALIA_NO_WINDOW=1\0", environment);
            // RENVALIA_SW_PID must carry the id of this test process, the one that did the
            // launching.
            Assert.Contains("RENVALIA_SW_PID=" + System.Diagnostics.Process.GetCurrentProcess().Id + "\0", environment);
        }

        [Fact]
        public void ConnectOrStartAttachesToARunningRenvaliaWithoutStartingAnother()
        {
            var running = StartRenvalia();
            bool starting = false;
            // An instance that is already running must come back as the same one, and the start
            // callback must not fire.
            Assert.True(running.SameAs(RenvaliaProcess.ConnectOrStart(() => false, () => starting = true)));
            Assert.False(starting);

            string error;
            // Reusing the live port with a wrong token checks that Ping returns false and puts the
            // HTTP status in error, here 401.
            Assert.False(RenvaliaProcess.Ping(new RenvaliaInstance { Port = running.Port, Token = "wrong-token" }, out error));
            Assert.Equal("HTTP 401", error);
        }

        [Fact]
        public void ReadInstanceTurnsDownABadPortOrToken()
        {
            Directory.CreateDirectory(DataDir);
            // Port 70000 is above 65535, the highest TCP port, so this record must be rejected.
            File.WriteAllText(Paths.InstanceFile, "{\"port\": 70000, \"token\": \"abcdefgh12\", \"pid\": 1}");
            Assert.Null(RenvaliaProcess.ReadInstance());
            // The same record with a five-character token is also rejected, while "abcdefgh12"
            // with port 4000 passes, so token length is part of the check.
            File.WriteAllText(Paths.InstanceFile, "{\"port\": 4000, \"token\": \"short\", \"pid\": 1}");
            Assert.Null(RenvaliaProcess.ReadInstance());
            File.WriteAllText(Paths.InstanceFile, "{\"port\": 4000, \"token\": \"abcdefgh12\", \"pid\": 1}");
            Assert.Equal(4000, RenvaliaProcess.ReadInstance().Port);
        }

        [Fact]
        public void FindLaunchCommandSaysWhereItLookedAndRejectsADevConfigThatIsNoObject()
        {
            Assert.Equal(RenvaliaExe, RenvaliaProcess.FindLaunchCommand().FileName);

            // Moving the executable aside makes the search fail, so the message must list each
            // place it looked; finally restores the file even if the assertion throws.
            File.Move(RenvaliaExe, RenvaliaExe + ".away");
            try
            {
                var notFound = Assert.Throws<StartException>(() => RenvaliaProcess.FindLaunchCommand());
                Assert.Contains("Looked in: " + RenvaliaExe + "; HKCU\\Software\\renvalia\\InstallDir (not set)", notFound.Message);
            }
            finally { File.Move(RenvaliaExe + ".away", RenvaliaExe); }

            // A JSON array is valid JSON but not an object, so it must fail with its own message.
            File.WriteAllText(Paths.DevConfigFile, "[\"renvalia.exe\"]");
            var broken = Assert.Throws<StartException>(() => RenvaliaProcess.FindLaunchCommand());
            Assert.Equal("renvalia-addin.json is not a JSON object.", broken.Message);
        }

        [Fact]
        public void QuoteArgsKeepsSpacesQuotesAndTrailingBackslashesInOneArgument()
        {
            // Only arguments that need it get quoted: "a b" gains quotes, inner quotes become \",
            // the trailing backslash before the closing quote is doubled so it doesn't escape that
            // quote, and an empty string becomes "" so it still counts.
            Assert.Equal("plain \"a b\" \"say \\\"hi\\\"\" \"C:\\my dir\\\\\" \"\"",
                LaunchCommand.QuoteArgs(new[] { "plain", "a b", "say \"hi\"", "C:\\my dir\\", "" }));
        }

        [Fact]
        public void WatchdogShowsTheErrorPageOnAFailedStartAndTriesAgainAtOnceOnRetry()
        {
            // A command that cannot be run makes every start attempt fail.
            File.WriteAllText(Paths.DevConfigFile, "{\"command\": \"no-such-renvalia.exe\"}");
            var view = new RecordingView();
            using (var watchdog = new Watchdog(view))
            {
                watchdog.Start();
                Assert.True(Wait(() => view.Errors == 1, 20));
                // The first failure gets 20 seconds, but after RequestRetry the second must arrive
                // within 5.
                watchdog.RequestRetry();
                Assert.True(Wait(() => view.Errors == 2, 5));
            }
            Assert.Contains("Could not run no-such-renvalia.exe", view.Last);
        }

        [Fact]
        public void WatchdogReconnectsWhenInstanceJsonNamesAnotherInstance()
        {
            var first = StartRenvalia();
            var view = new RecordingView();
            using (var watchdog = new Watchdog(view))
            {
                watchdog.Start();
                Assert.True(Wait(() => view.Last == first.PaneUrl, 20));
                // Starting a second instance gives instance.json a new record, and the watchdog
                // must switch to its pane URL within 10 seconds.
                var second = StartRenvalia();
                Assert.True(Wait(() => view.Last == second.PaneUrl, 10));
            }
        }

        [Fact]
        public void LogRotatesPastOneMebibyteInTheDataFolder()
        {
            Directory.CreateDirectory(Paths.LogDir);
            // One byte over 1 MiB (1048577) puts the file past the limit, so the next Log.Info
            // moves it whole to .1 and writes to a fresh log.
            File.WriteAllText(Paths.LogFile, new string('x', 1024 * 1024 + 1));
            Log.Info("after rotation");
            Assert.Equal(1024 * 1024 + 1, new FileInfo(Paths.LogFile + ".1").Length);
            Assert.Contains("after rotation", File.ReadAllText(Paths.LogFile));
            Assert.StartsWith(DataDir, Paths.LogFile);
            // The log lives in the data folder, but the WebView2 data folder must not.
            Assert.False(Paths.WebViewDataDir.StartsWith(DataDir));
        }

        [Fact]
        public void ResolverLoadsTheWebView2BindingFromTheAddinFolderOnlyWhenTheVersionMatches()
        {
            // Resolve is private and static, so it is reached by reflection and called with a null
            // sender.
            var resolve = typeof(AssemblyResolver).GetMethod("Resolve", BindingFlags.NonPublic | BindingFlags.Static);
            var binding = AssemblyName.GetAssemblyName(Path.Combine(Paths.AddinDir, "Microsoft.Web.WebView2.WinForms.dll"));
            Assert.NotNull(resolve.Invoke(null, new object[] { null, new ResolveEventArgs(binding.FullName) }));
            binding.Version = new Version(9, 9, 9, 9);
            Assert.Null(resolve.Invoke(null, new object[] { null, new ResolveEventArgs(binding.FullName) }));
        }

        /// Records what the watchdog shows, from its thread.
        sealed class RecordingView : IPaneView
        {
            /// <summary>
            /// errors changes through Interlocked and Last is volatile because the watchdog writes
            /// from its own thread while the test polls.
            /// </summary>
            int errors;
            public volatile string Last;
            public int Errors { get { return errors; } }
            public void ShowStarting(string text) { Last = text; }
            public void ShowError(string reason) { Last = reason; Interlocked.Increment(ref errors); }
            public void ShowApp(RenvaliaInstance instance) { Last = instance.PaneUrl; }
        }
    }
}
