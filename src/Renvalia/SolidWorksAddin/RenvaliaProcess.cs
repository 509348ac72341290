using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Renvalia.SolidWorksAddin
{
    /// <summary>
    /// A running renvalia as its instance file describes it: port, token and pid. Only a
    /// GET /api/ping carrying the token that answers "app":"renvalia" proves it is ours.
    /// </summary>
    sealed class RenvaliaInstance
    {
        public int Port;
        public string Token;
        public int Pid;

        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + Port; }
        }

        /// The URL the pane loads; the token travels as the t query parameter.
        public string PaneUrl
        {
            // The token is escaped, though TokenPattern already restricts it to URL-safe
            // characters.
            get { return BaseUrl + "/?t=" + Uri.EscapeDataString(Token) + "&embed=pane"; }
        }

        public bool SameAs(RenvaliaInstance other)
        {
            // Pid is not compared: the same port and token mean the same instance.
            return other != null && other.Port == Port && string.Equals(other.Token, Token, StringComparison.Ordinal);
        }

        public override string ToString()
        {
            return "port " + Port + ", pid " + Pid;
        }
    }

    /// <summary>A start that failed with a message fit to print in the pane.</summary>
    sealed class StartException : Exception
    {
        public StartException(string message) : base(message) { }
    }

    /// <summary>
    /// How to run renvalia: a file path PLUS its arguments. Carrying the arguments lets the dev
    /// override in renvalia-addin.json run any command without recompiling the add-in.
    /// </summary>
    sealed class LaunchCommand
    {
        public string FileName;
        public string WorkingDirectory;
        public string Source;
        public List<string> Args = new List<string>();
        public Dictionary<string, string> Env = new Dictionary<string, string>();

        public override string ToString()
        {
            return Source + ": " + FileName + " " + QuoteArgs(Args) + (WorkingDirectory != null ? " (in " + WorkingDirectory + ")" : "");
        }

        /// CommandLineToArgvW quoting, so a value with a space or quote stays one argument.
        public static string QuoteArgs(IEnumerable<string> args)
        {
            return string.Join(" ", Array.ConvertAll(args.ToArray(), Quote));
        }

        /// <summary>
        /// A null argument is treated as empty and becomes "", so it still occupies a slot.
        /// </summary>
        static string Quote(string arg)
        {
            if (arg == null) arg = "";
            // No space, tab or quote: the bare value is already unambiguous.
            bool plain = arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0;
            if (plain) return arg;

            // Quote: double each backslash run that precedes a quote, escape the quote itself.
            var sb = new System.Text.StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    slashes++;
                    continue;
                }
                if (c == '"')
                    sb.Append('\\', slashes * 2 + 1);
                else
                    sb.Append('\\', slashes);
                slashes = 0;
                sb.Append(c);
            }
            // Trailing slashes are doubled because the closing quote follows; C:\dir\ becomes
            // "C:\dir\\".
            sb.Append('\\', slashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }

    /// <summary>
    /// The optional renvalia-addin.json beside the add-in: how to run renvalia while developing it.
    /// Without a command the installed renvalia.exe is run.
    /// </summary>
    sealed class DevConfig
    {
        public LaunchCommand Command;
        public bool DevTools;

        public static DevConfig Load()
        {
            var jsonFile = Paths.DevConfigFile;
            if (!File.Exists(jsonFile)) return null;

            var doc = new System.Web.Script.Serialization.JavaScriptSerializer()
                .DeserializeObject(File.ReadAllText(jsonFile, System.Text.Encoding.UTF8)) as Dictionary<string, object>;
            // Valid JSON that is not an object, such as an array, is rejected rather than read as
            // empty.
            if (doc == null) throw new StartException("renvalia-addin.json is not a JSON object.");

            var config = new DevConfig();
            object v;
            if (doc.TryGetValue("devtools", out v) && v is bool) config.DevTools = (bool)v;

            if (doc.TryGetValue("command", out v))
            {
                var exe = v as string;
                if (exe != null && exe.Trim().Length > 0)
                {
                    var fromFile = Path.GetDirectoryName(jsonFile);
                    var cmd = new LaunchCommand { Source = "renvalia-addin.json", FileName = Environment.ExpandEnvironmentVariables(exe.Trim()) };
                    // A relative path is relative to the file that names it.
                    if (!Path.IsPathRooted(cmd.FileName) && cmd.FileName.IndexOfAny(new[] { '\\', '/' }) >= 0)
                        cmd.FileName = Path.GetFullPath(Path.Combine(fromFile, cmd.FileName));
                    if (doc.TryGetValue("args", out v))
                    {
                        var args = v as System.Collections.IEnumerable;
                        // A single string is not treated as a list of characters; it is ignored.
                        if (args != null && !(v is string))
                            foreach (var a in args)
                                cmd.Args.Add(Environment.ExpandEnvironmentVariables(Convert.ToString(a)));
                    }
                    if (doc.TryGetValue("cwd", out v) && v is string && ((string)v).Trim().Length > 0)
                        cmd.WorkingDirectory = Path.GetFullPath(Path.Combine(fromFile, Environment.ExpandEnvironmentVariables(((string)v).Trim())));
                    else
                        cmd.WorkingDirectory = fromFile;
                    if (doc.TryGetValue("env", out v))
                    {
                        var env = v as Dictionary<string, object>;
                        if (env != null)
                            foreach (var e in env)
                                cmd.Env[e.Key] = Environment.ExpandEnvironmentVariables(Convert.ToString(e.Value));
                    }
                    config.Command = cmd;
                }
            }
            return config;
        }

        /// Never throws: a broken dev file must not brick a released add-in.
        public static DevConfig TryLoad()
        {
            try { return Load(); }
            catch (Exception ex) { Log.Warn("renvalia-addin.json ignored", ex); return null; }
        }
    }

    static class RenvaliaProcess
    {
        public static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(40);
        /// <summary>
        /// 8 to 256 URL-unreserved characters; a token outside this makes the whole instance
        /// unusable.
        /// </summary>
        static readonly Regex TokenPattern = new Regex("^[A-Za-z0-9_\\-.~]{8,256}$");
        static readonly object StartGate = new object();

        /// The instance file renvalia writes: {"port":…, "token":…, "pid":…}. Read shared and
        /// tolerating a half-written file: any miss simply reads as null.
        public static RenvaliaInstance ReadInstance()
        {
            string raw;
            try
            {
                // Shared read and delete let renvalia rewrite or remove the file while it is open
                // here.
                using (var stream = new FileStream(Paths.InstanceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true))
                    raw = reader.ReadToEnd();
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            catch (IOException) { return null; }
            // A file pending deletion opens as access denied.
            catch (UnauthorizedAccessException) { return null; }

            try
            {
                var doc = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(raw) as Dictionary<string, object>;
                if (doc == null) return null;
                object v;
                var inst = new RenvaliaInstance
                {
                    Port = doc.TryGetValue("port", out v) ? Convert.ToInt32(v) : 0,
                    Token = doc.TryGetValue("token", out v) ? Convert.ToString(v) : null,
                    Pid = doc.TryGetValue("pid", out v) && v != null ? Convert.ToInt32(v) : 0
                };
                // A port of 0 or above 65535, or a bad token, makes the instance null rather than
                // partial.
                return inst.Port > 0 && inst.Port <= 65535 && inst.Token != null && TokenPattern.IsMatch(inst.Token) ? inst : null;
            }
            catch { return null; }
        }

        /// GET /api/ping, sending the token as the X-Renvalia-Token header. An HTTP error,
        /// a non-renvalia body or a dead port all read as "not ours", so a stale file written by a
        /// crashed renvalia never makes the pane claim it is running.
        public static bool Ping(RenvaliaInstance inst, out string error)
        {
            error = null;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(inst.BaseUrl + "/api/ping");
                req.Method = "GET";
                // No proxy: a system proxy must not intercept a loopback request.
                req.Proxy = null;
                req.KeepAlive = false;
                // 2.5 s bounds each probe so the start loop, polling every 500 ms, keeps reacting.
                req.Timeout = 2500;
                req.ReadWriteTimeout = 2500;
                req.Accept = "application/json";
                req.Headers["X-Renvalia-Token"] = inst.Token;
                using (var res = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(res.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    if (res.StatusCode != HttpStatusCode.OK) { error = "HTTP " + (int)res.StatusCode; return false; }
                    var body = reader.ReadToEnd();
                    var doc = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
                    object ok, app;
                    // Both "ok": true and "app": "renvalia" are required; any other local server on
                    // the port is rejected.
                    if (doc != null && doc.TryGetValue("ok", out ok) && ok is bool && (bool)ok
                        && doc.TryGetValue("app", out app) && "renvalia".Equals(app as string))
                        return true;
                    error = "unexpected answer";
                    return false;
                }
            }
            catch (WebException ex)
            {
                // An HTTP error status or a dead port: not ours.
                using (var res = ex.Response as HttpWebResponse)
                    error = res != null ? "HTTP " + (int)res.StatusCode : ex.Status.ToString();
                return false;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// The instance file says where renvalia is and the /api/ping check confirms the port is
        /// really ours. Null means there is no running renvalia to attach to.
        public static RenvaliaInstance FindHealthy()
        {
            var inst = ReadInstance();
            string why;
            // A file that parses but does not answer counts the same as no file.
            if (inst == null || !Ping(inst, out why)) return null;
            return inst;
        }

        public static bool IsAlive(int pid)
        {
            if (pid <= 0) return false;
            try
            {
                using (var p = Process.GetProcessById(pid)) return !p.HasExited;
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no such process exists.
                return false;
            }
            catch
            {
                // Any other failure, such as access denied, assumes the process lives, so a live
                // renvalia is not reported dead.
                return true;
            }
        }

        /// Whether the renvalia installer is running right now.
        public static bool InstallerRunning()
        {
            try
            {
                // A prefix test catches both renvalia-setup-*.exe and the bare renvalia-setup.exe.
                foreach (var p in Process.GetProcesses())
                    using (p)
                        if (p.ProcessName.StartsWith("renvalia-setup", StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        /// How to run renvalia. The dev override (renvalia-addin.json) wins, else the installed
        /// renvalia.exe is launched directly.
        public static LaunchCommand FindLaunchCommand()
        {
            var tried = new List<string>();

            DevConfig config;
            // Unlike TryLoad, a broken dev file here stops the start with a message instead of
            // silently running the installed exe.
            try { config = DevConfig.Load(); }
            catch (StartException) { throw; }
            catch (Exception ex) { throw new StartException("renvalia-addin.json could not be read: " + ex.Message); }
            if (config != null && config.Command != null) return config.Command;

            // One folder up from the add-in: where the installed program sits.
            var beside = Path.GetFullPath(Path.Combine(Paths.AddinDir, "..", "renvalia.exe"));
            if (File.Exists(beside)) return ExeCommand(beside, "next to the add-in");
            tried.Add(beside);

            // HKCU is tried before HKLM, so a per-user install wins over a machine-wide one.
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                var dir = ReadInstallDir(hive);
                var hkey = (hive == RegistryHive.CurrentUser ? "HKCU" : "HKLM") + "\\Software\\renvalia\\InstallDir";
                if (string.IsNullOrEmpty(dir)) { tried.Add(hkey + " (not set)"); continue; }
                var exe = Path.Combine(dir, "renvalia.exe");
                if (File.Exists(exe)) return ExeCommand(exe, hkey);
                tried.Add(exe + " (" + hkey + ")");
            }

            throw new StartException("renvalia.exe was not found. Looked in: " + string.Join("; ", tried) + ". Reinstall renvalia.");
        }

        static LaunchCommand ExeCommand(string exe, string source)
        {
            return new LaunchCommand
            {
                FileName = exe,
                WorkingDirectory = Path.GetDirectoryName(exe),
                Source = source
            };
        }

        static string ReadInstallDir(RegistryHive hive)
        {
            try
            {
                // The installer records its folder as InstallDir under Software\renvalia.
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey("Software\\renvalia"))
                    return key == null ? null : key.GetValue("InstallDir") as string;
            }
            catch { return null; }
        }

        /// The whole start: connect when renvalia is already running, otherwise launch it and watch
        /// it come up. onStarting runs just before a launch. A lock keeps two callers from both
        /// launching. Throws StartException with a message fit for the pane; returns the live instance.
        public static RenvaliaInstance ConnectOrStart(Func<bool> cancelled, Action onStarting)
        {
            // The lock spans the whole check-then-launch, so a second caller waits and then finds
            // the first one's instance.
            lock (StartGate)
            {
                var running = FindHealthy();
                if (running != null) return running;

                if (onStarting != null) onStarting();
                var launch = FindLaunchCommand();
                Log.Info("starting renvalia (" + launch + ")");
                var psi = new ProcessStartInfo(launch.FileName, LaunchCommand.QuoteArgs(launch.Args));
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.WorkingDirectory = launch.WorkingDirectory ?? "";
                psi.ErrorDialog = false;
                // These values are set before launch.Env is applied, so the dev config can
                // override them.
                psi.EnvironmentVariables["RENVALIA_NO_WINDOW"] = "1";
                psi.EnvironmentVariables["SOLIDWORKS_MCP_AUTOSTART"] = "0";
                // Passes this SOLIDWORKS process id to the child.
                psi.EnvironmentVariables["RENVALIA_SW_PID"] = Process.GetCurrentProcess().Id.ToString();
                foreach (var kv in launch.Env) psi.EnvironmentVariables[kv.Key] = kv.Value;

                Process process;
                try { process = Process.Start(psi); }
                catch (Exception ex) { throw new StartException("Could not run " + launch.FileName + ": " + ex.Message); }
                if (process == null) throw new StartException("Could not run " + launch.FileName + ".");

                using (process)
                {
                    // Watch until renvalia answers; bail fast if the process dies first.
                    var sw = Stopwatch.StartNew();
                    DateTime? exited = null;
                    while (sw.Elapsed < StartTimeout)
                    {
                        // Checked each pass, so cancellation lands within about one poll interval
                        // plus a ping timeout.
                        if (cancelled()) throw new StartException("Cancelled.");
                        var now = FindHealthy();
                        if (now != null)
                        {
                            Log.Info("renvalia answers on " + now + " after " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s");
                            return now;
                        }
                        bool dead;
                        try { dead = process.HasExited; }
                        catch { dead = false; }
                        if (dead)
                        {
                            // An exited launcher gets a 3 s grace, since renvalia may still come up
                            // and answer even after the started process has exited.
                            if (exited == null) exited = DateTime.UtcNow;
                            else if (DateTime.UtcNow - exited.Value > TimeSpan.FromSeconds(3))
                            {
                                int code = 0;
                                try { code = process.ExitCode; } catch { }
                                throw new StartException("renvalia stopped right after starting (exit code " + code + ").");
                            }
                        }
                        System.Threading.Thread.Sleep(500);
                    }
                    // Reached after 40 s without an answer; the launched process is left running.
                    throw new StartException("renvalia did not answer within " + (int)StartTimeout.TotalSeconds + " seconds.");
                }
            }
        }
    }
}
