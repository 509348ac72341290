using System.IO;
using System.Linq;
using Microsoft.Win32;
using SldWorks;
using Xunit;

namespace Renvalia.SolidWorksAddin.Tests
{
    /// <summary>Register, load, pin and unload, with the SOLIDWORKS stand-in as the host.</summary>
    public class AddinTests : DataDirTest
    {
        /// <summary>
        /// Both registry keys name the add-in by its CLSID in braces, the same subkey name the host
        /// enumerates and then looks up under CLSID.
        /// </summary>
        const string Clsid = "{" + AddinInfo.ClassGuid + "}";

        [Fact]
        public void RegisterWritesBothKeysAndUnregisterRemovesThem()
        {
            // The registration function is called directly, not through RegAsm, so only the
            // SOLIDWORKS keys are written and checked, not CLSID\InprocServer32.
            RenvaliaAddin.RegisterFunction(typeof(RenvaliaAddin));
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SolidWorks\AddIns\" + Clsid))
            {
                // This must be the integer 1: the host loads an add-in at startup only when
                // 1.Equals the AddInsStartup default value, so a string "1" would not load it.
                Assert.Equal(1, key.GetValue(null));
                Assert.Equal(AddinInfo.Title, key.GetValue("Title"));
                Assert.Equal(Path.Combine(Paths.IconDir, "renvalia-16.png"), key.GetValue("Icon Path"));
            }
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\SolidWorks\AddInsStartup\" + Clsid))
                Assert.Equal(1, key.GetValue(null));

            // Unregistering deletes both subkeys, so OpenSubKey gives null for each.
            RenvaliaAddin.UnregisterFunction(typeof(RenvaliaAddin));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SolidWorks\AddIns\" + Clsid));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\SolidWorks\AddInsStartup\" + Clsid));
        }

        [Fact]
        public void ConnectMakesTheTabWithTheSizedIconsAndShowsThePane()
        {
            // The window is never run or shown; ConnectToSW runs synchronously inside Connect, so
            // the tab and pane already exist when it returns.
            using (var window = new SldWorksWindow())
            {
                Assert.True(window.Connect(new RenvaliaAddin()));
                // The add-in's tab is the last page, after the host's own Resources tab.
                var tab = (TaskpaneTab)window.TaskPane.TabPages.Cast<System.Windows.Forms.TabPage>().Last().Tag;
                // CreateTaskpaneView3 keeps only the first path of the array it is given, so this
                // checks that the add-in's sized icon list starts with the 20 px file.
                Assert.Equal("renvalia-20.png", Path.GetFileName(tab.IconFile));
                // DisplayWindowFromHandlex64 adds the pane as the page's first control.
                Assert.IsType<PaneControl>(tab.Page.Controls[0]);
                window.DisconnectAll();
            }
        }

        [Fact]
        public void ConnectFallsBackToTheTabBitmapWhenASizedIconIsMissing()
        {
            var icon = Path.Combine(Paths.IconDir, "renvalia-96.png");
            // With the 96 px icon moved away, the add-in has to use the single bitmap instead;
            // finally puts the file back for the tests that follow.
            File.Move(icon, icon + ".away");
            try
            {
                using (var window = new SldWorksWindow())
                {
                    Assert.True(window.Connect(new RenvaliaAddin()));
                    // Index 0 is Resources, so 1 is the add-in's tab; the .bmp name shows it came
                    // from CreateTaskpaneView2.
                    var tab = (TaskpaneTab)window.TaskPane.TabPages[1].Tag;
                    Assert.Equal("renvalia-tab-16x18.bmp", Path.GetFileName(tab.IconFile));
                    window.DisconnectAll();
                }
            }
            finally { File.Move(icon + ".away", icon); }
        }

        [Fact]
        public void ConnectAnswersFalseForAHostThatIsNoSolidWorks()
        {
            // A plain object is not a SOLIDWORKS host: ConnectToSW answers false and writes
            // "connect failed" to the log instead of throwing.
            Assert.False(new RenvaliaAddin().ConnectToSW(new object(), 1));
            Assert.Contains("connect failed", File.ReadAllText(Paths.LogFile));
        }

        [Fact]
        public void ActivatingTheTabPinsTheTaskPane()
        {
            using (var window = new SldWorksWindow())
            {
                window.Show();
                window.Connect(new RenvaliaAddin());
                Assert.False(window.TaskPaneIsPinned);
                // Changing the selection runs the host's SelectedIndexChanged handler, which calls
                // TaskpaneTab.Activate and so the add-in's TaskPaneActivateNotify handler; pinning
                // must finish inside that call for the next assert to hold.
                window.TaskPane.SelectedIndex = 1;
                Assert.True(window.TaskPaneIsPinned);
                window.DisconnectAll();
            }
        }

        [Fact]
        public void DisconnectDeletesTheTabAndAnswersTrue()
        {
            using (var window = new SldWorksWindow())
            {
                var addin = new RenvaliaAddin();
                window.Connect(addin);
                // The pane is taken before disconnecting because DeleteView removes its page, and
                // it is then checked for disposal.
                var pane = window.TaskPane.TabPages[1].Controls[0];
                Assert.True(addin.DisconnectFromSW());
                // Only the host's Resources tab remains.
                Assert.Single(window.TaskPane.TabPages);
                Assert.True(pane.IsDisposed);
            }
        }
    }
}
