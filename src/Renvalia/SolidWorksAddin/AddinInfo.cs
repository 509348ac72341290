using System;
using System.Reflection;

namespace Renvalia.SolidWorksAddin
{
    static class AddinInfo
    {
        public const string ClassGuid = "D26197D3-24C8-465B-9F9F-3BA8977F20CC";
        public const string ProgId = "Renvalia.SolidWorksAddin";
        public const string Title = "renvalia";
        public const string Description = "Build parts with Claude in SolidWorks";
        public const string Tooltip = "renvalia";

        /// The add-in version, read from the assembly's file version.
        public static string Version
        {
            get
            {
                try
                {
                    // The file version can carry a build suffix the assembly version lacks; the
                    // assembly version is used only when no file version attribute is present.
                    var fv = typeof(AddinInfo).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
                    return fv != null ? fv.Version : typeof(AddinInfo).Assembly.GetName().Version.ToString();
                }
                catch { return "?"; }
            }
        }

        // Sizes of the task pane tab icons (icons/renvalia-<size>.png).
        public static readonly int[] IconSizes = { 20, 32, 40, 64, 96, 128 };
    }

    static class Paths
    {
        static string addinDir;
        public static string AddinDir
        {
            get
            {
                // Cached after the first read; the add-in folder cannot change while the assembly
                // is loaded.
                if (addinDir != null) return addinDir;
                var asm = typeof(Paths).Assembly;
                string loc = null;
                // Location can throw or be empty for an assembly loaded from bytes or a shadow
                // copy, so CodeBase is tried next.
                try { loc = asm.Location; } catch { }
                if (string.IsNullOrEmpty(loc))
                {
                    try { loc = new Uri(asm.CodeBase).LocalPath; } catch { }
                }
                // As a last resort the AppDomain base directory is used, which for a hosted add-in
                // is the host program's folder rather than the add-in folder.
                addinDir = string.IsNullOrEmpty(loc) ? AppDomain.CurrentDomain.BaseDirectory : System.IO.Path.GetDirectoryName(loc);
                return addinDir;
            }
        }

        public static string LocalAppData
        {
            get
            {
                // GetFolderPath returns an empty string when the folder cannot be resolved, so the
                // environment variable and then the temp folder stand in.
                string lad = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(lad))
                    lad = System.Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? System.IO.Path.GetTempPath();
                return lad;
            }
        }

        public static string DataDir
        {
            get
            {
                // A non-blank RENVALIA_DATA_DIR replaces the whole data folder, which also moves
                // the instance file and the log.
                string over = System.Environment.GetEnvironmentVariable("RENVALIA_DATA_DIR");
                if (!string.IsNullOrWhiteSpace(over)) return over;
                return System.IO.Path.Combine(LocalAppData, "renvalia", "data");
            }
        }
        /// The file a running renvalia writes with its port and token.
        public static string InstanceFile
        {
            get { return System.IO.Path.Combine(DataDir, "instance.json"); }
        }

        /// Beside renvalia's own logs in its data folder.
        public static string LogDir
        {
            get { return System.IO.Path.Combine(DataDir, "logs"); }
        }
        public static string LogFile
        {
            get { return System.IO.Path.Combine(LogDir, "solidworks-addin.log"); }
        }
        /// WebView2 user data folder for the pane.
        public static string WebViewDataDir
        {
            // Kept under LocalAppData, not DataDir, so the override does not move the browser
            // profile.
            get { return System.IO.Path.Combine(LocalAppData, "renvalia", "webview2"); }
        }
        /// Dev-only: tells the add-in how to run renvalia from a source checkout.
        public static string DevConfigFile
        {
            get { return System.IO.Path.Combine(AddinDir, "renvalia-addin.json"); }
        }
        public static string IconDir
        {
            get { return System.IO.Path.Combine(AddinDir, "icons"); }
        }
    }
}
