using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;

namespace Renvalia.SolidWorksAddin
{
    [ComVisible(true)]
    [Guid(AddinInfo.ClassGuid)]
    [ProgId(AddinInfo.ProgId)]
    [ClassInterface(ClassInterfaceType.None)]
    [SwAddin(Description = AddinInfo.Description, Title = AddinInfo.Title, LoadAtStartup = true)]
    public partial class RenvaliaAddin : ISwAddin
    {
        ISldWorks swApp;
        TaskpaneView taskpane;
        PaneControl pane;

        const string AddInsKey = @"SOFTWARE\SolidWorks\AddIns\";
        const string AddInsStartupKey = @"Software\SolidWorks\AddInsStartup\";

        /// <summary>
        /// A static constructor runs before any instance member, so the resolver is hooked up
        /// before SOLIDWORKS calls into the add-in.
        /// </summary>
        static RenvaliaAddin()
        {
            // The WebView2 .NET binding must be resolvable before any type that uses it is loaded.
            AssemblyResolver.Install();
        }

        /// <summary>
        /// Called by SOLIDWORKS when it loads the add-in: makes the Task Pane tab and the pane in it.
        /// A failure leaves nothing behind and answers false, so SOLIDWORKS reports the add-in as
        /// not loaded instead of keeping half a tab.
        /// </summary>
        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            try
            {
                swApp = (ISldWorks)ThisSW;
                Log.Info("connect: add-in " + AddinInfo.Version + ", SOLIDWORKS " + swApp.RevisionNumber());
                taskpane = CreateTaskpane();
                // A plain += : the tab is a local interop type, so no COM event provider is involved.
                taskpane.TaskPaneActivateNotify += OnTaskPaneActivate;
                pane = CreatePane(taskpane);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("connect failed", ex);
                Cleanup();
                return false;
            }
        }

        /// <summary>
        /// Undoes whatever ConnectToSW got done. Each step is guarded and the fields are cleared
        /// first, so a second call, or one after a half-done connect, is harmless.
        /// </summary>
        void Cleanup()
        {
            var view = taskpane;
            var control = pane;
            taskpane = null;
            pane = null;
            swApp = null;
            if (view != null)
            {
                try { view.TaskPaneActivateNotify -= OnTaskPaneActivate; }
                catch (Exception ex) { Log.Warn("unhooking the Task Pane event failed", ex); }
            }
            // Disposing the pane stops its watchdog.
            if (control != null) control.Dispose();
            if (view != null)
            {
                try { view.DeleteView(); }
                catch (Exception ex) { Log.Warn("deleting the Task Pane tab failed", ex); }
            }
        }

        public bool DisconnectFromSW()
        {
            try
            {
                Log.Info("disconnect");
                Cleanup();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("disconnect failed", ex);
                return false;
            }
        }

        // Pins the Task Pane so the renvalia pane stays open while working in the model.
        int OnTaskPaneActivate()
        {
            try
            {
                // Only pins when unpinned, so a user who unpins later is overridden only on the
                // next activation.
                if (swApp != null && !swApp.TaskPaneIsPinned)
                {
                    swApp.TaskPaneIsPinned = true;
                    Log.Info("Task Pane pinned, so the renvalia pane stays open while you work in the model");
                }
            }
            catch (Exception ex) { Log.Warn("pinning the Task Pane failed", ex); }
            // Returned to SOLIDWORKS as the event handler result; failures are logged rather than
            // surfaced.
            return 0;
        }

        TaskpaneView CreateTaskpane()
        {
            // CreateTaskpaneView3 only gets the sized icons when all of them exist. When any is
            // missing, or SOLIDWORKS returns null, fall back to CreateTaskpaneView2 with the tab bitmap.
            var sized = AddinInfo.IconSizes
                .Select(size => System.IO.Path.Combine(Paths.IconDir, "renvalia-" + size + ".png"))
                .ToArray();
            // Any single missing size sends the whole tab to the bitmap fallback.
            var missing = sized.Where(p => !File.Exists(p)).ToArray();

            TaskpaneView tp = null;
            if (missing.Length == 0)
            {
                try
                {
                    tp = swApp.CreateTaskpaneView3(sized, AddinInfo.Tooltip);
                    if (tp == null)
                        Log.Warn("CreateTaskpaneView3 returned null (SOLIDWORKS rejected the icons?): "
                            + string.Join("; ", sized) + ". Falling back to CreateTaskpaneView2.");
                    else Log.Info("task pane tab made with CreateTaskpaneView3");
                }
                catch (Exception ex) { Log.Warn("CreateTaskpaneView3 failed; falling back to CreateTaskpaneView2", ex); }
            }
            else
                Log.Warn("task pane icons missing: " + string.Join("; ", missing)
                    + ". Falling back to CreateTaskpaneView2.");

            if (tp == null)
            {
                var tabBmp = System.IO.Path.Combine(Paths.IconDir, "renvalia-tab-16x18.bmp");
                if (!File.Exists(tabBmp)) Log.Warn("fallback bitmap missing: " + tabBmp);
                // An empty path still creates the tab, just without an icon.
                tp = swApp.CreateTaskpaneView2(File.Exists(tabBmp) ? tabBmp : "", AddinInfo.Tooltip);
                if (tp != null) Log.Info("task pane tab made with CreateTaskpaneView2");
            }
            // Reached only when both creation calls returned null; the caller sees an exception
            // instead of a null view.
            if (tp == null)
                throw new InvalidOperationException("SOLIDWORKS did not create the Task Pane tab (CreateTaskpaneView3 and CreateTaskpaneView2 returned null).");
            return tp;
        }

