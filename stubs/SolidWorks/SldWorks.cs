// Stand-in for SOLIDWORKS, a CAD system that is not rebuilt here: only the window and Task Pane
// that add-ins talk to. At start it loads each add-in registered under HKLM
// SOFTWARE\SolidWorks\AddIns whose HKCU Software\SolidWorks\AddInsStartup value is 1, from the
// CodeBase RegAsm recorded, and calls ConnectToSW; it hosts the tabs and pane windows the add-ins
// make, raises TaskPaneActivateNotify when a tab is activated, and calls DisconnectFromSW when it
// closes. The add-in's ISldWorks and TaskpaneView are its own types, which this program cannot
// name, so they are answered late bound, by member name (LateBound).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SldWorks
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            var window = new SldWorksWindow();
            window.Load += delegate { window.LoadAddins(); };
            Application.Run(window);
        }
    }

    /// <summary>The main window, and the ISldWorks the add-ins are handed.</summary>
    public class SldWorksWindow : Form
    {
        public readonly TabControl TaskPane = new TabControl { Dock = DockStyle.Fill, ShowToolTips = true };
        public readonly CheckBox Pinned = new CheckBox { Text = "Task Pane pinned", Dock = DockStyle.Top };
        readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 24 };
        readonly List<object> addins = new List<object>();
        int cookie;

        public SldWorksWindow()
        {
            Text = "SOLIDWORKS (stand-in)";
            Size = new Size(1100, 750);
            TaskPane.ImageList = new ImageList();
            // SOLIDWORKS' own first tab, so there is a tab to switch from.
            TaskPane.TabPages.Add(new TabPage("Resources"));
            TaskPane.SelectedIndexChanged += delegate
            {
                var view = TaskPane.SelectedTab == null ? null : TaskPane.SelectedTab.Tag as TaskpaneTab;
                if (view != null) view.Activate();
            };
            var side = new Panel { Dock = DockStyle.Right, Width = 420 };
            side.Controls.Add(TaskPane);
            side.Controls.Add(Pinned);
            Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Color.WhiteSmoke });
            Controls.Add(side);
            Controls.Add(status);
            FormClosing += delegate { DisconnectAll(); };
        }

        /// <summary>Loads the add-ins registered to load at startup.</summary>
        public void LoadAddins()
        {
            using (var registered = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SolidWorks\AddIns"))
            using (var startup = Registry.CurrentUser.OpenSubKey(@"Software\SolidWorks\AddInsStartup"))
            {
                if (registered == null || startup == null) return;
                foreach (var clsid in registered.GetSubKeyNames())
                {
                    using (var load = startup.OpenSubKey(clsid))
                        if (load == null || !1.Equals(load.GetValue(null))) continue;
                    try
                    {
                        using (var server = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid + @"\InprocServer32"))
                        {
                            var assembly = Assembly.LoadFrom(new Uri((string)server.GetValue("CodeBase")).LocalPath);
                            Connect(assembly.CreateInstance((string)server.GetValue("Class")));
                        }
                    }
                    catch (Exception ex) { status.Text = "Add-in " + clsid + " could not be loaded: " + ex.Message; }
                }
            }
        }

        /// <summary>Hands the add-in this window as its ISldWorks; keeps it when it accepts.</summary>
        public bool Connect(object addin)
        {
            var connected = (bool)addin.GetType().GetMethod("ConnectToSW").Invoke(addin, new[] { LateBound.Wrap(this), ++cookie });
            status.Text = addin.GetType().FullName + (connected ? " loaded" : " failed to load");
            if (connected) addins.Add(addin);
            return connected;
        }

        public void DisconnectAll()
        {
            foreach (var addin in addins) addin.GetType().GetMethod("DisconnectFromSW").Invoke(addin, null);
            addins.Clear();
        }

        // ISldWorks, as the add-ins call it.
        public string RevisionNumber()
        {
            return GetType().Assembly.GetName().Version.ToString();
        }

        public bool TaskPaneIsPinned
        {
            get { return Pinned.Checked; }
            set { Pinned.Checked = value; }
        }

        public TaskpaneTab CreateTaskpaneView2(string Bitmap, string ToolTip)
        {
            return AddTab(Bitmap, ToolTip);
        }

        /// <summary>Takes the smallest of the sized icons; anything but a list of them is refused.</summary>
        public TaskpaneTab CreateTaskpaneView3(object ImageList, string ToolTip)
        {
            var icons = ImageList as string[];
            return icons == null || icons.Length == 0 ? null : AddTab(icons[0], ToolTip);
        }

        TaskpaneTab AddTab(string icon, string tooltip)
        {
            var page = new TabPage(tooltip) { ToolTipText = tooltip };
            if (!string.IsNullOrEmpty(icon))
            {
                TaskPane.ImageList.Images.Add(Image.FromFile(icon));
                page.ImageIndex = TaskPane.ImageList.Images.Count - 1;
            }
            var view = new TaskpaneTab(page, icon);
            page.Tag = view;
            TaskPane.TabPages.Add(page);
            return view;
        }
    }

    /// <summary>A Task Pane tab, as the add-in's TaskpaneView calls it.</summary>
    public class TaskpaneTab
    {
        public readonly TabPage Page;
        public readonly string IconFile;
        Delegate activated;

        public TaskpaneTab(TabPage page, string iconFile)
        {
            Page = page;
            IconFile = iconFile;
        }

        /// <summary>Puts the add-in's window, made in this process, into the tab.</summary>
        public bool DisplayWindowFromHandlex64(long WindowHandle)
        {
            var window = Control.FromHandle(new IntPtr(WindowHandle));
            if (window == null) return false;
            window.Dock = DockStyle.Fill;
            Page.Controls.Add(window);
            return true;
        }

        public bool DeleteView()
        {
            if (Page.Parent != null) Page.Parent.Controls.Remove(Page);
            return true;
        }

        public void add_TaskPaneActivateNotify(Delegate handler)
        {
            activated = Delegate.Combine(activated, handler);
        }

        public void remove_TaskPaneActivateNotify(Delegate handler)
        {
            activated = Delegate.Remove(activated, handler);
        }

        internal void Activate()
        {
            if (activated != null) activated.DynamicInvoke();
        }
    }

    /// <summary>
    /// Stands for any interface the add-in casts it to, and calls the host object's member of the
    /// same name (get_/set_/add_/remove_ included). What that returns, other than plain values,
    /// goes back wrapped the same way.
    /// </summary>
    class LateBound : RealProxy, IRemotingTypeInfo
    {
        readonly object target;

        LateBound(object target) : base(typeof(MarshalByRefObject))
        {
            this.target = target;
        }

        public static object Wrap(object target)
        {
            return new LateBound(target).GetTransparentProxy();
        }

        public string TypeName
        {
            get { return target.GetType().FullName; }
            set { }
        }

        public bool CanCastTo(Type fromType, object o)
        {
            return fromType.IsInterface;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            try
            {
                var method = target.GetType().GetMethod(call.MethodName);
                if (method == null) throw new MissingMethodException(target.GetType().Name, call.MethodName);
                var result = method.Invoke(target, call.Args);
                if (result != null && !(result is string) && !result.GetType().IsPrimitive) result = Wrap(result);
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException ex) { return new ReturnMessage(ex.InnerException, call); }
            catch (Exception ex) { return new ReturnMessage(ex, call); }
        }
    }
}
