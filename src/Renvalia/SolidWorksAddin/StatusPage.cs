/*
 * Builds the complete HTML pages shown in the pane while renvalia is starting or after it failed
 * to start. Each page is Head, then a body fragment, then Tail. Every string passed in by a caller
 * goes through Html before it is inserted into the markup. On the error page, the Try again button
 * sends the message 'retry' to the hosting WebView2 through chrome.webview.postMessage when that
 * object exists.
 */
namespace Renvalia.SolidWorksAddin
{
    internal static class StatusPage
    {
        /// <summary>
        /// Shared document head and styles; both pages append their body markup and close with
        /// Tail.
        /// </summary>
        private const string Head = "<!doctype html>\n"+"<html lang=\"en\"><head><meta charset=\"utf-8\">\n"+
            "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n"+
            "<title>renvalia</title>\n"+
            "<style>\n"+
            ":root{--housing:#e4e4e1;--ink:#161616;--ink-muted:#5f5f5a;--signal:#f2c500;--white:#fff;color-scheme:light}\n"+
            "*{box-sizing:border-box}\n"+
            "html,body{height:100%;margin:0}\n"+
            "body{background:var(--housing);color:var(--ink);font:400 14px/20px \"Segoe UI\",system-ui,-apple-system,Helvetica,Arial,sans-serif;\n"+
            "display:flex;align-items:center;justify-content:center;-webkit-user-select:none;user-select:none}\n"+
            "main{width:100%;max-width:320px;padding:24px 20px;text-align:center}\n"+
            ".knob{position:relative;width:52px;height:52px;margin:0 auto 18px;border-radius:50%;background:var(--ink)}\n"+
            ".knob i{position:absolute;left:50%;top:7px;width:5px;height:16px;margin-left:-2.5px;border-radius:3px;"+
            "background:var(--signal);transform-origin:50% 19px;transform:rotate(32deg)}\n"+
            ".turning i{animation:turn 2.4s ease-in-out infinite}\n"+
            "@keyframes turn{0%,100%{transform:rotate(-50deg)}50%{transform:rotate(50deg)}}\n"+
            "@media (prefers-reduced-motion:reduce){.turning i{animation:none}}\n"+
            "h1{margin:0;font-size:15px;line-height:22px;font-weight:600}\n"+
            ".card{margin:14px 0 16px;padding:10px 14px 10px 16px;border-radius:12px;background:var(--white);\n"+
            "box-shadow:inset 0 0 0 1px var(--ink),inset 4px 0 0 var(--signal);text-align:left;"+
            "overflow-wrap:anywhere;-webkit-user-select:text;user-select:text}\n"+
            ".btn{background:var(--ink);color:var(--white);border:1px solid var(--ink);border-radius:9999px;"+
            "padding:8px 18px;font:inherit;font-weight:500;cursor:pointer}\n"+
            ".btn:disabled{opacity:.45;cursor:default}\n"+
            ":focus-visible{outline:2px solid var(--ink);outline-offset:2px}\n"+
            ".hint{margin:16px 0 0;font-size:12px;line-height:17px;color:var(--ink-muted);"+
            "overflow-wrap:anywhere;-webkit-user-select:text;user-select:text}\n"+
            "</style></head><body><main>";
        /// <summary>
        /// Closes the main, body and html elements that Head leaves open, so the two must stay
        /// paired.
        /// </summary>
        private const string Tail = "</main></body></html>";
        /// <summary>
        /// The "turning" class makes the knob indicator swing between -50 and 50 degrees every 2.4
        /// s. The reduced-motion media query turns that animation off.
        /// </summary>
        public static string Starting(string text)
        {
            return Head+"<div class=\"knob turning\" aria-hidden=\"true\"><i></i></div>"+
                "<h1>"+Html(text)+"</h1>"+
                Tail;
        }
        /// <summary>
        /// Without "turning", the knob sits still at the default 32 degree rotation. The reason is
        /// shown in a card with role alert, so assistive technology announces it. The click handler
        /// disables the button and relabels it before posting, so repeated clicks send nothing
        /// more. In a browser with no chrome.webview, a click only disables the button.
        /// </summary>
        public static string Error(string reason, string logFile)
        {
            return Head+"<div class=\"knob\" aria-hidden=\"true\"><i></i></div>"+
                "<h1>renvalia could not start.</h1>"+
                "<div class=\"card\" role=\"alert\">"+Html(reason)+"</div>"+
                "<button class=\"btn\" id=\"retry\" type=\"button\">Try again</button>"+
                "<p class=\"hint\">Log: "+Html(logFile)+"</p>"+
                "<script>document.getElementById('retry').addEventListener('click',function(){"+
                "this.disabled=true;this.textContent='Starting…';"+
                "if(window.chrome&&window.chrome.webview){window.chrome.webview.postMessage('retry');}});</script>"+
                Tail;
        }
        /// <summary>
        /// A null argument becomes an empty string, so a missing reason gives an empty card instead
        /// of failing. HtmlEncode escapes markup characters, for example "a&lt;b" becomes
        /// "a&amp;lt;b".
        /// </summary>
        private static string Html(string text)
        {
            return System.Net.WebUtility.HtmlEncode(text??"");
        }
    }
}