        // Kept out of line on purpose: PaneControl references the WebView2 .NET binding, so the
        // method that creates it must not be inlined into its callers, or loading them would need
        // that assembly to be resolvable.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static PaneControl CreatePane(TaskpaneView view)
        {
            var control = new PaneControl();
            try
            {
                // Forces the window handle to exist so it can be handed to SOLIDWORKS.
                control.CreateControl();
                if (!view.DisplayWindowFromHandlex64(control.Handle.ToInt64()))
                    throw new InvalidOperationException("SOLIDWORKS refused to show the pane window (DisplayWindowFromHandlex64).");

                // Start after the message loop runs, and never let a failure drag Connect down.
                control.BeginInvoke(new Action(() =>
                {
                    try { control.Start(); }
                    catch (Exception ex) { Log.Error("pane start failed", ex); }
                }));
                return control;
            }
            catch
            {
                // On any failure the control is disposed so no orphan window remains, then the
                // error propagates.
                control.Dispose();
                throw;
            }
        }

        /// Called by RegAsm: registers the add-in under HKLM\SOFTWARE\SolidWorks\AddIns\{guid}
        /// and records whether it loads at startup under HKCU\Software\SolidWorks\AddInsStartup\{guid}.
        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            // SolidWorks matches the addin GUID against its AddIns key with a case-sensitive compare,
            // so it has to be exactly what the attribute on RenvaliaAddin says (upper case hex).
            string clsid = "{" + t.GUID.ToString().ToUpperInvariant() + "}";
            try
            {
                // The attribute on the class normally supplies these values; the fallback mirrors
                // them for a type registered without it.
                var attr = (SwAddinAttribute)Attribute.GetCustomAttribute(t, typeof(SwAddinAttribute)) ?? new SwAddinAttribute
                {
                    Description = AddinInfo.Description, Title = AddinInfo.Title, LoadAtStartup = true
                };

                // The 64-bit view is opened explicitly so a 32-bit RegAsm still writes where
                // 64-bit SOLIDWORKS reads.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hklm.CreateSubKey(AddInsKey + clsid))
                {
                    // The default value of the AddIns key is set to 1 as a DWord.
                    key.SetValue(null, 1, RegistryValueKind.DWord);
                    key.SetValue("Description", attr.Description ?? "");
                    key.SetValue("Title", attr.Title ?? "");
                    var icon = System.IO.Path.Combine(Paths.IconDir, "renvalia-16.png");
                    if (File.Exists(icon)) key.SetValue("Icon Path", icon);
                }
                using (var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                using (var key = hkcu.CreateSubKey(AddInsStartupKey + clsid))
                {
                    // Written under HKCU, so it applies only to the user who ran registration.
                    key.SetValue(null, attr.LoadAtStartup ? 1 : 0, RegistryValueKind.DWord);
                }
                Log.Info("registered " + clsid + " for SOLIDWORKS (RegAsm)");
            }
            catch (Exception ex)
            {
                Log.Error("registering for SOLIDWORKS failed", ex);
                // Rethrown so RegAsm reports the failure instead of claiming success.
                throw;
            }
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            string clsid = "{" + t.GUID.ToString().ToUpperInvariant() + "}";
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    hklm.DeleteSubKeyTree(AddInsKey + clsid, throwOnMissingSubKey: false);
                using (var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                    hkcu.DeleteSubKeyTree(AddInsStartupKey + clsid, throwOnMissingSubKey: false);
                Log.Info("unregistered " + clsid + " from SOLIDWORKS (RegAsm)");
            }
            catch (Exception ex)
            {
                Log.Error("unregistering from SOLIDWORKS failed", ex);
                throw;
            }
        }
    }
}
