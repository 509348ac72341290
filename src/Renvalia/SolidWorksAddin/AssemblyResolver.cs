using System;
using System.IO;
using System.Reflection;

namespace Renvalia.SolidWorksAddin
{
    /// <summary>
    /// Loads the Microsoft.Web.WebView2.* assemblies from the add-in folder when the host's own
    /// probing misses them, as long as the version matches what was asked for. Installed from
    /// RenvaliaAddin's static constructor, before any type that uses them is touched.
    /// </summary>
    static class AssemblyResolver
    {
        static bool installed;

        public static void Install()
        {
            // A second Install would attach the handler twice; the flag keeps it single.
            if (installed) return;
            installed = true;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var wanted = new AssemblyName(args.Name);
                // Returns null for every other assembly so normal resolution failures are
                // unchanged.
                if (wanted.Name == null || !wanted.Name.StartsWith("Microsoft.Web.WebView2.", StringComparison.OrdinalIgnoreCase))
                    return null;
                var path = Path.Combine(Paths.AddinDir, wanted.Name + ".dll");
                if (!File.Exists(path)) return null;
                var found = AssemblyName.GetAssemblyName(path);
                // A version mismatch is refused rather than loading a binding the add-in was not
                // built against; a request with no version accepts any.
                if (wanted.Version != null && found.Version != wanted.Version) return null;
                Log.Info("loading " + found.FullName + " from " + path);
                return Assembly.LoadFrom(path);
            }
            catch (Exception ex)
            {
                Log.Warn("assembly resolve failed for " + args.Name, ex);
                return null;
            }
        }
    }
}
