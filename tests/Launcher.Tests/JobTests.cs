/*
 * Drives the launcher window end to end, one test per feature: toolbar buttons are clicked, keys
 * and mouse presses go through protected handlers, and modal dialogs are answered by timer.
 * Recorded request paths show what the browsers fetched, while the script, cookie and engine-start
 * lines on standard output show what the launcher asked of the engine. J1 and J7 run Program.Main
 * itself; the others build the window directly.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using DarkOrbitLauncher;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>One test a job of ../shared/jobs.md.</summary>
    public class JobTests : LauncherTest
    {
        /// <summary>
        /// The marker is empty and the cache holds a subfolder, so the marker's presence alone must
        /// trigger the wipe and the whole folder must go; the engine's start line must carry that
        /// path and the 30 fps from the settings.
        /// </summary>
        [Fact]
        public void J1_StartEmptiesTheMarkedCacheAndOpensHomeInTheTitledWindow()
        {
            WriteIni("url=" + Home, "name=Pilote", "version=2.0", "fps=30");
            string cache = Path.Combine(DataDir, "cache");
            Directory.CreateDirectory(Path.Combine(cache, "old"));
            File.WriteAllText(MarkerPath, "");

            RunProgram(form =>
            {
                Assert.Equal("Pilote - v2.0", form.Text);
                Assert.Equal(new[] { HomeTab }, Tabs(form).TabPages.Cast<TabPage>().Select(t => t.Text));
            });

            Assert.False(Directory.Exists(cache));
            Assert.False(File.Exists(MarkerPath));
            Assert.Contains("Cef.Initialize: cache=" + cache + " limit-fps=30", Output);
            Assert.Contains("/", Requests);
        }

        /// <summary>
        /// Each of the five actions, "+", Ctrl+T, "Accueil" and "+" twice, must add a tab, giving
        /// six; each way of closing then removes one tab, the selected tab for the button, Ctrl+W
        /// and closing the window, and the first tab for the clicks.
        /// </summary>
        [Fact]
        public void J2_TabsOpenOnHomeAndCloseTheSelectedOrClickedOne()
        {
            var form = Open();
            var tabs = Tabs(form);
            Button(form, "+").PerformClick();
            Press(form, Keys.Control | Keys.T);
            Button(form, "Accueil").PerformClick();
            Button(form, "+").PerformClick();
            Button(form, "+").PerformClick();
            Assert.Equal(6, tabs.TabCount);
            WaitFor(() => tabs.TabPages.Cast<TabPage>().All(t => t.Text == HomeTab));

            Action<Action, bool> closes = (close, selected) =>
            {
                var gone = selected ? tabs.SelectedTab : tabs.TabPages[0];
                int count = tabs.TabCount;
                close();
                Assert.Equal(count - 1, tabs.TabCount);
                Assert.DoesNotContain(gone, tabs.TabPages.Cast<TabPage>());
            };
            closes(() => Button(form, "X").PerformClick(), true);
            closes(() => Press(form, Keys.Control | Keys.W), true);
            closes(() => form.Close(), true);
            var first = tabs.GetTabRect(0);
            // The rectangle is taken once: a left click 12 pixels inside its right edge closes the
            // unselected first tab, and the middle click then hits whichever tab has moved into
            // first place.
            closes(() => Mouse(tabs, MouseButtons.Left, first.Right - 12, first.Y + 12), false);
            closes(() => Mouse(tabs, MouseButtons.Middle, first.X + 10, first.Y + 10), false);
            Assert.False(form.IsDisposed);
        }

        /// <summary>
        /// Every section must load in the same tab, seen through the server's "Page /path" titles;
        /// the back button and Alt+Left then step back from settings to shop, then to skill-tree.
        /// </summary>
        [Fact]
        public void J3_SectionsLoadInTheSelectedTabWithBackAndReload()
        {
            var form = Open();
            var tab = Tabs(form).SelectedTab;
            foreach (var section in new[] { "Hangar:ships", "Équipement:equipment", "Compétences:skill-tree", "Magasin:shop", "Paramètres:settings" })
            {
                var parts = section.Split(':');
                Button(form, parts[0]).PerformClick();
                WaitFor(() => tab.Text == "Page /" + parts[1]);
            }
            Assert.Equal(1, Tabs(form).TabCount);

            Button(form, "< Retour").PerformClick();
            WaitFor(() => tab.Text == "Page /shop");
            Press(form, Keys.Alt | Keys.Left);
            WaitFor(() => tab.Text == "Page /skill-tree");
            // Only the requests after this snapshot are compared: F5 must refetch plainly and
            // Ctrl+F5 with Cache-Control: no-cache, which the server records as a suffix.
            int seen = Requests.Count;
            Press(form, Keys.F5);
            WaitFor(() => Requests.Count > seen);
            Press(form, Keys.Control | Keys.F5);
            WaitFor(() => Requests.Count > seen + 1);
            Assert.Equal(new[] { "/skill-tree", "/skill-tree no-cache" }, Requests.Skip(seen));
        }

        [Fact]
        public void J4_PlayKeepsOneGameTabAndPopupsOpenInTabs()
        {
            var form = Open();
            var tabs = Tabs(form);
            Button(form, "+").PerformClick();
            Button(form, "+").PerformClick();
            Button(form, "Jouer").PerformClick();
            Assert.Equal(new[] { "Jouer" }, tabs.TabPages.Cast<TabPage>().Select(t => t.Text));
            WaitFor(() => Requests.Contains("/map-revolution"));
            var game = tabs.SelectedTab;

            var browser = Browser(game);
            // Calling the popup handler stands for the page opening a popup: it must cancel the
            // engine's window and open a selected tab titled "Nouvel onglet" until the page's
            // title arrives.
            Assert.True(browser.LifeSpanHandler.OnBeforePopup(browser, Home + "news"));
            Assert.Equal(2, tabs.TabCount);
            Assert.Equal("Nouvel onglet", tabs.SelectedTab.Text);
            WaitFor(() => tabs.SelectedTab.Text == "Page /news");

            // After a popup to map_revolution.php/, the game tab must be the only one left.
            Assert.True(browser.LifeSpanHandler.OnBeforePopup(browser, Home + "map_revolution.php/"));
            Assert.Equal(new[] { game }, tabs.TabPages.Cast<TabPage>());
        }

        /// <summary>
        /// The account dialog is answered with a name and password; the accounts file must hold the
        /// name as Base64 of its UTF-8 bytes, then a tab, and not the password in plain text.
        /// </summary>
        [Fact]
        public void J5_AccountsAreSavedLoggedInAndDeleted()
        {
            var form = Open();
            Answer(Account("Pilote", "s3cret"), Reply(DialogResult.OK));
            Button(form, "Sauver").PerformClick();
            WaitFor(() => Combo(form).Items.Count == 1);
            Assert.Equal("Pilote", Combo(form).SelectedItem.ToString());
            var line = File.ReadAllLines(AccountsPath).Single();
            Assert.StartsWith(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Pilote")) + "\t", line);
            Assert.DoesNotContain("s3cret", line);

            Button(form, "Hangar").PerformClick();
            Button(form, "+").PerformClick();
            WaitFor(() => Tabs(form).TabPages.Cast<TabPage>().Select(t => t.Text).SequenceEqual(new[] { "Page /ships", HomeTab }));
            int loads = Requests.Count;
            // Selecting the /ships tab right after login checks that only / is fetched and that
            // the fill script runs in a browser whose address is home.
            Button(form, "Connecter").PerformClick();
            Tabs(form).SelectedIndex = 0;
            WaitFor(() => Output.Contains("u.value='Pilote';p.value='s3cret';"));
            Assert.Equal("/", Requests.Skip(loads).Single());
            Assert.Contains("return 'filled';})(); (in " + Home + ")", Output);

            Answer(Reply(DialogResult.Yes));
            Button(form, "Effacer compte").PerformClick();
            WaitFor(() => Combo(form).Items.Count == 0);
            Assert.Empty(File.ReadAllLines(AccountsPath));
        }

        /// <summary>Stands in for the exit that OnFormClosing would make, which would end the tests.</summary>
        private class ExitWatchingForm : MainForm
        {
            public CloseReason? Reason;

            public ExitWatchingForm(string url) : base(url)
            {
            }

            /// <summary>
            /// Records the reason and cancels every close without calling the base handler, so the
            /// test process stays up.
            /// </summary>
            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                Reason = e.CloseReason;
                e.Cancel = true;
            }
        }

        /// <summary>
        /// A fake cmd.exe, a shell script writing its arguments to a file, is made the only program
        /// on PATH while the window acts; PATH is restored even on failure.
        /// </summary>
        [Fact]
        public void J6_ClearCacheLeavesTheMarkerAndRestartsThroughCmd()
        {
            string bin = Directory.CreateDirectory(Path.Combine(DataDir, "bin")).FullName;
            string args = Path.Combine(bin, "args");
            File.WriteAllText(Path.Combine(bin, "cmd.exe"), "#!/bin/sh\necho \"$@\" > '" + args + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "cmd.exe")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin);
            try
            {
                var form = Track(new ExitWatchingForm(Home));
                form.Show();
                Button(form, "+").PerformClick();
                WaitFor(() => Tabs(form).TabPages.Cast<TabPage>().All(t => t.Text == HomeTab));
                Answer(Reply(DialogResult.Yes));
                Button(form, "Vider cache").PerformClick();
                // Since every close is cancelled, a recorded ApplicationExitCall shows that the
                // launcher called Application.Exit.
                WaitFor(() => form.Reason != null);
                Assert.Equal(CloseReason.ApplicationExitCall, form.Reason);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            Assert.True(File.Exists(MarkerPath));
            Assert.Contains("DeleteCookiesAsync: url='' name=''", Output);
            Assert.Contains("ExecuteScriptAsync: try{localStorage.clear();sessionStorage.clear();}catch(e){}", Output);
            WaitFor(() => File.Exists(args) && File.ReadAllText(args).Contains(" -n 3 > nul & start  " + Application.ExecutablePath));
        }

        [Fact]
        public void J7_FpsChoiceIsStoredForTheNextStart()
        {
            var form = Open();
            Answer(Reply(DialogResult.OK));
            Combo(form, "30").SelectedItem = "30";
            Assert.Contains("fps=30", File.ReadAllLines(IniPath));

            // Program reads the url from the settings, else localhost:8080, so the appended line
            // points the new start at the test server.
            File.AppendAllLines(IniPath, new[] { "url=" + Home });
            RunProgram(started => Assert.Equal("30", Combo(started, "30").SelectedItem));
            Assert.Contains("limit-fps=30", Output);
        }

        [Fact]
        public void J8_GraphicsModeSwitchesTheSelectedTabAndEveryLoad()
        {
            var form = Open();
            Combo(form, "2D").SelectedItem = "2D";
            Assert.Contains("gfx=2d", File.ReadAllLines(IniPath));
            // 31536000 seconds is 365 days of 86400.
            Assert.Contains("document.cookie='gfx=2d;path=/;max-age=31536000';", Output);
            Assert.Contains("x.send('action=change_version&version=false');", Output);

            Button(form, "+").PerformClick();
            WaitFor(() => Output.Contains("ExecuteJavaScriptAsync: (function(){var expected='2d'"));
        }

        [Fact]
        public void J9_TimerShowsFpsAndPingAndDashesWhenNothingAnswers()
        {
            // A bare TCP listener on port 8080 accepts connections without serving pages; the ping
            // must show milliseconds in green while it is up and dashes in gray once it stops.
            var server = new TcpListener(IPAddress.Loopback, 8080);
            server.Start();
            try
            {
                var form = Open();
                var ping = Label(form, "Ping serveur:");
                WaitFor(() => ping.Text.EndsWith(" ms"));
                Assert.Equal(Color.FromArgb(120, 230, 120), ping.ForeColor);
                Assert.Contains("EvaluateScriptAsync: window.__flashFps || 0", Output);
                // EvaluateScriptAsync always reports failure, and FPS must then read "--".
                Assert.Equal("FPS: --", Label(form, "FPS:").Text);
                server.Stop();
                WaitFor(() => ping.Text == "Ping serveur: --");
                Assert.Equal(Color.Gray, ping.ForeColor);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void J10_F11AndEscapeToggleFullscreen()
        {
            // Mono reads a shown window's state back from the X server, where no window manager
            // keeps it: the form is not shown, so its own state is read.
            var form = Track(new MainForm(Home));
            // The first pass leaves with F11 and must restore Maximized; the state is then set to
            // Normal, so the second pass, leaving with Escape, must restore Normal.
            Assert.Equal(FormWindowState.Maximized, form.WindowState);
            foreach (var leave in new[] { Keys.F11, Keys.Escape })
            {
                var entered = form.WindowState;
                Press(form, Keys.F11);
                Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
                Assert.Equal(FormWindowState.Maximized, form.WindowState);
                Press(form, leave);
                Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
                Assert.Equal(entered, form.WindowState);
                form.WindowState = FormWindowState.Normal;
            }
        }

        [Fact]
        public void J11_DownloadIsSavedWhereTheUserChooses()
        {
            var form = Open();
            string target = Path.Combine(DataDir, "chosen.txt");
            string suggested = null;
            // The dialog's file name box is the combo holding the suggested report.txt; the answer
            // records it, writes the target path there and presses Save.
            Answer(dialog =>
            {
                var name = dialog.Controls.OfType<ComboBox>().Single(c => c.Text == "report.txt");
                suggested = name.Text;
                name.Text = target;
                dialog.Controls.OfType<System.Windows.Forms.Button>().Single(b => b.Text == "Save").PerformClick();
                return DialogResult.OK;
            });
            Browser(Tabs(form).SelectedTab).Load(Home + "file");
            WaitFor(() => File.Exists(target));
            Assert.Equal("report.txt", suggested);
            Assert.Equal("report body", File.ReadAllText(target));
            // An attachment goes to the download handler without being committed, so the tab keeps
            // the home title.
            Assert.Equal(HomeTab, Tabs(form).SelectedTab.Text);
        }
    }
}
