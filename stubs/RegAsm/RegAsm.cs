// Stand-in for RegAsm, the .NET Framework's COM registration tool, which Mono lacks.
// "RegAsm.exe [/u] /codebase <assembly>" registers, or with /u unregisters, each public COM-visible
// class of the assembly: it records the class and the assembly's location under
// HKCR\CLSID\{guid}\InprocServer32 and calls the class's [ComRegisterFunction] (or
// [ComUnregisterFunction]) method, as RegAsm does. It writes no type library.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RegAsm
{
    static class Program
    {
        static int Main(string[] args)
        {
            bool unregister = args.Contains("/u", StringComparer.OrdinalIgnoreCase);
            var file = args.FirstOrDefault(a => !a.StartsWith("/"));
            if (file == null || !args.Contains("/codebase", StringComparer.OrdinalIgnoreCase) && !unregister)
            {
                Console.Error.WriteLine("usage: RegAsm.exe [/u] /codebase <assembly>");
                return 2;
            }
            try
            {
                var assembly = Assembly.LoadFrom(Path.GetFullPath(file));
                foreach (var type in assembly.GetExportedTypes().Where(IsComClass))
                {
                    string clsid = "CLSID\\{" + type.GUID.ToString().ToUpperInvariant() + "}";
                    if (unregister)
                    {
                        CallMarked(type, typeof(ComUnregisterFunctionAttribute));
                        Registry.ClassesRoot.DeleteSubKeyTree(clsid, false);
                    }
                    else
                    {
                        using (var key = Registry.ClassesRoot.CreateSubKey(clsid + "\\InprocServer32"))
                        {
                            key.SetValue(null, "mscoree.dll");
                            key.SetValue("Class", type.FullName);
                            key.SetValue("Assembly", assembly.FullName);
                            key.SetValue("CodeBase", new Uri(assembly.Location).AbsoluteUri);
                        }
                        CallMarked(type, typeof(ComRegisterFunctionAttribute));
                    }
                    Console.WriteLine((unregister ? "unregistered " : "registered ") + type.FullName);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("RegAsm: " + (ex.InnerException ?? ex).Message);
                return 1;
            }
        }

        // A public, creatable class that neither it nor its assembly hides from COM. Only classes
        // that name their CLSID: Mono makes up none for the others.
        static bool IsComClass(Type type)
        {
            var visible = (ComVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute))
                ?? (ComVisibleAttribute)Attribute.GetCustomAttribute(type.Assembly, typeof(ComVisibleAttribute));
            return type.IsClass && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null
                && type.IsDefined(typeof(GuidAttribute), false)
                && (visible == null || visible.Value);
        }

        static void CallMarked(Type type, Type marker)
        {
            var method = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .FirstOrDefault(m => m.IsDefined(marker, false));
            if (method != null) method.Invoke(null, new object[] { type });
        }
    }
}
