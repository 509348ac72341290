using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

// The tests share the add-in's folder, its renvalia-addin.json and the process environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renvalia.SolidWorksAddin.Tests
{
    /// <summary>
    /// Each test gets its own RENVALIA_DATA_DIR and no renvalia-addin.json, and every renvalia it
    /// started is stopped afterwards.
    /// </summary>
    public abstract class DataDirTest : IDisposable
    {
        protected readonly string DataDir = Path.Combine(Path.GetTempPath(), "renvalia-test-" + Guid.NewGuid().ToString("N"));
        protected readonly List<int> Started = new List<int>();
        protected static readonly string RenvaliaExe = Path.GetFullPath(Path.Combine(Paths.AddinDir, "..", "renvalia.exe"));

        protected DataDirTest()
        {
            Environment.SetEnvironmentVariable("RENVALIA_DATA_DIR", DataDir);
            File.Delete(Paths.DevConfigFile);
        }

        public void Dispose()
        {
            foreach (var pid in Started)
                try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
            File.Delete(Paths.DevConfigFile);
            Environment.SetEnvironmentVariable("RENVALIA_DATA_DIR", null);
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }

        /// Runs the stand-in renvalia as a user would and waits until it answers.
        internal RenvaliaInstance StartRenvalia()
        {
            var before = RenvaliaProcess.ReadInstance();
            var process = Process.Start(new ProcessStartInfo(RenvaliaExe) { UseShellExecute = false });
            Started.Add(process.Id);
            RenvaliaInstance now = null;
            Assert.True(Wait(() => (now = RenvaliaProcess.FindHealthy()) != null && !now.SameAs(before), 20), "renvalia did not answer");
            return now;
        }

        /// Pumps the UI thread's messages until the condition holds or the time is up.
        protected static bool Wait(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
            return true;
        }
    }
}
