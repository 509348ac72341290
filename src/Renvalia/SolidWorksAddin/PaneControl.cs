using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Renvalia.SolidWorksAddin
{
    /// <summary>
    /// The window SOLIDWORKS shows in the renvalia tab: a WebView2 showing what the watchdog decides,
    /// the app, the "starting" page or the error page.
    /// </summary>
    sealed class PaneControl : UserControl, IPaneView
    {
        readonly WebView2 web;
        Watchdog watchdog;

        public PaneControl()
        {
            web = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(web);
        }

        /// <summary>
        /// Makes the browser, then starts the watchdog. Async void, so nothing may escape it, not
        /// even a failure after an await: it is logged instead.
        /// </summary>
        public async void Start()
        {
            try
            {
                var config = DevConfig.TryLoad();
                var environment = await CoreWebView2Environment.CreateAsync(null, Paths.WebViewDataDir);
                await web.EnsureCoreWebView2Async(environment);
                // SOLIDWORKS may have closed the pane while the browser was being made.
                if (IsDisposed) return;
                web.CoreWebView2.Settings.AreDevToolsEnabled = config != null && config.DevTools;
                web.CoreWebView2.WebMessageReceived += OnWebMessage;
                web.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                watchdog = new Watchdog(this);
                watchdog.Start();
            }
            catch (Exception ex) { Log.Error("pane start failed", ex); }
        }

        // The error page's "Try again" button posts "retry".
        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string message;
            try { message = e.TryGetWebMessageAsString(); }
            catch (ArgumentException) { return; }
            if (message == "retry" && watchdog != null) watchdog.RequestRetry();
        }

        // A page that did not load may mean renvalia went away or moved: check now, not in 5 s.
        void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess && watchdog != null)
            {
                Log.Warn("the pane page did not load; checking renvalia");
                watchdog.Poke();
            }
        }

        public void ShowStarting(string text)
        {
            OnUiThread(() => web.CoreWebView2.NavigateToString(StatusPage.Starting(text)));
        }

        public void ShowError(string reason)
        {
            OnUiThread(() => web.CoreWebView2.NavigateToString(StatusPage.Error(reason, Paths.LogFile)));
        }

        public void ShowApp(RenvaliaInstance instance)
        {
            OnUiThread(() => web.CoreWebView2.Navigate(instance.PaneUrl));
        }

        /// <summary>
        /// The watchdog calls from its own thread; the browser may only be touched on the UI
        /// thread, and not at all once the pane is disposed.
        /// </summary>
        void OnUiThread(Action action)
        {
            if (IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                if (!IsDisposed) action();
            }));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && watchdog != null)
            {
                watchdog.Dispose();
                watchdog = null;
            }
            base.Dispose(disposing);
        }
    }
}
