// Stand-in for the WebView2 runtime, the Edge renderer that exists only on Windows (the real
// package's WebView2Loader.dll cannot load here). It carries only the members the add-in's pane
// calls, under the real binding's namespaces and names. It renders no HTML and runs no scripts: it
// shows a page's text with the markup stripped, fetching an http page with a plain GET.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>The browser control; its Text is the text of the page it shows.</summary>
    public class WebView2 : Control
    {
        readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };

        public WebView2()
        {
            Controls.Add(page);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        internal void ShowPage(string text)
        {
            Text = text;
            page.Text = text.Replace("\n", Environment.NewLine);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            // The profile folder is where the real runtime keeps cookies and cache.
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        // Never raised here (see WebMessageReceived), so there is no message to carry.
        public string TryGetWebMessageAsString()
        {
            return "";
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; private set; }
    }

    public class CoreWebView2
    {
        static readonly Regex Hidden = new Regex("<(script|style)[^>]*>.*?</\\1>|<!--.*?-->", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        static readonly Regex Tag = new Regex("<[^>]*>");
        static readonly Regex Blank = new Regex("[ \\t\\r]*\\n\\s*");
        readonly WinForms.WebView2 control;

        internal CoreWebView2(WinForms.WebView2 control)
        {
            this.control = control;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }

        // Raised by a page's script calling window.chrome.webview.postMessage; this stand-in runs
        // no scripts, so it never is.
#pragma warning disable 67
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning restore 67

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void NavigateToString(string htmlContent)
        {
            Show(htmlContent, true);
        }

        /// <summary>Fetches the page off the UI thread, then shows it on the UI thread.</summary>
        public async void Navigate(string uri)
        {
            var answer = await Task.Run(() => Fetch(uri));
            Show(answer.Item2, answer.Item1);
        }

        static Tuple<bool, string> Fetch(string uri)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Proxy = null;
                HttpWebResponse response;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return Tuple.Create((int)response.StatusCode < 400, reader.ReadToEnd());
            }
            catch (Exception ex)
            {
                return Tuple.Create(false, "This page could not be reached: " + WebUtility.HtmlEncode(ex.Message));
            }
        }

        void Show(string html, bool isSuccess)
        {
            var text = WebUtility.HtmlDecode(Tag.Replace(Hidden.Replace(html ?? "", ""), " "));
            control.ShowPage(Blank.Replace(text, "\n").Trim());
            var handler = NavigationCompleted;
            if (handler != null) handler(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess));
        }
    }
}
