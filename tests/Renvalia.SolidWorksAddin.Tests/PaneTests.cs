using System.IO;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Renvalia.SolidWorksAddin.Tests
{
    public class PaneTests : DataDirTest
    {
        [Fact]
        public void PaneShowsTheErrorPageWithTheReasonAndTheLogWhenRenvaliaCannotStart()
        {
            // The command does not exist, and devtools is switched on so it can be checked at the
            // end.
            File.WriteAllText(Paths.DevConfigFile, "{\"command\": \"no-such-renvalia.exe\", \"devtools\": true}");
            using (var pane = new PaneControl())
            {
                // CreateControl makes the window handle that BeginInvoke in OnUiThread needs.
                pane.CreateControl();
                pane.Start();
                var web = (WebView2)pane.Controls[0];
                Assert.True(Wait(() => web.Text.Contains("renvalia could not start"), 20), web.Text);
                Assert.Contains("Could not run no-such-renvalia.exe", web.Text);
                Assert.Contains("Log: " + Paths.LogFile, web.Text);
                Assert.True(web.CoreWebView2.Settings.AreDevToolsEnabled);
            }
        }
    }
}
